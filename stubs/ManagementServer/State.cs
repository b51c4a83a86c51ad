// Stand-in for the Telvador management server: the in-memory state, seeded from data.json.
using System.Text.Json;

// 这些类的字段由 data.json 反序列化赋值
#pragma warning disable CS0649

namespace ManagementServer
{
    class User
    {
        public string Name, Password, Role, Fullname;
    }

    class Terminal
    {
        public string Id, Mac, Place, Seat;
        public string State = "WAITING";
        public string SystemState = "UNLOCKED";
    }

    record Policy(bool EnableUsb = true, bool EnableClipboard = true, bool EnableAudio = true);

    class Desktop
    {
        public string Id, Name, Type, Owner, Status, OsUsername, OsPassword, ImageId;
        public string Ip = "127.0.0.1";
        public string DefaultConnectionType = "rdp";
        public int? ImageSchemeId;
        public Policy Policy = new Policy();
        public int DelayMinutes;
        public DateTime? LastHeartbeat;
    }

    // 自由桌面方案：Capacity 为所有用户合计可分配的桌面数
    class Scheme
    {
        public int Id, Capacity;
        public string Name, OsUsername, OsPassword;
        public string DefaultConnectionType = "rdp";
        public Policy Policy = new Policy();
    }

    class ImageInfo
    {
        public string Id, Name, Owner, Size, OsType, Visibility, Description, Status, OsUsername, OsPassword;
        public int MinRam, MinDisk;
    }

    record Flavor(string Id, string Name, int Vcpu, int Ram, int Disk);

    record Network(string Id, string Name);

    class Data
    {
        public string ClientVersion = "1.0.0.0";
        public int PlaceWebsocketPort = 8080, GatewayPort = 15000, RdpPort = 3389;
        public bool GatewayEnabled;
        public string GatewayIp = "127.0.0.1";
        public int StateDelaySeconds = 3, TokenSeconds = 3600, ImageLimitPerUser = 3;
        public List<User> Users = new();
        public List<string> Places = new();
        public List<Terminal> Terminals = new();
        public List<Desktop> Desktops = new();
        public List<Scheme> ImageSchemes = new();
        public List<ImageInfo> Images = new();
        public List<Flavor> Flavors = new();
        public List<Network> Networks = new();
    }

    // 登录会话：普通用户或终端（Name 为终端的 MAC）
    class Session
    {
        public string Name, Role, Fullname;
        public DateTime Issued, Expires;
    }

    static class State
    {
        // 所有状态读写都在这把锁内进行
        public static readonly object Sync = new object();
        public static Data Data;
        public static int HttpPort;
        public static readonly Dictionary<string, Session> Tokens = new();
        public static readonly List<string> ClientLogs = new();
        static int nextId = 100;

        public static void Load(string path)
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { IncludeFields = true };
            Data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), options);
        }

        public static int NextNumber() => ++nextId;

        public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static User FindUser(string name, string password) => Data.Users.Find(u => u.Name == name && u.Password == password);

        public static Terminal FindTerminal(string mac) => Data.Terminals.Find(t => Same(t.Mac, mac));

        // 登录凭据为 "user:password"；终端以 MAC 作为用户名和密码（MAC 本身含冒号），且必须已审核通过
        public static Session Login(string credentials)
        {
            Terminal terminal = Data.Terminals.Find(t => Same(credentials, t.Mac + ":" + t.Mac));
            if (terminal != null)
            {
                if (terminal.State != "APPROVED")
                    return null;
                return new Session { Name = terminal.Mac, Role = "terminal", Fullname = "terminal_" + terminal.Seat };
            }
            int colon = credentials.IndexOf(':');
            User user = colon < 0 ? null : FindUser(credentials.Substring(0, colon), credentials.Substring(colon + 1));
            if (user == null)
                return null;
            return new Session { Name = user.Name, Role = user.Role, Fullname = user.Fullname };
        }

        public static string IssueToken(Session session)
        {
            session.Issued = DateTime.UtcNow;
            session.Expires = session.Issued.AddSeconds(Data.TokenSeconds);
            string id = Guid.NewGuid().ToString("N");
            Tokens[id] = session;
            return id;
        }

        public static Session CheckToken(string id)
        {
            if (id == null || !Tokens.TryGetValue(id, out Session session))
                return null;
            if (session.Expires <= DateTime.UtcNow)
            {
                Tokens.Remove(id);
                return null;
            }
            return session;
        }

        public static bool IsOwner(Session session, Desktop desktop) => Same(desktop.Owner, session.Name);

        // 管理员可以操作所有桌面
        public static bool CanUse(Session session, Desktop desktop) => IsOwner(session, desktop) || session.Role == "administrator";

        public static Dictionary<string, object> DesktopEntry(Desktop d)
        {
            var connections = new List<object> { new { type = "rdp", ip = d.Ip } };
            string protocol = d.DefaultConnectionType.ToLower();
            if (protocol == "spice" || protocol == "vray")
                connections.Add(new { type = "spice", console_url = "ws://127.0.0.1:" + HttpPort + "/console/" + d.Id });
            var entry = new Dictionary<string, object>
            {
                ["id"] = d.Id, ["name"] = d.Name, ["type"] = d.Type, ["status"] = d.Status,
                ["os_username"] = d.OsUsername, ["os_password"] = d.OsPassword,
                ["default_connection_type"] = d.DefaultConnectionType,
                ["connection_info"] = connections,
                ["policy"] = new { enable_usb = d.Policy.EnableUsb, enable_clipboard = d.Policy.EnableClipboard, enable_audio = d.Policy.EnableAudio }
            };
            if (d.ImageSchemeId != null)
                entry["image_scheme_id"] = d.ImageSchemeId.Value;
            return entry;
        }

        public static object ImageEntry(ImageInfo i)
        {
            return new
            {
                id = i.Id, name = i.Name, owner = i.Owner, size = i.Size, os_type = i.OsType, visibility = i.Visibility,
                description = i.Description, status = i.Status, min_ram = i.MinRam, min_disk = i.MinDisk
            };
        }

        public static List<object> GatewayList()
        {
            var list = new List<object>();
            if (Data.GatewayEnabled)
                list.Add(new { gateway_ip = Data.GatewayIp, gateway_port = Data.GatewayPort.ToString() });
            return list;
        }

        // 延时几秒后在锁内执行状态变化
        public static void Later(Action action)
        {
            Task.Delay(Data.StateDelaySeconds * 1000).ContinueWith(_ =>
            {
                lock (Sync)
                {
                    action();
                }
            });
        }

        // 桌面进入 building，几秒后变为 active
        public static void Rebuild(Desktop desktop)
        {
            desktop.Status = "building";
            Later(() =>
            {
                if (desktop.Status == "building")
                    desktop.Status = "active";
            });
        }
    }
}
