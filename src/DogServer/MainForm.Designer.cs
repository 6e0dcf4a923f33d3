namespace DogServer
{
    partial class MainForm
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.panelTop = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.labelStatus = new System.Windows.Forms.Label();
            this.labelUserSystem = new System.Windows.Forms.Label();
            this.labelClientCount = new System.Windows.Forms.Label();
            this.labelDog = new System.Windows.Forms.Label();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageClients = new System.Windows.Forms.TabPage();
            this.listViewClients = new System.Windows.Forms.ListView();
            this.panelClients = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonRemoveClient = new System.Windows.Forms.Button();
            this.tabPageStatistics = new System.Windows.Forms.TabPage();
            this.listViewStatistics = new System.Windows.Forms.ListView();
            this.labelStatistics = new System.Windows.Forms.Label();
            this.tabPageBlackList = new System.Windows.Forms.TabPage();
            this.splitBlackList = new System.Windows.Forms.SplitContainer();
            this.groupBlackListIP = new System.Windows.Forms.GroupBox();
            this.listViewBlackListIP = new System.Windows.Forms.ListView();
            this.buttonBlackListIP = new System.Windows.Forms.Button();
            this.groupBlackListDevice = new System.Windows.Forms.GroupBox();
            this.listViewBlackListDevice = new System.Windows.Forms.ListView();
            this.buttonBlackListDevice = new System.Windows.Forms.Button();
            this.tabPageUsers = new System.Windows.Forms.TabPage();
            this.splitUsers = new System.Windows.Forms.SplitContainer();
            this.listViewUsers = new System.Windows.Forms.ListView();
            this.propertyGridUser = new System.Windows.Forms.PropertyGrid();
            this.panelUsers = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonAddUser = new System.Windows.Forms.Button();
            this.buttonDeleteUser = new System.Windows.Forms.Button();
            this.buttonSaveUser = new System.Windows.Forms.Button();
            this.labelUserMessage = new System.Windows.Forms.Label();
            this.tabPageLog = new System.Windows.Forms.TabPage();
            this.listBoxLog = new System.Windows.Forms.ListBox();
            this.panelTop.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.tabPageClients.SuspendLayout();
            this.panelClients.SuspendLayout();
            this.tabPageStatistics.SuspendLayout();
            this.tabPageBlackList.SuspendLayout();
            this.splitBlackList.Panel1.SuspendLayout();
            this.splitBlackList.Panel2.SuspendLayout();
            this.splitBlackList.SuspendLayout();
            this.groupBlackListIP.SuspendLayout();
            this.groupBlackListDevice.SuspendLayout();
            this.tabPageUsers.SuspendLayout();
            this.splitUsers.Panel1.SuspendLayout();
            this.splitUsers.Panel2.SuspendLayout();
            this.splitUsers.SuspendLayout();
            this.panelUsers.SuspendLayout();
            this.tabPageLog.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.AutoSize = true;
            this.panelTop.Controls.Add(this.buttonStart);
            this.panelTop.Controls.Add(this.buttonStop);
            this.panelTop.Controls.Add(this.labelStatus);
            this.panelTop.Controls.Add(this.labelUserSystem);
            this.panelTop.Controls.Add(this.labelClientCount);
            this.panelTop.Controls.Add(this.labelDog);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Name = "panelTop";
            this.panelTop.Padding = new System.Windows.Forms.Padding(4);
            // 
            // buttonStart
            // 
            this.buttonStart.AutoSize = true;
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Text = "启动服务";
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // buttonStop
            // 
            this.buttonStop.AutoSize = true;
            this.buttonStop.Enabled = false;
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Text = "停止服务";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Margin = new System.Windows.Forms.Padding(8, 9, 8, 0);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Text = "服务未启动";
            // 
            // labelUserSystem
            // 
            this.labelUserSystem.AutoSize = true;
            this.labelUserSystem.Margin = new System.Windows.Forms.Padding(8, 9, 8, 0);
            this.labelUserSystem.Name = "labelUserSystem";
            this.labelUserSystem.Text = "用户系统: 未上线";
            // 
            // labelClientCount
            // 
            this.labelClientCount.AutoSize = true;
            this.labelClientCount.Margin = new System.Windows.Forms.Padding(8, 9, 8, 0);
            this.labelClientCount.Name = "labelClientCount";
            this.labelClientCount.Text = "客户端: 0";
            // 
            // labelDog
            // 
            this.labelDog.AutoSize = true;
            this.labelDog.Margin = new System.Windows.Forms.Padding(8, 9, 8, 0);
            this.labelDog.Name = "labelDog";
            this.labelDog.Text = "加密狗: ";
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPageClients);
            this.tabControl.Controls.Add(this.tabPageStatistics);
            this.tabControl.Controls.Add(this.tabPageBlackList);
            this.tabControl.Controls.Add(this.tabPageUsers);
            this.tabControl.Controls.Add(this.tabPageLog);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            // 
            // tabPageClients
            // 
            this.tabPageClients.Controls.Add(this.listViewClients);
            this.tabPageClients.Controls.Add(this.panelClients);
            this.tabPageClients.Name = "tabPageClients";
            this.tabPageClients.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageClients.Text = "客户端";
            this.tabPageClients.UseVisualStyleBackColor = true;
            // 
            // listViewClients
            // 
            this.listViewClients.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewClients.FullRowSelect = true;
            this.listViewClients.HideSelection = false;
            this.listViewClients.MultiSelect = false;
            this.listViewClients.Name = "listViewClients";
            this.listViewClients.View = System.Windows.Forms.View.Details;
            // 
            // panelClients
            // 
            this.panelClients.AutoSize = true;
            this.panelClients.Controls.Add(this.buttonRemoveClient);
            this.panelClients.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelClients.Name = "panelClients";
            // 
            // buttonRemoveClient
            // 
            this.buttonRemoveClient.AutoSize = true;
            this.buttonRemoveClient.Name = "buttonRemoveClient";
            this.buttonRemoveClient.Text = "移除客户端";
            this.buttonRemoveClient.Click += new System.EventHandler(this.buttonRemoveClient_Click);
            // 
            // tabPageStatistics
            // 
            this.tabPageStatistics.Controls.Add(this.listViewStatistics);
            this.tabPageStatistics.Controls.Add(this.labelStatistics);
            this.tabPageStatistics.Name = "tabPageStatistics";
            this.tabPageStatistics.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageStatistics.Text = "统计信息";
            this.tabPageStatistics.UseVisualStyleBackColor = true;
            // 
            // listViewStatistics
            // 
            this.listViewStatistics.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewStatistics.FullRowSelect = true;
            this.listViewStatistics.Name = "listViewStatistics";
            this.listViewStatistics.View = System.Windows.Forms.View.Details;
            // 
            // labelStatistics
            // 
            this.labelStatistics.AutoSize = true;
            this.labelStatistics.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelStatistics.Name = "labelStatistics";
            this.labelStatistics.Padding = new System.Windows.Forms.Padding(4);
            // 
            // tabPageBlackList
            // 
            this.tabPageBlackList.Controls.Add(this.splitBlackList);
            this.tabPageBlackList.Name = "tabPageBlackList";
            this.tabPageBlackList.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageBlackList.Text = "黑名单";
            this.tabPageBlackList.UseVisualStyleBackColor = true;
            // 
            // splitBlackList
            // 
            this.splitBlackList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitBlackList.Name = "splitBlackList";
            this.splitBlackList.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitBlackList.Panel1.Controls.Add(this.groupBlackListIP);
            this.splitBlackList.Panel2.Controls.Add(this.groupBlackListDevice);
            // 
            // groupBlackListIP
            // 
            this.groupBlackListIP.Controls.Add(this.listViewBlackListIP);
            this.groupBlackListIP.Controls.Add(this.buttonBlackListIP);
            this.groupBlackListIP.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBlackListIP.Name = "groupBlackListIP";
            this.groupBlackListIP.Text = "IP黑名单";
            // 
            // listViewBlackListIP
            // 
            this.listViewBlackListIP.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewBlackListIP.FullRowSelect = true;
            this.listViewBlackListIP.Name = "listViewBlackListIP";
            this.listViewBlackListIP.View = System.Windows.Forms.View.Details;
            // 
            // buttonBlackListIP
            // 
            this.buttonBlackListIP.AutoSize = true;
            this.buttonBlackListIP.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonBlackListIP.Name = "buttonBlackListIP";
            this.buttonBlackListIP.Text = "编辑IP黑名单...";
            this.buttonBlackListIP.Click += new System.EventHandler(this.buttonBlackListIP_Click);
            // 
            // groupBlackListDevice
            // 
            this.groupBlackListDevice.Controls.Add(this.listViewBlackListDevice);
            this.groupBlackListDevice.Controls.Add(this.buttonBlackListDevice);
            this.groupBlackListDevice.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBlackListDevice.Name = "groupBlackListDevice";
            this.groupBlackListDevice.Text = "设备ID黑名单";
            // 
            // listViewBlackListDevice
            // 
            this.listViewBlackListDevice.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewBlackListDevice.FullRowSelect = true;
            this.listViewBlackListDevice.Name = "listViewBlackListDevice";
            this.listViewBlackListDevice.View = System.Windows.Forms.View.Details;
            // 
            // buttonBlackListDevice
            // 
            this.buttonBlackListDevice.AutoSize = true;
            this.buttonBlackListDevice.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonBlackListDevice.Name = "buttonBlackListDevice";
            this.buttonBlackListDevice.Text = "编辑设备ID黑名单...";
            this.buttonBlackListDevice.Click += new System.EventHandler(this.buttonBlackListDevice_Click);
            // 
            // tabPageUsers
            // 
            this.tabPageUsers.Controls.Add(this.splitUsers);
            this.tabPageUsers.Controls.Add(this.panelUsers);
            this.tabPageUsers.Name = "tabPageUsers";
            this.tabPageUsers.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageUsers.Text = "用户管理";
            this.tabPageUsers.UseVisualStyleBackColor = true;
            // 
            // splitUsers
            // 
            this.splitUsers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitUsers.Enabled = false;
            this.splitUsers.Name = "splitUsers";
            this.splitUsers.Panel1.Controls.Add(this.listViewUsers);
            this.splitUsers.Panel2.Controls.Add(this.propertyGridUser);
            // 
            // listViewUsers
            // 
            this.listViewUsers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewUsers.FullRowSelect = true;
            this.listViewUsers.HideSelection = false;
            this.listViewUsers.MultiSelect = false;
            this.listViewUsers.Name = "listViewUsers";
            this.listViewUsers.View = System.Windows.Forms.View.Details;
            this.listViewUsers.SelectedIndexChanged += new System.EventHandler(this.listViewUsers_SelectedIndexChanged);
            // 
            // propertyGridUser
            // 
            this.propertyGridUser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyGridUser.Name = "propertyGridUser";
            this.propertyGridUser.ToolbarVisible = false;
            this.propertyGridUser.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.propertyGridUser_PropertyValueChanged);
            // 
            // panelUsers
            // 
            this.panelUsers.AutoSize = true;
            this.panelUsers.Controls.Add(this.buttonAddUser);
            this.panelUsers.Controls.Add(this.buttonDeleteUser);
            this.panelUsers.Controls.Add(this.buttonSaveUser);
            this.panelUsers.Controls.Add(this.labelUserMessage);
            this.panelUsers.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelUsers.Enabled = false;
            this.panelUsers.Name = "panelUsers";
            // 
            // buttonAddUser
            // 
            this.buttonAddUser.AutoSize = true;
            this.buttonAddUser.Name = "buttonAddUser";
            this.buttonAddUser.Text = "添加用户";
            this.buttonAddUser.Click += new System.EventHandler(this.buttonAddUser_Click);
            // 
            // buttonDeleteUser
            // 
            this.buttonDeleteUser.AutoSize = true;
            this.buttonDeleteUser.Name = "buttonDeleteUser";
            this.buttonDeleteUser.Text = "删除用户";
            this.buttonDeleteUser.Click += new System.EventHandler(this.buttonDeleteUser_Click);
            // 
            // buttonSaveUser
            // 
            this.buttonSaveUser.AutoSize = true;
            this.buttonSaveUser.Name = "buttonSaveUser";
            this.buttonSaveUser.Text = "保存修改";
            this.buttonSaveUser.Click += new System.EventHandler(this.buttonSaveUser_Click);
            // 
            // labelUserMessage
            // 
            this.labelUserMessage.AutoSize = true;
            this.labelUserMessage.Margin = new System.Windows.Forms.Padding(8, 9, 8, 0);
            this.labelUserMessage.Name = "labelUserMessage";
            this.labelUserMessage.Text = "用户系统未上线";
            // 
            // tabPageLog
            // 
            this.tabPageLog.Controls.Add(this.listBoxLog);
            this.tabPageLog.Name = "tabPageLog";
            this.tabPageLog.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageLog.Text = "日志";
            this.tabPageLog.UseVisualStyleBackColor = true;
            // 
            // listBoxLog
            // 
            this.listBoxLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listBoxLog.HorizontalScrollbar = true;
            this.listBoxLog.IntegralHeight = false;
            this.listBoxLog.Name = "listBoxLog";
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(960, 600);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.panelTop);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = XDogServer.Name;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.tabPageClients.ResumeLayout(false);
            this.tabPageClients.PerformLayout();
            this.panelClients.ResumeLayout(false);
            this.panelClients.PerformLayout();
            this.tabPageStatistics.ResumeLayout(false);
            this.tabPageStatistics.PerformLayout();
            this.tabPageBlackList.ResumeLayout(false);
            this.splitBlackList.Panel1.ResumeLayout(false);
            this.splitBlackList.Panel2.ResumeLayout(false);
            this.splitBlackList.ResumeLayout(false);
            this.groupBlackListIP.ResumeLayout(false);
            this.groupBlackListIP.PerformLayout();
            this.groupBlackListDevice.ResumeLayout(false);
            this.groupBlackListDevice.PerformLayout();
            this.tabPageUsers.ResumeLayout(false);
            this.tabPageUsers.PerformLayout();
            this.splitUsers.Panel1.ResumeLayout(false);
            this.splitUsers.Panel2.ResumeLayout(false);
            this.splitUsers.ResumeLayout(false);
            this.panelUsers.ResumeLayout(false);
            this.panelUsers.PerformLayout();
            this.tabPageLog.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        internal System.Windows.Forms.FlowLayoutPanel panelTop;
        internal System.Windows.Forms.Button buttonStart;
        internal System.Windows.Forms.Button buttonStop;
        internal System.Windows.Forms.Label labelStatus;
        internal System.Windows.Forms.Label labelUserSystem;
        internal System.Windows.Forms.Label labelClientCount;
        internal System.Windows.Forms.Label labelDog;
        internal System.Windows.Forms.TabControl tabControl;
        internal System.Windows.Forms.TabPage tabPageClients;
        internal System.Windows.Forms.ListView listViewClients;
        internal System.Windows.Forms.FlowLayoutPanel panelClients;
        internal System.Windows.Forms.Button buttonRemoveClient;
        internal System.Windows.Forms.TabPage tabPageStatistics;
        internal System.Windows.Forms.ListView listViewStatistics;
        internal System.Windows.Forms.Label labelStatistics;
        internal System.Windows.Forms.TabPage tabPageBlackList;
        internal System.Windows.Forms.SplitContainer splitBlackList;
        internal System.Windows.Forms.GroupBox groupBlackListIP;
        internal System.Windows.Forms.ListView listViewBlackListIP;
        internal System.Windows.Forms.Button buttonBlackListIP;
        internal System.Windows.Forms.GroupBox groupBlackListDevice;
        internal System.Windows.Forms.ListView listViewBlackListDevice;
        internal System.Windows.Forms.Button buttonBlackListDevice;
        internal System.Windows.Forms.TabPage tabPageUsers;
        internal System.Windows.Forms.SplitContainer splitUsers;
        internal System.Windows.Forms.ListView listViewUsers;
        internal System.Windows.Forms.PropertyGrid propertyGridUser;
        internal System.Windows.Forms.FlowLayoutPanel panelUsers;
        internal System.Windows.Forms.Button buttonAddUser;
        internal System.Windows.Forms.Button buttonDeleteUser;
        internal System.Windows.Forms.Button buttonSaveUser;
        internal System.Windows.Forms.Label labelUserMessage;
        internal System.Windows.Forms.TabPage tabPageLog;
        internal System.Windows.Forms.ListBox listBoxLog;
    }
}
