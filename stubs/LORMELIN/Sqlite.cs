// 替代缺失的 LORMELIN.Microsoft.DataBase.SQLite: SQLite 数据库文件, 由 Mono.Data.Sqlite 完成实际读写。
using System;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace LORMELIN.Microsoft.DataBase.SQLite
{
    /// <summary>
    /// SQLite 数据库
    /// </summary>
    public class Sqlite : LORMELIN.DataBase.BaseDB
    {
        SqliteConnection sqliteConnection;

        /// <summary>
        /// 数据库连接
        /// </summary>
        protected override DbConnection connection => sqliteConnection;

        /// <summary>
        /// 数据库文件路径
        /// </summary>
        public string path { get; private set; } = "";

        /// <summary>
        /// 数据库文件名
        /// </summary>
        public string name => Path.GetFileName(path);

        /// <summary>
        /// 打开数据库文件, 不存在时新建; 仅新建时调用 onCreate (如建表)
        /// </summary>
        /// <param name="path">数据库文件路径</param>
        /// <param name="onCreate">新建数据库时的初始化</param>
        /// <returns>是否打开成功</returns>
        public bool Connect(string path, Action onCreate)
        {
            Close();
            var fullPath = Path.GetFullPath(path);
            var isNew = !File.Exists(fullPath);
            var folder = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            var builder = new SqliteConnectionStringBuilder { DataSource = fullPath, Version = 3 };
            var conn = new SqliteConnection(builder.ConnectionString);
            try
            {
                conn.Open();
            }
            catch
            {
                conn.Dispose();
                throw;
            }
            lock (dbLocker)
            {
                sqliteConnection = conn;
                this.path = fullPath;
            }
            if (isNew)
            {
                try
                {
                    onCreate?.Invoke();
                }
                catch
                {
                    // 初始化失败的新库不保留, 下次连接时重新初始化
                    Close();
                    File.Delete(fullPath);
                    throw;
                }
            }
            return true;
        }

        /// <summary>
        /// 关闭数据库; 未连接时无操作
        /// </summary>
        public override void Close()
        {
            lock (dbLocker)
            {
                if (sqliteConnection == null) return;
                sqliteConnection.Close();
                sqliteConnection.Dispose();
                sqliteConnection = null;
            }
        }
    }
}
