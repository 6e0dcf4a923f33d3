using System;
using LORMELIN.Attributes;
using LORMELIN.Helper;
using LORMELIN.Interfaces;
using LORMELIN.LitJson;
using LORMELIN.Net;

namespace LORMELIN.PluginCommonUtils.Safety
{
    #region 问答数据

    /// <summary>
    /// 1 请求 RSA公钥 数据 这是SCDQ_V1的旧版本
    /// </summary>
    [ImportAttribute]
    class SCDQ : QuestionNetPackage
    {
        /// <summary>
        /// 请求时间
        /// </summary>
        public DateTime requestTime = DateTime.Now;
    }

    /// <summary>
    /// 1 回复 RSA公钥 数据 这是SCDA_V1的旧版本
    /// </summary>
    [ImportAttribute]
    class SCDA : AnswerNetPackage
    {
        /// <summary>
        /// 安全数据
        /// </summary>
        internal SafetyCertificateData GetData() => SafetyCertificateData.FromCiphertext(scd);

        /// <summary>
        /// 回复时间
        /// </summary>
        public DateTime responseTime = DateTime.Now;

        /// <summary>
        /// SafetyCertificateData密文
        /// </summary>
        public string scd = "";
    }
    #endregion
}
