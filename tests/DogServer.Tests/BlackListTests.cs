/*
 * Exercises the blacklist containers. IPList is keyed by a string id: adding by id and time length
 * counts repeats and restarts the expiry, while adding a whole ItemData refuses a duplicate.
 * Expired entries no longer count as invalid. DeviceDataListSet matches when either its IP list or
 * its device list holds the id.
 */
using System;
using Xunit;

namespace DogServer.Tests
{
    public class BlackListTests
    {
        [Fact]
        public void DataList_AddByIdAndTimeLength_Remove_InvalidOnExpiry_AndSetInList()
        {
            var list = new IPList();
            Assert.True(list.Add("1.1.1.1", ELimitTimeLength.OneHour));
            Assert.True(list.Add("1.1.1.1", ELimitTimeLength.OneMinute)); //再次加入: 计数加一, 结束时间从现在重新计算
            var d = Assert.Single(list.datas);
            Assert.Equal(2, d.count);
            // The end time is one minute from the second Add, not from the first one-hour entry;
            // the five-second lower margin covers the time between the Add and this check.
            Assert.InRange(d.endTime, DateTime.Now.AddSeconds(55), DateTime.Now.AddSeconds(60));
            Assert.False(list.Add(new ItemData { id = "1.1.1.1" }));
            Assert.False(list.Add("", ELimitTimeLength.Forever));

            Assert.True(list.Add(new ItemData { id = "2.2.2.2", endTime = DateTime.Now.AddSeconds(-1) }));
            Assert.True(list.InList("1.1.1.1"));
            Assert.False(list.Invalid("2.2.2.2")); //已过期
            Assert.False(list.Invalid("3.3.3.3"));
            Assert.False(list.Invalid("")); //空ID不在列表中

            Assert.True(list.Remove(new ItemData { id = "1.1.1.1" }));
            Assert.False(list.InList("1.1.1.1"));
            Assert.False(list.Remove(new ItemData { id = "1.1.1.1" }));

            var set = new DeviceDataListSet();
            set.devices.Add("dev", ELimitTimeLength.Forever);
            Assert.Equal(DateTime.MaxValue, set.devices.datas[0].endTime);
            set.ips.Add("9.9.9.9", ELimitTimeLength.OneHour);
            Assert.True(set.InList("8.8.8.8", "dev"));
            Assert.True(set.InList("9.9.9.9", "other"));
            Assert.False(set.InList("8.8.8.8", "other"));
        }
    }
}
