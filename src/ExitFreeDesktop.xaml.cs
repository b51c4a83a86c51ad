using System.Windows;
using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// ExitFreeDesktop.xaml 的交互逻辑
    /// 用户已经拥有一个自由桌面时，确认是否再获取一个新的自由桌面
    /// </summary>
    public partial class ExitFreeDesktop : Window
    {
        public ExitFreeDesktop()
        {
            InitializeComponent();
            this.Topmost = true;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.ResizeMode = ResizeMode.NoResize;
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, "确认获取新的自由桌面");
            // 设置DialogResult会同时关闭对话框
            this.DialogResult = true;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, "取消获取新的自由桌面");
            this.DialogResult = false;
        }
    }
}
