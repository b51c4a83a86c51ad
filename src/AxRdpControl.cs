/*
 * Base WinForms control for a remote desktop session. Subclasses override Connect, Disconnect,
 * IsConnected and SetParameters, whose defaults here do nothing or report false, and route their
 * embedded client's connect and disconnect events into OnConnected and OnDisconnected, which
 * re-raise them to this control's own subscribers.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using AxMSTSCLib;
using MSTSCLib;

namespace Telvador
{
    public class AxRdpControl : UserControl
    {
        /// <summary>
        /// Connection settings are filled in by the subclass constructor before it calls
        /// SetParameters; this base class never reads them itself.
        /// </summary>
        protected string _server;
        protected int _port;
        protected string _username;
        protected string _password;
        protected bool _enableUSB;
        protected bool _enableClipboard;
        protected bool _enableAudio;
        private System.ComponentModel.IContainer components;
        public event EventHandler Connected;
        public event IMsTscAxEvents_OnDisconnectedEventHandler Disconnected;

        public AxRdpControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Connect to remote host
        /// </summary>
        public virtual void Connect() { }

        /// <summary>
        /// Disconnect from remote host
        /// </summary>
        public virtual void Disconnect() { }

        /// <summary>
        /// Called when connected to remote host
        /// </summary>
        public virtual void OnConnected(object sender, EventArgs e)
        {
            // The event is null when nobody subscribed; handlers receive the sender passed in,
            // which is the embedded client when wired by a subclass.
            if (Connected != null)
            {
                Connected(sender, e);
            }
        }

        /// <summary>
        /// Called when disconnected from remote host
        /// </summary>
        public virtual void OnDisconnected(object sender,IMsTscAxEvents_OnDisconnectedEvent e)
        {
            if (Disconnected != null)
            {
                Disconnected(sender, e);
            }
        }

        /// <summary>
        /// Check is connected to remote host
        /// </summary>
        public virtual bool IsConnected()
        {
            // A control with no client reports false until a subclass overrides this.
            return false;
        }

        public virtual void SetParameters() { }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
