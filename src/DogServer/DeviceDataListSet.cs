/*
 * Keeps time-limited lists of IDs, here device IDs and IPs, where an entry counts as listed while
 * the current time is at or before its endTime. Additions and removals on one list run under that
 * list's own lock, and after the work they send a BlackListUpdate message from a finally block, so
 * the message goes out even when nothing changed or an exception escapes. DeviceDataListSet joins
 * a device list and an IP list and reports a match when either holds its key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORMELIN;
using LORMELIN.Attributes;
using LORMELIN.Caches;
using LORMELIN.Collections;
using LORMELIN.DataBase;
using LORMELIN.Extension.Base;
using LORMELIN.Helper;
using LORMELIN.Languages;
using LORMELIN.LitJson;
using LORMELIN.Message;

namespace DogServer
{
    [ImportAttribute(true)]
    public class DeviceDataListSet
    {
        /// <summary>
        /// 任意不在列表中，就通过授权，即只要一个不在列表中，就通过授权
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public bool InList(string ip, string deviceID)
        {
            // The IP list is only checked when the device ID is not listed, and one match on
            // either side makes the result true.
            return devices.InList(deviceID) || ips.InList(ip);
        }

        public DeviceIDList devices = new DeviceIDList();
        public IPList ips = new IPList();
    }

    /// <summary>
    /// These subclasses add no behaviour and differ only by type and Name attribute, which the log
    /// lines look up through NameCache with GetType().
    /// </summary>
    [Name("设备ID")]
    public class DeviceIDList : DataList
    { }

    [Name("IP")]
    public class IPList : DataList
    { }

    [Name("版本")]
    public class VersionList : DataList
    { }

    [ImportAttribute(true)]
    public class DataList
    {
        /// <summary>
        /// 项数据列表(首次时间由首次时间添加时设置决定，而结束时间由ELimitTimeLength设置决定（不同时间点之间的大小不存在关系）)
        /// </summary>
        public List<ItemData> datas = new List<ItemData>();

        /// <summary>
        /// Each list instance has its own lock, so the device list and the IP list never block each
        /// other.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// A null item returns false before the try block, so no update message is sent; a
        /// duplicate id also returns false but still sends the message, and the stored entry is
        /// left unchanged.
        /// </summary>
        public bool Add(ItemData itemData)
        {
            if (itemData == null) return false;
            try
            {
                lock (lockObject)
                {
                    if (datas.FirstOrDefault(d => d.id == itemData.id) == null)
                    {
                        datas.Add(itemData);
                        Log.WarningFormat("{0}: {1} 加入列表!结束时间: {2}", NameCache.Get(GetType()), itemData.id, itemData.endTime.ToDefaultFormat());
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            finally
            {
                MsgManager.instance.SendMsg(EMsg.BlackListUpdate, true);
            }
            return true;
        }

        /// <summary>
        /// 把 id 添加到列表中
        /// </summary>
        public bool Add(string id, ELimitTimeLength limitTimeLength)
        {
            if (string.IsNullOrEmpty(id)) return false;
            try
            {
                lock (lockObject)
                {
                    // The callback sets the id and end time and appends the item to datas, so a
                    // newly made entry is stored before the counters below run.
                    var d = datas.FirstOrNew(di => di.id == id, i =>
                    {
                        i.id = id;
                        i.endTime = limitTimeLength.GetEndTime(); //结束时间
                        datas.Add(i);
                        Log.WarningFormat("{0}: {1} 加入列表!结束时间: {2}", NameCache.Get(GetType()), i.id, i.endTime.ToDefaultFormat());
                    });

                    // Both existing and new entries get their count raised and times refreshed, so
                    // each call pushes the end time out again from now; if the limit casts to 600,
                    // a repeat call 300 seconds later moves the end from 600 to 900 seconds after
                    // the first call.
                    d.count++;
                    d.lastTime = DateTime.Now; //设置最近时间
                    d.endTime = limitTimeLength.GetEndTime(); //新的结束时间，为最近时间+距离结束的时长。
                }
            }
            finally
            {
                MsgManager.instance.SendMsg(EMsg.BlackListUpdate, true);
            }
            return true;
        }

        /// <summary>
        /// 把 id 从列表中移除
        /// </summary>
        public bool Remove(ItemData itemData)
        {
            if (itemData == null) return false;
            try
            {
                lock (lockObject)
                {
                    Log.WarningFormat("{0}: {1} 将从列表移除!", NameCache.Get(GetType()), itemData.id);
                    // Every entry with a matching id is removed, and false comes back when there
                    // was none; the log line is written before that is known.
                    return datas.RemoveAll(d => d.id == itemData.id) > 0;
                }
            }
            finally
            {
                MsgManager.instance.SendMsg(EMsg.BlackListUpdate, true);
            }
        }

        public bool Invalid(string id)
        {
            // A null or empty id (e.g. a V3-or-earlier client that lost its device ID) is not listed.
            if (string.IsNullOrEmpty(id)) return false;
            lock (lockObject)
            {
                // Entries past their endTime stay in datas but no longer count as listed; nothing
                // here removes them.
                var d = datas.FirstOrDefault(i => i.id == id);
                return d != null && d.InvalidTime();
            }
        }

        /// <summary>
        /// 是否在列表，有效时间之内的都在列表中
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool InList(string id)
        {
            // Gives the same result as Invalid, so an entry is in the list exactly while its end
            // time has not passed.
            return Invalid(id);
        }
    }
}
