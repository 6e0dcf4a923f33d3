// 替代缺失的 LORMELIN.PluginDog (设备的替身): 这里没有 USB 加密狗。
// DogReader.FirstOrDefaultLORMELINDog() 找不到加密狗, 除非测试自己调用 DogDevice.PlugIn 插入了替身加密狗;
// 程序、设置、参数与环境都无法插入。DogWriter.Write 写入所给替身加密狗的文件。
using System;
using System.Collections.Generic;
using System.Linq;
using LORMELIN.Cipher;
using LORMELIN.Helper;
using LORMELIN.LitJson;

namespace LORMELIN.PluginDog
{
    /// <summary>
    /// 替身加密狗设备: 三个文件, 设备时钟与序列号
    /// </summary>
    public class DogDevice
    {
        static readonly List<DogDevice> plugged = new List<DogDevice>();

        public bool isHIDRunMode = true;
        public byte[] exfBytes = new byte[0];
        public byte[] configFileBytes = new byte[0];
        /// <summary>ExecutableFile.data: DogData 的密文(UTF8)</summary>
        public byte[] dataFileBytes = new byte[0];
        /// <summary>设备时钟与主机时钟之差</summary>
        public TimeSpan timeOffset = TimeSpan.Zero;
        public string serialNumberHexString = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();

        /// <summary>
        /// 插入替身加密狗(仅供测试调用)
        /// </summary>
        public static void PlugIn(DogDevice dog)
        {
            lock (plugged) { if (!plugged.Contains(dog)) plugged.Add(dog); }
        }

        /// <summary>
        /// 拔出替身加密狗
        /// </summary>
        public static void PullOut(DogDevice dog)
        {
            lock (plugged) { plugged.Remove(dog); }
        }

        internal static DogDevice First()
        {
            lock (plugged) { return plugged.FirstOrDefault(); }
        }
    }

    /// <summary>
    /// 加密狗读取器
    /// </summary>
    public class DogReader
    {
        /// <summary>
        /// 加密狗设备
        /// </summary>
        public DogDevice dog;

        public DogReader(DogDevice dog) { this.dog = dog; }

        /// <summary>
        /// 第一个已插入的加密狗; 没有时为 null
        /// </summary>
        public static DogReader FirstOrDefaultLORMELINDog()
        {
            var dog = DogDevice.First();
            return dog == null ? null : new DogReader(dog);
        }

        /// <summary>
        /// 读取加密狗数据; 无数据或无效时为 null
        /// </summary>
        public virtual DogData Read()
        {
            if (dog == null || dog.dataFileBytes == null || dog.dataFileBytes.Length == 0) return null;
            return DogData.FromCiphertext(dog.dataFileBytes.GetString(EStringType.Default));
        }

        /// <summary>
        /// 加密狗基础信息; 无设备时为 null
        /// </summary>
        public virtual DogBaseInfo GetDogBaseInfo()
        {
            if (dog == null) return null;
            return new DogBaseInfo() { device = dog, serialNumberHexString = dog.serialNumberHexString };
        }
    }

    /// <summary>
    /// 加密狗数据
    /// </summary>
    public class DogData : JsonCiphertext<DogData>
    {
        /// <summary>SafetyCertificateData 密文</summary>
        public string data = "";
        public bool hasWatermark = true;
        public bool userSystemOnLine = false;
        /// <summary>网络通讯的 RSA 私钥</summary>
        public string netRSAPrivateKey = "";
        /// <summary>验证签名的 RSA 公钥</summary>
        public string dataRSAPublicKey = "";
        /// <summary>签名</summary>
        public string dataSignature = "";

        /// <summary>
        /// 被签名的文本: 签名为其 MD5(Base64) 的 RSA 签名
        /// </summary>
        public string GetSignatureText() => string.Concat(data, hasWatermark, userSystemOnLine, netRSAPrivateKey, dataRSAPublicKey);

        public bool CheckSignature() => RSAHelper.SignatureDeformatter(dataRSAPublicKey, dataSignature, MD5Helper.GetBase64(GetSignatureText()));
    }

    /// <summary>
    /// 加密狗基础信息
    /// </summary>
    public class DogBaseInfo
    {
        [Json(false)]
        internal DogDevice device;

        public string serialNumberHexString = "";

        /// <summary>
        /// 加密狗时间
        /// </summary>
        public virtual bool GetDogTime(out DateTime dogCurrentTime)
        {
            if (device == null)
            {
                dogCurrentTime = DateTime.MinValue;
                return false;
            }
            dogCurrentTime = DateTime.Now + device.timeOffset;
            return true;
        }

        /// <summary>
        /// 加密狗时间; 读取失败时为 DateTime.MinValue
        /// </summary>
        public DateTime dogTime => GetDogTime(out var t) ? t : DateTime.MinValue;
    }

    /// <summary>
    /// 加密狗写入器
    /// </summary>
    public static class DogWriter
    {
        /// <summary>
        /// 写入加密狗的三个文件
        /// </summary>
        public static bool Write(DogDevice dog, bool isHIDRunMode, byte[] exfBytes, byte[] configFileBytes, byte[] dataFileBytes, ref string error)
        {
            if (dog == null)
            {
                error = "加密狗无效！";
                return false;
            }
            dog.isHIDRunMode = isHIDRunMode;
            dog.exfBytes = exfBytes ?? new byte[0];
            dog.configFileBytes = configFileBytes ?? new byte[0];
            dog.dataFileBytes = dataFileBytes ?? new byte[0];
            return true;
        }
    }
}
