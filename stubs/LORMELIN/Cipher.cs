// 替代缺失的 LORMELIN.Cipher.JsonCiphertext: 对象的 JSON 经 AES 加密为 Base64 密文。
// 密文 = Base64(IV[16] + HMAC-SHA256[32] + AES-CBC 密文), 密钥由密码经 SHA256 得出;
// 未给密码时用本替代实现自己的默认密码。密码错误或密文损坏时还原为 null。
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LORMELIN.LitJson;

namespace LORMELIN.Cipher
{
    /// <summary>
    /// 可转为密文的 JSON 对象
    /// </summary>
    public class JsonCiphertext<T> where T : JsonCiphertext<T>
    {
        const string DefaultPassword = "LORMELIN.JsonCiphertext";

        public string ToJson() => JsonMapper.ToJson(this);

        public string ToCiphertext() => ToCiphertext(DefaultPassword);

        public string ToCiphertext(string password) => Encrypt(JsonMapper.ToJson(this), password);

        public static T FromCiphertext(string ciphertext) => FromCiphertext(ciphertext, DefaultPassword);

        public static T FromCiphertext(string ciphertext, string password)
        {
            try
            {
                var json = Decrypt(ciphertext, password);
                return json == null ? null : JsonMapper.ToObject<T>(json);
            }
            catch
            {
                return null;
            }
        }

        static void Keys(string password, out byte[] aesKey, out byte[] macKey)
        {
            using (var sha = SHA256.Create())
            {
                aesKey = sha.ComputeHash(Encoding.UTF8.GetBytes("aes:" + password));
                macKey = sha.ComputeHash(Encoding.UTF8.GetBytes("mac:" + password));
            }
        }

        static string Encrypt(string text, string password)
        {
            Keys(password ?? "", out var aesKey, out var macKey);
            using (var aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.GenerateIV();
                byte[] data;
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(text);
                    data = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                using (var hmac = new HMACSHA256(macKey))
                {
                    var mac = hmac.ComputeHash(aes.IV.Concat(data).ToArray());
                    return Convert.ToBase64String(aes.IV.Concat(mac).Concat(data).ToArray());
                }
            }
        }

        static string Decrypt(string ciphertext, string password)
        {
            if (string.IsNullOrEmpty(ciphertext)) return null;
            var all = Convert.FromBase64String(ciphertext);
            if (all.Length < 16 + 32 + 16) return null;
            Keys(password ?? "", out var aesKey, out var macKey);
            var iv = all.Take(16).ToArray();
            var mac = all.Skip(16).Take(32).ToArray();
            var data = all.Skip(48).ToArray();
            using (var hmac = new HMACSHA256(macKey))
            {
                if (!hmac.ComputeHash(iv.Concat(data).ToArray()).SequenceEqual(mac)) return null;
            }
            using (var aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }
    }
}
