/*
 * Speaks the server's framing over a loopback TcpClient. Each message is a 4-byte length in the
 * machine's byte order followed by UTF-8 text of the type's full name, a newline and the JSON, and
 * answers may add a newline and a signature. Ask<T> serialises a question, exchanges frames
 * through the raw Ask and parses the answer, keeping its JSON and signature for checks. A closed
 * or failed connection becomes a null answer with closed set.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LORMELIN.LitJson;
using LORMELIN.Net;

namespace DogServer.Tests
{
    /// <summary>
    /// 测试客户端: 按 stubs/LORMELIN/NetTcp.cs 的线上格式连接 127.0.0.1:port 问答
    /// </summary>
    sealed class TestClient : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        readonly NetworkStream stream;

        /// <summary>服务端已关闭连接</summary>
        public bool closed { get; private set; }
        /// <summary>最近一个回答的 JSON 与签名(无私钥时为null)</summary>
        public string json, signature;
        /// <summary>本端端口(服务端看到的客户端端口)</summary>
        public int localPort => ((IPEndPoint)tcp.Client.LocalEndPoint).Port;

        public TestClient(int port)
        {
            tcp.Connect(IPAddress.Loopback, port);
            stream = tcp.GetStream();
            // Reads and writes time out after 5 s, which surfaces as an IOException and marks the
            // connection closed instead of hanging the test.
            stream.ReadTimeout = stream.WriteTimeout = 5000;
        }

        /// <summary>
        /// 发问并读回答: 长度0的回答为null; 服务端关闭连接时为null且 closed 为true
        /// </summary>
        public TAnswer Ask<TAnswer>(QuestionNetPackage question) where TAnswer : AnswerNetPackage
        {
            var text = Ask(question.GetType().FullName + "\n" + JsonMapper.ToJson(question));
            // A zero-length answer and a closed connection both arrive here as empty or null text.
            if (string.IsNullOrEmpty(text)) return null;
            var parts = text.Split('\n');
            json = parts[1];
            signature = parts.Length > 2 ? parts[2] : null;
            // An answer of another type throws InvalidDataException rather than being deserialised
            // into the wrong class.
            Assert(parts[0] == typeof(TAnswer).FullName, "回答类型: " + parts[0]);
            return JsonMapper.ToObject<TAnswer>(json);
        }

        /// <summary>
        /// 发送原始文本, 读回答文本; 服务端关闭连接时为null
        /// </summary>
        public string Ask(string text)
        {
            // These are cleared first so a failed exchange leaves no values from the previous
            // answer.
            json = signature = null;
            var body = Encoding.UTF8.GetBytes(text);
            try
            {
                stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
                stream.Write(body, 0, body.Length);
                var head = Read(4);
                return head == null ? null : Encoding.UTF8.GetString(Read(BitConverter.ToInt32(head, 0)) ?? new byte[0]);
            }
            catch (IOException)
            {
                closed = true;
                return null;
            }
        }

        byte[] Read(int length)
        {
            var buffer = new byte[length];
            // Read may return fewer bytes than asked, so this loops until the buffer is full; a
            // result of 0 means the peer closed.
            for (int offset = 0, n; offset < length; offset += n)
            {
                n = stream.Read(buffer, offset, length - offset);
                if (n <= 0) { closed = true; return null; }
            }
            return buffer;
        }

        static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidDataException(message);
        }

        public void Dispose() => tcp.Close();
    }
}
