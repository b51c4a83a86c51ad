using System;
using System.Windows;
using System.Timers;
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// 用于监控和收集当前网络状态信息
    /// </summary>
    public class NetworkManager
    {
        public event NetworkDisconnectedEventHandler NetworkDisconnected;
        public event NetworkConnectedEventHandler NetworkConnected;

        /// <summary>
        /// 当发现网络不通后，收集到的网络数据会保存到这个文件。
        /// 这样做的目的是防止在网络不通的情况下，收集到的数据无法上传
        /// 当网络重新连接上的时候，会检查此文件是否存在，如果存在就会将
        /// 它上传
        /// </summary>
        private const string NETWORK_RECORD_FILE = "network_temp_record.txt";

        private static NetworkManager _manager;
        private Timer _pingTimer;

        /// <summary>
        /// 当前网络状态
        /// </summary>
        private bool _isAlive;                    

        private NetworkManager()
        {
        }

        /// <summary>
        /// Lazy singleton without locking. Calls from several threads at once could create two
        /// instances.
        /// </summary>
        public static NetworkManager GetManager()
        {
            if (_manager == null)
            {
                _manager = new NetworkManager();
            }

            return _manager;
        }

        /// <summary>
        /// 此方法用于判断管理员填的服务器地址是否符合格式
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static bool IsFormatValid(string address)
        {
            // 判断address是否为一个合法的Uri，需要规定它是http开头的
            if (!address.Contains("http")) {
                address = "http://" + address.Trim();
            }

            Uri uri;
            // Only http and https schemes are accepted.
            return Uri.TryCreate(address, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public void StartCheckingNetwork()
        {
            // The network is assumed alive at start, so the first failed ping raises
            // NetworkDisconnected and a reachable server raises nothing.
            _isAlive = true;
            _pingTimer = new Timer(ConfigUtil.PingInterval);
            _pingTimer.Elapsed += pingTimer_Elapsed;
            _pingTimer.AutoReset = true;
            _pingTimer.Start();
        }
          
        public void GatherAndPostNetworkInfo(string vmip = null, string discReason = null)
        {
            // 要收集的数据：
            // 1. ping server 是否通，是  否
            // 2. ping 外部服务器 是否通，是  否
            // 3. ping VM 是否通，是  否
            // 4. 发现服务器断开的时间
            // 5. NetworkInterface(ip, OperationalStatus, NetworkInterfaceType)

            Dictionary<string, object> dict = new Dictionary<string, object>();
            // Local time, formatted with the current culture.
            dict.Add("occured_at", DateTime.Now.ToString());

            // 放flag html页面上显示pingserver的结果
            bool isAlive = ping(ConfigUtil.Server);
            dict.Add("pingServer", isAlive.ToString());

            // "externalAddress" is omitted entirely when no external addresses are configured.
            if(ConfigUtil.ExternalAddresses.Length > 0) {
                ArrayList aList = new ArrayList();
                foreach(string extAddress in ConfigUtil.ExternalAddresses) {
                    bool result = ping(extAddress);
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    d.Add("host", extAddress);
                    d.Add("result", result.ToString());
                    aList.Add(d);
                }

                dict.Add("externalAddress", aList);
            }


            // Desktop, username and discReason are included only when a VM address is given. The
            // timer-driven call passes none.
            if (vmip != null) {
                string username = HttpWorker.GetWorker().User.Username;
                bool pingVM = ping(vmip);
                Dictionary<string, object> vmInfo = new Dictionary<string, object>();
                vmInfo.Add("ip", vmip);
                vmInfo.Add("result", pingVM.ToString());
                dict.Add("desktop", vmInfo);
                dict.Add("username", username);
                dict.Add("discReason", discReason);
            }



            Dictionary<string, object> networkInterfaceInfo = new Dictionary<string, object>();
            NetworkInterface cur_ni = getCurrentNetworkInterface();
            // Only the first IPv4 address is recorded. If the adapter has none, no
            // "networkAdapter" entry is added.
            foreach (var info in cur_ni.GetIPProperties().UnicastAddresses) {
                if (info.Address.AddressFamily == AddressFamily.InterNetwork) {
                    networkInterfaceInfo.Add("ip", info.Address.ToString());
                    networkInterfaceInfo.Add("type", cur_ni.NetworkInterfaceType.ToString());
                    networkInterfaceInfo.Add("status", cur_ni.OperationalStatus.ToString());
                    dict.Add("networkAdapter", networkInterfaceInfo);
                    break;
                }
            }
            postNetworkInfo(dict);
        }

        public bool IsNetworkAlive()
        {
            return _isAlive;
        }

        /// <summary>
        /// This runs on a thread-pool thread because System.Timers.Timer raises Elapsed there. With
        /// AutoReset, a slow ping can let two ticks overlap.
        /// </summary>
        private void pingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (string.IsNullOrEmpty(ConfigUtil.Server)) {
                return;
            }

            bool isAlive = ping(ConfigUtil.Server);

            // Only the transitions are acted on, so a server that stays down raises one disconnect
            // event and one diagnostics upload rather than one per tick.
            if (isAlive && !_isAlive)
            {
                // 说明发生了网络状态从不通变为重通的情况
                onNetworkConnected();
                // The record cached while offline is sent only after the connected event has been
                // raised, and only when network checking is enabled.
                if (ConfigUtil.IsCheckNetwork) {
                    postNetworkInfoFromFile();
                }
            }
            else if (!isAlive && _isAlive)
            {
                // 说明发生了网络状态从重通变为不通的情况
                onNetworkDisconnected();
                if (ConfigUtil.IsCheckNetwork) {
                    GatherAndPostNetworkInfo();
                }
            }
        }

        private void onNetworkConnected()
        {
            _isAlive = true;
            // Invoke blocks the timer thread until UI subscribers return, so handlers always run
            // on the WPF dispatcher thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                NetworkConnected?.Invoke();
            });
        }

        private void onNetworkDisconnected()
        {
            _isAlive = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                NetworkDisconnected?.Invoke();
            });
        }

        private NetworkInterface getCurrentNetworkInterface()
        {
            NetworkInterface[] allNetworkInterface = NetworkInterface.GetAllNetworkInterfaces();

            try {
                // Constructing a UdpClient with a host connects the socket without sending a
                // datagram. The OS picks the local address it would route through to the
                // management server, and that address is matched against the adapters below.
                UdpClient socket = new UdpClient(getHostFromAddress(ConfigUtil.Server), 10000);
                IPAddress localIp = ((IPEndPoint)socket.Client.LocalEndPoint).Address;


                foreach (var ni in allNetworkInterface) {
                    // Loopback, tunnel, hosted-network, bluetooth and virtual adapters are skipped
                    // so the reported adapter is a physical one.
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && !ni.Description.ToLower().Contains("hosted network")
                        && !ni.Name.ToLower().Contains("bluetooth")
                        && !ni.Description.ToLower().Contains("bluetooth")
                        && !ni.Name.ToLower().Contains("virtual")
                        && !ni.Description.ToLower().Contains("virtual")) {

                        foreach (var uni in ni.GetIPProperties().UnicastAddresses) {
                            if (uni.Address.Equals(localIp)) {
                                return ni;
                            }
                        }
                    }
                }
            } catch (Exception) {
                foreach (var ni in allNetworkInterface) {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                        && !ni.Description.ToLower().Contains("bluetooth")
                        && !ni.Name.ToLower().Contains("bluetooth")
                        && !ni.Description.ToLower().Contains("virtual")
                        && !ni.Name.ToLower().Contains("virtual")
                        && !ni.Description.ToLower().Contains("hosted network")
                        ) {

                        foreach (var uni in ni.GetIPProperties().UnicastAddresses) {
                            if (uni.Address.AddressFamily == AddressFamily.InterNetwork) {
                                return ni;
                            }
                        }
                    }
                }
            }

            // This is reached when nothing matched. It assumes at least one interface exists.
            return allNetworkInterface[0];
        }

        private void postNetworkInfo(Dictionary<string, object> dict)
        {
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, NETWORK_RECORD_FILE);

            // The success callback deletes the cache file and the failure callback overwrites it.
            // Only the latest failed record is kept, never a backlog.
            HttpWorker.GetWorker().PostLog(dict, delegate (IAsyncResult result)
            {
                HttpResponseParam param = HttpWorker.GetResponseParam(result);
                if (param.Status.Contains("success")) {
                    // 服务端返回 success，那么就删除上传失败记录
                    File.Delete(filePath);
                }
            }, delegate ()
            {
                // 网络请求失败以后将上传失败的内容保存到文件里
                File.WriteAllText(filePath, new JavaScriptSerializer().Serialize(dict), Encoding.UTF8);
            });
        }

        private void postNetworkInfoFromFile()
        {
            // 判断是否存在以前上传失败的数据
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, NETWORK_RECORD_FILE);
            if (File.Exists(filePath)) {
                try {
                    string content = File.ReadAllText(filePath);
                    // The JSON written by postNetworkInfo is read back. A corrupt file is logged
                    // and left in place, so it is retried on the next reconnect.
                    Dictionary<string, object> dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(content);
                    postNetworkInfo(dict);
                } catch (Exception e) {
                    LogWriter.WriteLog(Level.ERROR, "post network info from file error:" + e.ToString());
                }
            }
        }

        private static bool ping(string address)
        {
            Ping ping = new Ping();
            try
            {
                // ping only use host;not use protocol
                if (address.Contains("http")) {
                    address = getHostFromAddress(address);
                }

                // Ping.Send uses its default timeout. Any status other than Success, or any
                // exception, reports false.
                PingReply pingReply = ping.Send(address);
                if (pingReply.Status == IPStatus.Success)
                {
                    return true;
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return false;
        }

        private static string getHostFromAddress(string address)
        {
            Uri uri = new Uri(address.Trim());
            return uri.Host;
        }
    }
}
