// 替代缺失的 LORMELIN.ThirdParty.BeJSON.QueryIP: 外部 IP 查询服务不可用, 本替代只报告失败。
using System;
using System.Threading.Tasks;

namespace LORMELIN.ThirdParty.BeJSON
{
    public class QueryIP
    {
        public class IPInfo
        {
            public object data;
        }

        /// <summary>
        /// 查询 IP 信息: 无服务可用, 总是以失败回调
        /// </summary>
        public static Task GetIPInfoAsync(string ip, Action<IPInfo> onSuccess, int tryCount, Action<string, string, Exception> onFailed)
        {
            return Task.Run(() => onFailed?.Invoke(ip, "IP查询服务不可用", null));
        }
    }
}
