/*
 * Exercises the dog server's user-account system end to end. Each test builds User records with
 * NewUser and passes them to Run. Run plugs a test network dog, points the shared server singleton
 * at a fresh database file, and starts either the full TCP server or only UserManager. It then
 * inserts the accounts and runs the test body, and its finally block stops the server, pulls the
 * dog and deletes the file. Bodies query over TCP through TestClient and AskV5, or call
 * UserManager directly with hand-built ClientInfo objects.
 */
using System;
using System.IO;
using LORMELIN.ComponentModel;
using LORMELIN.IO;
using LORMELIN.PluginCommonUtils.Safety;
using LORMELIN.PluginDog;
using Xunit;

namespace DogServer.Tests
{
    public class UserSystemTests
    {
        /// <summary>
        /// Builds an account that passes by default: password "pw" matches AskV5's default, and
        /// expiry is ten days ahead. The optional callback runs after these defaults, so a test can
        /// override any of them.
        /// </summary>
        static User NewUser(string name, Action<User> set = null)
        {
            var u = new User { name = name, password = "pw", expirationTime = DateTime.Now.AddDays(10), maxLimitCount = -1 };
            set?.Invoke(u);
            return u;
        }

        /// <summary>
        /// 插入用户系统网络狗, 以新数据库启动服务(port 为 0 时只启动用户系统), 写入账户, 运行 body 后停止并拔狗
        /// </summary>
        static void Run(int port, Action body, params User[] users)
        {
            // A GUID in the file name gives each run its own database, so accounts from one test
            // cannot leak into another.
            var dbName = "UserSystemTest_" + Guid.NewGuid().ToString("N") + ".db";
            var dog = TestDog.Plug(SafetyCertificateData.EXLocalOrNet.Net, -1, userSystemOnLine: true);
            var server = XDogServer.instance;
            try
            {
                // Config fields are written after Init and before Startup, which is when the
                // startup calls below read them.
                server.Init();
                var c = server.configFile.config;
                c.userSystemDB = dbName;
                c.useDupkgInsteadOfDog = 0;
                c.blackList = new DeviceDataListSet();
                c.watchTaskSleepSeconds = 60;
                c.autoTryPort = 0;
                // A port of 0 keeps the configured port and starts only UserManager; any other
                // value also starts the TCP server on that port.
                if (port != 0) c.port = port;
                Assert.True(port == 0 ? UserManager.instance.Startup() : server.Startup());
                // Every insert must succeed; a duplicate name makes Insert return false, as the
                // database test shows.
                foreach (var u in users) Assert.True(UserManager.instance.db.Insert(u));
                body();
            }
            finally
            {
                server.Stop();
                DogDevice.PullOut(dog);
                File.Delete(Path.Combine(Config.DefaultConfigFolder(), dbName));
            }
        }

        /// <summary>
        /// The defaults match NewUser's password and the accounts' device and version, so each call
        /// varies only the field under test.
        /// </summary>
        static SCDA_V5 AskV5(TestClient client, string user, string password = "pw", string device = "dev", string version = "1.0") =>
            client.Ask<SCDA_V5>(new SCDQ_V5 { userName = user, userPassword = password, deviceID = device, version = version });

        [Fact]
        public void V5_RightAccountPasses_BadAccountsGetTheirErrors_OlderVersionsSkipOnLoopback()
        {
            // This account carries component lists and a watermark flag, so the test can check
            // they are echoed back in otherinfo.
            var ok = NewUser("ok", u =>
            {
                u.hasWatermark = false;
                u.dogForbiddenComponents.Add(new ComponentInfo { fullname = "X.Forbidden" });
                u.dogAllowComponents.Add(new ComponentInfo { fullname = "X.Allowed" });
            });
            Run(17201, () =>
            {
                using (var client = new TestClient(17201))
                {
                    var a = AskV5(client, "ok");
                    Assert.Equal("", a.error);
                    Assert.True(a.userSystemOnLine);
                    Assert.NotEmpty(a.scd);
                    Assert.False(a.otherinfo.hasWatermark);
                    Assert.Equal("X.Forbidden", Assert.Single(a.otherinfo.forbiddenComponents).fullname);
                    Assert.Equal("X.Allowed", Assert.Single(a.otherinfo.allowComponents).fullname);

                    // Each account below is built to fail exactly one check, and each failure
                    // returns its own error text.
                    Assert.Equal("用户密码无效！", AskV5(client, "ok", "wrong").error);
                    Assert.Equal("用户名无效[nobody]", AskV5(client, "nobody").error);
                    Assert.Equal("用户账户已过期！", AskV5(client, "expired").error);
                    Assert.Equal("用户账户被禁用！", AskV5(client, "disabled").error);
                    Assert.Equal("用户账户设备被禁用！", AskV5(client, "blackDevice", device: "devX").error);
                    Assert.Equal("用户账户软件版本无权限！", AskV5(client, "version", version: "1.0").error);
                    Assert.Equal("", AskV5(client, "version", version: "2.0").error);

                    // V1..V4 环回客户端跳过用户系统: 无账户也通过
                    Assert.Equal("", client.Ask<SCDA_V1>(new SCDQ_V1 { userName = "nobody", deviceID = "dev" }).error);
                    Assert.Equal("", client.Ask<SCDA_V2>(new SCDQ_V2 { userName = "nobody", deviceID = "dev" }).error);
                    Assert.Equal("", client.Ask<SCDA_V3>(new SCDQ_V3 { userName = "nobody", deviceID = "dev" }).error);
                    Assert.NotEmpty(client.Ask<SCDA_V4>(new SCDQ_V4 { userName = "nobody", deviceID = "dev" }).scd);
                }
            }, ok,
            NewUser("expired", u => u.expirationTime = DateTime.Now.AddMinutes(-1)),
            NewUser("disabled", u => u.status = 0),
            NewUser("blackDevice", u => u.otherinfo.userDeviceBlackList.devices.Add(new ItemData { id = "devX" })),
            NewUser("version", u =>
            {
                // With this rule the version whitelist decides, so version 1.0 is refused and 2.0
                // is accepted.
                u.userVersionUsageRule = EUserVersionUsageRule.None;
                u.otherinfo.userVersionWhiteList.Add(new ItemData { id = "2.0" });
            }));
        }

        [Fact]
        public void SeatLimit_DeviceRules_RefuseTheNextDeviceOverTcp()
        {
            Run(17202, () =>
            {
                // Each call opens and disposes its own connection, so d2 is refused even though
                // d1's connection has already closed. A repeated d1 passes again because it reuses
                // the seat it already holds.
                string Ask(string user, string device)
                {
                    using (var client = new TestClient(17202)) return AskV5(client, user, device: device).error;
                }
                Assert.Equal("", Ask("byDevice", "d1"));
                Assert.Equal("经设备ID检测,账户使用人数过多！", Ask("byDevice", "d2"));
                Assert.Equal("", Ask("byDevice", "d1"));

                // All connections come from loopback, so under the IP-and-device rule only the
                // device ID differs and still trips the limit of 1.
                Assert.Equal("", Ask("byBoth", "d1"));
                Assert.Equal("经IP与设备ID检测,账户使用人数过多！", Ask("byBoth", "d2"));
                Assert.Equal("", Ask("byBoth", "d1"));
            },
            NewUser("byDevice", u => { u.maxLimitCount = 1; u.checkRule = ECheckRule.DeviceID; }),
            NewUser("byBoth", u => { u.maxLimitCount = 1; u.checkRule = ECheckRule.IPAndDeviceID; }));
        }

        [Fact]
        public void SeatLimit_IpRule_RefusesTheNextIp_WhileAnotherClientStillHoldsTheIp()
        {
            // Only the user system is started; the body validates simulated clients directly,
            // without TCP.
            Run(0, () =>
            {
                ClientInfo Ask(string ip, string device, out string error)
                {
                    // A hand-set IP lets the test vary addresses, which loopback connections
                    // cannot do.
                    var client = new ClientInfo { ip = ip };
                    var q = new SCDQ_V5 { userName = "byIP", userPassword = "pw", deviceID = device, version = "1.0" };
                    var a = new SCDA_V5();
                    client.SetQA(q, a);
                    // OnValid is called only when validation passes, which is what registers the
                    // client as holding a seat.
                    if (UserManager.instance.UserValid_V5(client, q, a)) client.OnValid();
                    error = a.error;
                    return client;
                }
                var first = Ask("10.0.0.1", "d1", out var error);
                Assert.Equal("", error);
                Ask("10.0.0.1", "d2", out error);
                Assert.Equal("", error);
                Ask("10.0.0.2", "d3", out error);
                Assert.Equal("经IP检测,账户使用人数过多！", error);

                // 同一IP上的另一个客户端仍在, 该IP仍占名额
                first.OnInvalid();
                Ask("10.0.0.2", "d3", out error);
                Assert.Equal("经IP检测,账户使用人数过多！", error);
            }, NewUser("byIP", u => { u.maxLimitCount = 1; u.checkRule = ECheckRule.IP; }));
        }

        [Fact]
        public void Database_KeepsAccountsWhole_ThroughInsertUpdateDelete_AndSeatSum()
        {
            // This account stores nested lists, a timed blacklist entry and a version rule, so the
            // database round trip can be checked field by field.
            var a = NewUser("a", u =>
            {
                u.maxLimitCount = 3;
                u.checkRule = ECheckRule.DeviceID;
                u.dogAllowComponents.Add(new ComponentInfo { componentguid = "g1", fullname = "X.Comp", name = "组件" });
                u.otherinfo.userDeviceBlackList.ips.Add(new ItemData { id = "10.0.0.9", endTime = DateTime.Now.AddHours(1) });
                u.otherinfo.userVersionWhiteList.Add(new ItemData { id = "1.2" });
                u.userVersionUsageRule = EUserVersionUsageRule.None;
            });
            Run(0, () =>
            {
                var um = UserManager.instance;
                // The name already exists, so this insert is refused.
                Assert.False(um.db.Insert(NewUser("a")));

                var back = um.GetUser("a");
                Assert.Equal(a.otherinfoString, back.otherinfoString);
                Assert.Equal(a.expirationTime, back.expirationTime);
                Assert.Equal("X.Comp", back.dogAllowComponents[0].fullname);
                // The IP blacklist entry lasts another hour and blocks that IP whatever the
                // device.
                Assert.False(back.otherinfo.ValidDevice("10.0.0.9", "d"));
                Assert.False(back.otherinfo.ValidVersion("1.3"));
                Assert.True(back.otherinfo.ValidVersion("1.2"));

                // The seat sum is 3 from "a" plus 2 from "b", giving 5. At that sum CanAddNewUser
                // accepts 6 and refuses 5.
                Assert.Equal(5, um.SumOfMaxLimitCount());
                Assert.True(um.CanAddNewUser(6));
                Assert.False(um.CanAddNewUser(5));

                back.status = 0;
                back.maxLimitCount = 1;
                // Update matches on name. After it, the sum becomes 1 + 2 = 3, and an unknown name
                // makes Update return false.
                Assert.True(um.db.Update(back, nameof(User.name)));
                Assert.Equal(0, um.GetUser("a").status);
                Assert.Equal(3, um.SumOfMaxLimitCount());
                Assert.False(um.db.Update(NewUser("none"), nameof(User.name)));

                // Deleting "b" leaves only "a" in the table.
                Assert.True(um.db.Delete<User>(nameof(User.name), "b"));
                Assert.Null(um.GetUser("b"));
                Assert.Single(um.db.SelectAll<User>());

                // Restarting reopens the same database file, so the disabled status must have been
                // written to disk.
                um.Stop();
                Assert.True(um.Startup());
                Assert.Equal(0, um.GetUser("a").status);
            }, a, NewUser("b", u => u.maxLimitCount = 2));
        }
    }
}
