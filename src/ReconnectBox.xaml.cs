using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// ReconnectBox.xaml 的交互逻辑
    /// </summary>
    public partial class ReconnectBox : Window
    {
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_DLGMODALFRAME = 1;
        private const int SWP_NOSIZE = 1;
        private const int SWP_NOMOVE = 2;
        private const int SWP_NOZORDER = 4;
        private const int SWP_FRAMECHANGED = 32;
        private const uint WM_SETICON = 128;

        private static string TAG = "ReconnectBox";

        private int countdown;
        private Timer timer;

        public ReconnectBox(int count, string discReason)
        {
            InitializeComponent();
            this.Topmost = true;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.ResizeMode = ResizeMode.NoResize;
            this.messageLabel.Content = discReason;
            // The count parameter is not used. The countdown always starts at 5.
            countdown = 5;
            // The first tick fires immediately at due time 0, then once per second. The label
            // shows 5 down to 1, and the dialog closes on the fifth tick with DialogResult true.
            timer = new Timer(o =>
            {
                // The timer callback runs on a thread-pool thread, so UI access is marshalled
                // through the dispatcher.
                Dispatcher.Invoke(delegate ()
                {
                    countdownLabel.Content = "自动尝试重连倒计时：" + countdown + "秒";
                    countdown--;
                    if (countdown <= 0)
                    {
                        // DialogResult can only be set while the window is shown as a dialog. It
                        // also closes the window.
                        this.DialogResult = true;
                        this.Close();
                        timer.Dispose();
                    }
                });
            }, null, 0, 1000);
        }

        private void reconnect_button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            timer.Dispose();
            this.Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            timer.Dispose();
            this.Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from OnSourceInitialized onwards.
            var hwnd = new WindowInteropHelper(this).Handle;
            var val = GetWindowLong(hwnd, GWL_EXSTYLE);
            // The dialog-frame extended style drops the title-bar icon. SWP_FRAMECHANGED is needed
            // for the new frame to take effect without moving, resizing or reordering the window.
            SetWindowLong(hwnd, GWL_EXSTYLE, val | WS_EX_DLGMODALFRAME);
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }
    }
}
