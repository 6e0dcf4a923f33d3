/*
 * Links the server's activation state to its config: the device serial number and activation code
 * are read and written through static properties that go straight to
 * XDogServer.instance.configFile.config. The parameterless Check validates those stored values
 * through DeviceActivateCodeHelper with the fixed key "DogServer" and writes back any serial
 * number the helper hands back. The three-argument Check validates caller-supplied strings and
 * leaves the config untouched.
 */
using LORMELIN.Extension.Base;
using LORMELIN.Helper;
using LORMELIN.IO;
using LORMELIN.PluginDog;
using LORMELIN.PluginCommonUtils.Safety;
using DogUpdate;
using LORMELIN.Cipher;
using LORMELIN.Algorithms;
using LORMELIN.Microsoft.Devices;

namespace DogServer
{
    /// <summary>
    /// 激活助手
    /// </summary>
    public class ActivateHelper
    {
        /// <summary>
        /// 设备序列号密钥
        /// </summary>
        public static string DeviceSerialNumberKey => "DogServer";

        /// <summary>
        /// 生成设备序列号
        /// </summary>
        /// <returns></returns>
        public static string CreateDeviceSerialNumber()
        {
            // The fixed key is the only input here, and TryGetDeviceActivateCode passes the same
            // key when validating.
            return DeviceSerialNumberHelper.CreateDeviceSerialNumber(DeviceSerialNumberKey);
        }

        /// <summary>
        /// 设备序列号
        /// </summary>
        public static string deviceSerialNumber
        {
            get
            {
                // Reads the live config object on every access; nothing is cached in this class.
                return XDogServer.instance.configFile.config.deviceSerialNumber;
            }
            set
            {
                XDogServer.instance.configFile.config.deviceSerialNumber = value;
            }
        }

        /// <summary>
        /// 设备激活码
        /// </summary>
        public static string deviceActivateCode
        {
            get
            {
                return XDogServer.instance.configFile.config.deviceActivateCode;
            }
            set
            {
                XDogServer.instance.configFile.config.deviceActivateCode = value;
            }
        }

        /// <summary>
        /// 检查设备是否已激活
        /// </summary>
        /// <returns></returns>
        public static bool Check()
        {
            return TryGetDeviceActivateCode(out _);
        }

        /// <summary>
        /// Returns the helper's result unchanged, and deviceActivateCode is whatever the helper
        /// sets, so on false its contents depend on the helper.
        /// </summary>
        internal static bool TryGetDeviceActivateCode(out DeviceActivateCode deviceActivateCode)
        {
            var dsn = deviceSerialNumber;
            // The serial number travels through a local copy because a property cannot be passed
            // by ref.
            var ret = DeviceActivateCodeHelper.TryGetDeviceActivateCode(DeviceSerialNumberKey, ref dsn, ActivateHelper.deviceActivateCode, out deviceActivateCode);

            //对可能产生变化的设备序列号进行设置
            deviceSerialNumber = dsn;

            return ret;
        }

        /// <summary>
        /// 检查设备激活码
        /// </summary>
        /// <param name="deviceSerialNumberKey">设备序列密钥</param>
        /// <param name="deviceSerialNumberString">设备序列码加密后的字符串</param>
        /// <param name="deviceActivateCodeString">设备激活加密后的字符串</param>
        /// <returns></returns>
        public static bool Check(string deviceSerialNumberKey, string deviceSerialNumberString, string deviceActivateCodeString)
        {
            // The ref parameter is only this method's copy, so any serial number the helper
            // substitutes is dropped and the stored config stays as it was.
            return DeviceActivateCodeHelper.TryGetDeviceActivateCode(deviceSerialNumberKey, ref deviceSerialNumberString, deviceActivateCodeString, out _);
        }
    }
}
