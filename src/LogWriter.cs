using System;
using System.IO;

namespace Telvador.Log
{
    public enum Level
    {
        DEBUG,
        INFO,
        WARN,
        ERROR
    }

    /// <summary>
    /// 日志记录类，按天写入程序目录下 log 文件夹中的日志文件
    /// </summary>
    public class LogWriter
    {
        private const string LOG_DIRECTORY = "log";

        private static readonly object _lock = new object();

        public static void WriteLog(Level level, string message)
        {
            DateTime now = DateTime.Now;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", now, level, message);
            try
            {
                string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LOG_DIRECTORY);
                lock (_lock)
                {
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(Path.Combine(directory, now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                // 日志写入失败不影响程序运行
                Console.WriteLine(line + " (" + e.Message + ")");
            }
        }
    }
}
