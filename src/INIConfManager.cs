using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Telvador.Configuration
{
    /// <summary>
    /// 远程桌面页面快捷程序配置，读写程序目录下的 shortcut.ini
    /// 每个节为一个程序：path 为启动路径（参数以“|”分隔），icon 为图标，pid 为已启动的进程ID
    /// </summary>
    public class INIConfManager
    {
        private const string INI_FILE = "shortcut.ini";

        private static INIConfManager _manager;

        private readonly string _path;
        private readonly List<string> _lines;
        private readonly object _lock = new object();

        private INIConfManager()
        {
            _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, INI_FILE);
            _lines = File.Exists(_path) ? File.ReadAllLines(_path, Encoding.UTF8).ToList() : new List<string>();
        }

        public static INIConfManager GetManager()
        {
            if (_manager == null)
            {
                _manager = new INIConfManager();
            }
            return _manager;
        }

        /// <summary>
        /// 所有节及其键值：节名 -> (键 -> 值)
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetAllData()
        {
            var data = new Dictionary<string, Dictionary<string, string>>();
            lock (_lock)
            {
                Dictionary<string, string> section = null;
                foreach (string raw in _lines)
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        string name = line.Substring(1, line.Length - 2).Trim();
                        if (!data.TryGetValue(name, out section))
                        {
                            section = new Dictionary<string, string>();
                            data.Add(name, section);
                        }
                    }
                    else if (section != null && line.Contains("=") && !line.StartsWith(";") && !line.StartsWith("#"))
                    {
                        int index = line.IndexOf('=');
                        section[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// 读取配置项，不存在时返回 null
        /// </summary>
        public string GetConfigItem(string section, string key)
        {
            Dictionary<string, string> items;
            string value;
            if (GetAllData().TryGetValue(section, out items) && items.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// 写入配置项并立即保存，节或键不存在时添加
        /// </summary>
        public void WriteConfigItem(string section, string key, string value)
        {
            lock (_lock)
            {
                int sectionIndex = _lines.FindIndex(line => line.Trim() == "[" + section + "]");
                if (sectionIndex < 0)
                {
                    _lines.Add("[" + section + "]");
                    sectionIndex = _lines.Count - 1;
                }
                int index = sectionIndex + 1;
                for (; index < _lines.Count && !_lines[index].Trim().StartsWith("["); index++)
                {
                    string line = _lines[index].Trim();
                    if (line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim() == key)
                    {
                        _lines[index] = key + "=" + value;
                        File.WriteAllLines(_path, _lines, new UTF8Encoding(false));
                        return;
                    }
                }
                _lines.Insert(index, key + "=" + value);
                File.WriteAllLines(_path, _lines, new UTF8Encoding(false));
            }
        }
    }
}
