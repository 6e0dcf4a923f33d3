/*
 * Builds signed dongle data for the tests and plugs it into DogDevice. NewScd gives a certificate
 * valid from a day ago to 30 days ahead. NewDogData wraps it with a data key pair, whose private
 * key signs it, and a separate net private key. Plug serialises the result into a device that the
 * caller must pull out again.
 */
using System;
using System.Security.Cryptography;
using LORMELIN.Helper;
using LORMELIN.PluginCommonUtils.Safety;
using LORMELIN.PluginDog;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DogServer.Tests
{
    /// <summary>
    /// 测试自己的替身加密狗: 用测试生成的密钥对签名的 DogData
    /// </summary>
    static class TestDog
    {
        /// <summary>
        /// 生成 RSA 密钥对(XML)
        /// </summary>
        public static void NewKeys(out string publicKey, out string privateKey)
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                publicKey = rsa.ToXmlString(false);
                privateKey = rsa.ToXmlString(true);
            }
        }

        /// <summary>
        /// 新的安全证书: 用户 Guid 有效, 时间窗口包含现在
        /// </summary>
        public static SafetyCertificateData NewScd(SafetyCertificateData.EXLocalOrNet localOrNet, int pcCountWhenNet = -1)
        {
            return new SafetyCertificateData
            {
                user = GuidHelper.GetNewGuid(),
                localOrNet = localOrNet,
                pcCountWhenNet = pcCountWhenNet,
                startTime = DateTime.Now.AddDays(-1),
                expirationTime = DateTime.Now.AddDays(30),
            };
        }

        /// <summary>
        /// 签名的加密狗数据
        /// </summary>
        public static DogData NewDogData(SafetyCertificateData scd, bool userSystemOnLine = false, bool hasWatermark = false)
        {
            NewKeys(out var publicKey, out var privateKey);
            // A second, unrelated key pair supplies the net private key, kept apart from the key
            // that signs the data.
            NewKeys(out _, out var netPrivateKey);
            var dogData = new DogData
            {
                data = scd.ToCiphertext(),
                userSystemOnLine = userSystemOnLine,
                hasWatermark = hasWatermark,
                netRSAPrivateKey = netPrivateKey,
                dataRSAPublicKey = publicKey,
            };
            // Signs the MD5 base64 of the signature text with the data private key; the matching
            // public key travels in dataRSAPublicKey.
            dogData.dataSignature = RSAHelper.SignatureFormatter(privateKey, MD5Helper.GetBase64(dogData.GetSignatureText()));
            return dogData;
        }

        /// <summary>
        /// 插入一只替身加密狗
        /// </summary>
        public static DogDevice Plug(DogData dogData)
        {
            var dog = new DogDevice { dataFileBytes = dogData.ToCiphertext().GetBytes(EStringType.Default) };
            DogDevice.PlugIn(dog);
            return dog;
        }

        public static DogDevice Plug(SafetyCertificateData.EXLocalOrNet localOrNet, int pcCountWhenNet = -1, bool userSystemOnLine = false, bool hasWatermark = false)
        {
            return Plug(NewDogData(NewScd(localOrNet, pcCountWhenNet), userSystemOnLine, hasWatermark));
        }
    }
}
