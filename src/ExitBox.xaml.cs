using System.Windows;

namespace Telvador
{
    /// <summary>
    /// ExitBox.xaml 的交互逻辑：有桌面连接时确认退出
    /// </summary>
    public partial class ExitBox : Window
    {
        public ExitBox()
        {
            InitializeComponent();
            this.Topmost = true;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.ResizeMode = ResizeMode.NoResize;
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
