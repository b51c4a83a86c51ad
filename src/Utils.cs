/*
 * Static helpers behind the client's window buttons and startup: quitting, shutting the machine
 * down, logging out, minimizing and maximizing, opening settings pages, applying configured
 * branding, toggling lock mode, validating login input, creating a desktop shortcut and parsing
 * config strings. Branding and shortcut helpers read ConfManager items and fall back to compiled
 * resources when an item is empty. ConfigUtil.LockMode is the shared state several helpers
 * consult. In lock mode, quit and minimize are hidden, shutdown is shown, the window stays topmost
 * and off the taskbar, and settings need an admin dialog. Quit and Minimize both re-show the
 * Windows taskbar through user32.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Telvador.Configuration;
using Telvador.Log;
using Telvador.Properties;

namespace Telvador
{
    public class Utils
    {
        /// <summary>
        /// Looks up a top-level window by class name and title. Used here only with the taskbar
        /// class "Shell_TrayWnd".
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int FindWindow(string className, string windowText);

        [DllImport("user32.dll")]
        private static extern int ShowWindow(int hwnd, int command);

        private const int SW_HIDE = 0;
        private const int SW_SHOW = 1;

        /// <summary>
        /// Asks for confirmation only while remote sessions are open: running RDP processes, or
        /// TelvadorSpiceClient processes. If either exists, the user must confirm before those
        /// sessions are killed. Declining returns without logging or shutting down. With no
        /// sessions open, the app exits straight away.
        /// </summary>
        public static void Quit(string tag)
        {
            Process[] processes = Process.GetProcessesByName("TelvadorSpiceClient");
            if (MstscRdp.RunningProcesses.Count > 0 || processes.Length > 0)
            {
                ExitBox box = new ExitBox();
                bool? isOkExit = box.ShowDialog();
                if (isOkExit != null && isOkExit == true)
                {
                    MstscRdp.KillRunningProcess();
                    // These are the SPICE client processes collected before the dialog opened. A
                    // process started while the dialog is showing is not in this array.
                    foreach (var process in processes)
                    {
                        process.Kill();
                    }
                }
                else
                {
                    return;
                }
            }
            LogWriter.WriteLog(Level.INFO, tag + " 点击退出按钮");
            System.Windows.Application.Current.Shutdown();
            // Runs after Shutdown is requested so the taskbar reappears even if lock mode had it
            // hidden or covered.
            ShowWindow(FindWindow("Shell_TrayWnd", ""), Utils.SW_SHOW);
        }

        /// <summary>
        /// Only a true dialog result triggers the shutdown. Cancelling or closing the dialog does
        /// nothing and logs nothing.
        /// </summary>
        public static void Shutdown(string tag)
        {
            ShutdownBox box = new ShutdownBox();
            bool? isOk = box.ShowDialog();
            if (isOk != null && isOk == true)
            {
                LogWriter.WriteLog(Level.INFO, tag + " 点击关机按钮");
                CmdShutdown();
            }
        }

        /// <summary>
        /// Launches shutdown.exe hidden, with the flags to force-close applications (-f), shut down
        /// (-s) and wait zero seconds (-t 0). With checkExitCode set, a non-zero exit code triggers
        /// one retry. The retry passes false, so it has no handler and cannot loop. Failures to
        /// start the process are only logged.
        /// </summary>
        public static void CmdShutdown(bool checkExitCode = true)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = "shutdown.exe";
                p.StartInfo.Arguments = "-f -s -t 0";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                // Without EnableRaisingEvents the Exited event never fires, so the exit-code check
                // would silently never run.
                p.EnableRaisingEvents = true;
                if (checkExitCode)
                {
                    p.Exited += Shutdown_Exited;
                }
                p.Start();
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, e.Message);
            }
        }

        /// <summary>
        /// Runs when shutdown.exe exits, which can be on a thread other than the UI thread. Exit
        /// code 0 is logged as success. Any other code is logged and a single unchecked retry is
        /// started.
        /// </summary>
        private static void Shutdown_Exited(object sender, EventArgs e)
        {
            int code = ((Process)sender).ExitCode;
            if (code == 0)
            {
                LogWriter.WriteLog(Level.INFO, "Shutdown success");
            }
            else
            {
                LogWriter.WriteLog(Level.ERROR, "Shutdown failed, exit code: " + code);
                Utils.CmdShutdown(false);
            }
        }

        /// <summary>
        /// Order matters here. The server session is ended over HTTP, the cached desktop list is
        /// cleared, and the UI returns to the login page. Only after that is the logout announced
        /// over the websocket.
        /// </summary>
        public static void Logout(string tag, NavigationService navigationService)
        {
            LogWriter.WriteLog(Level.INFO, tag + " 点击注销按钮");

            HttpWorker.GetWorker().Logout();
            ((DesktopListPage)MainNavigationWindow.GetDesktopListPage()).DesktopClear();
            navigationService.Navigate(MainNavigationWindow.GetLoginPage());

            WebsocketReceiver.GetReceiver().SendLogoutInfo();
        }

        /// <summary>
        /// ShowInTaskbar is turned on first so the minimized window keeps a taskbar button to
        /// restore from. The taskbar itself is also re-shown, because lock mode may have left it
        /// covered.
        /// </summary>
        public static void Minimize()
        {
            MainNavigationWindow.CurrentWindow.ShowInTaskbar = true;
            System.Windows.Application.Current.MainWindow.WindowState = WindowState.Minimized;
            ShowWindow(FindWindow("Shell_TrayWnd", ""), SW_SHOW);
        }

        /// <summary>
        /// Lock mode removes the taskbar button again, undoing what Minimize turned on.
        /// </summary>
        public static void Maximize()
        {
            System.Windows.Application.Current.MainWindow.WindowState = WindowState.Maximized;
            if (ConfigUtil.LockMode)
            {
                MainNavigationWindow.CurrentWindow.ShowInTaskbar = false;
            }
        }

        /// <summary>
        /// In lock mode an admin verification dialog guards the page. Only a false result stops
        /// here; any other result goes on to navigation.
        /// </summary>
        public static void SettingPage(string tag, NavigationService navigationService)
        {
            LogWriter.WriteLog(Level.INFO, tag + " 点击设置按钮");
            if (ConfigUtil.LockMode)
            {
                AdminVerifyBox box = new AdminVerifyBox();
                bool? isOk = box.ShowDialog();
                if (isOk != null && isOk == false)
                {
                    return;
                }
            }
            navigationService.Navigate(MainNavigationWindow.GetSettingPage());
        }

        public static void ConnectionSettingPage(String tag, NavigationService navigationService)
        {
            LogWriter.WriteLog(Level.INFO, tag + " 点击连接设置按钮");
            navigationService.Navigate(MainNavigationWindow.GetConnectionSettingPage());
        }

        /// <summary>
        /// Leaves the current image untouched when no logo is configured or when conversion yields
        /// null.
        /// </summary>
        public static void SetLogo(System.Windows.Controls.Image logo)
        {
            ImageConvertor convertor = ImageConvertor.GetResourceConvertor();
            String logoStr = ConfManager.GetManager().GetConfigItem("logo");
            if (!String.IsNullOrEmpty(logoStr))
            {
                System.Windows.Media.Imaging.BitmapImage bitmapImage = convertor.ConvertStringToLogoBitmapImage(logoStr);
                if (bitmapImage != null)
                {
                    logo.Source = bitmapImage;
                }
            }
        }

        /// <summary>
        /// An empty or missing "title" config item falls back to the compiled resource title.
        /// </summary>
        public static void SetTitle(Label titleLabel)
        {
            String title = ConfManager.GetManager().GetConfigItem("title");
            if (String.IsNullOrEmpty(title))
            {
                title = Resources.title;
            }
            titleLabel.Content = title;
        }

        public static void SetCopyright(TextBlock copyrightTextBlock)
        {
            String copyright = ConfManager.GetManager().GetConfigItem("copyright");
            if (String.IsNullOrEmpty(copyright))
            {
                copyright = Resources.copyright;
            }
            copyrightTextBlock.Text = copyright;
        }

        /// <summary>
        /// Keeps the grid's existing background when the config item is empty or the string cannot
        /// be converted into a brush.
        /// </summary>
        public static void SetBackground(Grid grid)
        {
            ImageConvertor convertor = ImageConvertor.GetResourceConvertor();
            String backgroundStr = ConfManager.GetManager().GetConfigItem("background");
            if (!String.IsNullOrEmpty(backgroundStr))
            {
                Brush brush = convertor.ConvertStringToBrushObject(backgroundStr);
                if (brush != null)
                {
                    grid.Background = brush;
                }
            }
        }

        /// <summary>
        /// Maps an RDP disconnect code to a display message. Some messages are shared by several
        /// codes, for example 262, 518 and 774. Any code not listed, such as 5, gets the default
        /// text with the number appended.
        /// </summary>
        public static String DisconnectedReason(int code)
        {
            string reason;
            switch (code)
            {
                case 0: reason = "未知原因"; break;
                case 1: reason = "本地断开连接"; break;
                case 2: reason = "远程用户断开连接"; break;
                case 3: reason = "服务器断开连接"; break;
                case 260: reason = "DNS查找失败"; break;
                case 262: reason = "内存不足"; break;
                case 264: reason = "连接超时"; break;
                case 516: reason = "Winsock socket连接失败"; break;
                case 518: reason = "内存不足"; break;
                case 520: reason = "找不到主机"; break;
                case 772: reason = "Winsock发送响应失败"; break;
                case 774: reason = "内存不足"; break;
                case 776: reason = "IP地址错误"; break;
                case 1028: reason = "Winsock接受响应失败"; break;
                case 1030: reason = "安全数据无效"; break;
                case 1032: reason = "内部错误"; break;
                case 1286: reason = "加密方法无效"; break;
                case 1288: reason = "DNS查找失败"; break;
                case 1540: reason = "找不到服务器"; break;
                case 1542: reason = "服务器安全数据无效"; break;
                case 1544: reason = "内部计时器错误"; break;
                case 1796: reason = "发生超时"; break;
                case 1798: reason = "解析服务器证书失败"; break;
                case 2052: reason = "IP地址错误"; break;
                case 2056: reason = "内部安全错误"; break;
                case 2308: reason = "Socket关闭"; break;
                case 2310: reason = "内部安全错误"; break;
                case 2312: reason = "请求许可超时"; break;
                case 2566: reason = "内部安全错误"; break;
                case 2822: reason = "加密错误"; break;
                case 2825: reason = "远程计算机需要网络等级鉴定(NLA)"; break;
                case 3078: reason = "解密错误"; break;
                default: reason = string.Format("未知错误代码:{0}", code); break;
            }
            return reason;
        }

        /// <summary>
        /// Both buttons are collapsed in lock mode and visible otherwise. This is the inverse of
        /// SetShutdownButtonVisibility.
        /// </summary>
        public static void SetQuitAndMinimizeButtonVisibility(Button quitButton, Button minimizeButton)
        {
            quitButton.Visibility = ConfigUtil.LockMode ? Visibility.Collapsed : Visibility.Visible;
            minimizeButton.Visibility = ConfigUtil.LockMode ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Shutdown is offered only in lock mode, where quit and minimize are hidden.
        /// </summary>
        public static void SetShutdownButtonVisibility(Button button)
        {
            button.Visibility = ConfigUtil.LockMode ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns an empty string when the name is acceptable; otherwise it returns the message
        /// and moves focus to the box. Checks apply to the trimmed text. A name of only spaces
        /// counts as empty, and " bob " is checked as length 3.
        /// </summary>
        public static String CheckUsernameLegal(TextBox textBox)
        {
            String username = textBox.Text.Trim();
            if (String.IsNullOrEmpty(username))
            {
                textBox.Focus();
                return "请填写用户名";
            }
            if (username.Length > 64)
            {
                textBox.Focus();
                return "用户名最大长度为64个字符";
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns an empty string when valid, otherwise the first failing message, after focusing
        /// the box. The password is not trimmed. A whitespace-only value gets its own message, and
        /// length counts spaces, so " abcd" (5 chars) passes.
        /// </summary>
        public static String CheckPasswordLegal(PasswordBox box)
        {
            String password = box.Password;
            if (String.IsNullOrEmpty(password))
            {
                box.Focus();
                return "请填写密码";
            }
            if (password.Trim() == "")
            {
                box.Focus();
                return "密码不能为空";
            }
            if (password.Length < 5)
            {
                box.Focus();
                return "密码最小长度为5个字符";
            }
            if (password.Length > 64)
            {
                box.Focus();
                return "密码最大长度为64个字符";
            }
            return String.Empty;
        }

        /// <summary>
        /// Turns lock mode on: sets the flag, keeps the window topmost and off the taskbar,
        /// disables Task Manager in the registry and installs the lock-mode keyboard hook.
        /// SetUnlock reverses each step.
        /// </summary>
        public static void SetLock()
        {
            ConfigUtil.LockMode = true;
            // Without a main window yet only the window steps are skipped; the main window
            // applies lock mode itself once it exists.
            if (MainNavigationWindow.CurrentWindow != null)
            {
                MainNavigationWindow.CurrentWindow.ShowInTaskbar = false;
                MainNavigationWindow.CurrentWindow.Topmost = true;
            }
            Console.WriteLine("set lock");
            RegistryEditor.DisableTaskManager();
            KeyboardHookManager.GetManager().HookLockMode();
        }

        /// <summary>
        /// The flag picks how lock mode is cleared. By default the LockMode property is set;
        /// passing false calls ConfigUtil.SetLockMode instead. The window, Task Manager and
        /// keyboard steps always run.
        /// </summary>
        public static void SetUnlock(bool isSetConfig = true)
        {
            if (!isSetConfig)
            {
                ConfigUtil.SetLockMode(false);
            }
            else
            {
                ConfigUtil.LockMode = false;
            }
            if (MainNavigationWindow.CurrentWindow != null)
            {
                MainNavigationWindow.CurrentWindow.ShowInTaskbar = true;
                MainNavigationWindow.CurrentWindow.Topmost = false;
            }
            RegistryEditor.EnableTaskManager();
            KeyboardHookManager.GetManager().HookUnlockMode();
        }

        /// <summary>
        /// Rebuilds the desktop shortcut named after the configured window title, or the resource
        /// title if none is set. It targets this executable and uses the app folder as its working
        /// directory. Any exception is written to the console and the log, and FirstlyRun stays
        /// unchanged.
        /// </summary>
        public static void CreateShortcut()
        {
            try
            {
                var desktopPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var appPath = AppDomain.CurrentDomain.BaseDirectory;
                var exePath = Assembly.GetExecutingAssembly().Location;
                var exeInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);

                String customerTitle = ConfManager.GetManager().GetConfigItem("windowTitle");
                if (string.IsNullOrEmpty(customerTitle))
                {
                    customerTitle = Resources.window_title;
                }
                var shortcutName = Path.Combine(desktopPath, string.Format("{0}.lnk", customerTitle));

                // An existing .lnk with the same name is deleted first, so every field is written
                // fresh rather than merged.
                if (System.IO.File.Exists(shortcutName))
                {
                    System.IO.File.Delete(shortcutName);
                }

                var shell = new IWshRuntimeLibrary.WshShell();
                var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutName);

                shortcut.TargetPath = exePath;
                shortcut.WorkingDirectory = appPath;

                String icon = ConfManager.GetManager().GetConfigItem("icon");
                if (string.IsNullOrEmpty(icon))
                {
                    icon = @"img\telvador.ico";
                }

                // A relative icon path from config is resolved against the app folder. If the
                // configured path is absolute, Path.Combine returns it as is.
                shortcut.IconLocation = Path.Combine(appPath, icon);
                shortcut.Save();

                // Cleared only after Save succeeds, so a failed attempt leaves the first-run flag
                // set.
                ConfigUtil.FirstlyRun = false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                LogWriter.WriteLog(Level.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Returns the parsed value only if it lies in the inclusive range [min, max]. A null,
        /// unparsable or overflowing string, or an out-of-range number, yields defaultValue. With
        /// min 1, max 65535 and default 80: "8080" gives 8080, while "70000" and "abc" give 80.
        /// </summary>
        public static int ParseStringToInt(String s, int min, int max, int defaultValue)
        {
            try
            {
                if (s == null)
                {
                    return defaultValue;
                }
                int result = Int32.Parse(s);
                if (result >= min && result <= max)
                {
                    return result;
                }
            }
            catch
            {
            }
            return defaultValue;
        }

        /// <summary>
        /// Boolean.Parse accepts only "true" or "false", case-insensitively. Anything else, such as
        /// "yes" or "1", and null, return defaultValue, which is true unless the caller passes
        /// another value.
        /// </summary>
        public static bool ParseStringToBool(String s, bool defaultValue = true)
        {
            try
            {
                if (s == null)
                {
                    return defaultValue;
                }
                return Boolean.Parse(s);
            }
            catch
            {
            }
            return defaultValue;
        }
    }
}
