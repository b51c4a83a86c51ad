using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Telvador.Tests
{
    public class GatewayProxyTests
    {
        private static void send(NetworkStream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// An RDP client on the proxy's port and the gateway's side of the connection the proxy
        /// opens, after the gateway has read the requested desktop.
        /// </summary>
        private static void throughProxy(Action<NetworkStream, NetworkStream> run)
        {
            TcpListener gateway = new TcpListener(IPAddress.Loopback, 0);
            gateway.Start();
            GatewayProxy proxy = new GatewayProxy("127.0.0.1", ((IPEndPoint)gateway.LocalEndpoint).Port, "10.0.0.6", 3389);
            proxy.Start();
            try
            {
                using (TcpClient rdp = new TcpClient("127.0.0.1", proxy.ClientPort))
                using (TcpClient toGateway = gateway.AcceptTcpClient())
                {
                    NetworkStream gatewayStream = toGateway.GetStream();
                    gatewayStream.ReadTimeout = 10000;
                    Assert.Equal("10.0.0.6:3389", Loopback.Read(gatewayStream, "10.0.0.6:3389".Length));
                    NetworkStream rdpStream = rdp.GetStream();
                    rdpStream.ReadTimeout = 10000;
                    run(rdpStream, gatewayStream);
                }
            }
            finally
            {
                proxy.Close();
                gateway.Stop();
            }
        }

        [Fact]
        public void ProxyAsksTheGatewayForTheDesktopThenForwardsBothWays()
        {
            throughProxy((rdpStream, gatewayStream) =>
            {
                send(gatewayStream, "ok");
                send(rdpStream, "client hello");
                Assert.Equal("client hello", Loopback.Read(gatewayStream, 12));
                send(gatewayStream, "server hello");
                Assert.Equal("server hello", Loopback.Read(rdpStream, 12));

                // The desktop ends the session: the RDP client's connection ends too.
                gatewayStream.Close();
                Assert.Equal(0, rdpStream.Read(new byte[16], 0, 16));
            });
        }

        [Fact]
        public void BothConnectionsAreClosedWhenTheGatewayRefuses()
        {
            throughProxy((rdpStream, gatewayStream) =>
            {
                send(gatewayStream, "no route");
                Assert.Equal(0, gatewayStream.Read(new byte[16], 0, 16));
                Assert.Equal(0, rdpStream.Read(new byte[16], 0, 16));
            });
        }

        private static void assertClosed(TcpClient rdp)
        {
            rdp.GetStream().ReadTimeout = 10000;
            Assert.Equal(0, rdp.GetStream().Read(new byte[16], 0, 16));
        }

        [Fact]
        public void ProxyServesTheNextClientAfterAFailedHandshakeAndStopsOnClose()
        {
            int gatewayPort = Loopback.FreePort();
            GatewayProxy proxy = new GatewayProxy("127.0.0.1", gatewayPort, "10.0.0.6", 3389);
            proxy.Start();

            // The gateway refuses the connection.
            using (TcpClient rdp = new TcpClient("127.0.0.1", proxy.ClientPort))
            {
                assertClosed(rdp);
            }

            TcpListener gateway = new TcpListener(IPAddress.Loopback, gatewayPort);
            gateway.Start();
            try
            {
                // The gateway resets the connection instead of answering.
                using (TcpClient rdp = new TcpClient("127.0.0.1", proxy.ClientPort))
                {
                    TcpClient toGateway = gateway.AcceptTcpClient();
                    Assert.Equal("10.0.0.6:3389", Loopback.Read(toGateway.GetStream(), "10.0.0.6:3389".Length));
                    toGateway.LingerState = new LingerOption(true, 0);
                    toGateway.Close();
                    assertClosed(rdp);
                }

                using (TcpClient rdp = new TcpClient("127.0.0.1", proxy.ClientPort))
                {
                    var accept = gateway.AcceptTcpClientAsync();
                    Assert.True(accept.Wait(Loopback.Wait), "the proxy stopped serving");
                    accept.Result.Close();
                }
            }
            finally
            {
                gateway.Stop();
            }

            proxy.Close();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", proxy.ClientPort));
        }
    }
}
