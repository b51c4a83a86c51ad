using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// GenerateImageBox.xaml 的交互逻辑
    /// 把镜像实例生成为新的镜像（快照）
    /// </summary>
    public partial class GenerateImageBox : Window
    {
        private string _id;     //镜像实例ID
        private string _name;   //镜像实例名称

        /// <summary>
        /// 镜像管理页面，生成成功后在其中记录新镜像的名称；从其他页面打开时为null
        /// </summary>
        public ImageManagePage ImageManagePage
        {
            get;
            set;
        }

        public GenerateImageBox(string id, string name)
        {
            InitializeComponent();
            this.Topmost = true;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.ResizeMode = ResizeMode.NoResize;

            _id = id;
            _name = name;
            instanceNameTextBlock.Text = name;

            nameTextBox.Focus();
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            string name = nameTextBox.Text.Trim();
            string description = descriptionTextBox.Text.Trim();

            if (String.IsNullOrEmpty(name))
            {
                showWarningText("请填写镜像名称");
                nameTextBox.Focus();
                return;
            }

            LogWriter.WriteLog(Level.INFO, "点击生成镜像 " + _name + " -> " + name);

            // 请求返回之前禁用确定按钮，避免重复提交
            confirmButton.IsEnabled = false;

            HttpWorker.GetWorker().GenerateSnapshot(_id, name, description, result => this.Dispatcher.Invoke(new Action(() =>
            {
                // 对话框已经关闭（用户取消）时不再处理返回结果
                if (!this.IsVisible)
                {
                    return;
                }

                HttpResponseParam param = HttpWorker.GetResponseParam(result);

                if (param.Status.Contains("success"))
                {
                    LogWriter.WriteLog(Level.INFO, "提交生成镜像成功 " + name);

                    // 镜像列表中的名称把"_"写成"__"（见Image.GetImageList），这里保持一致以便查询新镜像
                    if (this.ImageManagePage != null)
                    {
                        this.ImageManagePage.NewImageName = name.Replace("_", "__");
                    }
                    this.DialogResult = true;
                }
                else
                {
                    LogWriter.WriteLog(Level.ERROR, "生成镜像失败 " + name + " " + param.Message);
                    confirmButton.IsEnabled = true;

                    if (!String.IsNullOrEmpty(param.Message))
                    {
                        showWarningText(param.Message);
                    }
                    else
                    {
                        showWarningText("生成镜像失败，请稍后重试");
                    }
                }
            })), () =>
            {
                confirmButton.IsEnabled = true;
                showWarningText(Properties.Resources.connect_failed);
            });
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        //显示警告文本
        private void showWarningText(string text)
        {
            warningTextBlock.Text = text;
            warningTextBlock.Background = (Brush)Application.Current.Resources["Purple"];
            DoubleAnimation animation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            warningTextBlock.BeginAnimation(TextBlock.OpacityProperty, animation);
        }
    }
}
