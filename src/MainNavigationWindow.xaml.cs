using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Telvador.Configuration;
using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// MainNavigationWindow.xaml 的交互逻辑：全屏、无导航栏的主窗口，各界面在其中切换
    /// </summary>
    public partial class MainNavigationWindow : NavigationWindow
    {
        private const string TAG = "main navigation window";

        // 各界面只创建一次，之后返回同一个实例
        private static Page _loginPage;
        private static Page _desktopListPage;
        private static Page _settingPage;
        private static Page _connectionSettingPage;
        private static Page _imageManagePage;
        private static Page _bootPlacePage;

        // 最近一次创建的远程桌面界面，供SetRemoteDesktopPageBackPage设置返回界面
        private static RemoteDesktopPage _createdRemoteDesktopPage;

        // 定时上报终端锁定状态的定时器，只启动一次
        private static System.Timers.Timer _lockStateTimer;

        /// <summary>
        /// 当前主窗口
        /// </summary>
        public static MainNavigationWindow CurrentWindow { get; private set; }

        /// <summary>
        /// 当前显示的远程桌面界面，由RemoteDesktopPage加载时设置
        /// </summary>
        public static RemoteDesktopPage RemoteDesktopPage { get; set; }

        public MainNavigationWindow()
        {
            InitializeComponent();

            CurrentWindow = this;

            // 窗口标题，未配置时使用默认标题
            String windowTitle = ConfManager.GetManager().GetConfigItem("windowTitle");
            if (String.IsNullOrEmpty(windowTitle))
            {
                windowTitle = Properties.Resources.window_title;
            }
            Title = windowTitle;

            // 已设置服务器时，开始定时上报终端锁定状态；否则由BaseSettingPage在设置服务器后启动
            if (ConfigUtil.Server != null)
            {
                setLockStateTimer();
            }

            // 首个界面为基础设置界面，已设置服务器时它会自行跳转到登录界面
            Navigate(new BaseSettingPage());
        }

        public static Page GetLoginPage()
        {
            if (_loginPage == null)
            {
                _loginPage = new LoginPage();
            }
            return _loginPage;
        }

        public static Page GetDesktopListPage()
        {
            if (_desktopListPage == null)
            {
                _desktopListPage = new DesktopListPage();
            }
            return _desktopListPage;
        }

        public static Page GetSettingPage()
        {
            if (_settingPage == null)
            {
                _settingPage = new SettingPage();
            }
            return _settingPage;
        }

        public static Page GetConnectionSettingPage()
        {
            if (_connectionSettingPage == null)
            {
                _connectionSettingPage = new ConnectionSettingPage();
            }
            return _connectionSettingPage;
        }

        public static Page GetImageManagePage()
        {
            if (_imageManagePage == null)
            {
                _imageManagePage = new ImageManagePage();
            }
            return _imageManagePage;
        }

        public static Page GetBootPlacePage()
        {
            if (_bootPlacePage == null)
            {
                _bootPlacePage = new BootPlacePage();
            }
            return _bootPlacePage;
        }

        /// <summary>
        /// 每次连接创建新的远程桌面界面
        /// </summary>
        /// <param name="desktop">要显示的桌面</param>
        public static Page CreateRemoteDesktopPage(Desktop desktop)
        {
            _createdRemoteDesktopPage = new RemoteDesktopPage(desktop);
            return _createdRemoteDesktopPage;
        }

        /// <summary>
        /// 设置最近创建的远程桌面界面断开后返回的界面
        /// </summary>
        /// <param name="page">返回的界面</param>
        public static void SetRemoteDesktopPageBackPage(Page page)
        {
            if (_createdRemoteDesktopPage != null)
            {
                _createdRemoteDesktopPage.BackPage = page;
            }
        }

        /// <summary>
        /// 启动终端锁定状态的定时上报，重复调用不会再次启动
        /// </summary>
        public static void setLockStateTimer()
        {
            if (_lockStateTimer != null)
            {
                return;
            }

            LogWriter.WriteLog(Level.INFO, TAG + " 启动终端状态定时检查");
            _lockStateTimer = new System.Timers.Timer(ConfigUtil.TerminalStatusCheckInterval);
            _lockStateTimer.Elapsed += (sender, e) =>
            {
                Terminal.updateTerminalState(ConfigUtil.LockMode ? "LOCKED" : "UNLOCKED");
            };
            _lockStateTimer.Start();
        }

        private void NavigationWindow_SourceInitialized(object sender, EventArgs e)
        {
            // 窗口全屏显示
            ScreenUtils.InitDpiFactor(this);
            ScreenUtils.SetWindowSizeFitScreen(this);
        }

        private void NavigationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 配置为锁定模式时，窗口创建后进入锁定
            if (ConfigUtil.LockMode)
            {
                LogWriter.WriteLog(Level.INFO, TAG + " 锁定模式启动");
                Utils.SetLock();
            }
        }

    }
}
