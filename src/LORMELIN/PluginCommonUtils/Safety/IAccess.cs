namespace LORMELIN.PluginCommonUtils.Safety
{
    /// <summary>
    /// 访问权限
    /// </summary>
    public interface IAccess
    {
        /// <summary>
        /// 是否有访问权限
        /// </summary>
        bool hasAccess { get; }
    }
}
