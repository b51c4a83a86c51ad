// Stand-in for the Telvador management server: the receiver websocket (server push to
// terminals), the SPICE console websocket (echo), the RD gateway port and the desktops' RDP port.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ManagementServer
{
    static class Sockets
    {
        // 每个终端一个连接；发送时加锁，避免并发写
        record Receiver(WebSocket Socket, SemaphoreSlim SendLock);

        static readonly Dictionary<string, Receiver> receivers = new();

        public static void StartReceiver(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try
            {
                listener.Start();
                Console.WriteLine("receiver websocket ws://127.0.0.1:" + port + "/<MAC>");
            }
            catch (Exception e)
            {
                Console.WriteLine("receiver websocket port " + port + " not available: " + e.Message);
                return;
            }
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(() => Receive(context));
                }
            });
        }

        // 接受 websocket 并逐条处理消息，直到对方关闭；路径不对时回 404
        static async Task Serve(HttpListenerContext context, bool accept, Func<WebSocket, byte[], WebSocketReceiveResult, Task> onMessage, Action<WebSocket> onOpen = null)
        {
            if (!context.Request.IsWebSocketRequest || !accept)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            onOpen?.Invoke(socket);
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    await onMessage(socket, buffer, result);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(context.Request.Url.AbsolutePath + ": " + e.Message);
            }
            finally
            {
                socket.Dispose();
            }
        }

        static async Task Receive(HttpListenerContext context)
        {
            string mac = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/').ToUpper();
            Receiver receiver = null;
            await Serve(context, mac != "", async (socket, buffer, result) =>
            {
                string action = ActionOf(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (action == "heartbeat")
                    await Send(receiver, "{\"action\": \"heartbeat\"}");
                else if (action == "logout")
                    Console.WriteLine("receiver logout: " + mac);
            }, socket =>
            {
                receiver = new Receiver(socket, new SemaphoreSlim(1, 1));
                lock (receivers)
                {
                    receivers[mac] = receiver;
                }
            });
            lock (receivers)
            {
                if (receiver != null && receivers.TryGetValue(mac, out Receiver current) && current == receiver)
                    receivers.Remove(mac);
            }
        }

        static string ActionOf(string text)
        {
            try
            {
                return JsonDocument.Parse(text).RootElement.GetProperty("action").GetString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        static async Task Send(Receiver receiver, string text)
        {
            await receiver.SendLock.WaitAsync();
            try
            {
                await receiver.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e)
            {
                Console.WriteLine("receiver send failed: " + e.Message);
            }
            finally
            {
                receiver.SendLock.Release();
            }
        }

        // 向这些终端中已连接的发送消息，返回发送的个数
        public static int Push(IEnumerable<string> macs, string text)
        {
            int count = 0;
            lock (receivers)
            {
                foreach (string mac in macs)
                {
                    if (receivers.TryGetValue(mac.ToUpper(), out Receiver receiver) && receiver.Socket.State == WebSocketState.Open)
                    {
                        count++;
                        _ = Send(receiver, text);
                    }
                }
            }
            return count;
        }

        // SPICE 控制台：原样回送收到的消息
        public static Task EchoConsole(HttpListenerContext context, string id)
        {
            bool known;
            lock (State.Sync)
            {
                known = State.Data.Desktops.Exists(d => d.Id == id);
            }
            return Serve(context, known, (socket, buffer, result) =>
                socket.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None));
        }

        // 端口被占用时只打印一行，其余服务照常运行
        public static void StartTcp(int port, string what, Func<TcpClient, Task> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                Console.WriteLine(what + " tcp 127.0.0.1:" + port);
            }
            catch (SocketException e)
            {
                Console.WriteLine(what + " port " + port + " not available: " + e.Message);
                return;
            }
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => serve(client));
                }
            });
        }

        // 网关：读取 "ip:port"，连上后回复 "ok"，再双向转发；连不上则直接关闭
        public static async Task Gateway(TcpClient client)
        {
            using (client)
            using (var remote = new TcpClient())
            {
                NetworkStream stream = client.GetStream();
                var buffer = new byte[1024];
                int length = await stream.ReadAsync(buffer);
                string target = Encoding.ASCII.GetString(buffer, 0, length).Trim();
                try
                {
                    int colon = target.LastIndexOf(':');
                    using var timeout = new CancellationTokenSource(5000);
                    await remote.ConnectAsync(target.Substring(0, colon), int.Parse(target.Substring(colon + 1)), timeout.Token);
                }
                catch (Exception e)
                {
                    Console.WriteLine("gateway cannot reach " + target + ": " + e.Message);
                    return;
                }
                Console.WriteLine("gateway forwarding to " + target);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("ok"));
                NetworkStream remoteStream = remote.GetStream();
                await Task.WhenAny(Pipe(stream, remoteStream), Pipe(remoteStream, stream));
            }
        }

        // 复制到对方关闭为止，忽略连接错误
        static Task Pipe(Stream from, Stream to) => from.CopyToAsync(to).ContinueWith(_ => { });

        // 桌面的 RDP 服务：接受连接并保持，直到客户端关闭
        public static async Task Hold(TcpClient client)
        {
            Console.WriteLine("rdp connection from " + client.Client.RemoteEndPoint);
            using (client)
            {
                await Pipe(client.GetStream(), Stream.Null);
            }
            Console.WriteLine("rdp connection closed");
        }
    }
}
