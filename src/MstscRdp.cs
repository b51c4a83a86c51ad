using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// 使用系统的 mstsc.exe 连接远程桌面
    /// </summary>
    public class MstscRdp
    {
        private const string RDP_FILE = "telvador.rdp";
        private const int CMDKEY_TIMEOUT = 5000;

        /// <summary>
        /// 正在运行的 mstsc 进程
        /// </summary>
        public static List<Process> RunningProcesses = new List<Process>();

        private string _ip;
        private int _port;
        private string _username;
        private string _password;
        private bool _enableAudio;
        private bool _enableUSB;
        private bool _enableClipboard;

        public MstscRdp(string ip, int port, string username, string password, bool enableAudio, bool enableUSB, bool enableClipboard)
        {
            _ip = ip;
            _port = port;
            _username = username;
            _password = password;
            _enableAudio = enableAudio;
            _enableUSB = enableUSB;
            _enableClipboard = enableClipboard;
        }

        public static void KillRunningProcess()
        {
            lock (RunningProcesses)
            {
                foreach (Process process in RunningProcesses)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception e)
                    {
                        LogWriter.WriteLog(Level.ERROR, "结束mstsc进程失败：" + e.Message);
                    }
                }
                RunningProcesses.Clear();
            }
        }

        /// <summary>
        /// 启动 mstsc：启动后调用 connected，无法启动时调用 disconnected，进程退出后调用 exited；
        /// 回调在事件发生的线程上执行
        /// </summary>
        public void Connect(Action connected, Action disconnected, Action exited)
        {
            Process process = new Process();
            try
            {
                string rdpFile = writeRdpFile();
                // mstsc 从凭据管理器读取密码
                cmdkey("/generic:TERMSRV/" + _ip + " /user:" + SpiceConnection.QuoteArgument(_username) + " /pass:" + SpiceConnection.QuoteArgument(_password));
                RegistryEditor.AuthenticationLevelOverride();
                RegistryEditor.AddLocalDevicesKey(_ip);

                process.StartInfo.FileName = "mstsc.exe";
                process.StartInfo.Arguments = "\"" + rdpFile + "\"";
                process.StartInfo.UseShellExecute = false;
                process.EnableRaisingEvents = true;
                process.Exited += (object sender, EventArgs e) =>
                {
                    lock (RunningProcesses)
                    {
                        RunningProcesses.Remove(process);
                    }
                    LogWriter.WriteLog(Level.INFO, "mstsc已退出：" + _ip + ":" + _port);
                    cleanUp();
                    exited();
                };
                process.Start();
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, "启动mstsc失败：" + e.Message);
                cleanUp();
                disconnected();
                return;
            }
            lock (RunningProcesses)
            {
                RunningProcesses.Add(process);
            }
            LogWriter.WriteLog(Level.INFO, "mstsc已启动，连接" + _ip + ":" + _port);
            connected();
        }

        /// <summary>
        /// 在程序目录写连接用的 .rdp 文件（与 mstsc 保存的一样为 UTF-16），返回其路径
        /// </summary>
        private string writeRdpFile()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("full address:s:" + _ip + ":" + _port);
            builder.AppendLine("username:s:" + _username);
            // 0 在本机播放声音，2 不播放
            builder.AppendLine("audiomode:i:" + (_enableAudio ? 0 : 2));
            builder.AppendLine("redirectclipboard:i:" + (_enableClipboard ? 1 : 0));
            builder.AppendLine("redirectdrives:i:" + (_enableUSB ? 1 : 0));
            if (_enableUSB)
            {
                builder.AppendLine("drivestoredirect:s:*");
            }
            builder.AppendLine("use multimon:i:" + (ConfigUtil.MultiMonitor ? 1 : 0));
            builder.AppendLine("session bpp:i:" + ConfigUtil.Color);
            builder.AppendLine("screen mode id:i:2");
            builder.AppendLine("prompt for credentials:i:0");
            builder.AppendLine("authentication level:i:0");

            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RDP_FILE);
            File.WriteAllText(path, builder.ToString(), Encoding.Unicode);
            return path;
        }

        /// <summary>
        /// 删除保存的密码和连接记录
        /// </summary>
        private void cleanUp()
        {
            cmdkey("/delete:TERMSRV/" + _ip);
            RegistryEditor.DeleteMstscRecord();
            RegistryEditor.DeleteAuthenticationLevel();
        }

        private static void cmdkey(string arguments)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("cmdkey.exe", arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                Process.Start(info).WaitForExit(CMDKEY_TIMEOUT);
            }
            catch (Exception e)
            {
                // 参数含密码，不写入日志
                LogWriter.WriteLog(Level.WARN, "cmdkey运行失败：" + e.GetType().Name);
            }
        }
    }
}
