// 替代缺失的 LORMELIN.Net: 问答数据包基类、客户端信息基类与服务管理器基类(单例, 按问题类型分派处理)。
// TCP 服务与数据包的线上格式见 NetTcp.cs。
using System;
using System.ComponentModel;
using System.Collections.Generic;
using LORMELIN.Algorithms;
using LORMELIN.LitJson;
using LORMELIN.Net.Tcp;

namespace LORMELIN.Net
{
    /// <summary>
    /// 网络问题数据包: 服务端按其类型全名解析并交给对应的处理
    /// </summary>
    public class QuestionNetPackage { }

    /// <summary>
    /// 网络回答数据包
    /// </summary>
    public class AnswerNetPackage { }

    /// <summary>
    /// 客户端信息: 一次连接的地址与收发统计
    /// </summary>
    /// <typeparam name="T">连接类型</typeparam>
    public class ClientInfo<T> where T : XTcpClient
    {
        /// <summary>连接</summary>
        [Json(false)]
        public T client;

        /// <summary>真实连接</summary>
        [Json(false)]
        public T realClient => client;

        /// <summary>IP地址</summary>
        [Json(exportName = "IP"), DisplayName("IP")]
        public string ip { get; set; } = "";

        /// <summary>端口</summary>
        [Json(exportName = "端口"), DisplayName("端口")]
        public int port { get; set; }

        /// <summary>最后一次通讯时间</summary>
        [Json(exportName = "最后通讯时间"), DisplayName("最后通讯时间")]
        public DateTime lastTime { get; set; } = DateTime.Now;

        /// <summary>接收字节数(合并时累加)</summary>
        [Json(exportName = "接收字节数"), DisplayName("接收字节数")]
        public long receiveBytes { get; set; }

        /// <summary>接收数据包数量(合并时累加)</summary>
        [Json(exportName = "接收包数"), DisplayName("接收包数")]
        public long receivePackageCount { get; set; }

        /// <summary>发送字节数(合并时累加)</summary>
        [Json(exportName = "发送字节数"), DisplayName("发送字节数")]
        public long sendBytes { get; set; }

        /// <summary>发送数据包数量(合并时累加)</summary>
        [Json(exportName = "发送包数"), DisplayName("发送包数")]
        public long sendPackageCount { get; set; }

        long lastReadBytes, lastWriteBytes, lastWritePackageCount;

        /// <summary>
        /// 收到一个数据包后更新接收信息: 加上连接自上次更新以来读到的字节数
        /// </summary>
        /// <param name="readBytes">连接至今读到的字节数</param>
        public void UpdateReceiveInfo(long readBytes)
        {
            receiveBytes += readBytes - lastReadBytes;
            lastReadBytes = readBytes;
            ++receivePackageCount;
            lastTime = DateTime.Now;
        }

        /// <summary>
        /// 更新发送信息: 加上连接自上次更新以来写出的字节数与数据包数
        /// </summary>
        /// <param name="writeBytes">连接至今写出的字节数</param>
        public void UpdateSendInfo(long writeBytes)
        {
            sendBytes += writeBytes - lastWriteBytes;
            lastWriteBytes = writeBytes;
            if (client != null)
            {
                var count = client.writePackageCount;
                sendPackageCount += count - lastWritePackageCount;
                lastWritePackageCount = count;
            }
        }
    }

    /// <summary>
    /// 问题处理表: 每个问题类型(精确类型)一个处理
    /// </summary>
    public class NetHandles<TManager, TClientInfo>
    {
        readonly Dictionary<Type, Func<QuestionNetPackage, TManager, TClientInfo, AnswerNetPackage>> handles = new Dictionary<Type, Func<QuestionNetPackage, TManager, TClientInfo, AnswerNetPackage>>();

        /// <summary>
        /// 调用问题自身类型的处理
        /// </summary>
        /// <returns>回答; 无处理时为null</returns>
        public AnswerNetPackage Call(QuestionNetPackage q, TManager manager, TClientInfo client)
        {
            if (q == null) return null;
            Func<QuestionNetPackage, TManager, TClientInfo, AnswerNetPackage> handle;
            lock (handles)
            {
                handles.TryGetValue(q.GetType(), out handle);
            }
            if (handle == null)
            {
                Log.WarningFormat("未注册的问题类型: {0}", q.GetType().FullName);
                return null;
            }
            return handle(q, manager, client);
        }

        /// <summary>
        /// 注册问题处理; 同一类型再次注册时替换原处理
        /// </summary>
        public void Register<Q>(Func<Q, TManager, TClientInfo, AnswerNetPackage> handler) where Q : QuestionNetPackage
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (handles)
            {
                handles[typeof(Q)] = (q, manager, client) => handler((Q)q, manager, client);
            }
        }
    }

    /// <summary>
    /// 服务管理器基类
    /// </summary>
    public abstract class BaseServerManager<TManager, TServer, TClientInfo> : InstanceClass<TManager>
        where TManager : BaseServerManager<TManager, TServer, TClientInfo>, new()
        where TServer : class
    {
        TServer _server;
        readonly object serverLocker = new object();

        /// <summary>服务: 首次使用时由 <see cref="NewServer"/> 创建</summary>
        protected TServer server
        {
            get
            {
                if (_server == null)
                {
                    lock (serverLocker)
                    {
                        if (_server == null) _server = NewServer();
                    }
                }
                return _server;
            }
        }

        /// <summary>问题处理表</summary>
        protected NetHandles<TManager, TClientInfo> handles = new NetHandles<TManager, TClientInfo>();

        /// <summary>新建服务</summary>
        protected abstract TServer NewServer();

        /// <summary>注册问题处理</summary>
        protected void Register<Q>(Func<Q, TManager, TClientInfo, AnswerNetPackage> handler) where Q : QuestionNetPackage => handles.Register(handler);

        /// <summary>初始化</summary>
        public abstract bool Init();

        /// <summary>释放</summary>
        public abstract void Release();

        /// <summary>启动</summary>
        public abstract bool Startup();

        /// <summary>停止</summary>
        public abstract void Stop();

        /// <summary>是否运行中</summary>
        public abstract bool IsRunning();
    }
}
