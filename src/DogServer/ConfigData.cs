/*
 * Holds the server's settings and their defaults: startup retries, the device watch period, idle
 * and stale-connection limits in seconds, the listening port, logging, the licence file name,
 * device credentials, the user database, component lists and the blackList of device IDs and IPs.
 * Several switches are stored as an int where 1 means on, each paired with a bool property marked
 * JsonAttribute(false) that reads the int and, where it has a setter, writes 1 or 0 back.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using LORMELIN.Caches;
using LORMELIN.ComponentModel;
using LORMELIN.Extension.Base;
using LORMELIN.LitJson;
using LORMELIN.PluginCommonUtils.Safety;
using LORMELIN.Windows.Forms;

namespace DogServer
{
    [ImportAttribute(true)]
    class ConfigData
    {
        /// <summary>
        /// Only the value 1 counts as on; any other int, such as 2 or -1, reads as false through
        /// isAutoStartServer.
        /// </summary>
        public int autoStartServer { get; set; } = 1;
        [JsonAttribute(false)]
        public bool isAutoStartServer { get => autoStartServer == 1; set => autoStartServer = value ? 1 : 0; }

        /// <summary>
        /// 尝试静默自动启动服务器的次数
        /// </summary>
        public int autoTryStartServerCount { get; set; } = 3600;

        /// <summary>
        /// 设备检测周期(秒)
        /// </summary>
        public int watchTaskSleepSeconds { get; set; } = 60;

        /// <summary>
        /// 对本地的黑白名单设备，连续多少秒没有申请授权则自动关闭
        /// </summary>
        public int autoCloseSecondsWhenLocal { get; set; } = XDogServer.DefaultWorkTimeLength;

        /// <summary>
        /// 自动清除无效连接(多少秒内未活动的连接)
        /// </summary>
        public int autoClearClientSeconds { get; set; } = 3600;

        /// <summary>
        /// 监听端口
        /// </summary>
        public int port { get; set; } = XNetworkDefaultInfo.DefaultPort;
        /// <summary>
        /// 自动尝试监听的端口
        /// </summary>
        public int autoTryPort { get; set; } = 1;
        /// <summary>
        /// Unlike the other bool wrappers this one has no setter, so autoTryPort itself must be
        /// changed to switch it.
        /// </summary>
        [JsonAttribute(false)]
        public bool isAutoTryPort => autoTryPort == 1;

        /// <summary>
        /// Defaults to 1, so isOutputLog reads true until set otherwise.
        /// </summary>
        public int outputLog { get; set; } = 1;
        /// <summary>
        /// 是否输出日志
        /// </summary>
        [JsonAttribute(false)]
        public bool isOutputLog { get => outputLog == 1; set => outputLog = value ? 1 : 0; }

        /// <summary>
        /// 最大日志显示条数
        /// </summary>
        public int maxLogShowCount { get; set; } = 999;

        /// <summary>
        /// 读取和保存授权文件
        /// </summary>
        public string dupkgFileName { get; set; } = "XDreamer.dupkg";

        /// <summary>
        /// Has no initializer, so it starts at 0 and isUseDupkgInsteadOfDog reads false.
        /// </summary>
        public int useDupkgInsteadOfDog { get; set; }
        [JsonAttribute(false)]
        public bool isUseDupkgInsteadOfDog { get => useDupkgInsteadOfDog == 1; set => useDupkgInsteadOfDog = value ? 1 : 0; }

        /// <summary>
        /// 设备序列号
        /// </summary>
        public string deviceSerialNumber { get; set; } = "";
        /// <summary>
        /// 设备激活密钥
        /// </summary>
        public string deviceActivateCode { get; set; } = "";

        /// <summary>
        /// 用户系统数据库
        /// </summary>
        public string userSystemDB { get; set; } = "UserSystem.db";

        /// <summary>
        /// The lists start empty rather than null, so code can add to them without first creating
        /// them.
        /// </summary>
        public List<ComponentInfo> components { get; set; } = new List<ComponentInfo>();

        public List<ComponentVersion> componentVersions { get; set; } = new List<ComponentVersion>();

        /// <summary>
        /// Starts with an empty device list and an empty IP list, so InList is false for every
        /// request until entries are added.
        /// </summary>
        public DeviceDataListSet blackList { get; set; } = new DeviceDataListSet();
    }
}
