// Stand-in for the Telvador management server: answers the client's REST API with JSON computed
// from in-memory state, serves version_info.xml, the receiver and console websockets, an RD
// gateway port and a port that accepts the desktops' RDP connections.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ManagementServer
{
    record Reply(int Code, string Status, object Data, string Message);

    class Req
    {
        public HttpListenerRequest Http;
        public string[] Args;
        public JsonElement Body;
        public Session User;
    }

    record Route(string Method, string Pattern, bool NeedToken, Func<Req, Reply> Handler);

    static class Program
    {
        const string API = "/api/v1.0/";
        static readonly JsonSerializerOptions OutJson = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly List<Route> routes = new List<Route>
        {
            new Route("GET", "token", false, Token),
            new Route("GET", "users/me/desktops", true, MyDesktops),
            new Route("POST", "get_free_desktop/*", true, GetFreeDesktop),
            new Route("POST", "desktops/*/action", true, DesktopAction),
            new Route("POST", "desktops/*/delay", true, DelayDesktop),
            new Route("POST", "get_desktop_status/*", true, DesktopStatus),
            new Route("POST", "users/me/reset_password", true, ResetPassword),
            new Route("GET", "users/me/is_administrator", false, IsAdministrator),
            new Route("GET", "places", false, Places),
            new Route("POST", "terminals/registration", false, RegisterTerminal),
            new Route("GET", "terminals/*/*", false, VerifyTerminal),
            new Route("POST", "system/client/log", false, ClientLog),
            new Route("GET", "images", true, Images),
            new Route("GET", "images/instances", true, ImageInstances),
            new Route("GET", "images/check_image_number", true, CheckImageNumber),
            new Route("POST", "images/launch_instance", true, LaunchInstance),
            new Route("POST", "images/generate_snapshot", true, GenerateSnapshot),
            new Route("DELETE", "images/delete_instance", true, DeleteInstance),
            new Route("DELETE", "images/delete_snapshot_instance", true, DeleteErrorInstances),
            new Route("GET", "get_terminals/*", true, PlaceTerminals),
            new Route("GET", "shutdown_place/*", true, ShutdownPlace),
        };

        static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18000;
            State.Load(Path.Combine(AppContext.BaseDirectory, "data.json"));
            State.HttpPort = port;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("management server http://127.0.0.1:" + port + "/");
            Sockets.StartReceiver(State.Data.PlaceWebsocketPort);
            Sockets.StartTcp(State.Data.GatewayPort, "rd gateway", Sockets.Gateway);
            Sockets.StartTcp(State.Data.RdpPort, "desktop rdp", Sockets.Hold);

            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => Handle(context));
            }
        }

        static async Task Handle(HttpListenerContext context)
        {
            try
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                Console.WriteLine(context.Request.HttpMethod + " " + path);
                if (path.StartsWith("/console/"))
                {
                    await Sockets.EchoConsole(context, path.Substring("/console/".Length));
                    return;
                }
                if (path == "/static/client/version_info.xml")
                {
                    string version = State.Data.ClientVersion;
                    Write(context.Response, 200, "application/xml", "<items><item><os>windows</os><url>/static/client/Telvador-"
                        + version + ".exe</url><version>" + version + "</version></item></items>");
                    return;
                }
                Reply reply = Dispatch(context.Request, path);
                var envelope = new { status = reply.Status, data = reply.Data, message = reply.Message };
                Write(context.Response, reply.Code, "application/json", JsonSerializer.Serialize(envelope, OutJson));
            }
            catch (Exception e)
            {
                // 响应已关闭时这里再抛出的异常留在任务里，不影响服务
                Console.WriteLine(e);
                Write(context.Response, 500, "application/json", "{\"status\": \"fail\", \"data\": \"exception\", \"message\": \"exception raised\"}");
            }
        }

        static void Write(HttpListenerResponse response, int code, string type, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = code;
            response.ContentType = type + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        static Reply Dispatch(HttpListenerRequest http, string path)
        {
            if (!path.StartsWith(API))
                return new Reply(404, "fail", "not found", "not found");
            string rest = path.Substring(API.Length).TrimEnd('/');
            foreach (Route route in routes)
            {
                string[] args = Match(route.Pattern, rest);
                if (args == null)
                    continue;
                if (route.Method != http.HttpMethod)
                    return new Reply(405, "fail", "method not allowed", "method not allowed");
                var req = new Req { Http = http, Args = args, Body = ReadBody(http) };
                lock (State.Sync)
                {
                    if (route.NeedToken)
                    {
                        req.User = State.CheckToken(Decoded(http)?.Split(':')[0]);
                        if (req.User == null)
                            return Unauthorized("Invalid token");
                    }
                    return route.Handler(req);
                }
            }
            return new Reply(404, "fail", "not found", "not found");
        }

        // 模式中的 * 匹配一段非空路径，并作为参数返回；不匹配时为 null
        static string[] Match(string pattern, string path)
        {
            Match match = Regex.Match(path, "^" + pattern.Replace("*", "([^/]+)") + "$");
            return match.Success ? match.Groups.Values.Skip(1).Select(g => g.Value).ToArray() : null;
        }

        static JsonElement ReadBody(HttpListenerRequest http)
        {
            if (!http.HasEntityBody)
                return default;
            using var reader = new StreamReader(http.InputStream, Encoding.UTF8);
            try
            {
                return JsonDocument.Parse(reader.ReadToEnd()).RootElement.Clone();
            }
            catch (JsonException)
            {
                return default;
            }
        }

        // 请求体中的字符串值，缺失时为 null
        static string Str(JsonElement body, string key)
        {
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty(key, out JsonElement value))
                return null;
            if (value.ValueKind == JsonValueKind.String)
                return value.GetString();
            return value.ValueKind == JsonValueKind.Number ? value.GetRawText() : null;
        }

        // Authorization: Basic base64(user:password)，返回解码后的 "user:password"
        static string Decoded(HttpListenerRequest http)
        {
            string header = http.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(5).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        // 按第一个冒号拆成用户名和密码
        static User CredentialUser(Req r)
        {
            string[] credentials = Decoded(r.Http)?.Split(':', 2);
            return credentials == null || credentials.Length < 2 ? null : State.FindUser(credentials[0], credentials[1]);
        }

        static Reply Ok(object data) => new Reply(200, "success", data, "");

        static Reply Fail(object data) => new Reply(200, "fail", data, "");

        static Reply Unauthorized(string data) => new Reply(401, "fail", data, "unauthorized");

        static string Iso(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

        static Reply Token(Req r)
        {
            string credentials = Decoded(r.Http);
            Session session = string.IsNullOrEmpty(credentials) ? null : State.Login(credentials);
            if (session == null)
                return Unauthorized("Invalid user");
            string id = State.IssueToken(session);
            return Ok(new
            {
                token = new { id, expires = Iso(session.Expires), issued_at = Iso(session.Issued) },
                role = session.Role,
                fullname = session.Fullname
            });
        }

        static Reply MyDesktops(Req r)
        {
            var list = new List<object>();
            foreach (Desktop d in State.Data.Desktops)
            {
                if (d.Type != "TEMPLATE" && State.IsOwner(r.User, d))
                    list.Add(State.DesktopEntry(d));
            }
            // 自由桌面方案：用户没有该方案的实例时，客户端显示为待获取
            foreach (Scheme s in State.Data.ImageSchemes)
            {
                int used = State.Data.Desktops.Count(d => d.ImageSchemeId == s.Id);
                list.Add(new { type = "FREE", image_scheme_name = s.Name, image_scheme_id = s.Id, capacity = s.Capacity, used });
            }
            return Ok(new { desktop_list = list, gateway_list = State.GatewayList() });
        }

        static Reply GetFreeDesktop(Req r)
        {
            Scheme scheme = State.Data.ImageSchemes.Find(s => s.Id.ToString() == r.Args[0]);
            if (scheme == null)
                return Fail(new { info = "image scheme not exist" });
            if (State.Data.Desktops.Count(d => d.ImageSchemeId == scheme.Id && !State.IsOwner(r.User, d)) >= scheme.Capacity)
                return Fail(new { info = "resource limit" });
            // 每个用户同时只持有一个自由桌面，重新获取时释放旧的
            State.Data.Desktops.RemoveAll(d => d.Type == "FREE" && State.IsOwner(r.User, d));
            int number = State.NextNumber();
            var desktop = new Desktop
            {
                Id = "free-" + number, Name = scheme.Name + "_" + number, Type = "FREE", Owner = r.User.Name,
                OsUsername = scheme.OsUsername, OsPassword = scheme.OsPassword,
                DefaultConnectionType = scheme.DefaultConnectionType, ImageSchemeId = scheme.Id, Policy = scheme.Policy
            };
            State.Data.Desktops.Add(desktop);
            State.Rebuild(desktop);
            return Ok(new { free_desktop = State.DesktopEntry(desktop) });
        }

        static Desktop FindDesktop(Req r) => State.Data.Desktops.Find(d => d.Id == r.Args[0] && State.CanUse(r.User, d));

        static Reply DesktopAction(Req r)
        {
            string action = null;
            if (r.Body.ValueKind == JsonValueKind.Object)
                action = r.Body.EnumerateObject().Select(p => p.Name).FirstOrDefault();
            Desktop d = FindDesktop(r);
            if (d == null)
                return Fail(new { action, info = "vm not exist" });
            switch (action)
            {
                case "resume":
                    if (d.Status == "active" || d.Status == "building" || d.Status == "snapshoting")
                        return Fail(new { action, vm_status = d.Status });
                    State.Rebuild(d);
                    return Ok(new { action, vm_status = d.Status });
                case "soft_reboot":
                case "hard_reboot":
                    if (d.Status == "snapshoting")
                        return Fail(new { action, vm_status = d.Status });
                    State.Rebuild(d);
                    return Ok(new { action, vm_status = d.Status });
                case "diagnose":
                    string origin = d.Status.ToUpper();
                    string info = d.Status == "active" ? "ping success" : "";
                    if (d.Status == "error")
                    {
                        // 错误状态的桌面被重置为 active
                        d.Status = "active";
                        info = "desktop status reset active";
                    }
                    return Ok(new { action, origin_state = origin, desktop_state = d.Status.ToUpper(), info });
                case "heartbeat":
                    d.LastHeartbeat = DateTime.UtcNow;
                    return Ok(new { action, time = Iso(d.LastHeartbeat.Value) });
                default:
                    return Fail(new { action, info = "unknown action" });
            }
        }

        static Reply DelayDesktop(Req r)
        {
            Desktop d = FindDesktop(r);
            if (d == null)
                return Fail(new { info = "vm not exist" });
            string interval = Str(r.Body, "interval");
            if (!int.TryParse(interval, out int minutes) || minutes <= 0)
                return Fail(new { interval = "invalid interval" });
            d.DelayMinutes += minutes;
            return Ok(new { interval, delay_minutes = d.DelayMinutes });
        }

        static Reply DesktopStatus(Req r)
        {
            Desktop d = FindDesktop(r);
            if (d == null)
                return Fail(new { info = "vm not exist" });
            return Ok(new { id = d.Id, status = d.Status });
        }

        static Reply ResetPassword(Req r)
        {
            string password = Str(r.Body, "password");
            string repeat = Str(r.Body, "password_repeat");
            User user = State.Data.Users.Find(u => u.Name == r.User.Name);
            if (user == null)
                return Fail(new { info = "user not exist" });
            if (string.IsNullOrEmpty(password) || repeat == null)
                return Fail(new { password = "password required" });
            if (password != repeat)
                return Fail(new { password = "password and the repeat password not equal" });
            if (password.Length < 5)
                return Fail(new { password = "password too short" });
            user.Password = password;
            return Ok(new { info = "password changed" });
        }

        static Reply IsAdministrator(Req r)
        {
            User user = CredentialUser(r);
            if (user == null)
                return Unauthorized("Invalid user");
            return Ok(new { is_administrator = user.Role == "administrator" });
        }

        static Reply Places(Req r) => Ok(new { place_list = State.Data.Places.Select(p => new { name = p }).ToList() });

        static Reply VerifyTerminal(Req r)
        {
            Terminal t = State.FindTerminal(r.Args[0]);
            if (t == null)
                return Fail(new { info = "terminal not found" });
            return Ok(new { place = t.Place, seat_number = t.Seat, state = t.State, system_state = t.SystemState });
        }

        static Reply RegisterTerminal(Req r)
        {
            string place = Str(r.Body, "place");
            string seat = Str(r.Body, "seat_number");
            string mac = Str(r.Body, "mac_address");
            var errors = new Dictionary<string, string>();
            if (place == null || !State.Data.Places.Contains(place))
                errors["place"] = "place not exist";
            if (string.IsNullOrWhiteSpace(seat))
                errors["seat_number"] = "seat number required";
            if (string.IsNullOrWhiteSpace(mac))
                errors["mac_address"] = "mac address required";
            if (errors.Count > 0)
                return Fail(new { errors });
            if (State.FindTerminal(mac) != null)
                return Fail(new { info = "terminal already registered" });
            // mode=auth 且带管理员账号时直接通过审核
            User user = CredentialUser(r);
            bool approved = Str(r.Body, "mode") == "auth" && user != null && user.Role == "administrator";
            var terminal = new Terminal { Id = State.NextNumber().ToString(), Mac = mac.ToUpper(), Place = place, Seat = seat };
            terminal.State = approved ? "APPROVED" : "WAITING";
            State.Data.Terminals.Add(terminal);
            return Ok(new { terminal_state = terminal.State });
        }

        static Reply ClientLog(Req r)
        {
            State.ClientLogs.Add(r.Body.ValueKind == JsonValueKind.Undefined ? "" : r.Body.GetRawText());
            return Ok(new { count = State.ClientLogs.Count });
        }

        static bool CanSee(Session user, ImageInfo image)
        {
            return image.Visibility == "public" || State.Same(image.Owner, user.Name) || user.Role == "administrator";
        }

        static Reply Images(Req r)
        {
            return Ok(new
            {
                image_list = State.Data.Images.Where(i => CanSee(r.User, i)).Select(State.ImageEntry).ToList(),
                flavor_list = State.Data.Flavors.Select(f => new { id = f.Id, name = f.Name, vcpu = f.Vcpu, ram = f.Ram, disk = f.Disk }).ToList(),
                network_list = State.Data.Networks.Select(n => new { id = n.Id, name = n.Name }).ToList()
            });
        }

        static List<Desktop> Instances(Session user) => State.Data.Desktops.Where(d => d.Type == "TEMPLATE" && State.IsOwner(user, d)).ToList();

        static Reply ImageInstances(Req r)
        {
            return Ok(new { instance_list = Instances(r.User).Select(State.DesktopEntry).ToList(), gateway_list = State.GatewayList() });
        }

        static Reply CheckImageNumber(Req r)
        {
            int count = State.Data.Images.Count(i => State.Same(i.Owner, r.User.Name));
            int limit = State.Data.ImageLimitPerUser;
            return Ok(new { check_result = count < limit ? 1 : 0, image_count = count, limit });
        }

        static Reply LaunchInstance(Req r)
        {
            string name = Str(r.Body, "name");
            ImageInfo image = State.Data.Images.Find(i => i.Id == Str(r.Body, "image_id") && CanSee(r.User, i));
            Flavor flavor = State.Data.Flavors.Find(f => f.Id == Str(r.Body, "flavor_id"));
            Network network = State.Data.Networks.Find(n => n.Id == Str(r.Body, "network_id"));
            if (string.IsNullOrWhiteSpace(name) || image == null || flavor == null || network == null)
                return Fail(new { info = "invalid name, image, flavor or network" });
            if (image.Status != "active")
                return Fail(new { info = "image not active" });
            var desktop = new Desktop
            {
                Id = "tpl-" + State.NextNumber(), Name = name, Type = "TEMPLATE", Owner = r.User.Name,
                OsUsername = image.OsUsername, OsPassword = image.OsPassword, ImageId = image.Id,
                DefaultConnectionType = image.OsType == "linux" ? "spice" : "rdp"
            };
            State.Data.Desktops.Add(desktop);
            State.Rebuild(desktop);
            return Ok(new { instance = State.DesktopEntry(desktop) });
        }

        static Reply GenerateSnapshot(Req r)
        {
            string name = Str(r.Body, "name");
            Desktop instance = Instances(r.User).Find(d => d.Id == Str(r.Body, "id"));
            if (instance == null)
                return Fail(new { info = "instance not exist" });
            if (string.IsNullOrWhiteSpace(name))
                return Fail(new { name = "name required" });
            if (instance.Status == "snapshoting" || instance.Status == "building")
                return Fail(new { info = "instance is " + instance.Status });
            ImageInfo source = State.Data.Images.Find(i => i.Id == instance.ImageId) ?? new ImageInfo { Size = "0GB", OsType = "windows" };
            var image = new ImageInfo
            {
                Id = "img-" + State.NextNumber(), Name = name, Owner = r.User.Name, Size = source.Size, OsType = source.OsType,
                Visibility = "private", Description = Str(r.Body, "description") ?? "", Status = "saving",
                MinRam = source.MinRam, MinDisk = source.MinDisk, OsUsername = instance.OsUsername, OsPassword = instance.OsPassword
            };
            State.Data.Images.Add(image);
            instance.Status = "snapshoting";
            // 几秒后镜像可用，源实例被删除
            State.Later(() =>
            {
                image.Status = "active";
                State.Data.Desktops.Remove(instance);
            });
            return Ok(new { image = State.ImageEntry(image) });
        }

        static Reply DeleteInstance(Req r)
        {
            Desktop instance = Instances(r.User).Find(d => d.Id == Str(r.Body, "id"));
            if (instance == null)
                return Fail(new { info = "instance not exist" });
            State.Data.Desktops.Remove(instance);
            return Ok(new { id = instance.Id });
        }

        static Reply DeleteErrorInstances(Req r)
        {
            int count = State.Data.Desktops.RemoveAll(d => d.Type == "TEMPLATE" && d.Status == "error" && State.IsOwner(r.User, d));
            return Ok(new { count });
        }

        static Reply PlaceTerminals(Req r)
        {
            string place = r.Args[0];
            if (!State.Data.Places.Contains(place))
                return Fail(new { info = "place not exist" });
            var list = State.Data.Terminals.Where(t => t.Place == place).Select(t => new { id = t.Id, place = t.Place, seat = t.Seat, mac = t.Mac });
            return Ok(new { terminal_list = list.ToList() });
        }

        static Reply ShutdownPlace(Req r)
        {
            string place = r.Args[0];
            if (!State.Data.Places.Contains(place))
                return Fail(new { info = "place not exist" });
            List<string> macs = State.Data.Terminals.Where(t => t.Place == place).Select(t => t.Mac).ToList();
            int sent = Sockets.Push(macs, "{\"action\": \"shutdown\"}");
            return Ok(new { place, terminal_count = macs.Count, sent_count = sent });
        }
    }
}
