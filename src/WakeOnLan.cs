using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Telvador
{
    /// <summary>
    /// 网络唤醒（Wake-on-LAN）：构造并发送魔术包
    /// </summary>
    public class WakeOnLan
    {
        private const int MAC_LENGTH = 6;       //MAC地址字节数
        private const int MAC_REPEAT = 16;      //魔术包中MAC地址重复次数

        /// <summary>
        /// 魔术包：6个0xFF，然后是重复16次的MAC地址
        /// </summary>
        /// <param name="mac">MAC地址，格式为"AA:BB:CC:DD:EE:FF"或"AA-BB-CC-DD-EE-FF"，格式错误时抛出FormatException</param>
        public static byte[] BuildMagicPacket(string mac)
        {
            // PhysicalAddress.Parse只接受以"-"分隔的大写十六进制
            byte[] address = PhysicalAddress.Parse(mac.Trim().Replace(':', '-').ToUpper()).GetAddressBytes();
            if (address.Length != MAC_LENGTH)
            {
                throw new FormatException("MAC地址格式错误: " + mac);
            }

            byte[] packet = new byte[MAC_LENGTH * (MAC_REPEAT + 1)];
            for (int i = 0; i < MAC_LENGTH; i++)
            {
                packet[i] = 0xFF;
            }
            for (int i = 1; i <= MAC_REPEAT; i++)
            {
                Buffer.BlockCopy(address, 0, packet, i * MAC_LENGTH, MAC_LENGTH);
            }
            return packet;
        }

        /// <summary>
        /// 向指定地址发送一个魔术包，唤醒终端时为广播地址的9端口
        /// </summary>
        public static void Send(string mac, IPEndPoint endPoint)
        {
            byte[] packet = BuildMagicPacket(mac);
            using (UdpClient client = new UdpClient(endPoint.AddressFamily))
            {
                client.EnableBroadcast = true;
                client.Send(packet, packet.Length, endPoint);
            }
        }
    }
}
