/*
 * Keeps the client's settings in static fields and mirrors them to the store returned by
 * ConfManager.GetManager(). InitializeConfigData fills every field once, parsing raw strings with
 * fallbacks and computing the MAC address, OS check and file version locally. It must run before
 * any property is read, or readers see null, 0 or false. Writable properties persist through
 * SetConfigItem only when the new value differs, storing booleans and ints as their ToString()
 * text, while read-only properties keep what was loaded at startup. The RDP control and the
 * desktop heartbeat manager read Color, Speed and DesktopHeartbeatInterval from here.
 */
using Telvador.Configuration;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Diagnostics;

namespace Telvador
{
    /**
     * 配置管理类
     */
    public class ConfigUtil
    {
        /// <summary>
        /// InitializeConfigData fills each field; setters update the field before writing it to the
        /// store, so readers see the new value even if the write throws.
        /// </summary>
        private static string _server;
        private static bool _autoConnect;
        private static bool _checkUpdate;
        private static bool _lockMode;
        private static bool _autoUnlock;
        private static bool _allowConnectionSetting;
        private static int _speed;
        private static int _color;
        private static int _vmPort;
        private static bool _autoRedirectUSB;
        private static bool _multiMonitor;
        private static int _loginTab;
        private static bool _keepAccount;
        private static bool _isXP;
        private static string _mac;
        private static string _username;
        private static string _version;
        private static string _protocol;
        private static bool _autoTerminalLogin;
        private static int _pingInterval;
        private static int _httpTimeout;
        private static bool _checkNetwork;
        private static string[] _externalAddresses;
        private static bool _autoStartup;
        private static bool _newlyUpdated;
        private static bool _firstlyRun;
        private static int _placeWebsocketPort;
        private static int _desktopHeartbeatInterval;
        private static string _terminalStatus;
        private static int _terminalStatusCheckInterval;
        private static string _classification;

        // configuration key
        private const string KEY_SERVER = "server";

        /// <summary>
        /// These constants name the items read in InitializeConfigData and written by the setters;
        /// changing one points both the read and the write at a different stored item.
        /// </summary>
        private const string KEY_AUTO_CONNECT = "autoConnect";

        private const string KEY_CHECK_UPDATE = "checkUpdate";

        private const string KEY_LOCK = "lock";

        private const string KEY_AUTO_UNLOCK = "autoUnlock";

        private const string KEY_ALLOW_CONNECTION_SETTING = "allowConnectionSetting";

        private const string KEY_PROTOCOL = "protocol";

        private const string KEY_SPEED = "speed";

        private const string KEY_COLOR = "color";

        private const string KEY_VM_PORT = "vmPort";

        private const string KEY_AUTO_REDIRECT_USB = "autoRedirectUSB";

        private const string KEY_MULTI_MONITOR = "multiMonitor";

        private const string KEY_KEEP_ACCOUNT = "keepAccount";

        private const string KEY_USERNAME = "username";

        private const string KEY_AUTO_TERMINAL_LOGIN = "autoTerminalLogin";

        private const string KEY_AUTO_USER_LOGIN = "autoUserLogin";

        private const string KEY_LOGIN_TAB = "loginTab";

        private const string KEY_HTTP_TIMEOUT = "httpTimeout";

        private const string KEY_PING_INTERVAL = "pingInterval";

        private const string KEY_EXTERNAL_ADDRESS = "externalAddress";

        private const string KEY_CHECK_NETWORK = "checkNetwork";

        private const string KEY_AUTO_STARTUP = "autoStartup";

        private const string KEY_NEWLY_UPDATED = "newlyUpdated";

        private const string KEY_FIRSTLY_RUN = "firstlyRun";

        private const string KEY_PLACE_WEBSOCKET_PORT = "placeWebsocketPort";

        private const string KEY_DESKTOP_HEARTBEAT_INTERVAL = "desktopHeartbeatInteval";

        private const string KEY_TERMINAL_STATUS = "terminalStatus";

        private const string KEY_TERMINAL_STATUS_CHECK_INTERVAL = "terminalStatusCheckInterval";

        private const string KEY_CLASSIFICATION = "classification";


        public static string Server
        {
            get { return _server; }
            set
            {
                // Uses string equality, so only a real change reaches the store; assigning null
                // passes null to SetConfigItem.
                if (_server != value)
                {
                    _server = value;
                    ConfManager.GetManager().SetConfigItem(KEY_SERVER, _server);
                }
            }

        }

        public static bool AutoConnect
        {
            get { return _autoConnect; }
            set
            {
                if (_autoConnect != value)
                {
                    _autoConnect = value;
                    // Booleans are stored as "True" or "False", the text bool.ToString() produces;
                    // InitializeConfigData reads them back through Utils.ParseStringToBool.
                    ConfManager.GetManager().SetConfigItem(KEY_AUTO_CONNECT, _autoConnect.ToString());
                }
            }
        }

        public static bool CheckUpdate
        {
            get { return _checkUpdate; }
            set
            {
                if (_checkUpdate != value)
                {
                    _checkUpdate = value;
                    ConfManager.GetManager().SetConfigItem(KEY_CHECK_UPDATE, _checkUpdate.ToString());
                }
            }
        }

        public static bool IsCheckNetwork
        {
            get { return _checkNetwork; }
            set
            {
                if (_checkNetwork != value)
                {
                    _checkNetwork = value;
                    ConfManager.GetManager().SetConfigItem(KEY_CHECK_NETWORK, _checkNetwork.ToString());
                }
            }
        }

        public static bool LockMode
        {
            get { return _lockMode; }
            set
            {
                if (_lockMode != value)
                {
                    _lockMode = value;
                    ConfManager.GetManager().SetConfigItem(KEY_LOCK, _lockMode.ToString());
                }
            }
        }

        public static bool AutoUnlock
        {
            get { return _autoUnlock; }
            set
            {
                if (_autoUnlock != value)
                {
                    _autoUnlock = value;
                    ConfManager.GetManager().SetConfigItem(KEY_AUTO_UNLOCK, _autoUnlock.ToString());
                }
            }
        }

        public static bool AllowConnectionSetting
        {
            get { return _allowConnectionSetting; }
            set
            {
                if (_allowConnectionSetting != value)
                {
                    _allowConnectionSetting = value;
                    ConfManager.GetManager().SetConfigItem(KEY_ALLOW_CONNECTION_SETTING, _allowConnectionSetting.ToString());
                }
            }
        }

        public static bool AutoStartup
        {
            get { return _autoStartup; }

            set
            {
                if (_autoStartup != value)
                {
                    _autoStartup = value;
                    ConfManager.GetManager().SetConfigItem(KEY_AUTO_STARTUP, _autoStartup.ToString());
                }
                // Unlike the other setters, this applies the autostart registration on every
                // assignment, even when the value is unchanged and nothing is persisted.
                RegistryEditor.SetAutoStart(_autoStartup);
            }
        }

        public static string Protocol
        {
            get { return _protocol; }
            set
            {
                if (_protocol != value)
                {
                    _protocol = value;
                    ConfManager.GetManager().SetConfigItem(KEY_PROTOCOL, _protocol);
                }
            }
        }

        /// <summary>
        /// AxRdpControl6.SetParameters reads this to choose its performance flags; it is loaded
        /// within 0 to 2.
        /// </summary>
        public static int Speed
        {
            get { return _speed; }
            set
            {
                if (_speed != value)
                {
                    _speed = value;
                    ConfManager.GetManager().SetConfigItem(KEY_SPEED, _speed.ToString());
                }
            }
        }

        /// <summary>
        /// AxRdpControl6 uses this as the colour depth; after loading it is always 16, 24 or 32.
        /// </summary>
        public static int Color
        {
            get { return _color; }
            set
            {
                if (_color != value)
                {
                    _color = value;
                    ConfManager.GetManager().SetConfigItem(KEY_COLOR, _color.ToString());
                }
            }
        }

        public static int VmPort
        {
            get { return _vmPort; }
            set
            {
                if (_vmPort != value)
                {
                    _vmPort = value;
                    ConfManager.GetManager().SetConfigItem(KEY_VM_PORT, _vmPort.ToString());
                }
            }
        }

        public static bool AutoRedirectUSB
        {
            get { return _autoRedirectUSB; }
            set
            {
                if (_autoRedirectUSB != value)
                {
                    _autoRedirectUSB = value;
                    ConfManager.GetManager().SetConfigItem(KEY_AUTO_REDIRECT_USB, _autoRedirectUSB.ToString());
                }
            }
        }

        public static bool MultiMonitor
        {
            get { return _multiMonitor; }
            set
            {
                if (_multiMonitor != value)
                {
                    _multiMonitor = value;
                    ConfManager.GetManager().SetConfigItem(KEY_MULTI_MONITOR, _multiMonitor.ToString());
                }
            }
        }

        public static bool KeepAccount
        {
            get { return _keepAccount; }
            set
            {
                if (_keepAccount != value)
                {
                    _keepAccount = value;
                    ConfManager.GetManager().SetConfigItem(KEY_KEEP_ACCOUNT, _keepAccount.ToString());
                }
            }
        }

        public static bool AutoTerminalLogin
        {
            get { return _autoTerminalLogin; }
            set
            {
                if (_autoTerminalLogin != value)
                {
                    _autoTerminalLogin = value;
                    ConfManager.GetManager().SetConfigItem(KEY_AUTO_TERMINAL_LOGIN, _autoTerminalLogin.ToString());
                }
            }
        }

        /// <summary>
        /// Loaded within 0 and 1, with 0 as fallback.
        /// </summary>
        public static int LoginTab
        {
            get { return _loginTab; }
            set
            {
                if (_loginTab != value)
                {
                    _loginTab = value;
                    ConfManager.GetManager().SetConfigItem(KEY_LOGIN_TAB, _loginTab.ToString());
                }
            }
        }

        public static string Username
        {
            get { return _username; }
            set
            {
                if (_username != value)
                {
                    _username = value;
                    ConfManager.GetManager().SetConfigItem(KEY_USERNAME, _username);
                }
            }
        }

        /// <summary>
        /// Read-only: it is loaded once by InitializeConfigData and has no setter and no
        /// persistence.
        /// </summary>
        public static int HttpTimeout
        {
            get { return _httpTimeout; }
        }

        public static int PingInterval
        {
            get { return _pingInterval; }
        }

        /// <summary>
        /// Never null after InitializeConfigData; a missing item gives an empty array.
        /// </summary>
        public static string[] ExternalAddresses
        {
            get { return _externalAddresses; }
        }

        /// <summary>
        /// True when the OS major version is below 6.
        /// </summary>
        public static bool IsXP
        {
            get { return _isXP; }
        }

        /// <summary>
        /// Colon-separated when a 12-character address was found; otherwise it holds the raw,
        /// possibly empty, text from getMacAddress.
        /// </summary>
        public static string MAC
        {
            get { return _mac; }
        }

        public static string Version
        {
            get { return _version; }
        }

        /// <summary>
        /// 客户端是否是刚更新安装完
        /// 
        /// 更新安装存在失败的可能，失败会回滚安装之前的状态，确保用户可正常使用；
        /// 通过该标记让客户端自检版本号，以查明是否更新成功；
        /// 第一次运行客户端更新进程获取是否更新成功的结果，并将NewlyUpdated置为false。
        /// </summary>
        public static bool NewlyUpdated
        {
            get { return _newlyUpdated; }
            set
            {
                if (_newlyUpdated != value)
                {
                    _newlyUpdated = value;
                    ConfManager.GetManager().SetConfigItem(KEY_NEWLY_UPDATED, _newlyUpdated.ToString());
                }
            }
        }

        /// <summary>
        /// 是否是第一次运行客户端
        /// </summary>
        public static bool FirstlyRun
        {
            get { return _firstlyRun; }
            set
            {
                if (_firstlyRun != value)
                {
                    _firstlyRun = value;
                    ConfManager.GetManager().SetConfigItem(KEY_FIRSTLY_RUN, _firstlyRun.ToString());
                }
            }
        }

        /// <summary>
        /// 网吧模式下远程管理网页推送命令使用的websocket通信端口
        /// </summary>
        public static int PlaceWebsocketPort
        {
            // Loaded within 0 to 65535, with 8080 as fallback.
            get { return _placeWebsocketPort; }
        }

        public static string Classification
        {
            get { return _classification; }
            set
            {
                if (_classification != value)
                {
                    _classification = value;
                    ConfManager.GetManager().SetConfigItem(KEY_CLASSIFICATION, _classification);
                }
            }
        }

        /// <summary>
        /// 云桌面发送心跳的间隔时间
        /// </summary>
        public static int DesktopHeartbeatInterval
        {
            // DesktopHeartbeatManager reads this once when it builds its timer.
            get { return _desktopHeartbeatInterval; }
        }

        /**
         * 获取终端的Mac地址
         * 
         * 兼容开启wifi热点产生的虚拟网卡
         * 
         * @return Mac
         */
        private static string getMacAddress()
        {
            // Two candidates are tracked: the pick among Ethernet adapters, and a second pick
            // among the other adapters that pass the filter.
            string wifi = "";
            string ethernet = "";
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                //避免选择了虚拟网卡导致的接口无效
                if (nic.Name.ToLower().Contains("virtual")
                    || nic.Description.ToLower().Contains("virtual")
                    || nic.Name.ToLower().Contains("bluetooth")
                    || nic.Description.ToLower().Contains("bluetooth")
                    || nic.Description.ToLower().Contains("hosted network")
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    // Adapters whose name or description contains virtual, bluetooth or hosted
                    // network, and all loopback and tunnel interfaces, are skipped entirely.
                    continue;
                }

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    // string.Compare(current, new) <= 0 replaces the pick whenever the new address
                    // sorts at or after it, so the last-sorting Ethernet address wins. An Ethernet
                    // address that sorts before the current pick falls through to the second
                    // candidate.
                    if (string.Compare(ethernet, nic.GetPhysicalAddress().ToString()) <= 0
                        || ethernet == "")
                    {
                        ethernet = nic.GetPhysicalAddress().ToString();
                        continue;
                    }
                }
                
                // The second candidate follows the same rule, so the address that sorts last wins.
                if (string.Compare(wifi, nic.GetPhysicalAddress().ToString()) <= 0
                    || wifi == "")
                {
                    wifi = nic.GetPhysicalAddress().ToString();
                }
            }
            // An Ethernet address takes priority; a 12-character address such as 001A2B3C4D5E
            // becomes 00:1A:2B:3C:4D:5E.
            if (ethernet.Length == 12)
            {
                ethernet = string.Format("{0}:{1}:{2}:{3}:{4}:{5}", ethernet.Substring(0, 2), ethernet.Substring(2, 2), ethernet.Substring(4, 2), ethernet.Substring(6, 2), ethernet.Substring(8, 2), ethernet.Substring(10, 2));
                return ethernet;
            }
            else if (wifi.Length == 12)
            {
                wifi = string.Format("{0}:{1}:{2}:{3}:{4}:{5}", wifi.Substring(0, 2), wifi.Substring(2, 2), wifi.Substring(4, 2), wifi.Substring(6, 2), wifi.Substring(8, 2), wifi.Substring(10, 2));
                
            }
            // When neither candidate has 12 characters, the unformatted second candidate is
            // returned, which is an empty string if no adapter passed the filter.
            return wifi;
        }

        /// <summary>
        /// 终端对网吧的终端状态做本地临时缓存
        /// </summary>
        public static string TerminalStatus
        {
            get { return _terminalStatus; }
            set
            {
                if (_terminalStatus != value)
                {
                    _terminalStatus = value;
                    ConfManager.GetManager().SetConfigItem(KEY_TERMINAL_STATUS, _terminalStatus);
                }
            }
        }

        /// <summary>
        /// 终端状态检测间隔时间
        /// </summary>
        public static int TerminalStatusCheckInterval
        {
            get { return _terminalStatusCheckInterval; }
        }

        /**
         * 初始化本地配置项
         */
        public static void InitializeConfigData()
        {
            // Computed locally on every start rather than read from the store.
            _mac = getMacAddress();

            // A major version of 5 gives true; 6 or later gives false.
            _isXP = Environment.OSVersion.Version.Major >= 6 ? false : true;

            // FileVersion of the file that holds the executing assembly.
            _version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;


            ConfManager config = ConfManager.GetManager();

            // After the raw string come a lower bound, an upper bound and a fallback; here they
            // are 5000, 60000 and 20000.
            _httpTimeout = Utils.ParseStringToInt(config.GetConfigItem(KEY_HTTP_TIMEOUT), 5000, 60000, 20000);
            _pingInterval = Utils.ParseStringToInt(config.GetConfigItem(KEY_PING_INTERVAL), 3000, 30000, 15000);
            // The upper bound is 15 * 60 * 1000 = 900000 and the fallback is 300 * 1000 = 300000.
            _desktopHeartbeatInterval = Utils.ParseStringToInt(config.GetConfigItem(KEY_DESKTOP_HEARTBEAT_INTERVAL), 1000, 15 * 60 * 1000, 300 * 1000);
            string externalAddress = config.GetConfigItem(KEY_EXTERNAL_ADDRESS);
            // A missing item gives an empty array, but an empty string gives an array holding one
            // empty string, because Split always returns at least one element.
            _externalAddresses = (externalAddress == null ? new string[0] : externalAddress.Split(','));

            _newlyUpdated = Utils.ParseStringToBool(config.GetConfigItem(KEY_NEWLY_UPDATED), false);
            _firstlyRun = Utils.ParseStringToBool(config.GetConfigItem(KEY_FIRSTLY_RUN), false);

            _placeWebsocketPort = Utils.ParseStringToInt(config.GetConfigItem(KEY_PLACE_WEBSOCKET_PORT), 0, 65535, 8080);

            _loginTab = Utils.ParseStringToInt(config.GetConfigItem(KEY_LOGIN_TAB), 0, 1, 0);
            _autoTerminalLogin = Utils.ParseStringToBool(config.GetConfigItem(KEY_AUTO_TERMINAL_LOGIN), false);
            // Text items such as username, server, classification and terminal status are taken as
            // stored and may be null when absent.
            _username = config.GetConfigItem(KEY_USERNAME);
            _keepAccount = Utils.ParseStringToBool(config.GetConfigItem(KEY_KEEP_ACCOUNT), false);
            _server = config.GetConfigItem(KEY_SERVER);
            // Defaults differ by item: AutoConnect, CheckUpdate, CheckNetwork, AutoUnlock,
            // AllowConnectionSetting and MultiMonitor fall back to true, and the other flags fall
            // back to false.
            _autoConnect = Utils.ParseStringToBool(config.GetConfigItem(KEY_AUTO_CONNECT), true);
            _checkUpdate = Utils.ParseStringToBool(config.GetConfigItem(KEY_CHECK_UPDATE), true);
            _checkNetwork = Utils.ParseStringToBool(config.GetConfigItem(KEY_CHECK_NETWORK), true);
            _lockMode = Utils.ParseStringToBool(config.GetConfigItem(KEY_LOCK), false);
            _autoUnlock = Utils.ParseStringToBool(config.GetConfigItem(KEY_AUTO_UNLOCK), true);
            _allowConnectionSetting = Utils.ParseStringToBool(config.GetConfigItem(KEY_ALLOW_CONNECTION_SETTING), true);
            _autoStartup = Utils.ParseStringToBool(config.GetConfigItem(KEY_AUTO_STARTUP), false);
            _classification = config.GetConfigItem(KEY_CLASSIFICATION);
            // The autostart registration is reapplied from the stored flag on each start.
            RegistryEditor.SetAutoStart(_autoStartup);

            string protocol = config.GetConfigItem(KEY_PROTOCOL);
            // Only the exact strings rdp, mstsc and spice are kept. Spice also needs
            // SpiceConnection.GetComponentPath() to be non-null, and every other case, null
            // included, becomes auto.
            if (protocol == "rdp")
            {
                _protocol = "rdp";
            }
            else if (protocol == "mstsc")
            {
                _protocol = "mstsc";
            }
            else if (protocol == "spice"
                && SpiceConnection.GetComponentPath() != null)
            {
                _protocol = "spice";
            }
            else
            {
                _protocol = "auto";
            }

            string color = config.GetConfigItem(KEY_COLOR);
            // "16" and "24" are kept; any other text, null included, gives 32.
            if (color == "16")
            {
                _color = 16;
            }
            else if (color == "24")
            {
                _color = 24;
            }
            else
            {
                _color = 32;
            }

            // Speed is bounded to 0 through 2, and its fallback of 2 is the value AxRdpControl6
            // handles in its default branch.
            _speed = Utils.ParseStringToInt(config.GetConfigItem(KEY_SPEED), 0, 2, 2);

            // The port is bounded to 0 through 65535, with 3389 as fallback.
            _vmPort = Utils.ParseStringToInt(config.GetConfigItem(KEY_VM_PORT), 0, 65535, 3389);
            _autoRedirectUSB = Utils.ParseStringToBool(config.GetConfigItem(KEY_AUTO_REDIRECT_USB), false);
            _multiMonitor = Utils.ParseStringToBool(config.GetConfigItem(KEY_MULTI_MONITOR), true);

            _terminalStatus = config.GetConfigItem(KEY_TERMINAL_STATUS);
            // The upper bound is 10 * 1000 * 60 * 1000 = 600,000,000, which still fits in an int;
            // the fallback is 60,000.
            _terminalStatusCheckInterval = Utils.ParseStringToInt(config.GetConfigItem(KEY_TERMINAL_STATUS_CHECK_INTERVAL), 10 * 1000, 10 * 1000 * 60 * 1000, 60 * 1000);

        }

        /// <summary>
        /// 用于验证客户端是否是锁定启动
        /// </summary>
        public static void SetLockMode(bool isLock)
        {
            // Changes only the in-memory value; unlike the LockMode setter, it writes nothing to
            // the store.
            _lockMode = isLock;
        }

        /// <summary>
        /// 用于方法验证锁定程序使用的配置
        /// </summary>
        public static bool GetConfigLockMode()
        {
            // Reads the stored item directly, bypassing the cached field, and falls back to true
            // where InitializeConfigData falls back to false.
            return Utils.ParseStringToBool(ConfManager.GetManager().GetConfigItem(KEY_LOCK), true);
        }
    }
}
