/*
 * Keeps a websocket alive with two timers. Every five minutes the send timer sends a heartbeat and
 * arms a one-minute receive timer. If the receive timer fires before Reset or Stop cancels it, the
 * websocket is closed with CLOSE_CODE_NO_STATUS and the send cycle restarts.
 */
using Telvador.Log;
using System.Threading;
using System.Timers;

namespace Telvador
{
    public class HeartBeat
    {

        private int _sendtimeout;
        private int _receivetimeout;
        private System.Timers.Timer _sendTimer;
        private System.Timers.Timer _receiveTimer;

        private static HeartBeat heartBeat;

        private HeartBeat()
        {
            _sendtimeout = 5 * 60 * 1000;
            _receivetimeout = 1 * 60 * 1000;
            _sendTimer = new System.Timers.Timer(_sendtimeout);

            _sendTimer.Elapsed += new ElapsedEventHandler(SendBeat);
            _sendTimer.AutoReset = true;

            _receiveTimer = new System.Timers.Timer(_receivetimeout);
            _receiveTimer.Elapsed += (sender, e) =>
            {
                // Reset runs before the close so that the receive timer, which auto-resets, does
                // not fire again every minute.
                Reset();
                WebsocketReceiver.GetReceiver().CloseWebsocket(WebsocketReceiver.CLOSE_CODE_NO_STATUS);
            };

        }

        public static HeartBeat GetHeartBeat()
        {
            if (heartBeat == null)
                heartBeat = new HeartBeat();
            return heartBeat;
        }

        public void Reset()
        {
            // Stopping and then starting the send timer restarts its full five-minute wait.
            _sendTimer.Stop();
            _receiveTimer.Stop();
            _sendTimer.Start();
        }

        public void Start()
        {
            _sendTimer.Start();
        }
        public void Stop()
        {
            _sendTimer.Stop();
            _receiveTimer.Stop();
        }

        private void SendBeat(object sender, ElapsedEventArgs e)
        {
            _receiveTimer.Stop();
            WebsocketReceiver.GetReceiver().SendHeartBeat();
            _receiveTimer.Start();
        }
    }
}
