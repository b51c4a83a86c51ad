using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace Telvador.Tests
{
    public class DesktopListTests
    {
        /// <summary>
        /// The list as HttpWorker hands it on: a JSON reply parsed by JavaScriptSerializer.
        /// </summary>
        private static ArrayList list(string json)
        {
            Dictionary<string, object> reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>("{\"list\":" + json + "}");
            return (ArrayList)reply["list"];
        }

        [Fact]
        public void GetDesktopListBuildsTheUsersDesktops()
        {
            List<Desktop> desktops = Desktop.GetDesktopList(list(@"[
                {'type': 'free', 'image_scheme_name': 'Win10自由桌面', 'image_scheme_id': 1},
                {'type': 'free', 'image_scheme_name': 'Ubuntu自由桌面', 'image_scheme_id': 2},
                {'type': 'free', 'id': 'f1', 'name': 'win10_free_01', 'os_username': 'u1', 'os_password': 'p1',
                 'status': 'USING', 'image_scheme_id': 1, 'default_connection_type': 'rdp',
                 'connection_info': [{'type': 'rdp', 'ip': '10.0.0.5'}]},
                {'type': 'static', 'id': 's1', 'name': 'ubuntu-lab', 'os_username': 'u2', 'os_password': 'p2',
                 'status': 'spawning', 'default_connection_type': 'vray',
                 'connection_info': [{'type': 'rdp', 'ip': '10.0.0.6'}, {'type': 'vray', 'console_url': 'ws://10.0.0.1/console/s1'}],
                 'policy': {'enable_usb': false, 'enable_clipboard': true, 'enable_audio': false}},
                {'type': 'course', 'id': 'c1', 'name': 'CentOS课程', 'os_username': 'u3', 'os_password': 'p3',
                 'status': 'SHUTOFF', 'default_connection_type': 'mstsc', 'connection_info': []}
            ]".Replace('\'', '"')));

            // The scheme with an instance of its own is not listed again; the other one is a
            // placeholder to allocate from.
            Assert.Equal(new[] { "Ubuntu自由桌面", "win10_free_01", "ubuntu-lab", "CentOS课程" }, desktops.Select(d => d.Name));
            Desktop scheme = desktops[0];
            Assert.Equal(DesktopType.FREE, scheme.DesktopType);
            Assert.Equal("notbuilt", scheme.Status);
            Assert.Equal(2, scheme.ImageSchemeId);

            Desktop free = desktops[1];
            Assert.Equal("active", free.Status);
            Assert.Equal("10.0.0.5", free.Ip);
            Assert.Equal(Protocol.RDP, free.DefaultProtocol);
            Assert.True(free.EnableUSB && free.EnableClipboard && free.EnableAudio);

            Desktop lab = desktops[2];
            Assert.Equal(DesktopType.STATIC, lab.DesktopType);
            Assert.Equal("building", lab.Status);
            Assert.Equal(Protocol.SPICE, lab.DefaultProtocol);
            Assert.Equal("10.0.0.6", lab.Ip);
            Assert.Equal("ws://10.0.0.1/console/s1", lab.SpiceConsoleUrl);
            Assert.Equal("linux", lab.OSType);
            Assert.False(lab.EnableUSB);
            Assert.True(lab.EnableClipboard);
            Assert.False(lab.EnableAudio);

            Desktop course = desktops[3];
            Assert.Equal(DesktopType.COURSE, course.DesktopType);
            Assert.Equal("inactive", course.Status);
            Assert.Equal(Protocol.MSTSC, course.DefaultProtocol);
            Assert.Equal("centos", course.OSType);
            Assert.Equal("u3", course.Username);
            Assert.Equal("p3", course.Password);
        }

        [Fact]
        public void GatewayImageAndTerminalListsAreReadFromTheReply()
        {
            Gateway gateway = Gateway.GetGatewayList(list("[{\"gateway_ip\": \"10.0.0.1\", \"gateway_port\": \"15000\"}]")).Single();
            Assert.Equal("10.0.0.1", gateway.Host);
            Assert.Equal(15000, gateway.Port);

            Image image = Image.GetImageList(list(@"[{'id': 'i1', 'name': 'win_10_base', 'owner': 'teacher', 'size': '20GB',
                'os_type': 'windows', 'visibility': 'public', 'description': '', 'status': 'active', 'min_ram': 2048, 'min_disk': 40}]"
                .Replace('\'', '"'))).Single();
            // Underscores are doubled so WPF shows them instead of taking them as access keys.
            Assert.Equal("win__10__base", image.Name);
            Assert.Equal(2048, image.MinRam);
            Assert.Equal(40, image.MinDisk);

            Terminal terminal = Terminal.GetTerminalList(list("[{\"id\": \"t1\", \"place\": \"教室101\", \"seat\": \"a01\", \"mac\": \"00:11:22:33:44:55\"}]")).Single();
            Assert.Equal("教室101", terminal.Place);
            Assert.Equal("a01", terminal.Seat);
            Assert.Equal("00:11:22:33:44:55", terminal.Mac);
        }

        [Fact]
        public void ConnectProtocolFollowsSettingDesktopDefaultAndViewer()
        {
            ConfigUtil.InitializeConfigData();
            Desktop spice = new Desktop("s1", "10.0.0.6", "lab", "u", "p", "active");
            spice.DefaultProtocol = Protocol.SPICE;
            spice.SpiceConsoleUrl = "ws://10.0.0.1/console/s1";
            Desktop noConsole = new Desktop("s2", "10.0.0.7", "lab2", "u", "p", "active");
            noConsole.DefaultProtocol = Protocol.SPICE;
            Desktop mstsc = new Desktop("m1", "10.0.0.8", "office", "u", "p", "active");
            mstsc.DefaultProtocol = Protocol.MSTSC;

            Assert.NotNull(SpiceConnection.GetComponentPath());
            ConfigUtil.Protocol = "auto";
            Assert.Equal(Protocol.SPICE, spice.GetConnectProtocol());
            Assert.Equal(Protocol.RDP, noConsole.GetConnectProtocol());
            Assert.Equal(Protocol.MSTSC, mstsc.GetConnectProtocol());
            ConfigUtil.Protocol = "rdp";
            Assert.Equal(Protocol.RDP, spice.GetConnectProtocol());
            Assert.Equal(Protocol.RDP, mstsc.GetConnectProtocol());
            ConfigUtil.Protocol = "mstsc";
            Assert.Equal(Protocol.MSTSC, spice.GetConnectProtocol());

            // Without the viewer beside the program SPICE is never chosen.
            string viewer = SpiceConnection.GetComponentPath();
            File.Move(viewer, viewer + ".away");
            try
            {
                ConfigUtil.Protocol = "spice";
                Assert.Equal(Protocol.RDP, spice.GetConnectProtocol());
                ConfigUtil.Protocol = "auto";
                Assert.Equal(Protocol.RDP, spice.GetConnectProtocol());
            }
            finally
            {
                File.Move(viewer + ".away", viewer);
                ConfigUtil.Protocol = "auto";
            }
        }
    }
}
