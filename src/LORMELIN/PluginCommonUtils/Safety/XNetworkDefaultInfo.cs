using LORMELIN.Net;

namespace LORMELIN.PluginCommonUtils.Safety
{
    /// <summary>
    /// 默认网络信息
    /// </summary>
    public class XNetworkDefaultInfo
    {
        ///<summary>
        ///默认端口号
        ///</summary>
        public const int DefaultPort = 6868;

        /// <summary>
        /// 默认端口号
        /// </summary>
        public const int DefaultXRPort = 16820;
    }
}
