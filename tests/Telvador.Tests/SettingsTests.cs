using System;
using System.IO;
using Telvador.Configuration;
using Xunit;

namespace Telvador.Tests
{
    public class SettingsTests
    {
        private static string baseFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        [Fact]
        public void SettingsAreSavedAtOnceAndReadBackAtStart()
        {
            ConfigUtil.InitializeConfigData();
            ConfigUtil.Server = "http://127.0.0.1:18000";
            ConfigUtil.Protocol = "mstsc";
            ConfigUtil.Speed = 1;
            ConfigUtil.Color = 16;
            ConfigUtil.VmPort = 3390;
            ConfigUtil.MultiMonitor = false;
            ConfigUtil.KeepAccount = true;
            ConfigUtil.Username = "student";

            string saved = File.ReadAllText(baseFile("telvador.conf"));
            Assert.Contains("server=http://127.0.0.1:18000", saved);
            Assert.Contains("speed=1", saved);
            Assert.Contains("multiMonitor=False", saved);

            ConfigUtil.InitializeConfigData();
            Assert.Equal("http://127.0.0.1:18000", ConfigUtil.Server);
            Assert.Equal("mstsc", ConfigUtil.Protocol);
            Assert.Equal(1, ConfigUtil.Speed);
            Assert.Equal(16, ConfigUtil.Color);
            Assert.Equal(3390, ConfigUtil.VmPort);
            Assert.False(ConfigUtil.MultiMonitor);
            Assert.True(ConfigUtil.KeepAccount);
            Assert.Equal("student", ConfigUtil.Username);
        }

        [Fact]
        public void OutOfRangeSettingsFallBackToDefaults()
        {
            ConfManager config = ConfManager.GetManager();
            config.SetConfigItem("speed", "7");
            config.SetConfigItem("color", "8");
            config.SetConfigItem("vmPort", "70000");
            config.SetConfigItem("httpTimeout", "100");
            config.SetConfigItem("protocol", "telnet");
            config.SetConfigItem("multiMonitor", "yes");
            config.SetConfigItem("placeWebsocketPort", "");

            ConfigUtil.InitializeConfigData();
            Assert.Equal(2, ConfigUtil.Speed);
            Assert.Equal(32, ConfigUtil.Color);
            Assert.Equal(3389, ConfigUtil.VmPort);
            Assert.Equal(20000, ConfigUtil.HttpTimeout);
            Assert.Equal("auto", ConfigUtil.Protocol);
            Assert.True(ConfigUtil.MultiMonitor);
            Assert.Equal(8080, ConfigUtil.PlaceWebsocketPort);
            Assert.Null(config.GetConfigItem("placeWebsocketPort"));
            Assert.Null(config.GetConfigItem("noSuchKey"));
        }

        [Fact]
        public void ShortcutProgramsAreReadAndTheirProcessIdsWritten()
        {
            INIConfManager ini = INIConfManager.GetManager();
            Assert.Equal("notepad.exe", ini.GetAllData()["notepad"]["path"]);
            Assert.Null(ini.GetConfigItem("notepad", "icon"));

            ini.WriteConfigItem("notepad", "pid", "4321");
            ini.WriteConfigItem("notepad", "pid", "1234");
            ini.WriteConfigItem("计算器", "path", "calc.exe|-a");
            Assert.Equal("1234", ini.GetConfigItem("notepad", "pid"));
            Assert.Equal("calc.exe|-a", ini.GetAllData()["计算器"]["path"]);

            string saved = File.ReadAllText(baseFile("shortcut.ini"));
            Assert.Contains("pid=1234", saved);
            Assert.DoesNotContain("pid=4321", saved);
            Assert.Contains("[计算器]", saved);
        }

        [Fact]
        public void ServerAddressFormatAndDisconnectReasons()
        {
            Assert.True(NetworkManager.IsFormatValid("192.168.1.10:8000"));
            Assert.True(NetworkManager.IsFormatValid("https://desk.example.com"));
            Assert.False(NetworkManager.IsFormatValid("desk server"));
            Assert.False(NetworkManager.IsFormatValid("192.168.1.10:99999"));

            Assert.Equal("本地断开连接", Utils.DisconnectedReason(1));
            Assert.Equal("Winsock socket连接失败", Utils.DisconnectedReason(516));
            Assert.Equal("未知错误代码:9", Utils.DisconnectedReason(9));
        }
    }
}
