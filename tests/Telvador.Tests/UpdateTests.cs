using System.Reflection;
using Xunit;

namespace Telvador.Tests
{
    public class UpdateTests
    {
        private static string versionInfo(string version)
        {
            return "<items><item><os>linux</os><url>/static/client/telvador.deb</url><version>99.0</version></item>"
                + "<item><os>windows</os><url>/static/client/Telvador-" + version + ".exe</url><version>" + version + "</version></item></items>";
        }

        [Fact]
        public void CheckUpdateComparesTheServersWindowsVersion()
        {
            ConfigUtil.InitializeConfigData();
            // IsXP comes from the OS version, under Mono the kernel's; the check runs only off XP.
            typeof(ConfigUtil).GetField("_isXP", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            int port = Loopback.FreePort();
            string server = "http://127.0.0.1:" + port;
            ConfigUtil.Server = server;

            using (Loopback.Serve(port, 200, versionInfo("9.9.9")))
            {
                Assert.True(UpdateManager.CheckUpdate());
            }
            Assert.Equal("9.9.9", UpdateManager.UpdateVersion);
            Assert.Equal(server + "/static/client/Telvador-9.9.9.exe", UpdateManager.DownloadUrl);

            using (Loopback.Serve(port, 200, versionInfo(ConfigUtil.Version)))
            {
                Assert.False(UpdateManager.CheckUpdate());
            }

            // No server answering: no update, and no exception.
            Assert.False(UpdateManager.CheckUpdate());

            // Versions compare component by component, so 1.10 is newer than 1.9.
            typeof(ConfigUtil).GetField("_version", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "1.9.0.0");
            using (Loopback.Serve(port, 200, versionInfo("1.10.0")))
            {
                Assert.True(UpdateManager.CheckUpdate());
            }
        }
    }
}
