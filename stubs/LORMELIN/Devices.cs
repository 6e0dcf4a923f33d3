// 替代缺失的 LORMELIN.Microsoft.Devices: 设备序列号、设备激活码的检查与设备激活码基类。
// 设备序列号由本机(计算机名与各网卡的 MAC 地址)与密钥经 SHA256 得出。
// 这里没有厂商密钥, 也没有任何生成激活码的代码: TryGetDeviceActivateCode 只填入本机的设备序列号, 并拒绝每个激活码。
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using LORMELIN.Cipher;

namespace LORMELIN.Microsoft.Devices
{
    /// <summary>
    /// 设备序列号助手
    /// </summary>
    public static class DeviceSerialNumberHelper
    {
        /// <summary>
        /// 生成本机的设备序列号: 同一台计算机与同一密钥得到同一序列号
        /// </summary>
        /// <param name="key">设备序列号密钥</param>
        /// <returns>形如 XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX 的十六进制字符串</returns>
        public static string CreateDeviceSerialNumber(string key)
        {
            var text = string.Join("|", new[] { key ?? "", Environment.MachineName }.Concat(GetMacAddresses()));
            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
            var hex = BitConverter.ToString(hash, 0, 16).Replace("-", "");
            return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 8, 8)));
        }

        /// <summary>
        /// 本机各网卡(回环与隧道除外)的 MAC 地址, 已排序
        /// </summary>
        static string[] GetMacAddresses()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(mac => !string.IsNullOrEmpty(mac) && mac.Any(c => c != '0'))
                    .Distinct()
                    .OrderBy(mac => mac, StringComparer.Ordinal)
                    .ToArray();
            }
            catch (Exception ex)
            {
                Log.Warning("获取本机网卡MAC地址失败：" + ex.Message);
                return new string[0];
            }
        }
    }

    /// <summary>
    /// 设备激活码助手
    /// </summary>
    public static class DeviceActivateCodeHelper
    {
        /// <summary>
        /// 尝试获取设备激活码: 设备序列号为空或不是本机的时, 换为本机的设备序列号。
        /// 这里没有验证激活码所需的厂商密钥, 所以任何激活码都不被接受。
        /// </summary>
        /// <param name="key">设备序列号密钥</param>
        /// <param name="serialNumber">设备序列号; 输出本机的设备序列号</param>
        /// <param name="code">设备激活码字符串</param>
        /// <param name="activateCode">输出设备激活码; 失败时为 null</param>
        /// <returns>true 成功, false 失败</returns>
        public static bool TryGetDeviceActivateCode<T>(string key, ref string serialNumber, string code, out T activateCode) where T : class
        {
            activateCode = null;

            var localSerialNumber = DeviceSerialNumberHelper.CreateDeviceSerialNumber(key);
            if (serialNumber != localSerialNumber)
            {
                if (!string.IsNullOrEmpty(serialNumber)) Log.Warning("设备序列号与本机不符，已换为本机的设备序列号！");
                serialNumber = localSerialNumber;
            }

            if (string.IsNullOrEmpty(code))
            {
                Log.Error("设备激活码为空！本机设备序列号: " + serialNumber);
            }
            else
            {
                Log.Error("无法验证设备激活码：本程序中没有厂商密钥，设备激活码不被接受！");
            }
            return false;
        }

        /// <summary>
        /// 尝试获取设备激活码(不指定激活码类型)
        /// </summary>
        public static bool TryGetDeviceActivateCode(string key, ref string serialNumber, string code, out object activateCode)
        {
            return TryGetDeviceActivateCode<object>(key, ref serialNumber, code, out activateCode);
        }

        /// <summary>
        /// 检查设备激活码的有效时间: 当前时间须在开始时间与过期时间之间
        /// </summary>
        /// <param name="activateCode">设备激活码</param>
        /// <returns>true 在有效时间内, false 无激活码或不在有效时间内</returns>
        public static bool CheckTime<T, TAccess>(DeviceActivateCodeWithUserAccess<T, TAccess> activateCode) where T : DeviceActivateCodeWithUserAccess<T, TAccess>
        {
            if (activateCode == null) return false;
            var now = DateTime.Now;
            return now >= activateCode.startTime && now <= activateCode.expirationTime;
        }
    }

    /// <summary>
    /// 带用户权限的设备激活码
    /// </summary>
    /// <typeparam name="T">设备激活码类型</typeparam>
    /// <typeparam name="TAccess">用户权限类型</typeparam>
    public abstract class DeviceActivateCodeWithUserAccess<T, TAccess> : JsonCiphertext<T> where T : DeviceActivateCodeWithUserAccess<T, TAccess>
    {
        /// <summary>
        /// 设备序列号关键字
        /// </summary>
        public abstract string deviceSerialNumberKey { get; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime startTime = DateTime.MinValue;

        /// <summary>
        /// 过期时间
        /// </summary>
        public DateTime expirationTime = DateTime.MinValue;
    }
}
