// 替代缺失的 LORMELIN.Algorithms: 单例、类型转换接口与别名规则。
namespace LORMELIN.Algorithms
{
    /// <summary>
    /// 单例: 每个类型一个实例, 首次使用时创建
    /// </summary>
    public class InstanceClass<T> where T : class, new()
    {
        static T _instance;
        static readonly object instanceLocker = new object();

        /// <summary>
        /// 实例
        /// </summary>
        public static T instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (instanceLocker)
                    {
                        if (_instance == null) _instance = new T();
                    }
                }
                return _instance;
            }
        }
    }

    /// <summary>
    /// 从输入类型转换为输出类型
    /// </summary>
    public interface IConvertFrom<TIn, TOut>
    {
        TOut ConvertFrom(TIn input);
    }

    /// <summary>
    /// 别名规则
    /// </summary>
    public enum EAliasRule
    {
        /// <summary>
        /// 只用名称
        /// </summary>
        Name,
        /// <summary>
        /// 只用别名
        /// </summary>
        Alias,
        /// <summary>
        /// 名称或别名
        /// </summary>
        NameOrAlias,
    }
}
