using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Telvador.Tests
{
    public class SpiceTests
    {
        [Fact]
        public void CommandLineQuotesValuesAndMapsEffectsAndCompression()
        {
            SpiceConnection connection = new SpiceConnection("10.0.0.9", 5901, "d 1", "my \"lab\" dir\\", "pass word");
            connection.ColorDepth = 24;
            connection.DisplayEffects = 0;
            connection.PreferredCompression = SpicePreferredCompression.QUIC;
            string args = connection.GenerateCommandLineArgs();
            Assert.StartsWith("--host=10.0.0.9 --port=5901 ", args);
            Assert.Contains(" \"--title=my \\\"lab\\\" dir\\\\\" ", args);
            Assert.Contains(" \"--os-password=pass word\" ", args);
            Assert.Contains(" \"--vm-id=d 1\" ", args);
            Assert.Contains(" --spice-color-depth=24 ", args);
            Assert.Contains(" --spice-disable-effects=all ", args);
            Assert.EndsWith(" --spice-preferred-compression=quic", args);

            connection.DisplayEffects = 1;
            connection.PreferredCompression = SpicePreferredCompression.AUTO_GLZ;
            args = connection.GenerateCommandLineArgs();
            Assert.Contains("--spice-disable-effects=font-smooth,animation", args);
            Assert.EndsWith("--spice-preferred-compression=auto-glz", args);

            connection.DisplayEffects = 2;
            connection.PreferredCompression = SpicePreferredCompression.AUTO;
            args = connection.GenerateCommandLineArgs();
            Assert.DoesNotContain("--spice-disable-effects", args);
            Assert.DoesNotContain("--spice-preferred-compression", args);
        }

        [Fact]
        public void ViewerStartsAgainstTheProxyPortAndReportsItsChannel()
        {
            TcpListener proxyPort = new TcpListener(IPAddress.Loopback, 0);
            proxyPort.Start();
            SpiceConnection connection = new SpiceConnection("127.0.0.1", ((IPEndPoint)proxyPort.LocalEndpoint).Port, "d1", "lab");
            BlockingCollection<string> output = new BlockingCollection<string>();
            ManualResetEventSlim exited = new ManualResetEventSlim();
            connection.OnReadStandardError += (sender, e) => { if (e.Data != null) output.Add(e.Data); };
            connection.OnProcessExited += (sender, e) => exited.Set();
            // Mono starts a program by its bare name only when the file is executable.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start("chmod", "+x \"" + SpiceConnection.GetComponentPath() + "\"").WaitForExit();
            }
            string directory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                Assert.Equal(SpiceStatus.SUCCESS, connection.Connect());
                using (TcpClient channel = proxyPort.AcceptTcpClient())
                {
                    // The viewer reports its channel once the console (here an echo) answers.
                    NetworkStream echo = channel.GetStream();
                    new Thread(() => { try { echo.CopyTo(echo); } catch (Exception) { } }) { IsBackground = true }.Start();
                    string line;
                    Assert.True(output.TryTake(out line, Loopback.Wait));
                    Assert.Equal("telvador:new display channel", line);
                }
                Assert.True(exited.Wait(Loopback.Wait));

                // Without the viewer in the working directory nothing starts.
                Directory.SetCurrentDirectory(Path.GetTempPath());
                Assert.Equal(SpiceStatus.UNKNOWN, connection.Connect());
            }
            finally
            {
                Directory.SetCurrentDirectory(directory);
                proxyPort.Stop();
            }
        }

        [Fact]
        public void ProxyBridgesEachViewerChannelToItsOwnWebSocket()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            WebSocketProxy.WebSocketProxy proxy = new WebSocketProxy.WebSocketProxy("ws://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/console/d1");
            proxy.Start();
            try
            {
                using (TcpClient viewer = new TcpClient("127.0.0.1", proxy.ClientPort))
                using (WebSocketPeer console = new WebSocketPeer(server))
                {
                    Assert.Equal("/console/d1", console.Path);
                    NetworkStream stream = viewer.GetStream();
                    stream.ReadTimeout = 10000;
                    byte[] hello = { 0x52, 0x45, 0x44, 0x51, 0x00, 0xFF };
                    stream.Write(hello, 0, hello.Length);
                    int opcode;
                    Assert.Equal(hello, console.ReadFrame(out opcode));
                    Assert.Equal(2, opcode);

                    console.SendFrame(2, Encoding.ASCII.GetBytes("link reply"));
                    Assert.Equal("link reply", Loopback.Read(stream, 10));

                    // A second channel gets a websocket of its own.
                    using (TcpClient second = new TcpClient("127.0.0.1", proxy.ClientPort))
                    using (WebSocketPeer secondConsole = new WebSocketPeer(server))
                    {
                        second.GetStream().Write(hello, 0, 2);
                        Assert.Equal(new byte[] { 0x52, 0x45 }, secondConsole.ReadFrame(out opcode));
                    }
                }
            }
            finally
            {
                proxy.CloseProxy();
                server.Stop();
            }
        }

        [Fact]
        public void ProxyReportsAWebSocketThatCannotConnect()
        {
            WebSocketProxy.WebSocketProxy proxy = new WebSocketProxy.WebSocketProxy("ws://127.0.0.1:" + Loopback.FreePort() + "/console/d1");
            ManualResetEventSlim failed = new ManualResetEventSlim();
            proxy.OnErrorDelegate = () => failed.Set();
            proxy.Start();
            try
            {
                using (new TcpClient("127.0.0.1", proxy.ClientPort))
                {
                    Assert.True(failed.Wait(Loopback.Wait));
                }
            }
            finally
            {
                proxy.CloseProxy();
            }
        }
    }
}
