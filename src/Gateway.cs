/*
 * Holds one gateway host and port, with defaults used when none are given, and builds a list of
 * them from deserialized data.
 */
using System.Collections;
using System.Collections.Generic;

namespace Telvador
{
    public class Gateway
    {
        public int Port;
        public string Host;

        public Gateway(string host = "127.0.0.1", int port = 15000)
        {
            this.Host = host;
            this.Port = port;
        }

        /// <summary>
        /// Each element must be a Dictionary&lt;string, object&gt; whose gateway_ip is a string and
        /// whose gateway_port is a numeric string, e.g. "15001" becomes 15001. A wrong type, a
        /// missing key or a bad number throws out of this method; an empty list gives an empty
        /// result.
        /// </summary>
        public static List<Gateway> GetGatewayList(ArrayList gatewayListData)
        {
            List<Gateway> gateways = new List<Gateway>();

            for (int i = 0; i < gatewayListData.Count; i++)
            {
                Dictionary<string, object> gatewayKV = (Dictionary<string, object>)gatewayListData[i];
                string host = (string)gatewayKV["gateway_ip"];
                int port = int.Parse((string)gatewayKV["gateway_port"]);

                gateways.Add(new Gateway(host, port));
            }

            return gateways;
        }
    }
}
