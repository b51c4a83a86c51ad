using System.Windows;
using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// App.xaml 的交互逻辑：程序入口
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            ConfigUtil.InitializeConfigData();

            // 只允许运行一个客户端
            if (!ProcessUtils.IsUnique())
            {
                LogWriter.WriteLog(Level.WARN, "客户端已在运行，退出");
                ProcessUtils.KillCurrentProcess();
                return;
            }
            LogWriter.WriteLog(Level.INFO, "客户端启动，版本" + ConfigUtil.Version);

            // 刚完成更新时，替换自动更新程序的文件
            if (ConfigUtil.NewlyUpdated)
            {
                UpdateManager.UpdateAutoUpdate();
            }

            // 第一次运行时创建桌面快捷方式
            if (ConfigUtil.FirstlyRun)
            {
                Utils.CreateShortcut();
            }

            if (ConfigUtil.CheckUpdate && UpdateManager.CheckUpdate())
            {
                UpdateManager.ExecuteUpdateProcess();
            }

            NetworkManager.GetManager().StartCheckingNetwork();

            // 设置服务器之后，接收服务端推送的命令
            WebsocketReceiver.GetReceiver().Start();

            MainWindow = new MainNavigationWindow();
            MainWindow.Show();
        }
    }
}
