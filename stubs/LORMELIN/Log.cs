// 替代缺失的 LORMELIN.Log: 日志写到控制台, 并通知监听者(主窗口显示日志)。
using System;
using LORMELIN.Extension.Base;

namespace LORMELIN
{
    /// <summary>
    /// 日志类型
    /// </summary>
    public enum ELogType
    {
        Debug,
        Info,
        Warning,
        Error,
        Exception,
    }

    /// <summary>
    /// 日志
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// 每输出一条日志时调用: 类型与文本
        /// </summary>
        public static event Action<ELogType, string> onLog;

        /// <summary>
        /// 输出一条日志
        /// </summary>
        public static void Write(ELogType logType, string text)
        {
            var line = string.Format("[{0}][{1}] {2}", DateTime.Now.ToDefaultFormat(), logType, text);
            Console.WriteLine(line);
            onLog?.Invoke(logType, line);
        }

        public static void Debug(string text) => Write(ELogType.Debug, text);
        public static void Info(string text) => Write(ELogType.Info, text);
        public static void Warning(string text) => Write(ELogType.Warning, text);
        public static void Error(string text) => Write(ELogType.Error, text);
        public static void Exception(string text) => Write(ELogType.Exception, text);

        public static void DebugFormat(string format, params object[] args) => Debug(string.Format(format, args));
        public static void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public static void WarningFormat(string format, params object[] args) => Warning(string.Format(format, args));
        public static void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));
        public static void ExceptionFormat(string format, params object[] args) => Exception(string.Format(format, args));
    }
}
