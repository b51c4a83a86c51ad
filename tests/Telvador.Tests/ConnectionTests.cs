using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Telvador.Configuration;
using Xunit;

namespace Telvador.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void MstscGetsAnRdpFileForTheDesktopAndReportsAFailedStart()
        {
            ConfigUtil.InitializeConfigData();
            ConfigUtil.MultiMonitor = true;
            ConfigUtil.Color = 24;
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            bool connected = false;

            new MstscRdp("10.0.0.8", 3390, "alice", "secret", false, true, true)
                .Connect(() => connected = true, () => disconnected.Set(), () => { });

            // mstsc.exe does not exist here, so the start fails and nothing stays running.
            Assert.True(disconnected.Wait(Loopback.Wait));
            Assert.False(connected);
            Assert.Empty(MstscRdp.RunningProcesses);

            string[] rdp = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telvador.rdp"));
            Assert.Contains("full address:s:10.0.0.8:3390", rdp);
            Assert.Contains("username:s:alice", rdp);
            Assert.Contains("audiomode:i:2", rdp);
            Assert.Contains("redirectclipboard:i:1", rdp);
            Assert.Contains("redirectdrives:i:1", rdp);
            Assert.Contains("use multimon:i:1", rdp);
            Assert.Contains("session bpp:i:24", rdp);
            Assert.DoesNotContain(rdp, line => line.Contains("secret"));
        }

        [Fact]
        public void ReceiverCarriesHeartbeatLogoutAndTheServersShutdown()
        {
            TcpListener placePort = new TcpListener(IPAddress.Loopback, 0);
            placePort.Start();
            ConfManager.GetManager().SetConfigItem("placeWebsocketPort", ((IPEndPoint)placePort.LocalEndpoint).Port.ToString());
            ConfigUtil.InitializeConfigData();
            ConfigUtil.Server = "http://127.0.0.1:18000";
            WebsocketReceiver receiver = WebsocketReceiver.GetReceiver();
            receiver.Start();
            try
            {
                using (WebSocketPeer server = new WebSocketPeer(placePort))
                {
                    Assert.Equal("/" + ConfigUtil.MAC, server.Path);
                    // The socket is open once the client has read the handshake reply.
                    for (int i = 0; i < 50 && !server.WaitForData(200); i++)
                    {
                        receiver.SendHeartBeat();
                    }
                    int opcode;
                    Assert.Equal("{\"action\":\"heartbeat\"}", Encoding.UTF8.GetString(server.ReadFrame(out opcode)));
                    Assert.Equal(1, opcode);
                    while (server.WaitForData(200))
                    {
                        server.ReadFrame(out opcode);
                    }

                    receiver.SendLogoutInfo();
                    Assert.Equal("{\"action\":\"logout\"}", Encoding.UTF8.GetString(server.ReadFrame(out opcode)));

                    // The server's shutdown command runs shutdown.exe; here a script of that name
                    // records its arguments (never on Windows, where it would power off).
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        string bin = Path.Combine(Path.GetTempPath(), "telvador-shutdown");
                        string recorded = Path.Combine(bin, "args");
                        Directory.CreateDirectory(bin);
                        File.Delete(recorded);
                        File.WriteAllText(Path.Combine(bin, "shutdown.exe"), "#!/bin/sh\necho \"$@\" > " + recorded + "\n");
                        Process.Start("chmod", "+x " + Path.Combine(bin, "shutdown.exe")).WaitForExit();
                        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

                        server.SendFrame(1, Encoding.UTF8.GetBytes("{\"action\": \"shutdown\"}"));
                        for (int i = 0; i < 50 && !File.Exists(recorded); i++)
                        {
                            Thread.Sleep(200);
                        }
                        Thread.Sleep(200);
                        Assert.Equal("-f -s -t 0", File.ReadAllText(recorded).Trim());
                    }

                    // 1005 may not be sent in a close frame: the socket is dropped instead.
                    receiver.CloseWebsocket(1005);
                    Assert.True(server.Closed());
                }

                // The receiver connects again by itself.
                using (WebSocketPeer server = new WebSocketPeer(placePort))
                {
                    Assert.Equal("/" + ConfigUtil.MAC, server.Path);
                }
            }
            finally
            {
                ConfManager.GetManager().SetConfigItem("placeWebsocketPort", "");
                placePort.Stop();
            }
        }

        [Fact]
        public void BootSendsOneMagicPacketPerTerminal()
        {
            using (UdpClient terminals = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                terminals.Client.ReceiveTimeout = 10000;
                IPEndPoint endPoint = (IPEndPoint)terminals.Client.LocalEndPoint;
                WakeOnLan.Send("00:11:22:33:44:55", endPoint);
                WakeOnLan.Send("aa-bb-cc-dd-ee-0f", endPoint);

                IPEndPoint from = null;
                foreach (byte[] mac in new[] { new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 }, new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x0F } })
                {
                    byte[] packet = terminals.Receive(ref from);
                    Assert.Equal(102, packet.Length);
                    for (int i = 0; i < 6; i++)
                    {
                        Assert.Equal(0xFF, packet[i]);
                    }
                    for (int i = 6; i < 102; i++)
                    {
                        Assert.Equal(mac[(i - 6) % 6], packet[i]);
                    }
                }
                Assert.Equal(0, terminals.Available);
            }
            Assert.Throws<FormatException>(() => WakeOnLan.BuildMagicPacket("00:11:22"));
        }
    }
}
