/*
 * A WPF page where the user enters a server address, checks that it answers, checks or registers
 * this terminal, and then stores the settings and moves to the login page. verifyButton_Click
 * calls Connect, and a 401 "unauthorized" or 500 "exception raised" reply counts as a live server:
 * it sets IsVerified, picks "edu" or "ent" from the reply's DataString, and then terminalVerify
 * asks for this terminal's state by MAC. If that check returns HTTP OK with a "fail" status, the
 * terminal is marked Unregistered and getPlaces fills the place list that registerButton_Click
 * needs. confirmButton_Click finishes at once through settingComplete when IsVerified is already
 * true; otherwise it runs Connect itself and finishes on success. Every network result callback is
 * moved onto the UI thread with Dispatcher.Invoke, and editing the server text clears IsVerified
 * and Status, so a changed address must be checked again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// BaseSettingPage.xaml 的交互逻辑
    /// </summary>
    public partial class BaseSettingPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Prefix for this page's log messages, also passed to Utils.Quit.
        /// </summary>
        private const string TAG = "base setting page";

        /// <summary>
        /// Trimmed address from serverTextBox, taken by verifyButton_Click and confirmButton_Click
        /// before validation; it is passed to every HttpWorker call here and to SetServer in
        /// settingComplete.
        /// </summary>
        private string _server;
        /// <summary>
        /// Backing field for Status; it is only written through the setter, so bindings are always
        /// notified.
        /// </summary>
        private TerminalStatus _status;
        /// <summary>
        /// Backing field for IsVerified; confirmButton_Click reads it directly to skip a second
        /// Connect.
        /// </summary>
        private bool _isVerified;
        /// <summary>
        /// The same list instance becomes placeComboBox.ItemsSource in Page_Loaded; getPlaces
        /// clears and refills it in place, and an empty list makes registerButton_Click refuse to
        /// register.
        /// </summary>
        List<string> _placeList;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Bound state of the terminal check; the setter raises PropertyChanged on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public TerminalStatus Status
        {
            get
            {
                return _status;
            }

            set
            {
                _status = value;
                onPropertyChanged("Status");
            }
        }

        // 保证在不改变服务器地址的情况下，重复点击设置按钮和回车键，都是请求一次服务端
        public bool IsVerified
        {
            get
            {
                return _isVerified;
            }

            set
            {
                _isVerified = value;

                onPropertyChanged("IsVerified");
            }
        }

        /// <summary>
        /// Builds the page, applies the shared logo, title and background, and makes the page its
        /// own DataContext so XAML bindings can read Status and IsVerified.
        /// </summary>
        public BaseSettingPage()
        {
            InitializeComponent();

            // 显示版本信息
            versionText.Text += ConfigUtil.Version;

            // 界面图标，标题设置
            Utils.SetLogo(logoImage);
            Utils.SetTitle(titleLabel);

            // 界面背景设置
            Utils.SetBackground(grid);

            // 监听显示分辨率变化消息，保证显示界面自适应；只在界面显示期间监听，避免静态事件一直持有界面
            EventHandler displaySettingsChanged = (sender, e) => 
            {
                // The handler only reloads the page while it is shown; Refresh re-runs navigation
                // so the layout is rebuilt for the new resolution.
                if (IsLoaded)
                {
                    NavigationService.Refresh();
                }
            };
            // Subscribing and unsubscribing with the same local delegate instance is what lets the
            // -= in Unloaded actually remove the handler.
            Loaded += (sender, e) => SystemEvents.DisplaySettingsChanged += displaySettingsChanged;
            Unloaded += (sender, e) => SystemEvents.DisplaySettingsChanged -= displaySettingsChanged;

            // 初始化地点列表
            _placeList = new List<string>();

            // 绑定显示接口
            DataContext = this;
        }

        /// <summary>
        /// When a server is already configured, the page forwards straight to login and none of the
        /// setup below runs.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // 如果已设置服务器，直接跳转到登录界面
            if (ConfigUtil.Server != null)
            {
                NavigationService.Navigate(MainNavigationWindow.GetLoginPage());
                return;
            }
            else
            {
                // 设置界面全屏显示
                ScreenUtils.SetPageSizeFitScreen(this);

                // 清空之前用户操作
                placeComboBox.ItemsSource = _placeList;
                placeComboBox.SelectedIndex = 0;

                // 初始化各界面显示状态
                autoTerminalLoginCheckBox.IsChecked = ConfigUtil.AutoTerminalLogin;
                lockCheckBox.IsChecked = ConfigUtil.LockMode;

                // Each time the page is shown, any earlier verification is dropped, so the user
                // must check the address again.
                IsVerified = false;
                Status = TerminalStatus.Unverified;
            }
        }

        /// <summary>
        /// 验证终端状态
        /// </summary>
        private void terminalVerify()
        {
            // The lock mode from ConfigUtil is sent as "LOCKED" or "UNLOCKED" together with the
            // MAC, against the _server that verifyButton_Click stored just before.
            String state;
            if (ConfigUtil.LockMode)
            {
                state = "LOCKED";
            }
            else
            {
                state = "UNLOCKED";
            }

            HttpWorker.GetWorker().TerminalVerify(
                ConfigUtil.MAC, 
                state,
                (IAsyncResult result) =>
            {
                // UI更新
                Dispatcher.Invoke(() => 
                {
                    // Only HTTP OK with status "success" is read as a known terminal; OK with
                    // "fail" means it is not registered, and any other reply is shown as a system
                    // exception.
                    HttpResponseParam responseParam = HttpWorker.GetResponseParam(result);

                    // 如果验证过程正常
                    if (responseParam.StatusCode == HttpStatusCode.OK && responseParam.Status == "success")
                    {
                        // 解析终端地点信息
                        if (responseParam.Data.ContainsKey("place"))
                        {
                            // Place and seat labels are filled only for keys present in the reply;
                            // missing keys leave the old label text.
                            placeLabel.Content = responseParam.Data["place"];
                        }

                        // 解析终端座位号信息
                        if (responseParam.Data.ContainsKey("seat_number"))
                        {
                            seatLabel.Content = responseParam.Data["seat_number"];
                        }

                        // Only the three known state strings change Status and
                        // ConfigUtil.TerminalStatus; any other value, or a missing "state" key,
                        // leaves both as they were.
                        if (responseParam.Data.ContainsKey("state"))
                        {
                            string terminalStatus = (string)responseParam.Data["state"];
                            if (terminalStatus == "APPROVED") 
                            {
                                Status = TerminalStatus.Approved;
                                ConfigUtil.TerminalStatus = "APPROVED";
                            }
                            else if (terminalStatus == "WAITING")
                            {
                                Status = TerminalStatus.Waiting;
                                ConfigUtil.TerminalStatus = "WAITING";
                            }
                            else if (terminalStatus == "REJECTED")
                            {
                                Status = TerminalStatus.Rejected;
                                ConfigUtil.TerminalStatus = "REJECTED";
                            }
                        }
                    }
                    else if (responseParam.StatusCode == HttpStatusCode.OK && responseParam.Status == "fail")
                    {
                        // 显示终端注册信息

                        Status = TerminalStatus.Unregistered;
                        // Unregistered terminals need a place to register against, so the place
                        // list is fetched right away for the combo box.
                        ConfigUtil.TerminalStatus = "UNREGISTERED";

                        getPlaces();
                    }
                    else
                    {
                        showWarningText(Properties.Resources.system_exception);
                    }
                });
            }, 
                () => 
            {
                // A connection failure only shows a message; Status and IsVerified keep their
                // values.
                showWarningText(Properties.Resources.connect_failed);
            }, 
            _server);
        }

        /// <summary>
        /// 获取终端接入中心场所列表
        /// </summary>
        private void getPlaces()
        {
            // Asks _server for the place list; on success it rebuilds _placeList in place, and any
            // other reply, including "success" without "place_list", shows a system exception.
            HttpWorker.GetWorker().GetPlaces((IAsyncResult result) =>
            {
                // UI更新
                Dispatcher.Invoke(() =>
                {
                    HttpResponseParam responseParam = HttpWorker.GetResponseParam(result);

                    if (responseParam.Status == "success" && responseParam.Data.ContainsKey("place_list"))
                    {
                        _placeList.Clear();
                        
                        // The reply holds an ArrayList of dictionaries; entries without a "name"
                        // key are skipped, so [{name:"A"},{id:3}] yields just ["A"].
                        foreach (Dictionary<string, object> place in (System.Collections.ArrayList)
                            responseParam.Data["place_list"])
                        {
                            if (place.ContainsKey("name"))
                            {
                                _placeList.Add((string)place["name"]);
                            }
                        }

                        // 通知UI更新
                        System.Windows.Data.CollectionViewSource.GetDefaultView(_placeList).Refresh();
                    }
                    else
                    {
                        showWarningText(Properties.Resources.system_exception);
                    }
                });
            },
            () => 
            {
                showWarningText(Properties.Resources.connect_failed);
            },
            _server);
        }

        /// <summary>
        /// Commits the verified server and finishes setup in a fixed order: server, lock mode,
        /// login options, update check, lock timer, then navigation to login.
        /// </summary>
        private void settingComplete()
        {
            // 设置客户端服务器
            HttpWorker.GetWorker().SetServer(_server);

            // 设置锁定逻辑
            if (lockCheckBox.IsChecked == true)
            {
                // The checkbox, not ConfigUtil.LockMode, decides the lock mode that is saved here.
                LogWriter.WriteLog(Log.Level.INFO, TAG + " 设置服务器成功，锁定客户端");
                Utils.SetLock();
            }
            else
            {
                LogWriter.WriteLog(Log.Level.INFO, TAG + " 设置服务器成功，不锁定客户端");
                Utils.SetUnlock(true);
            }

            // 设置终端登录状态
            if (Status == TerminalStatus.Approved)
            {
                // Auto terminal login and the login tab are only written when the terminal is
                // Approved; for any other Status, the earlier values stay.
                ConfigUtil.AutoTerminalLogin = (bool)autoTerminalLoginCheckBox.IsChecked;

                // The terminal tab is chosen when automatic terminal login is on, the user tab
                // otherwise. In the enterprise branch of the Connect callbacks, the terminal tab is
                // turned back to the user tab.
                ConfigUtil.LoginTab = ConfigUtil.AutoTerminalLogin ? LoginPage.TAB_TERMINAL : LoginPage.TAB_USER;
            }

            // 检查更新
            if (ConfigUtil.CheckUpdate && UpdateManager.CheckUpdate())
            {
                // The update process starts before the lock timer is set up, which the comment
                // below relies on.
                UpdateManager.ExecuteUpdateProcess();
            }

            // 设置锁定检查，这个要在checkUpdate之后，否则解锁时立刻检查会聚集多个ExecuteUpdateProcess
            MainNavigationWindow.setLockStateTimer();

            // 跳转登录界面
            NavigationService.Navigate(MainNavigationWindow.GetLoginPage());
        }

        /// <summary>
        /// Shows a message on the purple resource brush and fades it from full to zero opacity over
        /// 7 seconds; a new call starts a fresh animation, so the newest message replaces one still
        /// fading.
        /// </summary>
        private void showWarningText(String text)
        {
            warningTextBlock.Background = (Brush)Application.Current.Resources["Purple"];
            warningTextBlock.Text = text;
            DoubleAnimation doubleAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            warningTextBlock.BeginAnimation(OpacityProperty, doubleAnimation);
        }

        /// <summary>
        /// Same fade as showWarningText, on the green brush, for success messages.
        /// </summary>
        private void showInfoText(String text)
        {
            warningTextBlock.Background = (Brush)Application.Current.Resources["Green"];
            warningTextBlock.Text = text;
            DoubleAnimation doubleAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            warningTextBlock.BeginAnimation(OpacityProperty, doubleAnimation);
        }

        /// <summary>
        /// Validates the address, runs Connect, and on success marks the page verified and starts
        /// terminalVerify; on any failure the icon is hidden and focus returns to the address box.
        /// </summary>
        private void verifyButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Log.Level.INFO, TAG + " 点击验证");

            _server = serverTextBox.Text.Trim();

            // Blank input, for example "   " trimmed to "", is rejected before any request is
            // sent.
            if (String.IsNullOrEmpty(_server))
            {
                showWarningText("请填写服务器地址!");
                serverTextBox.Focus();
                return;
            }

            if (!NetworkManager.IsFormatValid(_server))
            {
                showWarningText(Properties.Resources.server_format_error);
                serverTextBox.Focus();
                return;
            }

            // 显示验证中图标
            verifyingImage.Visibility = Visibility.Visible;

            // Only the two error replies tested below count as reaching the expected server; any
            // other reply, including 200, is treated as a failed verification.
            HttpWorker.GetWorker().Connect(
                _server, (IAsyncResult result) =>
                {
                    // UI更新
                    Dispatcher.Invoke(() =>
                    {
                        HttpResponseParam responsePara = HttpWorker.GetResponseParam(result);

                        // 验证连接成功
                        if ((responsePara.StatusCode == HttpStatusCode.Unauthorized && responsePara.Message == "unauthorized")
                            || (responsePara.StatusCode == HttpStatusCode.InternalServerError && responsePara.Message == "exception raised"))
                        {
                            LogWriter.WriteLog(Log.Level.INFO, _server + "验证成功");

                            showInfoText("服务器地址验证成功");

                            IsVerified = true;

                            // 教育场景获取DataString为Invalid user，企业场景获取DataString为Terminal not found
                            if (responsePara.DataString == "Invalid user")
                            {
                                terminal_register.Visibility = Visibility.Visible;
                                ConfigUtil.Classification = "edu";
                            }
                            else
                            {
                                ConfigUtil.Classification = "ent";
                                terminal_register.Visibility = Visibility.Collapsed;      // 企业座席不需要注册
                                if (ConfigUtil.LoginTab == LoginPage.TAB_TERMINAL)// 如果自动终端登录，将自动登录设置为快速登录
                                {
                                    ConfigUtil.LoginTab = LoginPage.TAB_USER;
                                }
                            }

                            verifyingImage.Visibility = Visibility.Collapsed;

                            // Runs only after Classification is stored, so the terminal check
                            // follows the branch above.
                            terminalVerify();
                        }
                        else
                        {
                            showWarningText(Properties.Resources.verify_failed);
                            verifyingImage.Visibility = Visibility.Collapsed;
                            serverTextBox.Focus();
                        }
                    });
                },
                () =>
                {
                    showWarningText(Properties.Resources.connect_failed);
                    verifyingImage.Visibility = Visibility.Collapsed;
                    serverTextBox.Focus();
                });
        }

        /// <summary>
        /// Sends the chosen place and seat for this MAC to _server and shows the resulting terminal
        /// state.
        /// </summary>
        private void registerButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Log.Level.INFO, "点击注册按钮");
            if (_placeList.Count == 0)
            {
                showWarningText("暂无可选的终端地点");
                return;
            }

            // Seat input is trimmed and lowercased, so " A12 " is sent as "a12".
            String seat = seatTextBox.Text.Trim().ToLower();
            String place = (String)placeComboBox.SelectedValue;
            if (String.IsNullOrEmpty(seat))
            {
                showWarningText("请填写座位号");
                seatTextBox.Focus();
                return;
            }

            // The button stays disabled until either callback re-enables it, and
            // seatTextBox_KeyDown checks IsEnabled, so a pending request cannot be sent twice.
            registerButton.IsEnabled = false;

            HttpWorker.GetWorker().TerminalRegister(
                ConfigUtil.MAC,
                place,              
                seat,
                null,
                null, 
                (IAsyncResult result) =>
            {
                Dispatcher.Invoke(() =>
                {
                    registerButton.IsEnabled = true;

                    HttpResponseParam responseParam = HttpWorker.GetResponseParam(result);

                    // Status and TerminalStatus change only for the three known terminal_state
                    // values; an unknown value still updates the labels below.
                    if (responseParam.Status == "success")
                    {
                        if (responseParam.Data.ContainsKey("terminal_state"))
                        {
                            string terminalStatus = (string)responseParam.Data["terminal_state"];

                            if (terminalStatus == "APPROVED") 
                            {
                                showInfoText("终端注册成功");

                                Status = TerminalStatus.Approved;
                                ConfigUtil.TerminalStatus = "APPROVED";
                            }
                            else if (terminalStatus == "WAITING") 
                            {
                                showInfoText("提交注册成功，等待管理员审核");

                                Status = TerminalStatus.Waiting;
                                ConfigUtil.TerminalStatus = "WAITING";
                            }
                            else if (terminalStatus == "REJECTED") 
                            {
                                Status = TerminalStatus.Rejected;
                                ConfigUtil.TerminalStatus = "REJECTED";
                            }

                            // 更新UI信息
                            placeLabel.Content = place;
                            seatLabel.Content = seat;
                        }
                    }
                    else if (responseParam.Status == "fail") 
                    {
                        // A "fail" reply carrying an "errors" key means the input was rejected;
                        // any other "fail" is reported as an already registered terminal.
                        if (responseParam.Data != null && responseParam.Data.ContainsKey("errors"))
                        {
                            showWarningText("注册失败，注册信息错误");
                        }
                        else
                        {
                            showWarningText("注册失败，终端已注册");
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
                showWarningText(Properties.Resources.connect_failed);
                registerButton.IsEnabled = true;
            }, 
                _server);
        }

        /// <summary>
        /// Finishes setup when the address is already verified, otherwise verifies it first and
        /// finishes on success.
        /// </summary>
        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Reusing _server is consistent here because any edit of the address text resets
            // IsVerified through serverTextBox_TextChanged.
            if (_isVerified)
            {
                settingComplete();
                return;
            }

            _server = serverTextBox.Text.Trim();

            if (String.IsNullOrEmpty(_server))
            {
                showWarningText("请填写服务器地址!");
                serverTextBox.Focus();
                return;
            }

            if (!NetworkManager.IsFormatValid(_server))
            {
                showWarningText(Properties.Resources.server_format_error);
                serverTextBox.Focus();
                return;
            }

            // 显示验证中图标
            verifyingImage.Visibility = Visibility.Visible;

            HttpWorker.GetWorker().Connect(
                _server, (IAsyncResult result) =>
                {
                    // UI更新
                    Dispatcher.Invoke(() =>
                    {
                        HttpResponseParam responsePara = HttpWorker.GetResponseParam(result);

                        // 验证连接成功
                        if ((responsePara.StatusCode == HttpStatusCode.Unauthorized && responsePara.Message == "unauthorized")
                            || (responsePara.StatusCode == HttpStatusCode.InternalServerError && responsePara.Message == "exception raised"))
                        {
                            // settingComplete runs before Classification is set below, so the
                            // branch that follows can still turn a terminal login tab back to the
                            // user tab. This path never calls terminalVerify, so settingComplete
                            // works with whatever Status already holds.
                            settingComplete();

                            // 教育场景获取DataString为Invalid user，企业场景获取DataString为Terminal not found
                            if (responsePara.DataString == "Invalid user")
                            {
                                terminal_register.Visibility = Visibility.Visible;
                                ConfigUtil.Classification = "edu";
                            }
                            else
                            {
                                ConfigUtil.Classification = "ent";
                                terminal_register.Visibility = Visibility.Collapsed;      // 企业座席不需要注册
                                if (ConfigUtil.LoginTab == LoginPage.TAB_TERMINAL)// 如果自动终端登录，将自动登录设置为快速登录
                                {
                                    ConfigUtil.LoginTab = LoginPage.TAB_USER;
                                }
                            }
                        }
                        else
                        {
                            showWarningText(Properties.Resources.verify_failed);

                            verifyingImage.Visibility = Visibility.Collapsed;
                        }
                    });
                },
                () =>
                {
                    showWarningText(Properties.Resources.connect_failed);
                    verifyingImage.Visibility = Visibility.Collapsed;
                    serverTextBox.Focus();
                });
        }

        private void quitButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Quit(TAG);
        }

        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Minimize();
        }

        /// <summary>
        /// Toggles the button between the placeholder text and the MAC by comparing its current
        /// content with ConfigUtil.MAC.
        /// </summary>
        private void macButton_Click(object sender, RoutedEventArgs e)
        {
            if ((String)macButton.Content == ConfigUtil.MAC)
            {
                macButton.Content = "显示mac地址";
            }
            else
            {
                macButton.Content = ConfigUtil.MAC;
            }
        }

        /// <summary>
        /// Any edit drops the earlier check, so the next Enter or confirm has to verify the new
        /// address.
        /// </summary>
        private void serverTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            IsVerified = false;
            Status = TerminalStatus.Unverified;
            verifyingImage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Enter means confirm when the address is verified and verify when it is not; Tab jumps to
        /// the seat box. Marking the key handled stops it bubbling to Page_KeyDown, which would
        /// otherwise run confirmButton_Click as well.
        /// </summary>
        private void serverTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                if (this.IsVerified)
                {
                    confirmButton_Click(null, null);
                }
                else
                {
                    verifyButton_Click(null, null);
                }

                e.Handled = true;
            }
            else if (e.Key == Key.Tab)
            {
                seatTextBox.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enter registers only while the button is enabled; when it is disabled, the key is left
        /// unhandled and bubbles on to Page_KeyDown.
        /// </summary>
        private void seatTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter || e.Key == Key.Return) && registerButton.IsEnabled)
            {
                registerButton_Click(null, null);

                e.Handled = true;
            }
        }

        /// <summary>
        /// Enter that no child control handled confirms the settings.
        /// </summary>
        private void Page_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                confirmButton_Click(null, null);

                e.Handled = true;
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the named property; the null check covers the case where
        /// nothing is subscribed.
        /// </summary>
        private void onPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
