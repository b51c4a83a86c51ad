using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// 接收服务端推送的命令（如课室关机），并发送心跳和注销通知
    /// 地址：ws://服务器:PlaceWebsocketPort/MAC，断开后自动重连
    /// </summary>
    public class WebsocketReceiver
    {
        private const int RECONNECT_INTERVAL = 5000;
        private const int SEND_TIMEOUT = 10000;
        private const int BUFFER_SIZE = 4096;
        // 1005 是保留的关闭码，不能出现在关闭帧里
        public const int CLOSE_CODE_NO_STATUS = 1005;

        private static WebsocketReceiver receiver;

        private Thread _thread;
        private volatile ClientWebSocket _websocket;
        private object _sendLock = new object();

        private WebsocketReceiver()
        {
        }

        public static WebsocketReceiver GetReceiver()
        {
            if (receiver == null)
            {
                receiver = new WebsocketReceiver();
            }
            return receiver;
        }

        /// <summary>
        /// 启动后台连接线程；服务器地址未设置时等待，设置后再连接
        /// </summary>
        public void Start()
        {
            if (_thread != null)
            {
                return;
            }
            _thread = new Thread(new ThreadStart(working)) { IsBackground = true };
            _thread.Start();
        }

        public void SendHeartBeat()
        {
            send("heartbeat");
        }

        public void SendLogoutInfo()
        {
            send("logout");
        }

        /// <summary>
        /// 关闭当前连接，之后后台线程会重连；1005 不能发送，直接断开
        /// </summary>
        public void CloseWebsocket(int code)
        {
            ClientWebSocket websocket = _websocket;
            if (websocket == null)
            {
                return;
            }
            LogWriter.WriteLog(Level.INFO, "关闭websocket，关闭码" + code);
            lock (_sendLock)
            {
                try
                {
                    if (code == CLOSE_CODE_NO_STATUS)
                    {
                        websocket.Abort();
                    }
                    else
                    {
                        websocket.CloseOutputAsync((WebSocketCloseStatus)code, "", CancellationToken.None).Wait(SEND_TIMEOUT);
                    }
                }
                catch (Exception e)
                {
                    LogWriter.WriteLog(Level.WARN, "关闭websocket失败：" + e.Message);
                    websocket.Abort();
                }
            }
        }

        private void working()
        {
            string lastError = null;
            while (true)
            {
                // 每次都重新读取，首次运行时服务器地址稍后才设置
                string server = ConfigUtil.Server;
                if (!string.IsNullOrEmpty(server))
                {
                    if (!server.Contains("http"))
                    {
                        server = "http://" + server;
                    }
                    string url = "ws://" + new Uri(server).Host + ":" + ConfigUtil.PlaceWebsocketPort + "/" + ConfigUtil.MAC;
                    ClientWebSocket websocket = new ClientWebSocket();
                    try
                    {
                        websocket.ConnectAsync(new Uri(url), CancellationToken.None).Wait();
                        _websocket = websocket;
                        lastError = null;
                        LogWriter.WriteLog(Level.INFO, "websocket已连接：" + url);
                        HeartBeat.GetHeartBeat().Start();
                        receiving(websocket);
                        LogWriter.WriteLog(Level.INFO, "websocket已关闭：" + url);
                    }
                    catch (Exception e)
                    {
                        // 服务器不可达时每次重连都失败，相同的错误只记一次
                        string error = "websocket连接失败或断开：" + url + " " + e.GetBaseException().Message;
                        if (error != lastError)
                        {
                            LogWriter.WriteLog(Level.WARN, error);
                            lastError = error;
                        }
                    }
                    _websocket = null;
                    HeartBeat.GetHeartBeat().Stop();
                    websocket.Dispose();
                }
                Thread.Sleep(RECONNECT_INTERVAL);
            }
        }

        /// <summary>
        /// 接收消息直到连接关闭，每条消息重置心跳
        /// </summary>
        private void receiving(ClientWebSocket websocket)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            while (true)
            {
                WebSocketReceiveResult result = websocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                HeartBeat.GetHeartBeat().Reset();

                string text = Encoding.UTF8.GetString(buffer, 0, result.Count);
                LogWriter.WriteLog(Level.DEBUG, "websocket收到消息：" + text);
                try
                {
                    Dictionary<string, object> message = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                    if (message.ContainsKey("action") && (string)message["action"] == "shutdown")
                    {
                        LogWriter.WriteLog(Level.INFO, "收到服务端关机命令");
                        Utils.CmdShutdown();
                    }
                }
                catch (Exception e)
                {
                    LogWriter.WriteLog(Level.WARN, "websocket消息无法解析：" + text + " " + e.Message);
                }
            }
        }

        private void send(string action)
        {
            Dictionary<string, string> message = new Dictionary<string, string>();
            message.Add("action", action);
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(message));

            lock (_sendLock)
            {
                ClientWebSocket websocket = _websocket;
                if (websocket == null || websocket.State != WebSocketState.Open)
                {
                    LogWriter.WriteLog(Level.WARN, "websocket未连接，未发送" + action);
                    return;
                }
                try
                {
                    websocket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).Wait(SEND_TIMEOUT);
                }
                catch (Exception e)
                {
                    LogWriter.WriteLog(Level.ERROR, "websocket发送" + action + "失败：" + e.Message);
                }
            }
        }
    }
}
