// SCAFFOLD (to be replaced): LORMELIN.Microsoft.Devices signatures only.
using System;
using LORMELIN.Cipher;

namespace LORMELIN.Microsoft.Devices
{
    public static class DeviceSerialNumberHelper
    {
        public static string CreateDeviceSerialNumber(string key) => throw new NotImplementedException();
    }

    public static class DeviceActivateCodeHelper
    {
        public static bool TryGetDeviceActivateCode<T>(string key, ref string serialNumber, string code, out T activateCode) where T : class => throw new NotImplementedException();
        public static bool TryGetDeviceActivateCode(string key, ref string serialNumber, string code, out object activateCode) => throw new NotImplementedException();
        public static bool CheckTime<T>(T activateCode) where T : class => throw new NotImplementedException();
    }

    public abstract class DeviceActivateCodeWithUserAccess<T, TAccess> : JsonCiphertext<T> where T : DeviceActivateCodeWithUserAccess<T, TAccess>
    {
        public abstract string deviceSerialNumberKey { get; }
    }
}
