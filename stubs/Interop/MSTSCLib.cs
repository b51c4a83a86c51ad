// Stand-in for AxMSTSCLib / MSTSCLib, the interop assemblies of the Remote Desktop ActiveX
// control (mstscax.dll). It is a plain WinForms control with the members the client sets: Connect()
// opens a TCP connection to Server:AdvancedSettings7.RDPPort and reports it through OnConnected or
// OnDisconnected (also when the far side closes it), as the real control does, without drawing a
// remote desktop. A disposed control raises nothing.
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace MSTSCLib
{
    /// <summary>
    /// The advanced settings the client writes; only RDPPort is used by the stand-in.
    /// </summary>
    public class MsRdpClientAdvancedSettings
    {
        public int RDPPort { get; set; } = 3389;
        public string ClearTextPassword { get; set; }
        public string PluginDlls { get; set; }
        public int AcceleratorPassthrough { get; set; }
        public int BitmapCacheSize { get; set; }
        public int BitmapPeristence { get; set; }
        public int BitmapVirtualCache16BppSize { get; set; }
        public int BitmapVirtualCache24BppSize { get; set; }
        public int BitmapVirtualCache32BppSize { get; set; }
        public int BitmapVirtualCacheSize { get; set; }
        public int CachePersistenceActive { get; set; }
        public int DisableCtrlAltDel { get; set; }
        public bool DisplayConnectionBar { get; set; }
        public int DoubleClickDetect { get; set; }
        public int EnableWindowsKey { get; set; }
        public bool GrabFocusOnConnect { get; set; }
        public int keepAliveInterval { get; set; }
        public int MaximizeShell { get; set; }
        public int minInputSendInterval { get; set; }
        public int MinutesToIdleTimeout { get; set; }
        public int overallConnectionTimeout { get; set; }
        public int PerformanceFlags { get; set; }
        public bool RedirectDrives { get; set; }
        public bool RedirectPorts { get; set; }
        public bool RedirectPrinters { get; set; }
        public bool RedirectSmartCards { get; set; }
        public bool RedirectClipboard { get; set; }
        public bool RedirectDevices { get; set; }
        public bool RedirectPOSDevices { get; set; }
        public int shutdownTimeout { get; set; }
        public int singleConnectionTimeout { get; set; }
        public bool SmartSizing { get; set; }
        public bool EnableAutoReconnect { get; set; }
        public int MaxReconnectAttempts { get; set; }
        public bool ConnectionBarShowMinimizeButton { get; set; }
        public bool ConnectionBarShowRestoreButton { get; set; }
        public bool ConnectionBarShowPinButton { get; set; }
        public uint AuthenticationLevel { get; set; }
        public uint AudioRedirectionMode { get; set; }
        public bool AudioCaptureRedirectionMode { get; set; }
        public uint AudioQualityMode { get; set; }
        public uint NetworkConnectionType { get; set; }
        public bool PublicMode { get; set; }
        public bool ConnectToAdministerServer { get; set; }
        public bool EnableCredSspSupport { get; set; }
        public bool RelativeMouseMode { get; set; }
        public int DisableRdpdr { get; set; }
    }
}

namespace AxMSTSCLib
{
    public delegate void IMsTscAxEvents_OnDisconnectedEventHandler(object sender, IMsTscAxEvents_OnDisconnectedEvent e);

    public class IMsTscAxEvents_OnDisconnectedEvent
    {
        public int discReason;

        public IMsTscAxEvents_OnDisconnectedEvent(int discReason)
        {
            this.discReason = discReason;
        }
    }

    public class AxMsRdpClient6 : Control, ISupportInitialize
    {
        private const int REASON_LOCAL = 1;
        private const int REASON_SOCKET_FAILED = 516;
        private const int REASON_SOCKET_CLOSED = 2308;

        private readonly MSTSCLib.MsRdpClientAdvancedSettings _settings = new MSTSCLib.MsRdpClientAdvancedSettings();
        private TcpClient _client;

        public event EventHandler OnConnected;
        public event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnected;

        public AxHost.State OcxState { get; set; }
        public string Server { get; set; }
        public string UserName { get; set; }
        public int DesktopWidth { get; set; }
        public int DesktopHeight { get; set; }
        public int ColorDepth { get; set; }

        /// <summary>
        /// 0 not connected, 1 connected, as the control reports it.
        /// </summary>
        public short Connected { get; private set; }

        public MSTSCLib.MsRdpClientAdvancedSettings AdvancedSettings { get { return _settings; } }
        public MSTSCLib.MsRdpClientAdvancedSettings AdvancedSettings7 { get { return _settings; } }
        public MSTSCLib.MsRdpClientAdvancedSettings AdvancedSettings8 { get { return _settings; } }

        public void BeginInit() { }

        public void EndInit() { }

        /// <summary>
        /// Returns at once; the result comes later on the caller's synchronization context. Once
        /// connected it reads the connection until the far side closes it, then reports 2308.
        /// </summary>
        public void Connect()
        {
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            TcpClient client = new TcpClient();
            _client = client;
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    client.Connect(Server, _settings.RDPPort);
                }
                catch (Exception)
                {
                    client.Close();
                    Post(context, client, () => OnDisconnected?.Invoke(this, new IMsTscAxEvents_OnDisconnectedEvent(REASON_SOCKET_FAILED)));
                    return;
                }
                Post(context, client, () =>
                {
                    Connected = 1;
                    OnConnected?.Invoke(this, EventArgs.Empty);
                });
                try
                {
                    client.GetStream().CopyTo(Stream.Null);
                }
                catch (Exception)
                {
                }
                client.Close();
                Post(context, client, () =>
                {
                    Connected = 0;
                    OnDisconnected?.Invoke(this, new IMsTscAxEvents_OnDisconnectedEvent(REASON_SOCKET_CLOSED));
                });
            });
        }

        public void Disconnect()
        {
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            Connected = 0;
            _client?.Close();
            _client = null;
            Post(context, null, () => OnDisconnected?.Invoke(this, new IMsTscAxEvents_OnDisconnectedEvent(REASON_LOCAL)));
        }

        /// <summary>
        /// A disposed control raises nothing, and a connection that Disconnect closed (client
        /// no longer current) reports nothing more.
        /// </summary>
        private void Post(SynchronizationContext context, TcpClient client, Action action)
        {
            context.Post(s =>
            {
                if (!IsDisposed && (client == null || client == _client))
                {
                    action();
                }
            }, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _client?.Close();
                _client = null;
                Connected = 0;
            }
            base.Dispose(disposing);
        }
    }

    public class AxMsRdpClient7NotSafeForScripting : AxMsRdpClient6
    {
    }
}
