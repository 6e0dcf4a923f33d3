// 替代缺失的 LORMELIN.Net.Tcp: 基于 System.Net.Sockets 的 TCP 服务(每个连接一个线程)与问答处理。
// 线上格式(本替代自定):
//   每个数据包 = 4 字节小端 Int32 长度 N + N 字节 UTF-8 文本。
//   文本 = 数据包类型全名(如 LORMELIN.PluginCommonUtils.Safety.SCDQ_V5) + "\n" + 数据包 JSON(LORMELIN.LitJson.JsonMapper 规则)。
//   服务端有 RSA 私钥时, 回答文本再加 "\n" + Base64 签名: RSAHelper.SignatureFormatter(私钥, MD5Helper.GetBase64(json))。
//   回答为 null 时写出长度为 0 的数据包。
//   问题类型按全名在已加载的程序集中查找, 只接受 QuestionNetPackage 的派生类型; 未知类型或无效数据结束连接。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LORMELIN.Helper;
using LORMELIN.LitJson;

namespace LORMELIN.Net.Tcp
{
    /// <summary>
    /// TCP 客户端连接(服务端接受的连接)
    /// </summary>
    public class XTcpClient
    {
        readonly TcpClient tcpClient;
        readonly NetworkStream stream;
        long _readBytes;
        long _writeBytes;

        /// <summary>回答签名用的RSA私钥(XML), 为空时不签名</summary>
        internal string rsaPrivateKey;

        internal XTcpClient(TcpClient tcpClient)
        {
            this.tcpClient = tcpClient;
            stream = tcpClient.GetStream();
            var endPoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
            var address = endPoint.Address.IsIPv4MappedToIPv6 ? endPoint.Address.MapToIPv4() : endPoint.Address;
            remoteIP = address.ToString();
            remotePort = endPoint.Port;
            isLoopback = IPAddress.IsLoopback(address);
        }

        /// <summary>远端IP</summary>
        public string remoteIP { get; }

        /// <summary>远端端口</summary>
        public int remotePort { get; }

        /// <summary>远端地址: ip:port</summary>
        public string remoteAddress => remoteIP + ":" + remotePort;

        /// <summary>是否环回地址</summary>
        public bool isLoopback { get; }

        /// <summary>禁用Nagle算法</summary>
        public bool noDelay { get => tcpClient.NoDelay; set => tcpClient.NoDelay = value; }

        /// <summary>读超时(毫秒)</summary>
        public int readTimeout { get => tcpClient.ReceiveTimeout; set => tcpClient.ReceiveTimeout = value; }

        /// <summary>写超时(毫秒)</summary>
        public int writeTimeout { get => tcpClient.SendTimeout; set => tcpClient.SendTimeout = value; }

        /// <summary>本连接至今读到的字节数</summary>
        public long readBytes => Interlocked.Read(ref _readBytes);

        /// <summary>本连接至今写出的字节数</summary>
        public long writeBytes => Interlocked.Read(ref _writeBytes);

        /// <summary>本连接至今写出的数据包数量</summary>
        public long writePackageCount { get; private set; }

        /// <summary>
        /// 读一个数据包
        /// </summary>
        /// <returns>文本; 连接在包边界处正常关闭时为null</returns>
        internal string ReadPackage()
        {
            var head = new byte[4];
            if (!ReadAll(head, true)) return null;
            var length = BitConverter.ToInt32(head, 0);
            if (length < 0 || length > XTcpServerS.MaxPackageLength) throw new InvalidDataException("数据包长度无效: " + length);
            var body = new byte[length];
            ReadAll(body, false);
            return Encoding.UTF8.GetString(body);
        }

        bool ReadAll(byte[] buffer, bool allowEnd)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var n = stream.Read(buffer, offset, buffer.Length - offset);
                if (n <= 0)
                {
                    if (allowEnd && offset == 0) return false;
                    throw new EndOfStreamException("连接在数据包中途关闭");
                }
                offset += n;
                Interlocked.Add(ref _readBytes, n);
            }
            return true;
        }

        /// <summary>
        /// 写一个数据包; null 写为长度0的数据包
        /// </summary>
        internal void WritePackage(string text)
        {
            var body = text == null ? new byte[0] : Encoding.UTF8.GetBytes(text);
            var buffer = new byte[4 + body.Length];
            BitConverter.GetBytes(body.Length).CopyTo(buffer, 0);
            body.CopyTo(buffer, 4);
            stream.Write(buffer, 0, buffer.Length);
            stream.Flush();
            Interlocked.Add(ref _writeBytes, buffer.Length);
            ++writePackageCount;
        }

        /// <summary>关闭连接</summary>
        internal void Close()
        {
            try { tcpClient.Close(); } catch { }
        }
    }

    /// <summary>
    /// TCP 服务: 监听全部本地地址, 每个连接在自己的线程中交给 <see cref="handleClient"/>, 返回后关闭连接
    /// </summary>
    public class XTcpServerS
    {
        /// <summary>数据包最大长度</summary>
        public const int MaxPackageLength = 16 * 1024 * 1024;

        /// <summary>自动尝试端口的最大次数</summary>
        public const int MaxTryPortCount = 100;

        /// <summary>客户端处理</summary>
        public Action<XTcpClient> handleClient;

        readonly object locker = new object();
        readonly HashSet<XTcpClient> clients = new HashSet<XTcpClient>();
        TcpListener listener;
        Thread acceptThread;
        string rsaPrivateKey;

        /// <summary>监听端口, 未监听时为0</summary>
        public int listenPort
        {
            get
            {
                lock (locker) return listener == null ? 0 : ((IPEndPoint)listener.LocalEndpoint).Port;
            }
        }

        /// <summary>
        /// 在全部本地地址上监听端口
        /// </summary>
        /// <returns>是否成功</returns>
        public bool Startup(int port)
        {
            lock (locker)
            {
                if (listener != null)
                {
                    Log.WarningFormat("网络监听已在端口: {0} 运行中！", ((IPEndPoint)listener.LocalEndpoint).Port);
                    return false;
                }
                var l = new TcpListener(IPAddress.Any, port);
                try
                {
                    l.Start();
                }
                catch (Exception ex)
                {
                    Log.WarningFormat("监听端口: {0} 失败！{1}", port, ex.Message);
                    try { l.Stop(); } catch { }
                    return false;
                }
                listener = l;
                acceptThread = new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "XTcpServerS:" + port };
                acceptThread.Start();
                Log.InfoFormat("开始监听端口: {0}", port);
                return true;
            }
        }

        /// <summary>
        /// 从给定端口起依次尝试, 监听第一个可用端口(最多 <see cref="MaxTryPortCount"/> 次)
        /// </summary>
        /// <returns>是否成功</returns>
        public bool SmartStartup(int port)
        {
            for (int i = 0; i < MaxTryPortCount && port + i <= IPEndPoint.MaxPort; i++)
            {
                if (Startup(port + i)) return true;
                if (IsRunning()) return false;
            }
            return false;
        }

        /// <summary>
        /// 停止监听并关闭全部连接
        /// </summary>
        public void Stop()
        {
            TcpListener l;
            Thread t;
            XTcpClient[] cs;
            lock (locker)
            {
                l = listener;
                t = acceptThread;
                listener = null;
                acceptThread = null;
                cs = new XTcpClient[clients.Count];
                clients.CopyTo(cs);
            }
            if (l == null) return;
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            try { l.Stop(); } catch { }
            foreach (var c in cs) c.Close();
            if (t != null && t != Thread.CurrentThread) t.Join(1000);
            Log.InfoFormat("停止监听端口: {0}", port);
        }

        /// <summary>是否正在监听</summary>
        public bool IsRunning()
        {
            lock (locker) return listener != null;
        }

        /// <summary>
        /// 设置回答签名用的RSA私钥(XML)
        /// </summary>
        public void SetRSAPrivateKey(string key)
        {
            rsaPrivateKey = key;
        }

        void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = l.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    // Stop() 关闭监听后退出
                    lock (locker)
                    {
                        if (listener != l) return;
                    }
                    Log.Exception("接受客户端连接异常: " + ex.Message);
                    Thread.Sleep(100);
                    continue;
                }

                XTcpClient client;
                try
                {
                    client = new XTcpClient(tcpClient) { rsaPrivateKey = rsaPrivateKey };
                }
                catch (Exception ex)
                {
                    Log.Exception("客户端连接无效: " + ex.Message);
                    tcpClient.Close();
                    continue;
                }
                lock (locker)
                {
                    if (listener != l)
                    {
                        client.Close();
                        return;
                    }
                    clients.Add(client);
                }
                new Thread(() => HandleClient(client)) { IsBackground = true, Name = "XTcpClient:" + client.remoteAddress }.Start();
            }
        }

        void HandleClient(XTcpClient client)
        {
            try
            {
                handleClient?.Invoke(client);
            }
            catch (Exception ex)
            {
                Log.Exception("处理客户端: " + client.remoteAddress + " 异常: " + ex);
            }
            finally
            {
                client.Close();
                lock (locker) clients.Remove(client);
            }
        }
    }

    /// <summary>
    /// TCP 问答处理
    /// </summary>
    public class XTcpServer<T> where T : XTcpClient
    {
        static readonly Dictionary<string, Type> questionTypes = new Dictionary<string, Type>();

        /// <summary>
        /// 按全名在已加载的程序集中查找问题类型
        /// </summary>
        /// <returns>QuestionNetPackage 的派生类型; 未找到为null</returns>
        static Type GetQuestionType(string fullName)
        {
            lock (questionTypes)
            {
                if (questionTypes.TryGetValue(fullName, out var type)) return type;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = assembly.GetType(fullName, false);
                    if (t != null && !t.IsAbstract && typeof(QuestionNetPackage).IsAssignableFrom(t))
                    {
                        type = t;
                        break;
                    }
                }
                if (type != null) questionTypes[fullName] = type;
                return type;
            }
        }

        /// <summary>
        /// 读问题数据包直到连接关闭, 每个交给回调并写回其回答
        /// </summary>
        /// <param name="client">连接</param>
        /// <param name="callback">问题处理: 返回回答(可为null)</param>
        /// <returns>连接是否正常结束</returns>
        public static bool QuestionHandle(T client, Func<T, QuestionNetPackage, AnswerNetPackage> callback)
        {
            try
            {
                while (true)
                {
                    var text = client.ReadPackage();
                    if (text == null) return true; //客户端关闭连接

                    var index = text.IndexOf('\n');
                    var typeName = index < 0 ? text : text.Substring(0, index);
                    var type = GetQuestionType(typeName);
                    if (type == null)
                    {
                        Log.WarningFormat("客户端: {0} 发送了未知的问题类型: {1}, 结束连接！", client.remoteAddress, typeName);
                        return false;
                    }
                    var q = JsonMapper.ToObject(index < 0 ? "{}" : text.Substring(index + 1), type) as QuestionNetPackage;
                    if (q == null)
                    {
                        Log.WarningFormat("客户端: {0} 发送的问题数据无效: {1}, 结束连接！", client.remoteAddress, typeName);
                        return false;
                    }

                    var a = callback(client, q);
                    client.WritePackage(a == null ? null : ToText(a, client.rsaPrivateKey));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                Log.WarningFormat("客户端: {0} 连接中断: {1}", client.remoteAddress, ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception("客户端: " + client.remoteAddress + " 问答处理异常: " + ex);
                return false;
            }
        }

        static string ToText(AnswerNetPackage a, string privateKey)
        {
            var json = JsonMapper.ToJson(a);
            var text = a.GetType().FullName + "\n" + json;
            if (!string.IsNullOrEmpty(privateKey)) text += "\n" + RSAHelper.SignatureFormatter(privateKey, MD5Helper.GetBase64(json));
            return text;
        }
    }
}
