/*
 * Acts as the server's control window, starting and stopping the XDogServer instance and mirroring
 * its state into labels and list views. Service threads report through MsgManager, OnMsg routes
 * each message id to one of the Update methods, and RunOnUI carries that work onto the UI thread.
 * Start and stop calls share serverLocker, and the closing flag plus autoStartCancel keep the
 * background auto-start task from starting the server once closing begins. The user tab edits User
 * rows through UserManager's db, bracketing every write with BeginModify and EndModify in
 * ModifyUsers, while editingUserName holds the pre-edit name for SaveUser and delete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LORMELIN;
using LORMELIN.Extension.Base;
using LORMELIN.Message;
using LORMELIN.Windows.Forms;

namespace DogServer
{
    /// <summary>
    /// 主窗口: 启动与停止服务, 显示状态、客户端、统计信息、黑名单、用户账户与日志
    /// </summary>
    public partial class MainForm : Form, IServerEvent, IMsg
    {
        /// <summary>
        /// 启动时最小化
        /// </summary>
        public static bool startWithMinimized;

        /// <summary>
        /// 宿主程序指定的监听端口(大于0时有效)
        /// </summary>
        public static int hostProgramListenPort;

        /// <summary>
        /// 认证服务
        /// </summary>
        XDogServer dogServer => XDogServer.instance;

        /// <summary>
        /// 启动与停止服务的锁(自动启动任务与按钮不同时操作服务)
        /// </summary>
        readonly object serverLocker = new object();

        /// <summary>
        /// 窗口正在关闭
        /// </summary>
        volatile bool closing;

        /// <summary>
        /// 自动启动服务任务是否在运行
        /// </summary>
        volatile bool autoStarting;

        /// <summary>
        /// 关闭窗口时取消自动启动服务任务
        /// </summary>
        readonly CancellationTokenSource autoStartCancel = new CancellationTokenSource();

        /// <summary>
        /// 用户系统是否上线(由用户系统上线与下线消息决定)
        /// </summary>
        bool userSystemOnLine;

        /// <summary>
        /// 属性表中正在编辑的用户账户的原名称
        /// </summary>
        string editingUserName;

        /// <summary>
        /// Column descriptors are static, so they are read once per type and shared by every form
        /// instance; IP and device blacklists share itemColumns because both list ItemData.
        /// </summary>
        static readonly PropertyDescriptor[] clientColumns = ItemColumns.Get(typeof(ClientInfo));
        static readonly PropertyDescriptor[] statisticsColumns = ItemColumns.Get(typeof(StatisticsInfo.Info));
        static readonly PropertyDescriptor[] itemColumns = ItemColumns.Get(typeof(ItemData));
        static readonly PropertyDescriptor[] userColumns = ItemColumns.Get(typeof(User));

        /// <summary>
        /// 构造
        /// </summary>
        public MainForm()
        {
            // The designer controls must exist before their columns can be set below.
            InitializeComponent();

            ItemColumns.SetColumns(listViewClients, clientColumns);
            ItemColumns.SetColumns(listViewStatistics, statisticsColumns);
            ItemColumns.SetColumns(listViewBlackListIP, itemColumns);
            ItemColumns.SetColumns(listViewBlackListDevice, itemColumns);
            ItemColumns.SetColumns(listViewUsers, userColumns);

            if (startWithMinimized) WindowState = FormWindowState.Minimized;
        }

        #region 窗口

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Hooks are attached in Load, not the constructor, so the window handle exists and
            // RunOnUI does not drop the first updates.
            Log.onLog += OnLog;

            // Init runs before serverEvent is set and the port is overridden, and the direct
            // Update calls below fill every view once, without waiting for a message.
            dogServer.Init();
            dogServer.serverEvent = this;
            MsgManager.instance.Register(this);
            MsgManager.instance.Register(StatisticsInfo.instance);

            if (hostProgramListenPort > 0) dogServer.port = hostProgramListenPort;

            UpdateStatus();
            UpdateClients();
            UpdateStatistics();
            UpdateBlackList();
            UpdateUsers();

            if (dogServer.autoStartServer) AutoStartServer();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            closing = true;
            // The flag is set before cancelling, so a StartServer already waiting on serverLocker
            // sees closing and returns false instead of starting during shutdown.
            autoStartCancel.Cancel();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Unlike StartServer, StopServer has no closing check, so the server is stopped here
            // even though closing is already true.
            StopServer();
            dogServer.Release();

            Log.onLog -= OnLog;
            MsgManager.instance.Unregister(this);
            MsgManager.instance.Unregister(StatisticsInfo.instance);
        }

        /// <summary>
        /// 在界面线程中执行(窗口句柄创建之前或窗口释放之后不执行)
        /// </summary>
        void RunOnUI(Action action)
        {
            // Before the handle exists or after disposal the action is silently dropped, so
            // callers must not rely on it running.
            if (IsDisposed || !IsHandleCreated) return;
            // On the UI thread the action runs at once and synchronously; from other threads
            // BeginInvoke queues it without waiting, so ordering with the caller is not
            // guaranteed.
            if (!InvokeRequired)
            {
                action();
                return;
            }
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException) { } //窗口句柄已销毁或窗口已释放
        }

        /// <summary>
        /// 需要关闭(可在任意线程调用)
        /// </summary>
        /// <param name="closeReason">关闭原因</param>
        public void NeedClose(string closeReason)
        {
            Log.InfoFormat("认证服务将关闭! 原因: {0}", closeReason);
            RunOnUI(() =>
            {
                // Close is skipped if closing is already underway, so repeated NeedClose calls do
                // not re-enter it.
                if (!closing) Close();
            });
        }

        #endregion 窗口

        #region 服务

        /// <summary>
        /// 启动服务: 先发送将启动消息, 再按结果发送已启动或启动失败消息
        /// </summary>
        /// <returns>是否启动成功</returns>
        internal bool StartServer()
        {
            // The button handler and the auto-start task both call this; a click on the UI thread
            // blocks until a background attempt holding the lock finishes.
            lock (serverLocker)
            {
                if (closing) return false;

                MsgManager.instance.SendMsg(EMsg.WillStartServer, true);
                bool result;
                try
                {
                    // Any exception from Startup is logged and treated as a failed start, so the
                    // auto-start loop keeps retrying rather than dying.
                    result = dogServer.Startup();
                }
                catch (Exception ex)
                {
                    Log.ExceptionFormat("启动服务异常: {0}", ex);
                    result = false;
                }
                //检查加密狗以获取加密狗内容说明
                if (result) dogServer.CheckDog(true);
                // Exactly one of ServerStarted or ServerStartFailed always follows
                // WillStartServer, so listeners can pair them.
                MsgManager.instance.SendMsg(result ? EMsg.ServerStarted : EMsg.ServerStartFailed, true);
                return result;
            }
        }

        /// <summary>
        /// 停止服务: 先发送将停止消息, 停止后发送已停止消息
        /// </summary>
        internal void StopServer()
        {
            lock (serverLocker)
            {
                MsgManager.instance.SendMsg(EMsg.WillStopServer, true);
                dogServer.Stop();
                MsgManager.instance.SendMsg(EMsg.ServerStoped, true);
            }
        }

        /// <summary>
        /// 自动启动服务: 后台任务中最多尝试 autoTryStartServerCount 次, 每次间隔约1秒, 窗口关闭时停止尝试
        /// </summary>
        void AutoStartServer()
        {
            // Token and count are read on the UI thread before the task starts.
            var token = autoStartCancel.Token;
            var count = dogServer.autoTryStartServerCount;
            // Set before Task.Run so the status refresh triggered by AutoStartServerTaskBegin
            // already shows the auto-start suffix.
            autoStarting = true;
            Task.Run(() =>
            {
                MsgManager.instance.SendMsg(EMsg.AutoStartServerTaskBegin, true);
                try
                {
                    // With count 3 and every attempt failing: attempt 1 runs at once, then the
                    // loop waits about 1 second before attempts 2 and 3. With count 0 or less no
                    // attempt is made, but the Begin and End messages are still sent.
                    for (int i = 0; i < count && !token.IsCancellationRequested; i++)
                    {
                        // WaitOne returns true when the token is cancelled during the wait, which
                        // ends the loop early instead of attempting another start.
                        if (i > 0 && token.WaitHandle.WaitOne(1000)) break;
                        if (StartServer())
                        {
                            Log.InfoFormat("第{0}次尝试自动启动服务成功!", i + 1);
                            break;
                        }
                    }
                }
                finally
                {
                    // The finally block clears the flag and sends the end message even if
                    // StartServer throws, so the status label never stays stuck on auto-start.
                    autoStarting = false;
                    MsgManager.instance.SendMsg(EMsg.AutoStartServerTaskEnd, true);
                }
            });
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            StartServer();
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            StopServer();
        }

        /// <summary>
        /// 消息处理(来自服务线程时转到界面线程更新)
        /// </summary>
        /// <param name="msg">消息</param>
        /// <returns>总是未处理, 交给其它监听者</returns>
        public ReturnValue OnMsg(Msg msg)
        {
            switch (msg.EnumID<EMsg>())
            {
                case EMsg.WillStartServer:
                case EMsg.ServerStarted:
                case EMsg.ServerStartFailed:
                case EMsg.WillStopServer:
                case EMsg.ServerStoped:
                case EMsg.AutoStartServerTaskBegin:
                case EMsg.AutoStartServerTaskEnd:
                    RunOnUI(UpdateStatus);
                    break;
                case EMsg.UserSystemOnLine:
                case EMsg.UserSystemOffLine:
                    {
                        // The online value is taken from the message before marshalling, so the
                        // lambda applies this message's state even if it runs later.
                        var onLine = msg.EnumID<EMsg>() == EMsg.UserSystemOnLine;
                        RunOnUI(() =>
                        {
                            userSystemOnLine = onLine;
                            UpdateStatus();
                            UpdateUsers();
                        });
                        break;
                    }
                case EMsg.UpdateClient:
                case EMsg.ClientAuthenticationPass:
                case EMsg.ClientInvalid:
                    RunOnUI(() =>
                    {
                        UpdateStatus();
                        UpdateClients();
                    });
                    break;
                case EMsg.UpdateStatisticsInfo:
                    RunOnUI(UpdateStatistics);
                    break;
                case EMsg.BlackListUpdate:
                    RunOnUI(UpdateBlackList);
                    break;
                default: break;
            }
            return ReturnValue.No;
        }

        /// <summary>
        /// 更新状态: 是否运行、端口、加密狗内容、用户系统与客户端数量
        /// </summary>
        void UpdateStatus()
        {
            var running = dogServer.IsRunning();
            // Example: running on port 8000 during auto-start gives "服务运行中, 端口: 8000 (自动启动中...)".
            labelStatus.Text = string.Format("{0}, 端口: {1}{2}", running ? "服务运行中" : "服务未启动", dogServer.port, autoStarting ? " (自动启动中...)" : "");
            labelDog.Text = "加密狗: " + dogServer.GetDogContentDescription();
            // This label reads the server's own userSystemOnLine, while the stop button below uses
            // the form's field set from messages.
            labelUserSystem.Text = "用户系统: " + (dogServer.userSystemOnLine ? "已上线" : "未上线");
            labelClientCount.Text = "客户端: " + dogServer.clientCount;
            buttonStart.Enabled = !running;
            // Stop stays enabled while the user system is online even if the service itself is not
            // running.
            buttonStop.Enabled = running || userSystemOnLine;
        }

        #endregion 服务

        #region 列表

        /// <summary>
        /// 复制服务线程也在修改的集合(正被修改时放弃本次, 等下一条消息再更新)
        /// </summary>
        static bool TryCopy<T>(Func<IEnumerable<T>> source, out List<T> items)
        {
            try
            {
                // ToList materialises the copy so later use of the items no longer walks the
                // shared collection.
                items = source().ToList();
                return true;
            }
            catch (InvalidOperationException)
            {
                items = null;
                return false;
            }
        }

        #endregion 列表

        #region 客户端

        void UpdateClients()
        {
            // When the copy fails the list view keeps its previous rows.
            if (TryCopy(() => ClientManager.instance.clients.Values, out var clients)) ItemColumns.Fill(listViewClients, clients, clientColumns);
        }

        private void buttonRemoveClient_Click(object sender, EventArgs e)
        {
            // Selected clients are copied into a list first because RemoveClient may change the
            // collections behind the list view while it is being looped over.
            foreach (var client in listViewClients.SelectedItems.Cast<ListViewItem>().Select(lvi => lvi.Tag as ClientInfo).ToList())
            {
                ClientManager.instance.RemoveClient(client);
            }
            UpdateClients();
        }

        #endregion 客户端

        #region 统计信息

        void UpdateStatistics()
        {
            var s = StatisticsInfo.instance;
            try
            {
                // Environment.NewLine splits the label into two lines: cumulative and peak figures
                // first, current counts and start time second.
                labelStatistics.Text = string.Format("峰值认证数(用户累计/总体): {0}    累计客户端数(用户累计/总体): {1}{2}当前认证数: {3}    累计认证数: {4}    累计连接数: {5}    客户端数: {6}    设备数: {7}    IP数: {8}    启动时间: {9}",
                    s.MaxAuthenticationInfo(), s.TotalClientCountInfo(), Environment.NewLine,
                    s.currentAuthenticationCount, s.totalAuthenticationCount, s.totalConnectCount, s.clientCount, s.deviceCount, s.ipCount, s.startTime.ToDefaultFormat());
            }
            catch (InvalidOperationException) { return; } //统计信息正被修改, 等下一条消息再更新
            // The table is only refreshed when the summary label above succeeded, because the
            // catch returns early.
            if (TryCopy(() => s.infos.Values, out var infos)) ItemColumns.Fill(listViewStatistics, infos, statisticsColumns);
        }

        #endregion 统计信息

        #region 黑名单

        void UpdateBlackList()
        {
            var blackList = dogServer.configFile.config.blackList;
            if (TryCopy(() => blackList.ips.datas, out var ips)) ItemColumns.Fill(listViewBlackListIP, ips, itemColumns);
            if (TryCopy(() => blackList.devices.datas, out var devices)) ItemColumns.Fill(listViewBlackListDevice, devices, itemColumns);
        }

        /// <summary>
        /// 编辑黑名单: 添加与移除经由列表的 Add 与 Remove
        /// </summary>
        void EditBlackList(DataList list)
        {
            // Edits go straight to the list through its Add and Remove callbacks; UpdateBlackList
            // then refreshes both views once the call returns.
            ItemsForm<ItemData>.ShowDialog(list.datas, EFormFunc.Add | EFormFunc.Remove, null, d => list.Add(d), null, d => list.Remove(d));
            UpdateBlackList();
        }

        private void buttonBlackListIP_Click(object sender, EventArgs e)
        {
            EditBlackList(dogServer.configFile.config.blackList.ips);
        }

        private void buttonBlackListDevice_Click(object sender, EventArgs e)
        {
            EditBlackList(dogServer.configFile.config.blackList.devices);
        }

        #endregion 黑名单

        #region 用户管理

        /// <summary>
        /// 重新读取用户账户列表(用户系统未上线时清空)
        /// </summary>
        void UpdateUsers()
        {
            // Offline disables the editor panels and clears the selection, so the add, delete and
            // save handlers have nothing to act on.
            splitUsers.Enabled = panelUsers.Enabled = userSystemOnLine;
            propertyGridUser.SelectedObject = null;
            // Cleared before refilling so delete and save do nothing until a row is selected
            // again.
            editingUserName = null;
            var users = new List<User>();
            if (userSystemOnLine)
            {
                try
                {
                    // On a database error the list is shown empty and the message reads "用户数: 0".
                    users = UserManager.instance.db.SelectAll<User>().ToList();
                }
                catch (Exception ex)
                {
                    Log.ExceptionFormat("读取用户账户列表异常: {0}", ex);
                }
            }
            // Clearing the selection can raise SelectedIndexChanged, which also nulls
            // editingUserName and the property grid.
            listViewUsers.SelectedItems.Clear();
            ItemColumns.Fill(listViewUsers, users, userColumns);
            labelUserMessage.Text = userSystemOnLine ? "用户数: " + users.Count : "用户系统未上线";
        }

        /// <summary>
        /// Relies on every row's Tag holding its User object, as filled by ItemColumns.Fill.
        /// </summary>
        IEnumerable<User> ListedUsers() => listViewUsers.Items.Cast<ListViewItem>().Select(lvi => (User)lvi.Tag);

        void SelectUser(string name)
        {
            foreach (ListViewItem lvi in listViewUsers.Items)
            {
                // Selecting a row raises SelectedIndexChanged, which loads that user into the
                // property grid and sets editingUserName.
                lvi.Selected = ((User)lvi.Tag).name == name;
            }
        }

        private void listViewUsers_SelectedIndexChanged(object sender, EventArgs e)
        {
            var user = listViewUsers.SelectedItems.Cast<ListViewItem>().Select(lvi => (User)lvi.Tag).FirstOrDefault();
            // The name is captured at selection time because the property grid edits this same
            // User object directly, so user.name changes before SaveUser runs.
            editingUserName = user?.name;
            propertyGridUser.SelectedObject = user;
        }

        /// <summary>
        /// 修改用户账户数据库(修改期间用户验证不使用缓存)
        /// </summary>
        bool ModifyUsers(string what, Func<bool> action)
        {
            var userManager = UserManager.instance;
            // EndModify sits in the finally block, so it is paired with this call even when the
            // action throws or returns early.
            userManager.BeginModify();
            try
            {
                if (action())
                {
                    Log.Info(what);
                    return true;
                }
                Log.Error(what + " 失败！");
            }
            catch (Exception ex)
            {
                Log.ExceptionFormat("{0} 异常: {1}", what, ex);
            }
            finally
            {
                userManager.EndModify();
            }
            // Only reached on false or an exception; the success path returns from inside the try.
            labelUserMessage.Text = what + " 失败！";
            return false;
        }

        private void buttonAddUser_Click(object sender, EventArgs e)
        {
            if (!userSystemOnLine) return;
            var scd = dogServer.scd;
            // A missing scd counts as no room, so no user can be added until it is available.
            if (scd == null || !UserManager.instance.CanAddNewUser(scd.pcCountWhenNet))
            {
                labelUserMessage.Text = "已达到加密狗允许的最大客户端数, 不能添加新用户！";
                Log.Warning(labelUserMessage.Text);
                return;
            }

            var names = new HashSet<string>(ListedUsers().Select(u => u.name));
            // Picks the lowest free "用户N": with names 用户1 and 用户3, Count is 2, the range 1..3 is
            // tried and 用户2 is chosen. Count+1 candidates always include at least one name not yet
            // used.
            var name = Enumerable.Range(1, names.Count + 1).Select(i => "用户" + i).First(n => !names.Contains(n));
            var user = new User { name = name };
            if (ModifyUsers("添加用户账户: " + name, () => UserManager.instance.db.Insert(user)))
            {
                UpdateUsers();
                // Runs after UpdateUsers because that refill clears the selection.
                SelectUser(name);
            }
        }

        private void buttonDeleteUser_Click(object sender, EventArgs e)
        {
            if (!(propertyGridUser.SelectedObject is User) || editingUserName == null) return;
            // Deletes by the name captured at selection, not by the grid object, whose name may
            // already be edited.
            ModifyUsers("删除用户账户: " + editingUserName, () => UserManager.instance.db.Delete<User>(nameof(User.name), editingUserName));
            // The list is reloaded whatever the result, so it shows the database as it now is.
            UpdateUsers();
        }

        private void buttonSaveUser_Click(object sender, EventArgs e)
        {
            SaveUser();
        }

        private void propertyGridUser_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // Every property edit is saved immediately; the save button just repeats the same
            // save.
            SaveUser();
        }

        /// <summary>
        /// 保存属性表中的用户账户; 名称改变时以新名称替换原账户
        /// </summary>
        void SaveUser()
        {
            if (!(propertyGridUser.SelectedObject is User user) || editingUserName == null) return;

            if (user.name != editingUserName)
            {
                // An empty name, or one used by another listed user, is rejected and the grid is
                // restored to the old name without touching the database.
                if (string.IsNullOrEmpty(user.name) || ListedUsers().Any(u => u != user && u.name == user.name))
                {
                    labelUserMessage.Text = string.Format("用户名称[{0}]无效或已存在！", user.name);
                    user.name = editingUserName;
                    propertyGridUser.Refresh();
                    return;
                }
                var oldName = editingUserName;
                // 先以新名称插入, 成功后再删除原账户
                if (!ModifyUsers(string.Format("用户账户[{0}]更名为: {1}", oldName, user.name), () =>
                    UserManager.instance.db.Insert(user) && UserManager.instance.db.Delete<User>(nameof(User.name), oldName))) return;
            }
            else if (!ModifyUsers("修改用户账户: " + user.name, () => UserManager.instance.db.Update(user, nameof(User.name)))) return;

            // Updating the captured name lets a later rename compare against the name now stored.
            editingUserName = user.name;
            ItemColumns.UpdateSelectedTexts(listViewUsers, userColumns);
        }

        #endregion 用户管理

        #region 日志

        void OnLog(ELogType logType, string line)
        {
            // The outputLog check runs on the logging thread before anything is queued to the UI.
            if (!dogServer.outputLog) return;
            RunOnUI(() =>
            {
                // Negative settings are clamped to 0, which removes every line including the new
                // one; with max 3 and a fourth line added, the oldest is dropped.
                var max = Math.Max(dogServer.configFile.config.maxLogShowCount, 0);
                listBoxLog.BeginUpdate();
                listBoxLog.Items.Add(line);
                while (listBoxLog.Items.Count > max) listBoxLog.Items.RemoveAt(0);
                listBoxLog.EndUpdate();
                // Scrolls so the newest line is visible; skipped when the list is empty.
                if (listBoxLog.Items.Count > 0) listBoxLog.TopIndex = listBoxLog.Items.Count - 1;
            });
        }

        #endregion 日志
    }
}
