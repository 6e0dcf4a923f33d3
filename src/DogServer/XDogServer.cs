/*
 * Runs a TCP authentication server that proves licence validity from a hardware dongle, or from a
 * Dupkg file matched against a device activation code when the config asks for it. Init loads
 * Config.json and registers one handler per question type. Startup validates the dongle, may start
 * the user system, listens on a port, and starts a watch thread chosen by whether the certificate
 * is local or network. Each connection goes through HandleClient, which rechecks the dongle
 * through a short-lived cache and applies loopback and client-count limits. It then routes
 * questions to the registered handlers, which read the shared scd field to choose local or network
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LORMELIN;
using LORMELIN.Algorithms;
using LORMELIN.Attributes;
using LORMELIN.ComponentModel;
using LORMELIN.Helper;
using LORMELIN.IO;
using LORMELIN.Message;
using LORMELIN.PluginCommonUtils.Safety;
using LORMELIN.PluginDog;
using LORMELIN.Net;
using LORMELIN.Net.Tcp;
using LORMELIN.Microsoft.Devices;
using DogUpdate;

namespace DogServer
{
    /// <summary>
    /// XDog认证服务
    /// </summary>
    [Name("XDreamer认证服务")]
    public class XDogServer : BaseServerManager<XDogServer, XTcpServerS, ClientInfo>
    {
        #region 设置

        /// <summary>名称</summary>
        public const string Name = "XDreamer认证服务";
        /// <summary>默认工作时间长度</summary>
        public const int DefaultWorkTimeLength = 300; //秒
        /// <summary>默认最小工作时间长度</summary>
        public const int DefaultMinWorkTimeLength = 60; //秒

        /// <summary>配置文件</summary>
        internal JsonFile<ConfigData> configFile = new JsonFile<ConfigData>();

        /// <summary>
        /// Cached activation code for Dupkg mode. The dogReader getter loads it lazily, and it is
        /// cleared on every failed check and in Stop, so the next access reads it again.
        /// </summary>
        DeviceActivateCode _deviceActivateCode = null;

        /// <summary>服务事件</summary>
        public IServerEvent serverEvent;

        /// <summary>加密狗读取器</summary>
        public DogReader dogReader
        {
            // Produces a reader on each access; callers must handle a null result. In Dupkg mode a
            // fresh DogUpdateInfoReader is built every time, so expiry or a file mismatch shows up
            // on the next call, including the per-question call in HandleClient.
            get
            {
                if (useDupkgInsteadOfDog)
                {
                    if (_deviceActivateCode is null)
                    {
                        Log.Debug("将使用非硬件加密狗模式(即使用Dupkg文件)启动服务！");
                        // Runs only while the cache is empty; after a success, later accesses skip
                        // straight to the time check.
                        if (!ActivateHelper.TryGetDeviceActivateCode(out _deviceActivateCode))
                        {
                            Log.ErrorFormat("尝试获取设备激活码失败！");
                            _deviceActivateCode = null;
                            return null;
                        }
                    }
                    // The time check runs even on a cached code, so an activation that expires
                    // while the service runs makes this getter return null from then on.
                    if (!DeviceActivateCodeHelper.CheckTime(_deviceActivateCode))
                    {
                        Log.ErrorFormat("设备激活码已过期！");
                        _deviceActivateCode = null;
                        return null;
                    }
                    var reader = new DogUpdateInfoReader()
                    {
                        dupkgUser = _deviceActivateCode.dupkgUser,
                        checkDupkgGuid = _deviceActivateCode.checkDupkgGuid,
                        dupkgGuids = _deviceActivateCode.dupkgGuids,
                        dupkgFileName = configFile.config.dupkgFileName,
                    };
                    // A mismatch also drops the cached code, so the next access reloads it instead
                    // of reusing a code that just failed.
                    if (!reader.isValid)
                    {
                        Log.ErrorFormat("设备激活码与Dupkg文件不匹配！");
                        _deviceActivateCode = null;
                        return null;
                    }
                    return reader;
                }
                else
                {
                    // Hardware mode keeps nothing in this class; whichever dongle the lookup
                    // returns is used for that one call.
                    return DogReader.FirstOrDefaultLORMELINDog();
                }
            }
        }

        /// <summary>
        /// Backed by the config object, so a change here persists once configFile.Save runs.
        /// </summary>
        internal bool useDupkgInsteadOfDog
        {
            get { return configFile.config.isUseDupkgInsteadOfDog; }
            set { configFile.config.isUseDupkgInsteadOfDog = value; }
        }

        /// <summary>输出日志</summary>
        public bool outputLog { get { return configFile.config.isOutputLog; } }
        /// <summary>自动启动服务</summary>
        public bool autoStartServer { get { return configFile.config.isAutoStartServer; } }
        /// <summary>本地服务无请求时自动关闭的时间(秒)</summary>
        public int autoCloseSecondsWhenLocal
        {
            get
            {
                var v = configFile.config.autoCloseSecondsWhenLocal;
                // Clamped to a floor of DefaultMinWorkTimeLength: a configured 30 gives 60, and
                // 120 stays 120.
                return v >= DefaultMinWorkTimeLength ? v : DefaultMinWorkTimeLength;
            }
        }

        /// <summary>自动清理客户端信息时间间隔</summary>
        public int autoClearClientSeconds { get { var v = configFile.config.autoClearClientSeconds; return v >= User.DefaultMinLockTimeLength ? v : User.DefaultMinLockTimeLength; } }

        /// <summary>自动尝试启动服务次数</summary>
        public int autoTryStartServerCount { get { return configFile.config.autoTryStartServerCount; } }

        /// <summary>监控任务睡眠时间</summary>
        public int watchTaskSleepSeconds { get { return configFile.config.watchTaskSleepSeconds; } }

        /// <summary>默认端口</summary>
        public const int DefaultPort = XNetworkDefaultInfo.DefaultPort;

        /// <summary>端口</summary>
        public int port
        {
            // The live listening port wins when it is positive, so after a fallback start on
            // another port this reports that port. If the server is not listening or the read
            // throws, the configured port is returned.
            get { try { var p = server.listenPort; return p > 0 ? p : configFile.config.port; } catch { return configFile.config.port; } }
            set
            {
                // Compares against the effective port from the getter, so setting the value the
                // server is already listening on leaves the config untouched.
                if (port == value) return;
                configFile.config.port = value;
            }
        }

        /// <summary>组件信息列表</summary>
        public List<ComponentInfo> components { get { return configFile.config.components; } }

        /// <summary>
        /// Decoded certificate shared by Startup, CheckDog and the question handlers, which read
        /// localOrNet from it. CheckDog sets it to null before re-reading, so it is null after a
        /// failed recheck.
        /// </summary>
        internal SafetyCertificateData scd { get; private set; }

        #endregion

        /// <summary>
        /// 新建一个新的服务
        /// </summary>
        /// <returns></returns>
        protected override XTcpServerS NewServer()
        {
            return new XTcpServerS();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public override bool Init()
        {
            // Config must be loaded before Register and before any property that reads
            // configFile.config.
            configFile.Load("Config.json");

            // Fills the handles table that HandleClient's question loop dispatches through.
            Register();

            return true;
        }

        /// <summary>
        /// 释放
        /// </summary>
        public override void Release()
        {
            // Persists the config, including any port or Dupkg-mode change made through the
            // setters.
            configFile.Save();
        }

        /// <summary>
        /// Full startup validation, in order: reader present, base info, data, signature, decrypted
        /// certificate, dongle clock inside the certificate window, and a valid user GUID. Each
        /// failure is logged and returns null.
        /// </summary>
        DogData StartCheckDog()
        {
            var dogReader = this.dogReader;
            if (dogReader == null)
            {
                Log.Error("当前计算机上未找到有效的加密狗！！");
                return null;
            }

            var info = dogReader.GetDogBaseInfo();
            if (info == null)
            {
                Log.Error("获取当前计算机上加密狗基础信息失败！！");
                return null;
            }

            var dogData = dogReader.Read();
            if (dogData == null)
            {
                Log.Error("当前计算机上加密狗无数据！！");
                return null;
            }
            if (!dogData.CheckSignature())
            {
                Log.Error("当前计算机上加密狗数据校验失败！！");
                return null;
            }

            // scd is assigned before the time and GUID checks, so a later failure still leaves
            // this certificate in the field.
            scd = SafetyCertificateData.FromCiphertext(dogData.data);
            if (scd == null)
            {
                Log.Error("当前计算机上加密狗数据无效！！");
                return null;
            }

            // Both bounds are inclusive. If the dongle clock cannot be read, that counts as a
            // failure just like an out-of-range time.
            if (!(info.GetDogTime(out DateTime dogTime) && dogTime >= scd.startTime && dogTime <= scd.expirationTime))
            {
                Log.Error("当前计算机上加密狗时间无效或已过期！！");
                return null;
            }

            if (!GuidHelper.IsValid(scd.user))
            {
                Log.Error("当前加密狗用户GUID无效！");
                return null;
            }

            return dogData;
        }

        /// <summary>用户系统是否上线</summary>
        public bool userSystemOnLine { get; private set; }

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <returns></returns>
        public override bool Startup()
        {
            // An already running server returns true without checking the dongle again.
            if (server.IsRunning()) return true; //已经在运行之中

            // Startup uses the stricter StartCheckDog. CheckDog, used per connection, skips the
            // base-info, time and GUID checks.
            var dogData = StartCheckDog();
            if (dogData == null) return false;

            // The user system starts only when the dongle data flags it and the certificate is a
            // network one; a local certificate ignores the flag.
            if (dogData.userSystemOnLine && scd.localOrNet == SafetyCertificateData.EXLocalOrNet.Net)
            {
                // The flag stays false if UserManager fails to start, and Startup then returns
                // false before any listening begins.
                userSystemOnLine = false;
                //启动User服务器
                if (!UserManager.instance.Startup()) return false;
                userSystemOnLine = true;
            }

            // Read before the server starts, so the getter falls back to the configured port
            // unless the server is still listening from earlier.
            var port = this.port;

            // The key and handler are set before listening so the first accepted client already
            // has both.
            server.SetRSAPrivateKey(dogData.netRSAPrivateKey);
            server.handleClient = HandleClient;

            if (!server.Startup(port))
            {
                // With auto-try on, the fallback takes the first free port from DefaultPort up.
                if (!configFile.config.isAutoTryPort || !server.SmartStartup(DefaultPort)) //尝试自动使用备用端口
                {
                    // The log shows the requested port, not the fallback range that was also
                    // tried.
                    Log.Error("启动网络监听失败，端口: " + port.ToString());
                    return false;
                }
            }
            // Restarts the idle counter that WatchHandleWhenLocal uses to decide when to ask for a
            // close.
            timerCount = 0;

            // Only Local and Net start a watch thread; any other certificate type runs without
            // one.
            if (scd.localOrNet == SafetyCertificateData.EXLocalOrNet.Local)
            {
                watchThread = new Thread(WatchHandleWhenLocal);
                watchThread.Start();
            }
            else if (scd.localOrNet == SafetyCertificateData.EXLocalOrNet.Net)
            {
                watchThread = new Thread(WatchHandleWhenNet);
                watchThread.Start();
            }

            configFile.Save(); //保存以记录设置默认端口

            return true;
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        public override void Stop()
        {
            // The listener is stopped first. validDog is then cleared so the next cached CheckDog
            // does a full read, and the activation code is cleared so Dupkg mode reloads it.
            server.Stop();
            validDog = false;
            _deviceActivateCode = null;
            userSystemOnLine = false;
            UserManager.instance.Stop();
            ClientManager.instance.Stop();
            configFile.Save();
            try
            {
                // Any exception from aborting the thread is swallowed, and the finally block
                // clears the reference either way so a later Startup can create a new thread.
                watchThread?.Abort();
            }
            catch { }
            finally
            {
                watchThread = null;
            }
        }

        /// <summary>是否正在运行</summary>
        /// <returns></returns>
        public override bool IsRunning()
        {
            return server.IsRunning();
        }

        /// <summary>
        /// Text built by CheckDog from the last successful read; GetDogContentDescription returns
        /// it.
        /// </summary>
        string _dogContentDescription = "";

        /// <summary>
        /// Together with scdExpirationTime and checkCount, lets CheckDog(true) skip reading the
        /// dongle.
        /// </summary>
        bool validDog;

        /// <summary>
        /// 检查狗的有效性
        /// </summary>
        /// <returns></returns>
        public bool CheckDog(bool userCache = false)
        {
            // The cache is used only if all conditions hold, and checkCount is decremented only
            // when the earlier ones pass. With checkCount at 300, cached calls see 299 down to 0,
            // so 300 calls pass. The 301st sees -1 and forces a full read, as does passing 300
            // seconds.
            if (userCache && validDog && DateTime.Now < scdExpirationTime && --checkCount >= 0) return true;

            // State is reset before reading, so any failure below leaves validDog false and scd
            // null.
            validDog = false;
            _dogContentDescription = "";
            scd = null;

            var dogReader = this.dogReader;
            if (dogReader == null)
            {
                Log.Error("当前计算机上未找到有效的加密狗！！");
                return false;
            }
            var dogData = dogReader.Read();
            if (dogData == null)
            {
                Log.Error("当前计算机上加密狗无数据！！");
                return false;
            }
            if (!dogData.CheckSignature())
            {
                Log.Error("当前计算机上加密狗数据校验失败！！");
                return false;
            }

            scd = SafetyCertificateData.FromCiphertext(dogData.data);
            if (scd == null)
            {
                Log.Error("当前计算机上加密狗数据无效！！");
                return false;
            }

            // The friendly certificate text gets a watermark suffix and a user-system suffix when
            // the dongle data sets those flags.
            this._dogContentDescription = scd.ToFriendlyString();
            if (dogData.hasWatermark) _dogContentDescription += ",有水印";
            if (dogData.userSystemOnLine) _dogContentDescription += ",用户系统";

            validDog = true;
            // Opens a fresh cache window of ValidTimeLengthSeconds and AvailableCount uses.
            scdExpirationTime = DateTime.Now.AddSeconds(ValidTimeLengthSeconds);
            checkCount = AvailableCount;
            return true;
        }

        /// <summary>
        /// 获取狗内容说明
        /// </summary>
        /// <returns></returns>
        public string GetDogContentDescription()
        {
            // A missing certificate or empty text gives a fixed invalid-dongle message instead of
            // an empty string.
            if (scd is null || string.IsNullOrEmpty(_dogContentDescription)) return "当前加密狗数据无效！！";
            return _dogContentDescription;
        }

        Thread watchThread = null;

        /// <summary>
        /// Written by connection threads, which reset it, and by the local watch thread, which
        /// increments it.
        /// </summary>
        volatile int timerCount = 0;

        /// <summary>
        /// 监控处理-本地
        /// </summary>
        public void WatchHandleWhenLocal()
        {
            // Loops until Stop aborts the thread; there is no other exit.
            while (true)
            {
                Thread.Sleep(watchTaskSleepSeconds * 1000);

                try
                {
                    // Example with a 10-second sleep and a 300-second limit: the 31st tick without
                    // a client gives 310 > 300 and requests a close. The counter is not reset
                    // here, so each later tick requests again until a client resets it.
                    if (++timerCount * watchTaskSleepSeconds > autoCloseSecondsWhenLocal) //长时间未进行认证则自动关闭
                    {
                        // If serverEvent is null, the exception is caught below and only logged.
                        serverEvent.NeedClose("长时间无客户端连接或认证请求！");
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception("本地认证服务-监视线程异常: " + ex);
                }
            }
        }

        /// <summary>
        /// 监控处理-网络
        /// </summary>
        public void WatchHandleWhenNet()
        {
            while (true)
            {
                // The sleep comes first, so the first cleanup runs one full interval after
                // Startup.
                Thread.Sleep(watchTaskSleepSeconds * 1000);

                // RemoveInvalidClient is called repeatedly until it returns false, so several
                // stale clients can go in one tick.
                try
                {
                    while (ClientManager.instance.RemoveInvalidClient(autoClearClientSeconds)) ;
                }
                catch (Exception ex)
                {
                    Log.Exception("网络认证服务-监视线程异常: " + ex);
                }
            }
        }

        /// <summary>
        /// 客户端数量
        /// </summary>
        public int clientCount { get { return ClientManager.instance.clientCount; } }

        /// <summary>
        /// Runs once for each accepted connection. It first checks the dongle and applies the rules
        /// for the certificate type, then runs the question loop until the connection ends.
        /// </summary>
        void HandleClient(XTcpClient tcpClient)
        {
            #region 客户端验证

            // An exception in this validation block is logged, and handling then goes on to the
            // question loop below.
            try
            {
                //重新检查加密狗，防止中途拨掉加密狗的情况，此时应该拒绝认证
                if (!CheckDog(true))
                {
                    // The connection is dropped without any answer, and MsgManager is told that
                    // the dongle check failed.
                    MsgManager.instance.SendMsg(EMsg.CheckDogFailed, true);
                    return;
                }

                var ip = tcpClient.remoteIP;

                switch (scd.localOrNet)
                {
                    case SafetyCertificateData.EXLocalOrNet.Local:
                        {
                            // The reset happens before the loopback check, so even a rejected
                            // non-loopback client postpones the idle close.
                            timerCount = 0; //拿到客户端之后认为客户端在使用服务，将本地加密狗服务的监控计数重置到0
                            if (!tcpClient.isLoopback)
                            {
                                Log.Warning("无效客户端地址: " + ip + " ,单机狗只能使用环回地址认证");
                                return;
                            }
                            break;
                        }
                    case SafetyCertificateData.EXLocalOrNet.Net:
                        {
                            // -1 means no limit. With a limit of 5 and 5 clients already counted,
                            // a sixth is refused.
                            if (scd.pcCountWhenNet != -1 && clientCount >= scd.pcCountWhenNet)
                            {
                                Log.Warning("已达到加密狗可处理的最大客户端数: " + scd.pcCountWhenNet + "，客户端: " + ip + " 请求认证被拒绝！");
                                return;
                            }
                            break;
                        }
                    // Any certificate type other than Local or Net refuses every client.
                    default:
                        {
                            Log.Warning("客户端: " + ip + " 请求认证被拒绝，当前加密狗类型无效！");
                            return;
                        }
                }
            }
            catch (Exception ex)
            {
                Log.Exception("未知异常: " + ex);
            }

            #endregion

            // Tracks traffic and authentication state for this connection; the question handlers
            // receive it as their client argument.
            var client = new ClientInfo()
            {
                client = tcpClient,
                ip = tcpClient.remoteIP,
                port = tcpClient.remotePort,
            };

            tcpClient.noDelay = true;
            // Both timeouts are 300000 ms, five minutes.
            tcpClient.readTimeout = 300000;
            tcpClient.writeTimeout = 300000;
            try
            {
                // Paired with SetClientConnectionWillClose in the finally block, so the close
                // bookkeeping runs even if the question loop throws.
                client.SetNewClientConnection();
                // The callback runs once per received question and its result is sent as the
                // answer. Send statistics are updated only when the loop returns true.
                if (XTcpServer<XTcpClient>.QuestionHandle(tcpClient,
                    (c, q) =>
                    {
                        client.UpdateReceiveInfo(tcpClient.readBytes);

                        // The reader is fetched again for every question, so a dongle removed or a
                        // Dupkg code expiring mid-session makes the next question get a null
                        // answer.
                        client.dog = this.dogReader;
                        if (client.dog == null)
                        {
                            Log.Error(string.Format("拒绝客户端:{0} 的请求！加密狗无效！", client.client.remoteAddress));
                            return null;
                        }

                        // Dispatches on the question's type to the matching lambda added in
                        // Register.
                        return handles.Call(q, this, client);
                    }))
                {
                    client.UpdateSendInfo(tcpClient.writeBytes);
                }
            }
            finally
            {
                client.SetClientConnectionWillClose();
            }
        }

        /// <summary>
        /// End of the window in which CheckDog(true) trusts its last result.
        /// </summary>
        DateTime scdExpirationTime;
        int checkCount;
        const double ValidTimeLengthSeconds = 300; //加密狗数据本地有效期时间(s)
        /// <summary>
        /// Maximum number of cached CheckDog(true) hits before a full re-read.
        /// </summary>
        const int AvailableCount = 300; //加密狗本地有效次数

        /// <summary>
        /// Adds a handler for each certificate question version V5 to V1, the plain adaptive SCDQ,
        /// and the dongle-time query. Versioned handlers return an answer with error set when they
        /// reject. The plain SCDQ and dongle-time handlers return null instead.
        /// </summary>
        void Register()
        {
            //计算机-加密狗-安全性认证, 添加机器码报错与提示
            Register<SCDQ_V5>((q, manager, client) =>
            {
                #region 认证响应

                var a = new SCDA_V5();

                // Each handler reads the dongle again through the client's reader and checks the
                // signature before anything else.
                var dog_data = client.dog.Read();
                if (dog_data == null || !dog_data.CheckSignature())
                {
                    a.error = "服务端加密狗数据无效！";
                    Log.Error(string.Format("拒绝客户端:{0} 的认证V5请求！{1}", client.client.remoteAddress, a.error));
                    return a;
                }

                // The question and answer are attached to the client before the blacklist check,
                // so rejected requests are recorded too.
                client.SetQA(q, a);

                if (InBlackList(q, manager, client, a)) return a;

                // Decides on the server's shared scd field, not on the certificate decoded from
                // this read.
                if (dog_data.userSystemOnLine && scd.localOrNet == SafetyCertificateData.EXLocalOrNet.Net)
                {
                    // V5 has no loopback shortcut: every client goes through UserValid_V5 when the
                    // user system is on.
                    a.userSystemOnLine = true; //用户系统上线

                    //验证是否有用户
                    if (!UserManager.instance.UserValid_V5(client, q, a))
                    {
                        // UserValid_V5 fills a.error itself; the handler only logs it and returns
                        // the answer.
                        Log.Error(string.Format("拒绝客户端:{0} 的安全证书V5请求！用户:[{1}] ,错误: {2}", client.client.remoteAddress, client.IndexString(), a.error));
                        return a;
                    }

                    // Uses OR so that a watermark from either the user's info or the dongle data
                    // is kept.
                    a.otherinfo.hasWatermark |= dog_data.hasWatermark;
                    a.otherinfo._authenticationRuntimePlatform = client.user.user.authenticationRuntimePlatform;
                }
                else
                {
                    // Outside the user system the client gets the default user so later logging
                    // and userName have a value.
                    client.user = UserInfo.Default; //补充加上

                    // The local scd hides the field; this copy supplies the component lists for
                    // the answer.
                    var scd = SafetyCertificateData.FromCiphertext(dog_data.data);
                    if (scd == null)
                    {
                        a.error = "服务器解析安全证书数据(SCD)失败";
                        Log.Error(string.Format("拒绝客户端:{0} 的安全证书V5请求！用户:[{1}] ,错误: {2}", client.client.remoteAddress, client.IndexString(), a.error));
                        // Even on a decode failure the answer carries the watermark flag.
                        a.otherinfo = new SCD_OtherInfo() { hasWatermark = dog_data.hasWatermark };
                        return a;
                    }
                    // Only this V5 path sends forbidden, allowed and default component handling to
                    // the client.
                    a.otherinfo = new SCD_OtherInfo()
                    {
                        hasWatermark = dog_data.hasWatermark,
                        forbiddenComponents = scd.forbiddenComponents,
                        allowComponents = scd.allowComponents,
                        defaultHandleComponentUse = scd.defaultHandleComponentUse,
                    };
                }

                Log.InfoFormat("客户端:{0} 认证V5通过! 用户:[{1}] ,{2}", client.client.remoteAddress, client.userName, q.ToFriendlyString());

                // The client is marked authenticated only after every check has passed, just
                // before the certificate bytes are returned.
                client.SetClientAuthenticationPass();
                a.scd = dog_data.data;
                // The request's guid is echoed so the client can match the answer to its question.
                a.guid = q.guid;
                return a;

                #endregion
            });
            // Same order as V5: read, signature, SetQA, blacklist. Difference: with the user
            // system on, a loopback client skips user validation and gets the local user.
            Register<SCDQ_V4>((q, manager, client) =>
            {
                #region 认证响应

                var a = new SCDA_V4();

                var dog_data = client.dog.Read();
                if (dog_data == null || !dog_data.CheckSignature())
                {
                    a.error = "服务端加密狗数据无效！";
                    Log.Error(string.Format("拒绝客户端:{0} 的认证V4请求！{1}", client.client.remoteAddress, a.error));
                    return a;
                }

                client.SetQA(q, a);

                if (InBlackList(q, manager, client, a)) return a;

                if (dog_data.userSystemOnLine && scd.localOrNet == SafetyCertificateData.EXLocalOrNet.Net)
                {
                    // Loopback is taken from realClient, not from the client wrapper used for
                    // logging addresses.
                    if (client.realClient.isLoopback)
                    {
                        Log.InfoFormat("环回地址客户端: {0}, 网络加密狗特例情况: 智能跳过用户系统认证V4！", client.client.remoteAddress);
                        client.user = UserInfo.Local;

                        a.otherinfo = new SCD_OtherInfo() { hasWatermark = dog_data.hasWatermark };
                    }
                    else
                    {
                        //验证是否有用户
                        if (!UserManager.instance.UserValid_V4(client, q, out a.error, out a.otherinfo))
                        {
                            Log.Error(string.Format("拒绝客户端:{0} 的安全证书V4请求！用户:[{1}] ,错误: {2}", client.client.remoteAddress, client.IndexString(), a.error));
                            return a;
                        }

                        a.otherinfo.hasWatermark |= dog_data.hasWatermark;
                        a.otherinfo._authenticationRuntimePlatform = client.user.user.authenticationRuntimePlatform;
                    }
                }
                else
                {
                    // Without the user system the answer carries only the watermark flag, no
                    // component lists.
                    client.user = UserInfo.Default;
                    a.otherinfo = new SCD_OtherInfo() { hasWatermark = dog_data.hasWatermark };
                }

                Log.InfoFormat("客户端:{0} 认证V4通过! 用户:[{1}] ,{2}", client.client.remoteAddress, client.userName, q.ToFriendlyString());

                client.SetClientAuthenticationPass();
                a.scd = dog_data.data;
                a.guid = q.guid;
                return a;

                #endregion
            });
            // Same flow as the V4 handler, using UserValid_V3 for non-loopback clients.
            Register<SCDQ_V3>((q, manager, client) =>
            {
                #region 认证响应

                var a = new SCDA_V3();

                var dog_data = client.dog.Read();
                if (dog_data == null || !dog_data.CheckSignature())
                {
                    a.error = "服务端加密狗数据无效！";
                    Log.Error(string.Format("拒绝客户端:{0} 的认证V3请求！{1}", client.client.remoteAddress, a.error));
                    return a;
                }

                client.SetQA(q, a);

                if (InBlackList(q, manager, client, a)) return a;

                if (dog_data.userSystemOnLine && scd.localOrNet == SafetyCertificateData.EXLocalOrNet.Net)
                {
                    if (client.realClient.isLoopback)
                    {
                        Log.InfoFormat("环回地址客户端: {0}, 网络加密狗特例情况: 智能跳过用户系统认证V3！", client.client.remoteAddress);
                        client.user = UserInfo.Local;

                        a.otherinfo = new SCD_OtherInfo() { hasWatermark = dog_data.hasWatermark };
                    }
                    else
                    {
                        //验证是否有用户
                        if (!UserManager.instance.UserValid_V3(client, q, out a.error, out a.otherinfo))
                        {
                            Log.Error(string.Format("拒绝客户端:{0} 的安全证书V3请求！用户:[{1}] ,错误: {2}", client.client.remoteAddress, client.IndexString(), a.error));
                            return a;
                        }

                        a.otherinfo.hasWatermark |= dog_data.hasWatermark;
                        a.otherinfo._authenticationRuntimePlatform = client.user.user.authenticationRuntimePlatform;
                    }
                }
                else
                {
                    client.user = UserInfo.Default;
                    a.otherinfo = new SCD_OtherInfo() { hasWatermark = dog_data.hasWatermark };
                }

                Log.InfoFormat("客户端:{0} 认证V3通过! 用户:[{1}] ,{2}", client.client.remoteAddress, client.userName, q.ToFriendlyString());

                client.SetClientAuthenticationPass();
                a.scd = dog_data.data;
                a.guid = q.guid;
                return a;

                #endregion
            });
            // Same flow as the V4 handler, using UserValid_V2 for non-loopback clients.
            Register<SCDQ_V2>((q, manager, client) =>
            {
                #region 认证响应

                var a = new SCDA_V2();

                var dog_data = client.dog.Read();
                if (dog_data == null || !dog_data.CheckSignature())
                {
                    a.error = "服务端加密狗数据无效！";
                    Log.Error(string.Format("拒绝客户端:{0} 的认证V2请求！{1}", client.client.remoteAddress, a.error));
                    return a;
                }

                client.SetQA(q, a);

                if (InBlackList(q, manager, client, a)) return a;

                if (dog_data.userSystemOnLine && scd.localOrNet == SafetyCertificateData.EXLocalOrNet.Net)
                {
                    if (client.realClient.isLoopback)
                    {
                        Log.InfoFormat("环回地址客户端: {0}, 网络加密狗特例情况: 智能跳过用户系统认证V2！", client.client.remoteAddress);
                        client.user = UserInfo.Local;

                        a.otherinfo = new SCD_OtherInfo() { hasWatermark = dog_data.hasWatermark };
                    }
                    else
                    {
                        //验证是否有用户
                        if (!UserManager.instance.UserValid_V2(client, q, out a.error, out a.otherinfo))
                        {
                            Log.Error(string.Format("拒绝客户端:{0} 的安全证书V2请求！用户:[{1}] ,错误: {2}", client.client.remoteAddress, client.IndexString(), a.error));
                            return a;
                        }

                        a.otherinfo.hasWatermark |= dog_data.hasWatermark;
                        a.otherinfo._authenticationRuntimePlatform = client.user.user.authenticationRuntimePlatform;
                    }
                }
                else
                {
                    client.user = UserInfo.Default;
                    a.otherinfo = new SCD_OtherInfo() { hasWatermark = dog_data.hasWatermark };
                }

                Log.InfoFormat("客户端:{0} 认证V2通过! 用户:[{1}] ,{2}", client.client.remoteAddress, client.userName, q.ToFriendlyString());

                client.SetClientAuthenticationPass();
                a.scd = dog_data.data;
                a.guid = q.guid;
                return a;

                #endregion
            });
            // Same read, signature and blacklist steps as the newer handlers, but the answer has
            // no other-info block.
            Register<SCDQ_V1>((q, manager, client) =>
            {
                #region 认证响应

                var a = new SCDA_V1();

                var dog_data = client.dog.Read();
                if (dog_data == null || !dog_data.CheckSignature())
                {
                    a.error = "服务端加密狗数据无效！";
                    Log.Error(string.Format("拒绝客户端:{0} 的认证V1请求！{1}", client.client.remoteAddress, a.error));
                    return a;
                }

                client.SetQA(q, a);

                if (InBlackList(q, manager, client, a)) return a;

                if (dog_data.userSystemOnLine && scd.localOrNet == SafetyCertificateData.EXLocalOrNet.Net)
                {
                    if (client.realClient.isLoopback)
                    {
                        Log.InfoFormat("环回地址客户端: {0}, 网络加密狗特例情况: 智能跳过用户系统认证V1！", client.client.remoteAddress);
                        client.user = UserInfo.Local;
                    }
                    else  //验证是否有用户
                        if (!UserManager.instance.UserValid_V1(client, q, out a.error))
                    {
                        // Reached only for a non-loopback client that UserValid_V1 rejects; a
                        // loopback client falls through to success.
                        Log.Error(string.Format("拒绝客户端:{0} 的安全证书V1请求！用户:[{1}] ,错误: {2}", client.client.remoteAddress, client.IndexString(), a.error));
                        return a;
                    }
                }
                else
                {
                    client.user = UserInfo.Default; //补充加上
                }

                Log.InfoFormat("客户端:{0} 认证V1通过! 用户:[{1}] ,{2}", client.client.remoteAddress, client.userName, q.ToFriendlyString());

                client.SetClientAuthenticationPass();
                a.scd = dog_data.data;
                a.guid = q.guid;
                return a;

                #endregion
            });
            //计算机-加密狗-安全性认证,自适应响应
            Register<SCDQ>((q, manager, client) =>
            {
                #region 认证响应

                var dog_data = client.dog.Read();
                if (dog_data == null || !dog_data.CheckSignature())
                {
                    Log.Error(string.Format("拒绝客户端:{0} 的认证请求！加密狗数据无效！", client.client.remoteAddress));
                    return null;
                }

                if (dog_data.userSystemOnLine && scd.localOrNet == SafetyCertificateData.EXLocalOrNet.Net)
                {
                    if (client.realClient.isLoopback)
                    {
                        Log.InfoFormat("环回地址客户端: {0}, 网络加密狗特例情况: 智能跳过用户系统认证！", client.client.remoteAddress);
                        client.user = UserInfo.Local;
                    }
                    else
                    {
                        Log.ErrorFormat("加密狗服务已启用用户认证系统，客户端版本过低！拒绝客户端:{0} 的认证请求！", client.client.remoteAddress);
                        return null;
                    }
                }
                else
                {
                    client.user = UserInfo.Default; //补充加上
                }
                Log.InfoFormat("客户端:{0} 认证通过! ", client.client.remoteAddress);

                client.SetClientAuthenticationPass();
                // The answer carries only the certificate bytes, with no guid or other info.
                return new SCDA() { scd = dog_data.data };

                #endregion
            });

            //获取加密狗时间
            Register<DogTimeQ>((q, manager, client) =>
            {
                // Uses the reader attached by HandleClient; null base info gives a null answer.
                var info = client.dog.GetDogBaseInfo();
                if (info == null) return null;
                return new DogTimeA() { dogTime = info.dogTime };
            });
        }

        /// <summary>
        /// The versioned handlers all pass their own question and answer objects as these V1 types.
        /// A blacklist hit writes the reason into a.error and returns true.
        /// </summary>
        bool InBlackList(SCDQ_V1 q, XDogServer manager, ClientInfo client, SCDA_V1 a)
        {
            // The IP list is checked before the device list, so a client on both lists gets the IP
            // message.
            if (configFile.config.blackList.ips.Invalid(client.ip))
            {
                a.error = "客户端IP处于黑名单封号期限内！";
                Log.Error(string.Format("拒绝客户端:{0} 的认证V5请求！{1}", client.client.remoteAddress, a.error));
                return true;
            }

            if (configFile.config.blackList.devices.Invalid(client.deviceID))
            {
                a.error = "设备ID处于黑名单封号期限内！";
                Log.Error(string.Format("拒绝客户端:{0} 的认证V5请求！{1}", client.client.remoteAddress, a.error));
                return true;
            }

            return false;
        }
    }
}
