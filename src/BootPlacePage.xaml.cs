using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telvador.Log;

using Microsoft.Win32;

namespace Telvador
{
    /// <summary>
    /// BootPlacePage.xaml 的交互逻辑
    /// 课室开机（管理员）：列出课室及其终端，网络唤醒课室内全部终端，或通知课室内全部终端关机
    /// </summary>
    public partial class BootPlacePage : Page
    {
        private const string TAG = "boot place page";

        // 网络唤醒魔术包发往广播地址的9端口
        private const int WAKE_ON_LAN_PORT = 9;

        private List<Terminal> _terminalList;   //当前选中课室的终端列表

        public BootPlacePage()
        {
            InitializeComponent();

            //System Settings
            Utils.SetTitle(titleLabel);
            Utils.SetLogo(logoImage);
            Utils.SetBackground(grid);

            // 显示分辨率变化时重新导航，使页面按新的屏幕大小重新布局。NavigationService只在页面加载后可用
            SystemEvents.DisplaySettingsChanged += (sender, e) =>
            {
                if (this.IsLoaded)
                    this.NavigationService.Refresh();
            };

            _terminalList = new List<Terminal>();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, BootPlacePage.TAG);

            ScreenUtils.SetPageSizeFitScreen(this);

            Utils.SetQuitAndMinimizeButtonVisibility(quitButton, minimizeButton);
            Utils.SetShutdownButtonVisibility(shutdownButton);

            // 每次进入页面都重新获取课室列表
            getPlaces();
        }

        /// <summary>
        /// 获取课室列表，重新选中之前选中的课室（不存在时选中第一个），选中后加载其终端
        /// </summary>
        private void getPlaces()
        {
            HttpWorker.GetWorker().GetPlaces((IAsyncResult result) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    HttpResponseParam hrp = HttpWorker.GetResponseParam(result);

                    if (hrp.Status == "success" && hrp.Data != null && hrp.Data.ContainsKey("place_list"))
                    {
                        string selectedPlace = placeComboBox.SelectedItem as string;

                        List<string> placeList = new List<string>();
                        foreach (Dictionary<string, object> place in (ArrayList)hrp.Data["place_list"])
                        {
                            if (place.ContainsKey("name"))
                            {
                                placeList.Add((string)place["name"]);
                            }
                        }

                        // 先清空选择（SelectionChanged随之清空终端列表），再更换列表，重新选中时会重新加载终端
                        placeComboBox.SelectedIndex = -1;
                        placeComboBox.ItemsSource = placeList;
                        if (selectedPlace != null && placeList.Contains(selectedPlace))
                        {
                            placeComboBox.SelectedItem = selectedPlace;
                        }
                        else if (placeList.Count > 0)
                        {
                            placeComboBox.SelectedIndex = 0;
                        }
                        else
                        {
                            showWarningText("暂无课室");
                        }
                    }
                    else
                    {
                        showWarningText(Properties.Resources.system_exception);
                    }
                });
            }, () =>
            {
                showWarningText(Properties.Resources.connect_failed);
            });
        }

        private void placeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 先清空终端列表，保证开机时不会唤醒其他课室的终端
            setTerminalList(new List<Terminal>());

            string place = placeComboBox.SelectedItem as string;
            if (place != null)
            {
                LogWriter.WriteLog(Level.INFO, "选择课室 " + place);
                getTerminals(place);
            }
        }

        /// <summary>
        /// 获取课室的终端列表
        /// </summary>
        private void getTerminals(string place)
        {
            HttpWorker.GetWorker().GetTerminals(place, (IAsyncResult result) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // 返回前已经选择了其他课室时，丢弃这个结果
                    if (place != (placeComboBox.SelectedItem as string))
                    {
                        return;
                    }

                    HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                    if (hrp.Status.Contains("success") && hrp.Data != null && hrp.Data.ContainsKey("terminal_list"))
                    {
                        setTerminalList(Terminal.GetTerminalList((ArrayList)hrp.Data["terminal_list"]));
                    }
                    else
                    {
                        LogWriter.WriteLog(Level.WARN, "获取课室终端列表失败 " + place);
                        showWarningText("获取课室" + place + "的终端列表失败");
                    }
                });
            }, () =>
            {
                showWarningText(Properties.Resources.connect_failed);
            });
        }

        private void setTerminalList(List<Terminal> terminalList)
        {
            _terminalList = terminalList;
            terminalListView.ItemsSource = _terminalList;
        }

        /// <summary>
        /// 课室开机：向课室内每台终端的MAC地址广播一个网络唤醒魔术包
        /// </summary>
        private void bootButton_Click(object sender, RoutedEventArgs e)
        {
            string place = placeComboBox.SelectedItem as string;
            LogWriter.WriteLog(Level.INFO, "点击课室开机按钮 " + place);

            if (place == null)
            {
                showWarningText("请选择课室");
                return;
            }
            if (_terminalList.Count == 0)
            {
                showWarningText("课室" + place + "没有终端");
                return;
            }

            int sentCount = 0;
            foreach (Terminal terminal in _terminalList)
            {
                try
                {
                    WakeOnLan.Send(terminal.Mac, new IPEndPoint(IPAddress.Broadcast, WAKE_ON_LAN_PORT));
                    sentCount++;
                    LogWriter.WriteLog(Level.INFO, "发送开机指令 " + terminal.Seat + " " + terminal.Mac);
                }
                catch (FormatException ex)
                {
                    LogWriter.WriteLog(Level.WARN, "终端MAC地址无效，跳过 " + terminal.Seat + " " + terminal.Mac + " " + ex.Message);
                }
                catch (Exception ex)
                {
                    LogWriter.WriteLog(Level.ERROR, "发送开机指令失败 " + terminal.Seat + " " + terminal.Mac + " " + ex.Message);
                }
            }

            LogWriter.WriteLog(Level.INFO, "课室" + place + "开机，共" + _terminalList.Count + "台终端，发送" + sentCount + "个开机指令");
            if (sentCount == _terminalList.Count)
            {
                showInfoText("已向课室" + place + "的" + sentCount + "台终端发送开机指令");
            }
            else
            {
                showWarningText("已向课室" + place + "的" + sentCount + "台终端发送开机指令，" + (_terminalList.Count - sentCount) + "台终端发送失败");
            }
        }

        /// <summary>
        /// 课室关机：确认后由服务端通知课室内全部终端关机
        /// </summary>
        private void shutdownPlaceButton_Click(object sender, RoutedEventArgs e)
        {
            string place = placeComboBox.SelectedItem as string;
            LogWriter.WriteLog(Level.INFO, "点击课室关机按钮 " + place);

            if (place == null)
            {
                showWarningText("请选择课室");
                return;
            }

            ShutdownBox box = new ShutdownBox();
            box.messageTextBlock.Text = "确定要关闭课室" + place + "的全部终端吗？";
            if (box.ShowDialog() != true)
            {
                return;
            }

            HttpWorker.GetWorker().ShutdownPlace(place, (IAsyncResult result) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    HttpResponseParam hrp = HttpWorker.GetResponseParam(result);
                    if (hrp.Status.Contains("success"))
                    {
                        LogWriter.WriteLog(Level.INFO, "课室关机指令发送成功 " + place);
                        showInfoText("已通知课室" + place + "的终端关机");
                    }
                    else
                    {
                        LogWriter.WriteLog(Level.WARN, "课室关机失败 " + place);
                        showWarningText("课室" + place + "关机失败");
                    }
                });
            }, () =>
            {
                showWarningText(Properties.Resources.connect_failed);
            });
        }

        /// <summary>
        /// 消息从完全显示到隐藏，渐隐7秒；新的消息重新开始渐隐
        /// </summary>
        private void showInfoText(string text)
        {
            infoTextBlock.Text = text;
            infoTextBlock.FontSize = 16;
            infoTextBlockBorder.Background = (Brush)Application.Current.Resources["TranslucentBlack"];
            DoubleAnimation da = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            infoTextBlock.BeginAnimation(OpacityProperty, da);
            infoTextBlockBorder.BeginAnimation(OpacityProperty, da);
        }

        /// <summary>
        /// 与showInfoText相同，只是背景颜色不同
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

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, "点击返回按钮");
            this.NavigationService.Navigate(MainNavigationWindow.GetDesktopListPage());
        }

        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Minimize();
        }

        private void quitButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Quit(BootPlacePage.TAG);
        }

        private void shutdownButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Shutdown(BootPlacePage.TAG);
        }
    }
}
