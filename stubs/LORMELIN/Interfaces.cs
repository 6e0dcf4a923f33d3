// 替代缺失的 LORMELIN.Interfaces: 源码实现的接口。
namespace LORMELIN.Interfaces
{
    public interface IMerge
    {
        void Merge(object other);
    }

    public interface IMerge<T>
    {
        void Merge(T other);
    }

    public interface IRun
    {
        bool IsRunning();
    }

    public interface IStartup
    {
        bool Startup();
    }

    public interface IStop
    {
        void Stop();
    }

    public interface IToFriendlyString
    {
        string ToFriendlyString();
    }
}
