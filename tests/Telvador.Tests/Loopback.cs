using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Tests share ConfigUtil, the settings file and the singletons, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvador.Tests
{
    /// <summary>
    /// Loopback peers for the tests: a free port, a one-page HTTP server and a websocket peer
    /// (Mono's HttpListener cannot accept websockets, so the handshake is done over a TcpListener).
    /// </summary>
    internal static class Loopback
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Serves every request with the given status and body until disposed.
        /// </summary>
        public static HttpListener Serve(int port, int status, string body)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] data = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Reads count bytes, or fewer when the peer closes first.
        /// </summary>
        public static string Read(Stream stream, int count)
        {
            return Encoding.ASCII.GetString(new BinaryReader(stream).ReadBytes(count));
        }
    }

    /// <summary>
    /// The server side of one websocket connection.
    /// </summary>
    internal class WebSocketPeer : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;

        public string Path { get; private set; }

        public WebSocketPeer(TcpListener listener)
        {
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(Loopback.Wait), "no websocket connection");
            _client = accept.Result;
            _stream = _client.GetStream();
            _stream.ReadTimeout = (int)Loopback.Wait.TotalMilliseconds;

            StringBuilder request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int b = _stream.ReadByte();
                Assert.True(b >= 0, "websocket request ended early");
                request.Append((char)b);
            }
            string key = null;
            foreach (string line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                if (line.StartsWith("GET "))
                {
                    Path = line.Split(' ')[1];
                }
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                {
                    key = line.Substring(line.IndexOf(':') + 1).Trim();
                }
            }
            string accept64 = Convert.ToBase64String(SHA1.Create().ComputeHash(
                Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n"
                + "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept64 + "\r\n\r\n");
            _stream.Write(response, 0, response.Length);
        }

        /// <summary>
        /// Reads one client frame (always masked) and returns its opcode and payload.
        /// </summary>
        public byte[] ReadFrame(out int opcode)
        {
            byte[] head = readBytes(2);
            opcode = head[0] & 0x0F;
            long length = head[1] & 0x7F;
            if (length == 126)
            {
                byte[] l = readBytes(2);
                length = (l[0] << 8) | l[1];
            }
            else if (length == 127)
            {
                byte[] l = readBytes(8);
                length = 0;
                foreach (byte b in l)
                {
                    length = (length << 8) | b;
                }
            }
            byte[] mask = readBytes(4);
            byte[] payload = readBytes((int)length);
            for (int i = 0; i < payload.Length; i++)
            {
                payload[i] ^= mask[i % 4];
            }
            return payload;
        }

        /// <summary>
        /// True once the client has sent something, false after the timeout.
        /// </summary>
        public bool WaitForData(int milliseconds)
        {
            return _client.Client.Poll(milliseconds * 1000, SelectMode.SelectRead);
        }

        /// <summary>
        /// True when the client dropped the connection without a close frame.
        /// </summary>
        public bool Closed()
        {
            try
            {
                return _stream.Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException e) when (!(e.InnerException is SocketException socket && socket.SocketErrorCode == SocketError.TimedOut))
            {
                return true;
            }
        }

        public void SendFrame(int opcode, byte[] payload)
        {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            frame.WriteByte((byte)payload.Length);
            frame.Write(payload, 0, payload.Length);
            _stream.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        private byte[] readBytes(int count)
        {
            byte[] data = new BinaryReader(_stream).ReadBytes(count);
            Assert.Equal(count, data.Length);
            return data;
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
