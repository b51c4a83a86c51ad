/*
 * Runs a local TCP relay: Bind picks a random free port, Listen opens it, and a background accept
 * loop links each incoming client to a remote gateway. For each client it connects to the gateway,
 * sends the target address as "ip:port" and, if the reply contains "ok", starts two threads that
 * copy bytes in each direction until either side closes. ClientPort is meaningful only after
 * Start. Close tears down the listener and the recorded connections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Telvador.Log;

namespace Telvador
{
    public class GatewayProxy
    {
        /// <summary>
        /// Random.Next excludes its upper bound, so candidate ports run from 10000 to 59999.
        /// </summary>
        const int PORT_RANGE_START = 10000;
        const int PORT_RANGE_END = 60000;
        const int BACK_LOG = 20;
        const int SIZE_OF_GATEWAY_BUFFER = 1024 * 8;

        private int clientPort;
        private bool isWorking;
        private Socket gatewayProxySocket;
        /// <summary>
        /// Shared between the accept thread and Close, so every access locks the list itself. Only
        /// the client-to-gateway pair of each connection is added, but because it references both
        /// sockets Close still reaches them all.
        /// </summary>
        private List<ForwardSocketPair> forwardSocketPairs = new List<ForwardSocketPair>();

        private string rdGatewayAddress;
        private int rdGatewayPort;
        private string vmIP;
        private int vmPort;

        /// <summary>
        /// -1 once Bind has failed every attempt; otherwise the local port that clients should
        /// connect to.
        /// </summary>
        public int ClientPort
        {
            get { return clientPort; }
        }

        public GatewayProxy(string rdGatewayAddress, int rdGatewayPort, string vmIP, int vmPort)
        {
            this.rdGatewayAddress = rdGatewayAddress;
            this.rdGatewayPort = rdGatewayPort;
            this.vmIP = vmIP;
            this.vmPort = vmPort;
        }

        /// <summary>
        /// The order matters: Listen and StartWorking both do nothing when Bind has left clientPort
        /// at -1.
        /// </summary>
        public void Start()
        {
            Bind();
            Listen();
            StartWorking();
        }

        /// <summary>
        /// Closing the listener makes the accept thread's blocked Accept throw, which ends its
        /// loop. Closing each relayed socket likewise ends the forwarding threads that are reading
        /// from it.
        /// </summary>
        public void Close()
        {
            CloseSocket(gatewayProxySocket, true);
            lock (forwardSocketPairs)
            {
                foreach (ForwardSocketPair forwardSocketPair in forwardSocketPairs)
                {
                    CloseSocket(forwardSocketPair.FromSocket, true);
                    CloseSocket(forwardSocketPair.ToSocket, true);
                }
            }

            isWorking = false;
        }

        /// <summary>
        /// Makes up to 200 attempts. A port already in use makes Bind throw; the failed socket is
        /// closed and the error logged, and the next try creates a fresh socket on another random
        /// port.
        /// </summary>
        public void Bind()
        {
            Random random = new Random();
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    clientPort = random.Next(PORT_RANGE_START, PORT_RANGE_END);
                    IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, clientPort);
                    gatewayProxySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    gatewayProxySocket.Bind(localEndPoint);
                    return;
                }
                catch (Exception e)
                {
                    CloseSocket(gatewayProxySocket, false);
                    LogWriter.WriteLog(Level.ERROR, "gatewayProxySocket bind error: " + e.ToString());
                }
            }

            // Every attempt failed; -1 is the sentinel that Listen and StartWorking check.
            clientPort = -1;
            gatewayProxySocket = null;
        }

        public void Listen()
        {
            if (clientPort == -1)
            {
                return;
            }

            try
            {
                // Asks for a queue of up to 20 pending connections that have not yet been
                // accepted.
                gatewayProxySocket.Listen(BACK_LOG);
            }
            catch (Exception e)
            {
                CloseSocket(gatewayProxySocket, false);
                LogWriter.WriteLog(Level.ERROR, "gatewayProxySocket listen error: " + e.ToString());
            }
        }

        public void StartWorking()
        {
            if (clientPort == -1 || isWorking)
            {
                return;
            }

            // The accept loop runs on a background thread, so it does not keep the process alive.
            // The isWorking check above prevents a second loop on the same listener.
            Thread proxyThread = new Thread(new ThreadStart(Working))
            {
                IsBackground = true
            };
            proxyThread.Start();

            isWorking = true;
        }

        /// <summary>
        /// Each iteration handles one client through the whole gateway handshake before accepting
        /// the next. A slow gateway therefore holds up later clients for up to the 10-second
        /// connect wait plus however long the reply takes.
        /// </summary>
        private void Working()
        {
            while (true)
            {
                bool connected = true;

                Socket fromSocket = null;
                Socket rdGatewaySocket = null;

                try
                {
                    fromSocket = gatewayProxySocket.Accept();
                }
                catch (Exception e)
                {
                    // Accept fails once the listener has been closed, whether by Close or
                    // otherwise, and this is the loop's only exit.
                    CloseSocket(gatewayProxySocket, false);
                    LogWriter.WriteLog(Level.ERROR, "gatewayProxySocket accept error: " + e.ToString());
                    isWorking = false;
                    break;
                }

                try
                {
                    rdGatewaySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IPEndPoint rdEndPoint = new IPEndPoint(IPAddress.Parse(rdGatewayAddress), rdGatewayPort);
                    IAsyncResult connectResult = rdGatewaySocket.BeginConnect(rdEndPoint, null, null);
                    // Waits up to 10000 ms. The handle is also signalled when the attempt fails
                    // quickly, so a refused connection passes this check and shows up as an error
                    // on the Send below.
                    bool connectSuccess = connectResult.AsyncWaitHandle.WaitOne(10000, true);
                    if (!connectSuccess)
                    {
                        connected = false;
                        LogWriter.WriteLog(Level.ERROR, "rdGatewaySocket connect timeout");
                        CloseSocket(fromSocket, true);
                        CloseSocket(rdGatewaySocket, true);
                    }
                }
                catch (Exception e)
                {
                    connected = false;
                    LogWriter.WriteLog(Level.ERROR, "rdGatwaySocket connect error: " + e.ToString());
                    CloseSocket(fromSocket, true);
                    CloseSocket(rdGatewaySocket, true);
                }

                if (connected)
                {
                    byte[] connectData = Encoding.ASCII.GetBytes(vmIP + ":" + vmPort);
                    try
                    {
                        rdGatewaySocket.Send(connectData);
                    }
                    catch (Exception e)
                    {
                        LogWriter.WriteLog(Level.ERROR, "rdGatwaySocket send error: " + e.ToString());
                        CloseSocket(fromSocket, true);
                        CloseSocket(rdGatewaySocket, true);
                        continue;
                    }

                    byte[] receiveData = new byte[1024];
                    int receiveLength;
                    try
                    {
                        // One Receive of at most 1024 bytes is taken as the whole reply; a gateway
                        // that has closed the connection returns 0, which yields an empty message.
                        receiveLength = rdGatewaySocket.Receive(receiveData);
                    }
                    catch (Exception e)
                    {
                        LogWriter.WriteLog(Level.ERROR, "rdGatwaySocket receive error: " + e.ToString());
                        CloseSocket(fromSocket, true);
                        CloseSocket(rdGatewaySocket, true);
                        continue;
                    }
                    string receiveMsg = Encoding.ASCII.GetString(receiveData, 0, receiveLength);
                    // Any reply that contains "ok" anywhere counts as acceptance; any other reply
                    // closes both sockets.
                    if (receiveMsg.Contains("ok"))
                    {
                        LogWriter.WriteLog(Level.INFO, "rdGatewaySocket receive ok");

                        ForwardSocketPair forwardRDPToVM = new ForwardSocketPair
                        {
                            FromSocket = fromSocket,
                            ToSocket = rdGatewaySocket
                        };

                        // One thread runs per direction. Both are started before the next Accept,
                        // and each closes both sockets when its own side ends.
                        Thread forwardRDPToVMThread = new Thread(new ParameterizedThreadStart(ForwardRDPTraffic))
                        {
                            IsBackground = true
                        };
                        forwardRDPToVMThread.Start(forwardRDPToVM);
                        lock (forwardSocketPairs)
                        {
                            forwardSocketPairs.Add(forwardRDPToVM);
                        }

                        ForwardSocketPair forwardVMToRDP = new ForwardSocketPair
                        {
                            FromSocket = rdGatewaySocket,
                            ToSocket = fromSocket
                        };

                        Thread forwardVMToRDPThread = new Thread(new ParameterizedThreadStart(ForwardRDPTraffic))
                        {
                            IsBackground = true
                        };
                        forwardVMToRDPThread.Start(forwardVMToRDP);
                    }
                    else
                    {
                        CloseSocket(fromSocket, true);
                        CloseSocket(rdGatewaySocket, true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies up to 8 KB per Receive from FromSocket to ToSocket. Receive returns 0 when the
        /// peer has closed its side, and throws when a socket fails or was closed by the opposite
        /// thread or by Close. In both cases both sockets are closed, which also ends the other
        /// direction's pending Receive.
        /// </summary>
        private void ForwardRDPTraffic(object forwardSocketObject)
        {
            ForwardSocketPair socketPair = (ForwardSocketPair)forwardSocketObject;

            Socket fromSocket = socketPair.FromSocket;
            Socket toSocket = socketPair.ToSocket;

            byte[] buffer = new byte[SIZE_OF_GATEWAY_BUFFER];
            int length;
            try
            {
                while ((length = fromSocket.Receive(buffer)) > 0)
                {
                    // Only the bytes actually received in this round are forwarded, not the whole
                    // buffer.
                    toSocket.Send(buffer, 0, length, SocketFlags.None);
                }
                // 一端正常关闭时，两端的连接一并关闭
                CloseSocket(fromSocket, true);
                CloseSocket(toSocket, true);
            }
            catch (Exception)
            {
                CloseSocket(fromSocket, true);
                CloseSocket(toSocket, true);
            }
        }

        /// <summary>
        /// Shutdown throws on an already closed socket or a null reference; that exception is
        /// printed, and the finally block still runs Close, which the null-conditional call skips
        /// for null.
        /// </summary>
        private void CloseSocket(Socket socket, bool needsShutdown = true)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                // 监听中或未连接的socket无法Shutdown，仍需关闭
                socket?.Close();
            }
        }
    }
}
