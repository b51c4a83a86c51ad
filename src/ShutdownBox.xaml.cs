using System.Windows;

namespace Telvador
{
    /// <summary>
    /// ShutdownBox.xaml 的交互逻辑：关机确认
    /// </summary>
    public partial class ShutdownBox : Window
    {
        public ShutdownBox()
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
