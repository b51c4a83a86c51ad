using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;

using AxMSTSCLib;
using System.ComponentModel;
using WebSocketProxy;
using Telvador.Log;

namespace Telvador {
    /// <summary>
    /// Change notifications are raised only for Ip, Status and Loading, so bindings to any other
    /// property will not refresh when it changes.
    /// </summary>
    public class Desktop : INotifyPropertyChanged {

        public event PropertyChangedEventHandler PropertyChanged;
        public event ConnectedEventHandler Connected;
        public event DisconnectedEventHandler Disconnected;
        public event ReconnectSpiceEventHandler ReconnectSpice;
        public event RebootEventHandler Reboot;

        /// <summary>
        /// Milliseconds the embedded RDP control may take to connect before onConnectTimeout tears
        /// it down; 15000 is 15 seconds.
        /// </summary>
        private const int CONNECT_TIMEOUT = 15000;
        /// <summary>
        /// Directory restored after a SPICE session. It is taken from AppDomain BaseDirectory, not
        /// from the current directory at the time the session starts.
        /// </summary>
        private string _currentDirectory;
        /// <summary>
        /// Created fresh for each gateway connection. Every Close call checks _rdGateway rather
        /// than this field.
        /// </summary>
        private GatewayProxy _gatewayProxy;
        private WebSocketProxy.WebSocketProxy _webSocketProxy;
        private string _status;
        private string _ip;
        private bool _loading;
        /// <summary>
        /// Null means no SPICE console is known, and GetConnectProtocol picks SPICE only when this
        /// is set.
        /// </summary>
        private string _spiceConsoleUrl = null;
        /// <summary>
        /// Kept across calls: connectRdp and connectMstsc overwrite it only with a non-null
        /// gateway, so a later Connect() without one still reuses the earlier gateway.
        /// </summary>
        private Gateway _rdGateway = null;
        private Protocol _defaultProtocol;
        private bool _enableUSB;
        private bool _enableClipboard;
        private bool _enableAudio;

        public string Id { get; set; }

        public string Name { get; set; }

        public string Ip {
            get {
                return _ip;
            }
            set {
                if (_ip != value) {
                    _ip = value;
                    onPropertyChanged("Ip"); 
                }
            }
        }

        public int VmPort { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string OSType { get; set; }

        public DesktopType DesktopType { get; set; }

        public int ImageSchemeId { get; set; }

        public bool IsSpiceConnected { get; set; }

        public bool IsMstscConnected { get; set; }

        public string SpiceConsoleUrl {
            get {
                return _spiceConsoleUrl;
            }
            set {
                _spiceConsoleUrl = value;
            }
        }

        public Protocol DefaultProtocol {
            get {
                return _defaultProtocol;
            }
            set {
                _defaultProtocol = value;
            }
        }
        
        public bool EnableUSB {
            get {
                return _enableUSB;
            }
            set {
                _enableUSB = value;
            }
        }

        public bool EnableAudio {
            get {
                return _enableAudio;
            }
            set {
                _enableAudio = value;
            }
        }

        public bool EnableClipboard {
            get {
                return _enableClipboard;
            }
            set {
                _enableClipboard = value;
            }
        }

        /// <summary>
        /// Assigned only by connectRdp. Disconnect and Show dereference it, so they assume the RDP
        /// route was used.
        /// </summary>
        public AxRdpControl AxRdp { get; set; }

        public string Status {
            get {
                return _status;
            }
            set {
                if (_status != value) {
                    _status = value;
                    onPropertyChanged("Status"); 
                }
            }
        }

        public bool Loading {
            get {
                return _loading;
            }
            set {
                if (_loading != value) {
                    _loading = value;
                    onPropertyChanged("Loading");
                }
            }
        }

        /// <summary>
        /// One-shot connect timer created by connectRdp. Whichever of connect, disconnect or
        /// timeout fires first disposes it.
        /// </summary>
        public Timer Timer { get; set; }

        public int TimerCount { get; set; }

        /// <summary>
        /// status and name must be non-null, because both are lowercased without a check.
        /// </summary>
        public Desktop(string id, string ip, string name, string username, string password, string status) {
            this.Username = username;
            this.Password = password;
            this.Id = id;
            this.Ip = ip;
            this.Name = name;
            this._enableUSB = true;
            this._enableClipboard = true;
            this._enableAudio = true;
            this._defaultProtocol = Protocol.RDP;
            this._spiceConsoleUrl = null;
            this.VmPort = ConfigUtil.VmPort;
            this.Loading = false;
            // Status is mapped case-insensitively. For example, "Spawning" becomes "building" and
            // an unknown value becomes "inactive". The placeholder IP that GetDesktopList gives to
            // unbuilt free desktops yields "notbuilt" and wins over every status except
            // active/using.
            if (status.ToLower() == "active" || status.ToLower() == "using") {
                this.Status = "active";
            }
            else if (ip == "待获取") {
                this.Status = "notbuilt";
            }
            else if (status.ToLower() == "snapshoting") {
                this.Status = "snapshoting";
            }
            else if (status.ToLower() == "building" || status.ToLower() == "build" || status.ToLower() == "spawning") {
                this.Status = "building";
            }
            else if (status.ToLower() == "error") {
                this.Status = "error";
            }
            else {
                this.Status = "inactive";
            }
            // The OS is guessed from the name. "Ubuntu-20" gives linux and "CentOS7" gives centos.
            // Because the linux test runs first, a name containing both "centos" and "linux" gives
            // linux.
            if (name.ToLower().Contains("ubuntu") || name.ToLower().Contains("linux")) {
                OSType = "linux";
            }
            else if (name.ToLower().Contains("centos")) {
                OSType = "centos";
            }
            else {
                OSType = "windows";
            }
            this.IsSpiceConnected = false;
            this.IsMstscConnected = false;
        }

        /// <summary>
        /// Builds the embedded RDP control, wires its events, connects, and arms the timeout. The
        /// result arrives asynchronously through onRdpConnected, onRdpDisconnected or
        /// onConnectTimeout.
        /// </summary>
        private void connectRdp(Gateway rdGateway = null) {
            if (rdGateway != null) {
                _rdGateway = rdGateway;
            }
            // Through a gateway, the control targets the proxy's local port, and the proxy is
            // given the gateway host and port plus the VM's Ip and VmPort.
            if (_rdGateway != null) {
                _gatewayProxy = new GatewayProxy(_rdGateway.Host, _rdGateway.Port, Ip, VmPort);
                _gatewayProxy.Start();
                if (ConfigUtil.IsXP) {
                    AxRdp = new AxRdpControl6("127.0.0.1", _gatewayProxy.ClientPort, Username, Password, _enableUSB, _enableClipboard, _enableAudio);
                }
                else {
                    AxRdp = new AxRdpControl7("127.0.0.1", _gatewayProxy.ClientPort, Username, Password, _enableUSB, _enableClipboard, _enableAudio);
                }
                LogWriter.WriteLog(Log.Level.INFO, "启用网关" + _rdGateway.Host + ":" + _rdGateway.Port);
            }
            else {
                if (ConfigUtil.IsXP) {
                    AxRdp = new AxRdpControl6(Ip, VmPort, Username, Password, _enableUSB, _enableClipboard, _enableAudio);
                }
                else {
                    AxRdp = new AxRdpControl7(Ip, VmPort, Username, Password, _enableUSB, _enableClipboard, _enableAudio);
                }
            }
            // The handlers wrap the control's events so the arguments carry this desktop's Ip. The
            // numeric disconnect reason is turned into text by Utils.DisconnectedReason.
            AxRdp.Connected += (object sender, EventArgs e) => {
                onRdpConnected(this, new ConnectedEventArgs(Ip));
            };
            AxRdp.Disconnected += (object sender, IMsTscAxEvents_OnDisconnectedEvent e) => {
                onRdpDisconnected(this, new DisconnectedEventArgs(Ip, Utils.DisconnectedReason(e.discReason)));
            };
            AxRdp.Connect();

            // Armed after Connect with an Infinite period, so it fires onConnectTimeout at most
            // once, 15 s later, unless a connect or disconnect disposes it first.
            this.Timer = new Timer(new TimerCallback(onConnectTimeout), null, CONNECT_TIMEOUT, Timeout.Infinite);

        }

        /// <summary>
        /// No timer is used here; the outcome arrives only through the three callbacks given to
        /// Connect. The feature flags are passed in the order audio, USB, clipboard, unlike the RDP
        /// controls, which take USB, clipboard, audio.
        /// </summary>
        private void connectMstsc(Gateway rdGateway = null) {
            if (rdGateway != null) {
                _rdGateway = rdGateway;
            }
            MstscRdp mstscRdp;
            if (_rdGateway == null) {
                mstscRdp = new MstscRdp(Ip, VmPort, Username, Password, _enableAudio, _enableUSB, _enableClipboard);
            }
            else {
                _gatewayProxy = new GatewayProxy(_rdGateway.Host, _rdGateway.Port, Ip, VmPort);
                _gatewayProxy.Start();
                LogWriter.WriteLog(Log.Level.INFO, "启用网关" + _rdGateway.Host + ":" + _rdGateway.Port);
                Console.WriteLine("gatewayProxyPort " + _gatewayProxy.ClientPort);
                mstscRdp = new MstscRdp("127.0.0.1", _gatewayProxy.ClientPort, Username, Password, _enableAudio, _enableUSB, _enableClipboard);
            }
            mstscRdp.Connect(onMstscConnected, onMstscDisconnected, onMstscExit);
        }

        /// <summary>
        /// FREE desktops start the viewer with the URL already held. TEMPLATE desktops reload the
        /// image instance list and every other type reloads the desktop list, then take the fresh
        /// console URL of the entry whose Id matches before starting the viewer.
        /// </summary>
        private void connectSpice() {
            if (DesktopType == DesktopType.TEMPLATE) {
                HttpWorker.GetWorker().GetImageInstances((IAsyncResult result) => {
                    HttpResponseParam param = HttpWorker.GetResponseParam(result);
                    if (param.Status.Contains("success") && param.Data.ContainsKey("instance_list")) {
                        List<Desktop> desktopList = GetDesktopList((ArrayList)param.Data["instance_list"]);
                        foreach (Desktop d in desktopList) {
                            if (d.Id == Id) {
                                _spiceConsoleUrl = d._spiceConsoleUrl;
                                startSpiceProcess();
                                // Returning here skips the fall-through disconnect below once a
                                // match has started the viewer.
                                return;
                            }
                        }
                    }
                    // Reached when the response is not a success, lacks the list key, or has no
                    // entry with this Id.
                    Application.Current.Dispatcher.Invoke(() => {
                        onDisconnected(this, new DisconnectedEventArgs(Ip, Properties.Resources.system_exception));
                    });
                    return;
                }, () => {
                    // The second callback handles a failed request and reports connect_failed.
                    // Unlike the path above, it is not marshalled onto the dispatcher.
                    onDisconnected(this, new DisconnectedEventArgs(Ip, Properties.Resources.connect_failed));
                });
            }
            else if (DesktopType == DesktopType.FREE) {
                startSpiceProcess();
            }
            else {
                HttpWorker.GetWorker().GetDesktops((IAsyncResult result) => {
                    HttpResponseParam param = HttpWorker.GetResponseParam(result);
                    if (param.Status.Contains("success") && param.Data.ContainsKey("desktop_list")) {
                        List<Desktop> desktopList = GetDesktopList((ArrayList)param.Data["desktop_list"]);
                        foreach (Desktop d in desktopList) {
                            if (d.Id == Id) {
                                _spiceConsoleUrl = d._spiceConsoleUrl;
                                startSpiceProcess();
                                return;
                            }
                        }
                    }
                    Application.Current.Dispatcher.Invoke(() => {
                        onDisconnected(this, new DisconnectedEventArgs(Ip, Properties.Resources.system_exception));
                    });
                    return;
                }, () => {
                    onDisconnected(this, new DisconnectedEventArgs(Ip, Properties.Resources.connect_failed));
                });
            }
        }

        private void startSpiceProcess() {
            string componentPath = SpiceConnection.GetComponentPath();
            _currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Directory.SetCurrentDirectory(new FileInfo(componentPath).DirectoryName);
            _webSocketProxy = new WebSocketProxy.WebSocketProxy(_spiceConsoleUrl);
            _webSocketProxy.Start();
            // Acts only if the session had reached a display channel. It waits 7 s on the proxy's
            // calling thread, then restores the directory and asks subscribers to reconnect.
            _webSocketProxy.OnErrorDelegate = () => {
                if (IsSpiceConnected) {
                    Thread.Sleep(7000);
                    Application.Current.Dispatcher.Invoke(() => {
                        Directory.SetCurrentDirectory(_currentDirectory);
                        onReconnectSpice(this, new ReconnectSpiceEventArgs(this));
                    });
                }
            };
            var spiceConnection = new SpiceConnection("127.0.0.1", _webSocketProxy.ClientPort, Id, Name, Password);
            spiceConnection.OnReadStandardError += onSpiceOutput;
            spiceConnection.OnProcessExited += onSpiceExit;
            SpiceStatus result = spiceConnection.Connect();
            // A result other than SUCCESS from Connect is treated as failure to start the viewer.
            if (result != SpiceStatus.SUCCESS) {
                // The proxy is closed and the directory restored before Disconnected is raised, so
                // a retry starts from a clean state.
                Application.Current.Dispatcher.Invoke(() => {
                    if (_webSocketProxy != null) {
                        _webSocketProxy.CloseProxy();
                        _webSocketProxy = null;
                    }
                    Directory.SetCurrentDirectory(_currentDirectory);
                    onDisconnected(this, new DisconnectedEventArgs(Ip, Properties.Resources.connect_failed));
                });
            }
        }

        /// <summary>
        /// Each raiser checks for subscribers first, because invoking an event with none attached
        /// would throw.
        /// </summary>
        private void onConnected(object sender, ConnectedEventArgs e) {
            if (null != Connected) {
                Connected(sender, e);
            }
        }
        
        private void onDisconnected(object sender, DisconnectedEventArgs e) {
            if (null != Disconnected) {
                Disconnected(sender, e);
            }
        }

        private void onReboot(object sender, RebootEventArgs e) {
            if (null != Reboot) {
                Reboot(sender, e);
            }
        }

        private void onReconnectSpice(object sender, ReconnectSpiceEventArgs e) {
            if (null != ReconnectSpice) {
                ReconnectSpice(sender, e);
            }
        }
        
        private void onPropertyChanged(string propertyName) {
            if (null != PropertyChanged) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread from System.Threading.Timer, so teardown and event raising
        /// are marshalled to the dispatcher. The timer is disposed first so it cannot fire again.
        /// </summary>
        private void onConnectTimeout(object sender) {
            Timer.Dispose();
            Application.Current.Dispatcher.Invoke(() => {
                LogWriter.WriteLog(Log.Level.ERROR, Ip + "连接超时");
                if (_rdGateway != null) {
                    _gatewayProxy.Close();
                }
                AxRdp.Dispose();
                onDisconnected(this, new DisconnectedEventArgs(Ip, "连接超时"));
            });
        }

        /// <summary>
        /// Disposing the timer first stops a pending timeout from disposing a control that has just
        /// connected.
        /// </summary>
        private void onRdpConnected(object sender, ConnectedEventArgs e) {
            Timer.Dispose();
            onConnected(sender, e);
        }

        /// <summary>
        /// Disposing the timer here keeps a timeout from raising a second Disconnected after this
        /// one.
        /// </summary>
        private void onRdpDisconnected(object sender, DisconnectedEventArgs e) {
            Timer.Dispose();
            onDisconnected(sender, e);
        }

        /// <summary>
        /// Parses the viewer's stderr for marker strings; a null Data line marks the end of the
        /// stream and is ignored. "new display channel" counts as connected and minimizes the
        /// window. A connect failure or "incomplete link header" tears the session down. "hard
        /// reboot" tears it down too but raises Reboot instead of Disconnected.
        /// </summary>
        private void onSpiceOutput(object sender, DataReceivedEventArgs e) {
            if (null != e.Data) {
                Application.Current.Dispatcher.Invoke(() => {
                    if (e.Data.Contains("telvador" + ":" + "new display channel")) {
                        Utils.Minimize();
                        IsSpiceConnected = true;
                        onConnected(this, new ConnectedEventArgs(Ip));
                    }
                    else if (e.Data.Contains("telvador" + ":" + "connect fail") 
                            || e.Data.Contains("incomplete link header"))
                    {
                        if (_webSocketProxy != null) {
                            _webSocketProxy.CloseProxy();
                            _webSocketProxy = null;
                        }
                        IsSpiceConnected = false;
                        // Kills every process with this name, including viewers opened for other
                        // desktops.
                        Process[] process = Process.GetProcessesByName("TelvadorSpiceClient");
                        foreach (Process p in process) {
                            p.Kill();
                        }
                        Directory.SetCurrentDirectory(_currentDirectory);
                        onDisconnected(this, new DisconnectedEventArgs(Ip, "Spice连接失败"));
                    }
                    else if (e.Data.Contains("telvador" + ":" + "hard reboot")) {
                        Directory.SetCurrentDirectory(_currentDirectory);
                        if (_webSocketProxy != null) {
                            _webSocketProxy.CloseProxy();
                            _webSocketProxy = null;
                        }
                        Process[] process = Process.GetProcessesByName("TelvadorSpiceClient");
                        foreach (Process p in process) {
                            p.Kill();
                        }
                        onReboot(this, new RebootEventArgs(Id));
                    }
                });
            }
        }

        /// <summary>
        /// May run while the application shuts down, so the proxy cleanup and flag reset happen
        /// first. The dispatcher work is skipped when Application.Current is null.
        /// </summary>
        private void onSpiceExit(object sender, EventArgs e) {
            if (_webSocketProxy != null) {
                _webSocketProxy.CloseProxy();
                _webSocketProxy = null;
            }
            IsSpiceConnected = false;
            if (Application.Current != null) {
                Application.Current.Dispatcher.Invoke(() => {
                    Directory.SetCurrentDirectory(_currentDirectory);
                    LogWriter.WriteLog(Log.Level.DEBUG, Ip + "退出Spice");
                    Utils.Maximize();
                });
            }
        }

        /// <summary>
        /// Runs on the mstsc callback thread. The flag is set before marshalling, so IsConnected
        /// already reports true before Connected is raised.
        /// </summary>
        private void onMstscConnected() {
            IsMstscConnected = true;
            Application.Current.Dispatcher.Invoke(() => {
                LogWriter.WriteLog(Log.Level.INFO, Ip + "连接mstsc成功");
                Utils.Minimize();
                onConnected(this, new ConnectedEventArgs(Ip));
            });
        }

        /// <summary>
        /// The mstsc session failed: the window is restored, the gateway proxy closed, and
        /// Disconnected raised.
        /// </summary>
        private void onMstscDisconnected() {
            IsMstscConnected = false;
            Application.Current.Dispatcher.Invoke(() => {
                LogWriter.WriteLog(Log.Level.INFO, Ip + "连接mstsc失败");
                Utils.Maximize();
                if (_rdGateway != null) {
                    _gatewayProxy.Close();
                }
                onDisconnected(this, new DisconnectedEventArgs(Ip, "连接mstsc失败"));
            });
        }

        /// <summary>
        /// The user closed mstsc. No Disconnected event is raised here; instead Loading is cleared
        /// and the window is maximized again.
        /// </summary>
        private void onMstscExit() {
            if (Application.Current == null) {
                return;
            }
            IsMstscConnected = false;
            Application.Current.Dispatcher.Invoke(() => {
                LogWriter.WriteLog(Log.Level.INFO, Ip + "退出mstsc");
                if (_rdGateway != null) {
                    _gatewayProxy.Close();
                }
                Loading = false;
                Utils.Maximize();              
            });
        }

        /// <summary>
        /// The gateway applies only to RDP and MSTSC; the SPICE route ignores it.
        /// </summary>
        public void Connect(Gateway rdGateway = null) {
            switch(GetConnectProtocol()) {
                case Protocol.RDP:
                    connectRdp(rdGateway);
                    break;
                case Protocol.SPICE:
                    connectSpice();
                    break;
                case Protocol.MSTSC:
                    connectMstsc(rdGateway);
                    break;
            }
        }

        /// <summary>
        /// Only valid after the RDP route, since it calls the control without a null check. The
        /// gateway proxy is closed first.
        /// </summary>
        public void Disconnect() {
            if (_rdGateway != null) {
                _gatewayProxy.Close();
            }
            AxRdp.Disconnect();
            AxRdp.Dispose();
        }

        public void Show() {
            AxRdp.Show();
        }

        public bool IsConnected() {
            return IsRdpConnected() || IsSpiceConnected || IsMstscConnected;
        }

        /// <summary>
        /// Null-safe, so it returns false for desktops that never used the embedded RDP route.
        /// </summary>
        public bool IsRdpConnected() {
            return AxRdp != null && AxRdp.IsConnected();
        }

        /// <summary>
        /// SPICE needs the viewer component and a console URL. With both present, config "spice"
        /// forces it and "auto" defers to DefaultProtocol. For example, "spice" with no URL falls
        /// through to RDP, and "auto" with DefaultProtocol SPICE but no component also ends at RDP.
        /// </summary>
        public Protocol GetConnectProtocol() {
            if (SpiceConnection.GetComponentPath() != null) {
                if ((ConfigUtil.Protocol == "auto" && DefaultProtocol == Protocol.SPICE && _spiceConsoleUrl != null)
                    || (ConfigUtil.Protocol == "spice" && _spiceConsoleUrl != null))
                {
                    return Protocol.SPICE;
                }              
            }
            if (ConfigUtil.Protocol == "mstsc" || (ConfigUtil.Protocol == "auto" && DefaultProtocol == Protocol.MSTSC)) {
                return Protocol.MSTSC;
            }
            return Protocol.RDP;
        }

        /// <summary>
        /// Drops all connection-event subscribers so a reused Desktop does not notify old
        /// listeners; PropertyChanged is left attached.
        /// </summary>
        public void ClearEventHandler() {
            Connected = null;
            Disconnected = null;
            Reboot = null;
            ReconnectSpice = null;
        }

        /// <summary>
        /// Each list item must be a Dictionary&lt;string, object&gt;, and "type" is matched
        /// case-insensitively, defaulting to UNDEFINED. FREE entries carrying image_scheme_name
        /// become placeholder desktops; all other entries become full desktops. A missing required
        /// key throws KeyNotFoundException, and a wrongly typed value throws InvalidCastException.
        /// </summary>
        public static List<Desktop> GetDesktopList(ArrayList desktopListData) {
            List<Desktop> list = new List<Desktop>();
            List<string> logList = new List<string>();
            for (int i = 0; i < desktopListData.Count; i++) {
                Dictionary<string, object> dic = (Dictionary<string, object>)desktopListData[i];
                DesktopType type = DesktopType.UNDEFINED;
                if (dic.ContainsKey("type")) {
                    string typeInfo = ((string)dic["type"]).ToUpper();
                    if (typeInfo == "FREE") {
                        type = DesktopType.FREE;
                    }
                    else if (typeInfo == "STATIC") {
                        type = DesktopType.STATIC;
                    }
                    else if (typeInfo == "COURSE") {
                        type = DesktopType.COURSE;
                    }
                    else if (typeInfo == "TEMPLATE") {
                        type = DesktopType.TEMPLATE;
                    }
                }
                // For example, scheme entry A {FREE, image_scheme_name, image_scheme_id 3} is
                // skipped if some entry B without a scheme name has image_scheme_id 3. B itself is
                // built as a normal desktop. Without such a B, A becomes a desktop with an empty
                // Id and status "notbuilt".
                if (type == DesktopType.FREE && dic.ContainsKey("image_scheme_name")) {
                    bool isExisted = false;
                    int imageSchemeId = (int)dic["image_scheme_id"];
                    for (int j = 0; j < desktopListData.Count; j++) {
                        Dictionary<string, object> otherDic = (Dictionary<string, object>)desktopListData[j];
                        if (otherDic.ContainsKey("image_scheme_name")) {
                            continue;
                        }
                        if (otherDic.ContainsKey("image_scheme_id") && imageSchemeId == (int)otherDic["image_scheme_id"]) {
                            isExisted = true;
                            break;
                        }
                    }
                    if (!isExisted) {
                        string name = (string)dic["image_scheme_name"];
                        // The empty status falls to the placeholder-IP branch in the constructor,
                        // so the desktop reads "notbuilt".
                        Desktop desktop = new Desktop("", "待获取", name, "", "", "");
                        desktop.DesktopType = type;
                        desktop.ImageSchemeId = imageSchemeId;
                        logList.Add("name:" + name + ",username:" + name + type.ToString());
                        list.Add(desktop);
                    }
                }
                else {
                    string ip = "";
                    string consoleUrl = null;
                    string id = (string)dic["id"];
                    string name = (string)dic["name"];
                    string username = (string)dic["os_username"];
                    string password = (string)dic["os_password"];
                    string status = (string)dic["status"];
                    // "vray" is treated the same as "spice", and any unrecognized value stays RDP.
                    string defaultProtocol = ((string)dic["default_connection_type"]).ToLower();
                    Protocol protocol = Protocol.RDP;
                    if (defaultProtocol == "rdp") {
                        protocol = Protocol.RDP;
                    }
                    else if (defaultProtocol == "spice" || defaultProtocol == "vray") {
                        protocol = Protocol.SPICE;
                    }
                    else if (defaultProtocol == "mstsc") {
                        protocol = Protocol.MSTSC;
                    }
                    ArrayList connectionInfoList = (ArrayList)dic["connection_info"];
                    // If several rdp entries exist, the last one wins. ip stays "" when there is
                    // none, and consoleUrl stays null when no spice/vray entry exists.
                    foreach (Dictionary<string, object> connectionInfo in connectionInfoList) {
                        string connType = ((string)connectionInfo["type"]).ToLower();
                        if (connType == "rdp") {
                            ip = (string)connectionInfo["ip"];
                        }
                        else if (connType == "spice" || connType == "vray") {
                            consoleUrl = (string)connectionInfo["console_url"];
                        }
                    }
                    bool enableUSB = true, enableClipboard = true, enableAudio = true;
                    // Without a policy, USB, clipboard and audio all stay enabled. With one, all
                    // three keys must be present.
                    if (dic.ContainsKey("policy")) {
                        Dictionary<string, object> policyDic = (Dictionary<string, object>)dic["policy"];
                        enableUSB = (bool)policyDic["enable_usb"];
                        enableClipboard = (bool)policyDic["enable_clipboard"];
                        enableAudio = (bool)policyDic["enable_audio"];
                    }
                    Desktop desktop = new Desktop(id, ip, name, username, password, status);
                    desktop.DefaultProtocol = protocol;
                    desktop.DesktopType = type;
                    desktop.SpiceConsoleUrl = consoleUrl;
                    desktop.EnableUSB = enableUSB;
                    desktop.EnableAudio = enableAudio;
                    desktop.EnableClipboard = enableClipboard;
                    logList.Add("[id:" + id + ",ip:" + ip + ",name:" + name + ",username:" + username + ",status:" + status + ",type:" + type.ToString() + ",protocol:" + protocol.ToString() + "]");
                    list.Add(desktop);
                }
            }
            LogWriter.WriteLog(Log.Level.DEBUG, "获取桌面：" + string.Join(",", logList.ToArray()));
            return list;
        }

        /// <summary>
        /// Cuts from the last underscore: "win10_pool_3" gives "win10_pool", a name with no
        /// underscore comes back unchanged, and "_abc" gives "".
        /// </summary>
        public static string GetShortDesktopName(string name) {
            if(!name.Contains("_")) {
                return name;
            }
            return name.Substring(0, name.LastIndexOf("_"));
        }

    }

}
