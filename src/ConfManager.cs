using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Telvador.Configuration
{
    /// <summary>
    /// 客户端配置管理类，配置保存在程序目录下的 telvador.conf 中，每行一项：key=value
    /// </summary>
    public class ConfManager
    {
        private const string CONFIG_FILE = "telvador.conf";

        private static ConfManager _manager;

        private readonly string _path;
        private readonly List<string> _lines;
        private readonly object _lock = new object();

        private ConfManager()
        {
            _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE);
            _lines = File.Exists(_path) ? File.ReadAllLines(_path, Encoding.UTF8).ToList() : new List<string>();
        }

        public static ConfManager GetManager()
        {
            if (_manager == null)
            {
                _manager = new ConfManager();
            }
            return _manager;
        }

        /// <summary>
        /// 读取配置项，未配置（不存在或值为空）时返回 null
        /// </summary>
        public string GetConfigItem(string key)
        {
            lock (_lock)
            {
                int index = indexOf(key);
                if (index < 0)
                {
                    return null;
                }
                string value = _lines[index].Substring(_lines[index].IndexOf('=') + 1).Trim();
                return value == "" ? null : value;
            }
        }

        /// <summary>
        /// 修改配置项并立即保存
        /// </summary>
        public void SetConfigItem(string key, string value)
        {
            lock (_lock)
            {
                int index = indexOf(key);
                string line = key + "=" + value;
                if (index < 0)
                {
                    _lines.Add(line);
                }
                else
                {
                    _lines[index] = line;
                }
                File.WriteAllLines(_path, _lines, new UTF8Encoding(false));
            }
        }

        private int indexOf(string key)
        {
            return _lines.FindIndex(line => !line.TrimStart().StartsWith("#")
                && line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim() == key);
        }
    }
}
