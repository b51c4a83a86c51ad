using System.Windows;
using System.Windows.Controls;

namespace Telvador
{
    /// <summary>
    /// DiagnoseTipsBox.xaml 的交互逻辑
    /// 显示疑难诊断的结果（messageLabel1）和诊断建议（messageLabel3），由调用页面在ShowDialog前填写
    /// </summary>
    public partial class DiagnoseTipsBox : Window
    {
        public DiagnoseTipsBox(Page owner)
        {
            InitializeComponent();
            this.Topmost = true;
            this.ResizeMode = ResizeMode.NoResize;

            // 页面所在的窗口作为对话框的所有者，找不到窗口时居中显示在屏幕上
            Window ownerWindow = owner == null ? null : Window.GetWindow(owner);
            if (ownerWindow != null)
            {
                this.Owner = ownerWindow;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
