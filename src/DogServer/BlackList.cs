/*
 * Keeps per-server blacklists of device IDs and IP addresses, grouped in BlackListSet. Each
 * BlackList holds entries keyed by id in a list, and every change to that list happens under a
 * private lock object. Add and Remove send a BlackListUpdate message once they finish, whatever
 * the outcome. Invalid changes an existing entry in place without sending that message. Durations
 * come from EBlackListTimeLength and are turned into end times by Helper.GetEndTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORMELIN;
using LORMELIN.Algorithms;
using LORMELIN.Attributes;
using LORMELIN.Caches;
using LORMELIN.Collections;
using LORMELIN.Extension.Base;
using LORMELIN.Helper;
using LORMELIN.LitJson;
using LORMELIN.Message;

namespace DogServer
{
    /// <summary>
    /// 黑名单设置
    /// </summary>
    [Import(true)]
    public class BlackListSet
    {
        /// <summary>
        /// 设备Id黑名单
        /// </summary>
        public DeviceIDBlackList device = new DeviceIDBlackList();

        /// <summary>
        /// IP黑名单
        /// </summary>
        public IPBlackList ip = new IPBlackList();
    }

    /// <summary>
    /// 设备Id黑名单
    /// </summary>
    [Name("设备ID")]
    public class DeviceIDBlackList : BlackList
    {
    }

    /// <summary>
    /// IP黑名单
    /// </summary>
    [Name("IP")]
    public class IPBlackList : BlackList
    {
    }

    /// <summary>
    /// 黑名单
    /// </summary>
    public class BlackList
    {
        /// <summary>
        /// 黑名单数据
        /// </summary>
        public List<ItemData> datas = new List<ItemData>();

        /// <summary>
        /// 私有锁
        /// </summary>
        private object lockObject = new object();

        #region 增删改查

        #region 增

        /// <summary>
        /// 加入黑名单
        /// </summary>
        /// <param name="itemData"></param>
        /// <returns></returns>
        public bool Add(ItemData itemData)
        {
            if (itemData == null)
            {
                return false;
            }
            try
            {
                lock (lockObject)
                {
                    // Ids are unique within one list, so a second entry with the same id is
                    // rejected and false is returned.
                    if (datas.FirstOrDefault(d => d.id == itemData.id) == null)
                    {
                        datas.Add(itemData);
                        Log.WarningFormat("{0}: {1} 加入黑名单!结束时间: {2}", NameCache.Get(GetType()), itemData.id, itemData.endTime.ToDefaultFormat());
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            finally
            {
                // This runs in finally, so listeners get BlackListUpdate even when a duplicate was
                // rejected or an exception left the method.
                MsgManager.instance.SendMsg(EMsg.BlackListUpdate, true);
            }
            return true;
        }

        /// <summary>
        /// 加入黑名单
        /// </summary>
        /// <param name="id"></param>
        /// <param name="blackListTimeLength"></param>
        /// <returns></returns>
        public bool Add(string id, EBlackListTimeLength blackListTimeLength)
        {
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            try
            {
                lock (lockObject)
                {
                    // The callback passed to FirstOrNew sets the id and end time, appends the
                    // entry and logs it; an existing entry with this id is reused instead.
                    var itemData = datas.FirstOrNew(d => d.id == id, d =>
                    {
                        d.id = id;
                        d.endTime = Helper.GetEndTime((ELimitTimeLength)blackListTimeLength);
                        datas.Add(d);
                        Log.WarningFormat("{0}: {1} 加入黑名单!结束时间: {2}", NameCache.Get(GetType()), d.id, d.endTime.ToDefaultFormat());
                    });
                    // New and existing entries both pass through here: the hit count goes up, and
                    // the end time restarts from now with the new duration. For example, a repeat
                    // Add with OneHour pushes an existing ban to one hour from this call.
                    itemData.count++;
                    itemData.lastTime = DateTime.Now;
                    itemData.endTime = Helper.GetEndTime((ELimitTimeLength)blackListTimeLength);
                }
            }
            finally
            {
                MsgManager.instance.SendMsg(EMsg.BlackListUpdate, true);
            }
            return true;
        }

        #endregion

        #region 删

        /// <summary>
        /// 移除
        /// </summary>
        /// <param name="itemData"></param>
        /// <returns></returns>
        public bool Remove(ItemData itemData)
        {
            if (itemData == null)
            {
                return false;
            }
            try
            {
                lock (lockObject)
                {
                    // The log is written before removal, so it also appears when no entry matches.
                    Log.WarningFormat("{0}: {1} 将从黑名单移除!", NameCache.Get(GetType()), itemData.id);
                    // Entries are matched by id, not by reference, so any item carrying the same
                    // id removes the stored entry.
                    return datas.RemoveAll(d => d.id == itemData.id) > 0;
                }
            }
            finally
            {
                MsgManager.instance.SendMsg(EMsg.BlackListUpdate, true);
            }
        }

        #endregion

        #region 改

        /// <summary>
        /// 失效
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool Invalid(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                // A null or empty id reports true without touching the list.
                return true;
            }
            lock (lockObject)
            {
                var itemData = datas.FirstOrDefault(d => d.id == id);
                if (itemData != null)
                {
                    // The result comes from the entry's own InvalidTime; an unknown id gives
                    // false.
                    return itemData.InvalidTime();
                }
                return false;
            }
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// 黑名单时长
    /// </summary>
    public enum EBlackListTimeLength
    {
        /// <summary>
        /// 永久
        /// </summary>
        Forever = -1,

        /// <summary>
        /// Values other than Forever are seconds, cast to ELimitTimeLength for GetEndTime: OneHour
        /// is 3600, the 30-day value is 2,592,000 and the 365-day value is 31,536,000, which still
        /// fits in an int.
        /// </summary>
        OneMinute = 60,

        OneHour = 60 * 60,

        OnDay = 24 * 60 * 60,

        OnMouth = 24 * 60 * 60 * 30,

        OnYear = 24 * 60 * 60 * 365,
    }
}
