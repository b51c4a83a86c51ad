using System;
using System.Diagnostics;

namespace Telvador
{
    public delegate void ConnectedEventHandler(object sender, ConnectedEventArgs e);

    public delegate void DisconnectedEventHandler(object sender, DisconnectedEventArgs e);

    public delegate void RebootEventHandler(object sender, RebootEventArgs e);

    public delegate void ReconnectSpiceEventHandler(object sender, ReconnectSpiceEventArgs e);

    public delegate void TerminalLockEventHandler();

    public delegate void TerminalUnlockEventHandler();

    public delegate void NetworkConnectedEventHandler();

    public delegate void NetworkDisconnectedEventHandler();

    public delegate void ReadRedirectDataHandler(object sender, DataReceivedEventArgs e);

    public class RebootEventArgs : EventArgs
    {
        public string Id { get; private set; }

        public RebootEventArgs(string id)
        {
            Id = id;
        }
    }

    public class ReconnectSpiceEventArgs : EventArgs
    {
        public Desktop Desktop { get; private set; }

        public ReconnectSpiceEventArgs(Desktop desktop)
        {
            Desktop = desktop;
        }
    }
}
