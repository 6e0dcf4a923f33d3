using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LORMELIN.Attributes;
using LORMELIN.Interfaces;
using LORMELIN.Helper;
using LORMELIN.LitJson;
using LORMELIN.Languages;
using LORMELIN.ComponentModel;
using LORMELIN.Cipher;

namespace LORMELIN.PluginCommonUtils.Safety
{
    /// <summary>
    /// 组件版本号
    /// </summary>
    [ImportAttribute]
    public class ComponentVersion
    {
        /// <summary>
        /// 版本名称
        /// </summary>
        public string versionName { get; set; } = "";

        /// <summary>
        /// 组件名称
        /// </summary>
        public List<string> componentNames { get; set; } = new List<string>();
    }

    /// <summary>
    /// 用户安全证书数据
    /// </summary>
    [Import]
    class SafetyCertificateData : JsonCiphertext<SafetyCertificateData>, IToFriendlyString
    {
        /// <summary>
        /// 作者
        /// </summary>
        public int author = 0;

        /// <summary>
        /// 版本
        /// </summary>
        public int version = 0;

        /// <summary>
        /// 用户
        /// </summary>
        public string user = "";

        /// <summary>
        /// 不信任码
        /// </summary>
        public string guid = "";

        /// <summary>
        /// 运行时平台
        /// </summary>
        [NameAttribute("运行时平台")]
        public enum ERuntimePlatform
        {
            /// <summary>
            /// Each single platform is one bit and the groups are ORs of them: Editor = 1|4 = 5,
            /// Player = 2|8|16 = 26, All = 31. None (0) has no platform bit.
            /// </summary>
            [NameAttribute("无")]
            None=0,
            /// <summary>
            /// Windows编辑器
            /// </summary>
			[NameAttribute("Windows编辑器")]
            WindowsEditor = 1,
            /// <summary>
            /// Windows播放器
            /// </summary>
			[NameAttribute("Windows播放器")]
            WindowsPlayer = 1 << 1,
            /// <summary>
            /// OSX编辑器
            /// </summary>
			[NameAttribute("OSX编辑器")]
            OSXEditor = 1 << 2,
            /// <summary>
            /// OSX播放器
            /// </summary>
			[NameAttribute("OSX播放器")]
            OSXPlayer = 1 << 3,
            /// <summary>
            /// 其他播放器
            /// </summary>
			[NameAttribute("其他播放器")]
            OtherPlayer = 1 << 4,
            /// <summary>
            /// 编辑器中运行
            /// </summary>
			[NameAttribute("编辑器")]
            Editor = WindowsEditor | OSXEditor,
            /// <summary>
            /// 播放器中运行
            /// </summary>
			[NameAttribute("播放器")]
            Player = WindowsPlayer | OSXPlayer | OtherPlayer,
            /// <summary>
            /// 平台环境无限制
            /// </summary>
			[NameAttribute("全能")]
            All = Editor | Player
        }

        /// <summary>
        /// 本地或网络
        /// </summary>
        [NameAttribute("本地或网络")]
        public enum EXLocalOrNet
        {
            /// <summary>
            /// None takes the implicit first value 0, so Local is 1 and Net is 2.
            /// </summary>
            [NameAttribute("无")]
            None,
            /// <summary>
            /// 本机模式，用户可以访问本机SafetyServer接口
            /// </summary>
			[NameAttribute("本地")]
            Local,
            /// <summary>
            /// 服务器模式，用户可以访问网络SafetyServer接口
            /// </summary>
			[NameAttribute("网络")]
            Net
        }

        /// <summary>
        /// 运行时平台
        /// </summary>
        public ERuntimePlatform runtimePlatform = ERuntimePlatform.Editor;

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime startTime = DateTime.Now;

        /// <summary>
        /// 到期时间
        /// </summary>
        public DateTime expirationTime = DateTime.Now + TimeSpan.FromDays(365);

        /// <summary>
        /// 本地或网络
        /// </summary>
        public EXLocalOrNet localOrNet = EXLocalOrNet.Local;

        /// <summary>
        /// 如果是网络的话，那么可以同时多少台电脑使用（包含本机）
        /// </summary>
        public int pcCountWhenNet = 1;

        /// <summary>
        /// 授权禁止使用的组件
        /// </summary>
        public List<ComponentInfo> forbiddenComponents = new List<ComponentInfo>();

        /// <summary>
        /// 授权可用的组件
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
        /// 其他信息
        /// </summary>
        public string otherInfo = "";

        /// <summary>
        /// The enum has no Flags attribute, so ToString of an undeclared combination gives the
        /// number, e.g. WindowsEditor|WindowsPlayer gives "3". The name lookup then receives that
        /// number instead of a member name.
        /// </summary>
        static string EnumToString(Enum e)
        {
            return LanguageAttribute.ValueNameWithSpace<NameAttribute>(e.GetType(),e.ToString());
        }

        /// <summary>
        /// 友好字符串
        /// </summary>
        public string ToFriendlyString()
        {
            // Order is platform, local/net, client count and expiration, then the optional parts.
            // pcCountWhenNet is printed as stored, even in Local mode. The "/" in the date format
            // is replaced by the current culture's date separator.
            StringBuilder sb = new StringBuilder();
            sb.Append("XDreamer加密狗: ");
            sb.Append(EnumToString(runtimePlatform));
            sb.AppendFormat(",{0}", EnumToString(localOrNet));
            sb.AppendFormat(",{0}", pcCountWhenNet.ToString());
            sb.AppendFormat(",{0}", expirationTime.ToString("yyyy/MM/dd"));
            if(defaultHandleComponentUse)
            {
                sb.Append(",允许扩展");
            }
            // The component section is left out when the list is null or empty. Each name is
            // followed by a comma, including the last.
            if (allowComponents != null && allowComponents.Count>0)
            {
                sb.Append(",可用组件:[");
                foreach (ComponentInfo componentInfo in allowComponents)
                {
                    sb.AppendFormat("{0},", componentInfo.name);
                }
                sb.Append("]");
            }
            return sb.ToString();
        }

        /// <summary>
        /// 字符串描述
        /// </summary>
        public override string ToString()
        {
            // Returns the full JSON, not the display text; use ToFriendlyString for display.
            return this.ToJson();
        }

        /// <summary>
        /// Applies the forbidden/allowed lists with defaultHandleComponentUse as the fallback, as
        /// described on that field.
        /// </summary>
        internal bool CheckTypeAccess(Type componentType) =>
            ComponentInfo.CheckTypeAccess(componentType, forbiddenComponents, allowComponents, defaultHandleComponentUse);

        /// <summary>
        /// 获取合法的客户端数量
        /// </summary>
        public int ValidClientCount()
        {
            // Local always counts as one client, whatever pcCountWhenNet holds. Net with
            // pcCountWhenNet 5 gives 5, and None also falls through to pcCountWhenNet.
            return localOrNet == EXLocalOrNet.Local ? 1 : pcCountWhenNet;
        }
    }
}
