using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;

using Telvador.Log;

namespace WebSocketProxy
{
    /// <summary>
    /// Spice代理：SPICE客户端连接本机端口，每个连接（一个通道）经一个新的websocket转发到桌面的控制台地址
    /// </summary>
    public class WebSocketProxy
    {
        private const int BUFFER_SIZE = 64 * 1024;
        private const int CLOSE_TIMEOUT = 5000;

        private string _url;
        private TcpListener _listener;
        private List<TcpClient> _clients = new List<TcpClient>();
        private List<ClientWebSocket> _websockets = new List<ClientWebSocket>();
        private volatile bool _closed;
        private int _errorReported;

        /// <summary>
        /// websocket出错（无法连接或异常断开）时调用，只调用一次；CloseProxy引起的断开不调用
        /// </summary>
        public Action OnErrorDelegate;

        /// <summary>
        /// SPICE客户端连接的本机端口
        /// </summary>
        public int ClientPort { get; private set; }

        /// <param name="url">桌面的控制台websocket地址，如 ws://host:port/console/id</param>
        public WebSocketProxy(string url)
        {
            _url = url;
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            ClientPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            LogWriter.WriteLog(Level.INFO, "websocket代理端口 " + ClientPort + " -> " + _url);

            new Thread(new ThreadStart(accepting)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 停止监听并关闭所有转发
        /// </summary>
        public void CloseProxy()
        {
            _closed = true;
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                foreach (ClientWebSocket websocket in _websockets)
                {
                    websocket.Abort();
                }
            }
        }

        private void accepting()
        {
            while (!_closed)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => bridging(client)) { IsBackground = true }.Start();
                }
                catch (Exception e)
                {
                    if (!_closed)
                    {
                        LogWriter.WriteLog(Level.ERROR, "websocket代理accept失败: " + e.Message);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// 一个通道：websocket -> SPICE客户端 在本线程转发，SPICE客户端 -> websocket 在新线程转发
        /// </summary>
        private void bridging(TcpClient client)
        {
            ClientWebSocket websocket = new ClientWebSocket();
            lock (_clients)
            {
                _clients.Add(client);
                _websockets.Add(websocket);
            }
            bool viewerClosed = false;
            try
            {
                websocket.ConnectAsync(new Uri(_url), CancellationToken.None).Wait();
                NetworkStream stream = client.GetStream();
                new Thread(() =>
                {
                    if (tcpToWebSocket(stream, websocket))
                    {
                        viewerClosed = true;
                        try
                        {
                            websocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(CLOSE_TIMEOUT);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();

                byte[] buffer = new byte[BUFFER_SIZE];
                WebSocketReceiveResult result;
                while ((result = websocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result).MessageType != WebSocketMessageType.Close)
                {
                    try
                    {
                        stream.Write(buffer, 0, result.Count);
                    }
                    catch (Exception)
                    {
                        // SPICE客户端已关闭通道
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // 通道由SPICE客户端或CloseProxy关闭时的异常不算出错
                if (!_closed && !viewerClosed)
                {
                    LogWriter.WriteLog(Level.ERROR, "websocket连接失败或异常断开 " + _url + ": " + e.GetBaseException().Message);
                    if (Interlocked.Exchange(ref _errorReported, 1) == 0 && OnErrorDelegate != null)
                    {
                        OnErrorDelegate();
                    }
                }
            }
            lock (_clients)
            {
                _clients.Remove(client);
                _websockets.Remove(websocket);
            }
            client.Close();
            websocket.Dispose();
        }

        /// <summary>
        /// SPICE客户端发来的数据以二进制帧发出：客户端关闭通道时返回true；
        /// websocket出错时返回false，出错由接收一侧处理
        /// </summary>
        private static bool tcpToWebSocket(NetworkStream stream, ClientWebSocket websocket)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            while (true)
            {
                int length;
                try
                {
                    length = stream.Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    length = 0;
                }
                if (length <= 0)
                {
                    return true;
                }
                try
                {
                    websocket.SendAsync(new ArraySegment<byte>(buffer, 0, length), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
