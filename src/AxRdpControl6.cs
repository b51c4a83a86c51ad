/**
 * RDP6.0/6.1连接控制类
 */

using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ComponentModel;

using AxMSTSCLib;
using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// Hosts an AxMsRdpClient6 control inside this control and maps the connection settings held in
    /// the base fields onto it; construct it, then call Connect, which uses whatever SetParameters
    /// managed to apply.
    /// </summary>
    public class AxRdpControl6 : AxRdpControl
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Created in InitializeComponent and configured by SetParameters; every public method here
        /// forwards to it, so it must exist before any of them is called.
        /// </summary>
        private AxMsRdpClient6 rdpClient;   // Windows rdp ocx


        public AxRdpControl6(string server, int port, string username, string password
            , bool enableUSB, bool enableClipboard, bool enableAudio)
        {
            // Must run first because it creates rdpClient; without it, SetParameters would only
            // log a failure and the event subscriptions below would throw.
            InitializeComponent();

            // The fields are assigned before SetParameters because it reads them for the server,
            // port, credentials and redirection options.
            _server = server;
            _port = port;
            _username = username;
            _password = password;
            _enableUSB = enableUSB;
            _enableClipboard = enableClipboard;
            _enableAudio = enableAudio;

            SetParameters();
            // Connection state changes reported by the control are routed to OnConnected and
            // OnDisconnected.
            rdpClient.OnConnected += new EventHandler(OnConnected);
            rdpClient.OnDisconnected +=
                new AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEventHandler(OnDisconnected);
        }

        #region 基本连接控制方法
        /// <summary>
        /// 连接云桌面
        /// </summary>
        public override void Connect()
        {
            // Uses the settings applied by SetParameters during construction; fields changed later
            // take effect only if SetParameters is called again first.
            rdpClient.Connect();
        }

        /// <summary>
        /// 中断云桌面连接
        /// </summary>
        public override void Disconnect()
        {
            rdpClient.Disconnect();
        }

        /// <summary>
        /// 查询云桌面连接状态
        /// 
        ///  根据IMsTscAxEvents_OnConnectedEventHandler()和IMsTscAxEvents_OnDisconnectedEventHandler()事件的执行情况
        ///  以及IsDisposed属性的状态判断连接是否已经Failed或Shutdown
        /// </summary>
        /// <returns>是否连接成功</returns>
        public override bool IsConnected()
        {
            // The disposal check comes first so a disposed control is never queried; Connected
            // values 1 and 2 both give true, and any other value gives false.
            return (!rdpClient.IsDisposed) && ( rdpClient.Connected == 1 || rdpClient.Connected == 2);
        }
        #endregion

        #region 连接参数
        public override void SetParameters()
        {
            // A failing assignment skips all later ones and is only logged; the method returns
            // normally, leaving the remaining settings at the control's own values.
            try
            {

                rdpClient.Server = _server;

                rdpClient.AdvancedSettings7.RDPPort = _port;
                rdpClient.UserName = _username;
                rdpClient.AdvancedSettings7.ClearTextPassword = _password;


                // The remote desktop size is the screen resolution times the DPI factor, truncated
                // by the cast; for example, 1366 × 1.25 = 1707.5 gives 1707.
                rdpClient.DesktopWidth = (int)(ScreenUtils.GetResolutionWidth() * ScreenUtils.GetDpiWidthFactor());
                rdpClient.DesktopHeight = (int)(ScreenUtils.GetResolutionHeight() * ScreenUtils.GetDpiHeightFactor());


                // The control itself uses the unscaled resolution, so with a DPI factor above 1
                // the remote desktop is larger than the control.
                rdpClient.Size = new System.Drawing.Size((int)ScreenUtils.GetResolutionWidth(), (int)ScreenUtils.GetResolutionHeight());
                // ConfigUtil.Color holds 16, 24 or 32 after InitializeConfigData.
                rdpClient.ColorDepth = ConfigUtil.Color;


                rdpClient.AdvancedSettings7.AcceleratorPassthrough = 1;


                rdpClient.AdvancedSettings7.BitmapCacheSize = 32;
                rdpClient.AdvancedSettings7.BitmapPeristence = 1;
                rdpClient.AdvancedSettings7.BitmapVirtualCache16BppSize = 20;
                rdpClient.AdvancedSettings7.BitmapVirtualCache24BppSize = 30;
                rdpClient.AdvancedSettings7.BitmapVirtualCacheSize = 20;
                rdpClient.AdvancedSettings7.CachePersistenceActive = 1;

                rdpClient.AdvancedSettings7.DisableCtrlAltDel = 1;
                rdpClient.AdvancedSettings7.DisplayConnectionBar = false;
                rdpClient.AdvancedSettings7.DoubleClickDetect = 1;
                rdpClient.AdvancedSettings7.EnableWindowsKey = 1;
                rdpClient.AdvancedSettings7.GrabFocusOnConnect = true;


                rdpClient.AdvancedSettings7.keepAliveInterval = 60000;
                rdpClient.AdvancedSettings7.MaximizeShell = 1;
                rdpClient.AdvancedSettings7.minInputSendInterval = 100;//设定连接输入事件过去间隔(毫秒),x>0
                rdpClient.AdvancedSettings7.MinutesToIdleTimeout = 0;
                rdpClient.AdvancedSettings7.overallConnectionTimeout = 15;
                // ConfigUtil.Speed is loaded within 0 to 2 with 2 as default; 0 and 1 each pick
                // their own flag set, and 2 or any other value falls to the default branch.
                switch (ConfigUtil.Speed)
                {
                    case 0:
                        rdpClient.AdvancedSettings7.PerformanceFlags = 0x006F;//极速
                        break;
                    case 1:
                        rdpClient.AdvancedSettings7.PerformanceFlags = 0x0067;//较快
                        break;
                    default:
                        rdpClient.AdvancedSettings7.PerformanceFlags = 0x0090;//性能最佳
                        break;
                }
                // Drive redirection follows the constructor's enableUSB flag, while ports,
                // printers, smart cards and the other devices below are always redirected.
                rdpClient.AdvancedSettings7.RedirectDrives = _enableUSB;

                rdpClient.AdvancedSettings7.RedirectPorts = true;
                rdpClient.AdvancedSettings7.RedirectPrinters = true;
                rdpClient.AdvancedSettings7.RedirectSmartCards = true;
                rdpClient.AdvancedSettings7.shutdownTimeout = 10;
                rdpClient.AdvancedSettings7.singleConnectionTimeout = 15;
                rdpClient.AdvancedSettings7.SmartSizing = true;
                rdpClient.AdvancedSettings7.EnableAutoReconnect = false;
                rdpClient.AdvancedSettings7.MaxReconnectAttempts = 20;
                rdpClient.AdvancedSettings7.ConnectionBarShowMinimizeButton = false;
                rdpClient.AdvancedSettings7.ConnectionBarShowRestoreButton = false;
                rdpClient.AdvancedSettings7.AuthenticationLevel = 2;
                // Enabling audio maps to mode 0, and disabling it maps to mode 2.
                rdpClient.AdvancedSettings7.AudioRedirectionMode = (uint)(_enableAudio ? 0 : 2);
                rdpClient.AdvancedSettings7.BitmapVirtualCache32BppSize = 48;
                rdpClient.AdvancedSettings7.ConnectionBarShowPinButton = false;
                rdpClient.AdvancedSettings7.PublicMode = false;
                rdpClient.AdvancedSettings7.RedirectClipboard = _enableClipboard;
                rdpClient.AdvancedSettings7.RedirectDevices = true;
                rdpClient.AdvancedSettings7.RedirectPOSDevices = true;
                rdpClient.AdvancedSettings7.ConnectToAdministerServer = false;
                rdpClient.AdvancedSettings7.EnableCredSspSupport = true;
                rdpClient.AdvancedSettings7.RelativeMouseMode = false;

                rdpClient.AdvancedSettings7.DisableRdpdr = 0;

                // The subkey is opened read-only in the current user's hive; when it is absent,
                // the plug-in setting is left untouched.
                RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Terminal Server Client\\Default\\AddIns\\USB Redirector RDP Edition", false);
                if (registryKey != null)
                {
                    // A missing Name value yields an empty string through the default argument.
                    rdpClient.AdvancedSettings.PluginDlls = registryKey.GetValue("Name", "").ToString();
                    registryKey.Close();
                }
                // Reached only when every assignment above succeeded.
                Console.WriteLine("axrdp6 set params");
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, "axrdp6 set params error: " + e.ToString());
            }
        }
        #endregion

        #region Component Designer generated code

        /** 
         * 释放所有正在使用的资源。
         * 
         * @param disposing 如果应释放托管资源，为 true；否则为 false。
         */
        protected override void Dispose(bool disposing)
        {
            // Only the components container is disposed here; base.Dispose handles the child
            // controls added in InitializeComponent, including rdpClient.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates rdpClient, restores its saved OCX state from the resources, and adds it at the
        /// origin with a placeholder 150×150 size that SetParameters later replaces with the screen
        /// resolution.
        /// </summary>
        private void InitializeComponent()
        {

            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AxRdpControl6));
            this.rdpClient = new AxMSTSCLib.AxMsRdpClient6();
            ((System.ComponentModel.ISupportInitialize)(this.rdpClient)).BeginInit();
            this.SuspendLayout();
            // 
            // rdpClient
            // 
            this.rdpClient.Enabled = true;
            this.rdpClient.Location = new System.Drawing.Point(0, 0);
            this.rdpClient.Name = "rdpClient";
            this.rdpClient.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("rdpClient.OcxState")));
            this.rdpClient.Size = new System.Drawing.Size(150, 150);
            this.rdpClient.TabIndex = 0;

            // 
            // AxRdpControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.rdpClient);
            this.Name = "AxRdpControl6";

            ((System.ComponentModel.ISupportInitialize)(this.rdpClient)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
