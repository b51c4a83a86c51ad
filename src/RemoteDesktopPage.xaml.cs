/*
 * Hosts a remote desktop session in a WPF page and manages the controls around it. These are a
 * slide-out toolbar, on the top or right side depending on the "menuLocation" config item, and one
 * launcher button per shortcut.ini section that starts or brings forward a local program.
 * Page_Loaded places the desktop's AxRdp control in rdpClientHost, subscribes to the desktop's
 * Connected/Disconnected events and to display changes, builds the launcher buttons and starts a
 * one-minute mouse-nudging timer; Page_Unloaded removes those subscriptions and stops the timer.
 * Each disconnect runs a retry round: the server is asked whether the desktop still exists, a
 * ReconnectBox counts down, and after the fourth disconnect the page returns to BackPage. A
 * successful connect replaces this page with a fresh instance, and a USB drive arrival can trigger
 * a reconnect.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using AxMSTSCLib;
using MSTSCLib;
using Microsoft.Win32;
using Telvador.Log;
using Telvador.Configuration;
using Telvador.DriveDetector;
using System.Windows.Forms.Integration;
using System.Timers;
using System.Linq;

namespace Telvador
{
    /// <summary>
    /// RemoteDesktopPage.xaml 的交互逻辑
    /// </summary>
    [SuppressMessageAttribute("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
    public partial class RemoteDesktopPage : Page
    {
        /// <summary>
        /// Passed to Utils.Logout and Utils.Quit to identify this page.
        /// </summary>
        private const string TAG = "remote desktop page";

        /// <summary>
        /// Counts the disconnects handled since this page loaded or last connected. disconnected
        /// increments it before deciding what to do, and Page_Loaded and connected reset it to 0.
        /// </summary>
        private int _reconnectCount;

        /// <summary>
        /// Raises DeviceArrived and DeviceRemoved, which drive the USB handling. It is created in
        /// the constructor and closed and disposed in Page_Unloaded.
        /// </summary>
        private DriveDetector.DriveDetector _driveDetector;

        /// <summary>
        /// The countdown dialog most recently shown by disconnected. connected closes it if the
        /// connection completes while it is still open.
        /// </summary>
        private ReconnectBox _reconnectBox;

        /// <summary>
        /// The session whose AxRdp control this page shows and whose Connected/Disconnected events
        /// it follows.
        /// </summary>
        private Desktop _desktop;

        /// <summary>
        /// Fires every 60 000 ms on a thread-pool thread and moves the pointer by one pixel,
        /// keeping local input activity going while a session is shown. It is started in
        /// Page_Loaded and stopped wherever the page leaves the session.
        /// </summary>
        private System.Timers.Timer _clickTimer;

        /// <summary>
        /// mouse_event flag for a relative move, so dx=1 and dy=1 shift the cursor one pixel right
        /// and one pixel down rather than to an absolute position.
        /// </summary>
        private const int MOUSEEVENTF_MOVE = 1;

        //添加win32 api
        /// <summary>
        /// 模拟鼠标事件
        /// </summary>
        /// <param name="dwFlags">鼠标事件标志</param>
        /// <param name="dx">水平移动量</param>
        /// <param name="dy">垂直移动量</param>
        /// <param name="cButtons">滚轮数据</param>
        /// <param name="dwExtraInfo">附加信息</param>
        /// <returns>调用结果</returns>
        [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
        private extern static int mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo);

        //前台窗体显示方式常量
        private static int WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// wParam for the WM_SYSCOMMAND message sent in startExeButton_Click, asking a minimized
        /// window to return to its normal size.
        /// </summary>
        private static int SC_RESTORE = 0xF120;

        /// <summary>
        /// 用于显示还原一个最小化窗口，并激活窗口
        /// </summary>
        private const int SW_NORMAL = 1;

        /// <summary>
        /// 用于显示还原一个最小化窗口，并激活窗口
        /// </summary>
        private const int SW_RESTORE = 9;

        /// <summary>
        /// 设置指定窗口的显示状态
        /// </summary>
        /// <param name="hwnd">窗口句柄</param>
        /// <param name="nCmdShow">指定窗口如何显示。查看允许值列表，请查阅ShowWindowCommands枚举。</param>
        /// <returns>如果函数原来可见，返回值为非零；如果函数原来被隐藏，返回值为零。</returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int ShowWindow(IntPtr hwnd, int nCmdShow);

        /// <summary>
        /// 查找窗口并返回句柄
        /// </summary>
        /// <param name="lpClassName">类名</param>
        /// <param name="lpWindowName">标题名</param>
        /// <returns>窗口句柄</returns>
        [DllImport("User32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        /// <summary>
        /// 将创建指定窗口的线程设置到前台，并且激活该窗口，键盘输入转向该窗口，并为用户改各种可视的记号。
        /// 系统给创建前台窗口的线程分配的权限稍高于其他线程。
        /// </summary>
        /// <param name="hWnd">窗口句柄</param>
        /// <returns>如果窗口设入了前台，返回值为真；如果窗口未被设入前台，返回值为假</returns>
        [DllImport("user32.dll ")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// 向一个或多个窗口传递消息
        /// </summary>
        /// <param name="hWnd">其窗口程序将接收消息的窗口的句柄</param>
        /// <param name="msg">指定被发送的消息</param>
        /// <param name="wParam">指定附加的消息指定信息</param>
        /// <param name="lParam">指定附加的消息指定信息</param>
        /// <returns>返回值是消息处理的结果，取决于所发送的消息</returns>
        [DllImport("user32.dll")]
        internal static extern bool SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Refits the page to the new screen size, hides both reconnect buttons and resizes
        /// rdpClientHost to the page's new Width and Height. It then disconnects and reconnects
        /// through reconnectButton_Click.
        /// </summary>
        private void displaySettingsChanged(Object sender, EventArgs e)
        {
            if (this.IsLoaded)
            {
                ScreenUtils.SetPageSizeFitScreen(this);
                reconnectButton.Visibility = Visibility.Hidden;
                rightReconnectButton.Visibility = Visibility.Hidden;
                rdpClientHost.Width = (int)(Width);
                rdpClientHost.Height = (int)(Height);
                reconnectButton_Click(null, null);
            }
        }

        /// <summary>
        /// Exposes the same _desktop the constructor received. Setting it does not move the event
        /// subscriptions already made in Page_Loaded.
        /// </summary>
        public Desktop Desktop  
        {  
            get  
            {  
                return _desktop;  
            }  
            set  
            {  
                _desktop = value;  
            }  
        } 

        /// <summary>
        /// The page navigated to on Back, when retries are exhausted or cancelled, when the desktop
        /// no longer exists, and after a template image is created. connected also passes it to
        /// MainNavigationWindow for the replacement page.
        /// </summary>
        public Page BackPage { get; set; }

        /// <summary>
        /// 桌面界面
        /// </summary>
        /// <param name="desktop">桌面</param>
        public RemoteDesktopPage(Desktop desktop)
        {
            // Only wires handlers and builds objects here. The RDP control is attached, the
            // desktop events are subscribed and the timer is started in Page_Loaded, so a page
            // that is never loaded shows nothing and does not move the mouse.
            InitializeComponent();
            _desktop = desktop;
            // Hovering over the collapsed strip opens its popup. Leaving the popup schedules
            // closeMenu, which closes it a second later only if the pointer has not come back.
            minimizedMenu.MouseEnter += new System.Windows.Input.MouseEventHandler(delegate (object sender, System.Windows.Input.MouseEventArgs e)
            {//minimized toolbar
                menuPopup.IsOpen = true; 
            });
            menuPopup.MouseLeave += new System.Windows.Input.MouseEventHandler(delegate (object sender, System.Windows.Input.MouseEventArgs e)
            {//minimized toolbar
                // Both popups' leave handlers call the same closeMenu, which checks the top and
                // right popups alike.
                closeMenu(1000);
            });

            rightMinimizedMenu.MouseEnter += new System.Windows.Input.MouseEventHandler(delegate (object sender, System.Windows.Input.MouseEventArgs e)
            {//minimized toolbar
                rightMenuPopup.IsOpen = true;
            });
            rightMenuPopup.MouseLeave += new System.Windows.Input.MouseEventHandler(delegate (object sender, System.Windows.Input.MouseEventArgs e)
            {//minimized toolbar
                closeMenu(1000);
            });

            _driveDetector = new DriveDetector.DriveDetector();
            _driveDetector.DeviceArrived += new DriveDetectorEventHandler(driveArrived);
            _driveDetector.DeviceRemoved += new DriveDetectorEventHandler(driveRemoved);
            // The interval is 1000*60 = 60 000 ms; the timer is created stopped.
            _clickTimer = new System.Timers.Timer(1000*60);
            // Elapsed runs on a pool thread, which is acceptable here because mouse_event touches
            // no WPF objects.
            _clickTimer.Elapsed += delegate (object sender, ElapsedEventArgs e) { mouse_event(MOUSEEVENTF_MOVE, 1, 1, 0, 0); }; ;

        }

        /// <summary>
        /// 界面加载完成的回调，显示页面
        /// </summary>
        /// <param name="sender">事件触发者，此事件触发者为Page</param>
        /// <param name="e">事件参数</param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Registers this instance with MainNavigationWindow as the current remote desktop page
            // before anything else runs.
            MainNavigationWindow.RemoteDesktopPage = this;
            ScreenUtils.SetPageSizeFitScreen(this);
            setLockStyle();
            // Only TEMPLATE desktops get the button that opens GenerateImageBox for this desktop.
            // Every other desktop type hides it in both toolbars.
            if (_desktop.DesktopType == DesktopType.TEMPLATE)
            {
                generateImageButton.Visibility = Visibility.Visible;
                rightGenerateImageButton.Visibility = Visibility.Visible;
            }
            else
            {
                generateImageButton.Visibility = Visibility.Hidden;
                rightGenerateImageButton.Visibility = Visibility.Hidden;
            }

            reconnectButton.Visibility = Visibility.Hidden;
            rightReconnectButton.Visibility = Visibility.Hidden;
            // A freshly loaded page counts retries from zero.
            _reconnectCount = 0;
            rdpClientHost.Width = (int)(Width);
            rdpClientHost.Height = (int)(Height);
            // Puts the desktop's AxRdp control inside the host. Focus goes to both the host and
            // the control so that keyboard input reaches the session.
            rdpClientHost.Child = _desktop.AxRdp;
            rdpClientHost.Focus();
            _desktop.AxRdp.Focus();

            // These subscriptions are removed in Page_Unloaded (and in connected). Page_Loaded adds
            // them again on every load.
            _desktop.Connected += new ConnectedEventHandler(connected);
            _desktop.Disconnected += new DisconnectedEventHandler(disconnected);
            // add windowsinit event
            SystemEvents.DisplaySettingsChanged += displaySettingsChanged;
            //tips
            string curPosition = ConfManager.GetManager().GetConfigItem("menuLocation");
            // The tip popup stays closed unless building the launcher buttons fails.
            tipsPopup.IsOpen = false;
            try
            {
                // localAppSetting maps each shortcut.ini section name to its key/value pairs. Only
                // sections with a "path" key become buttons; any other section is skipped
                // silently.
                localAppSetting = INIConfManager.GetManager().GetAllData();
                foreach (KeyValuePair<string, Dictionary<string, string>> pair in localAppSetting)//程序名称，对应key-value
                {
                    // The section name becomes the tooltip and the element Name.
                    // startExeButton_Click also uses it as the process name and window title to
                    // look for.
                    string name = pair.Key;
                        if (pair.Value.ContainsKey("path"))
                    {
                        string path = pair.Value["path"];
                        Button button = new Button();
                        button.Height = 30;
                        button.Width = 30;
                        button.ToolTip = name;
                        // Tag keeps the launch command, which may be "exe|arg|arg". TabIndex holds
                        // the cached process id, where 0 means no id is known yet.
                        button.Tag = path;
                        button.TabIndex = 0;
                        button.Visibility = Visibility.Visible;
                        // Name must be a valid WPF element name. A section name that is not valid
                        // throws here; the catch below logs it and shows the tip, and later
                        // sections get no button.
                        button.Name = name;
                        string img = "";
                        // The icon value may be quoted in the INI file, so quotes are trimmed
                        // before both the existence check and use. A missing or nonexistent icon
                        // falls back to images\default_app.ico under the application base
                        // directory.
                        if (pair.Value.ContainsKey("icon") && File.Exists(pair.Value["icon"].Trim(new char[] { '"' })))
                        {
                            img = pair.Value["icon"].Trim(new char[] { '"' });
                        }
                        else
                        {
                            string baseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
                            img = Path.Combine(baseDirectory, "images\\default_app.ico");
                        }
                        ImageBrush ib = new ImageBrush();
                        BitmapImage bitmap = new BitmapImage(new Uri(img, UriKind.RelativeOrAbsolute));
                        ib.ImageSource = bitmap;

                        button.Background = ib;
                        button.Click += new RoutedEventHandler(startExeButton_Click);
                        button.Style = (Style)Resources["AppButtonStyle"];

                        // The right toolbar stacks buttons with top and bottom spacing; the top
                        // toolbar spaces them on the right side.
                        if (curPosition == "Right")
                        {
                            button.Margin = new Thickness(0, 5, 0, 5);
                            rightMenu.Children.Add(button);
                        }
                        else
                        {
                            button.Margin = new Thickness(0, 0, 5, 0);
                            menu.Children.Add(button);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog(Level.ERROR, "加载shortcut.ini出错：" + ex.ToString());
                tipsPopup.IsOpen = true;
            }

            // Opens the configured toolbar so the user sees it at start. closeMenu(5000) then
            // hides it after five seconds unless the pointer is over it.
            if (curPosition == "Right")
            {
                rightMinimizedMenu.IsOpen = true;
                rightMenuPopup.IsOpen = true;
            }
            else
            {
                minimizedMenu.IsOpen = true;
                menuPopup.IsOpen = true;
            }
            closeMenu(5000);
            // The mouse-nudging timer starts only once the session is on screen.
            _clickTimer.Start();
        }

        /// <summary>
        /// 关闭其他窗口
        /// </summary>
        /// <param name="sender">事件触发者，此事件触发者为Page</param>
        /// <param name="e">事件参数</param>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // 离开界面后不再响应桌面和显示设置的事件，也停止防待机定时器；再次加载时在Page_Loaded中重新订阅和启动
            _desktop.Connected -= new ConnectedEventHandler(connected);
            _desktop.Disconnected -= new DisconnectedEventHandler(disconnected);
            SystemEvents.DisplaySettingsChanged -= displaySettingsChanged;
            _clickTimer.Stop();
            _driveDetector.detectorWindow.Close();
            _driveDetector.Dispose();
        }

        /// <summary>
        /// 关闭右边和上边
        /// </summary>
        /// <param name="delay">延迟关闭时间</param>
        private void closeMenu(int delay = 1000)
        {
            // Sleeps on a separate thread so the UI thread is not blocked, then returns to the UI
            // thread through Dispatcher.Invoke, because popups may only be touched there. Each
            // call starts its own thread, so overlapping calls each check the popups again when
            // their own delay ends.
            Thread thread = new Thread(new ThreadStart(
            delegate ()
            {
                Thread.Sleep(delay);
                Dispatcher.Invoke(new Action(
                delegate ()
                {
                    // A popup still under the pointer stays open; its next MouseLeave schedules
                    // another check.
                    if (!menuPopup.IsMouseOver && menuPopup.IsOpen)
                    {
                        menuPopup.IsOpen = false;
                    }
                    if (!rightMenuPopup.IsMouseOver && rightMenuPopup.IsOpen)
                    {
                        rightMenuPopup.IsOpen = false;
                    }
                }
                ), null);
            }
            ));
            thread.Start();
        }

        /// <summary>
        /// 设置锁定样式
        /// </summary>
        public void setLockStyle()
        {
            // Any value other than "Right", including a missing item, selects the top toolbar.
            // Utils then decides which of the chosen buttons are visible.
            if (ConfManager.GetManager().GetConfigItem("menuLocation") == "Right")
            {
                Utils.SetQuitAndMinimizeButtonVisibility(rightQuitButton, rightMinimizeButton);
                Utils.SetShutdownButtonVisibility(rightShutdownButton);
            }
            else
            {
                Utils.SetQuitAndMinimizeButtonVisibility(quitButton, minimizeButton);
                Utils.SetShutdownButtonVisibility(shutdownButton);
            }
        }

        /// <summary>
        /// 重连
        /// </summary>
        private void reconnect()
        {
            // Used both by the countdown path in disconnected and by reconnectButton_Click.
            _desktop.Connect(null);
        }

        /// <summary>
        /// 连接回调函数
        /// </summary>
        /// <param name="sender">连接成功，此事件触发者为IMsRdpClient8NotSafeForScripting</param>
        /// <param name="e">连接成功的事件参数</param>
        private void connected(Object sender, ConnectedEventArgs e)
        {
            // Logs the number of the retry round that succeeded, then resets the count.
            LogWriter.WriteLog(Level.INFO, "第" + _reconnectCount + "次重连成功");
            reconnectButton.Visibility = Visibility.Hidden;
            rightReconnectButton.Visibility = Visibility.Hidden;
            _reconnectCount = 0;
            if (_reconnectBox != null)
            {
                _reconnectBox.Close();
            }
            // Replaces this page with a new page for the same desktop. That instance subscribes
            // itself when it loads, so this one unsubscribes below to stop reacting to later
            // events from the shared desktop.
            NavigationService.Navigate(MainNavigationWindow.CreateRemoteDesktopPage(_desktop));
            MainNavigationWindow.SetRemoteDesktopPageBackPage(BackPage);
            _desktop.Disconnected -= new DisconnectedEventHandler(disconnected);
            _desktop.Connected -= new ConnectedEventHandler(connected);//移除自定义事件
        }

        /// <summary>
        /// 连接失败回调函数
        /// </summary>
        /// <param name="sender">连接失败，此事件触发者为IMsRdpClient8NotSafeForScripting</param>
        /// <param name="e">断开连接的事件参数</param>
        private void disconnected(Object sender, DisconnectedEventArgs e)
        {
            // Disconnects reported after this page has unloaded are ignored.
            if (!this.IsLoaded)
                return;

            // The network report runs on its own thread, and only when ConfigUtil.IsCheckNetwork
            // is set, so gathering and posting do not block the UI. Nothing waits for this thread.
            Thread reportThread = new Thread(new ThreadStart(delegate () {
                //上传可疑断线网络环境日志
                if(ConfigUtil.IsCheckNetwork)
                NetworkManager.GetManager().GatherAndPostNetworkInfo(e.IP, e.DisconnectReason);
            }));
            reportThread.Start();

            // Example: disconnects one to three (count 1, 2, 3) go on to the status check and
            // countdown. The fourth makes the count 4 > 3, which stops the timer, disconnects and
            // returns to BackPage.
            _reconnectCount++;

            if (_reconnectCount > 3)
            {
                _clickTimer.Stop();
                Disconnect();
                NavigationService.Navigate(BackPage);
                return;
            }

            // Used both by the HTTP failure callback and for a response whose status is neither
            // success nor fail. It only logs, so no retry or navigation follows and the page stays
            // as it is.
            Action failureAction = delegate () {
                LogWriter.WriteLog(Level.ERROR, "获取重连桌面状态失败");
            };

            HttpWorker.GetWorker().GetDesktopStatus(_desktop.Id, delegate (IAsyncResult result) {
                // Marshalled to the UI thread because the work touches controls, opens a modal
                // dialog and navigates.
                Dispatcher.Invoke(new Action(delegate () {
                    // 等待桌面状态期间已离开本界面（如点击返回），不再重连或跳转
                    if (!this.IsLoaded)
                        return;
                    HttpResponseParam param = HttpWorker.GetResponseParam(result);
                    // A "success" status leads to a countdown and retry. A "fail" status is
                    // treated as the desktop no longer existing, so the page gives up at once.
                    if (param.Status.Contains("success"))
                    {
                        LogWriter.WriteLog(Level.ERROR, e.DisconnectReason + ",第" + _reconnectCount + "次重连开始倒数");

                        _reconnectBox = new ReconnectBox(_reconnectCount, e.DisconnectReason);
                        // ShowDialog blocks until the countdown dialog closes. A true result while
                        // the desktop is still disconnected starts the reconnect.
                        bool? dialogResult = _reconnectBox.ShowDialog();//倒数
                        if (dialogResult == true && _desktop.IsRdpConnected() == false)
                        {
                            LogWriter.WriteLog(Level.INFO, "第" + _reconnectCount + "次重连正式开始");
                            //ocx 方式重连
                            reconnect();
                            return;
                        }

                        // Any other outcome while still disconnected, such as cancelling or the
                        // dialog timing out, ends the session and returns. If the desktop
                        // reconnected in the meantime, nothing happens here.
                        if (_desktop.IsRdpConnected() == false)
                        {//超时后会自动消失
                            LogWriter.WriteLog(Level.INFO, "取消第" + _reconnectCount + "次重连");
                            _clickTimer.Stop();
                            Disconnect();
                            NavigationService.Navigate(BackPage);
                        }
                    } else if (param.Status.Contains("fail")){
                        LogWriter.WriteLog(Level.INFO, "重连桌面不存在，取消重连");
                        _clickTimer.Stop();
                        Disconnect();
                        NavigationService.Navigate(BackPage);
                    }
                    else{
                        failureAction.Invoke();
                    }
                }), null);
            }, failureAction);
        }

        /// <summary>
        /// USB设备插入的回调函数
        /// </summary>
        /// <param name="sender">USB设备插入，此事件触发者为DriveDetector</param>
        /// <param name="e">USB设备插入，此事件触发者为DriveDetectorEventArgs</param>
        private void driveArrived(object sender, DriveDetectorEventArgs e)
        {
            // With USB enabled on the desktop, either reconnects at once (AutoRedirectUSB) or
            // switches both reconnect buttons to the USB style and shows them so the user can
            // decide.
            LogWriter.WriteLog(Level.INFO, "USB设备插入：" + e.Drive);
            if (_desktop.EnableUSB)
            {
                if (ConfigUtil.AutoRedirectUSB)
                {
                    reconnectButton_Click(null, null);//auto submit
                }
                else
                {
                    reconnectButton.Style = (Style)Resources["UsbButton"];
                    reconnectButton.Visibility = Visibility.Visible;
                    rightReconnectButton.Style = (Style)Resources["RightUsbButton"];
                    rightReconnectButton.Visibility = Visibility.Visible;
                }
            }
            // Only when the main window is maximized does the toolbar pop open for five seconds,
            // so the user notices the buttons.
            if (MainNavigationWindow.CurrentWindow.WindowState == System.Windows.WindowState.Maximized)//检查是否已经连接桌面
            {
                if (ConfManager.GetManager().GetConfigItem("menuLocation") == "Right")
                {
                    rightMenuPopup.IsOpen = true;
                }
                else
                {
                    menuPopup.IsOpen = true;
                }
                closeMenu(5000);
            }
        }

        /// <summary>
        /// USB设备拔掉的回调
        /// </summary>
        /// <param name="sender">USB设备拔掉，此事件触发者为DriveDetector</param>
        /// <param name="e">USB设备拔掉，此事件触发者为DriveDetectorEventArgs</param>
        private void driveRemoved(object sender, DriveDetectorEventArgs e)
        {
            // Removing a drive always restores the plain reconnect styles and hides both buttons,
            // whatever made them visible.
            LogWriter.WriteLog(Level.INFO, "USB设备拔出：" + e.Drive);
            reconnectButton.Style = (Style)Resources["ReconnectButton"];
            reconnectButton.Visibility = Visibility.Hidden;
            rightReconnectButton.Style = (Style)Resources["rightReconnectButton"];
            rightReconnectButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 创建模版点击按钮
        /// </summary>
        /// <param name="sender">创建模版点击回调，此事件触发者为Button</param>
        /// <param name="e">创建模版点击回调，此事件触发者为RoutedEventArgs</param>
        private void generateImageButton_Click(object sender, RoutedEventArgs e)
        {
            GenerateImageBox newBox = new GenerateImageBox(_desktop.Id, _desktop.Name);
            // The as-cast yields null when BackPage is not an ImageManagePage.
            newBox.ImageManagePage = BackPage as ImageManagePage;
            bool? result = newBox.ShowDialog();
            // Returns to BackPage only when the dialog reports true; cancelling keeps the session.
            if (result == true)
            {
                NavigationService.Navigate(BackPage);
            }
        }

        /// <summary>
        /// 最小化
        /// </summary>
        /// <param name="sender">最小化，此事件触发者为Button</param>
        /// <param name="e">最小化，此事件触发者为RoutedEventArgs</param>
        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Minimize();
        }

        /// <summary>
        /// 重新连接
        /// </summary>
        /// <param name="sender">重新连接，此事件触发者为Button</param>
        /// <param name="e">重新连接，此事件触发者为RoutedEventArgs</param>
        private void reconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Disconnects first, so the connected check that follows is normally false and
            // reconnect runs. It also resets the button styles from the USB look back to plain
            // reconnect.
            Disconnect();
            if (!_desktop.IsRdpConnected())
            {
                reconnectButton.Style = (Style)Resources["ReconnectButton"];
                rightReconnectButton.Style = (Style)Resources["rightReconnectButton"];
                reconnect();
            }
        }

        /// <summary>
        /// 返回按钮
        /// </summary>
        /// <param name="sender">返回按钮，此事件触发者为Button</param>
        /// <param name="e">返回按钮，此事件触发者为RoutedEventArgs</param>
        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, "点击返回按钮");
            // Stops the timer before leaving so the mouse is not nudged after the session ends.
            _clickTimer.Stop();
            Disconnect();
            NavigationService.Navigate(BackPage);         
        }

        /// <summary>
        /// 注销按钮
        /// </summary>
        /// <param name="sender">注销按钮，此事件触发者为Button</param>
        /// <param name="e">注销按钮，此事件触发者为RoutedEventArgs</param>
        private void logoutButton_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
            _clickTimer.Stop();
            Utils.Logout(TAG, NavigationService);
        }

        /// <summary>
        /// 退出按钮
        /// </summary>
        /// <param name="sender">退出按钮点击回调，此事件触发者为Button</param>
        /// <param name="e">退出按钮点击回调，此事件触发者为RoutedEventArgs</param>
        private void quitButton_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
            _clickTimer.Stop();
            Utils.Quit(TAG);
        }

        //关机按键
        private void shutdownButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts only after ShutdownBox confirms. The session is disconnected first, then a
            // hidden cmd.exe runs "shutdown -f -s -t 0", which shuts down the local machine
            // immediately and forces running applications to close.
            ShutdownBox shutdownBox = new ShutdownBox();
            bool? result = shutdownBox.ShowDialog();
            if (result == true)
            {
                Disconnect();
                LogWriter.WriteLog(Level.INFO, "remote desktop page 点击关机按钮");
                Process proc = new Process();
                proc.StartInfo.FileName = "cmd.exe";
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                proc.StandardInput.WriteLine("shutdown -f -s -t 0");
            }
        }

        //start exe
        private void startExeButton_Click(object sender, EventArgs e)
        {
            // First looks for any running process whose ProcessName (which has no ".exe") equals
            // the section name, brings its window forward and caches its id in TabIndex. Example:
            // a section named "notepad" while notepad.exe runs restores that window and starts
            // nothing.
            Button button = (Button)sender;
            // The button stays disabled during the lookup so repeated clicks cannot start
            // duplicates. Both exit paths enable it again.
            button.IsEnabled = false;
            string execmd = button.Tag.ToString();
            string name = button.ToolTip.ToString();
            int pid = button.TabIndex;
            string allNames = "";

            Process[] processes = Process.GetProcesses();

            //检查是否存在该进程
            for (int i = 0; i < processes.Length; i++)
            {
                var runningProcess = processes[i];
                allNames += Convert.ToString(runningProcess.Id) + " : " + runningProcess.ProcessName + "\r\n";
                if (runningProcess.ProcessName.Equals(name))
                {  //hWnd为runningProcess.MainWindowHandle;
                    IntPtr hWnd = runningProcess.MainWindowHandle;
                    //如果程序最小化到托盘，是没有窗口句柄的，用FindWindow根据窗口Title找句柄  
                    if (hWnd == IntPtr.Zero)
                    {
                        hWnd = FindWindow(null, name);
                    }
                    //将窗口从最小化还原并激活
                    ShowWindow(hWnd, SW_NORMAL);
                    SendMessage(hWnd /* 窗体句柄 */, WM_SYSCOMMAND /* 消息标志 */, SC_RESTORE /* 还原 */, 0 /* 消息参数 */);
                    SetForegroundWindow(hWnd);
                    button.TabIndex = runningProcess.Id;
                    button.IsEnabled = true;
                    return;
                }
            }
            //只能使用进程名称，不能用进程的标题

            if  (pid == 0 ) //缓存获取不到，本地配置文件找id
            {
                // Reached when no running process matched by name. The cached id comes from
                // TabIndex, or, when that is 0, from the INI "pid" key; a missing or unparsable
                // value gives 0, which means start the program anew.
                try
                {
                    //如果进程不存在，那么ID不存在，保存0
                    pid = int.Parse(INIConfManager.GetManager().GetConfigItem(name, "pid"));
                }
                catch
                {
                    pid = 0;
                }
            }
            if (pid != 0)//有id
            {
                // GetProcessById throws for an id that is not running. A running process whose
                // main window title differs from the section name is handled the same way, so a
                // reused id does not bring an unrelated window forward. In both cases the catch
                // starts the program and stores its id.
                try
                {
                    //根据ID来获取进程判断，
                    Process process = Process.GetProcessById(pid);
                    if (!process.MainWindowTitle.Equals(name))
                    {
                        throw new Exception("pid [" + pid + "] is not for:" + name);
                    }

                    IntPtr hWnd = process.MainWindowHandle;
                    ShowWindow(hWnd, SW_NORMAL);
                    SetForegroundWindow(hWnd);
                    SendMessage(hWnd/* 窗体句柄 */, WM_SYSCOMMAND /* 消息标志 */, SC_RESTORE /* 还原 */, 0 /* 消息参数 */);
                }
                catch
                {//不存在该进程，则重新启动
                    // startExe returns 0 on failure, so 0 is stored and the next click tries a
                    // fresh start again.
                    button.TabIndex = startExe(execmd);
                    INIConfManager.GetManager().WriteConfigItem(button.ToolTip.ToString(), "pid", button.TabIndex.ToString());
                }
            }
            else//没有id则重新启动
            {
                button.TabIndex = startExe(execmd);
                INIConfManager.GetManager().WriteConfigItem(button.ToolTip.ToString(), "pid", button.TabIndex.ToString());
            }
            button.IsEnabled = true;
        }

        private List<string> _shortcutName = new List<string>();
        private List<string> _shortcutPath = new List<string>();
        private List<String> _pid = new List<String>();

        /// <summary>
        /// Filled in Page_Loaded from shortcut.ini, keyed by section name.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> localAppSetting;

        /// <summary>
        /// 退出的回调
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            LogWriter.WriteLog(Level.INFO, "关闭外部程序：" + button.Tag.ToString());
            // Clears the cached id both on the button and in the INI file, so the next click
            // starts the program afresh instead of looking for the old id.
            button.TabIndex = 0;
            INIConfManager.GetManager().WriteConfigItem(button.ToolTip.ToString(), "pid" ,Convert.ToString(0));
        }

        /// <summary>
        /// 启动失败回调
        /// </summary>
        private void OnReadStandardError(object sender, DataReceivedEventArgs e)
        {
            Button button = (Button)sender;
            // Logs, clears the cached id in both places and shows the tip popup for five seconds.
            LogWriter.WriteLog(Level.ERROR, "关闭外部程序异常：" + e.ToString());
            button.TabIndex = 0;
            INIConfManager.GetManager().WriteConfigItem(button.ToolTip.ToString(), "pid", Convert.ToString(0));
            tipsPopup.IsOpen = true;
            closeTips(5000);
        }

        private void closeTips(int delay = 1000)
        {
            // Uses the same delay-then-dispatch pattern as closeMenu, but closes the tip popup
            // unconditionally.
            Thread thread = new Thread(new ThreadStart(
            delegate ()
            {
                Thread.Sleep(delay);
                Dispatcher.Invoke(new Action(
                delegate ()
                {
                    tipsPopup.IsOpen = false;
                }
                ), null);
            }
            ));
            thread.Start();
        }

        /// <summary>
        /// 启动调用程序
        /// </summary>
        /// <param name="path">程序路径，参数以“|”分隔</param>
        /// <returns>进程ID，失败返回0</returns>
        private int startExe(string path)
        {
            Process proc = new Process();
            // Example: "C:\tools\app.exe|-a|-b" gives FileName "C:\tools\app.exe" and Arguments
            // "-a -b". A path without '|' is used whole as FileName with no arguments.
            string[] parts = path.Split('|');//用“|”分割字符串
            if (parts.Length > 1)//对分割后的字符数组处理
            {
                proc.StartInfo.FileName = parts[0];//字符数组的第一个值存入FileName
                string arguments = parts[1];
                for (int i = 2; i < parts.Length; i++)
                {
                    arguments = arguments + " " + parts[i];
                }
                proc.StartInfo.Arguments = arguments; //从上而下的字符数组依次存入Arguments（参数）
            }
            else
            {
                proc.StartInfo.FileName = path;
            }
            // Shell execution lets FileName name a document or anything else the shell can open,
            // not only an executable.
            proc.StartInfo.UseShellExecute = true;
            proc.ErrorDataReceived += new DataReceivedEventHandler(OnReadStandardError);
            proc.Exited += new EventHandler(OnProcessExited);//退出方法
            try
            {
                // A start failure such as a missing file is logged, shows the tip for five seconds
                // and returns 0.
                proc.Start();
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog(Level.ERROR, "程序异常：" + ex.ToString());
                tipsPopup.IsOpen = true;
                closeTips(5000);
                return 0;
            }

            try
            {
                // Waits until the new process's message loop is idle before reading its id.
                // WaitForInputIdle throws for a process without a graphical interface, and then 0
                // is returned even though the process did start.
                proc.WaitForInputIdle();
                return proc.Id;
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog(Level.ERROR, "等待程序启动异常：" + ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// 断开桌面
        /// </summary>
        public void Disconnect()
        {
            // Disconnects only when a session is connected, so callers may call this in any state.
            if(_desktop.IsRdpConnected())
            {
                _desktop.Disconnect();
            }
        }

    }

}
