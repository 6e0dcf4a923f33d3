// 替代缺失的 LORMELIN.IO: 程序旁的配置文件夹与 JSON 配置文件。
using System;
using System.IO;
using System.Text;
using LORMELIN.LitJson;

namespace LORMELIN.IO
{
    public static class Config
    {
        /// <summary>
        /// 默认配置文件夹: 程序旁的 Config 文件夹, 不存在时创建
        /// </summary>
        public static string DefaultConfigFolder()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// 默认配置文件夹中的 JSON 文件
    /// </summary>
    public class JsonFile<T> where T : class, new()
    {
        /// <summary>
        /// 配置
        /// </summary>
        public T config = new T();

        /// <summary>
        /// 文件路径
        /// </summary>
        public string path { get; private set; }

        /// <summary>
        /// 读取文件; 文件不存在或无效时以默认值开始并写出文件
        /// </summary>
        public bool Load(string fileName)
        {
            path = Path.Combine(Config.DefaultConfigFolder(), fileName);
            try
            {
                if (File.Exists(path))
                {
                    var obj = JsonMapper.ToObject<T>(File.ReadAllText(path, Encoding.UTF8));
                    if (obj != null)
                    {
                        config = obj;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ExceptionFormat("读取配置文件[{0}]异常: {1}", path, ex.Message);
            }
            config = new T();
            return Save();
        }

        /// <summary>
        /// 写回文件
        /// </summary>
        public bool Save()
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                File.WriteAllText(path, JsonMapper.ToJson(config, EToJsonSetting.ExportField | EToJsonSetting.Indented), Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                Log.ExceptionFormat("保存配置文件[{0}]异常: {1}", path, ex.Message);
                return false;
            }
        }
    }
}
