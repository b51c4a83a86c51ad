/*
 * Concrete remote desktop control that hosts an ActiveX RDP client as its only child. The
 * constructor builds the client in InitializeComponent, copies its arguments into the base fields,
 * pushes them into the client through SetParameters, and only then wires the client's connect and
 * disconnect events to the base handlers, so subscribers of this control hear about them. Connect,
 * Disconnect and IsConnected forward straight to the client.
 */
using System;
using System.Windows.Forms;
using AxMSTSCLib;
using MSTSCLib;
using Microsoft.Win32;
using Telvador.Log;

namespace Telvador
{
    public class AxRdpControl7 : AxRdpControl
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created in InitializeComponent, so every other member relies on the constructor having
        /// run that first.
        /// </summary>
        private AxMsRdpClient7NotSafeForScripting rdpClient;

        public AxRdpControl7(string server, int port, string username, string password, bool enableUSB,bool enableClipboard,bool enableAudio)
        {
            InitializeComponent();
            this._server = server;
            this._port = port;
            this._username = username;
            this._password = password;
            this._enableUSB = enableUSB;
            this._enableClipboard = enableClipboard;
            this._enableAudio = enableAudio;
            // Must come after the field assignments above, because SetParameters reads them;
            // called earlier it would push null, 0 and false into the client.
            SetParameters();  //设置远程桌面参数
            // The base handlers re-raise these with the client as sender.
            rdpClient.OnConnected += new EventHandler(OnConnected);
            rdpClient.OnDisconnected += new IMsTscAxEvents_OnDisconnectedEventHandler(OnDisconnected);
        }

         
        public override void Connect()
        {
            rdpClient.Connect();
        }

        public override void Disconnect()
        {
            rdpClient.Disconnect();
        }

        public override bool IsConnected()
        {
            // IsDisposed is checked first, so a disposed client reports false without its
            // Connected property being read; values 1 and 2 both count as connected.
            return !rdpClient.IsDisposed && (rdpClient.Connected == 1 || rdpClient.Connected == 2);
        }

        //设置远程桌面RDP连接参数
        public override void SetParameters()
        {
            // An exception from any setting, screen query or registry call is logged and
            // swallowed, so every setting after the failing line is skipped and the client keeps
            // whatever was already applied.
            try
            {
                rdpClient.Server = this._server;
                rdpClient.AdvancedSettings7.RDPPort = this._port;
                rdpClient.UserName = this._username;
                rdpClient.AdvancedSettings7.ClearTextPassword = this._password;
                // Desktop and control size follow the monitor holding the main window, in physical
                // pixels, with the double bounds truncated to int; this replaces the 150x150
                // placeholder from InitializeComponent.
                rdpClient.DesktopWidth = (int)ScreenUtils.GetResolutionWidth();
                rdpClient.DesktopHeight = (int)ScreenUtils.GetResolutionHeight();
                rdpClient.Size = new System.Drawing.Size((int)ScreenUtils.GetResolutionWidth(), (int)ScreenUtils.GetResolutionHeight());
                rdpClient.ColorDepth = ConfigUtil.Color;
                // Speed 0 and 1 each select their own flag value; any other value, negatives
                // included, falls to the last branch.
                int speed = ConfigUtil.Speed; 
                if (speed == 0) //画质优先
                {
                    rdpClient.AdvancedSettings7.PerformanceFlags = 111;
                }
                else if (speed == 1) //均衡
                {
                    rdpClient.AdvancedSettings7.PerformanceFlags = 103;
                }
                else //速度优先
                {
                    rdpClient.AdvancedSettings7.PerformanceFlags = 144;
                }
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
                rdpClient.AdvancedSettings7.minInputSendInterval = 100;
                rdpClient.AdvancedSettings7.MinutesToIdleTimeout = 0;
                rdpClient.AdvancedSettings7.overallConnectionTimeout = 15;
                // Drive redirection is the only redirection tied to the enableUSB argument; the
                // port, printer, smart card, device and POS redirections below are set to true
                // regardless.
                rdpClient.AdvancedSettings7.RedirectDrives = this._enableUSB;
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
                rdpClient.AdvancedSettings7.AudioRedirectionMode = (uint)(_enableAudio?0:2); //2:不播放
                rdpClient.AdvancedSettings7.BitmapVirtualCache32BppSize = 48;
                rdpClient.AdvancedSettings7.ConnectionBarShowPinButton = false;
                rdpClient.AdvancedSettings7.PublicMode = false;
                rdpClient.AdvancedSettings7.RedirectClipboard = _enableClipboard;
                rdpClient.AdvancedSettings7.RedirectDevices = true;
                rdpClient.AdvancedSettings7.RedirectPOSDevices = true;
                rdpClient.AdvancedSettings7.ConnectToAdministerServer = false;
                rdpClient.AdvancedSettings7.EnableCredSspSupport = true;
                rdpClient.AdvancedSettings7.RelativeMouseMode = false;
                rdpClient.AdvancedSettings8.AudioCaptureRedirectionMode = true;
                rdpClient.AdvancedSettings8.AudioQualityMode = 0;
                rdpClient.AdvancedSettings8.NetworkConnectionType = 2;
                //USB 设备共享的特殊处理
                //这里使用注册表来判断是否安装了USB驱动,如果有就使用AddIn USB Redirect  RDP Edition 来激活USB设备的共享
                RegistryKey currentUserKey = Registry.CurrentUser;
                // Opened read-only; a missing key gives null and leaves addIns empty.
                RegistryKey regkeyUsbDriverFlag = currentUserKey.OpenSubKey(@"Software\Microsoft\Terminal Server Client\Default\AddIns\USB Redirector RDP Edition", false);
                string addIns = "";
                if (regkeyUsbDriverFlag != null)
                {
                    addIns = regkeyUsbDriverFlag.GetValue("Name", "").ToString();
                    regkeyUsbDriverFlag.Close();
                }
                RegistryKey regkeyPluginDlls = currentUserKey.OpenSubKey(@"Software\Microsoft\Terminal Server Client\Default\AddIns\TsClientPlgn", false);
                if (regkeyPluginDlls != null)
                {
                    // A comma is added only when the first key supplied a non-empty name: names A
                    // and B give "A,B", only B gives "B".
                    if (addIns.Length > 0)
                    {
                        addIns = addIns + ",";
                    }
                    addIns = addIns + regkeyPluginDlls.GetValue("Name", "").ToString();
                    regkeyPluginDlls.Close();
                }
                
                // PluginDlls is left untouched when neither key exists or both names are empty.
                if (addIns.Length > 0)
                {
                    // Written through the AdvancedSettings interface, unlike the AdvancedSettings7
                    // and AdvancedSettings8 values above.
                    rdpClient.AdvancedSettings.PluginDlls = addIns;
                }
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, "axrdp7 set params error: " + e.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup: the client is created between BeginInit and EndInit, gets its
        /// initial ActiveX state from this type's resources, and is added to Controls at 0,0.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AxRdpControl7));
            this.rdpClient = new AxMsRdpClient7NotSafeForScripting();
            ((System.ComponentModel.ISupportInitialize)(this.rdpClient)).BeginInit();
            this.SuspendLayout();
            // 
            // rdpClient
            // 
            this.rdpClient.Enabled = true;
            this.rdpClient.Location = new System.Drawing.Point(0, 0);
            this.rdpClient.Name = "rdpClient";
            this.rdpClient.OcxState = ((AxHost.State)(resources.GetObject("rdpClient.OcxState")));
            this.rdpClient.Size = new System.Drawing.Size(150, 150);
            this.rdpClient.TabIndex = 0;
            // 
            // AxRdpControl7
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.rdpClient);
            this.Name = "AxRdpControl7";
            ((System.ComponentModel.ISupportInitialize)(this.rdpClient)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
