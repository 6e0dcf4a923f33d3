// SCAFFOLD (to be replaced): LORMELIN.Net and LORMELIN.Net.Tcp signatures only.
using System;
using System.Collections.Generic;
using LORMELIN.Algorithms;
using LORMELIN.Interfaces;
using LORMELIN.LitJson;

namespace LORMELIN.Net
{
    public class QuestionNetPackage { }

    public class AnswerNetPackage { }

    public class ClientInfo<T> where T : class
    {
        [Json(false)] public T client;
        [Json(false)] public T realClient => client;
        public string ip { get; set; } = "";
        public int port { get; set; }
        public DateTime lastTime { get; set; } = DateTime.Now;
        public long receiveBytes { get; set; }
        public long receivePackageCount { get; set; }
        public long sendBytes { get; set; }
        public long sendPackageCount { get; set; }
        public void UpdateReceiveInfo(long readBytes) => throw new NotImplementedException();
        public void UpdateSendInfo(long writeBytes) => throw new NotImplementedException();
    }

    public class NetHandles<TManager, TClientInfo>
    {
        public AnswerNetPackage Call(QuestionNetPackage q, TManager manager, TClientInfo client) => throw new NotImplementedException();
        public void Register<Q>(Func<Q, TManager, TClientInfo, AnswerNetPackage> handler) where Q : QuestionNetPackage => throw new NotImplementedException();
    }

    public abstract class BaseServerManager<TManager, TServer, TClientInfo> : InstanceClass<TManager>, IRun, IStartup, IStop
        where TManager : BaseServerManager<TManager, TServer, TClientInfo>, new()
        where TServer : class
    {
        protected TServer server => throw new NotImplementedException();
        protected NetHandles<TManager, TClientInfo> handles = new NetHandles<TManager, TClientInfo>();
        protected abstract TServer NewServer();
        protected void Register<Q>(Func<Q, TManager, TClientInfo, AnswerNetPackage> handler) where Q : QuestionNetPackage => handles.Register(handler);
        public virtual bool Init() => throw new NotImplementedException();
        public virtual void Release() => throw new NotImplementedException();
        public abstract bool Startup();
        public abstract void Stop();
        public abstract bool IsRunning();
    }
}

namespace LORMELIN.Net.Tcp
{
    public class XTcpClient
    {
        public string remoteIP => throw new NotImplementedException();
        public int remotePort => throw new NotImplementedException();
        public string remoteAddress => throw new NotImplementedException();
        public bool isLoopback => throw new NotImplementedException();
        public bool noDelay { get; set; }
        public int readTimeout { get; set; }
        public int writeTimeout { get; set; }
        public long readBytes => throw new NotImplementedException();
        public long writeBytes => throw new NotImplementedException();
    }

    public class XTcpServerS
    {
        public Action<XTcpClient> handleClient;
        public int listenPort => throw new NotImplementedException();
        public bool Startup(int port) => throw new NotImplementedException();
        public bool SmartStartup(int port) => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public bool IsRunning() => throw new NotImplementedException();
        public void SetRSAPrivateKey(string key) => throw new NotImplementedException();
    }

    public class XTcpServer<T> where T : XTcpClient
    {
        public static bool QuestionHandle(T client, Func<T, LORMELIN.Net.QuestionNetPackage, LORMELIN.Net.AnswerNetPackage> callback) => throw new NotImplementedException();
    }
}
