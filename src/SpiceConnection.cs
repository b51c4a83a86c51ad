using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// 开启Spice客户端连接服务器的一个程序，通过传送参数的方式来控制连接参数
    /// </summary>
    public class SpiceConnection
    {
        /// <summary>
        /// Spice客户端启动程序
        /// </summary>
        public const string SPICE_EXE = "TelvadorSpiceClient.exe";
        public const string SPICE_PROCESS = "TelvadorSpiceClient";

        /// <summary>
        /// Spice协议服务器IP地址（可以是域名&IP）
        /// </summary>
        public string Host { get; set; }        //spice服务器IP、域名

        /// <summary>
        /// Spice协议服务器端口号
        /// </summary>
        public int Port { get; set; }           //spice服务器端口

        /// <summary>
        /// 连接虚拟桌面用的websocket id
        /// </summary>
        public string Id { get; set; }           //websocket中的id

        /// <summary>
        /// Spice协议安全服务器端口号
        /// </summary>
        public int SecurePort { get; set; }     //加密的端口

        /// <summary>
        /// 连接密码 未知用处
        /// </summary>
        public string Passwd { get; set; }      //spice访问的时候，需要的密码（未知用处）

        /// <summary>
        /// Spice客户端连接是否全屏
        /// </summary>
        public bool FullScreen { get; set; }    //spice是否全屏显示

        /// <summary>
        /// 虚拟桌面名字
        /// </summary>
        public string Name { get; set; }        //虚拟机的名称

        /// <summary>
        /// 连接虚拟桌面操作系统密码，会在连接的操作系统上自动触发密码输入
        /// </summary>
        public string OS_Passwd { get; set; }       //操作系统的密码，应用于windows操作系统上，会自动输入在密码框里，linux未知

        /// <summary>
        /// 是否开启USB共享，一旦开启，本地USB可以在远程桌面上使用
        /// </summary>
        public bool EnableUsbRedir { get; set; }    //usb重定向（映射），远程端的其他机器可以直接使用本地打印机等设备

        /// <summary>
        /// 自动共享新插入的USB设备
        /// </summary>
        public bool AutoUsbRedir { get; set; }      //相对EnableUsbRedir而言 - auto-usbredir  自动usb重定向

        /// <summary>
        /// 是否开启声音共享
        /// </summary>
        public bool EnableAudio { get; set; }       //是否开启声音（需要虚拟桌面内一致开启声音设备）

        /// <summary>
        /// 是否开启剪贴板共享
        /// </summary>
        public bool EnableClipboardRedir { get; set; }      //是否开启剪贴板共享 - auto-clipboard         自动剪贴板（mac转到windows需要-ctrl-v）

        /// <summary>
        /// 是否开启智能卡共享
        /// </summary>
        public bool EnableSmartcard { get; set; }    //是否开启智能卡共享 - spice-smartcard

        /// <summary>
        /// 是否开启窗口大小随着VDR调整分辨率
        /// </summary>
        public bool EnableResizeGuest { get; set; }    //是否开启窗口大小随着VDR调整分辨率 - resize-guest 开启，全屏或不全屏，鼠标落下时，自动调整远程桌面到合适大小

        /// <summary>
        /// 色彩深度 [16|32|24]
        /// </summary>
        public int ColorDepth { get; set; }     //划图色彩深度 16 32 24

        /// <summary>
        /// 桌面特效 - 划图加速 speed  speed 0 最高级划图 speed 1 一般划图，speed 2 比较低级划图
        /// </summary>
        public int DisplayEffects { get; set; }  //显示效果：致能全效，致能急速（禁用桌面特效）

        /// <summary>
        /// manual set by server file
        /// </summary>
        public int CacheSize;   //Size of gui-cache-size for 2d-display  default set 128 MBytes ( virtual memory + Ram )

        /// <summary>
        /// manual set by server file
        /// </summary>
        public SpicePreferredCompression PreferredCompression; // see help      defatul set auto-glz

        public event ReadRedirectDataHandler OnReadStandardError;

        public event EventHandler OnProcessExited;

        public SpiceConnection(string ip,int port,string id,string name = "Telvador-Cloud-Desktop", string os_passwd = null)
        {
            Host = ip;
            Port = port;
            Id = id;
            Name = name;
            OS_Passwd = os_passwd;

            SecurePort = -1;
            Passwd = null;

            FullScreen = true;
            EnableUsbRedir = true;
            AutoUsbRedir  = true;
            EnableAudio = true;
            EnableClipboardRedir = true;
            EnableSmartcard = false;
            EnableResizeGuest = true;

            ColorDepth = ConfigUtil.Color;
            DisplayEffects = ConfigUtil.Speed;

            CacheSize = -1;
            PreferredCompression = SpicePreferredCompression.AUTO;
        }


        public string GenerateCommandLineArgs()
        {
            string display = "--spice-disable-effects=";
            // 0 disables all effects, 1 disables font smoothing and animation, and any other value
            // emits no option.
            if (DisplayEffects == 0)
            {
                display += "all";
            }
            else if (DisplayEffects == 1)
            {
                display += "font-smooth,animation";
            }
            else
            {
                display = "";
            }

            string compression = "--spice-preferred-compression=";
            if (PreferredCompression == SpicePreferredCompression.AUTO)
            {
                compression = "";
            }
            else
            {
                // The order must match the SpicePreferredCompression enum values, since the cast
                // is used as the index. AUTO is handled above and emits nothing.
                string[] compressionNames = {"auto-glz","auto-lz", "quic","glz","lz","off"};
                compression += compressionNames[(int)PreferredCompression];
            }


            // Empty entries still get joined, which leaves extra spaces. Values that may contain
            // spaces or quotes go through QuoteArgument.
            string[] commands = {
                                  QuoteArgument("--host=" + Host)
                                , "--port=" + Port
                                , SecurePort >= 0 ? "--secure-port=" + SecurePort : ""
                                , string.IsNullOrEmpty(Passwd) ? "" : QuoteArgument("--password=" + Passwd)
                                , FullScreen ? "--full-screen" : ""
                                , QuoteArgument("--title=" + Name)
                                , string.IsNullOrEmpty(OS_Passwd) ? "" : QuoteArgument("--os-password=" + OS_Passwd)
                                , string.IsNullOrEmpty(Id) ? "" : QuoteArgument("--vm-id=" + Id)
                                , EnableUsbRedir ? "" : "--spice-disable-usbredir"
                                , AutoUsbRedir ? "--auto-usbredir" : ""
                                , EnableClipboardRedir ? "--auto-clipboard" : ""
                                , EnableResizeGuest ? "--resize-guest" : ""
                                , EnableAudio ? "" : "--spice-disable-audio"
                                , EnableSmartcard ? "--spice-smartcard" : ""
                                , "--spice-color-depth="+ColorDepth
                                , CacheSize > 0 ? "--spice-cache-size="+CacheSize : ""
                                , display
                                , compression
                                };
            return String.Join(" ", commands);
        }

        /// <summary>
        /// 按照Windows命令行解析规则为单个参数加引号，保证其作为一个整体传递
        /// </summary>
        internal static string QuoteArgument(string arg)
        {
            // Arguments that are non-empty and free of whitespace and quotes are passed through as
            // they are. An empty argument becomes "" so it still counts as one argument.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are counted rather than copied, because their meaning depends on
                // whether a quote follows.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote. For
                    // example, a\" becomes a\\\" inside the quotes.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }


        public SpiceStatus Connect()
        {
            
            SpiceStatus status = SpiceStatus.SUCCESS;

            try
            {
                Process p = new Process();
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = SpiceConnection.SPICE_EXE,
                    Arguments = GenerateCommandLineArgs()
                };

                Console.WriteLine(p.StartInfo.FileName);

                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                // Only stderr is read asynchronously, through BeginErrorReadLine. stdout and stdin
                // are redirected but not consumed here.
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.ErrorDataReceived += new DataReceivedEventHandler(OnReadStandardError.Invoke);
                p.Exited += new EventHandler(OnProcessExited.Invoke);
                // Exited is raised only when EnableRaisingEvents is true, and that must be set
                // before Start.
                p.EnableRaisingEvents = true;
                p.Start();
                p.BeginErrorReadLine();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // Any failure to start, including a missing executable, is reported as UNKNOWN and
                // logged, not thrown.
                status = SpiceStatus.UNKNOWN;
            }

            LogWriter.WriteLog(Level.INFO, "spice启动" + Host + ":"+Port + " "+status);

            return status;
        }

        /// <summary>
        /// Returns null when the client executable is not next to the application.
        /// </summary>
        public static string GetComponentPath()
        {
            string spice_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SPICE_EXE);
            if (!File.Exists(spice_path))
            {
                return null;
            }
            return spice_path;
        }
    }
}
