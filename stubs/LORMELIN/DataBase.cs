// 替代缺失的 LORMELIN.DataBase 与 LORMELIN.DataBase.UserSystem: 字段特性、基于 ADO.NET 的通用数据库读写(值一律以参数传入)、用户账户与用户服务。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using LORMELIN.Algorithms;
using LORMELIN.Extension.Base;

namespace LORMELIN.DataBase
{
    /// <summary>
    /// 数据库字段: 标注在公共字段或属性上, 按 index 顺序成为表的列
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class FieldAttribute : Attribute
    {
        /// <summary>
        /// 列的顺序
        /// </summary>
        public int index { get; set; }

        /// <summary>
        /// 列名(别名); 为空时使用成员名
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 存储类型; 为 string 时以成员值的 ToString() 存储, 读取时经成员类型的 IConvertFrom&lt;string, T&gt; 转换回来
        /// </summary>
        public Type type { get; set; }

        /// <summary>
        /// 列名规则: 为 Name 时用成员名, 否则有别名时用别名
        /// </summary>
        public EAliasRule rule { get; set; } = EAliasRule.NameOrAlias;

        /// <summary>
        /// 忽略: 不成为列
        /// </summary>
        public bool ignore { get; set; }

        /// <summary>
        /// 主键: 列值在表中唯一
        /// </summary>
        public bool key { get; set; }
    }

    /// <summary>
    /// 表的一列: 对应类型的一个字段或属性
    /// </summary>
    internal class FieldColumn
    {
        public MemberInfo member;
        public FieldAttribute attribute;
        public Type memberType;
        public int order;

        /// <summary>
        /// 建表与写入时的列名
        /// </summary>
        public string columnName => attribute.rule != EAliasRule.Name && !string.IsNullOrEmpty(attribute.name) ? attribute.name : member.Name;

        /// <summary>
        /// 以文本存储(成员本身不是文本)
        /// </summary>
        public bool storeAsText => attribute.type == typeof(string) && memberType != typeof(string);

        public bool canWrite => member is FieldInfo fi ? !fi.IsInitOnly : ((PropertyInfo)member).CanWrite;

        public object GetValue(object obj) => member is FieldInfo fi ? fi.GetValue(obj) : ((PropertyInfo)member).GetValue(obj);

        public void SetValue(object obj, object value)
        {
            if (member is FieldInfo fi) fi.SetValue(obj, value);
            else ((PropertyInfo)member).SetValue(obj, value);
        }

        /// <summary>
        /// 列的 SQLite 类型: 整数为 INTEGER, 其余(文本、时间、以文本存储的成员)为 TEXT
        /// </summary>
        public string sqlType => memberType == typeof(int) ? "INTEGER" : "TEXT";

        /// <summary>
        /// 成员值转为数据库值
        /// </summary>
        public object ToDbValue(object value) => storeAsText ? (value?.ToString() ?? (object)DBNull.Value) : BaseDB.ToDbValue(value);

        /// <summary>
        /// 数据库值转为成员值
        /// </summary>
        public object FromDbValue(object value)
        {
            var t = memberType;
            if (storeAsText)
            {
                var convertType = typeof(IConvertFrom<,>).MakeGenericType(typeof(string), t);
                return convertType.GetMethod(nameof(IConvertFrom<string, object>.ConvertFrom)).Invoke(Activator.CreateInstance(t), new object[] { value.ToString() });
            }
            if (t == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (t == typeof(DateTime)) return DateTime.ParseExact(value.ToString(), BaseDB.DateTimeFormat, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }

        static readonly ConcurrentDictionary<Type, List<FieldColumn>> columnsCache = new ConcurrentDictionary<Type, List<FieldColumn>>();

        /// <summary>
        /// 类型的全部列(按 index 顺序)
        /// </summary>
        public static List<FieldColumn> Get(Type type) => columnsCache.GetOrAdd(type, t =>
        {
            var order = 0;
            var list = new List<FieldColumn>();
            foreach (var member in t.GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                Type memberType;
                if (member is FieldInfo fi) memberType = fi.FieldType;
                else if (member is PropertyInfo pi && pi.CanRead && pi.GetIndexParameters().Length == 0) memberType = pi.PropertyType;
                else continue;
                var field = (FieldAttribute)Attribute.GetCustomAttribute(member, typeof(FieldAttribute), true);
                if (field == null || field.ignore) continue;
                list.Add(new FieldColumn { member = member, attribute = field, memberType = memberType, order = order++ });
            }
            return list.OrderBy(c => c.attribute.index).ThenBy(c => c.order).ToList();
        });

        /// <summary>
        /// 由成员名或列名找列
        /// </summary>
        public static FieldColumn Find(Type type, string name) => Get(type).FirstOrDefault(c => c.member.Name == name) ?? Get(type).FirstOrDefault(c => c.columnName == name);
    }

    /// <summary>
    /// 数据库基类: 以类型名为表名, 以 [Field] 成员为列, 值一律以参数传入
    /// </summary>
    public abstract class BaseDB
    {
        /// <summary>
        /// 时间的存储格式
        /// </summary>
        internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

        /// <summary>
        /// 数据库连接; 未连接时为 null
        /// </summary>
        protected abstract DbConnection connection { get; }

        /// <summary>
        /// 同一连接上的命令依次执行
        /// </summary>
        protected readonly object dbLocker = new object();

        /// <summary>
        /// 关闭数据库
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// 引用标识符(表名、列名)
        /// </summary>
        protected static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// 表名: 类型名
        /// </summary>
        protected static string TableName<T>() => Quote(typeof(T).Name);

        internal static object ToDbValue(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case DateTime dt: return dt.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                default: return value;
            }
        }

        static string ColumnName<T>(string field) => FieldColumn.Find(typeof(T), field)?.columnName ?? field;

        /// <summary>
        /// 某列等于某值的条件(参数 @p0); 值按该列的规则转为数据库值
        /// </summary>
        /// <param name="field">成员名或列名</param>
        static string WhereEquals<T>(string field, object value, out object dbValue)
        {
            var c = FieldColumn.Find(typeof(T), field);
            dbValue = c != null ? c.ToDbValue(value) : ToDbValue(value);
            return $" WHERE {Quote(c?.columnName ?? field)} = @p0";
        }

        DbCommand NewCommand(string sql, params object[] values)
        {
            var conn = connection;
            if (conn == null || conn.State != ConnectionState.Open) throw new InvalidOperationException("数据库未连接！");
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = values[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>
        /// 执行不返回记录的语句, 返回受影响的行数
        /// </summary>
        protected int Execute(string sql, params object[] values)
        {
            lock (dbLocker)
            {
                using (var cmd = NewCommand(sql, values)) return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 以类型的 [Field] 成员建表(已存在时不变)
        /// </summary>
        public void CreateTable<T>()
        {
            var columns = FieldColumn.Get(typeof(T));
            if (columns.Count == 0) throw new InvalidOperationException($"类型[{typeof(T).FullName}]没有数据库字段！");
            var defs = columns.Select(c => $"{Quote(c.columnName)} {c.sqlType}{(c.attribute.key ? " PRIMARY KEY NOT NULL" : "")}");
            Execute($"CREATE TABLE IF NOT EXISTS {TableName<T>()} ({string.Join(", ", defs)})");
        }

        /// <summary>
        /// 求某列之和
        /// </summary>
        /// <param name="field">成员名或列名</param>
        /// <param name="where">条件语句, 为空时求全部记录之和</param>
        /// <returns></returns>
        public int SelectSumWithLimit<T>(string field, string where)
        {
            var sql = $"SELECT SUM({Quote(ColumnName<T>(field))}) FROM {TableName<T>()}";
            if (!string.IsNullOrEmpty(where)) sql += " WHERE " + where;
            lock (dbLocker)
            {
                using (var cmd = NewCommand(sql))
                {
                    var v = cmd.ExecuteScalar();
                    return v == null || v is DBNull ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
                }
            }
        }

        List<T> Select<T>(string sql, params object[] values) where T : new()
        {
            var columns = FieldColumn.Get(typeof(T));
            var list = new List<T>();
            lock (dbLocker)
            {
                using (var cmd = NewCommand(sql, values))
                using (var reader = cmd.ExecuteReader())
                {
                    var ordinals = new Dictionary<string, int>();
                    for (int i = 0; i < reader.FieldCount; i++) ordinals[reader.GetName(i)] = i;
                    while (reader.Read())
                    {
                        var item = new T();
                        foreach (var c in columns)
                        {
                            if (!c.canWrite || !ordinals.TryGetValue(c.columnName, out var ordinal)) continue;
                            var v = reader.GetValue(ordinal);
                            if (!(v is DBNull)) c.SetValue(item, c.FromDbValue(v));
                        }
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 读取表中全部记录
        /// </summary>
        public List<T> SelectAll<T>() where T : new() => Select<T>($"SELECT * FROM {TableName<T>()}");

        /// <summary>
        /// 读取某列等于某值的第一条记录; 没有时为 null
        /// </summary>
        /// <param name="field">成员名或列名</param>
        /// <param name="value">值</param>
        public T SelectFirst<T>(string field, object value) where T : class, new()
        {
            var where = WhereEquals<T>(field, value, out var dbValue);
            return Select<T>($"SELECT * FROM {TableName<T>()}{where} LIMIT 1", dbValue).FirstOrDefault();
        }

        /// <summary>
        /// 执行写入语句: 有记录受影响时为 true; 数据库出错时记录错误并为 false
        /// </summary>
        /// <param name="action">操作名称(插入、更新、删除)</param>
        bool Write<T>(string action, string sql, params object[] values)
        {
            try
            {
                return Execute(sql, values) > 0;
            }
            catch (DbException ex)
            {
                Log.ErrorFormat("{0}数据[{1}]失败: {2}", action, typeof(T).Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 插入一条记录; 主键重复等失败时为 false
        /// </summary>
        public bool Insert<T>(T item)
        {
            var columns = FieldColumn.Get(typeof(T));
            var names = string.Join(", ", columns.Select(c => Quote(c.columnName)));
            var ps = string.Join(", ", columns.Select((c, i) => "@p" + i));
            return Write<T>("插入", $"INSERT INTO {TableName<T>()} ({names}) VALUES ({ps})", columns.Select(c => c.ToDbValue(c.GetValue(item))).ToArray());
        }

        /// <summary>
        /// 以键列找到记录并更新其余各列; 没有该记录时为 false
        /// </summary>
        /// <param name="item">记录</param>
        /// <param name="keyField">键的成员名或列名</param>
        public bool Update<T>(T item, string keyField)
        {
            var key = FieldColumn.Find(typeof(T), keyField) ?? throw new ArgumentException($"类型[{typeof(T).Name}]没有字段: {keyField}", nameof(keyField));
            var columns = FieldColumn.Get(typeof(T)).Where(c => c != key).ToList();
            var sets = string.Join(", ", columns.Select((c, i) => $"{Quote(c.columnName)} = @p{i}"));
            var values = columns.Select(c => c.ToDbValue(c.GetValue(item))).Concat(new[] { key.ToDbValue(key.GetValue(item)) }).ToArray();
            return Write<T>("更新", $"UPDATE {TableName<T>()} SET {sets} WHERE {Quote(key.columnName)} = @p{columns.Count}", values);
        }

        /// <summary>
        /// 删除键列等于某值的记录; 没有该记录时为 false
        /// </summary>
        /// <param name="keyField">键的成员名或列名</param>
        /// <param name="value">值</param>
        public bool Delete<T>(string keyField, object value)
        {
            var where = WhereEquals<T>(keyField, value, out var dbValue);
            return Write<T>("删除", $"DELETE FROM {TableName<T>()}{where}", dbValue);
        }
    }
}

namespace LORMELIN.DataBase.UserSystem
{
    /// <summary>
    /// 用户账户: 以用户名为键
    /// </summary>
    public class User
    {
        /// <summary>
        /// 用户名
        /// </summary>
        [Field(index = -4, key = true)]
        [Category("信息")]
        [DisplayName("用户名")]
        [Description("账号的用户名，唯一；")]
        public string name { get; set; } = "";

        /// <summary>
        /// 密码
        /// </summary>
        [Field(index = -3)]
        [Category("信息")]
        [DisplayName("密码")]
        [Description("账号的密码；")]
        public string password { get; set; } = "";

        /// <summary>
        /// 过期时间
        /// </summary>
        [Field(index = -2)]
        [Category("信息")]
        [DisplayName("过期时间")]
        [Description("超过本时间后，账号认证失败；")]
        public DateTime expirationTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 状态: 1 为启用, 其他为禁用
        /// </summary>
        [Field(index = -1)]
        [Category("信息")]
        [DisplayName("状态")]
        [Description("1 为启用，其他值为禁用；")]
        public int status { get; set; } = 1;

        /// <summary>
        /// 其他信息字符串表现
        /// </summary>
        [Browsable(false)]
        public virtual string otherinfoString => "";

        /// <summary>
        /// 友好字符串
        /// </summary>
        /// <returns></returns>
        public string ToFriendlyString() => $"{name},过期时间: {expirationTime.ToDefaultFormat()},{(status == 1 ? "启用" : "禁用")}";
    }

    /// <summary>
    /// 用户服务: 用户账户保存在数据库中
    /// </summary>
    public abstract class UserServer<TServer, TUser> : InstanceClass<TServer>
        where TServer : UserServer<TServer, TUser>, new()
        where TUser : User, new()
    {
        /// <summary>
        /// 数据库
        /// </summary>
        public abstract BaseDB db { get; protected set; }

        /// <summary>
        /// 启动
        /// </summary>
        /// <returns></returns>
        public abstract bool Startup();

        /// <summary>
        /// 停止: 关闭数据库
        /// </summary>
        public virtual void Stop() => db?.Close();

        /// <summary>
        /// 由用户名从数据库读取用户; 没有时为 null
        /// </summary>
        /// <param name="name">用户名</param>
        /// <returns></returns>
        public TUser GetUser(string name) => db.SelectFirst<TUser>(nameof(User.name), name);
    }
}
