// Stand-in for TelvadorSpiceClient.exe, the external SPICE viewer the client starts: it connects
// to --host/--port, reports the result on stderr the way Desktop.onSpiceOutput reads it, and
// stays until the peer closes the connection.
using System;
using System.Net.Sockets;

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
            try
            {
                client.Connect(host, port);
            }
            catch (Exception)
            {
                Console.Error.WriteLine("telvador:connect fail");
                client.Close();
                return 1;
            }
            Console.Error.WriteLine("telvador:new display channel");

            // 读到对方关闭为止
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                while (stream.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (Exception)
            {
            }
            client.Close();
            return 0;
        }
    }
}
