// SCAFFOLD (to be replaced): LORMELIN.DataBase, DataBase.UserSystem, Microsoft.DataBase.SQLite signatures only.
using System;
using LORMELIN.Algorithms;
using LORMELIN.Interfaces;

namespace LORMELIN.DataBase
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class FieldAttribute : Attribute
    {
        public int index { get; set; }
        public string name { get; set; }
        public Type type { get; set; }
        public EAliasRule rule { get; set; }
        public bool ignore { get; set; }
    }

    public abstract class BaseDB
    {
        public int SelectSumWithLimit<T>(string field, string where) => throw new NotImplementedException();
    }
}

namespace LORMELIN.DataBase.UserSystem
{
    public class User : IToFriendlyString
    {
        public string name { get; set; } = "";
        public string password { get; set; } = "";
        public DateTime expirationTime { get; set; } = DateTime.Now;
        public int status { get; set; } = 1;
        public virtual string otherinfoString => "";
        public string ToFriendlyString() => throw new NotImplementedException();
    }

    public abstract class UserServer<TServer, TUser> : InstanceClass<TServer>, IRun, IStartup, IStop
        where TServer : UserServer<TServer, TUser>, new()
        where TUser : User, new()
    {
        public abstract BaseDB db { get; protected set; }
        public virtual bool Startup() => throw new NotImplementedException();
        public virtual void Stop() => throw new NotImplementedException();
        public bool IsRunning() => throw new NotImplementedException();
        public TUser GetUser(string name) => throw new NotImplementedException();
        // planned API (users branch): BaseDB.SelectAll<T>(), SelectFirst<T>(field, value), Insert<T>(item), Update<T>(item, keyField), Delete<T>(keyField, value)
    }
}

namespace LORMELIN.Microsoft.DataBase.SQLite
{
    public class Sqlite : LORMELIN.DataBase.BaseDB
    {
        public string name => throw new NotImplementedException();
        public bool Connect(string path, Action onCreate) => throw new NotImplementedException();
        public void CreateTable<T>() => throw new NotImplementedException();
        public void Close() { }
    }
}
