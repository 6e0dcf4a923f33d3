/*
 * Drives MainForm on the test thread against the shared XDogServer. Configure sets values through
 * the server's config before a form exists, Recorder collects start and stop messages from
 * MsgManager, and WaitFor pumps the message loop while polling. One test auto-starts without a
 * dongle, edits the IP blacklist through modal dialogs and closes the form from another thread.
 * The other manages users with a one-seat net dongle and checks that the edits survive a restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LORMELIN.IO;
using LORMELIN.Message;
using LORMELIN.PluginCommonUtils.Safety;
using LORMELIN.PluginDog;
using LORMELIN.Windows.Forms;
using Xunit;

namespace DogServer.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// 记录服务的启动与停止消息
        /// </summary>
        class Recorder : IMsg
        {
            public readonly List<EMsg> msgs = new List<EMsg>();

            public ReturnValue OnMsg(Msg msg)
            {
                var e = msg.EnumID<EMsg>();
                // Only ids from WillStartServer through AutoStartServerTaskEnd, in enum order, are
                // kept, so other traffic does not upset the exact sequences asserted.
                lock (msgs) if (e >= EMsg.WillStartServer && e <= EMsg.AutoStartServerTaskEnd) msgs.Add(e);
                return ReturnValue.No;
            }

            public EMsg[] Take()
            {
                // Copying and clearing under one lock makes each Take return only the messages
                // since the previous one.
                lock (msgs) { var a = msgs.ToArray(); msgs.Clear(); return a; }
            }
        }

        /// <summary>
        /// 写入窗口加载时读取的 Config.json
        /// </summary>
        static void Configure(Action<ConfigData> set)
        {
            // Init gives the callback the singleton's live configFile, and Release follows before
            // any form is created.
            XDogServer.instance.Init();
            set(XDogServer.instance.configFile.config);
            XDogServer.instance.Release();
        }

        static void WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            do
            {
                // DoEvents runs queued form events and BeginInvoke callbacks on this thread, and
                // the conditions depend on them; polling is every 10 ms for at most 5 s.
                Application.DoEvents();
                if (condition()) return;
                Thread.Sleep(10);
            } while (sw.ElapsedMilliseconds < 5000);
            // One last check after the timeout turns a miss into a test failure instead of a
            // silent return.
            Assert.True(condition());
        }

        [Fact]
        public void Window_InitialisesServer_AutoStartsAndStarts_WithoutDongle_Fails()
        {
            // With no dongle plugged, two automatic attempts give two WillStartServer and
            // ServerStartFailed pairs; maxLogShowCount 3 caps the log list checked below.
            Configure(c => { c.port = 17400; c.blackList = new DeviceDataListSet(); c.autoStartServer = 1; c.autoTryStartServerCount = 2; c.outputLog = 1; c.maxLogShowCount = 3; });
            var recorder = new Recorder();
            MsgManager.instance.Register(recorder);
            // The host listen port overrides the configured 17400, so both the server and the
            // saved config end up with 17401.
            MainForm.hostProgramListenPort = 17401;
            MainForm.startWithMinimized = true;
            var form = new MainForm();
            try
            {
                form.Show();
                WaitFor(() => recorder.msgs.Contains(EMsg.AutoStartServerTaskEnd));
                Assert.Same(form, XDogServer.instance.serverEvent);
                Assert.Equal(17401, XDogServer.instance.port);
                Assert.Equal(new[] { EMsg.AutoStartServerTaskBegin, EMsg.WillStartServer, EMsg.ServerStartFailed, EMsg.WillStartServer, EMsg.ServerStartFailed, EMsg.AutoStartServerTaskEnd }, recorder.Take());

                form.buttonStart.PerformClick();
                Assert.Equal(new[] { EMsg.WillStartServer, EMsg.ServerStartFailed }, recorder.Take());
                WaitFor(() => form.listBoxLog.Items.Count == 3);
                Assert.Contains("未找到有效的加密狗", form.listBoxLog.Items.Cast<string>().Last());

                //IP黑名单: ItemsForm 中添加一项(定时器操作模态对话框)
                int step = 0, ticks = 0;
                // buttonBlackListIP opens a modal ItemsForm and blocks this thread, so this
                // timer's Tick does the clicking: step 0 presses Add, step 1 fills and accepts the
                // editor titled Add, and step 2 closes the list once it holds one item.
                var timer = new System.Windows.Forms.Timer { Interval = 30 };
                timer.Tick += (s, e) =>
                {
                    var forms = Application.OpenForms.Cast<Form>().ToList();
                    var items = forms.OfType<ItemsForm<ItemData>>().FirstOrDefault();
                    var editor = forms.FirstOrDefault(f => f.Text == "添加");
                    // After 150 ticks, about 4.5 s at 30 ms, every other form is closed so the
                    // modal call returns and the step check fails instead of hanging.
                    if (++ticks > 150) forms.Where(f => f != form).ToList().ForEach(f => f.Close()); //有界等待
                    else if (step == 0 && items != null) { step = 1; items.BeginInvoke((Action)items.buttonAdd.PerformClick); } //Mono 的定时器不重入
                    else if (step == 1 && editor != null)
                    {
                        step = 2;
                        ((ItemData)editor.Controls.OfType<PropertyGrid>().Single().SelectedObject).id = "10.9.9.9";
                        // Setting DialogResult closes the modal editor, and step 2 waits until it
                        // is gone.
                        editor.DialogResult = DialogResult.OK;
                    }
                    else if (step == 2 && editor == null && items?.listView.Items.Count == 1) { step = 3; items.Close(); }
                };
                form.tabControl.SelectedTab = form.tabPageBlackList;
                timer.Start();
                form.buttonBlackListIP.PerformClick();
                timer.Dispose();
                Assert.Equal(3, step);
                Assert.Single(form.listViewBlackListIP.Items);

                // NeedClose is called from a pool thread, and the form is seen disposed only after
                // WaitFor has pumped messages.
                System.Threading.Tasks.Task.Run(() => form.NeedClose("测试")).Wait(); //服务线程要求关闭
                WaitFor(() => form.IsDisposed);
            }
            finally
            {
                if (!form.IsDisposed) form.Close();
                form.Dispose();
                MsgManager.instance.Unregister(recorder);
                MainForm.hostProgramListenPort = 0;
                MainForm.startWithMinimized = false;
                XDogServer.instance.Stop();
            }
            // The recorder was unregistered before the Stop in finally, so this stop pair came
            // from closing the form.
            Assert.Equal(new[] { EMsg.WillStopServer, EMsg.ServerStoped }, recorder.Take());
            var saved = new JsonFile<ConfigData>();
            saved.Load("Config.json");
            // The Config.json left after the form closed holds the overridden port and the IP
            // added through the dialog.
            Assert.Equal(17401, saved.config.port);
            Assert.True(saved.config.blackList.ips.InList("10.9.9.9"));
        }

        [Fact]
        public void UsersPage_AddsEditsDeletes_RefusesOverSeats_AndEditSurvivesRestart()
        {
            // autoStartServer 0 leaves starting to the buttonStart click, and the new database
            // name gives each run its own user database.
            Configure(c => { c.port = 17410; c.autoStartServer = 0; c.autoTryPort = 0; c.userSystemDB = "WindowUsers_" + Guid.NewGuid().ToString("N") + ".db"; });
            var dog = TestDog.Plug(SafetyCertificateData.EXLocalOrNet.Net, 1, userSystemOnLine: true);
            var form = new MainForm();
            try
            {
                form.Show();
                form.buttonStart.PerformClick();
                WaitFor(() => form.panelUsers.Enabled);
                form.tabControl.SelectedTab = form.tabPageUsers;

                form.buttonAddUser.PerformClick();
                form.buttonAddUser.PerformClick(); //1个用户已占满 pcCountWhenNet = 1
                // The second click is refused by the one-seat limit, leaving one item and a
                // message in labelUserMessage.
                Assert.Single(form.listViewUsers.Items);
                Assert.Contains("不能添加新用户", form.labelUserMessage.Text);

                var user = (User)form.propertyGridUser.SelectedObject;
                user.password = "pw2";
                user.blackListIP.Add(new ItemData { id = "10.0.0.9" });
                form.buttonSaveUser.PerformClick();

                form.buttonStop.PerformClick();
                Assert.False(form.panelUsers.Enabled);
                // Stopping disables the panel and restarting reloads the list, so the values
                // checked below come back from the database.
                form.buttonStart.PerformClick();
                WaitFor(() => form.listViewUsers.Items.Count == 1);
                var back = (User)form.listViewUsers.Items[0].Tag;
                Assert.Equal(user.name, back.name);
                Assert.Equal("pw2", back.password);
                Assert.Equal("10.0.0.9", back.blackListIP.Single().id);

                form.listViewUsers.Items[0].Selected = true;
                form.buttonDeleteUser.PerformClick();
                Assert.Empty(form.listViewUsers.Items);
                // Deleting removes the user from the database as well as from the list.
                Assert.Empty(UserManager.instance.db.SelectAll<User>());
            }
            finally
            {
                form.Close();
                form.Dispose();
                XDogServer.instance.Stop();
                DogDevice.PullOut(dog);
            }
        }
    }
}
