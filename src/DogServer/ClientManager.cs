/*
 * Keeps authenticated ClientInfo records in a dictionary keyed by ClientInfo.IndexString, with one
 * lock object guarding adds, lookups, removals and shutdown. Removing a record, whether on
 * request, on idle timeout or on Stop, sends ClientWillInvalid, calls OnInvalid, then sends
 * ClientInvalid. As a singleton it plugs into the run, startup and stop interfaces; startup has no
 * work and always reports running.
 */
using System.Collections.Generic;
using LORMELIN;
using LORMELIN.Message;
using LORMELIN.Extension.Base;
using LORMELIN.Helper;
using Algorithms = LORMELIN.Algorithms;
using Interfaces = LORMELIN.Interfaces;

namespace DogServer
{
    /// <summary>
    /// 客户端管理器
    /// </summary>
    public class ClientManager : Algorithms.InstanceClass<ClientManager>, Interfaces.IRun, Interfaces.IStartup, Interfaces.IStop
    {
        /// <summary>
        /// 客户端用户列表
        /// </summary>
        public Dictionary<string, ClientInfo> clients = new Dictionary<string, ClientInfo>();
        /// <summary>
        /// 客户端数量
        /// </summary>
        public int clientCount => clients.Count;

        /// <summary>
        /// 客户端上锁对象
        /// </summary>
        protected object clientsLocker = new object();

        /// <summary>
        /// 添加客户端
        /// </summary>
        /// <param name="client">客户端</param>
        /// <returns>true: 成功 ,false 失败</returns>
        public bool AddClient(ClientInfo client)
        {
            if (client == null) return false;

            // The key is computed outside the lock from the client's current fields; if those
            // fields change later, the stored entry stays under the old key.
            var indexString = client.IndexString();

            lock (clientsLocker)
            {
                // Existing keys are never overwritten, so the first record stored for a key stays
                // until it is removed.
                if (clients.ContainsKey(indexString))
                {
                    //已经存在客户端
                    return false;
                }

                clients[indexString] = client;

                return true;
            }
        }

        /// <summary>
        /// 获取客户端
        /// </summary>
        /// <param name="clientInfo">客户端索引信息</param>
        /// <returns>客户端</returns>
        public ClientInfo GetClient(ClientInfo clientInfo)
        {
            return GetClient(clientInfo?.IndexString());
        }

        /// <summary>
        /// 获取客户端
        /// </summary>
        /// <param name="uniqueString">客户端索引字符串</param>
        /// <returns>客户端</returns>
        public ClientInfo GetClient(string uniqueString)
        {
            // A null or empty key, including a null clientInfo in the other overload, returns null
            // without taking the lock.
            if (string.IsNullOrEmpty(uniqueString)) return null;

            lock (clientsLocker)
            {
                clients.TryGetValue(uniqueString, out ClientInfo clientInfo);

                return clientInfo;
            }
        }

        /// <summary>
        /// 是否运行中
        /// </summary>
        /// <returns></returns>
        public bool IsRunning()
        {
            return true;
        }

        /// <summary>
        /// 启动
        /// </summary>
        /// <returns></returns>
        public bool Startup()
        {
            return IsRunning();
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            lock (clientsLocker)
            {
                // Every stored record is invalidated, sending its two messages, before the whole
                // dictionary is cleared.
                foreach (var keyValue in clients)
                {
                    _SetClientInvalid(keyValue.Value);
                }

                clients.Clear();
            }
        }

        /// <summary>
        /// ClientWillInvalid goes out before OnInvalid so handlers still see valid as true;
        /// StatisticsInfo relies on that to log only records that were valid.
        /// </summary>
        private void _SetClientInvalid(ClientInfo clientInfo)
        {
            MsgManager.instance.SendMsg(EMsg.ClientWillInvalid, clientInfo);
            clientInfo.OnInvalid();
            MsgManager.instance.SendMsg(EMsg.ClientInvalid, clientInfo);
        }

        /// <summary>
        /// Callers hold clientsLocker; the invalidation messages are sent only when the key was
        /// actually present.
        /// </summary>
        private bool _RemoveClient(string indexString, ClientInfo clientInfo)
        {
            if (clients.Remove(indexString))
            {
                _SetClientInvalid(clientInfo);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 移除客户端
        /// </summary>
        /// <param name="clientInfo">客户端索引信息</param>
        /// <returns>true: 成功 ,false 失败</returns>
        public bool RemoveClient(ClientInfo clientInfo)
        {
            if (clientInfo == null) return false;

            var indexString = clientInfo.IndexString();
            lock (clientsLocker)
            {
                // Removal uses the record's current IndexString, so a record whose fields changed
                // since it was added is not found and false is returned.
                if (_RemoveClient(clientInfo.IndexString(), clientInfo))
                {
                    Log.InfoFormat("手动移除客户端: {0}:{1} ,用户: [{2}]", clientInfo.ip, clientInfo.port, indexString);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 移除无效客户端
        /// </summary>
        /// <param name="autoClearClientSeconds">自动清场客户端超时秒数</param>
        /// <returns>是否成功移除</returns>
        public bool RemoveInvalidClient(int autoClearClientSeconds)
        {
            // Scans under the lock and stops at the first removal, returning true, so removing
            // several stale records takes several calls; the early return also keeps the loop from
            // continuing over the changed dictionary.
            lock (clientsLocker)
            {
                foreach (var keyValue in clients)
                {
                    var stringKey = keyValue.Key;
                    var clientInfo = keyValue.Value;

                    if (clientInfo == null)
                    {
                        Log.InfoFormat("自动移除客户端时检测到无效客户端(用户: [{0}])并同步执行移除操作!", stringKey);
                        // A null entry is dropped without invalidation messages, since there is no
                        // record to pass to them.
                        clients.Remove(stringKey);
                        return true;
                    }

                    var span = clientInfo.SinceLastTime();
                    // Example: with no user attached and autoClearClientSeconds at 300, a record
                    // idle for 300 seconds or more is removed; an attached user's lockTimeLength
                    // replaces the 300.
                    if (span.TotalSeconds >= clientInfo.GetLockTimeLength(autoClearClientSeconds))
                    {
                        _RemoveClient(stringKey, clientInfo);
                        Log.InfoFormat("自动移除客户端: {0}:{1} ,用户: [{2}], 原因: 长时间({3} 秒)无数据响应！", clientInfo.ip, clientInfo.port, stringKey, span.TotalSeconds);
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
