/*
 * Builds running statistics from MsgManager messages: connection counts, a global peak of
 * concurrently authenticated clients, and one Info per user name. Each Info holds that user's
 * current client set, peak, and distinct clients, devices and IPs. ClientAuthenticationPass adds
 * the client to its user's Info, created on first sight, and to the global distinct sets;
 * ClientWillInvalid takes it out of the user's current set. Both then send UpdateStatisticsInfo
 * with that Info. Most counters are computed on read by summing over the per-user entries, and the
 * whole object is logged as JSON when WillStopServer arrives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LORMELIN;
using LORMELIN.Algorithms;
using LORMELIN.Extension.Base;
using LORMELIN.Helper;
using LORMELIN.Message;
using LitJson = LORMELIN.LitJson;
using DataBase = LORMELIN.DataBase;

namespace DogServer
{
    /// <summary>
    /// 统计信息
    /// </summary>
    public class StatisticsInfo : InstanceClass<StatisticsInfo>, IMsg
    {
        /// <summary>
        /// 详细信息定义
        /// </summary>
        public class Info
        {
            /// <summary>
            /// 累加, 用于统计
            /// </summary>
            [LitJson.Json(false)]
            public static volatile int indexAccumulator;

            /// <summary>
            /// 编号
            /// </summary>
            [LitJson.Json(exportName = "编号"), DisplayName("NO."), DataBase.Field(index = 0)]
            public int index { get; private set; } = ++indexAccumulator;

            /// <summary>
            /// Taken from the first client that authenticates under this user name; in this class
            /// later clients of the same user do not update it.
            /// </summary>
            [LitJson.Json(false)]
            public UserInfo userInfo = null;
            /// <summary>
            /// 用户名称
            /// </summary>
            [LitJson.Json(exportName = "用户名称"), DisplayName("用户名称"), DataBase.Field(index = 1)]
            public string userName { get; set; }

            /// <summary>
            /// 当前认证数
            /// </summary>
            [LitJson.Json(false)]
            public HashSet<ClientInfo> currentAuthenticationClientInfos = new HashSet<ClientInfo>();
            /// <summary>
            /// 当前认证数
            /// </summary>
            [LitJson.Json(exportName = "当前"), DisplayName("当前"), DataBase.Field(index = 2)]
            public int currentAuthenticationCount => currentAuthenticationClientInfos.Count;
            /// <summary>
            /// 最大认证数
            /// </summary>
            [LitJson.Json(exportName = "峰值"), DisplayName("峰值"), DataBase.Field(index = 3)]
            public int maxAuthenticationCount { get; private set; }
            /// <summary>
            /// 累计认证数
            /// </summary>
            [LitJson.Json(exportName = "累计"), DisplayName("累计"), DataBase.Field(index = 4)]
            public int totalAuthenticationCount { get; set; }

            /// <summary>
            /// 客户端信息
            /// </summary>
            [LitJson.Json(exportName = "客户端信息")]
            public HashSet<string> clients = new HashSet<string>();
            /// <summary>
            /// 当前客户端数量
            /// </summary>
            [LitJson.Json(exportName = "客户端"), DisplayName("客户端"), DataBase.Field(index = 5)]
            public int clientCount => clients.Count;
            /// <summary>
            /// 累计客户端数量
            /// </summary>
            [LitJson.Json(exportName = "累计客户端"), DisplayName("累计客户端"), DataBase.Field(index = 6)]
            public int totalClientCount { get; set; }

            /// <summary>
            /// 设备信息
            /// </summary>
            [LitJson.Json(exportName = "设备信息")]
            public HashSet<string> devices = new HashSet<string>();
            /// <summary>
            /// 当前设备数量
            /// </summary>
            [LitJson.Json(exportName = "设备"), DisplayName("设备"), DataBase.Field(index = 7)]
            public int deviceCount => devices.Count;

            /// <summary>
            /// IP信息
            /// </summary>
            [LitJson.Json(exportName = "IP信息")]
            public HashSet<string> ips = new HashSet<string>();
            /// <summary>
            /// 当前IP数量
            /// </summary>
            [LitJson.Json(exportName = "IP"), DisplayName("IP"), DataBase.Field(index = 8)]
            public int ipCount => ips.Count;

            /// <summary>
            /// 添加客户端信息
            /// </summary>
            /// <param name="clientInfo">客户端信息</param>
            public void Add(ClientInfo clientInfo)
            {
                // The device, IP and key sets only grow, since Remove leaves them alone, so
                // clientCount, deviceCount and ipCount are distinct values seen since this Info
                // was created.
                devices.Add(clientInfo.deviceID);
                ips.Add(clientInfo.ip);
                clients.Add(clientInfo.IndexString());
                // HashSet.Add returns true only for an instance not yet in the current set, so
                // totalClientCount counts new ClientInfo objects while totalAuthenticationCount
                // counts every call.
                if (currentAuthenticationClientInfos.Add(clientInfo))
                {
                    ++totalClientCount;
                }
                // The peak is taken after the add: if the current set grows from 2 to 3 with a
                // peak of 2, the peak becomes 3, and a later removal back to 2 leaves it at 3.
                maxAuthenticationCount = Math.Max(maxAuthenticationCount, currentAuthenticationCount);
                ++totalAuthenticationCount;
            }

            /// <summary>
            /// 移除客户端信息
            /// </summary>
            /// <param name="clientInfo">客户端信息</param>
            public void Remove(ClientInfo clientInfo)
            {
                // Only the current set shrinks, which lowers currentAuthenticationCount but leaves
                // the peak and the distinct sets unchanged.
                currentAuthenticationClientInfos.Remove(clientInfo);
            }
        }

        /// <summary>
        /// 初始化时间
        /// </summary>
        [LitJson.Json(exportName = "初始化时间")]
        public DateTime initTime = System.DateTime.Now;

        /// <summary>
        /// 启动时间
        /// </summary>
        [LitJson.Json(exportName = "启动时间")]
        public DateTime startTime = System.DateTime.Now;

        /// <summary>
        /// 详细信息
        /// </summary>
        [LitJson.Json(exportName = "详细信息")]
        public Dictionary<string, Info> infos = new Dictionary<string, Info>();

        /// <summary>
        /// 峰值认证数
        /// </summary>
        [LitJson.Json(exportName = "峰值认证数")]
        public int maxAuthenticationCount;

        /// <summary>
        /// 当前认证数
        /// </summary>
        [LitJson.Json(exportName = "当前认证数")]
        public int currentAuthenticationCount => infos.Sum(kv => kv.Value.currentAuthenticationCount);
        /// <summary>
        /// 累计连接数
        /// </summary>
        [LitJson.Json(exportName = "累计连接数")]
        public int totalConnectCount;
        /// <summary>
        /// 累计认证数
        /// </summary>
        [LitJson.Json(exportName = "累计认证数")]
        public int totalAuthenticationCount => infos.Sum(kv => kv.Value.totalAuthenticationCount);

        /// <summary>
        /// 用户累计峰值认证数
        /// </summary>
        [LitJson.Json(exportName = "用户累计峰值认证数")]
        public int userTotalMaxAuthenticationCount => infos.Sum(kv => kv.Value.maxAuthenticationCount);
        /// <summary>
        /// 用户累计客户端数量
        /// </summary>
        [LitJson.Json(exportName = "用户累计客户端数")]
        public int userTotalClientCount => infos.Sum(kv => kv.Value.totalClientCount);
        /// <summary>
        /// 用户峰值认证信息
        /// </summary>
        /// <returns></returns>
        public string MaxAuthenticationInfo()
        {
            // Example: two users with peaks 3 and 2 and a global peak of 4 give "5/4"; the left
            // part sums per-user peaks, and the right part is the highest concurrent total
            // recorded.
            return $"{userTotalMaxAuthenticationCount}/{maxAuthenticationCount}";
        }
        /// <summary>
        /// 用户累计客户端数量信息
        /// </summary>
        /// <returns></returns>
        public string TotalClientCountInfo()
        {
            // The left part sums each user's count of distinct ClientInfo objects; the right part
            // is the number of distinct index strings seen across all users.
            return $"{userTotalClientCount}/{totalClientCount}";
        }

        /// <summary>
        /// 客户端信息
        /// </summary>
        [LitJson.Json(exportName = "客户端信息")]
        public HashSet<string> clients = new HashSet<string>();
        /// <summary>
        /// 当前客户端数量
        /// </summary>
        [LitJson.Json(exportName = "客户端数")]
        public int clientCount => infos.Sum(kv => kv.Value.clientCount);
        /// <summary>
        /// 累计客户端数量
        /// </summary>
        [LitJson.Json(exportName = "累计客户端数")]
        public int totalClientCount => clients.Count;

        /// <summary>
        /// 设备信息
        /// </summary>
        [LitJson.Json(exportName = "设备信息")]
        public HashSet<string> devices = new HashSet<string>();
        /// <summary>
        /// 当前设备数量
        /// </summary>
        [LitJson.Json(exportName = "设备数")]
        public int deviceCount => devices.Count;
        /// <summary>
        /// 累计设备数量
        /// </summary>
        [LitJson.Json(exportName = "累计设备数")]
        public int totalDeviceCount => infos.Sum(kv => kv.Value.deviceCount);

        /// <summary>
        /// IP信息
        /// </summary>
        [LitJson.Json(exportName = "IP信息")]
        public HashSet<string> ips = new HashSet<string>();
        /// <summary>
        /// 当前IP数量
        /// </summary>
        [LitJson.Json(exportName = "IP数")]
        public int ipCount => ips.Count;
        /// <summary>
        /// 累计IP数量
        /// </summary>
        [LitJson.Json(exportName = "累计IP数")]
        public int totalIPCount => infos.Sum(kv => kv.Value.ipCount);

        /// <summary>
        /// 查询IP信息
        /// </summary>
        /// <param name="ip">ip地址</param>
        [Obsolete("查询IP功能不再支持", true)]
        public static void QueryIpInfo(string ip)
        {
            // The Obsolete attribute is marked as an error, so any call to this method fails to
            // compile.
            LORMELIN.ThirdParty.BeJSON.QueryIP.GetIPInfoAsync(ip, (ipInfo) =>
            {
                Log.DebugFormat("查询IP[{0}]信息:[{1}]", ip, ipInfo.data.ToJson(LitJson.EToJsonSetting.ExportField | LitJson.EToJsonSetting.Indented | LitJson.EToJsonSetting.InternField));
            }, 10, (text, error, ex) =>
            {
                Log.ErrorFormat("尝试多次查询IP[{0}]信息:[{1}],错误信息:{2}", ip, text, error);
            });
        }

        /// <summary>
        /// 消息处理
        /// </summary>
        /// <param name="msg">消息</param>
        /// <returns>消息是否已处理</returns>
        public ReturnValue OnMsg(Msg msg)
        {
            // Every case ends at the same ReturnValue.No; ClientConnectionWillClose and
            // UpdateClient are listed but do nothing.
            EMsg emsg = msg.EnumID<EMsg>();
            switch (emsg)
            {
                case EMsg.NewClientConnection:
                    {
                        // Counted for each connection message, whether or not the client later
                        // authenticates.
                        ++totalConnectCount;
                        UpdateStatisticsInfo();
                    }
                    break;
                case EMsg.ClientWillInvalid:
                    {
                        var clientInfo = msg.Value<ClientInfo>();
                        // Logged only for clients still valid; ClientManager sends this message
                        // before calling OnInvalid, which keeps the flag true at this point.
                        if (clientInfo.valid) Log.InfoFormat("客户端信息:{0}", clientInfo.ToJson(LitJson.EToJsonSetting.ExportField | LitJson.EToJsonSetting.Indented | LitJson.EToJsonSetting.InternField));

                        if (infos.TryGetValue(clientInfo.userName, out Info info))
                        {
                            info.Remove(clientInfo);
                        }
                        // If the user name has no Info yet, info stays null and the update message
                        // carries null.
                        UpdateStatisticsInfo(info);
                    }
                    break;
                case EMsg.ClientAuthenticationPass:
                    {
                        var clientInfo = msg.Value<ClientInfo>();

                        //用户
                        if (!infos.TryGetValue(clientInfo.userName, out var info)) infos[clientInfo.userName] = info = new Info() { userName = clientInfo.userName, userInfo = clientInfo.user };
                        // The client goes into the user's Info first, so the global peak computed
                        // below already includes it.
                        info.Add(clientInfo);

                        //总体
                        devices.Add(clientInfo.deviceID);
                        // The global sets also only grow; example: one device used by two users
                        // gives deviceCount 1 here but totalDeviceCount 2, since the latter sums
                        // the per-user sets.
                        ips.Add(clientInfo.ip);
                        clients.Add(clientInfo.IndexString());
                        // currentAuthenticationCount sums every user's current set at this moment:
                        // users with 2 and 1 current clients give 3, raising the peak if it was
                        // below 3.
                        maxAuthenticationCount = Math.Max(maxAuthenticationCount, currentAuthenticationCount);

                        UpdateStatisticsInfo(info);

                        break;
                    }
                case EMsg.ServerStarted:
                    {
                        // Only startTime is reset, so workTime restarts on each server start while
                        // workTotalTime keeps measuring from initTime, which is set when this
                        // object is created.
                        startTime = System.DateTime.Now;
                    }
                    break;
                case EMsg.WillStopServer:
                    {
                        Log.InfoFormat("统计信息:{0}", this.ToJson(LitJson.EToJsonSetting.ExportField | LitJson.EToJsonSetting.Indented | LitJson.EToJsonSetting.InternField));
                    }
                    break;
                case EMsg.ClientConnectionWillClose:
                case EMsg.UpdateClient:
                    {
                        break;
                    }
                default: break;
            }

            return ReturnValue.No;
        }

        /// <summary>
        /// 工作总时间
        /// </summary>
        [LitJson.Json(exportName = "工作总时间")]
        public TimeSpan workTotalTime => DateTime.Now - initTime;

        /// <summary>
        /// 工作时间
        /// </summary>
        [LitJson.Json(exportName = "工作时间")]
        public TimeSpan workTime => DateTime.Now - startTime;

        /// <summary>
        /// Passes the affected Info, or null when only a global counter changed or the user had no
        /// Info.
        /// </summary>
        private void UpdateStatisticsInfo(Info info = null)
        {
            MsgManager.instance.SendMsg(EMsg.UpdateStatisticsInfo, info);
        }
    }
}
