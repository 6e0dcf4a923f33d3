using System;
using System.Collections.Generic;
using System.Linq;
using LORMELIN.Algorithms;
using LORMELIN.Attributes;
using LORMELIN.ComponentModel;
using LORMELIN.Helper;
using LORMELIN.Interfaces;
using LORMELIN.LitJson;
using LORMELIN.Net;

namespace LORMELIN.PluginCommonUtils.Safety
{
    #region 问答数据

    /// <summary>
    /// SafetyCertificateData版本 1 请求 返回用户安全证书 ，这是SCDQ的最新版本
    /// </summary>
    [ImportAttribute]
    class SCDQ_V1 : SCDQ,IToFriendlyString
    {
        /// <summary>
        /// guid
        /// </summary>
        public string guid = GuidHelper.GetNewGuid();

        /// <summary>
        /// 场景名称
        /// </summary>
        public string sceneName = "";

        /// <summary>
        /// 场景ID
        /// </summary>
        public string sceneID = "";

        /// <summary>
        /// 请求数据的设备ID (在多用户下对应用户Guid)
        /// </summary>
        public string deviceID = "";

        /// <summary>
        /// 初始deviceID (兼容申请服务器上线的客户端初始只有本机MAC地址授权的情况，保存初始的deviceID,逐步兼容正在生效的返回数据)
        /// </summary>
        public string originalDeviceID = "";

        /// <summary>
        /// 当前用户
        /// </summary>
        public string userName = "";

        /// <summary>
        /// 密码
        /// </summary>
        public string userPassword = "";

        /// <summary>
        /// 获取场景描述
        /// </summary>
        public string GetSceneDescription()
        {
            // Gives e.g. "设备:[d1/d0], 场景:[s/7]". string.Concat treats a null field as empty,
            // leaving an empty slot rather than throwing.
            return string.Concat("设备:[",deviceID,"/", originalDeviceID, "], 场景:[",sceneName,"/",sceneID,"]");
        }

        /// <summary>
        /// 友好字符串
        /// </summary>
        public virtual string ToFriendlyString()
        {
            // Virtual so that SCDQ_V4 can append the product description to this text.
            return GetSceneDescription();
        }
    }

    /// <summary>
    /// SafetyCertificateData版本 1 回答  返回用户安全证书，这是SCDA的最新版本
    /// </summary>
    [ImportAttribute]
    class SCDA_V1 : SCDA
    {
        /// <summary>
        /// 可用节点Guid
        /// </summary>
        public string guid = "";

        /// <summary>
        ///错误
        /// </summary>
        public string error = "";
    }

    #endregion

    #region 筛选数据

    /// <summary>
    /// 网络问答 (2015-07-26)
    /// 1此为问答保存
    /// </summary>
    [ImportAttribute]
    class SCDQ_V2 : SCDQ_V1
    {
    }

    /// <summary>
    /// 网络回答 (2015-07-26)
    /// 2 此为问答保存
    /// </summary>
    [Import]
    class SCDA_V2 : SCDA_V1
    {
        /// <summary>
        /// 其他信息
        /// </summary>
        public SCD_OtherInfo otherinfo = new SCD_OtherInfo();
    }

    /// <summary>
    /// 3
    /// 客户端数据
    /// 网络问答 (2015-07-26)
    /// </summary>
    [ImportAttribute]
    class SCDQ_V3 : SCDQ_V2
    {
    }

    /// <summary>
    /// 网络回答 (2015-07-26)
    /// 3
    /// 客户端数据
    /// </summary>
    [Import]
    class SCDA_V3 : SCDA_V2
    {
    }

    /// <summary>
    /// 网络问答 (2015-11-28)
    /// 4
    /// 服务器数据
    /// </summary>
    [ImportAttribute]
    class SCDQ_V4 : SCDQ_V3
    {
        /// <summary>
        /// 平台
        /// </summary>
        public string platform = "";

        /// <summary>
        /// 正式使用的XDreamer版本
        /// </summary>
        public string version = "";

        /// <summary>
        /// XDreamerCore(程序集)使用的XDreamer版本
        /// </summary>
        public string coreVersion = "";

        /// <summary>
        /// 正式使用的Unity版本
        /// </summary>
        public string unityVersion = "";

        /// <summary>
        /// 推荐使用的Unity版本
        /// </summary>
        public string unityVersionBest = "";

        /// <summary>
        /// 获取产品（数据服务器或客户端）描述
        /// </summary>
        public string GetProductDescription()
        {
            return string.Concat("版本:[", version, "/",coreVersion, "], Unity:[",unityVersion, "/",unityVersionBest, "], 平台: [", platform, "]");
        }

        /// <summary>
        /// 友好字符串
        /// </summary>
        public override string ToFriendlyString()
        {
            // Gives the scene text, then ", ", then e.g. "版本:[v/c], Unity:[u/b], 平台: [p]".
            return base.ToFriendlyString() + ", " + GetProductDescription();
        }
    }

    /// <summary>
    /// 网络问答 (2015-11-28)
    /// 4
    /// 服务器数据
    /// </summary>
    [ImportAttribute]
    class SCDA_V4 : SCDA_V3
    {
    }
    #region 5

    /// <summary>
    /// 5
    /// 服务器数据（兼容和服务器信息）
    /// </summary>
    [ImportAttribute]
    class SCDQ_V5 : SCDQ_V4
    {
    }

    /// <summary>
    /// 5
    /// 服务器数据（包含用户授权信息）
    /// </summary>
    [ImportAttribute]
    class SCDA_V5 : SCDA_V4
    {
        /// <summary>
        /// 用户系统是否在线
        /// </summary>
        public bool userSystemOnLine;

        /// <summary>
        /// 到期时间
        /// </summary>
        public DateTime userExpirationTime;
    }
    #endregion

    /// <summary>
    /// 网络回答 (2015-07-26)
    /// 2 此为问答保存 安全客户端数据 附加信息
    /// </summary>
    [System.Serializable, NameAttribute("安全客户端数据(SCD)其他信息"),ImportAttribute]
    public class SCD_OtherInfo : AnyInfo<SCD_OtherInfo>, IMerge<SCD_OtherInfo>, IMerge
    {
        /// <summary>
        /// 水印
        /// </summary>
        [NameAttribute("水印"), ReadonlyAttribute]
        public bool hasWatermark = true;

        /// <summary>
        /// 禁用的组件
        /// </summary>
        public List<ComponentInfo> forbiddenComponents = new List<ComponentInfo>();

        /// <summary>
        /// 可用的组件
        /// </summary>
        public List<ComponentInfo> allowComponents = new List<ComponentInfo>();

        /// <summary>
        /// 默认处理组件使用权限：组件数据不在 <see cref="forbiddenComponents"/> 与 <see cref="allowComponents"/> 两种情况下的处理。
        /// 为 <see langword="true"/> 时， 效果为优先过滤禁用组件:在 <see cref="forbiddenComponents"/> 中为 <see langword="false"/> （禁止使用该组件), 否则为 <see langword="true"/> （可以使用该组件）。
        /// 当为 <see langword="false"/> 时： 效果为优先安全防护性处理允许组件:在 <see cref="allowComponents"/> 中为  <see langword="true"/> （可以使用该组件), 否则为  <see langword="false"/>（禁止使用该组件）。
        /// </summary>
        public bool defaultHandleComponentUse = false;

        /// <summary>
        /// 禁用默认处理组件使用权限
        /// </summary>
        [Json(exportIgnore =true)]
        public bool defaultHandleCompoentUse { set => defaultHandleComponentUse = value; }

        /// <summary>
        /// 验证运行时平台
        /// </summary>
        [NameAttribute("验证运行时平台"), ReadonlyAttribute]
        public EAuthenticationRuntimePlatform _authenticationRuntimePlatform = EAuthenticationRuntimePlatform.EditInEditer;

        /// <summary>
        /// 合并
        /// </summary>
        public void Merge(SCD_OtherInfo other)
        {
            // A null argument leaves every field unchanged.
            if (other == null)
            {
                return;
            }
            // Every field is overwritten with other's value, even a default one; nothing is
            // combined.
            this.hasWatermark = other.hasWatermark;

            // The lists are assigned by reference, so after merging both objects share the same
            // list instances and a later change through either shows in both.
            this.forbiddenComponents = other.forbiddenComponents;
            this.allowComponents = other.allowComponents;
            defaultHandleComponentUse = other.defaultHandleComponentUse;
            this._authenticationRuntimePlatform = other._authenticationRuntimePlatform;
        }
        /// <summary>
        /// 合并
        /// </summary>
        public void Merge(object other)
        {
            // The "as" cast turns an argument of any other type into null, so such a merge changes
            // nothing.
            Merge(other as SCD_OtherInfo);
        }

        /// <summary>
        /// Same access rule as SafetyCertificateData.CheckTypeAccess, applied to this object's
        /// lists and fallback flag.
        /// </summary>
        internal bool CheckTypeAccess(Type componentType) =>
            ComponentInfo.CheckTypeAccess(componentType, forbiddenComponents, allowComponents, defaultHandleComponentUse);
    }
    #endregion
}
