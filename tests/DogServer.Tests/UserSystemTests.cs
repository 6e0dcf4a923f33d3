using System;
using System.Collections.Generic;
using System.IO;
using LORMELIN.ComponentModel;
using LORMELIN.IO;
using Xunit;

namespace DogServer.Tests
{
    public class UserSystemTests
    {
        static readonly string dbName = "UserSystemTest_" + Guid.NewGuid().ToString("N") + ".db";

        static User NewUser(string name, Action<User> set = null)
        {
            var u = new User { name = name, password = "pw", expirationTime = DateTime.Now.AddDays(10), maxLimitCount = -1 };
            set?.Invoke(u);
            return u;
        }

        [Fact]
        public void Database_KeepsAccountsWhole_ThroughInsertUpdateDelete_AndSeatSum()
        {
            XDogServer.instance.configFile.config.userSystemDB = "UserDbTest_" + Guid.NewGuid().ToString("N") + ".db";
            var um = UserManager.instance;
            Assert.True(um.Startup());
            try
            {
                var a = NewUser("a", u =>
                {
                    u.maxLimitCount = 3;
                    u.hasWatermark = false;
                    u.checkRule = ECheckRule.DeviceID;
                    u.dogAllowComponents.Add(new ComponentInfo { componentguid = "g1", fullname = "X.Comp", name = "组件" });
                    u.otherinfo.userDeviceBlackList.ips.Add(new ItemData { id = "10.0.0.9", endTime = DateTime.Now.AddHours(1) });
                    u.otherinfo.userVersionWhiteList.Add(new ItemData { id = "1.2" });
                    u.userVersionUsageRule = EUserVersionUsageRule.None;
                });
                Assert.True(um.db.Insert(a));
                Assert.False(um.db.Insert(NewUser("a")));
                Assert.True(um.db.Insert(NewUser("b", u => u.maxLimitCount = 2)));

                var back = um.GetUser("a");
                Assert.Equal(a.otherinfoString, back.otherinfoString);
                Assert.Equal(a.expirationTime, back.expirationTime);
                Assert.Equal("X.Comp", back.dogAllowComponents[0].fullname);
                Assert.False(back.otherinfo.ValidDevice("10.0.0.9", "d"));
                Assert.False(back.otherinfo.ValidVersion("1.3"));
                Assert.True(back.otherinfo.ValidVersion("1.2"));

                Assert.Equal(5, um.SumOfMaxLimitCount());
                Assert.True(um.CanAddNewUser(6));
                Assert.False(um.CanAddNewUser(5));

                back.status = 0;
                back.maxLimitCount = 1;
                Assert.True(um.db.Update(back, nameof(User.name)));
                Assert.Equal(0, um.GetUser("a").status);
                Assert.Equal(3, um.SumOfMaxLimitCount());
                Assert.False(um.db.Update(NewUser("none"), nameof(User.name)));

                Assert.True(um.db.Delete<User>(nameof(User.name), "b"));
                Assert.Null(um.GetUser("b"));
                Assert.Single(um.db.SelectAll<User>());
            }
            finally
            {
                um.Stop();
            }
            Assert.False(um.IsRunning());
        }
    }
}
