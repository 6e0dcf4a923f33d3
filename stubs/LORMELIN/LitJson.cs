// 替代缺失的 LORMELIN.LitJson: 特性由本文件的 Newtonsoft.Json 契约解析器实现。
// Json(false) 既不写也不读; exportName 为 JSON 名称; exportIgnore 只读不写; exportString 以字符串读写时间;
// (alias, EAliasRule) 不改变读写(源码中唯一的别名就是成员名本身)。字段与属性一视同仁。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LORMELIN.Algorithms;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LORMELIN.LitJson
{
    /// <summary>
    /// 成员的 JSON 规则
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class JsonAttribute : Attribute
    {
        /// <summary>是否导出与导入</summary>
        public bool export { get; } = true;
        /// <summary>导出名称</summary>
        public string exportName { get; set; }
        /// <summary>以字符串导出时间</summary>
        public bool exportString { get; set; }
        /// <summary>不导出, 只导入</summary>
        public bool exportIgnore { get; set; }

        public JsonAttribute() { }

        public JsonAttribute(bool export) { this.export = export; }

        /// <summary>别名: 源码中的别名即成员名, 读写不变</summary>
        public JsonAttribute(string alias, EAliasRule rule) { }
    }

    /// <summary>
    /// 类型可从 JSON 导入
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class ImportAttribute : Attribute
    {
        public bool import { get; } = true;

        public ImportAttribute() { }

        public ImportAttribute(bool import) { this.import = import; }
    }

    /// <summary>
    /// 转 JSON 设置
    /// </summary>
    [Flags]
    public enum EToJsonSetting
    {
        None = 0,
        /// <summary>导出公共字段</summary>
        ExportField = 1,
        /// <summary>导出内部(internal)字段</summary>
        InternField = 2,
        /// <summary>缩进</summary>
        Indented = 4,
    }

    /// <summary>
    /// JSON 读写
    /// </summary>
    public static class JsonMapper
    {
        static readonly Dictionary<EToJsonSetting, JsonSerializerSettings> settingsCache = new Dictionary<EToJsonSetting, JsonSerializerSettings>();

        static JsonSerializerSettings GetSettings(EToJsonSetting setting)
        {
            setting &= ~EToJsonSetting.Indented;
            lock (settingsCache)
            {
                if (!settingsCache.TryGetValue(setting, out var s))
                {
                    settingsCache[setting] = s = new JsonSerializerSettings
                    {
                        ContractResolver = new LitJsonContractResolver(setting),
                        ObjectCreationHandling = ObjectCreationHandling.Replace,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore,
                    };
                }
                return s;
            }
        }

        public static string ToJson(object obj, EToJsonSetting setting = EToJsonSetting.ExportField)
        {
            var formatting = setting.HasFlag(EToJsonSetting.Indented) ? Formatting.Indented : Formatting.None;
            return JsonConvert.SerializeObject(obj, formatting, GetSettings(setting));
        }

        public static object ToObject(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type, GetSettings(EToJsonSetting.ExportField | EToJsonSetting.InternField));
        }

        public static T ToObject<T>(string json) => (T)ToObject(json, typeof(T));

        class LitJsonContractResolver : DefaultContractResolver
        {
            readonly EToJsonSetting setting;

            public LitJsonContractResolver(EToJsonSetting setting) { this.setting = setting; }

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (var p in objectType.GetProperties(flags))
                {
                    if (p.GetIndexParameters().Length > 0) continue;
                    var getter = p.GetGetMethod(true);
                    var setter = p.GetSetMethod(true);
                    if ((getter?.IsPublic ?? false) || (setter?.IsPublic ?? false)) members.Add(p);
                }
                foreach (var f in objectType.GetFields(flags))
                {
                    if (f.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
                    if (f.IsPublic ? setting.HasFlag(EToJsonSetting.ExportField) : (f.IsAssembly && setting.HasFlag(EToJsonSetting.InternField))) members.Add(f);
                }
                return members.Where(m => m.GetCustomAttribute<JsonAttribute>(true)?.export ?? true).ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                if (member is PropertyInfo pi)
                {
                    p.Readable = pi.GetGetMethod(true) != null;
                    p.Writable = pi.GetSetMethod(true) != null;
                }
                else if (member is FieldInfo fi)
                {
                    p.Readable = true;
                    p.Writable = !fi.IsInitOnly;
                }
                var attr = member.GetCustomAttribute<JsonAttribute>(true);
                if (attr != null)
                {
                    if (!string.IsNullOrEmpty(attr.exportName)) p.PropertyName = attr.exportName;
                    if (attr.exportIgnore) p.ShouldSerialize = _ => false;
                    if (attr.exportString) p.Converter = new StringValueConverter();
                }
                return p;
            }
        }

        /// <summary>
        /// 以字符串读写时间
        /// </summary>
        class StringValueConverter : JsonConverter
        {
            const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

            public override bool CanConvert(Type objectType) => objectType == typeof(DateTime);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return existingValue;
                if (reader.Value is DateTime d) return d;
                return DateTime.ParseExact((string)reader.Value, DateTimeFormat, CultureInfo.InvariantCulture);
            }
        }
    }
}
