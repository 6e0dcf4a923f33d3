// 替代缺失的 LORMELIN.Extension.Base、LORMELIN.Caches 与 LORMELIN.Collections: 源码调用的扩展方法、名称缓存与集合。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LORMELIN.Attributes;
using LORMELIN.LitJson;

namespace LORMELIN.Extension.Base
{
    public static class BaseExtension
    {
        /// <summary>
        /// 默认时间格式
        /// </summary>
        public static string ToDefaultFormat(this DateTime dateTime) => dateTime.ToString("yyyy-MM-dd HH:mm:ss");

        public static string ToJson(this object obj, EToJsonSetting setting = EToJsonSetting.ExportField) => JsonMapper.ToJson(obj, setting);
    }
}

namespace LORMELIN.Caches
{
    /// <summary>
    /// 类型名称缓存: NameAttribute 的名称, 无特性时为类型名
    /// </summary>
    public static class NameCache
    {
        static readonly ConcurrentDictionary<Type, string> names = new ConcurrentDictionary<Type, string>();

        public static string Get(Type type) => names.GetOrAdd(type, t => t.GetCustomAttribute<NameAttribute>(true)?.value ?? t.Name);
    }
}

namespace LORMELIN.Collections
{
    public static class CollectionExtension
    {
        /// <summary>
        /// 第一个满足条件的项; 没有时新建一项并交给 onNew
        /// </summary>
        public static T FirstOrNew<T>(this IEnumerable<T> source, Func<T, bool> predicate, Action<T> onNew) where T : new()
        {
            foreach (var item in source)
            {
                if (predicate(item)) return item;
            }
            var newItem = new T();
            onNew?.Invoke(newItem);
            return newItem;
        }
    }

    /// <summary>
    /// 线程安全的字典
    /// </summary>
    public class DictionaryS<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (dictionary) return dictionary.TryGetValue(key, out value);
        }

        /// <summary>
        /// 添加; 已有该键时替换
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            lock (dictionary) dictionary[key] = value;
        }

        public void Clear()
        {
            lock (dictionary) dictionary.Clear();
        }
    }
}
