// 替代缺失的 LORMELIN.Attributes 与 LORMELIN.Languages: 名称与提示特性, 枚举值的显示名称。
using System;
using System.Linq;
using System.Reflection;
using LORMELIN.Languages;

namespace LORMELIN.Languages
{
    /// <summary>
    /// 多语言文本特性: 第一项为中文
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public abstract class LanguageAttribute : Attribute
    {
        public string[] texts { get; }

        protected LanguageAttribute(params string[] texts)
        {
            this.texts = texts ?? new string[0];
        }

        /// <summary>
        /// 文本
        /// </summary>
        public string value => texts.Length > 0 ? texts[0] : "";

        /// <summary>
        /// 枚举值(组合值以逗号分隔)的显示名称, 多个名称以空格连接; 无特性时用值名
        /// </summary>
        public static string ValueNameWithSpace<T>(Type enumType, string valueName) where T : LanguageAttribute
        {
            return string.Join(" ", valueName.Split(',').Select(v =>
            {
                var name = v.Trim();
                var attr = enumType.GetField(name)?.GetCustomAttribute<T>();
                return attr == null ? name : attr.value;
            }));
        }
    }
}

namespace LORMELIN.Attributes
{
    /// <summary>
    /// 名称
    /// </summary>
    public class NameAttribute : LanguageAttribute
    {
        public NameAttribute(params string[] names) : base(names) { }
    }

    /// <summary>
    /// 提示
    /// </summary>
    public class TipAttribute : LanguageAttribute
    {
        public TipAttribute(params string[] tips) : base(tips) { }
    }

    /// <summary>
    /// 只读
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ReadonlyAttribute : Attribute
    {
    }
}
