/*
 * Builds and applies signed, encrypted upgrade packages for a dog device. ToDupkg encrypts a
 * DogUpdateInfo and places it in a SafetyData along with the public key and a random otherinfo. It
 * signs that wrapper with the private key and encrypts it with the package's user. HandleUpdate
 * reverses this path. It reads the first dog found, verifies the dog's data and decrypts its
 * certificate to get the user, then decrypts and verifies the wrapper and unpacks the inner
 * package. The three file images are written to the dog only if the age, user and serial number
 * checks all pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LORMELIN.Microsoft;
using LORMELIN.PluginDog;
using LORMELIN.Helper;
using LORMELIN.PluginCommonUtils.Safety;
using LORMELIN.LitJson;
using LORMELIN.Cipher;

namespace DogUpdate
{
    /// <summary>
    /// 安全数据
    /// </summary>
    class SafetyData : JsonCiphertext<SafetyData>
    {
        /// <summary>
        /// 数据。默认值为不信任码
        /// </summary>
        public string data = "vendor.example";

        /// <summary>
        /// 数据的公钥
        /// </summary>
        public string dataRSAPublicKey = "";

        /// <summary>
        /// 数据签名
        /// </summary>
        public string dataSignature = "";

        /// <summary>
        /// 其他信息
        /// </summary>
        public string otherinfo = "";

        /// <summary>
        /// 签名
        /// </summary>
        public void Signature(string dataRSAPirvateKey)
        {
            // The signed text joins data, the public key and otherinfo, then hashes them to Base64
            // MD5. CheckSignature rebuilds the same string, so changing any of the three fields
            // after signing makes verification fail.
            var md5 = data + dataRSAPublicKey + otherinfo;
            dataSignature = RSAHelper.SignatureFormatter(dataRSAPirvateKey, MD5Helper.GetBase64(md5));
        }

        public bool CheckSignature()
        {
            var md5 = data + dataRSAPublicKey + otherinfo;
            // Verifies with the dataRSAPublicKey held in this same object, so each package carries
            // its own verification key.
            return RSAHelper.SignatureDeformatter(dataRSAPublicKey, dataSignature, MD5Helper.GetBase64(md5));
        }
    }

    /// <summary>
    /// Dog更新信息
    /// 生成数字签名，确保升级包文件与设备激活码的数字签名配套
    /// </summary>
    [ImportAttribute]
    class DogUpdateInfo : JsonCiphertext<DogUpdateInfo>
    {
        /// <summary>
        /// ExecutableFile.exf字节
        /// </summary>
        internal byte[] exfBytes
        {
            // These byte properties hold no state of their own; every get and set converts through
            // the matching string field.
            get => exfFileBase64String.GetBytes();
            set => exfFileBase64String = value.GetString();
        }

        /// <summary>
        /// ExecutableFile.config字节
        /// </summary>
        internal byte[] configFileBytes
        {
            get => configFileBase64String.GetBytes();
            set => configFileBase64String = value.GetString();
        }

        /// <summary>
        /// ExecutableFile.data字节
        /// </summary>
        internal byte[] dataFileBytes
        {
            get => dataFileBase64String.GetBytes();
            set => dataFileBase64String = value.GetString();
        }

        /// <summary>
        /// 升级包唯一guid
        /// </summary>
        public string guid = "";

        /// <summary>
        /// 对应用户
        /// </summary>
        public string user="";

        /// <summary>
        /// 是否加密狗HID运行模式
        /// </summary>
        public bool isHIDRunMode = true;

        /// <summary>
        /// ExecutableFile.exf文件 经Convert.ToBase64String(byte[])转化的字符串
        /// </summary>
        public string exfFileBase64String = "";

        /// <summary>
        /// ExecutableFile.config文件 经Convert.ToBase64String(byte[])转化的字符串
        /// </summary>
        public string configFileBase64String="";

        /// <summary>
        /// ExecutableFile.data文件 经Convert.ToBase64String(byte[])转化的字符串
        /// </summary>
        public string dataFileBase64String="";

        /// <summary>
        /// 设备序列号字符串(需要管理员额外上传指定序列号的设备)
        /// </summary>
        public List<string> dogSerialNumbers = new List<string>();

        /// <summary>
        /// 检查加密狗序列号开关
        /// </summary>
        public bool checkDogSerialNumber = false;

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime createTime = DateTime.Now;

        /// <summary>
        /// 作者（暂时备用）
        /// </summary>
        public int author = 0;

        /// <summary>
        /// 版本
        /// </summary>
        public int version = 0;

        /// <summary>
        /// 其他信息
        /// </summary>
        public string otherinfo = "";

        /// <summary>
        /// 转为加密狗升级包数据
        /// </summary>
        public string ToDupkg(string dataRSAPublicKey, string dataRSAPrivateKey)
        {
            // data holds the whole package, already encrypted by ToCiphertext; otherinfo comes
            // from StringHelper.RandomJsonString() and is part of the signed text.
            SafetyData sd = new SafetyData
            {
                data = ToCiphertext(),
                dataRSAPublicKey = dataRSAPublicKey,
                otherinfo = StringHelper.RandomJsonString(),
            };
            // Signing has to come after all three signed fields are set, because Signature reads
            // data, dataRSAPublicKey and otherinfo.
            sd.Signature(dataRSAPrivateKey);

            // The outer layer is encrypted with user and must be decrypted with the same value,
            // which HandleUpdate takes from the target dog's certificate.
            return sd.ToCiphertext(user);
        }

        /// <summary>
        /// 处理Dog数据更新
        /// </summary>
        public static bool HandleUpdate(string chiphertext, ref string error)
        {
            // Only the first dog found is considered; each failed step sets error and returns
            // false before anything is written.
            DogReader dog = DogReader.FirstOrDefaultLORMELINDog();
            if (dog == null)
            {
                error = "未找到XDreamer加密狗！";
                return false;
            }

            DogBaseInfo dogBaseInfo = dog.GetDogBaseInfo();
            if (dogBaseInfo == null)
            {
                error = "获取待更新的XDreamer加密狗基础信息失败！";
                return false;
            }

            // The dog's stored data must pass its own signature check before its certificate is
            // decrypted to supply the user and startTime used below.
            DogData dodData = dog.Read();
            if (dodData == null || !dodData.CheckSignature()) 
            {
                error = "待更新的XDreamer加密狗数据验证失败！";
                return false;
            }

            SafetyCertificateData current = SafetyCertificateData.FromCiphertext(dodData.data);
            if (current == null )
            {
                error = "待更新的XDreamer加密狗数据无效！";
                return false;
            }

            // Decrypts with the current dog's user, the counterpart of ToCiphertext(user) in
            // ToDupkg.
            var data = SafetyData.FromCiphertext(chiphertext,current.user);
            if (data == null)
            {
                error = "XDreamer加密狗升级包文件 解析失败！";
                return false;
            }

            if (!data.CheckSignature())
            {
                error = "XDreamer加密狗升级包文件 签名数据信息验证失败！";
                return false;
            }

            // Unpacks the inner package from the data field, which ToDupkg filled with the
            // package's ciphertext.
            var dupkg = FromCiphertext(data.data);
            if (dupkg == null)
            {
                error = "XDreamer加密狗升级包文件 升级数据信息解析失败！";
                return false;
            }

            // A package created before the certificate's startTime is rejected: createTime one day
            // earlier fails, and a createTime equal to startTime passes.
            if (current.startTime > dupkg.createTime)
            {
                error = "XDreamer加密狗升级包文件 已过期！";
                return false;
            }

            // Compares the inner package's user with the dog's user, in addition to the outer
            // decryption that already used that user.
            if (current.user != dupkg.user)
            {
                error = "XDreamer加密狗升级包文件 与当前XDreamer加密狗的用户信息不匹配！";
                return false;
            }

            // Serial numbers are checked only when checkDogSerialNumber is set, and the dog's
            // serialNumberHexString must match a list entry exactly, because List.Contains uses
            // case-sensitive ordinal string equality.
            if (dupkg.checkDogSerialNumber && !dupkg.dogSerialNumbers.Contains(dogBaseInfo.serialNumberHexString))
            {
                error = "XDreamer加密狗升级包文件 与当前XDreamer加密狗的设备序列号信息不匹配！";
                return false;
            }

            // The final result and any error come from DogWriter.Write, which receives the
            // run-mode flag and the three file images rebuilt from their string fields.
            return DogWriter.Write(dog.dog, dupkg.isHIDRunMode, dupkg.exfBytes, dupkg.configFileBytes, dupkg.dataFileBytes, ref error);
        }
    }
}
