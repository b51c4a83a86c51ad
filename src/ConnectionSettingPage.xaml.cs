using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// ConnectionSettingPage.xaml 的交互逻辑：桌面连接设置
    /// </summary>
    public partial class ConnectionSettingPage : Page
    {
        private const string TAG = "connection setting page";

        // 颜色深度，与colorComboBox的选项顺序一致
        private static readonly int[] COLORS = { 16, 24, 32 };

        public ConnectionSettingPage()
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

            // 没有spice客户端组件时不提供spice协议
            List<string> protocols = new List<string>() { "auto", "rdp", "mstsc" };
            if (SpiceConnection.GetComponentPath() != null)
            {
                protocols.Add("spice");
            }
            protocolComboBox.ItemsSource = protocols;

            // 显示当前配置，放弃上次未保存的修改
            protocolComboBox.SelectedItem = ConfigUtil.Protocol;
            if (protocolComboBox.SelectedIndex < 0)
            {
                protocolComboBox.SelectedIndex = 0;
            }
            speedComboBox.SelectedIndex = ConfigUtil.Speed;
            colorComboBox.SelectedIndex = Math.Max(Array.IndexOf(COLORS, ConfigUtil.Color), 0);
            vmPortTextBox.Text = ConfigUtil.VmPort.ToString();
            autoRedirectUSBCheckBox.IsChecked = ConfigUtil.AutoRedirectUSB;
            multiMonitorCheckBox.IsChecked = ConfigUtil.MultiMonitor;
            autoConnectCheckBox.IsChecked = ConfigUtil.AutoConnect;
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigUtil.Protocol = (string)protocolComboBox.SelectedItem;
            ConfigUtil.Speed = speedComboBox.SelectedIndex;
            ConfigUtil.Color = COLORS[colorComboBox.SelectedIndex];
            // 端口不合法时保持原值
            ConfigUtil.VmPort = Utils.ParseStringToInt(vmPortTextBox.Text.Trim(), 0, 65535, ConfigUtil.VmPort);
            ConfigUtil.AutoRedirectUSB = autoRedirectUSBCheckBox.IsChecked == true;
            ConfigUtil.MultiMonitor = multiMonitorCheckBox.IsChecked == true;
            ConfigUtil.AutoConnect = autoConnectCheckBox.IsChecked == true;

            LogWriter.WriteLog(Level.INFO, TAG + " 保存连接设置，协议：" + ConfigUtil.Protocol + "，速度：" + ConfigUtil.Speed
                + "，颜色：" + ConfigUtil.Color + "，端口：" + ConfigUtil.VmPort);

            NavigationService.Navigate(MainNavigationWindow.GetDesktopListPage());
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            // 不保存修改，返回桌面列表界面
            NavigationService.Navigate(MainNavigationWindow.GetDesktopListPage());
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
