/*
 * Holds one TCP connection's record: counters, the last request/answer pair, the authenticated
 * user and the device ID. IndexString joins user name, IP and device ID into the key ClientManager
 * stores it under. On authentication the record is either added to ClientManager or merged into
 * the record already stored under that key, then marked valid and registered with its UserInfo. On
 * close it may be removed, and its send counters are folded into a different stored instance. Each
 * step is announced through MsgManager messages that StatisticsInfo consumes.
 */
using System.ComponentModel;
using LORMELIN;
using LORMELIN.Extension.Base;
using LORMELIN.Helper;
using LORMELIN.Message;
using LORMELIN.PluginCommonUtils.Safety;
using LORMELIN.PluginDog;
using LORMELIN.Net.Tcp;
using Interfaces = LORMELIN.Interfaces;
using LitJson = LORMELIN.LitJson;
using DataBase = LORMELIN.DataBase;

namespace DogServer
{
    /// <summary>
    /// 客户端信息
    /// </summary>
    public class ClientInfo : LORMELIN.Net.ClientInfo<XTcpClient>, Interfaces.IMerge<ClientInfo>, Interfaces.IMerge
    {
        /// <summary>
        /// 连接次数
        /// </summary>
        [LitJson.Json(exportName = "连接次数"), DisplayName("连接次数"), Description("接收到的连接请求的次数")]
        public int connectCount { get; internal set; }

        /// <summary>
        /// 累加, 用于获取连接ID
        /// </summary>
        [LitJson.Json(false)]
        public static volatile int connectionIDAccumulator;

        /// <summary>
        /// 连接ID
        /// </summary>
        [LitJson.Json(exportName = "连接ID"), DisplayName("连接ID"), DataBase.Field(index = -2)]
        public int connectionID { get; } = System.Threading.Interlocked.Increment(ref connectionIDAccumulator);

        /// <summary>
        /// 加密锁
        /// </summary>
        [LitJson.Json(false)]
        public LORMELIN.PluginDog.DogReader dog = null;

        /// <summary>
        /// 认证次数
        /// </summary>
        [LitJson.Json(exportName = "认证次数"), DisplayName("认证次数"), Description("通过认证(包括用户认证)的次数")]
        public int authenticationCount { get; internal set; }

        /// <summary>
        /// 用户名
        /// </summary>
        [LitJson.Json(exportName = "用户名"), DisplayName("用户名"), DataBase.Field(index = -1)]
        public string userName => user?.name;

        /// <summary>
        /// 用户描述
        /// </summary>
        [LitJson.Json(exportName = "用户描述"), DataBase.Field(ignore = true)]
        public string userDescription => user?.descript;

        /// <summary>
        /// 设备ID
        /// </summary>
        [LitJson.Json(exportName = "设备ID"), DisplayName("设备ID"), DataBase.Field(index = 0)]
        public string deviceID { get; set; }

        /// <summary>
        /// 用户信息
        /// </summary>
        [LitJson.Json(false)]
        public UserInfo user = null;

        /// <summary>
        /// 最近一次的请求数据
        /// </summary>
        internal SCDQ_V1 lastSCDQ { get; private set; }
        /// <summary>
        /// 最近一次的应答数据
        /// </summary>
        internal SCDA_V1 lastSCDA { get; private set; }

        /// <summary>
        /// Besides keeping the pair, this copies the request's device ID, which changes IndexString
        /// and so the key this record is looked up under in ClientManager.
        /// </summary>
        internal void SetQA(SCDQ_V1 q, SCDA_V1 a)
        {
            lastSCDQ = q;
            lastSCDA = a;
            this.deviceID = q.deviceID;
        }

        /// <summary>
        /// 设置客户端首次连接
        /// </summary>
        public void SetNewClientConnection()
        {
            ++connectCount;

            // lastTime is what SinceLastTime measures, so each new connection restarts the idle
            // clock that ClientManager.RemoveInvalidClient checks.
            lastTime = System.DateTime.Now;

            MsgManager.instance.SendMsg(EMsg.NewClientConnection, this);
        }

        /// <summary>
        /// Set by OnValid and cleared by OnInvalid or by the close-time special case; when it is
        /// false at close, a ClientInvalid message is sent.
        /// </summary>
        internal bool valid = false;

        /// <summary>
        /// 设置客户端认证通过
        /// </summary>
        public void SetClientAuthenticationPass()
        {
            // The lookup is by IndexString, so another ClientInfo instance with the same user, IP
            // and device ID counts as already present.
            var beforeClient = ClientManager.instance.GetClient(this);

            if (beforeClient == null)
            {
                //添加
                ++authenticationCount;
                lastTime = System.DateTime.Now;

                // AddClient returns false only for a null client or a key already present, so this
                // branch fails only if the key was stored after the lookup above.
                if (ClientManager.instance.AddClient(this))
                {
                    //全新用户 认证通过
                    Log.InfoFormat("添加有效客户端: {0} ,用户: [{1}] 成功！", realClient.remoteIP, userDescription);
                    beforeClient = this;
                }
                else
                {
                    //不应该到这里的
                    Log.WarningFormat("添加有效客户端: {0} ,用户: [{1}] 失败！", realClient.remoteIP, userDescription);
                    return;
                }
            }
            else
            {
                // The stored record takes over this connection's counters and last request/answer
                // while this object's counters are zeroed, so the stored record keeps accumulating
                // across reconnects.
                beforeClient.Merge(this);
                ++beforeClient.authenticationCount;
                beforeClient.lastTime = System.DateTime.Now;
            }

            // Runs on both paths; a failed AddClient has returned above, so beforeClient is set here.
            beforeClient.OnValid();

            MsgManager.instance.SendMsg(EMsg.ClientAuthenticationPass, beforeClient);
        }

        /// <summary>
        /// 设置客户端将要关闭
        /// </summary>
        public void SetClientConnectionWillClose()
        {
            MsgManager.instance.SendMsg(EMsg.ClientConnectionWillClose, this);

            //特例情况V3(含)之前版本数据包首次认证时 设备ID 信息丢失
            if (lastSCDQ != null && !(lastSCDQ is SCDQ_V4) && string.IsNullOrEmpty(deviceID))
            {
                Log.WarningFormat("特例情况V3(含)之前版本数据包首次认证时 设备ID 信息丢失!尝试手动移除客户端: {0} ,用户: [{1}] 后重新认证!", ip, userDescription);
                // RemoveClient looks the record up by its current IndexString and, when found,
                // sends the invalidation messages and unregisters the client from its user.
                ClientManager.instance.RemoveClient(this);

                // RemoveClient only invalidates when it finds the key, so valid is also cleared
                // here for the case where nothing was removed.
                valid = false;//设置为无效连接
            }

            //发送无效消息
            if (!valid) MsgManager.instance.SendMsg(EMsg.ClientInvalid, this);

            var client = ClientManager.instance.GetClient(this);

            if (client == null) return;
            // When this connection was merged into an earlier record, only the send counters are
            // added here; receive counters and connectCount are not.
            if (client != this)
            {
                //统计
                client.sendBytes += sendBytes;
                client.sendPackageCount += sendPackageCount;
            }

            MsgManager.instance.SendMsg(EMsg.UpdateClient, client);
        }

        /// <summary>
        /// 设置为有效
        /// </summary>
        public void OnValid()
        {
            valid = true;
            user?.AddClient(this);
        }

        /// <summary>
        /// 设置为无效
        /// </summary>
        public void OnInvalid()
        {
            valid = false;
            user?.RemoveClient(this);
        }

        /// <summary>
        /// 最后一次通讯时间
        /// </summary>
        /// <returns></returns>
        public System.TimeSpan SinceLastTime()
        {
            return System.DateTime.Now - lastTime;
        }

        /// <summary>
        /// 合并其他客户端对象
        /// </summary>
        /// <param name="other">其他客户端对象</param>
        public void Merge(ClientInfo other)
        {
            // Merging with itself is skipped, since zeroing the other side's counters would then
            // wipe this record's own totals.
            if (other == null || other == this) return;

            // A non-empty device ID is kept, so a merge changes this record's key only when its
            // device ID was empty.
            if (string.IsNullOrEmpty(deviceID)) deviceID = other.deviceID;
            lastSCDQ = other.lastSCDQ;
            lastSCDA = other.lastSCDA;

            port = other.port;

            // Example: this has receiveBytes 100 and other has 40; afterwards this has 140 and
            // other has 0, so merging the same other again adds only what it received since.
            receiveBytes += other.receiveBytes;
            receivePackageCount += other.receivePackageCount;

            sendBytes += other.sendBytes;
            sendPackageCount += other.sendPackageCount;

            connectCount += other.connectCount;

            //已合并的计数清零, 再次合并时只累加此后新增的部分
            other.receiveBytes = other.receivePackageCount = other.sendBytes = other.sendPackageCount = 0;
            other.connectCount = 0;
        }

        /// <summary>
        /// 合并其他客户端对象
        /// </summary>
        /// <param name="other">其他客户端对象</param>
        public void Merge(object other)
        {
            Merge(other as ClientInfo);
        }

        /// <summary>
        /// 索引字符串
        /// </summary>
        /// <returns>[userName]/[ip]/[deviceID] </returns>
        public string IndexString()
        {
            // Null parts render as empty text, so a client with no user and no device ID yields
            // "/" followed by its ip and a trailing "/".
            return $"{userName}/{ip}/{deviceID}";
        }

        /// <summary>
        /// 获取锁定时长
        /// </summary>
        /// <param name="defaultLockTimeLength">默认锁定时间</param>
        /// <returns></returns>
        public int GetLockTimeLength(int defaultLockTimeLength)
        {
            // The returned value is compared with idle seconds in RemoveInvalidClient; the user's
            // lockTimeLength replaces the caller's default only when a user record is attached.
            if (user == null || user.user is null) return defaultLockTimeLength;
            return user.user.lockTimeLength;
        }
    }
}
