using LORMELIN.Attributes;

namespace LORMELIN.PluginCommonUtils.Safety
{
    /// <summary>
    /// 验证运行时平台
    /// </summary>
    [Name("验证运行时平台")]
    [Tip("在何种运行时平台环境中针对软件做身份验证", "In what runtime platform environment do you authenticate software")]
    public enum EAuthenticationRuntimePlatform
    {
        /// <summary>
        /// 总是验证
        /// </summary>
        [Name("总是验证")]
        Always = -1,

        /// <summary>
        /// 编辑器内编辑时
        /// </summary>
        [Name("编辑器内编辑时")]
        [Tip("在本运行时平台环境中必定做身份验证", "Authentication must be done in this runtime platform environment")]
        EditInEditer = 1,

        /// <summary>
        /// 编辑器内运行时
        /// </summary>
        [Name("编辑器内运行时")]
        RuntimeInEditor = 1 << 1,

        /// <summary>
        /// 播放器内编辑时
        /// </summary>
        [Name("播放器内编辑时")]
        EditInPlayer = 1 << 2,

        /// <summary>
        /// 播放器内运行时
        /// </summary>
        [Name("播放器内运行时")]
        RuntimeInPlayer = 1 << 3,

        /// <summary>
        /// 编辑器内
        /// </summary>
        [Name("编辑器内")]
        InEditor = EditInEditer | RuntimeInEditor,

        /// <summary>
        /// 播放器内
        /// </summary>
        [Name("播放器内")]
        InPlayer = EditInPlayer | RuntimeInPlayer,

        /// <summary>
        /// 编辑时
        /// </summary>
        [Name("编辑时")]
        Edit = EditInEditer | EditInPlayer,

        /// <summary>
        /// 运行时
        /// </summary>
        [Name("运行时")]
        Runtime = RuntimeInEditor | RuntimeInPlayer,

        /// <summary>
        /// 编辑器内编辑时与播放器内
        /// </summary>
        [Name("编辑器内编辑时与播放器内")]
        EditInEditerAndInPlayer = EditInEditer | InPlayer,
    }
}
