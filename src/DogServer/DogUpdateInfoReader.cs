/*
 * A DogReader that takes its data from an encrypted update package file in the default config
 * folder instead of a device. Read decrypts the file with dupkgUser, verifies the signature of the
 * outer SafetyData, and decrypts the DogUpdateInfo inside. It can require that info's guid to be
 * in dupkgGuids, and then parses its embedded file bytes as DogData. A failure at any step yields
 * null, and GetDogBaseInfo reports the local machine time as the dog time.
 */
using System;
using System.Collections.Generic;
using LORMELIN;
using LORMELIN.Cipher;
using DogUpdate;
using LORMELIN.PluginDog;
using LORMELIN.Helper;
using LORMELIN.IO;
using Helper = LORMELIN.Helper;

namespace DogServer
{
    /// <summary>
    /// Dup包体中更新配置信息的读取器
    /// </summary>
    public class DogUpdateInfoReader : DogReader
    {
        /// <summary>
        /// 构造访问配置文件的读取器
        /// </summary>
        public DogUpdateInfoReader() : base(null) { }

        /// <summary>
        /// 加密操作的密码
        /// </summary>
        public string dupkgUser = "";
        /// <summary>
        /// 指定的Dupkg文件
        /// </summary>
        public string dupkgFileName = "";
        /// <summary>
        /// 检查Dupkg中的Guid
        /// </summary>
        public bool checkDupkgGuid = false;
        /// <summary>
        /// 允许的Dupkg中数据信息中的Guid
        /// </summary>
        public List<string> dupkgGuids = new List<string>();

        /// <summary>
        /// 判断访问器是否可用
        /// </summary>
        public bool isValid
        {
            // Every evaluation runs the full Read pipeline, including file access and decryption,
            // and then discards the data.
            get { return !string.IsNullOrEmpty(dupkgUser) && !string.IsNullOrEmpty(dupkgFileName) && Read() != null; }
        }

        /// <summary>
        /// 指定的Dupkg文件路径
        /// </summary>
        public string dupkgFileFullPath
        {
            get { return GetDupkgFileFullPath(dupkgFileName); }
        }

        /// <summary>
        /// Dupkg文件路径
        /// </summary>
        public static string dupkgFileDirectory { get { return Config.DefaultConfigFolder(); } }

        /// <summary>
        /// 获取Dupkg文件路径
        /// </summary>
        /// <param name="dupkgFileName"></param>
        /// <returns></returns>
        public static string GetDupkgFileFullPath(string dupkgFileName)
        {
            // Joined with a forward slash: dupkgFileName "a.dupkg" gives the folder path, a slash,
            // then "a.dupkg".
            return string.Format("{0}/{1}", dupkgFileDirectory, dupkgFileName);
        }

        /// <summary>
        /// 判断Dupkg文件是否存在
        /// </summary>
        /// <param name="dupkgFileName"></param>
        /// <returns></returns>
        public static bool DupkgFileExist(string dupkgFileName)
        {
            return FileHelper.Exists(GetDupkgFileFullPath(dupkgFileName));
        }

        /// <summary>
        /// 读取
        /// </summary>
        /// <returns></returns>
        public override DogData Read()
        {
            try
            {
                var safetyData = JsonCiphertext<SafetyData>.FromCiphertext(FileHelper.InputFile(dupkgFileFullPath), dupkgUser);
                if (safetyData == null)
                {
                    Log.Error("Dupkg文件 解析失败！");
                    return null;
                }

                //验证签名信息
                if (!safetyData.CheckSignature())
                {
                    Log.Error("Dupkg文件 签名数据信息验证失败！");
                    return null;
                }

                // The inner payload is decrypted without a password argument, so only the outer
                // layer depends on dupkgUser.
                var dupdi = JsonCiphertext<DogUpdateInfo>.FromCiphertext(safetyData.data);
                if (dupdi == null)
                {
                    Log.Error("Dupkg文件 数据信息解析失败！");
                    return null;
                }

                // The guid check applies only when checkDupkgGuid is set, and with an empty
                // dupkgGuids list it then rejects every package.
                if (checkDupkgGuid && !dupkgGuids.Contains(dupdi.guid))
                {
                    Log.Error("Dupkg文件 数据信息与设备激活码匹配失败！");
                    return null;
                }

                // The embedded file bytes are turned back into text with the default string type,
                // and that text is parsed as DogData ciphertext.
                return DogData.FromCiphertext(dupdi.dataFileBytes.GetString(LORMELIN.Helper.EStringType.Default));
            }
            catch
            {
                // Exceptions are swallowed without logging, so only the explicit checks above
                // leave an error in the log.
                return null;
            }
        }

        /// <summary>
        /// 获取加密狗基本信息
        /// </summary>
        /// <returns>加密狗基本信息</returns>
        public override DogBaseInfo GetDogBaseInfo()
        {
            return new DogUpdateInfoReader_DogBaseInfo();
        }

        /// <summary>
        /// 加密狗基本信息
        /// </summary>
        public class DogUpdateInfoReader_DogBaseInfo : DogBaseInfo
        {
            /// <summary>
            /// 获取加密狗时间
            /// </summary>
            /// <param name="dogCurrentTime">输出加密狗时间</param>
            /// <returns>true 成功，false 失败</returns>
            public override bool GetDogTime(out DateTime dogCurrentTime)
            {
                // Reports the local machine time and always succeeds.
                dogCurrentTime = DateTime.Now;
                return true;
            }
        }
    }
}
