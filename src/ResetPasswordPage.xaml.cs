/*
 * Code-behind for a full-screen password change page. confirmButton_Click, also run by Enter,
 * validates the three password boxes in order, compares the current password with the logged-in
 * user's cached one, then calls the server asynchronously; the result callback marshals onto the
 * UI thread, updates the cached password and, on success, arms a one-shot timer that returns to
 * the desktop list five seconds later. Focus, Caps Lock and password-changed handlers keep each
 * box's Caps Lock hint image and placeholder label in step. Display setting changes refresh the
 * page only while it is loaded.
 */
using System;
using WindowsInput;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Threading;
using Telvador.Log;
using Telvador.Properties;

namespace Telvador
{
    /// <summary>
    /// ResetPasswordPage.xaml 的交互逻辑
    /// </summary>
    public partial class ResetPasswordPage : Page
    {
        private static string TAG = "ResetPasswordPage";
        private System.Threading.Timer _goBackTimer;    //修改成功后自动返回的定时器，由字段持有以免触发前被回收

        public ResetPasswordPage()
        {
            InitializeComponent();
            currentPasswordBox.Focus();
            // Sized to the primary screen in WPF units here, and again on each Page_Loaded.
            this.Width = SystemParameters.PrimaryScreenWidth;
            this.Height = SystemParameters.PrimaryScreenHeight;
            Telvador.Utils.SetTitle(titleLabel);
            Telvador.Utils.SetLogo(logoImage);
            Telvador.Utils.SetBackground(grid);

            // 只在界面显示期间监听分辨率变化，避免静态事件一直持有界面
            EventHandler displaySettingsChanged = new EventHandler((object sender, EventArgs e) =>
            {
                if (this.IsLoaded)
                    NavigationService.Refresh();
            });
            // Both handlers use the one delegate stored in the local, so the removal on Unloaded
            // matches the addition; writing a fresh lambda there would remove nothing.
            this.Loaded += (sender, e) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged += displaySettingsChanged;
            this.Unloaded += (sender, e) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= displaySettingsChanged;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on every load, so coming back to this page starts with empty boxes and the
            // current screen size.
            this.Width = SystemParameters.PrimaryScreenWidth;
            this.Height = SystemParameters.PrimaryScreenHeight;
            Utils.SetQuitAndMinimizeButtonVisibility(quitButton, minimizeButton);
            currentPasswordBox.Password = "";
            newPasswordBox.Password = "";
            confirmPasswordBox.Password = "";
        }

        //显示警告文本
        private void showWarningText(string text)
        {
            warningTextBlock.Text = text;
            warningTextBlock.Background = (Brush)Application.Current.Resources["Purple"];
            // Fades the message from fully opaque to invisible over seven seconds; a new message
            // restarts the fade from 1 because the start value is explicit.
            System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            warningTextBlock.BeginAnimation(TextBlock.OpacityProperty, animation);
        }

        //显示消息提示文本
        private void showInfoText(string text)
        {
            // Same fade as showWarningText; only the background brush differs.
            warningTextBlock.Text = text;
            warningTextBlock.Background = (Brush)Application.Current.Resources["Green"];
            System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            warningTextBlock.BeginAnimation(TextBlock.OpacityProperty, animation);
        }

        private void Page_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    // Enter runs the confirm logic with null arguments, which that handler never
                    // reads; Handled stops the key from routing further.
                    confirmButton_Click(null, null);
                    e.Handled = true;
                    break;
                case Key.Capital:
                    if (currentPasswordBox.IsFocused)
                    {
                        // Only the hint beside the focused box is updated.
                        currentPasswordShiftImage.Visibility = Console.CapsLock ? Visibility.Visible : Visibility.Collapsed;
                    }
                    if (newPasswordBox.IsFocused)
                    {
                        newPasswordShiftImage.Visibility = Console.CapsLock ? Visibility.Visible : Visibility.Collapsed;
                    }
                    if (confirmPasswordBox.IsFocused)
                    {
                        confirmPasswordShiftImage.Visibility = Console.CapsLock ? Visibility.Visible : Visibility.Collapsed;
                    }
                    break;
                default:
                    break;
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(MainNavigationWindow.GetDesktopListPage());
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            //检查输入是否合法
            string desc = Utils.CheckPasswordLegal(currentPasswordBox);
            // Boxes are checked in order and the first non-empty message ends the method, so later
            // boxes are not validated in that call.
            if (!String.IsNullOrEmpty(desc))
            {
                showWarningText(desc);
                return;
            }
            desc = Utils.CheckPasswordLegal(newPasswordBox);
            if (!String.IsNullOrEmpty(desc))
            {
                showWarningText(desc);
                return;
            }
            desc = Utils.CheckPasswordLegal(confirmPasswordBox);
            if (!String.IsNullOrEmpty(desc))
            {
                showWarningText(desc);
                return;
            }
            // Compared locally against the cached user password, so a wrong current password never
            // reaches the server.
            if (currentPasswordBox.Password != HttpWorker.GetWorker().User.Password)
            {
                showWarningText("当前密码错误");
                return;
            }
            // 未指定状态对象时，定时器以自身作为回调参数，触发后即释放
            System.Threading.Timer goBack = _goBackTimer = new System.Threading.Timer(new TimerCallback((state) =>
            {
                ((System.Threading.Timer)state).Dispose();
                // Timer callbacks run on a thread-pool thread, so navigation is marshalled to the
                // UI thread; the timer is created with infinite due time and fires only after
                // Change is called on success.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    //用户已点击返回离开本界面时不再跳转
                    if (this.IsLoaded)
                        NavigationService.Navigate(MainNavigationWindow.GetDesktopListPage());
                }));
            }));
            Action failureAction = new Action(() =>
            {
                showWarningText(Telvador.Properties.Resources.connect_failed);
            });
            // Copied to locals before the asynchronous call, so the callback uses the submitted
            // values even if the boxes change meanwhile.
            string newPassword = newPasswordBox.Password;
            string confirmPassword = confirmPasswordBox.Password;

            HttpWorker.GetWorker().ResetPassword(newPassword, confirmPassword, result => //回调函数 处理接口返回
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    HttpResponseParam responseParam = HttpWorker.GetResponseParam(result);
                    // Status is matched by substring, so any status containing "success" counts; a
                    // status containing neither word shows no message.
                    if (responseParam.Status.Contains("success"))
                    {
                        LogWriter.WriteLog(Log.Level.INFO, "密码修改成功");
                        // The cached password is updated so a second change on this page is
                        // checked against the new value.
                        HttpWorker.GetWorker().User.Password = newPassword;
                        showInfoText("密码修改成功,5秒后自动返回");
                        // Starts the one-shot timer: due in 5000 ms with an infinite period, so it
                        // fires once.
                        goBack.Change(5000, Timeout.Infinite);
                        //如果使用了快捷登录功能，修改密码成功后将密码重新加密写入本地文件
                        if (ConfigUtil.KeepAccount)
                        {
                            DESUtils.EncryptFile(newPassword);
                        }

                    }
                    else if (responseParam.Status.Contains("fail"))
                    {
                        // Only this exact server message for the password field gets its own text;
                        // any other failure falls through to the generic message.
                        if (responseParam.Data.ContainsKey("password") && (string)responseParam.Data["password"] == "password and the repeat password not equal")
                        {
                            LogWriter.WriteLog(Log.Level.INFO, "新密码于确认密码不一致");
                            showWarningText("新密码与确认密码不一致");
                            return;
                        }
                        LogWriter.WriteLog(Log.Level.INFO, "密码修改失败");
                        showWarningText("密码修改失败,请稍后再试");
                    }
                }));
            }, failureAction);
        }

        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Minimize();
        }

        private void quitButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Quit(TAG);
        }

        private void shutdownButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Shutdown(TAG);
        }

        private void currentPasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            currentPasswordBox.SelectAll();
            // Selecting all lets typing replace the previous entry; the Caps Lock hint shows on
            // focus and LostFocus hides it again.
            currentPasswordShiftImage.Visibility = Console.CapsLock ? Visibility.Visible : Visibility.Collapsed;
        }

        private void newPasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            newPasswordBox.SelectAll();
            newPasswordShiftImage.Visibility = Console.CapsLock ? Visibility.Visible : Visibility.Collapsed;
        }

        private void confirmPasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            confirmPasswordBox.SelectAll();
            confirmPasswordShiftImage.Visibility = Console.CapsLock ? Visibility.Visible : Visibility.Collapsed;
        }

        private void currentPasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            currentPasswordShiftImage.Visibility = Visibility.Collapsed;
        }

        private void newPasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            newPasswordShiftImage.Visibility = Visibility.Collapsed;
        }

        private void confirmPasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            confirmPasswordShiftImage.Visibility = Visibility.Collapsed;
        }

        private void currentPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The placeholder label shows only while the box is empty.
            currentPasswordLabel.Visibility = currentPasswordBox.Password != "" ? Visibility.Collapsed : Visibility.Visible;
        }

        private void newPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            newPasswordLabel.Visibility = newPasswordBox.Password != "" ? Visibility.Collapsed : Visibility.Visible;
        }

        private void confirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            confirmPasswordLabel.Visibility = confirmPasswordBox.Password != "" ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
