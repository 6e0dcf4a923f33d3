// 替代缺失的 LORMELIN.Microsoft.AppHelper: 程序单实例。Mono 下命名 Mutex 不在进程之间共享,
// 所以用临时文件夹中一个文件的独占锁(FileStream.Lock, 进程之间有效), 在本进程的生命期内一直持有。
using System;
using System.IO;
using System.Reflection;

namespace LORMELIN.Microsoft
{
    public static class AppHelper
    {
        /// <summary>
        /// 持有锁的文件流(进程结束时由系统释放)
        /// </summary>
        static FileStream lockStream;

        static readonly object locker = new object();

        /// <summary>
        /// 当前程序是否为第一个实例: 是则持有实例锁并返回 true; 已有同名程序在运行时返回 false
        /// </summary>
        public static bool InstanceCurrentApp()
        {
            lock (locker)
            {
                if (lockStream != null) return true;

                var name = Assembly.GetEntryAssembly()?.GetName().Name ?? AppDomain.CurrentDomain.FriendlyName;
                var path = Path.Combine(Path.GetTempPath(), "LORMELIN." + name + ".instance.lock");
                FileStream stream = null;
                try
                {
                    stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    stream.Lock(0, 1);
                    lockStream = stream;
                    return true;
                }
                catch (IOException ex)
                {
                    Log.WarningFormat("程序[{0}]已在运行之中: {1}", name, ex.Message);
                    stream?.Dispose();
                    return false;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.ErrorFormat("无法创建程序[{0}]的实例锁文件[{1}]: {2}", name, path, ex.Message);
                    stream?.Dispose();
                    return false;
                }
            }
        }
    }
}
