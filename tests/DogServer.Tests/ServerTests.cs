/*
 * Runs the real XDogServer singleton over loopback TCP with a test dongle plugged in. Run sets the
 * port, plugs signed dongle data, registers statistics and starts the server; whatever the
 * outcome, it then pulls the dongle, stops the server and unregisters. The tests ask through
 * TestClient and inspect ClientManager and StatisticsInfo. They cover signed V5 answers, legacy
 * questions, blacklist and seat refusal, merged reconnects, startup without a dongle with port
 * fallback, and the client merge and expiry rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using LORMELIN;
using LORMELIN.Helper;
using LORMELIN.Message;
using LORMELIN.PluginCommonUtils.Safety;
using LORMELIN.PluginDog;
using Xunit;
using EXLocalOrNet = LORMELIN.PluginCommonUtils.Safety.SafetyCertificateData.EXLocalOrNet;

namespace DogServer.Tests
{
    /// <summary>
    /// 认证服务: 经环回 TCP 驱动真实的 XDogServer (端口 17100-17199)
    /// </summary>
    public class ServerTests
    {
        static XDogServer server => XDogServer.instance;

        static void Configure(int port, int autoTryPort = 0)
        {
            server.Init();
            var config = server.configFile.config;
            config.port = port;
            config.autoTryPort = autoTryPort;
            config.watchTaskSleepSeconds = 60;
            config.useDupkgInsteadOfDog = 0;
            // A fresh blacklist keeps entries from an earlier test from refusing the loopback
            // client, and with dupkg mode off, startup needs the plugged dongle.
            config.blackList = new DeviceDataListSet();
        }

        static void StopServer()
        {
            server.Stop();
        }

        /// <summary>
        /// 插入加密狗并启动服务运行测试; 结束时拔出加密狗、停止服务、注销统计监听
        /// </summary>
        static void Run(EXLocalOrNet localOrNet, int pcCountWhenNet, int port, Action<DogData, DogDevice> test)
        {
            Configure(port);
            var dogData = TestDog.NewDogData(TestDog.NewScd(localOrNet, pcCountWhenNet));
            var dog = TestDog.Plug(dogData);
            // Registering StatisticsInfo is what makes the authentication counts update during the
            // test.
            MsgManager.instance.Register(StatisticsInfo.instance);
            try
            {
                Assert.True(server.Startup());
                // With autoTryPort 0, the server must be on exactly the requested port.
                Assert.Equal(port, server.port);
                test(dogData, dog);
            }
            finally
            {
                DogDevice.PullOut(dog);
                StopServer();
                MsgManager.instance.Unregister(StatisticsInfo.instance);
            }
        }

        static string PublicKey(string privateKey)
        {
            // Rebuilds the public key from the dongle's net private key so the answer signature
            // can be verified.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                return rsa.ToXmlString(false);
            }
        }

        [Fact]
        public void ScdqV5_AnsweredWithDogScd_ClientListedAndCounted()
        {
            Run(EXLocalOrNet.Local, -1, 17100, (dogData, dog) =>
            {
                var total = StatisticsInfo.instance.totalAuthenticationCount;
                using (var c = new TestClient(17100))
                {
                    var q = new SCDQ_V5 { deviceID = "device-v5" };
                    var a = c.Ask<SCDA_V5>(q);
                    Assert.Equal("", a.error);
                    Assert.Equal(dogData.data, a.scd);
                    Assert.Equal(q.guid, a.guid);
                    // The answer is signed over the MD5 base64 of its JSON with the dongle's net
                    // private key.
                    Assert.True(RSAHelper.SignatureDeformatter(PublicKey(dogData.netRSAPrivateKey), c.signature, MD5Helper.GetBase64(c.json)));
                }
                var client = Assert.Single(ClientManager.instance.clients.Values);
                Assert.Equal("127.0.0.1", client.ip);
                Assert.Equal("device-v5", client.deviceID);
                Assert.Equal(total + 1, StatisticsInfo.instance.totalAuthenticationCount);
            });
        }

        [Fact]
        public void LegacyScdq_AndDogTime_Answered_UnknownTypeEndsConnection()
        {
            Run(EXLocalOrNet.Local, -1, 17101, (dogData, dog) =>
            {
                // Shifting the dongle clock by two days makes the DogTime answer distinct from the
                // local clock; the range allows one minute of delay.
                dog.timeOffset = TimeSpan.FromDays(2);
                using (var c = new TestClient(17101))
                {
                    Assert.Equal(dogData.data, c.Ask<SCDA>(new SCDQ()).scd);
                    // 旧版客户端没有账号: 记为默认用户, 统计按用户名归组
                    Assert.Equal(UserInfo.Default.name, Assert.Single(ClientManager.instance.clients.Values).userName);
                    Assert.True(StatisticsInfo.instance.infos.ContainsKey(UserInfo.Default.name));

                    var dogTime = c.Ask<DogTimeA>(new DogTimeQ()).dogTime;
                    Assert.InRange(dogTime, DateTime.Now.AddDays(2).AddMinutes(-1), DateTime.Now.AddDays(2));

                    // 设备ID丢失的旧版客户端: 空的黑名单不拒绝
                    Assert.Equal("", c.Ask<SCDA_V1>(new SCDQ_V1()).error);

                    // A question type the server does not handle gets no answer, and the
                    // connection is closed.
                    Assert.Null(c.Ask("System.String\n\"\""));
                    Assert.True(c.closed);
                }
            });
        }

        [Fact]
        public void NetDog_RefusesBlacklistedIp_AndConnectionsPastPcCount()
        {
            Run(EXLocalOrNet.Net, 1, 17102, (dogData, dog) =>
            {
                using (var c = new TestClient(17102))
                {
                    // Blacklisting takes effect on an already open connection, and a refused
                    // question lists no client.
                    server.configFile.config.blackList.ips.Add("127.0.0.1", ELimitTimeLength.OneHour);
                    var a = c.Ask<SCDA_V5>(new SCDQ_V5 { deviceID = "device-net" });
                    Assert.Equal("客户端IP处于黑名单封号期限内！", a.error);
                    Assert.Equal("", a.scd);
                    Assert.Empty(ClientManager.instance.clients);

                    // The same connection is answered once the blacklist is replaced.
                    server.configFile.config.blackList = new DeviceDataListSet();
                    Assert.Equal(dogData.data, c.Ask<SCDA_V5>(new SCDQ_V5 { deviceID = "device-net" }).scd);
                    Assert.Single(ClientManager.instance.clients);
                }
                using (var c = new TestClient(17102))
                {
                    // With one seat taken, a second device on a new connection is closed
                    // unanswered.
                    Assert.Null(c.Ask<SCDA_V5>(new SCDQ_V5 { deviceID = "device-net-2" }));
                    Assert.True(c.closed);
                }
            });
        }

        [Fact]
        public void Reconnect_MergedIntoListedClient_CountsAddUp()
        {
            Run(EXLocalOrNet.Net, -1, 17103, (dogData, dog) =>
            {
                int port = 0, asked = 0;
                // Two connections with the same device ID ask 3 and then 2 times; the second is
                // merged into the client listed for the first.
                foreach (var times in new[] { 3, 2 })
                {
                    using (var c = new TestClient(17103))
                    {
                        for (int a = 0; a < times; a++) Assert.NotNull(c.Ask<SCDA_V5>(new SCDQ_V5 { deviceID = "device-merge" }));
                        port = c.localPort;
                    }
                    asked += times;
                    var kept = Assert.Single(ClientManager.instance.clients.Values);
                    // The send counter can lag behind the answer the client already read, so this
                    // waits up to 2 s (100 × 20 ms) for it to reach the total asked.
                    for (int t = 0; t < 100 && kept.sendPackageCount < asked; t++) Thread.Sleep(20);
                }
                var client = Assert.Single(ClientManager.instance.clients.Values);
                // Counts add up over both connections (3 + 2 = 5), while the port is the second
                // connection's local port.
                Assert.Equal(2, client.connectCount);
                Assert.Equal(5, client.authenticationCount);
                Assert.Equal(5, client.receivePackageCount);
                Assert.Equal(5, client.sendPackageCount);
                Assert.Equal(port, client.port);
                // Answers carry the certificate, so more bytes are sent than received.
                Assert.True(client.receiveBytes > 0 && client.sendBytes > client.receiveBytes);
            });
        }

        [Fact]
        public void Startup_RefusedWithoutDog_TakenPortFallsBackOnlyWithAutoTry()
        {
            var lines = new List<string>();
            Action<ELogType, string> onLog = (type, line) => { lock (lines) lines.Add(line); };
            Log.onLog += onLog;
            // Holding port 17150 forces the server off its configured port.
            var blocker = new TcpListener(IPAddress.Any, 17150);
            blocker.Start();
            DogDevice dog = null;
            try
            {
                Configure(17151);
                // No dongle is plugged yet, so startup fails and logs that none was found.
                Assert.False(server.Startup());
                Assert.False(server.IsRunning());
                lock (lines) Assert.Contains(lines, l => l.Contains("当前计算机上未找到有效的加密狗"));

                dog = TestDog.Plug(EXLocalOrNet.Local);
                Configure(17150, autoTryPort: 1);
                Assert.True(server.Startup());
                // The fallback port lies within the hundred ports from DefaultPort, not next to
                // the taken one.
                Assert.InRange(server.port, XDogServer.DefaultPort, XDogServer.DefaultPort + 99);
                using (var c = new TestClient(server.port)) Assert.NotNull(c.Ask<DogTimeA>(new DogTimeQ()));
                StopServer();

                Configure(17150, autoTryPort: 0);
                // Without autoTryPort, the taken port makes startup fail.
                Assert.False(server.Startup());
                Assert.False(server.IsRunning());
            }
            finally
            {
                Log.onLog -= onLog;
                blocker.Stop();
                if (dog != null) DogDevice.PullOut(dog);
                StopServer();
            }
        }

        [Fact]
        public void ClientRules_MergeKeepsDeviceID_RemoveInvalidClientByIdleOrUserLockTime()
        {
            var kept = new ClientInfo { deviceID = "", port = 1, receiveBytes = 10, sendPackageCount = 1 };
            // Merge keeps the first non-empty device ID and the latest port, and adds counters:
            // bytes 10 + 5 = 15, send packages 1 + 2 = 3, connects 0 + 1 + 0 = 1.
            kept.Merge(new ClientInfo { deviceID = "d1", port = 2, receiveBytes = 5, sendPackageCount = 2, connectCount = 1 });
            kept.Merge(new ClientInfo { deviceID = "d2", port = 3 });
            Assert.Equal("d1", kept.deviceID);
            Assert.Equal(3, kept.port);
            Assert.Equal(15, kept.receiveBytes);
            Assert.Equal(3, kept.sendPackageCount);
            Assert.Equal(1, kept.connectCount);

            // With a 60 s idle limit, 61 s idle is removed and 50 s stays; clients of a user with
            // lockTimeLength 1000 are judged by that instead, so 990 s stays and 1001 s goes.
            var user = new UserInfo { name = "u", user = new User { lockTimeLength = 1000 } };
            var idle = new ClientInfo { ip = "10.0.0.1", lastTime = DateTime.Now.AddSeconds(-61) };
            var fresh = new ClientInfo { ip = "10.0.0.2", lastTime = DateTime.Now.AddSeconds(-50) };
            var locked = new ClientInfo { ip = "10.0.0.3", user = user, lastTime = DateTime.Now.AddSeconds(-990) };
            var lockedOut = new ClientInfo { ip = "10.0.0.4", user = user, lastTime = DateTime.Now.AddSeconds(-1001) };
            try
            {
                // After all four are added, RemoveInvalidClient is called until it reports nothing
                // removed, so every stale client is gone whether a call removes one or several.
                foreach (var c in new[] { idle, fresh, locked, lockedOut }) Assert.True(ClientManager.instance.AddClient(c));
                while (ClientManager.instance.RemoveInvalidClient(60)) ;
                Assert.Equal(new[] { fresh, locked }, ClientManager.instance.clients.Values.OrderBy(c => c.ip));
            }
            finally
            {
                // ClientManager is a shared instance, so it is stopped even if an assertion fails.
                ClientManager.instance.Stop();
            }
        }
    }
}
