/*
 * Two read-only event payloads: one carries the IP and disconnect reason of a dropped connection,
 * the other only the IP of a new connection, each set once through its constructor.
 */
using Telvador.Log;
using System;

namespace Telvador
{
    public class DisconnectedEventArgs : EventArgs
    {
        private string _ip;

        private string _discReason;

        public string IP
        {
            get { return _ip; }
        }

        public string DisconnectReason
        {
            get { return _discReason; }
        }

        public DisconnectedEventArgs(string ip, string discReason)
        {
            _ip = ip;
            _discReason = discReason;
        }

    }

    public class ConnectedEventArgs : EventArgs
    {
        private string _ip;

        public string IP
        {
            get { return _ip; }
        }

        public ConnectedEventArgs(string ip)
        {
            _ip = ip;
        }
    }
}
