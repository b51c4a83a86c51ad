using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// LoginPage.xaml 的交互逻辑
    /// </summary>
    public partial class LoginPage : Page
    {
        private const string TAG = "login page";

        // 登录方式页签序号，与ConfigUtil.LoginTab一致
        internal const int TAB_USER = 0;
        internal const int TAB_TERMINAL = 1;

        // 自动终端登录只在程序启动后第一次显示登录界面时执行，注销回到登录界面后不再执行
        private bool _isFirstLoad;

        public LoginPage()
        {
            InitializeComponent();

            // 界面图标，标题，版权信息设置
            Utils.SetLogo(logoImage);
            Utils.SetTitle(titleLabel);
            Utils.SetCopyright(copyrightTextBlock);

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

            _isFirstLoad = true;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, TAG);

            // 设置界面全屏显示
            ScreenUtils.SetPageSizeFitScreen(this);

            Utils.SetQuitAndMinimizeButtonVisibility(quitButton, minimizeButton);
            Utils.SetShutdownButtonVisibility(shutdownButton);

            // 初始化各界面显示状态
            loginTabControl.SelectedIndex = ConfigUtil.LoginTab;
            keepAccountCheckBox.IsChecked = ConfigUtil.KeepAccount;
            loginButton.IsEnabled = true;

            // 清空上一个用户的输入，记住密码时填入保存的账户
            usernameTextBox.Text = "";
            passwordBox.Password = "";
            if (ConfigUtil.KeepAccount)
            {
                usernameTextBox.Text = ConfigUtil.Username == null ? "" : ConfigUtil.Username;
                String password = DESUtils.DecryptFile();
                passwordBox.Password = password == null ? "" : password;
            }
            if (loginTabControl.SelectedIndex == TAB_USER)
            {
                usernameTextBox.Focus();
            }
            else
            {
                loginButton.Focus();
            }

            // 自动终端登录
            bool isFirstLoad = _isFirstLoad;
            _isFirstLoad = false;
            if (isFirstLoad && ConfigUtil.LoginTab == TAB_TERMINAL && ConfigUtil.AutoTerminalLogin)
            {
                LogWriter.WriteLog(Level.INFO, TAG + " 自动终端登录");
                terminalLogin();
            }
        }

        /// <summary>
        /// 用户名密码登录
        /// </summary>
        private void userLogin()
        {
            String desc = Utils.CheckUsernameLegal(usernameTextBox);
            if (!String.IsNullOrEmpty(desc))
            {
                showWarningText(desc);
                return;
            }
            desc = Utils.CheckPasswordLegal(passwordBox);
            if (!String.IsNullOrEmpty(desc))
            {
                showWarningText(desc);
                return;
            }

            login(usernameTextBox.Text.Trim(), passwordBox.Password, false);
        }

        /// <summary>
        /// 终端登录，以本终端的MAC地址作为用户名和密码
        /// </summary>
        private void terminalLogin()
        {
            login(ConfigUtil.MAC, ConfigUtil.MAC, true);
        }

        /// <summary>
        /// 登录服务器，成功后跳转到桌面列表界面
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <param name="isTerminal">是否终端登录</param>
        private void login(String username, String password, bool isTerminal)
        {
            LogWriter.WriteLog(Level.INFO, TAG + (isTerminal ? " 终端登录" : " 用户登录：" + username));

            // 请求结束前禁用登录按钮，避免重复登录
            loginButton.IsEnabled = false;

            HttpWorker.GetWorker().Login(
                username,
                password,
                (IAsyncResult result) =>
            {
                // UI更新
                Dispatcher.Invoke(() =>
                {
                    loginButton.IsEnabled = true;

                    HttpResponseParam responseParam = HttpWorker.GetResponseParam(result);

                    // 请求期间已离开登录界面（如进入设置界面）时不再处理结果
                    if (!IsLoaded)
                    {
                        return;
                    }

                    if (responseParam.StatusCode == HttpStatusCode.OK && responseParam.Status == "success")
                    {
                        LogWriter.WriteLog(Level.INFO, TAG + " 登录成功");

                        HttpWorker.GetWorker().SetLogin(responseParam.Data, username, password);

                        // 记住密码时保存用户名和加密后的密码
                        if (!isTerminal && ConfigUtil.KeepAccount)
                        {
                            ConfigUtil.Username = username;
                            DESUtils.EncryptFile(password);
                        }

                        NavigationService.Navigate(MainNavigationWindow.GetDesktopListPage());
                    }
                    else if (responseParam.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        LogWriter.WriteLog(Level.INFO, TAG + " 登录失败，验证未通过");
                        if (isTerminal)
                        {
                            showWarningText("终端登录失败，请确认终端已注册并通过审核");
                        }
                        else
                        {
                            showWarningText("用户名或密码错误");
                        }
                    }
                    else
                    {
                        showWarningText(Properties.Resources.system_exception);
                    }
                });
            },
                () =>
            {
                loginButton.IsEnabled = true;
                showWarningText(Properties.Resources.connect_failed);
            });
        }

        private void showWarningText(String text)
        {
            warningTextBlock.Background = (Brush)Application.Current.Resources["Purple"];
            warningTextBlock.Text = text;
            DoubleAnimation doubleAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            warningTextBlock.BeginAnimation(OpacityProperty, doubleAnimation);
        }

        private void loginButton_Click(object sender, RoutedEventArgs e)
        {
            if (loginTabControl.SelectedIndex == TAB_TERMINAL)
            {
                terminalLogin();
            }
            else
            {
                userLogin();
            }
        }

        private void loginTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 界面加载前控件自动选中的页签不保存
            if (!IsLoaded)
            {
                return;
            }

            // 保存所选的登录方式
            ConfigUtil.LoginTab = loginTabControl.SelectedIndex == TAB_TERMINAL ? TAB_TERMINAL : TAB_USER;
        }

        private void keepAccountCheckBox_Click(object sender, RoutedEventArgs e)
        {
            ConfigUtil.KeepAccount = keepAccountCheckBox.IsChecked == true;
        }

        private void Page_KeyDown(object sender, KeyEventArgs e)
        {
            // 回车登录，登录请求未结束时不重复登录
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                if (loginButton.IsEnabled)
                {
                    loginButton_Click(null, null);
                }

                e.Handled = true;
            }
        }

        private void settingButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.SettingPage(TAG, NavigationService);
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
