/*
 * Tracks and configures per-user access for the dog server. UserInfo keeps one live record per
 * account name: its stored User row and the set of connected clients, plus the distinct IPs and
 * device IDs among them, all updated together under one lock. User extends the shared account
 * record. Most of its editor-facing properties read and write fields of its otherinfo object
 * instead of storing anything themselves. lockTimeLength reads back at least 900 seconds and
 * ignores writes of 900 or less. UserOtherInfo holds binding, blacklist, whitelist and version
 * rules, and decides whether a device or a client version may log in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORMELIN.DataBase;
using LORMELIN.DataBase.UserSystem;
using LORMELIN.Message;
using LORMELIN.Net;

namespace DogServer
{
    /// <summary>
    /// 用户信息，每个用户独享
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// 默认用户
        /// </summary>
        public static UserInfo Default { get; } = new UserInfo { name = "XDreamer默认用户" };

        /// <summary>
        /// 本机用户
        /// </summary>
        public static UserInfo Local { get; } = new UserInfo { name = "XDreamer本机用户" };

        /// <summary>
        /// 用户名称
        /// </summary>
        public string name;

        /// <summary>
        /// 服务器中用户记录
        /// </summary>
        public User user;

        /// <summary>
        /// 信息
        /// </summary>
        public string descript => user == null ? name : user.ToFriendlyString();

        /// <summary>
        /// Distinct IPs of the clients now in clients. AddClient and RemoveClient keep it in step
        /// with that set, so its count is the number of different addresses in use.
        /// </summary>
        private HashSet<string> ipClients = new HashSet<string>();

        /// <summary>
        /// IP客户端数目
        /// </summary>
        public int ipClientCount => ipClients.Count;

        /// <summary>
        /// 是否包含IP对应的客户端
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public bool ContainsIP(string ip) => ipClients.Contains(ip);

        /// <summary>
        /// Distinct device IDs of the clients now in clients, kept in step by AddClient and
        /// RemoveClient the same way as ipClients.
        /// </summary>
        private HashSet<string> deviceIDClients = new HashSet<string>();

        /// <summary>
        /// 设备ID客户端数目
        /// </summary>
        public int deviceIDClientCount => deviceIDClients.Count;

        /// <summary>
        /// 是否包含对应设备ID的客户端
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public bool ContainsDeviceID(string deviceID) => deviceIDClients.Contains(deviceID);

        /// <summary>
        /// Connected clients of this account, compared by ClientInfo's own equality. Contains
        /// instead matches on IndexString, so the two can disagree about whether a client is
        /// already present.
        /// </summary>
        private HashSet<ClientInfo> clients = new HashSet<ClientInfo>();
        /// <summary>
        /// Guards clients, ipClients and deviceIDClients together so that the three sets change as
        /// one step in AddClient and RemoveClient.
        /// </summary>
        private object clientsLocker = new object();

        /// <summary>
        /// 客户端数目
        /// </summary>
        public int clientCount => clients.Count;

        /// <summary>
        /// 是否包含特定客户端
        /// </summary>
        /// <param name="clientInfo"></param>
        /// <returns></returns>
        public bool Contains(ClientInfo clientInfo) => clients.Any(c => c.IndexString() == clientInfo.IndexString());

        /// <summary>
        /// 添加客户端
        /// </summary>
        /// <param name="clientInfo"></param>
        /// <returns></returns>
        public bool AddClient(ClientInfo clientInfo)
        {
            // The lock makes the membership test and both index updates a single step when two
            // connections of the same account arrive at once.
            lock (clientsLocker)
            {
                // HashSet.Add returns false for a client that is already present, so adding it
                // twice neither updates the indexes nor reports success.
                if (clients.Add(clientInfo))
                {
                    // A set ignores a repeated IP, so a second client from the same address leaves
                    // ipClientCount unchanged.
                    ipClients.Add(clientInfo.ip);
                    // Device IDs are recorded as given. An empty or null ID from an older client
                    // is stored like any other value.
                    deviceIDClients.Add(clientInfo.deviceID);
                    // True means the client was newly added and the IP and device indexes now
                    // include it.
                    return true;
                }
            }
            // Reached only when the client was already present. Nothing was changed.
            return false;
        }

        /// <summary>
        /// 移除客户端
        /// </summary>
        /// <param name="clientInfo"></param>
        /// <returns></returns>
        public bool RemoveClient(ClientInfo clientInfo)
        {
            // The same lock as AddClient, so a removal cannot interleave with an addition and
            // leave an index out of step with clients.
            lock (clientsLocker)
            {
                // Nothing is touched if the client was not registered, and the method returns
                // false.
                if (clients.Remove(clientInfo))
                {
                    if (!clients.Any(c => c.ip == clientInfo.ip)) ipClients.Remove(clientInfo.ip);
                    // The same reference counting for device IDs: the ID is dropped only when no
                    // remaining client carries it.
                    if (!clients.Any(c => c.deviceID == clientInfo.deviceID)) deviceIDClients.Remove(clientInfo.deviceID);
                    // True means the client was removed and the indexes were pruned as needed.
                    return true;
                }
            }
            // Reached only when the client was not in the set.
            return false;
        }
    }

    /// <summary>
    /// 用户账户信息
    /// </summary>
    public class User : LORMELIN.DataBase.UserSystem.User
    {
        /// <summary>
        /// 默认当客户端被锁定时锁定时长,单位 秒
        /// </summary>
        internal const int DefaultLockTimeLength = 3600;

        /// <summary>
        /// 默认当客户端被锁定时最短锁定时长,单位 秒
        /// </summary>
        internal const int DefaultMinLockTimeLength = 900;

        /// <summary>
        /// 最大客户端数目
        /// </summary>
        protected int _maxLimitCount = 1;

        /// <summary>
        /// 最大客户端数目
        /// </summary>
        [Field(index = 1)]
        [System.ComponentModel.Category("信息")]
        [System.ComponentModel.DisplayName("最大并发数")]
        [System.ComponentModel.Description("在一定时间段内，本账号允许的客户端认证数目；")]
        public int maxLimitCount { get => _maxLimitCount; set => _maxLimitCount = value; }

        /// <summary>
        /// 用户其他信息
        /// </summary>
        [LORMELIN.LitJson.Json("otherinfo", LORMELIN.Algorithms.EAliasRule.NameOrAlias)]
        [Field(name = "otherinfo", index = 32770, type = typeof(string), rule = LORMELIN.Algorithms.EAliasRule.NameOrAlias)]
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public UserOtherInfo otherinfo = new UserOtherInfo();

        /// <summary>
        /// 其他信息字符串表现
        /// </summary>
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public override string otherinfoString => otherinfo.ToString();

        /// <summary>
        /// 使用本帐号运行/发布场景后是否有LOGO水印图
        /// </summary>
        [System.ComponentModel.Category("扩展信息")]
        [System.ComponentModel.DisplayName("水印")]
        [System.ComponentModel.Description("使用本帐号运行/发布场景后是否有LOGO水印图;")]
        public bool hasWatermark { get => otherinfo.hasWatermark; set => otherinfo.hasWatermark = value; }

        /// <summary>
        /// 认证运行时平台
        /// </summary>
        [System.ComponentModel.Category("扩展信息")]
        [System.ComponentModel.DisplayName("验证运行时平台")]
        [System.ComponentModel.Description("使用本帐号在编辑器或播放器内编辑或运行时，是否执行验证")]
        [System.ComponentModel.TypeConverter(typeof(LORMELIN.ComponentModel.EnumStringConverter))]
        public LORMELIN.PluginCommonUtils.Safety.EAuthenticationRuntimePlatform authenticationRuntimePlatform { get => otherinfo._authenticationRuntimePlatform; set => otherinfo._authenticationRuntimePlatform = value; }

        /// <summary>
        /// 维权策略的用户禁用组件列表
        /// </summary>
        [System.ComponentModel.Category("组件")]
        [System.ComponentModel.DisplayName("禁用组件列表")]
        [System.ComponentModel.Description("在本队列中的组件将会被禁用")]
        [System.ComponentModel.Editor(typeof(ComponentSelectItem), typeof(System.Drawing.Design.UITypeEditor))]
        [LORMELIN.LitJson.Json(false)]
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public List<LORMELIN.ComponentModel.ComponentInfo> dogForbiddenComponents { get => otherinfo.forbiddenComponents; set => otherinfo.forbiddenComponents = value; }

        /// <summary>
        /// 维权策略的用户可使用组件列表
        /// </summary>
        [System.ComponentModel.Category("组件")]
        [System.ComponentModel.DisplayName("可用组件列表")]
        [System.ComponentModel.Description("在本队列中的组件允许被使用;如果允许的组件同时在禁用组件中时,会认为是被禁用组件，即禁用组件的优先级高；")]
        [System.ComponentModel.Editor(typeof(ComponentSelectItem), typeof(System.Drawing.Design.UITypeEditor))]
        [LORMELIN.LitJson.Json(false)]
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public List<LORMELIN.ComponentModel.ComponentInfo> dogAllowComponents { get => otherinfo.allowComponents; set => otherinfo.allowComponents = value; }

        /// <summary>
        /// 默认组件处理规则
        /// </summary>
        [System.ComponentModel.Category("组件")]
        [System.ComponentModel.DisplayName("默认组件处理规则")]
        [System.ComponentModel.Description("如果组件不在禁用或可用组件列表中时,其是否允许使用的默认处理规则；")]
        public bool defaultHandleComponentUse { get => otherinfo.defaultHandleComponentUse; set => otherinfo.defaultHandleComponentUse = value; }

        /// <summary>
        /// 客户端检查规则
        /// </summary>
        [System.ComponentModel.Category("设备绑定")]
        [System.ComponentModel.DisplayName("检测规则")]
        [System.ComponentModel.Description("通过本账号认证后,账号与IP、设备ID绑定的检查规则；")]
        [System.ComponentModel.TypeConverter(typeof(LORMELIN.ComponentModel.EnumStringConverter))]
        public ECheckRule checkRule { get => otherinfo.checkRule; set => otherinfo.checkRule = value; }


        /// <summary>
        /// 锁定时长
        /// </summary>
        [System.ComponentModel.Category("设备绑定")]
        [System.ComponentModel.DisplayName("锁定时长")]
        [System.ComponentModel.Description("通过本账号认证后,账号与IP、设备ID绑定后锁定的时长；单位为秒；时长不得低于 300 秒；")]
        public int lockTimeLength { get => otherinfo.lockTimeLength < DefaultMinLockTimeLength ? DefaultMinLockTimeLength : otherinfo.lockTimeLength; set { if (value > DefaultMinLockTimeLength) otherinfo.lockTimeLength = value; } }

        /// <summary>
        /// 黑名单IP列表
        /// </summary>
        [System.ComponentModel.Category("设备绑定前检查")]
        [System.ComponentModel.DisplayName("黑名单IP列表")]
        [System.ComponentModel.Description("通过本账号认证后,账号与IP、设备ID能否允许绑定的黑名单IP列表；")]
        [System.ComponentModel.Editor(typeof(DataListEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [LORMELIN.LitJson.Json(false)]
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public List<ItemData> blackListIP { get => otherinfo.userDeviceBlackList.ips.datas; set => otherinfo.userDeviceBlackList.ips.datas = value; }

        /// <summary>
        /// 黑名单设备ID列表
        /// </summary>
        [System.ComponentModel.Category("设备绑定前检查")]
        [System.ComponentModel.DisplayName("黑名单设备ID列表")]
        [System.ComponentModel.Description("通过本账号认证后,账号与IP、设备ID能否允许绑定的黑名单设备ID列表；")]
        [System.ComponentModel.Editor(typeof(DataListEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [LORMELIN.LitJson.Json(false)]
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public List<ItemData> blackListDeviceID { get => otherinfo.userDeviceBlackList.devices.datas; set => otherinfo.userDeviceBlackList.devices.datas = value; }

        /// <summary>
        /// 白名单IP列表
        /// </summary>
        [System.ComponentModel.Category("设备绑定前检查")]
        [System.ComponentModel.DisplayName("白名单IP列表")]
        [System.ComponentModel.Description("通过本账号认证后,账号与IP、设备ID能否允许绑定的白名单IP列表；")]
        [System.ComponentModel.Editor(typeof(DataListEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [LORMELIN.LitJson.Json(false)]
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public List<ItemData> whiteListIP { get => otherinfo.userDeviceWhiteList.ips.datas; set => otherinfo.userDeviceWhiteList.ips.datas = value; }

        /// <summary>
        /// 白名单设备ID列表
        /// </summary>
        [System.ComponentModel.Category("设备绑定前检查")]
        [System.ComponentModel.DisplayName("白名单设备ID列表")]
        [System.ComponentModel.Description("通过本账号认证后,账号与IP、设备ID能否允许绑定的白名单设备ID列表；")]
        [System.ComponentModel.Editor(typeof(DataListEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [LORMELIN.LitJson.Json(false)]
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public List<ItemData> whiteListDeviceID { get => otherinfo.userDeviceWhiteList.devices.datas; set => otherinfo.userDeviceWhiteList.devices.datas = value; }

        /// <summary>
        /// 检查规则
        /// </summary>
        [System.ComponentModel.Category("设备绑定前检查")]
        [System.ComponentModel.DisplayName("用户设备检查规则")]
        [System.ComponentModel.Description("通过本账号认证后,账号与IP、设备ID能否允许绑定的检查规则；")]
        [System.ComponentModel.TypeConverter(typeof(LORMELIN.ComponentModel.EnumStringConverter))]
        [LORMELIN.LitJson.Json(false)]
        public EUserDeviceCheckRule userDeviceCheckRule { get => otherinfo.userDeviceCheckRule; set => otherinfo.userDeviceCheckRule = value; }

        /// <summary>
        /// 黑名单版本列表；
        /// </summary>
        [System.ComponentModel.Category("版本检查")]
        [System.ComponentModel.DisplayName("黑名单版本列表")]
        [System.ComponentModel.Description("通过本账号认证后,账号能否使用对应版本软件的黑名单版本列表；")]
        [System.ComponentModel.Editor(typeof(DataListEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [LORMELIN.LitJson.Json(false)]
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public List<ItemData> blackListVersion { get => otherinfo.userVersionBlackList.datas; set => otherinfo.userVersionBlackList.datas = value; }

        /// <summary>
        /// 白名单版本列表；
        /// </summary>
        [System.ComponentModel.Category("版本检查")]
        [System.ComponentModel.DisplayName("白名单版本列表")]
        [System.ComponentModel.Description("通过本账号认证后,账号能否使用对应版本软件的白名单版本列表；")]
        [System.ComponentModel.Editor(typeof(DataListEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [LORMELIN.LitJson.Json(false)]
        [LORMELIN.ComponentModel.ColumnHeader(ignore = true)]
        public List<ItemData> whiteListVersion { get => otherinfo.userVersionWhiteList.datas; set => otherinfo.userVersionWhiteList.datas = value; }

        /// <summary>
        /// 检查规则
        /// </summary>
        [System.ComponentModel.Category("版本检查")]
        [System.ComponentModel.DisplayName("用户版本可用规则")]
        [System.ComponentModel.Description("通过本账号认证后,账号能否使用对应版本软件的检查规则；")]
        [System.ComponentModel.TypeConverter(typeof(LORMELIN.ComponentModel.EnumStringConverter))]
        [LORMELIN.LitJson.Json(false)]
        public EUserVersionUsageRule userVersionUsageRule { get => otherinfo.userVersionUsageRule; set => otherinfo.userVersionUsageRule = value; }
    }

    /// <summary>
    /// 用户其他信息
    /// </summary>
    [Serializable]
    [LORMELIN.LitJson.Import(true)]
    public class UserOtherInfo : LORMELIN.PluginCommonUtils.Safety.SCD_OtherInfo, LORMELIN.Algorithms.IConvertFrom<string, UserOtherInfo>
    {
        /// <summary>
        /// 允许设备计算机连接
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="deviceID"></param>        
        /// <returns></returns>
        public bool ValidDevice(string ip, string deviceID)
        {
            // The blacklist is checked first, so an IP or device listed there is refused even if
            // it also appears on the whitelist.
            if (userDeviceBlackList.InList(ip, deviceID)) return false;
            // Under the Any rule every device not blacklisted is accepted, and the whitelist is
            // not consulted.
            if (userDeviceCheckRule == EUserDeviceCheckRule.Any) return true;
            // Under any other rule the whitelist decides: the device is allowed only if InList
            // finds the IP or device ID there.
            return userDeviceWhiteList.InList(ip, deviceID);
        }

        /// <summary>
        /// 允许版本客户端连接
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public bool ValidVersion(string version)
        {
            // A blacklisted version is refused before the usage rule is looked at.
            if (userVersionBlackList.InList(version)) return false;
            // Under the Any rule every version not blacklisted may connect.
            if (userVersionUsageRule == EUserVersionUsageRule.Any) return true;
            // Under any other rule the version must appear in the whitelist.
            return userVersionWhiteList.InList(version);
        }

        #region IConvertFrom<string, UserOtherInfo>

        /// <summary>
        /// Explicit interface member that builds a UserOtherInfo from JSON text through JsonHelper,
        /// passing null as its second argument.
        /// </summary>
        UserOtherInfo LORMELIN.Algorithms.IConvertFrom<string, UserOtherInfo>.ConvertFrom(string input) => LORMELIN.Helper.JsonHelper.ToObject<UserOtherInfo>(input, null);

        /// <summary>
        /// Builds a fresh base-type SCD_OtherInfo and merges this object into it. The validators
        /// put the result in their replies instead of the UserOtherInfo itself.
        /// </summary>
        public LORMELIN.PluginCommonUtils.Safety.SCD_OtherInfo ToSCD_OtherInfo() { var i = new LORMELIN.PluginCommonUtils.Safety.SCD_OtherInfo(); i.Merge(this); return i; }

        #endregion IConvertFrom<string, UserOtherInfo>

        /// <summary>
        /// 客户端检查规则
        /// </summary>
        public ECheckRule checkRule = ECheckRule.IPAndDeviceID;

        /// <summary>
        /// 锁定时长
        /// </summary>
        public int lockTimeLength = User.DefaultLockTimeLength;

        /// <summary>
        /// 用户设备黑名单；
        /// </summary>
        public DeviceDataListSet userDeviceBlackList = new DeviceDataListSet();

        /// <summary>
        /// 用户设备白名单；
        /// </summary>
        public DeviceDataListSet userDeviceWhiteList = new DeviceDataListSet();

        /// <summary>
        /// 用户设备检查规则
        /// </summary>
        public EUserDeviceCheckRule userDeviceCheckRule = EUserDeviceCheckRule.Any;

        /// <summary>
        /// 用户版本信息黑名单；
        /// </summary>
        public VersionList userVersionBlackList = new VersionList();

        /// <summary>
        /// 用户版本信息白名单；
        /// </summary>
        public VersionList userVersionWhiteList = new VersionList();

        /// <summary>
        /// 用户版本可用规则
        /// </summary>
        public EUserVersionUsageRule userVersionUsageRule = EUserVersionUsageRule.Any;
    }
}
