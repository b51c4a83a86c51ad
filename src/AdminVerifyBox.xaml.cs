using System;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// AdminVerifyBox.xaml 的交互逻辑：锁定模式下进入设置前验证管理员身份
    /// </summary>
    public partial class AdminVerifyBox : Window
    {
        private const string TAG = "admin verify box";

        public AdminVerifyBox()
        {
            InitializeComponent();
            this.Topmost = true;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.ResizeMode = ResizeMode.NoResize;
        }

        private void showWarningText(String text)
        {
            warningTextBlock.Background = (Brush)Application.Current.Resources["Purple"];
            warningTextBlock.Text = text;
            DoubleAnimation doubleAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            warningTextBlock.BeginAnimation(OpacityProperty, doubleAnimation);
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            String username = usernameTextBox.Text.Trim();
            String password = passwordBox.Password;

            if (String.IsNullOrEmpty(username))
            {
                showWarningText("请填写用户名");
                usernameTextBox.Focus();
                return;
            }

            if (String.IsNullOrEmpty(password))
            {
                showWarningText("请填写密码");
                passwordBox.Focus();
                return;
            }

            LogWriter.WriteLog(Level.INFO, TAG + " 管理员验证：" + username);

            // 请求结束前禁用确定按钮，避免重复验证
            confirmButton.IsEnabled = false;

            HttpWorker.GetWorker().AdminVerify(
                username,
                password,
                (IAsyncResult result) =>
            {
                // UI更新
                Dispatcher.Invoke(() =>
                {
                    HttpResponseParam responseParam = HttpWorker.GetResponseParam(result);

                    // 请求期间对话框已取消关闭时不再处理结果
                    if (!IsVisible)
                    {
                        return;
                    }

                    confirmButton.IsEnabled = true;

                    if (responseParam.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        showWarningText("用户名或密码错误");
                    }
                    else if (responseParam.StatusCode == HttpStatusCode.OK && responseParam.Status == "success")
                    {
                        // is_administrator为布尔值，只有管理员才通过验证
                        if (responseParam.Data != null
                            && responseParam.Data.ContainsKey("is_administrator")
                            && responseParam.Data["is_administrator"] is bool
                            && (bool)responseParam.Data["is_administrator"])
                        {
                            LogWriter.WriteLog(Level.INFO, TAG + " 管理员验证通过");
                            this.DialogResult = true;
                        }
                        else
                        {
                            showWarningText("该用户不是管理员");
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
                if (!IsVisible)
                {
                    return;
                }

                confirmButton.IsEnabled = true;
                showWarningText(Properties.Resources.connect_failed);
            });
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

    }
}
