// 替代缺失的 LORMELIN.Helper: Guid、文件、RSA 签名、MD5、字符串与 JSON 助手。
// 密钥字符串为 RSA 的 XML 形式(RSA.ToXmlString); 加密与摘要由 System.Security.Cryptography 完成。
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LORMELIN.LitJson;

namespace LORMELIN.Helper
{
    /// <summary>
    /// 字符串与字节的转换方式
    /// </summary>
    public enum EStringType
    {
        /// <summary>UTF8 文本</summary>
        Default,
        /// <summary>Base64</summary>
        Base64,
    }

    public static class GuidHelper
    {
        public static string GetNewGuid() => Guid.NewGuid().ToString();

        /// <summary>
        /// 是有效且非空的 Guid
        /// </summary>
        public static bool IsValid(string guid) => Guid.TryParse(guid, out var g) && g != Guid.Empty;
    }

    public static class FileHelper
    {
        public static bool Exists(string path) => File.Exists(path);

        /// <summary>
        /// 读取文件文本; 文件不存在时为 null
        /// </summary>
        public static string InputFile(string path) => File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
    }

    public static class RSAHelper
    {
        /// <summary>
        /// 用私钥对摘要(Base64)签名, 返回 Base64 签名
        /// </summary>
        public static string SignatureFormatter(string privateKey, string hashBase64)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                var formatter = new RSAPKCS1SignatureFormatter(rsa);
                formatter.SetHashAlgorithm("MD5");
                return Convert.ToBase64String(formatter.CreateSignature(Convert.FromBase64String(hashBase64)));
            }
        }

        /// <summary>
        /// 用公钥验证摘要(Base64)的签名; 任何无效输入均为 false
        /// </summary>
        public static bool SignatureDeformatter(string publicKey, string signatureBase64, string hashBase64)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKey);
                    var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                    deformatter.SetHashAlgorithm("MD5");
                    return deformatter.VerifySignature(Convert.FromBase64String(hashBase64), Convert.FromBase64String(signatureBase64));
                }
            }
            catch
            {
                return false;
            }
        }
    }

    public static class MD5Helper
    {
        /// <summary>
        /// 字符串(UTF8)的 MD5, 以 Base64 表示
        /// </summary>
        public static string GetBase64(string text)
        {
            using (var md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
            }
        }
    }

    public static class StringHelper
    {
        /// <summary>
        /// 随机内容的 JSON 字符串
        /// </summary>
        public static string RandomJsonString() => JsonMapper.ToJson(new { random = GuidHelper.GetNewGuid(), ticks = DateTime.Now.Ticks });

        public static byte[] GetBytes(this string text, EStringType stringType = EStringType.Base64)
        {
            if (string.IsNullOrEmpty(text)) return new byte[0];
            return stringType == EStringType.Base64 ? Convert.FromBase64String(text) : Encoding.UTF8.GetBytes(text);
        }

        public static string GetString(this byte[] bytes, EStringType stringType = EStringType.Base64)
        {
            if (bytes == null) return "";
            return stringType == EStringType.Base64 ? Convert.ToBase64String(bytes) : Encoding.UTF8.GetString(bytes);
        }
    }

    public static class JsonHelper
    {
        /// <summary>
        /// JSON 转对象; 失败时为默认值
        /// </summary>
        public static T ToObject<T>(string json, T defaultValue)
        {
            try
            {
                if (string.IsNullOrEmpty(json)) return defaultValue;
                var obj = JsonMapper.ToObject<T>(json);
                return obj == null ? defaultValue : obj;
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
