// Stand-in for TelvadorSpiceClient.exe, the external SPICE viewer the client starts: it connects
// to --host/--port, sends a few bytes through the channel and reads them back from the console
// (which echoes), reports the result on stderr the way Desktop.onSpiceOutput reads it, and stays
// until the peer closes the connection.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace TelvadorSpiceClient
{
    static class Program
    {
        static int Main(string[] args)
        {
            string host = null;
            int port = -1;
            foreach (string arg in args)
            {
                if (arg.StartsWith("--host="))
                {
                    host = arg.Substring("--host=".Length);
                }
                else if (arg.StartsWith("--port="))
                {
                    int.TryParse(arg.Substring("--port=".Length), out port);
                }
            }

            TcpClient client = new TcpClient();
            NetworkStream stream;
            try
            {
                // 经通道发几个字节并读回：控制台回送后才算通道已连上
                client.Connect(host, port);
                stream = client.GetStream();
                byte[] probe = Encoding.ASCII.GetBytes("REDQ");
                stream.Write(probe, 0, probe.Length);
                // 通道先关闭时读回的字节不足
                if (!new BinaryReader(stream).ReadBytes(probe.Length).SequenceEqual(probe))
                {
                    throw new IOException("no echo");
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine("telvador:connect fail");
                client.Close();
                return 1;
            }
            Console.Error.WriteLine("telvador:new display channel");

            // 读到对方关闭为止
            try
            {
                stream.CopyTo(Stream.Null);
            }
            catch (Exception)
            {
            }
            client.Close();
            return 0;
        }
    }
}
