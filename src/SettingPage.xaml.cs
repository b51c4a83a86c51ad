using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// SettingPage.xaml 的交互逻辑：客户端设置
    /// </summary>
    public partial class SettingPage : Page
    {
        private const string TAG = "setting page";

        public SettingPage()
        {
            InitializeComponent();

            // 界面图标，标题设置
            Utils.SetLogo(logoImage);
            Utils.SetTitle(titleLabel);

            // 界面背景设置
            Utils.SetBackground(grid);

            // 监听显示分辨率变化消息，保证显示界面自适应
            SystemEvents.DisplaySettingsChanged += (sender, e) =>
            {
                if (IsLoaded)
                {
                    ScreenUtils.SetPageSizeFitScreen(this);
                }
            };
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, TAG);

            // 设置界面全屏显示
            ScreenUtils.SetPageSizeFitScreen(this);

            Utils.SetQuitAndMinimizeButtonVisibility(quitButton, minimizeButton);
            Utils.SetShutdownButtonVisibility(shutdownButton);

            // 显示当前配置，放弃上次未保存的修改
            serverTextBox.Text = ConfigUtil.Server;
            lockCheckBox.IsChecked = ConfigUtil.LockMode;
            allowConnectionSettingCheckBox.IsChecked = ConfigUtil.AllowConnectionSetting;
            autoStartupCheckBox.IsChecked = ConfigUtil.AutoStartup;
            checkUpdateCheckBox.IsChecked = ConfigUtil.CheckUpdate;
            checkNetworkCheckBox.IsChecked = ConfigUtil.IsCheckNetwork;
        }

        private void showWarningText(String text)
        {
            warningTextBlock.Background = (Brush)Application.Current.Resources["Purple"];
            warningTextBlock.Text = text;
            DoubleAnimation doubleAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            warningTextBlock.BeginAnimation(OpacityProperty, doubleAnimation);
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            String server = serverTextBox.Text.Trim();

            if (String.IsNullOrEmpty(server))
            {
                showWarningText("请填写服务器地址!");
                serverTextBox.Focus();
                return;
            }

            if (!NetworkManager.IsFormatValid(server))
            {
                showWarningText(Properties.Resources.server_format_error);
                serverTextBox.Focus();
                return;
            }

            LogWriter.WriteLog(Level.INFO, TAG + " 保存设置，服务器：" + server);

            // 设置客户端服务器
            HttpWorker.GetWorker().SetServer(server);

            // 锁定模式有变化时才切换
            bool lockMode = lockCheckBox.IsChecked == true;
            if (lockMode != ConfigUtil.LockMode)
            {
                if (lockMode)
                {
                    LogWriter.WriteLog(Level.INFO, TAG + " 锁定客户端");
                    Utils.SetLock();
                }
                else
                {
                    LogWriter.WriteLog(Level.INFO, TAG + " 解锁客户端");
                    Utils.SetUnlock(true);
                }
            }

            ConfigUtil.AllowConnectionSetting = allowConnectionSettingCheckBox.IsChecked == true;
            ConfigUtil.AutoStartup = autoStartupCheckBox.IsChecked == true;
            ConfigUtil.CheckUpdate = checkUpdateCheckBox.IsChecked == true;
            ConfigUtil.IsCheckNetwork = checkNetworkCheckBox.IsChecked == true;

            // 跳转登录界面
            NavigationService.Navigate(MainNavigationWindow.GetLoginPage());
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            // 不保存修改，返回登录界面
            NavigationService.Navigate(MainNavigationWindow.GetLoginPage());
        }

        private void quitButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Quit(TAG);
        }

        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Minimize();
        }

        private void shutdownButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Shutdown(TAG);
        }
    }
}
