/*
 * Keeps the user account database and checks client logins against it. Startup opens the SQLite
 * file named in the server config, creating the User table through the connect callback, and
 * broadcasts online or failure messages. Stop reverses this. Logins look up the account through a
 * name cache that BeginModify and EndModify bypass and clear. They check the password, expiry,
 * status and, in V5, device and version rules. They then attach the shared per-name UserInfo to
 * the client and enforce maxLimitCount against the clients that UserInfo already holds. The
 * UserValid methods do not register the client themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORMELIN.Algorithms;
using LORMELIN.Collections;
using LORMELIN.IO;
using LORMELIN.Message;
using LORMELIN.Microsoft.DataBase.SQLite;
using LORMELIN.Net;

namespace DogServer
{
    /// <summary>
    /// Account server specialised for this server's User type. It adds the SQLite store, a per-name
    /// live-connection registry, a lookup cache and the versioned login checks.
    /// </summary>
    public class UserManager : LORMELIN.DataBase.UserSystem.UserServer<UserManager, User>
    {
        #region 数据库
        /// <summary>
        /// The single database connection, created with the manager and exposed through db.
        /// </summary>
        private Sqlite sqlite = new Sqlite();
        /// <summary>
        /// The setter discards assignments, so db keeps returning this manager's own sqlite
        /// instance.
        /// </summary>
        public override LORMELIN.DataBase.BaseDB db { get => sqlite; protected set { } }

        #endregion 数据库

        /// <summary>
        /// 启动用户账户数据库；与UserSystem界面建立关联；读取用户账户信息记录；
        /// </summary>
        /// <returns></returns>
        public override bool Startup()
        {
            // Any exception from messaging or connecting is logged and turned into the failure
            // path below, so Startup returns false instead of throwing.
            try
            {
                // Announced before connecting, so listeners learn of the attempt whatever its
                // outcome.
                MsgManager.instance.SendMsg(EMsg.WillUserSystemOnLine, true);
                // The database path is the default config folder joined with the userSystemDB file
                // name from the loaded server configuration.
                if (sqlite.Connect($"{Config.DefaultConfigFolder()}/{XDogServer.instance.configFile.config.userSystemDB}", () =>
                {
                    // Part of the initialisation callback handed to Connect, which logs the
                    // database name before the table is created.
                    LORMELIN.Log.DebugFormat("初始化数据库: {0}", sqlite.name);
                    // Creates the table for the User type, whose Field attributes give
                    // maxLimitCount and the otherinfo text column.
                    sqlite.CreateTable<User>();
                }))
                {
                    // Sent only after Connect reports success.
                    MsgManager.instance.SendMsg(EMsg.UserSystemOnLine, true);
                    // True means the database is connected and the online message has gone out.
                    return true;
                }
            }
            catch (Exception ex)
                {
                // Logged, then execution falls through to the same failure message as a refused
                // connection.
                LORMELIN.Log.ExceptionFormat("启动数据库异常: {0}", ex);
            }
            // Reached both when Connect returns false and after an exception.
            MsgManager.instance.SendMsg(EMsg.UserSystemOnLineFailed, true);
            // False tells the caller the account system is not available.
            return false;
        }

        /// <summary>
        /// 停止用户账户数据库；与UserSystem界面关联断开；清理内部数据；
        /// </summary>
        public override void Stop()
        {
            // Listeners are told first, before the connection and the in-memory state go away.
            MsgManager.instance.SendMsg(EMsg.UserSystemOffLine, true);
            // Closing the connection means later lookups that bypass or miss the cache go to a
            // closed database until Startup runs again.
            sqlite.Close();
            // Same lock as GetUserInfo, so a login in progress cannot add a record while the
            // registry is being emptied.
            lock (usersLocker)
            {
                // Drops every UserInfo and with it all tracked clients, so connection counts start
                // from zero after a restart.
                users.Clear();
            }
            // Cached User rows are discarded too, so the next lookup reads the database again.
            ClearCache();

            // The base server's own shutdown runs last, after this manager's state is cleared.
            base.Stop();
        }

        /// <summary>
        /// One UserInfo per account name, shared by all clients of that account, so limits count
        /// every connection of the account together.
        /// </summary>
        protected Dictionary<string, UserInfo> users = new Dictionary<string, UserInfo>();
        /// <summary>
        /// Guards users in GetUserInfo and Stop.
        /// </summary>
        protected object usersLocker = new object();
        /// <summary>
        /// Returns the existing record for a name or creates and stores a new one. Every caller
        /// receives the same instance for the same name.
        /// </summary>
        private UserInfo GetUserInfo(string name)
        {
            // Fast path: an already known name is returned under the lock without allocating.
            lock (usersLocker) { if (users.ContainsKey(name)) return users[name]; }
            // Built outside the lock. Another thread may register the same name in the meantime.
            var userInfo = new UserInfo { name = name };
            // Dictionary.Add throws on a duplicate key. When another thread won the race, the
            // catch switches to its stored record, so only one UserInfo per name survives.
            lock (usersLocker) { try { users.Add(name, userInfo); } catch { if (users.ContainsKey(name)) userInfo = users[name]; } }
            // Either the newly stored record or the one that was already there.
            return userInfo;
        }

        /// <summary>
        /// 求当前所有用户设定的最大连接数目之和
        /// </summary>
        /// <returns></returns>
        public int SumOfMaxLimitCount()
        {
            // Default result when the query fails.
            int sum = 0;
            // Any failure of the sum query is swallowed, so the method never throws.
            try
            {
                // Sums the maxLimitCount column over all User rows. The empty string is passed as
                // the limit argument.
                sum = db.SelectSumWithLimit<User>($"{nameof(User.maxLimitCount)}", "");
            }
            catch { sum = 0; }
            // On error this is 0. CanAddNewUser then sees no usage, and its check passes whenever
            // the cap is above zero.
            return sum;
        }

        /// <summary>
        /// 最大连接用户数是否能够增加
        /// </summary>
        /// <returns></returns>
        public bool CanAddNewUser(int maxLimitCount) => maxLimitCount == -1 || SumOfMaxLimitCount() < maxLimitCount;

        #region 缓存处理

        /// <summary>
        /// 清理用户缓存
        /// </summary>
        public void ClearCache() => userCache.Clear();

        /// <summary>
        /// Rows already read, keyed by user name. Only non-null results are stored, and entries are
        /// dropped only by ClearCache.
        /// </summary>
        private DictionaryS<string, User> userCache = new DictionaryS<string, User>();

        /// <summary>
        /// Call before editing accounts. While inModify is set every login reads the database
        /// directly, so edits take effect at once.
        /// </summary>
        public void BeginModify()
        {
            // Set before clearing, so a lookup that runs between the two steps still goes to the
            // database instead of refilling the cache.
            inModify = true;
            // Drops rows that may be replaced by the edit.
            ClearCache();
        }

        /// <summary>
        /// Call after editing. The cache is cleared while bypass is still on, so nothing read
        /// during the edit remains.
        /// </summary>
        public void EndModify()
        {
            // Removes anything cached during the edit window before normal caching resumes.
            ClearCache();
            // From here lookups fill the cache again with the edited rows.
            inModify = false;
        }

        /// <summary>
        /// Set only between BeginModify and EndModify.
        /// </summary>
        private bool inModify = false;

        /// <summary>
        /// Looks up a User by name, caching hits. Unknown names are not cached, so each attempt
        /// with a wrong name queries the database.
        /// </summary>
        private User GetUserByCache(string name)
        {
            // During edits the cache is skipped entirely, for both reading and filling.
            if(inModify) return GetUser(name);
            // A cache hit returns the stored row without querying. Changes made outside
            // BeginModify and EndModify stay unseen until ClearCache.
            if (userCache.TryGetValue(name, out User user)) return user;
            // Cache miss: the base server's GetUser reads the row.
            user = GetUser(name);
            // Not cached, so an account created later is found on its next lookup.
            if (user == null) return null;
            // Stores the row for later logins under the same name.
            userCache.Add(name, user);
            // The row just read and now cached.
            return user;
        }

        #endregion 缓存处理

        #region 验证客户端

        /// <summary>
        /// 验证客户端账户有效性
        /// </summary>
        /// <param name="tmpClient"></param>
        /// <param name="q"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        internal bool UserValid_V1(ClientInfo tmpClient, LORMELIN.PluginCommonUtils.Safety.SCDQ_V1 q, out string error)
        {
            // Same as UserValid_V2 but the extra account info is discarded.
            return UserValid_V2(tmpClient, q, out error, out var otherinfo);
        }

        /// <summary>
        /// 验证客户端账户有效性
        /// </summary>
        /// <param name="tmpClient"></param>
        /// <param name="q"></param>
        /// <param name="error"></param>
        /// <param name="otherinfo"></param>
        /// <returns></returns>
        internal bool UserValid_V2(ClientInfo tmpClient, LORMELIN.PluginCommonUtils.Safety.SCDQ_V1 q, out string error, out LORMELIN.PluginCommonUtils.Safety.SCD_OtherInfo otherinfo)
        {
            // Reset first, so a failure reply never carries stale output.
            error = "";
            // Stays null on every failure path and is set only once all checks pass.
            otherinfo = null;
            // Both fields must be present. This check runs before any lookup, so an empty name
            // never reaches the database.
            if (string.IsNullOrEmpty(q.userName) || string.IsNullOrEmpty(q.userPassword)) { error = "用户名或密码无效！"; return false; }
            // Cached lookup. During BeginModify and EndModify it reads the database instead.
            var user = GetUserByCache(q.userName);
            // No such account. The name is echoed back in the error.
            if (user == null) { error = $"用户名无效[{q.userName}]"; return false; }
            // Plain string comparison of the stored password with the one sent.
            if (user.password != q.userPassword) { error = "用户密码无效！"; return false; }
            // An expiration time earlier than the local clock means expired.
            if (user.expirationTime < DateTime.Now) { error = "用户账户已过期！"; return false; }
            // Only status 1 counts as enabled. Any other value is refused.
            if (user.status != 1) { error = "用户账户被禁用！"; return false; }

            // Fetches or creates the shared record that holds this account's live clients.
            var userInfo = GetUserInfo(q.userName);
            // Refreshes the record with the row just read, so its descript and later checks use
            // current settings.
            userInfo.user = user;
            // V2 copies the device ID from the request into the client. V4 and V5 do not, so there
            // the client's existing deviceID is used.
            tmpClient.deviceID = q.deviceID;
            // Set before the limit checks, so the client points at its account record even when it
            // is refused below.
            tmpClient.user = userInfo;

            // maxLimitCount -1 means unlimited, and the whole binding check is skipped.
            if (user.maxLimitCount != -1)
            {
                // The account's checkRule picks what counts as one use: a distinct IP, a distinct
                // device ID or a distinct client.
                switch (user.checkRule)
                {
                    // Counts distinct IPs. With a limit of 2 and two IPs already in use, a third
                    // address is refused but a client from one of the two is accepted.
                    case ECheckRule.IP:
                        if (userInfo.ipClientCount >= user.maxLimitCount && !userInfo.ContainsIP(tmpClient.ip))
                        {
                            error = "经IP检测,账户使用人数过多！"; return false;
                        }
                        break;
                    // Counts distinct device IDs, once an empty ID has been dealt with.
                    case ECheckRule.DeviceID:
                        // Requests of type SCDQ_V4 must carry a device ID.
                        if (q is LORMELIN.PluginCommonUtils.Safety.SCDQ_V4)
                        {
                            // An SCDQ_V4 request without a device ID is refused outright.
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                error = "经设备ID检测,客户端设备ID无效！"; return false;
                            }
                        }
                        else
                        {
                            // Other request types may lack a device ID.
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                // The empty-ID case is logged with the client's IP and user
                                // description rather than refused.
                                LORMELIN.Log.WarningFormat("经设备ID检测,特例情况V3(含)之前版本数据包首次认证时 设备ID 信息丢失!允许客户端: {0} ,用户: [{1}] 认证通过!", tmpClient.ip, tmpClient.userDescription);
                                // Leaves the switch without a count check, so such a client is
                                // accepted.
                                break;
                            }
                        }
                        // Refused only when the distinct device count has reached the limit and
                        // this ID is not one of them. A device already in use may always
                        // reconnect.
                        if (userInfo.deviceIDClientCount >= user.maxLimitCount && !userInfo.ContainsDeviceID(tmpClient.deviceID))
                        {
                            error = "经设备ID检测,账户使用人数过多！"; return false;
                        }
                        break;
                    // Counts clients, each pair of IP and device being one use.
                    case ECheckRule.IPAndDeviceID:
                        // Same device ID requirement as the DeviceID rule.
                        if (q is LORMELIN.PluginCommonUtils.Safety.SCDQ_V4)
                        {
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                error = "经IP与设备ID检测,客户端设备ID无效！"; return false;
                            }
                        }
                        else
                        {
                            // Older request types with no device ID skip the count and pass, after
                            // the warning below.
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                LORMELIN.Log.WarningFormat("经IP与设备ID检测,特例情况V3(含)之前版本数据包首次认证时 设备ID 信息丢失!允许客户端: {0} ,用户: [{1}] 认证通过!", tmpClient.ip, tmpClient.userDescription);
                                break;
                            }
                        }
                        // Contains matches on IndexString, so a client that is already registered
                        // is admitted even when the account is full.
                        if (userInfo.clientCount >= user.maxLimitCount && !userInfo.Contains(tmpClient))
                        {
                            error = "经IP与设备ID检测,账户使用人数过多！"; return false;
                        }
                        break;
                    default:
                        // Any checkRule value other than the three handled ones refuses every
                        // login for that account.
                        error = "检测规则无效！"; return false;
                }
            }

            // Reached only on success. The reply gets a base-type copy of the account's extra
            // settings.
            otherinfo = user.otherinfo.ToSCD_OtherInfo();

            return true;
        }

        /// <summary>
        /// 验证客户端账户有效性
        /// </summary>
        /// <param name="tmpClient"></param>
        /// <param name="q"></param>
        /// <param name="error"></param>
        /// <param name="otherinfo"></param>
        /// <returns></returns>
        internal bool UserValid_V3(ClientInfo tmpClient, LORMELIN.PluginCommonUtils.Safety.SCDQ_V3 q, out string error, out LORMELIN.PluginCommonUtils.Safety.SCD_OtherInfo otherinfo)
        {
            // V3 requests are checked exactly as V4.
            return UserValid_V4(tmpClient, q, out error, out otherinfo);
        }

        /// <summary>
        /// 验证客户端账户有效性
        /// </summary>
        /// <param name="tmpClient"></param>
        /// <param name="q"></param>
        /// <param name="error"></param>
        /// <param name="otherinfo"></param>
        /// <returns></returns>
        internal bool UserValid_V4(ClientInfo tmpClient, LORMELIN.PluginCommonUtils.Safety.SCDQ_V3 q, out string error, out LORMELIN.PluginCommonUtils.Safety.SCD_OtherInfo otherinfo)
        {
            // Same reset as in UserValid_V2.
            error = "";
            otherinfo = null;
            // Same credential presence check as in UserValid_V2.
            if (string.IsNullOrEmpty(q.userName) || string.IsNullOrEmpty(q.userPassword)) { error = "用户名或密码无效！"; return false; }
            // Cached lookup, bypassed during BeginModify and EndModify.
            var user = GetUserByCache(q.userName);
            if (user == null) { error = $"用户名无效[{q.userName}]"; return false; }
            if (user.password != q.userPassword) { error = "用户密码无效！"; return false; }
            // Checked before status, so an expired and disabled account reports expiry.
            if (user.expirationTime < DateTime.Now) { error = "用户账户已过期！"; return false; }
            if (user.status != 1) { error = "用户账户被禁用！"; return false; }

            // Shared per-name registry record.
            var userInfo = GetUserInfo(q.userName);
            userInfo.user = user;
            // Unlike UserValid_V2, the request's device ID is not copied into tmpClient here.
            tmpClient.user = userInfo;

            // -1 disables the binding limit.
            if (user.maxLimitCount != -1)
            {
                switch (user.checkRule)
                {
                    case ECheckRule.IP:
                        // The same distinct-IP rule as in UserValid_V2.
                        if (userInfo.ipClientCount >= user.maxLimitCount && !userInfo.ContainsIP(tmpClient.ip))
                        {
                            error = "经IP检测,账户使用人数过多！"; return false;
                        }
                        break;
                    case ECheckRule.DeviceID:
                        // Only SCDQ_V4 requests are refused for a missing device ID.
                        if (q is LORMELIN.PluginCommonUtils.Safety.SCDQ_V4)
                        {
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                error = "经设备ID检测,客户端设备ID无效！"; return false;
                            }
                        }
                        else
                        {
                            // For other request types a client without a device ID is let through
                            // after the warning.
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                LORMELIN.Log.WarningFormat("经设备ID检测,特例情况V3(含)之前版本数据包首次认证时 设备ID 信息丢失!允许客户端: {0} ,用户: [{1}] 认证通过!", tmpClient.ip, tmpClient.userDescription);
                                break;
                            }
                        }
                        // The empty test above reads tmpClient.deviceID, but the membership test
                        // uses the ID from the request.
                        if (userInfo.deviceIDClientCount >= user.maxLimitCount && !userInfo.ContainsDeviceID(q.deviceID))
                        {
                            error = "经设备ID检测,账户使用人数过多！"; return false;
                        }
                        break;
                    case ECheckRule.IPAndDeviceID:
                        // SCDQ_V4 requests must carry a device ID under the combined rule as well.
                        if (q is LORMELIN.PluginCommonUtils.Safety.SCDQ_V4)
                        {
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                error = "经IP与设备ID检测,客户端设备ID无效！"; return false;
                            }
                        }
                        else
                        {
                            // Other request types without a device ID skip the count after the
                            // warning.
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                LORMELIN.Log.WarningFormat("经IP与设备ID检测,特例情况V3(含)之前版本数据包首次认证时 设备ID 信息丢失!允许客户端: {0} ,用户: [{1}] 认证通过!", tmpClient.ip, tmpClient.userDescription);
                                break;
                            }
                        }
                        // An already registered client, matched by IndexString, may reconnect when
                        // the account is full.
                        if (userInfo.clientCount >= user.maxLimitCount && !userInfo.Contains(tmpClient))
                        {
                            error = "经IP与设备ID检测,账户使用人数过多！"; return false;
                        }
                        break;
                    default:
                        // Unknown rule values refuse the login.
                        error = "检测规则无效！"; return false;
                }
            }

            // Extra settings are returned only on success.
            otherinfo = user.otherinfo.ToSCD_OtherInfo();

            return true;
        }

        /// <summary>
        /// 验证客户端账户有效性
        /// </summary>
        /// <param name="tmpClient"></param>
        /// <param name="q"></param>
        /// <param name="a"></param>
        /// <returns></returns>
        internal bool UserValid_V5(ClientInfo tmpClient, LORMELIN.PluginCommonUtils.Safety.SCDQ_V5 q, LORMELIN.PluginCommonUtils.Safety.SCDA_V5 a)
        {
            // Reply fields are reset, so a failure never leaves earlier values behind.
            a.error = "";
            // Remains null unless every check passes.
            a.otherinfo = null;
            // The same presence check for name and password as in the other versions.
            if (string.IsNullOrEmpty(q.userName) || string.IsNullOrEmpty(q.userPassword)) { a.error = "用户名或密码无效！"; return false; }
            // Cached lookup.
            var user = GetUserByCache(q.userName);
            if (user == null) { a.error = $"用户名无效[{q.userName}]"; return false; }
            // Wrong password: the expiration time is not yet written to the reply.
            if (user.password != q.userPassword) { a.error = "用户密码无效！"; return false; }
            // Filled in before the expiry test, so an expired account's reply still tells the
            // client when it expired.
            a.userExpirationTime = user.expirationTime;
            if (user.expirationTime < DateTime.Now) { a.error = "用户账户已过期！"; return false; }
            // Only status 1 passes.
            if (user.status != 1) { a.error = "用户账户被禁用！"; return false; }
            // Blacklist and whitelist check on the client's IP and the request's device ID, using
            // the account's device rule.
            if(!user.otherinfo.ValidDevice(tmpClient.ip,q.deviceID)) { a.error = "用户账户设备被禁用！"; return false; }
            // The client version must pass the account's version blacklist, whitelist and rule
            // before any connection count is checked.
            if(!user.otherinfo.ValidVersion(q.version)) { a.error = "用户账户软件版本无权限！"; return false; }

            // Shared per-name record. It is reached only after all account-level checks pass.
            var userInfo = GetUserInfo(q.userName);
            userInfo.user = user;
            // The client is linked to the record even if the limit check below refuses it.
            tmpClient.user = userInfo;

            // -1 means no limit on connections.
            if (user.maxLimitCount != -1)
            {
                switch (user.checkRule)
                {
                    case ECheckRule.IP:
                        // The distinct-IP limit, as in the earlier versions.
                        if (userInfo.ipClientCount >= user.maxLimitCount && !userInfo.ContainsIP(tmpClient.ip))
                        {
                            a.error = "经IP检测,账户使用人数过多！"; return false;
                        }
                        break;
                    case ECheckRule.DeviceID:
                        // q has already been read above, so a client without a device ID takes the
                        // refusing branch here.
                        if (q!=null)
                        {
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                // Refused when the client object has no device ID.
                                a.error = "经设备ID检测,客户端设备ID无效！"; return false;
                            }
                        }
                        else
                        {
                            // Under a null q a missing ID would instead be logged and let through.
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                LORMELIN.Log.WarningFormat("经设备ID检测,特例情况V3(含)之前版本数据包首次认证时 设备ID 信息丢失!允许客户端: {0} ,用户: [{1}] 认证通过!", tmpClient.ip, tmpClient.userDescription);
                                break;
                            }
                        }
                        // The membership test uses the request's device ID. A device already bound
                        // may reconnect when the account is full.
                        if (userInfo.deviceIDClientCount >= user.maxLimitCount && !userInfo.ContainsDeviceID(q.deviceID))
                        {
                            a.error = "经设备ID检测,账户使用人数过多！"; return false;
                        }
                        break;
                    case ECheckRule.IPAndDeviceID:
                        // With a non-null q, as in the DeviceID case, an empty client device ID is
                        // refused.
                        if (q !=null)
                        {
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                // The combined rule requires a device ID.
                                a.error = "经IP与设备ID检测,客户端设备ID无效！"; return false;
                            }
                        }
                        else
                        {
                            // Null-q path: an empty ID is logged and accepted.
                            if (string.IsNullOrEmpty(tmpClient.deviceID))
                            {
                                LORMELIN.Log.WarningFormat("经IP与设备ID检测,特例情况V3(含)之前版本数据包首次认证时 设备ID 信息丢失!允许客户端: {0} ,用户: [{1}] 认证通过!", tmpClient.ip, tmpClient.userDescription);
                                break;
                            }
                        }
                        // Counts registered clients. A client already present, matched by
                        // IndexString, is still admitted when the account is full.
                        if (userInfo.clientCount >= user.maxLimitCount && !userInfo.Contains(tmpClient))
                        {
                            a.error = "经IP与设备ID检测,账户使用人数过多！"; return false;
                        }
                        break;
                    default:
                        // Unknown rule values refuse the login.
                        a.error = "检测规则无效！"; return false;
                }
            }

            // Written only on success, as a base-type copy of the account's extra settings.
            a.otherinfo = user.otherinfo.ToSCD_OtherInfo();

            // True means the client passed every check. Registering it with AddClient is left to
            // the caller.
            return true;
        }
        #endregion 验证客户端
    }
}
