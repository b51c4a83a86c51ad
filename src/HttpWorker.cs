/*
 * Wraps the server's HTTP API: a lazily created singleton holds the server address, the timeout,
 * the current token and the logged-in user. Each public method builds a URL, an optional JSON body
 * and a Basic Authorization value and passes them to request. request sends on a new thread and
 * arms a timer that aborts the request after the timeout; the caller's AsyncCallback then normally
 * calls GetResponseParam to parse the JSON reply. Token-based calls use getToken, which logs in
 * again with the stored credentials once the lifetime recorded by SetLogin has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;

using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// Result of one parsed reply. Status starts as an empty string, so callers can use Contains on
    /// it even when parsing failed. Data is set when the reply's data is a JSON object, and
    /// DataString when it is a string.
    /// </summary>
    public class HttpResponseParam
    {
        public HttpStatusCode StatusCode { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public Dictionary<string, object> Data { get; set; }
        public string DataString { get; set; }

        public HttpResponseParam()
        {
            this.Status = "";
        }
    }

    /// <summary>
    /// Logout clears the username, password and role but leaves FullName as it was.
    /// </summary>
    public class LoginUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
        public string FullName { get; set; }

        public void Logout()
        {
            this.Username = null;
            this.Password = null;
            this.Role = null;
        }
    }

    /// <summary>
    /// HTTP连接处理类
    /// </summary>
    public class HttpWorker
    {
        #region 服务器接口地址设置
        /// <summary>
        /// These paths are appended to the server address. Templates that contain an id segment
        /// have it replaced by a desktop ID, and the ones that end in a slash have a value
        /// appended.
        /// </summary>
        private const string URL_LOGIN = "/api/v1.0/token";
        private const string URL_DESKTOPS = "/api/v1.0/users/me/desktops";
        private const string URL_FREEDESKTOPS = "/api/v1.0/get_free_desktop/id";
        private const string URL_ACTION = "/api/v1.0/desktops/id/action";
        private const string URL_RESET_PASSWORD = "/api/v1.0/users/me/reset_password";
        private const string URL_IS_ADMIN = "/api/v1.0/users/me/is_administrator";
        private const string URL_PLACES = "/api/v1.0/places";
        private const string URL_TERMINALS = "/api/v1.0/terminals/";
        private const string URL_REGISTRATION = "/api/v1.0/terminals/registration";
        private const string URL_CLIENT_LOG = "/api/v1.0/system/client/log/";
        private const string URL_IMAGES = "/api/v1.0/images";
        private const string URL_IMAGE_INSTANCES = "/api/v1.0/images/instances";
        private const string URL_LAUNCH_IMAGE_INSTANCE = "/api/v1.0/images/launch_instance";
        private const string URL_GENERATE_SNAPSHOT = "/api/v1.0/images/generate_snapshot";
        private const string URL_DELETE_INSTANCE = "/api/v1.0/images/delete_instance";
        private const string URL_DELAY_DESKTOP = "/api/v1.0/desktops/id/delay";
        private const string URL_DESKTOPSTATUS = "/api/v1.0/get_desktop_status/id";
        private const string URL_GET_TERMINALS = "/api/v1.0/get_terminals/";
        private const string URL_SHUTDOWN_PLACE = "/api/v1.0/shutdown_place/";
        private const string URL_IMAGE_NUMBER = "/api/v1.0/images/check_image_number";
        private const string URL_DELETE_SNAPSHOT_INSTANCE = "/api/v1.0/images/delete_snapshot_instance";
        #endregion

        #region POST数据设置
        /// <summary>
        /// Set only on requests that carry a body.
        /// </summary>
        private const string CONTENT_TYPE = "application/json";
        #endregion

        /// <summary>
        /// HTTP工作单例
        /// </summary>
        private static HttpWorker worker;

        /// <summary>
        /// 获取HTTP工作单例
        /// </summary>
        /// <returns>HTTP工作单例</returns>
        public static HttpWorker GetWorker()
        {
            // Built on the first call, with the timeout and the address read once from ConfigUtil.
            // After that the address changes only through SetServer.
            if (worker == null)
            {
                worker = new HttpWorker();
                worker._httpTimeout = ConfigUtil.HttpTimeout;
                string serverAddress = ConfigUtil.Server;
                if (!string.IsNullOrEmpty(serverAddress) && !serverAddress.Contains("http"))
                {
                    serverAddress = "http://" + serverAddress;
                }
                // An empty or missing address is stored as null rather than as an empty string.
                worker._server = string.IsNullOrEmpty(serverAddress) ? null : serverAddress;
                worker._user = new LoginUser();
            }
            return worker;
        }

        /// <summary>
        /// Milliseconds. It is used both as the timeout for synchronous request steps and as the
        /// wait before an asynchronous request is aborted.
        /// </summary>
        private int _httpTimeout;   //HTTP超时时间
        private string _server;     //服务器地址
        private string _token;      //登录凭据
        /// <summary>
        /// Local clock time, computed by SetLogin from the token's own lifetime.
        /// </summary>
        private DateTime _tokenExpired; //凭据过期时间
        private LoginUser _user;

        public LoginUser User
        {
            get { return _user; }
        }

        /// <summary>
        /// 解析Response请求返回的数据
        /// </summary>
        /// <param name="result">HTTP异步响应类</param>
        /// <returns></returns>
        public static HttpResponseParam GetResponseParam(IAsyncResult result)
        {
            // Meant to be called from the AsyncCallback given to the request methods. request
            // stores the HttpWebRequest as the async state, and this method reads it back here to
            // finish the call.
            HttpResponseParam param = new HttpResponseParam();
            HttpWebRequest request = (HttpWebRequest)result.AsyncState;

            try
            {
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
                deserialResponse(param, response);
            }
            catch (WebException e)
            {
                // Error statuses such as 401 raise WebException but still carry a response, which
                // is parsed the same way as a success. With no response, as after a timeout abort
                // or a network failure, the error is logged and the result keeps Status empty and
                // Data null.
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response != null)
                {
                    deserialResponse(param, response);
                }
                else
                {
                    LogWriter.WriteLog(Level.ERROR, request.Address.ToString() + " Response Error:" + e.ToString());
                }
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, request.Address.ToString() + " Response Error:" + e.ToString());
            }

            return param;
        }

        public void SetServer(string server)
        {
            if (!server.Contains("http"))
            {
                server = "http://" + server;
            }

            ConfigUtil.Server = server;
            this._server = server;
        }

        /// <summary>
        /// 处理登录返回
        /// </summary>
        /// <param name="dict">返回数据</param>
        public void SetLogin(Dictionary<string, object> dict, string username, string password)
        {
            // Expects the data object of a successful token reply, holding a token object with id,
            // issued_at and expires; a missing key or a wrong type throws. The password is kept in
            // memory so that getToken can log in again later.
            Dictionary<string, object> token = (Dictionary<string, object>)dict["token"];
            string expiredTime = (string)token["expires"];
            string issuedTime = (string)token["issued_at"];
            _token = (string)token["id"];

            if (dict.ContainsKey("role"))
            {
                // The role is stored in lowercase. A missing role or full name becomes the text
                // "undefined", not null.
                _user.Role = ((string)dict["role"]).ToLower();
            }
            else
            {
                _user.Role = "undefined";
            }

            if (dict.ContainsKey("fullname"))
            {
                _user.FullName = (string)dict["fullname"];
            }
            else
            {
                _user.FullName = "undefined";
            }

            _user.Username = username;
            _user.Password = password;

            DateTime expired = Convert.ToDateTime(expiredTime);
            DateTime issued = Convert.ToDateTime(issuedTime);
            // Only the token's lifetime is taken from the server, so a clock difference between
            // server and client does not matter. Issued at 10:00 and expiring at 11:00 gives a
            // one-hour span, and the token then counts as expired one hour from now on the local
            // clock.
            TimeSpan interval = expired.Subtract(issued);
            _tokenExpired = DateTime.Now.Add(interval);
        }

        /// <summary>
        /// 连接服务器验证用户信息
        /// </summary>
        /// <param name="server">服务器地址</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void Connect(string server, AsyncCallback callback, Action failure)
        {
            // Sends an unauthenticated GET to the token URL of a server that need not be the
            // configured one. Nothing is stored, so the callback alone decides what the reply
            // means.
            if (!server.Contains("http"))
            {
                server = "http://" + server;
            }

            string url = server + URL_LOGIN;
            request(url, "", "GET", callback, failure);
        }

        /// <summary>
        /// 用户登录
        /// </summary>
        /// <param name="username">登录的用户名</param>
        /// <param name="password">登录的密码</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void Login(string username, string password, AsyncCallback callback, Action failure)
        {
            // Sends username:password as Basic credentials. This only issues the request; the
            // token and user are stored once SetLogin is given the reply data.
            string url = _server + URL_LOGIN;
            request(url, username + ":" + password, "GET", callback, failure);
        }

        /// <summary>
        /// 请求虚拟桌面列表
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void GetDesktops(AsyncCallback callback, Action failure)
        {
            string url = _server + URL_DESKTOPS;
            // getToken runs here on the calling thread, before request starts its own thread, so a
            // token refresh blocks the caller for up to the HTTP timeout. The token goes as the
            // Basic user name with an empty password.
            request(url, getToken() + ":", "GET", callback, failure);
        }

        /// <summary>
        /// 请求可用的虚拟桌面列表
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void GetFreeDesktops(string id, AsyncCallback callback, Action failure)
        {
            // Replace swaps the template's id segment for the argument, so id 42 gives
            // /api/v1.0/get_free_desktop/42.
            string url = _server + URL_FREEDESKTOPS.Replace("id", id);
            request(url, getToken() + ":", "POST", callback, failure);
        }

        /// <summary>
        /// 请求虚拟桌面状态
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void GetDesktopStatus(string id, AsyncCallback callback, Action failure)
        {
            string url = _server + URL_DESKTOPSTATUS.Replace("id", id);
            request(url, getToken() + ":", "POST", callback, failure);
        }

        /// <summary>
        /// 获取当前地域下的终端列表
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void GetTerminals(string place, AsyncCallback callback, Action failure)
        {
            // place is appended after the trailing slash as it is, without URL encoding.
            string url = _server + URL_GET_TERMINALS + place;
            request(url, getToken() + ":", "GET", callback, failure);
        }

        /// <summary>
        /// 关闭同地域下的终端
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void ShutdownPlace(string place, AsyncCallback callback, Action failure)
        {
            string url = _server + URL_SHUTDOWN_PLACE + place;
            request(url, getToken() + ":", "GET", callback, failure);
        }

        /// <summary>
        /// 虚拟桌面对应的平台操作
        /// </summary>
        /// <param name="id">虚拟桌面的ID</param>
        /// <param name="action">平台操作类型</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void DesktopAction(string id, string action, AsyncCallback callback, Action failure)
        {
            // For example, id 42 gives /api/v1.0/desktops/42/action.
            string url = _server + URL_ACTION.Replace("id", id);

            Dictionary<string, string> dict = new Dictionary<string, string>();
            // The action name is the only key and its value is null, so action start serializes as
            // {"start":null}.
            dict.Add(action, null);
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(dict));

            request(url, getToken() + ":", "POST", callback, failure, data);
        }

        /// <summary>
        /// 延长虚拟桌面的释放時間
        /// </summary>
        /// <param name="id">虚拟桌面的ID</param>
        /// <param name="interval">延長時間</param>
        /// <param name="callback">回调函数</param>
        ///  <param name="failure">请求失败回调函数</param>
        public void DelayDesktop(string id, string interval, AsyncCallback callback, Action failure)
        {
            string url = _server + URL_DELAY_DESKTOP.Replace("id", id);

            Dictionary<string, string> dict = new Dictionary<string, string>();
            // The interval is sent as a JSON string, e.g. {"interval":"30"}.
            dict.Add("interval", interval);
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(dict));

            request(url, getToken() + ":", "POST", callback, failure, data);
        }

        /// <summary>
        /// 管理员验证
        /// </summary>
        /// <param name="username">验证的用户名</param>
        /// <param name="password">验证的密码</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void AdminVerify(string username, string password, AsyncCallback callback, Action failure)
        {
            string url = _server + URL_IS_ADMIN;
            // Authenticates with the given username and password instead of the token, so it can
            // check credentials other than those of the logged-in user.
            request(url, username + ":" + password, "GET", callback, failure);
        }

        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="password">用户输入密码</param>
        /// <param name="confirmPassword">用户输入确认密码</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void ResetPassword(string password, string confirmPassword, AsyncCallback callback, Action failure)
        {
            string url = _server + URL_RESET_PASSWORD;

            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("password", password);
            dict.Add("password_repeat", confirmPassword);
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(dict));

            // The request log masks this body by matching the URL, because it holds both passwords
            // in plain text.
            request(url, getToken() + ":", "POST", callback, failure, data);
        }

        /// <summary>
        /// MAC地址验证
        /// </summary>
        /// <param name="mac">本终端MAC地址</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void TerminalVerify(string mac, string current_state, AsyncCallback callback, Action failure, string unconfirmedServer = null)
        {
            // mac and current_state become path segments, /api/v1.0/terminals/{mac}/{state}. No
            // credentials are sent.
            string url = _server + URL_TERMINALS + mac + "/" + current_state;

            // 地址验证第一步时，调用该函数需要传入服务器地址
            if (unconfirmedServer != null)
            {
                // The address given here is normalized the same way as in GetWorker, but it is not
                // stored.
                if (!unconfirmedServer.Contains("http"))
                {
                    unconfirmedServer = "http://" + unconfirmedServer;
                }

                url = unconfirmedServer + URL_TERMINALS + mac + "/" + current_state;
            }
            request(url, "", "GET", callback, failure);
        }

        /// <summary>
        /// 终端注册
        /// </summary>
        /// <param name="place">终端所属地域</param>
        /// <param name="seat">本终端座位标识</param>
        /// <param name="mac">本终端MAC地址</param>
        /// <param name="username">登入的用户名</param>
        /// <param name="password">登入的密码</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void TerminalRegister(string mac, string place, string seat, string username, string password, AsyncCallback callback, Action failure, string unconfirmedServer = null)
        {
            string url = _server + URL_REGISTRATION;
            // 地址验证第一步时，调用该函数需要传入服务器地址
            if (unconfirmedServer != null)
            {
                if (!unconfirmedServer.Contains("http"))
                {
                    unconfirmedServer = "http://" + unconfirmedServer;
                }

                url = unconfirmedServer + URL_REGISTRATION;
            }
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("place", place);
            dict.Add("seat_number", seat);
            dict.Add("mac_address", mac);
            string authorization = "";
            // mode auth and the credentials are added only when both username and password are
            // non-null. Otherwise the body has three fields and the Authorization value is built
            // from an empty string.
            if (username != null && password != null)
            {
                dict.Add("mode", "auth");
                authorization = username + ":" + password;
            }

            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(dict));
            request(url, authorization, "POST", callback, failure, data);
        }

        /// <summary>
        /// 获得地域列表
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void GetPlaces(AsyncCallback callback, Action failure, string unconfirmedServer = null)
        {
            string url = _server + URL_PLACES;
            // 地址验证第一步时，调用该函数需要传入服务器地址
            if (unconfirmedServer != null)
            {
                if (!unconfirmedServer.Contains("http"))
                {
                    unconfirmedServer = "http://" + unconfirmedServer;
                }

                url = unconfirmedServer + URL_PLACES;
            }
            // Sent without credentials, because the server being checked may not have a login yet.
            request(url, "", "GET", callback, failure);
        }

        /// <summary>
        /// 客户端日志记录
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void PostLog(Dictionary<string, object> dict, AsyncCallback callback, Action failure)
        {
            // Sent without credentials; the whole dictionary is serialized as the body.
            string url = _server + URL_CLIENT_LOG;
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(dict));
            request(url, "", "POST", callback, failure, data);
        }

        /// <summary>
        /// 获取镜像列表
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void GetImages(AsyncCallback callback, Action failure)
        {
            string url = _server + URL_IMAGES;
            request(url, getToken() + ":", "GET", callback, failure);
        }

        /// <summary>
        /// 获取镜像实例列表
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void GetImageInstances(AsyncCallback callback, Action failure)
        {
            string url = _server + URL_IMAGE_INSTANCES;
            request(url, getToken() + ":", "GET", callback, failure);
        }

        /// <summary>
        /// 检查镜像数量是否超限
        /// </summary>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void CheckImageNumber(AsyncCallback callback, Action failure)
        {
            string url = _server + URL_IMAGE_NUMBER;
            request(url, getToken() + ":", "GET", callback, failure);
        }

        /// <summary>
        /// 启动镜像实例
        /// </summary>
        /// <param name="name">实例名</param>
        /// <param name="imageId">镜像ID</param>
        /// <param name="flavorId">规格ID</param>
        /// <param name="networkId">网络ID</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void LaunchImageInstance(string name, string imageId, string flavorId, string networkId, AsyncCallback callback, Action failure)
        {
            string url = _server + URL_LAUNCH_IMAGE_INSTANCE;

            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("name", name);
            dict.Add("image_id", imageId);
            dict.Add("flavor_id", flavorId);
            dict.Add("network_id", networkId);
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(dict));

            request(url, getToken() + ":", "POST", callback, failure, data);
        }

        /// <summary>
        /// 快照制作
        /// </summary>
        /// <param name="id">镜像实例的id</param>
        /// <param name="name">快照名称</param>
        /// <param name="description">快照描述</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void GenerateSnapshot(string id, string name, string description, AsyncCallback callback, Action failure)
        {
            string url = _server + URL_GENERATE_SNAPSHOT;

            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("id", id);
            dict.Add("name", name);
            dict.Add("description", description);
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(dict));

            request(url, getToken() + ":", "POST", callback, failure, data);
        }

        /// <summary>
        /// 删除镜像实例与该镜像的所有快照
        /// </summary>
        /// <param name="id">镜像实例的id</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        public void DeleteImageInstance(string id, AsyncCallback callback, Action failure)
        {
            string url = _server + URL_DELETE_INSTANCE;

            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("id", id);
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(dict));

            // A DELETE request whose JSON body names the instance, e.g. {"id":"42"}.
            request(url, getToken() + ":", "DELETE", callback, failure, data);
        }

        public void DeleteSnapshotInstance(AsyncCallback callback, Action failure)
        {
            string url = _server + URL_DELETE_SNAPSHOT_INSTANCE;

            // A DELETE request without any body.
            request(url, getToken() + ":", "DELETE", callback, failure);
        }

        /// <summary>
        /// HTTP登出
        /// </summary>
        public void Logout()
        {
            // Only local state is cleared and no request reaches the server. With _token null, the
            // next token-based call makes getToken try to log in with the cleared credentials.
            _token = null;
            _user.Logout();
        }

        /// <summary>
        /// HTTP请求方法
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="authorization">头部authorization</param>
        /// <param name="method">GET、POST、DELETE</param>
        /// <param name="callback">回调函数</param>
        /// <param name="failure">请求失败回调函数</param>
        /// <param name="data">请求数据</param>
        private void request(string url, string authorization, string method, AsyncCallback callback, Action failure, byte[] data = null)
        {
            // Each call gets its own new thread, and that thread only sends the request.
            // BeginGetResponse returns at once, and the callback runs later on a thread-pool
            // thread when the reply arrives or the request is aborted.
            Thread thread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    LogWriter.WriteLog(Level.INFO, url + " Request: " + method);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = method;
                    // This timeout covers synchronous steps such as GetRequestStream but does not
                    // apply to BeginGetResponse, which is why setRequestTimeout adds its own
                    // timer.
                    request.Timeout = _httpTimeout;
                    // Each request opens and closes its own connection.
                    request.KeepAlive = false;
                    // The Basic value is the Base64 of the UTF-8 text "user:password", so "a:b"
                    // gives YTpi, and an empty string encodes to an empty value.
                    string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization));
                    request.Headers.Add("Authorization", "Basic " + credentials);

                    if (data != null)
                    {
                        // 修改密码的请求数据含明文密码，不写入日志
                        LogWriter.WriteLog(Level.INFO, url + " Request: " + (url.EndsWith(URL_RESET_PASSWORD) ? "******" : Encoding.UTF8.GetString(data)));
                        request.ContentType = CONTENT_TYPE;
                        // The body is written before BeginGetResponse, and disposing the stream in
                        // the using block completes the upload.
                        using (Stream stream = request.GetRequestStream())
                        {
                            stream.Write(data, 0, data.Length);
                        }
                    }

                    // The request object goes in as the async state so that GetResponseParam can
                    // recover it.
                    IAsyncResult result = request.BeginGetResponse(callback, request);
                    setRequestTimeout(request, result);
                }
                catch (Exception e)
                {
                    // failure runs only for errors raised before BeginGetResponse returns, such as
                    // a bad URL or a failed connection while writing the body; HTTP errors and
                    // timeouts reach callback instead. When a WPF application is running, failure
                    // is run on its UI thread through Dispatcher.Invoke, which makes this thread
                    // wait until it finishes.
                    if (failure != null)
                    {
                        if (Application.Current != null)
                        {
                            Application.Current.Dispatcher.Invoke(failure);
                        }
                        else
                        {
                            failure();
                        }
                    }
                    LogWriter.WriteLog(Level.ERROR, url + " Request Error: " + e.ToString());
                }
            }));
            thread.Start();
        }

        /// <summary>
        /// 设置HTTP连接超时时间
        /// </summary>
        /// <param name="request">HTTP连接</param>
        /// <param name="result">HTTP异步操作</param>
        private static void setRequestTimeout(HttpWebRequest request, IAsyncResult result)
        {
            // Waits once on the async handle, since executeOnlyOnce is true. If the handle is not
            // signalled within the timeout in milliseconds, timeoutCallback aborts the request,
            // and the pending callback then gets a WebException from EndGetResponse. The timeout
            // is read from the static singleton, so worker must already exist.
            ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, timeoutCallback, request, worker._httpTimeout, true);
        }

        /// <summary>
        /// 超时回调
        /// </summary>
        /// <param name="state">HTTP连接</param>
        /// <param name="timeout">是否超时</param>
        private static void timeoutCallback(object state, bool timeout)
        {
            // timeout is false when the response arrived in time, and then nothing happens.
            if (timeout)
            {
                HttpWebRequest request = state as HttpWebRequest;
                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        /// <summary>
        /// 获取登录凭据，判断是否已经过期，如过期，则重新认证
        /// </summary>
        /// <returns>登录凭据</returns>
        private string getToken()
        {
            // A refresh happens when there is no token or when the current time is at or past
            // _tokenExpired. It is a blocking GET to the login URL using the stored username and
            // password.
            if (_token == null || DateTime.Now.CompareTo(_tokenExpired) >= 0)
            {
                try
                {
                    LogWriter.WriteLog(Level.INFO, "token " + _tokenExpired + "已过期，准备重新验证");
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_server + URL_LOGIN);
                    request.Method = "GET";
                    request.Timeout = _httpTimeout;
                    request.KeepAlive = false;
                    string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(_user.Username + ":" + _user.Password));
                    request.Headers.Add("Authorization", "Basic " + credentials);
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    HttpResponseParam param = new HttpResponseParam();
                    deserialResponse(param, response);
                    // The status is matched as a substring. A failed request, a parse error or a
                    // status without success leaves _token unchanged, so the old token, or null,
                    // is returned.
                    if (param.Status.Contains("success"))
                    {
                        SetLogin(param.Data, _user.Username, _user.Password);
                    }
                }
                catch (Exception e)
                {
                    LogWriter.WriteLog(Level.ERROR, "token 重新验证失败:" + e.Message);
                }
            }
            return _token;
        }

        /// <summary>
        /// 反序列化Response请求返回的数据
        /// </summary>
        /// <param name="param">要返回的参数</param>
        /// <param name="response">HttpWebResponse对象</param>
        private static void deserialResponse(HttpResponseParam param, HttpWebResponse response)
        {
            // Expects a JSON object with status and data and an optional message. Fields are
            // filled in order, so a failure part way leaves the earlier fields set and the rest
            // empty. For example, a JSON array as data cannot be cast to string, which leaves
            // StatusCode and Status set and Message unread. Errors are logged, not thrown, and the
            // response is always closed in finally.
            try
            {
                param.StatusCode = response.StatusCode;
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                string responseText = reader.ReadToEnd();
                LogWriter.WriteLog(Level.INFO, response.ResponseUri.ToString() + " StatusCode:" + param.StatusCode + " Response:" + responseText);
                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, object> dict = js.Deserialize<Dictionary<string, object>>(responseText);
                param.Status = (string)dict["status"];

                // A null data value is not a dictionary, so it ends up as a null DataString.
                if (dict["data"] is Dictionary<string, object>)
                {
                    param.Data = (Dictionary<string, object>)dict["data"];
                }
                else
                {
                    param.DataString = (string)dict["data"];
                }

                if (dict.ContainsKey("message"))
                {
                    param.Message = (string)dict["message"];
                }

                stream.Close();
                reader.Close();
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, response.ResponseUri + " Response parse error:" + e.Message);
            }
            finally
            {
                response.Close();
            }
        }
    }
}
