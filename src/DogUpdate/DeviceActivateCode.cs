/*
 * Declares the device activation code for the authentication service, whose serial number key is
 * the constant "DogServer". It adds settings for checking dog upgrade package guids for one user.
 * ExtensionAccessData, the base class's second type argument, repeats the check flag and guid list
 * as a serializable record.
 */
using LORMELIN.LitJson;
using LORMELIN.Microsoft;
using LORMELIN.Microsoft.Devices;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LORMELIN.Attributes;
using LORMELIN.PluginCommonUtils.Safety;
using LORMELIN.Microsoft.DataBase.SQLite;

namespace DogUpdate
{
    /// <summary>
    /// 认证服务设备激活码
    /// </summary>
    [ImportAttribute, NameAttribute("认证服务设备激活码")]
    public class DeviceActivateCode : DeviceActivateCodeWithUserAccess<DeviceActivateCode, ExtensionAccessData>
    {
        /// <summary>
        /// 设备序列号关键字
        /// </summary>
		internal const string DeviceSerialNumberKey = "DogServer";

        /// <summary>
        /// 设备序列号关键字
        /// </summary>
        [JsonAttribute(false)]
        public override string deviceSerialNumberKey => DeviceSerialNumberKey;

        /// <summary>
        /// 是否检查Dog升级到该服务端的升级包唯一Guid
        /// </summary>
        public bool checkDupkgGuid = false;

        /// <summary>
        /// 待检查的Dog升级包的对应用户
        /// </summary>
        public string dupkgUser = "";

        /// <summary>
        /// DogUpdateInfo升级到该服务端的升级包唯一Guid
        /// </summary>
        public List<string> dupkgGuids = new List<string>();
        
    }

    /// <summary>
    /// Mirrors checkDupkgGuid and dupkgGuids from DeviceActivateCode but has no user field; it is
    /// the extension type argument of DeviceActivateCodeWithUserAccess above.
    /// </summary>
    [Serializable]
    [ImportAttribute]
    public class ExtensionAccessData
    {
        /// <summary>
        /// 是否检查Dog升级到该服务端的升级包唯一Guid
        /// </summary>
        public bool checkDupkgGuid = false;

        /// <summary>
        /// DogUpdateInfo升级到该服务端的升级包唯一Guid
        /// </summary>
        public List<string> dupkgGuids = new List<string>();
    }
}
