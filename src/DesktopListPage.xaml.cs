/*
 * Code-behind for a WPF page that lists the signed-in user's cloud desktops and lets them connect,
 * reboot, resume, diagnose or request a free desktop. Data comes from HttpWorker requests whose
 * callbacks return to the UI thread through Dispatcher.Invoke, rebuild _desktopList and
 * _gatewayList, and rebind the ListView. A System.Timers.Timer re-runs getDesktops, every 15 s
 * when nothing is listed or a request failed and every 60 s otherwise. Each long action stops that
 * timer and disables the refresh button, and its success or failure path starts and enables them
 * again. Connect, disconnect, reboot and Spice-reconnect results arrive as events raised by the
 * Desktop object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Resources;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telvador.Configuration;
using Telvador.Log;

using Microsoft.Win32;

namespace Telvador
{
    public partial class DesktopListPage : Page
    {
        /// <summary>
        /// Interval in milliseconds for refreshes once desktops are listed: 10000 * 6 = 60000 ms.
        /// </summary>
        private const int REFRESH_INTERVAL_LONG = (10000 * 6); //60s
        /// <summary>
        /// Interval in milliseconds while the list is empty or the last request failed, and the
        /// first delay before polling a rebooted or resumed desktop: 10000 + 5000 = 15000 ms.
        /// </summary>
        private const int REFRESH_INTERVAL_SHORT = (10000 * 1 + 5000); //15s

        /// <summary>
        /// Raises Elapsed on a thread-pool thread, so getDesktops can be entered off the UI thread;
        /// its first step marshals onto the Dispatcher for that reason.
        /// </summary>
        private System.Timers.Timer _refreshTimer;
        /// <summary>
        /// Rebuilt on every successful refresh; desktopConnect passes its first entry to
        /// Desktop.Connect, or null when it is empty.
        /// </summary>
        private List<Gateway> _gatewayList;
        /// <summary>
        /// The same instance stays bound as the ListView ItemsSource, so it is cleared and refilled
        /// in place and the default view is refreshed, rather than a new list being assigned.
        /// </summary>
        private List<Desktop> _desktopList;
        /// <summary>
        /// True until the first successful refresh, and set again by DesktopClear; while true,
        /// autoConnect connects at once instead of waiting 5 seconds.
        /// </summary>
        private Boolean _isFirstRefresh;
        /// <summary>
        /// Set when a Spice session asks to reconnect; the next successful refresh connects the
        /// desktop with the same Id and connected() clears it.
        /// </summary>
        private Desktop _reconnectDesktop;

        /// <summary>
        /// Used as the log message when the page loads and passed to the Utils settings, logout,
        /// shutdown and quit helpers.
        /// </summary>
        private const string TAG = "desktop list page";

        public DesktopListPage()
        {
            // Must run first so the named XAML elements used below exist.
            InitializeComponent();

            //System Settings
            Utils.SetTitle(titleLabel);
            // The logo and background come from shared settings rather than being fixed in XAML.
            Utils.SetLogo(logoImage);
            Utils.SetBackground(grid);

            // A static system event, so the handler outlives page loads; the IsLoaded check keeps
            // it from refreshing navigation while another page is shown.
            SystemEvents.DisplaySettingsChanged += (sender, e) =>
            {
                // Refreshing the navigation service reloads this page so the layout adapts to the
                // new display settings.
                if (this.IsLoaded)
                    this.NavigationService.Refresh();
            };
            //Init
            _desktopList = new List<Desktop>();
            // The lists are created empty here so handlers that run before the first refresh find
            // empty lists, not null.
            _gatewayList = new List<Gateway>();
            _isFirstRefresh = true;
            // The timer is created but left disabled; Page_Loaded enables it.
            _refreshTimer = new System.Timers.Timer(REFRESH_INTERVAL_SHORT);
            // Each tick performs a full refresh, including the reconnect and auto-connect checks
            // in getDesktops.
            _refreshTimer.Elapsed += (sender, e) => { getDesktops(); };

            // Lock and unlock notifications come from the static Terminal class and are handled
            // below whether or not this page is showing.
            Terminal.TerminalLocked += new TerminalLockEventHandler(this.terminalLocked);
            Terminal.TerminalUnlocked += new TerminalUnlockEventHandler(this.terminalUnlocked);

        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Logs the page tag as a marker that the desktop list has been shown.
            LogWriter.WriteLog(Level.INFO, DesktopListPage.TAG);

            //apply the font size settings after reset has done
            ScreenUtils.SetPageSizeFitScreen(this);

            // Quit, minimize and shutdown buttons follow shared configuration; the next four calls
            // apply this page's role- and lock-based rules.
            Utils.SetQuitAndMinimizeButtonVisibility(quitButton, minimizeButton);
            Utils.SetShutdownButtonVisibility(shutdownButton);

            setImageManageButtonVisibility();
            setResetPasswordButtonVisibility();
            setSettingButtonVisibility();
            setBootPlaceButtonVisibility();

            // Default label; overwritten below for both branches of the role test.
            usernameTextBlock.Text = HttpWorker.GetWorker().User.Username;

            // Terminal accounts show a seat name instead of a username.
            if (HttpWorker.GetWorker().User.Role == "terminal")
            {
                // The label switches to the seat resource string for terminal accounts.
                userTextBlock.Text = Properties.Resources.seat;
                string seat = HttpWorker.GetWorker().User.FullName;
                // The seat name is FullName with its first nine characters dropped, so a FullName
                // of 12 characters yields the last 3.
                usernameTextBlock.Text = seat.Substring(9, seat.Length - 9);
            }
            else
            {
                // Any other role gets the username label and value.
                userTextBlock.Text = Properties.Resources.username;
                usernameTextBlock.Text = HttpWorker.GetWorker().User.Username;
            }

            // Starts periodic refreshes at the short interval; the first successful refresh may
            // change it to the long one.
            _refreshTimer.Enabled = true;

            // Immediate refresh so the list does not wait a full interval after loading.
            getDesktops();

        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops periodic refreshes while the page is not shown; Page_Loaded restarts them when
            // it returns.
            _refreshTimer.Stop();
        }

        /// <summary>
        /// Double-clicking a row either requests a free desktop, for a free-type entry whose Status
        /// is "notbuilt", or connects the desktop bound to that row through desktopConnect.
        /// </summary>
        public void listViewItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Desktop desktop = ((ListViewItem)sender).DataContext as Desktop;
            // A free entry that is not built has no machine yet, so it has to be requested from
            // the server before it can be connected.
            if (desktop.DesktopType == DesktopType.FREE && desktop.Status == "notbuilt")
            {
                // Shared by the request's own failure callback and by responses whose status is
                // neither success nor fail.
                Action getFreeDesktopFailureAction = () =>
                {
                    showWarningText("获取自由桌面失败");
                };
                //enter freedesktop directly when exit freedesktop
                bool freeDesktopExists = false;
                // Searches for a free desktop that already exists, meaning it is free-type and its
                // Status is anything but "notbuilt".
                foreach (var item in _desktopList)
                {
                    if (item.DesktopType == DesktopType.FREE && item.Status != "notbuilt")
                    {
                        freeDesktopExists = true;
                        break;
                    }
                }

                // When a free desktop already exists the user must confirm in the ExitFreeDesktop
                // dialog; a result of false or null ends the method with no request.
                if (freeDesktopExists)
                {
                    ExitFreeDesktop exitFreeDesktopWindow = new ExitFreeDesktop();
                    bool? hasSelected = exitFreeDesktopWindow.ShowDialog();
                    if (hasSelected == true)
                    {
                        // Loading marks the row busy while the request runs.
                        desktop.Loading = true;
                        // Requests a free desktop for the entry's image scheme; the callback
                        // marshals to the UI thread because it updates bound objects and controls.
                        HttpWorker.GetWorker().GetFreeDesktops(desktop.ImageSchemeId.ToString(), (result) =>
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                                // A success reply refreshes the list only if it has a
                                // "free_desktop" entry; the refresh replaces the entry whose
                                // Loading was set here.
                                if (hrp.Status.Contains("success"))
                                {
                                    if (hrp.Data.ContainsKey("free_desktop"))
                                    {
                                        getDesktops();
                                    }
                                }
                                else if (hrp.Status.Contains("fail"))
                                {
                                    // An "info" of "resource limit" gets the resource-shortage
                                    // warning and any other info the generic allocation-failure
                                    // warning; with no "info" no text is shown, but Loading is
                                    // still cleared.
                                    if (hrp.Data.ContainsKey("info"))
                                    {
                                        if ((string)hrp.Data["info"] == "resource limit")
                                        {
                                            showWarningText("当前资源不足，请稍后再试或联系管理员");
                                        }
                                        else
                                        {
                                            showWarningText("分配桌面失败，请联系管理员");
                                        }
                                    }
                                    desktop.Loading = false;
                                }
                                else
                                {
                                    // Replies that are neither success nor fail show the generic
                                    // "failed to get free desktop" warning.
                                    getFreeDesktopFailureAction();
                                }
                            });
                        }, getFreeDesktopFailureAction);
                    }
                    // Returns whether or not the dialog was confirmed, so the request below is not
                    // also sent.
                    return;
                }



                // With no free desktop in place the request goes out at once, with the same reply
                // handling as the confirmed branch above.
                desktop.Loading = true;
                HttpWorker.GetWorker().GetFreeDesktops(desktop.ImageSchemeId.ToString(), (result) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                        if (hrp.Status.Contains("success"))
                        {
                            if (hrp.Data.ContainsKey("free_desktop"))
                            {
                                getDesktops();
                            }
                        }
                        else if (hrp.Status.Contains("fail"))
                        {
                            if (hrp.Data.ContainsKey("info"))
                            {
                                if ((string)hrp.Data["info"] == "resource limit")
                                {
                                    showWarningText("当前资源不足，请稍后再试或联系管理员");
                                }
                                else
                                {
                                    showWarningText("分配桌面失败，请联系管理员");
                                }
                            }
                            desktop.Loading = false;
                        }
                        else
                        {
                            getFreeDesktopFailureAction();
                        }
                    });
                }, getFreeDesktopFailureAction);
                // A free entry that is not built is never passed to desktopConnect; it becomes
                // connectable only after a refresh lists it as built.
                return;
            }

            // Any other entry goes through the guard checks in desktopConnect.
            desktopConnect(desktop);
        }

        /// <summary>
        /// The row's connect button runs the same free-desktop-or-connect flow as a double-click,
        /// taking the Desktop from the button's DataContext.
        /// </summary>
        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            Desktop desktop = ((Button)sender).DataContext as Desktop;
            // Same test as for a double-click: a free-type entry with Status "notbuilt" must first
            // be requested from the server.
            if (desktop.DesktopType == DesktopType.FREE && desktop.Status == "notbuilt")
            {
                Action getFreeDesktopFailureAction = () =>
                {
                    showWarningText("获取自由桌面失败");
                };

                // True when the list already holds a free desktop whose Status is anything but
                // "notbuilt".
                bool freeDesktopExists = false;
                foreach (var item in _desktopList)
                {
                    if (item.DesktopType == DesktopType.FREE && item.Status != "notbuilt")
                    {
                        freeDesktopExists = true;
                        break;
                    }
                }

                //enter freedesktop directly when exit freedesktop
                if (freeDesktopExists)
                {
                    // The user has to confirm before a new free desktop is requested; any result
                    // other than true leaves everything unchanged.
                    ExitFreeDesktop exitFreeDesktopWindow = new ExitFreeDesktop();
                    bool? hasSelected = exitFreeDesktopWindow.ShowDialog();
                    if (hasSelected == true)
                    {
                        desktop.Loading = true;
                        // On success with a "free_desktop" entry the list is refreshed; on fail,
                        // "resource limit" and other infos get different warnings and Loading is
                        // cleared.
                        HttpWorker.GetWorker().GetFreeDesktops(desktop.ImageSchemeId.ToString(), (result) =>
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                                if (hrp.Status.Contains("success"))
                                {
                                    if (hrp.Data.ContainsKey("free_desktop"))
                                    {
                                        getDesktops();
                                    }
                                }
                                else if (hrp.Status.Contains("fail"))
                                {
                                    if (hrp.Data.ContainsKey("info"))
                                    {
                                        if ((string)hrp.Data["info"] == "resource limit")
                                        {
                                            showWarningText("当前资源不足，请稍后再试或联系管理员");
                                        }
                                        else
                                        {
                                            showWarningText("分配桌面失败，请联系管理员");
                                        }
                                    }
                                    desktop.Loading = false;
                                }
                                else
                                {
                                    getFreeDesktopFailureAction();
                                }
                            });
                        }, getFreeDesktopFailureAction);
                    }
                    // Ends here so the unconfirmed path sends no request.
                    return;
                }



                // No free desktop exists yet, so the request is sent without asking.
                desktop.Loading = true;
                HttpWorker.GetWorker().GetFreeDesktops(desktop.ImageSchemeId.ToString(), (result) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                        if (hrp.Status.Contains("success"))
                        {
                            if (hrp.Data.ContainsKey("free_desktop"))
                            {
                                getDesktops();
                            }
                        }
                        else if (hrp.Status.Contains("fail"))
                        {
                            if (hrp.Data.ContainsKey("info"))
                            {
                                if ((string)hrp.Data["info"] == "resource limit")
                                {
                                    showWarningText("当前资源不足，请稍后再试或联系管理员");
                                }
                                else
                                {
                                    showWarningText("分配桌面失败，请联系管理员");
                                }
                            }
                            desktop.Loading = false;
                        }
                        else
                        {
                            getFreeDesktopFailureAction();
                        }
                    });
                }, getFreeDesktopFailureAction);
                // Keeps free entries that are not built away from desktopConnect.
                return;
            }
            // Built free desktops and all other types connect directly.
            desktopConnect(desktop);
        }

        /// <summary>
        /// Starts a connection only after several guards pass, and wires this page's handlers to
        /// the desktop's events so the outcome comes back through connected, disconnected, reboot
        /// or reconnectSpice.
        /// </summary>
        private void desktopConnect(Desktop desktop)
        {
            // Calls that come late, from the auto-connect thread or from a refresh after the page
            // was left, are ignored.
            if (!this.IsLoaded)
                return;

            // An inactive desktop is not connected; the user has to resume or reboot it first.
            if (desktop.Status == "inactive")
                return;

            // The same desktop is already connecting or connected.
            if (desktop.IsConnected())
                return;

            // Checks both Spice client processes by name and RDP processes tracked by MstscRdp, so
            // only one remote session runs at a time even if it was started outside this list.
            Process[] spiceClientProcesses = Process.GetProcessesByName("TelvadorSpiceClient");
            if (MstscRdp.RunningProcesses.Count > 0 || spiceClientProcesses.Length > 0)
            {
                showWarningText("存在其他桌面正在连接，请断开后再试");
                return;
            }

            // IsConnected covers both states; the Spice and Mstsc flags tell an established
            // session apart from one still connecting, which picks the warning text.
            foreach (Desktop desk in _desktopList)
            {
                if (desk.IsConnected())
                {
                    if (desk.IsSpiceConnected || desk.IsMstscConnected)
                    {
                        showWarningText("桌面" + getDesktopNameInfo(desk.Name) + "已经连接，请断开后再试");
                    }
                    else
                    {
                        showWarningText("桌面" + getDesktopNameInfo(desk.Name) + "正在连接，请耐心等待");
                    }
                    return;
                }
            }

            LogWriter.WriteLog(Level.INFO, "点击连接桌面" + desktop.Ip);

            // Refreshes stop during connecting because a refresh rebuilds _desktopList; the
            // connected and disconnected handlers start the timer again.
            if (_refreshTimer != null)
                _refreshTimer.Stop();
            refreshButton.IsEnabled = false;
            desktop.Loading = true;
            // ClearEventHandler runs before the four subscriptions below, which are made on each
            // attempt.
            desktop.ClearEventHandler();
            desktop.Connected += new ConnectedEventHandler(this.connected);
            desktop.Disconnected += new DisconnectedEventHandler(this.disconnected);
            desktop.Reboot += new RebootEventHandler(this.reboot);
            desktop.ReconnectSpice += new ReconnectSpiceEventHandler(this.reconnectSpice);
            // The first listed gateway is used when there is one; with no gateways null is passed.
            if (_gatewayList.Count > 0)
            {
                desktop.Connect(_gatewayList[0]);
            }
            else
            {
                desktop.Connect(null);
            }
        }

        /// <summary>
        /// Asks the server to hard-reboot a desktop, or soft-reboot when soft_reboot is true, then
        /// polls through detectDesktopActive until it reports active or the polling gives up.
        /// </summary>
        private void rebootDesktop(Desktop desktop, Boolean soft_reboot = false)
        {
            // Refreshes stop so the list, and the desktop whose Loading flag and Timer are used
            // below, stay in place while the reboot is followed.
            _refreshTimer.Stop();
            refreshButton.IsEnabled = false;
            desktop.Loading = true;
            // Runs when the request itself fails and undoes the busy state set above.
            Action failureAction = () =>
            {
                desktop.Loading = false;
                _refreshTimer.Start();
                showWarningText(Properties.Resources.connect_failed);
                refreshButton.IsEnabled = true;
            };
            string action = "hard_reboot";
            if (soft_reboot)
                action = "soft_reboot";
            HttpWorker.GetWorker().DesktopAction(desktop.Id, action, (result) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (HttpWorker.GetResponseParam(result).Status.Contains("success"))
                    {
                        // A one-shot System.Threading.Timer, with period Timeout.Infinite, first
                        // checks after 15000 ms; detectDesktopActive re-arms it for each later
                        // check.
                        desktop.Timer = new System.Threading.Timer(new TimerCallback(detectDesktopActive), desktop, REFRESH_INTERVAL_SHORT, Timeout.Infinite);
                    }
                    else
                    {
                        // A non-success reply undoes the busy state and shows a retry warning
                        // naming the desktop.
                        desktop.Loading = false;
                        _refreshTimer.Start();
                        showWarningText("重启桌面" + getDesktopNameInfo(desktop.Name) + "失败, 请稍后重试");
                        LogWriter.WriteLog(Level.WARN, "重启失败" + desktop.Ip);
                        refreshButton.IsEnabled = true;
                    }
                });
            }, failureAction);
        }

        /// <summary>
        /// Runs the server's diagnose action on a desktop and shows the state change and a
        /// suggestion in a modal DiagnoseTipsBox.
        /// </summary>
        private void diagnoseDesktop(Desktop desktop)
        {
            _refreshTimer.Stop();
            refreshButton.IsEnabled = false;
            desktop.Loading = true;
            Action failureAction = () =>
            {
                desktop.Loading = false;
                _refreshTimer.Start();
                showWarningText(Properties.Resources.connect_failed);
                refreshButton.IsEnabled = true;
            };
            string action = "diagnose";
            HttpWorker.GetWorker().DesktopAction(desktop.Id, action, (result) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                    // On success the reply has to carry "origin_state", "desktop_state" and
                    // "info"; classify_diagnose_result turns them into the two texts shown.
                    if (hrp.Status.Contains("success"))
                    {
                        DiagnoseTipsBox diagnoseTipsBox = new DiagnoseTipsBox(this);

                        string origin_state = (string)hrp.Data["origin_state"];
                        string state = (string)hrp.Data["desktop_state"];
                        string info = (string)hrp.Data["info"];

                        Dictionary<string, string> classify_result = classify_diagnose_result(origin_state, state, info);
                        LogWriter.WriteLog(Level.INFO, "诊断结果：" + classify_result["diagnose_result"] + "，诊断建议：" + classify_result["diagnose_suggestion"]);

                        // The refresh runs before the dialog opens; once its request succeeds it
                        // restarts the refresh timer and re-enables the refresh button, which this
                        // path does not do itself.
                        getDesktops();

                        diagnoseTipsBox.messageLabel1.Text = classify_result["diagnose_result"];
                        diagnoseTipsBox.messageLabel3.Text = classify_result["diagnose_suggestion"];

                        // ShowDialog blocks this Dispatcher callback until the box is closed.
                        diagnoseTipsBox.ShowDialog();

                    }
                    else
                    {
                        // A non-success reply whose "action" is "diagnose" counts as a plain
                        // failure; any other value still carries a diagnosis and is shown like a
                        // success.
                        if ((string)hrp.Data["action"] == "diagnose")
                        {
                            desktop.Loading = false;
                            _refreshTimer.Start();
                            showWarningText(Properties.Resources.connect_failed);
                            refreshButton.IsEnabled = true;
                        }
                        else
                        {
                            DiagnoseTipsBox diagnoseTipsBox = new DiagnoseTipsBox(this);

                            string origin_state = (string)hrp.Data["origin_state"];
                            string state = (string)hrp.Data["desktop_state"];
                            string info = (string)hrp.Data["info"];

                            Dictionary<string, string> classify_result = classify_diagnose_result(origin_state, state, info);
                            LogWriter.WriteLog(Level.INFO, "诊断结果：" + classify_result["diagnose_result"] + "，诊断建议：" + classify_result["diagnose_suggestion"]);

                            getDesktops();

                            diagnoseTipsBox.messageLabel1.Text = classify_result["diagnose_result"];
                            diagnoseTipsBox.messageLabel3.Text = classify_result["diagnose_suggestion"];

                            // Closing the box with a false result skips the warning log below.
                            bool? hasSelected = diagnoseTipsBox.ShowDialog();
                            if (hasSelected == false)
                            {
                                return;
                            }

                            // The log entry is written only after the box was closed with a result
                            // other than false.
                            LogWriter.WriteLog(Level.WARN, "诊断失败 " + desktop.Ip);

                        }
                    }
                });
            }, failureAction);
        }

        /// <summary>
        /// Builds the texts shown after a diagnosis: diagnose_result joins the original-state
        /// prefix from judge_diagnose_state_change_result with the new state, and
        /// diagnose_suggestion depends on the new state and the info string. For example origin
        /// "ACTIVE", state "ERROR" and info "ping error" give the "was active" prefix followed by
        /// "changed to error after diagnosis", plus a network-unreachable suggestion. Both keys are
        /// always present, and a state or info not matched below leaves both texts empty.
        /// </summary>
        private Dictionary<string, string> classify_diagnose_result(string origin_desktop_state, string desktop_state, string info)
        {
            string diagnose_result = "";
            string diagnose_suggestion = "";

            Dictionary<string, string> result = new Dictionary<string, string>();

            // Empty when the original state is not one of the four known states, so the result
            // then starts with the new-state part.
            string origin_state_diagnose_result = judge_diagnose_state_change_result(origin_desktop_state);

            switch (desktop_state)
            {
                // For ACTIVE only "ping success" and "desktop status reset active" set texts; any
                // other info leaves them empty.
                case "ACTIVE":
                    if (info == "ping success")
                    {
                        diagnose_result = origin_state_diagnose_result + "诊断后更改为 激活";
                        diagnose_suggestion = "云桌面可正常使用";
                    }
                    else if (info == "desktop status reset active")
                    {
                        diagnose_result = origin_state_diagnose_result + "诊断后更改为 激活";
                        diagnose_suggestion = "云桌面虚机状态异常，已经重置状态，请尝试强制重启！";
                    }
                    break;
                // For ERROR each known info, including an empty string, picks its own suggestion;
                // all share the same result text.
                case "ERROR":
                    if (info == "ping error")
                    {
                        diagnose_result = origin_state_diagnose_result + "诊断后更改为 错误";
                        diagnose_suggestion = "云桌面虚机状态正常，但网络不通。请联系管理员！";
                    }
                    else if (info == "ip not exsit")
                    {
                        diagnose_result = origin_state_diagnose_result + "诊断后更改为 错误";
                        diagnose_suggestion = "云桌面虚机IP不存在，请联系管理员！";
                    }
                    else if (info == "desktop status error")
                    {
                        diagnose_result = origin_state_diagnose_result + "诊断后更改为 错误";
                        diagnose_suggestion = "云桌面虚机状态异常，请联系管理员！";
                    }
                    else if (info == "vm not exist")
                    {
                        diagnose_result = origin_state_diagnose_result + "诊断后更改为 错误";
                        diagnose_suggestion = "云桌面虚机已不存在，请联系管理员！";
                    }
                    else if (info == "")
                    {
                        diagnose_result = origin_state_diagnose_result + "诊断后更改为 错误";
                        diagnose_suggestion = "云桌面虚机状态正常，但诊断过程出错。请尝试重新诊断或联系管理员！";
                    }
                    break;
                // SUSPENDED and SHUTOFF set their texts whatever the info is.
                case "SUSPENDED":
                    diagnose_result = origin_state_diagnose_result + "诊断后更改为 挂起";
                    diagnose_suggestion = "云桌面已经挂起，请尝试唤醒！";
                    break;
                case "SHUTOFF":
                    diagnose_result = origin_state_diagnose_result + "诊断后更改为 关机";
                    diagnose_suggestion = "云桌面已经关机，请尝试唤醒！";
                    break;
                default:
                    break;
            }

            // An "exception" info replaces whatever the switch set, mapping the new state to its
            // name in the same way; an unknown state leaves just the "changed to" text with no
            // state after it.
            if (info == "exception")
            {
                string state_result = "诊断后更改为 ";
                switch (desktop_state)
                {
                    case "ACTIVE":
                        state_result += "激活";
                        break;
                    case "ERROR":
                        state_result += "错误";
                        break;
                    case "SUSPENDED":
                        state_result += "挂起";
                        break;
                    case "SHUTOFF":
                        state_result += "关机";
                        break;
                    default:
                        break;
                }
                diagnose_result = origin_state_diagnose_result + state_result;
                diagnose_suggestion = "诊断过程出错。请尝试重新诊断或联系管理员！";
            }
            result.Add("diagnose_result", diagnose_result);
            result.Add("diagnose_suggestion", diagnose_suggestion);

            return result;
        }
        /// <summary>
        /// Maps a known original state to a leading phrase that ends in a full-width comma, so the
        /// new-state text can follow directly; any other value, including an empty string, gives an
        /// empty prefix.
        /// </summary>
        private string judge_diagnose_state_change_result(string origin_desktop_state)
        {
            string origin_state_diagnose_result = "";

            if (origin_desktop_state == "ACTIVE")
            {
                origin_state_diagnose_result = "云桌面原状态为 激活，";
            }
            if (origin_desktop_state == "ERROR")
            {
                origin_state_diagnose_result = "云桌面原状态为 错误，";
            }
            if (origin_desktop_state == "SUSPENDED")
            {
                origin_state_diagnose_result = "云桌面原状态为 挂起，";
            }
            if (origin_desktop_state == "SHUTOFF")
            {
                origin_state_diagnose_result = "云桌面原状态为 关机，";
            }

            return origin_state_diagnose_result;
        }

        /// <summary>
        /// Fetches the desktop and gateway lists, rebuilds both fields, rebinds the ListView, picks
        /// the next refresh interval, and then either reconnects the desktop waiting in
        /// _reconnectDesktop or tries auto-connect.
        /// </summary>
        private void getDesktops()
        {
            // Invoke is needed because this method is also entered from the timer's thread-pool
            // thread.
            this.Dispatcher.Invoke(() =>
            {
                refreshButton.IsEnabled = false;
            });

            // Runs when the request fails: both lists are emptied and rebound, the count shows 0,
            // and refreshes continue at the short interval.
            Action failureAction = () =>
            {
                _gatewayList.Clear();
                _desktopList.Clear();
                refreshButton.IsEnabled = true;
                desktopCountTextBlock.Text = "0";
                showWarningText(Properties.Resources.connect_failed);
                _refreshTimer.Interval = REFRESH_INTERVAL_SHORT;
                _refreshTimer.Start();
                this.desktopListView.ItemsSource = _desktopList;
                CollectionViewSource.GetDefaultView(_desktopList).Refresh();
            };

            HttpWorker.GetWorker().GetDesktops(delegate(IAsyncResult result)
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Copied before clearing so autoConnect can tell whether the single desktop
                    // was already listed before this refresh.
                    List<Desktop> oldDesktopList = new List<Desktop>(_desktopList);
                    this._gatewayList.Clear();
                    this._desktopList.Clear();
                    HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                    // A non-success reply leaves both lists empty because they were cleared above.
                    if (hrp.Status.Contains("success"))
                    {
                        if (hrp.Data.ContainsKey("desktop_list"))
                        {
                            ArrayList desktopFromJson = (ArrayList)hrp.Data["desktop_list"];
                            _desktopList.AddRange(Desktop.GetDesktopList(desktopFromJson));
                        }
                        if (hrp.Data.ContainsKey("gateway_list"))
                        {
                            ArrayList gatewayFromJson = (ArrayList)hrp.Data["gateway_list"];
                            _gatewayList.AddRange(Gateway.GetGatewayList(gatewayFromJson));
                        }

                        // Setting Interval on the running timer starts its countdown again with
                        // the new value, so the next tick is a full interval away.
                        if (_desktopList.Count == 0)
                        {
                            // With no desktops the refresh keeps the 15000 ms interval.
                            showInfoText(Properties.Resources.no_desktop);
                            _refreshTimer.Start();
                            _refreshTimer.Interval = REFRESH_INTERVAL_SHORT;
                        }
                        else
                        {
                            showInfoText(Properties.Resources.get_desktop_succeeded);
                            _refreshTimer.Start();
                            // With desktops listed the timer ticks every 60000 ms.
                            _refreshTimer.Interval = REFRESH_INTERVAL_LONG;


                            // A pending Spice reconnect takes priority over auto-connect; the
                            // desktop is matched by Id because the list now holds the entries just
                            // built.
                            if (_reconnectDesktop != null)
                            {
                                foreach (var item in _desktopList)
                                {
                                    if (item.Id == _reconnectDesktop.Id)
                                    {
                                        desktopConnect(item);
                                    }
                                }
                            }
                            else
                            {
                                autoConnect(oldDesktopList);
                            }
                        }
                        // After the first successful refresh auto-connect waits 5 seconds instead
                        // of connecting at once.
                        _isFirstRefresh = false;
                        desktopCountTextBlock.Text = "" + _desktopList.Count;
                        refreshButton.IsEnabled = true;
                        // The same list instance is assigned again and its default view refreshed
                        // so the ListView shows the contents refilled in place.
                        this.desktopListView.ItemsSource = _desktopList;
                        CollectionViewSource.GetDefaultView(_desktopList).Refresh();
                    }
                    else
                    {
                        // The failure action shows a generic warning, and the text set below then
                        // replaces it.
                        failureAction.Invoke();
                        // A 401 reply asks the user to log in again instead of showing the generic
                        // connection warning.
                        if (hrp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            showWarningText(Properties.Resources.timeout_relogin_needed);
                            return;
                        }
                        showWarningText(Properties.Resources.connect_failed);
                    }
                });
            }, failureAction);
        }

        /// <summary>
        /// Connects on its own only when exactly one desktop is listed, it is active, auto-connect
        /// is on and it is not a free desktop; a desktop that was already in the previous list is
        /// skipped, so auto-connect happens only when it first appears.
        /// </summary>
        private void autoConnect(List<Desktop> oldDesktopList)
        {
            //auton-connet
            if (_desktopList.Count == 1 && _desktopList[0].Status == "active" && ConfigUtil.AutoConnect && _desktopList[0].DesktopType != DesktopType.FREE)
            {
                // On the first refresh oldDesktopList is empty, so this check never stops the
                // connect there.
                foreach (var desktop in oldDesktopList)
                {
                    if (desktop.Id == _desktopList[0].Id)
                    {
                        return;
                    }
                }
                LogWriter.WriteLog(Level.INFO, "尝试自动连接" + _desktopList[0].Ip);
                // The first refresh after load or DesktopClear connects at once; later ones wait 5
                // seconds so the user can see the notice.
                if (_isFirstRefresh)
                {
                    desktopConnect(_desktopList[0]);
                    return;
                }
                // The delay runs on its own thread so the UI stays responsive. The connect goes
                // back to the Dispatcher, where the desktop is looked up again by Id, because a
                // refresh meanwhile may have emptied or rebuilt the list, and desktopConnect's
                // guards check the state again.
                showInfoText("获取桌面成功，5秒后自动连接");
                // Only the Id is captured, so the delayed connect uses whichever entry has that Id
                // once the wait ends, and does nothing if none does.
                string autoConnectId = _desktopList[0].Id;
                (new Thread(() =>
                {
                    Thread.Sleep(5000);
                    this.Dispatcher.Invoke(() =>
                    {
                        foreach (var item in _desktopList)
                        {
                            if (item.Id == autoConnectId)
                            {
                                desktopConnect(item);
                            }
                        }
                    });
                })).Start();
            }
        }

        /// <summary>
        /// Timer callback that polls the desktop list until the rebooted or resumed desktop reports
        /// active. The first poll comes 15000 ms after the action and the rest 5000 ms apart;
        /// TimerCount counts failed polls, so the eleventh failure, at about 15 + 10 × 5 = 65 s
        /// plus request time, ends with a warning. Any reply without HTTP 200 gives up at once.
        /// </summary>
        private void detectDesktopActive(Object state)
        {
            // The Desktop passed as timer state; it is the object whose Loading flag was set by
            // the action that started polling.
            Desktop currentDesktop = state as Desktop;
            // Ends polling: resets the count, clears the busy state, disposes the timer and
            // restarts list refreshes.
            Action failureAction = () =>
            {
                LogWriter.WriteLog(Level.INFO, "启动桌面失败" + currentDesktop.Ip);
                _refreshTimer.Start();
                currentDesktop.TimerCount = 0;
                currentDesktop.Loading = false;
                currentDesktop.Timer.Dispose();
                refreshButton.IsEnabled = true;
                showWarningText("启动桌面" + getDesktopNameInfo(currentDesktop.Name) + "失败, 请稍后重试.");
            };
            HttpWorker.GetWorker().GetDesktops(delegate(IAsyncResult result)
            {
                this.Dispatcher.Invoke(() =>
                {
                    HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                    // Only the returned entry with this Id counts, and only while the local
                    // desktop is still marked Loading.
                    if (hrp.Status.Contains("success") && hrp.Data.ContainsKey("desktop_list"))
                    {
                        ArrayList desktopFromJson = (ArrayList)hrp.Data["desktop_list"];
                        List<Desktop> desktopList = Desktop.GetDesktopList(desktopFromJson);
                        foreach (var item in desktopList)
                        {
                            if (item.Id == currentDesktop.Id && currentDesktop.Loading)
                            {
                                if (item.Status == "active")
                                {
                                    LogWriter.WriteLog(Level.INFO, "启动桌面成功" + currentDesktop.Ip);
                                    _refreshTimer.Start();
                                    showInfoText("启动桌面 " + getDesktopNameInfo(currentDesktop.Name) + "成功");
                                    currentDesktop.Loading = false;
                                    // The local object's Status is set to active so the row
                                    // changes without a full refresh.
                                    currentDesktop.Status = "active";
                                    currentDesktop.Timer.Dispose();
                                    refreshButton.IsEnabled = true;
                                    return;
                                }
                            }
                        }
                    }
                    // Reached when the desktop is not active yet, the reply had no list, or
                    // Loading was already cleared.
                    currentDesktop.TimerCount++;
                    if (currentDesktop.TimerCount > 10 || hrp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        failureAction.Invoke();
                        return;
                    }
                    // Re-arms the one-shot timer for one more poll 5000 ms later.
                    if (currentDesktop.Timer != null)
                        currentDesktop.Timer.Change(5000, Timeout.Infinite);
                });
            }, failureAction);
        }

        /// <summary>
        /// Handles a successful connection raised by the Desktop: restores refreshes and the busy
        /// state, opens the remote desktop page for RDP, and starts heartbeats for free desktops.
        /// </summary>
        private void connected(object sender, ConnectedEventArgs e)
        {
            Desktop desktop = sender as Desktop;
            // Refreshes restart for every protocol; the RDP branch below stops them again once it
            // navigates away.
            _refreshTimer.Start();
            refreshButton.IsEnabled = true;
            desktop.Loading = false;
            if (desktop.GetConnectProtocol() == Protocol.RDP)
            {
                // A minimized window is maximized so the embedded RDP page is visible.
                if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                {
                    Application.Current.MainWindow.WindowState = WindowState.Maximized;
                }
                this.NavigationService.Navigate(MainNavigationWindow.CreateRemoteDesktopPage(desktop));
                // Tells the remote desktop page to come back to this page instance when the
                // session ends.
                MainNavigationWindow.SetRemoteDesktopPageBackPage(this);
                // Unsubscribes because this page leaves the screen for the remote desktop page.
                desktop.Connected -= new ConnectedEventHandler(this.connected);
                desktop.Disconnected -= new DisconnectedEventHandler(this.disconnected);
                _refreshTimer.Stop();
            }

            // Free desktops need a heartbeat to the server while they are in use.
            if (desktop.DesktopType == DesktopType.FREE)
                DesktopHeartbeatManager.GetManager().StartDesktopHeartbeat(desktop);
            // A finished reconnect no longer has to be retried on the next refresh.
            _reconnectDesktop = null;

            showInfoText(Properties.Resources.desktop_connected);
            LogWriter.WriteLog(Level.INFO, "云桌面连接成功" + e.IP + " " + desktop.GetConnectProtocol().ToString());
        }

        /// <summary>
        /// Handles a session ending or failing: re-enables refreshes and the row, optionally
        /// reports network information, and asks the user to reboot and retry.
        /// </summary>
        private void disconnected(object sender, DisconnectedEventArgs e)
        {
            _refreshTimer.Start();
            refreshButton.IsEnabled = true;
            (sender as Desktop).Loading = false;
            (new Thread(() =>
            {
                if (ConfigUtil.IsCheckNetwork)
                {
                    NetworkManager.GetManager().GatherAndPostNetworkInfo(e.IP, e.DisconnectReason);
                }
            })).Start();

            LogWriter.WriteLog(Level.WARN, "云桌面断开连接，" + e.DisconnectReason);
            showWarningText("云桌面断开连接,请重启云桌面后再试");
        }

        /// <summary>
        /// A reboot request raised by the desktop runs the hard reboot, since soft_reboot keeps its
        /// default of false.
        /// </summary>
        private void reboot(object sender, RebootEventArgs e)
        {
            Desktop desktop = sender as Desktop;
            rebootDesktop(desktop);
        }

        /// <summary>
        /// Handles a Spice reconnect request by refreshing the list and letting getDesktops connect
        /// the entry with the same Id, which picks up the freshly fetched state.
        /// </summary>
        private void reconnectSpice(object sender, ReconnectSpiceEventArgs e)
        {
            Desktop desktop = sender as Desktop;
            showWarningText("桌面" + getDesktopNameInfo(desktop.Name) + "断开连接,正在尝试重连");
            _reconnectDesktop = desktop;
            getDesktops();
        }


        /// <summary>
        /// Shows a status message on the translucent black background that fades out over 7
        /// seconds; a later call replaces the text and starts the fade again.
        /// </summary>
        private void showInfoText(string text)
        {
            infoTextBlock.Text = text;
            infoTextBlock.FontSize = 16;
            infoTextBlockBorder.Background = (Brush)Application.Current.Resources["TranslucentBlack"];
            // One animation object drives both the text and its border so they fade together.
            DoubleAnimation da = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            infoTextBlock.BeginAnimation(OpacityProperty, da);
            infoTextBlockBorder.BeginAnimation(OpacityProperty, da);
        }

        /// <summary>
        /// Same as showInfoText but on the purple background used for warnings and errors.
        /// </summary>
        private void showWarningText(string text)
        {
            infoTextBlock.Text = text;
            infoTextBlock.FontSize = 16;
            infoTextBlockBorder.Background = (Brush)Application.Current.Resources["Purple"];
            DoubleAnimation da = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            infoTextBlock.BeginAnimation(OpacityProperty, da);
            infoTextBlockBorder.BeginAnimation(OpacityProperty, da);
        }

        /// <summary>
        /// Shortens long desktop names in messages: a name of 30 or more characters becomes its
        /// first 30 characters followed by "...", so a 45-character name shows as 33 characters.
        /// </summary>
        private string getDesktopNameInfo(string name)
        {
            if (name.Length >= 30)
            {
                return name.Substring(0, 30) + "...";
            }
            return name;
        }

        /// <summary>
        /// Image management is shown to administrator and teacher roles and collapsed for all
        /// others.
        /// </summary>
        private void setImageManageButtonVisibility()
        {
            string role = HttpWorker.GetWorker().User.Role;
            if (role == "administrator" || role == "teacher")
            {
                ImageManageButton.Visibility = Visibility.Visible;
            }
            else
            {
                ImageManageButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The boot-place button is shown only to the administrator role.
        /// </summary>
        private void setBootPlaceButtonVisibility()
        {
            string role = HttpWorker.GetWorker().User.Role;
            if (role == "administrator")
            {
                bootPlaceButton.Visibility = Visibility.Visible;
            }
            else
            {
                bootPlaceButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Terminal accounts cannot change their password, so the button is collapsed for them and
        /// shown for every other role.
        /// </summary>
        private void setResetPasswordButtonVisibility()
        {
            string role = HttpWorker.GetWorker().User.Role;
            if (role == "terminal")
            {
                resetPasswordButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                resetPasswordButton.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// The settings button is hidden only in lock mode, and then only when connection settings
        /// are not explicitly allowed.
        /// </summary>
        private void setSettingButtonVisibility()
        {
            //lock settings
            if (ConfigUtil.LockMode && !ConfigUtil.AllowConnectionSetting)
            {
                settingButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                settingButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Diagnoses the desktop bound to the clicked row's button.
        /// </summary>
        private void diagnoseButton_Click(object sender, RoutedEventArgs e)
        {
            Desktop desktop = ((Button)sender).DataContext as Desktop;
            LogWriter.WriteLog(Level.INFO, "点击疑难诊断按钮 " + desktop.Ip);
            diagnoseDesktop(desktop);
        }

        /// <summary>
        /// Hard-reboots the row's desktop; soft_reboot keeps its default of false.
        /// </summary>
        private void hardRebootButton_Click(object sender, RoutedEventArgs e)
        {
            Desktop desktop = ((Button)sender).DataContext as Desktop;
            LogWriter.WriteLog(Level.INFO, "点击硬重启按钮" + desktop.Ip);
            rebootDesktop(desktop);
        }

        /// <summary>
        /// Soft-reboots the row's desktop.
        /// </summary>
        private void softRebootButton_Click(object sender, RoutedEventArgs e)
        {
            Desktop desktop = ((Button)sender).DataContext as Desktop;
            LogWriter.WriteLog(Level.INFO, "点击软重启按钮" + desktop.Ip);
            rebootDesktop(desktop, true);
        }

        /// <summary>
        /// Asks the server to resume a desktop; on success it polls through detectDesktopActive
        /// just as a reboot does, and a failure that reports vm_status is judged by that value.
        /// </summary>
        private void resumeButton_Click(object sender, RoutedEventArgs e)
        {
            Desktop desktop = ((Button)sender).DataContext as Desktop;
            LogWriter.WriteLog(Level.INFO, "点击唤醒按钮" + desktop.Ip);
            _refreshTimer.Stop();
            refreshButton.IsEnabled = false;
            // Used for request failures and for replies that are neither success nor carry
            // vm_status.
            Action failureAction = () =>
            {
                desktop.Loading = false;
                _refreshTimer.Start();
                showWarningText(Properties.Resources.connect_failed);
                refreshButton.IsEnabled = true;
            };
            desktop.Loading = true;
            HttpWorker.GetWorker().DesktopAction(desktop.Id, "resume", delegate(IAsyncResult result)
            {
                this.Dispatcher.Invoke(() =>
                {
                    HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                    if (hrp.Status.Contains("success"))
                    {
                        // A one-shot poll after 15000 ms, re-armed by detectDesktopActive until
                        // the desktop is active or polling gives up.
                        desktop.Timer = new System.Threading.Timer(new TimerCallback(detectDesktopActive), desktop, REFRESH_INTERVAL_SHORT, Timeout.Infinite);
                    }
                    else if (hrp.Data.ContainsKey("vm_status"))
                    {
                        desktop.Loading = false;
                        _refreshTimer.Start();
                        refreshButton.IsEnabled = true;
                        // A desktop already in the active state is shown to the user as resumed
                        // even though the server refused the action; only the log records it as a
                        // failure.
                        if (((string)hrp.Data["vm_status"]).ToLower() == "active")
                        {
                            showInfoText("唤醒桌面" + getDesktopNameInfo(desktop.Name) + "成功");
                            LogWriter.WriteLog(Level.WARN, "唤醒失败" + desktop.Ip + ",桌面状态已是active");
                        }
                        else
                        {
                            showWarningText("唤醒桌面" + getDesktopNameInfo(desktop.Name) + "失败, 请稍后重试");
                            LogWriter.WriteLog(Level.WARN, "唤醒失败" + desktop.Ip);
                        }
                    }
                    else
                    {
                        failureAction.Invoke();
                    }
                });
            }, failureAction);
        }

        private void ImageManageButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, "点击镜像管理按钮");
            // The image-management page comes from MainNavigationWindow rather than being created
            // here.
            this.NavigationService.Navigate(MainNavigationWindow.GetImageManagePage());
        }

        private void resetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, "点击修改密码按钮");
            this.NavigationService.Navigate(new ResetPasswordPage());
        }

        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Minimize();
        }

        private void settingButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the page tag and this navigation service to the shared settings helper.
            Utils.ConnectionSettingPage(DesktopListPage.TAG, this.NavigationService);
        }

        /// <summary>
        /// A manual refresh runs the same path as a timer tick, including reconnect and
        /// auto-connect.
        /// </summary>
        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, "点击刷新按钮");
            getDesktops();
        }

        private void logoutButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Logout(DesktopListPage.TAG, this.NavigationService);
        }

        private void shutdownButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Shutdown(DesktopListPage.TAG);
        }

        private void quitButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Quit(DesktopListPage.TAG);
        }

        private void bootPlaceButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, "点击课室开机按钮");
            this.NavigationService.Navigate(MainNavigationWindow.GetBootPlacePage());
        }

        /// <summary>
        /// Applies the terminal lock: switches lock mode, reloads this page if it is showing so the
        /// lock-dependent buttons update, reports the LOCKED state, and brings a minimized window
        /// back.
        /// </summary>
        private void terminalLocked()
        {
            Utils.SetLock();
            // Reloading reruns the visibility rules such as setSettingButtonVisibility against the
            // new lock mode.
            if (this.IsLoaded)
                this.NavigationService.Refresh();
            Terminal.updateTerminalState("LOCKED");

            if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
            {
                Application.Current.MainWindow.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Lifts the lock, reloads the page if it is showing, and reports UNLOCKED; unlike locking,
        /// it leaves the window state as it is.
        /// </summary>
        private void terminalUnlocked()
        {
            Utils.SetUnlock(true);
            if (this.IsLoaded)
                this.NavigationService.Refresh();
            Terminal.updateTerminalState("UNLOCKED");
        }

        // clear the data when user re-login
        public void DesktopClear()
        {
            // Called so a new login starts from an empty list with no pending reconnect and with
            // the next refresh treated as the first for auto-connect.
            _desktopList.Clear();
            _gatewayList.Clear();
            _isFirstRefresh = true;
            _reconnectDesktop = null;
            desktopCountTextBlock.Text = "0";
            // The same emptied list is rebound and its view refreshed so the ListView shows no old
            // rows.
            desktopListView.ItemsSource = _desktopList;
            CollectionViewSource.GetDefaultView(_desktopList).Refresh();
        }
    }
}
