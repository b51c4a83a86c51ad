/*
 * Pairs two sockets for one relay direction: bytes are read from FromSocket and sent on ToSocket.
 */
using System.Net.Sockets;

namespace Telvador
{
    public class ForwardSocketPair
    {
        public Socket FromSocket;
        public Socket ToSocket;
    }
}
