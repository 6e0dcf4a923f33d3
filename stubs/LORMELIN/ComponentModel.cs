// 替代缺失的 LORMELIN.ComponentModel: 组件信息与访问规则、枚举名称转换器、列头特性、任意信息基类。
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using LORMELIN.Attributes;
using LORMELIN.Languages;
using LORMELIN.LitJson;

namespace LORMELIN.ComponentModel
{
    /// <summary>
    /// 组件信息
    /// </summary>
    public class ComponentInfo
    {
        public string componentguid { get; set; } = "";
        /// <summary>类型全名</summary>
        public string fullname { get; set; } = "";
        public string name { get; set; } = "";

        static bool Contains(List<ComponentInfo> list, Type type) => list != null && list.Any(c => c != null && c.fullname == type.FullName);

        /// <summary>
        /// 类型是否可用: 在禁用列表中为否, 在可用列表中为是, 都不在时由默认规则决定
        /// </summary>
        public static bool CheckTypeAccess(Type componentType, List<ComponentInfo> forbiddenComponents, List<ComponentInfo> allowComponents, bool defaultHandleComponentUse)
        {
            if (componentType == null) return false;
            if (Contains(forbiddenComponents, componentType)) return false;
            if (Contains(allowComponents, componentType)) return true;
            return defaultHandleComponentUse;
        }
    }

    /// <summary>
    /// 以 NameAttribute 名称显示与输入枚举值
    /// </summary>
    public class EnumStringConverter : EnumConverter
    {
        public EnumStringConverter(Type type) : base(type) { }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is Enum e) return LanguageAttribute.ValueNameWithSpace<NameAttribute>(EnumType, e.ToString());
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                foreach (var v in Enum.GetValues(EnumType))
                {
                    if (LanguageAttribute.ValueNameWithSpace<NameAttribute>(EnumType, v.ToString()) == text) return v;
                }
            }
            return base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>
    /// 列表列头: ignore 时该成员不作为列显示
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ColumnHeaderAttribute : Attribute
    {
        public bool ignore { get; set; }
    }

    /// <summary>
    /// 任意信息: 字符串表现为其 JSON
    /// </summary>
    public class AnyInfo<T> where T : AnyInfo<T>
    {
        public override string ToString() => JsonMapper.ToJson(this);
    }
}
