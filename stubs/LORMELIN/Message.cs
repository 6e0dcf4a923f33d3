// 替代缺失的 LORMELIN.Message: 消息依次交给已注册的监听者, 直到有监听者处理(返回值不是 No)。
using System;
using System.Collections.Generic;
using LORMELIN.Algorithms;

namespace LORMELIN.Message
{
    /// <summary>
    /// 消息处理结果
    /// </summary>
    public enum ReturnValue
    {
        /// <summary>
        /// 未处理, 交给下一个监听者
        /// </summary>
        No,
        /// <summary>
        /// 已处理
        /// </summary>
        Yes,
    }

    /// <summary>
    /// 消息
    /// </summary>
    public class Msg
    {
        public Enum id;
        public object value;

        public T EnumID<T>() => id is T t ? t : default(T);

        public T Value<T>() => value is T t ? t : default(T);
    }

    /// <summary>
    /// 消息监听者
    /// </summary>
    public interface IMsg
    {
        ReturnValue OnMsg(Msg msg);
    }

    /// <summary>
    /// 消息管理器
    /// </summary>
    public class MsgManager : InstanceClass<MsgManager>
    {
        readonly List<IMsg> listeners = new List<IMsg>();

        public void Register(IMsg listener)
        {
            lock (listeners)
            {
                if (!listeners.Contains(listener)) listeners.Add(listener);
            }
        }

        public void Unregister(IMsg listener)
        {
            lock (listeners)
            {
                listeners.Remove(listener);
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <returns>是否有监听者处理</returns>
        public bool SendMsg(Enum id, object value)
        {
            IMsg[] current;
            lock (listeners)
            {
                current = listeners.ToArray();
            }
            var msg = new Msg() { id = id, value = value };
            foreach (var listener in current)
            {
                if (listener.OnMsg(msg) != ReturnValue.No) return true;
            }
            return false;
        }
    }
}
