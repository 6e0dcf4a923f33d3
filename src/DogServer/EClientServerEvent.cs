using LORMELIN.Attributes;

namespace DogServer
{
    #region 枚举

    /// <summary>
    /// 终止连接服务类型
    /// </summary>
    public interface IServerEvent
    {
        /// <summary>
        /// 需要关闭
        /// </summary>
        void NeedClose(string closeReason);
    }

    /// <summary>
    /// 检查规则
    /// </summary>
    public enum ECheckRule
    {
        /// <summary>
        /// IP地址
        /// </summary>
        [Name("IP")]
        IP,

        /// <summary>
        /// 设备ID
        /// </summary>
        [Name("设备ID")]
        DeviceID,

        /// <summary>
        /// IP地址和设备ID
        /// </summary>
        [Name("IP与设备ID")]
        IPAndDeviceID
    }

    /// <summary>
    /// 时长时间
    /// </summary>
    public enum ELimitTimeLength
    {
        /// <summary>
        /// 永久
        /// </summary>
		Forever = -1,

        /// <summary>
        /// 一分钟
        /// </summary>
        OneMinute = 60,

        /// <summary>
        /// 一小时
        /// </summary>
        OneHour = 60 * 60,

        /// <summary>
        /// 一天
        /// </summary>
        OnDay = 60 * 60 * 24,

        /// <summary>
        /// 一个月
        /// </summary>
        OnMouth = 60 * 60 * 24 * 30,

        /// <summary>
        /// 一年
        /// </summary>
        OnYear = 60 * 60 * 24 * 365,
    }

    /// <summary>
    /// 用户体系XDreamer版本使用规则
    /// </summary>
    public enum EUserVersionUsageRule
    {
        /// <summary>
        /// 任意
        /// </summary>
        [Name("任意")]
        Any = -1,
        /// <summary>
        /// 无
        /// </summary>
        [Name("无")]
        None = ~-1,
    }

    /// <summary>
    /// 判断用户设备序列号规则
    /// </summary>
    public enum EUserDeviceCheckRule
    {
        /// <summary>
        /// 任意
        /// </summary>
        [Name("任意")]
        Any = -1,
        /// <summary>
        /// 无
        /// </summary>
        [Name("无")]
        None = ~-1,
    }

    /// <summary>
    /// 消息
    /// </summary>
    public enum EMsg
    {
        #region Begin

        /// <summary>
        /// Members after _Begin take consecutive values from it, so WillUserSystemOnLine is 1073153
        /// and UserSystemOnLine is 1073154. Inserting or reordering a member shifts every later
        /// value, and any number already sent or stored would then name a different message. New
        /// messages go at the end, as the last region does.
        /// </summary>
        _Begin = 1073152,

        #endregion _Begin

        #region 用户系统

        /// <summary>
        /// 用户系统将上线
        /// </summary>
        WillUserSystemOnLine,

        /// <summary>
        /// 用户系统已上线
        /// </summary>
        UserSystemOnLine,
        /// <summary>
        /// 用户系统上线失败
        /// </summary>
        UserSystemOnLineFailed,
        /// <summary> 
        /// 用户系统未上线
        /// </summary>
        UserSystemOffLine,

        /// <summary>
        /// 加密狗检查失败
        /// </summary>
        CheckDogFailed,

        /// <summary>
        /// 新的客户端接入
        /// OnCheckClient(模式)
        /// </summary>
        NewClientConnection,

        /// <summary>
        /// 与客户端连接将关闭
        /// </summary>
        ClientConnectionWillClose,

        /// <summary>
        /// 需要更新客户端
        /// </summary>
        UpdateClient,

        /// <summary>
        /// 客户端验证通过
        /// </summary>
        ClientAuthenticationPass,

        /// <summary>
        /// 客户端将失效
        /// </summary>
        ClientWillInvalid,

        /// <summary>
        /// 客户端已失效
        /// </summary>
        ClientInvalid,

        /// <summary>
        /// 更新统计信息
        /// </summary>
        UpdateStatisticsInfo,

        /// <summary>
        /// 服务器将启动
        /// </summary>
        WillStartServer,

        /// <summary>
        /// 服务器已启动
        /// </summary>
        ServerStarted,

        /// <summary>
        /// 服务器启动失败
        /// </summary>
        ServerStartFailed,

        /// <summary>
        /// 服务器将停止
        /// </summary>
        WillStopServer,

        /// <summary>
        /// 服务器已停止
        /// </summary>
        ServerStoped,

        #endregion 用户系统

        #region 新增到7301

        /// <summary>
        /// 自动启动服务器任务开始
        /// </summary>
        AutoStartServerTaskBegin,

        /// <summary>
        /// 自动启动服务器任务结束
        /// </summary>
        AutoStartServerTaskEnd,

        /// <summary>
        /// 黑名单被更改
        /// </summary>
        BlackListUpdate,

        #endregion 新增到7301
    }

    #endregion 枚举
}
