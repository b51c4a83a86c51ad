/*
 * Lists images and image instances fetched from a server through HttpWorker, and lets the user
 * create instances, generate images, resume, connect, diagnose and delete instances. Every server
 * reply is handed to the UI thread with Dispatcher.Invoke before it touches the bound collections
 * or controls. Long operations are watched by polling: _imageListTimer watches for a generated
 * image named NewImageName, one-shot per-instance Timer objects watch for an instance becoming
 * active or disappearing, and _DeleteInstanceTimer asks the server every 10 s to delete failed
 * restore instances. This class only ever clears NewImageName and NewInstanceName, so their values
 * come from outside it, and they decide which image and instance get watched.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Telvador.Log;
using System.Diagnostics;
using Microsoft.Win32;

namespace Telvador
{
    public partial class ImageManagePage : Page
    {
        /// <summary>
        /// Written to the log when the page loads and passed to Utils.Quit and Utils.Shutdown.
        /// </summary>
        private const string TAG = "create image page";

        private ObservableCollection<Image> _imageList;         //镜像列表
        private ObservableCollection<Desktop> _instanceList;    //镜像实例列表
        /// <summary>
        /// Rebuilt on every instance refresh; instanceConnect only ever uses the first entry.
        /// </summary>
        private List<Gateway> _gatewayList = null;              //网关列表
        /// <summary>
        /// Maps a flavor id to a display text built from its vcpu, ram and disk values in
        /// getImages.
        /// </summary>
        private Dictionary<string, string> _flavorDict;         //镜像规格映射
        /// <summary>
        /// Maps a network id to its name; both dictionaries are handed to CreateImageBox.
        /// </summary>
        private Dictionary<string, string> _networkDict;        //镜像网络映射

        /// <summary>
        /// Its Elapsed handler runs on a thread-pool thread, so the two polling methods it calls do
        /// their UI work through Dispatcher.Invoke. It keeps firing until resetImageListTimer stops
        /// it.
        /// </summary>
        private System.Timers.Timer _imageListTimer;            //生成镜像后，查询镜像状态的定时器
        /// <summary>
        /// Counts replies handled by detectImageActive; above 20 the generation is reported as
        /// failed, which with one 15 s tick and then 30 s ticks comes to roughly 15 + 20 × 30 = 615
        /// s.
        /// </summary>
        private int _imageListTimerCount = 0;                   //生成镜像后，查询镜像状态的计数器
        /// <summary>
        /// Used from the second image-watch reply onward.
        /// </summary>
        private const int REFRESH_INTERVAL_LONG = 30000;        //生成镜像检测间隔
        /// <summary>
        /// First image-watch tick, and the delay before the first availability check of a new or
        /// resumed instance.
        /// </summary>
        private const int REFRESH_INTERVAL_SHORT = 15000;       //创建镜像和启动镜像检测间隔


        //任务：定时删除还原失败的镜像实例
        private System.Timers.Timer _DeleteInstanceTimer;       


        /// <summary>
        /// Bound through DataContext = this; being observable, clearing and refilling it updates
        /// the view, which is why it is only changed inside Dispatcher.Invoke callbacks.
        /// </summary>
        public ObservableCollection<Image> ImageList
        {
            get
            {
                return _imageList;
            }

        }

        /// <summary>
        /// The instance list shown on the page; getImageInstances rebuilds it, but keeps the
        /// objects of instances still being checked so their timers and loading state survive.
        /// </summary>
        public ObservableCollection<Desktop> InstanceList
        {
            get
            {
                return _instanceList;
            }

        }

        /// <summary>
        /// Name of the instance that getImageInstances marks as loading and checks for
        /// availability; detectDesktopActive clears it once a checked instance becomes active.
        /// </summary>
        public string NewInstanceName
        {
            get;
            set;
        }

        /// <summary>
        /// When true, detectDesktopActive connects to the instance named NewInstanceName as soon as
        /// it is active, then sets this back to false so it connects only once.
        /// </summary>
        public bool AutoConnectNewInstance
        {
            get;
            set;
        }

        /// <summary>
        /// Non-null means an image generation is being watched; Page_Loaded, getImages and
        /// diagnoseDesktop restart the image watch only while it is set.
        /// </summary>
        public string NewImageName
        {
            get;
            set;
        }



        /// <summary>
        /// Builds empty collections and both timers; nothing is fetched until Page_Loaded.
        /// </summary>
        public ImageManagePage()
        {
            this.InitializeComponent();

            Utils.SetLogo(logoImage);
            Utils.SetTitle(titleLabel);
            Utils.SetBackground(grid);

            // Stays disabled until the first getImages reply arrives, so the create dialog never
            // opens with empty image, flavor and network data.
            createImageButton.IsEnabled = false;

            // Refreshes the page on a display change so it is laid out again for the new screen
            // size; skipped while the page is not shown.
            SystemEvents.DisplaySettingsChanged += (sender, e) =>
            {
                if (this.IsLoaded)
                {
                    this.NavigationService.Refresh();
                }
            };

            _imageList = new System.Collections.ObjectModel.ObservableCollection<Image>();
            _instanceList = new System.Collections.ObjectModel.ObservableCollection<Desktop>();
            _flavorDict = new Dictionary<string, string>();
            _networkDict = new Dictionary<string, string>();
            _gatewayList = new List<Gateway>();


            // A new System.Timers.Timer starts disabled and repeats once enabled, so this only
            // prepares the image watch.
            _imageListTimer = new System.Timers.Timer(REFRESH_INTERVAL_SHORT);
            _imageListTimer.Elapsed += (sender, e) =>
            {
                this.detectImageActive();
                this.getImageInstances();
            };

            // Stays stopped until Page_Loaded.
            _DeleteInstanceTimer = new System.Timers.Timer(10000);
            _DeleteInstanceTimer.Elapsed += (sender, e) =>
            {
                this.deleteInstance();
            };


            // Sets the short interval, zeroes the counter and clears NewImageName, so the page
            // starts with no generation being watched.
            this.resetImageListTimer();

            // Lets the XAML bind to ImageList, InstanceList and the other public properties of
            // this page.
            this.DataContext = this;
        }

        /// <summary>
        /// Runs each time the page is shown, including on return from the remote desktop page, so
        /// both lists are fetched again every time.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LogWriter.WriteLog(Level.INFO, TAG);

            Utils.SetQuitAndMinimizeButtonVisibility(quitButton, minimizeButton);
            Utils.SetShutdownButtonVisibility(shutdownButton);

            ScreenUtils.SetPageSizeFitScreen(this);

            // The two requests are independent, so their replies may arrive in either order.
            this.getImages();
            this.getImageInstances();
            _DeleteInstanceTimer.Start();

            // 镜像生成中离开界面时只暂停了检测，重新显示时继续检测
            if (this.NewImageName != null)
            {
                _imageListTimer.Start();
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Only pauses the image watch. NewImageName stays, so Page_Loaded resumes it.
            _imageListTimer.Stop();
        }


        //从服务端获取镜像列表
        private void getImages()
        {
            // The first lambda handles a reply and the second a connection failure; the reply is
            // marshalled to the UI thread before any collection changes.
            HttpWorker.GetWorker().GetImages(result => this.Dispatcher.Invoke(new Action(() =>
            {
                // Enabled on any reply, even one that carries none of the three lists.
                createImageButton.IsEnabled = true;

                HttpResponseParam param = HttpWorker.GetResponseParam(result);

                // Each of the three sections is optional; a missing key leaves that collection as
                // it was.
                if (param.Data.ContainsKey("image_list"))
                {
                    ArrayList imageList = (ArrayList)param.Data["image_list"];
                    _imageList.Clear();

                    bool newImageExist = false;

                    foreach (Image image in Image.GetImageList(imageList))
                    {
                        //新生成的镜像，在镜像列表中查询
                        if (image.Name == this.NewImageName)
                        {
                            newImageExist = true;
                        }
                        _imageList.Add(image);
                    }
                    // If the generated image is not listed yet, the watch is (re)started so
                    // detectImageActive keeps looking for it.
                    if (!newImageExist && this.NewImageName != null)
                    {
                        _imageListTimer.Start();
                    }
                }

                if (param.Data.ContainsKey("flavor_list"))
                {
                    _flavorDict.Clear();
                    ArrayList flavorList = (ArrayList)param.Data["flavor_list"];


                    // Each flavor needs string id and int vcpu, ram and disk; for example vcpu 2,
                    // ram 4096, disk 40 gives "2CPU | 4096MB RAM| 40GB DISK". Dictionary.Add
                    // throws on a repeated id.
                    foreach (var item in flavorList)
                    {
                        Dictionary<string, object> flavor = item as Dictionary<string, object>;

                        var id = ((string)flavor["id"]);
                        var vcpu = ((int)flavor["vcpu"]).ToString();
                        var ram = ((int)flavor["ram"]).ToString();
                        var disk = ((int)flavor["disk"]).ToString();

                        var name = string.Format("{0}CPU | {1}MB RAM| {2}GB DISK", vcpu, ram, disk);

                        _flavorDict.Add(id, name);
                    }
                }

                if (param.Data.ContainsKey("network_list"))
                {
                    _networkDict.Clear();
                    ArrayList networkList = (ArrayList)param.Data["network_list"];

                    // Each network entry needs string id and name; Dictionary.Add throws on a
                    // repeated id.
                    foreach (var item in networkList)
                    {
                        Dictionary<string, object> network = item as Dictionary<string, object>;

                        var id = ((string)network["id"]);
                        var name = ((string)network["name"]);

                        _networkDict.Add(id, name);
                    }
                }

            })), () =>
            {
                this.showWarningText(Properties.Resources.connect_failed);
            });

        }

        //从服务端获取镜像实例列表
        private void getImageInstances()
        {
            // Called from the UI, from the image-watch timer thread and from other replies; all
            // list changes happen in the Dispatcher.Invoke callback.
            HttpWorker.GetWorker().GetImageInstances(result => this.Dispatcher.Invoke(new Action(() =>
            {
                // Cleared before the reply is read, so a reply without gateway_list leaves no
                // gateway and instanceConnect then passes null.
                _gatewayList.Clear();

                HttpResponseParam param = HttpWorker.GetResponseParam(result);
                if (param.Data.ContainsKey("instance_list"))
                {
                    ArrayList list = (ArrayList)param.Data["instance_list"];
                    // Snapshot of the current objects, taken before the clear, so an instance
                    // already under an availability check can be found and kept.
                    List<Desktop> oldInstanceList = new List<Desktop>(_instanceList);
                    _instanceList.Clear();

                    foreach (Desktop desktop in Desktop.GetDesktopList(list))
                    {
                        // Only the instance named NewInstanceName gets a loading state and a
                        // one-shot availability check, due after 15 s. detectDesktopActive
                        // reschedules it. While an earlier check is still loading, its object is
                        // kept in the list, so a refresh starts no second check.
                        if (this.NewInstanceName == desktop.Name)   //新建的实例，显示加载图片,并自动检测可用性
                        {
                            Desktop detecting = oldInstanceList.Find(item => item.Id == desktop.Id && item.Loading);
                            if (detecting != null)
                            {
                                _instanceList.Add(detecting);
                                continue;
                            }
                            desktop.Loading = true;
                            // Timeout.Infinite as the period makes this a one-shot timer;
                            // detectDesktopActive re-arms it with Change.
                            desktop.Timer = new Timer(detectDesktopActive, desktop, REFRESH_INTERVAL_SHORT, Timeout.Infinite);
                        }

                        _instanceList.Add(desktop);
                    }
                }
                // Gateways are replaced only when the reply carries them.
                if (param.Data.ContainsKey("gateway_list"))
                {
                    ArrayList gatewayList = (ArrayList)param.Data["gateway_list"];
                    _gatewayList.AddRange(Gateway.GetGatewayList(gatewayList));

                }
            })), () =>
            {
                this.showWarningText(Properties.Resources.connect_failed);
            });
        }


        //创建镜像按钮
        private void createImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the quota check is in flight so repeated clicks do not send more
            // checks; both callbacks enable it again.
            createImageButton.IsEnabled = false;
            string role = HttpWorker.GetWorker().User.Role;

            Action failureCondition = () =>
            {
                LogWriter.WriteLog(Level.INFO, "获取镜像数失败" + HttpWorker.GetWorker().User.Username);
                createImageButton.IsEnabled = true;
                return;
            };
            HttpWorker.GetWorker().CheckImageNumber(result => this.Dispatcher.Invoke(new Action(() =>
            {
                createImageButton.IsEnabled = true;
                HttpResponseParam param = HttpWorker.GetResponseParam(result);

                // A reply that is not a success or lacks check_result only re-enables the button,
                // with no message.
                if (param.Status.Contains("success") && param.Data.ContainsKey("check_result"))
                {
                    // Zero stops here with a warning; any other value lets the create dialog open.
                    int check_result = (int)param.Data["check_result"];
                    if (check_result == 0) {
                        showWarningText("当前用户创建镜像数已超过最大限制");
                        createImageButton.IsEnabled = true;
                        return;
                    }

                    // Opens the dialog with no preselected image; on a true result the refresh is
                    // what gives the instance named NewInstanceName its loading state and
                    // availability check.
                    bool? dialogResult = this.showCreateImageBox();
                    if (dialogResult == true)
                    {
                        showInfoText("正在创建镜像实例" + this.NewInstanceName + "，创建成功之后请手动连接！");
                        this.getImageInstances();
                    }

                }
            })),failureCondition);            
        }

        //双击镜像列表，创建镜像实例
        private void imageListItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The double-clicked item's Image is preselected in the dialog; the rest matches the
            // create button, minus the quota check.
            Image image = (sender as ListViewItem).DataContext as Image;

            bool? result = this.showCreateImageBox(image.Id);
            if (result == true)
            {
                this.showInfoText("正在创建镜像实例" + this.NewInstanceName);
                this.getImageInstances();
            }
        }


        //根据镜像id创建镜像实例
        private bool? showCreateImageBox(string imageId = null)
        {
            // Gives the dialog a list copy of the images made by ToList, the current flavor and
            // network dictionaries, a separate copy of the flavor dictionary in FlavorDictALL, and
            // this page.
            CreateImageBox dialog = new CreateImageBox();
            dialog.SetImageList(_imageList.ToList());
            dialog.FlavorDict = _flavorDict;
            dialog.NetworkDict = _networkDict;
            dialog.FlavorDictALL = new Dictionary<string, string>(_flavorDict);
            dialog.ImageManagePage = this;

            if (imageId != null)
            {
                dialog.SetSelectedImage(imageId);
            }

            // Modal; true, false or null comes back from the dialog, and callers act only on true.
            return dialog.ShowDialog();
        }


        //连接镜像实例
        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            // The row's Desktop comes from the button's DataContext.
            Desktop desktop = (sender as Button).DataContext as Desktop;
            instanceConnect(desktop);
        }

        //连接镜像实例(双击实例列表)
        private void instanceListItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Desktop desktop = (sender as ListViewItem).DataContext as Desktop;
            instanceConnect(desktop);
        }


        //连接镜像实例
        private void instanceConnect(Desktop desktop)
        {

            // Ignored while the page is not shown, while the instance is inactive or snapshoting,
            // or when it already reports itself connected.
            if (!this.IsLoaded || desktop.Status == "inactive" || desktop.Status == "snapshoting" || desktop.IsConnected())
            {
                return;
            }

            // Only one session at a time: any running TelvadorSpiceClient process or any process
            // tracked by MstscRdp blocks a new connection.
            Process[] processes = Process.GetProcessesByName("TelvadorSpiceClient");

            if (MstscRdp.RunningProcesses.Count > 0 || processes.Length > 0)
            {
                this.showWarningText("存在其他桌面正在连接，请断开后再试");
                return;
            }

            // Any other listed instance that is connected also blocks; the message tells an
            // established SPICE or mstsc session apart from one still connecting.
            foreach (var item in _instanceList)
            {
                if (item.IsConnected())
                {
                    if (item.IsSpiceConnected || item.IsMstscConnected)
                    {
                        this.showWarningText("桌面" + item.Name + "已经连接，请断开后再试");
                    }
                    else
                    {
                        this.showWarningText("桌面" + item.Name + "正在连接，请耐心等待");
                    }
                    return;

                }
            }

            LogWriter.WriteLog(Level.INFO, "点击连接桌面" + desktop.Ip);
            // Loading is cleared again by the connected or disconnected handler.
            desktop.Loading = true;
            // Handlers are attached right after ClearEventHandler, so each connect attempt adds
            // them to a fresh slate.
            desktop.ClearEventHandler();
            desktop.Connected += connected;
            desktop.Disconnected += new DisconnectedEventHandler(disconnected);

            // The first gateway from the last instance refresh is used; with none, Connect gets
            // null.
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
        /// Raised by the Desktop after Connect succeeds.
        /// </summary>
        private void connected(object sender, ConnectedEventArgs e)
        {
            Desktop desktop = sender as Desktop;

            desktop.Loading = false;

            // Only an embedded RDP connection moves to the remote desktop page, which hosts its
            // control. Handlers are detached only there, so SPICE and mstsc sessions keep
            // reporting disconnects to this page.
            if (desktop.GetConnectProtocol() == Protocol.RDP)
            {
                // Restores the window from minimized so the remote desktop page is visible; it is
                // maximized, not returned to normal size.
                if (App.Current.MainWindow.WindowState == System.Windows.WindowState.Minimized)
                {
                    App.Current.MainWindow.WindowState = System.Windows.WindowState.Maximized;
                }
                this.NavigationService.Navigate(MainNavigationWindow.CreateRemoteDesktopPage(desktop));

                // Tells the remote desktop page to come back to this page.
                MainNavigationWindow.SetRemoteDesktopPageBackPage(this);
                // Delegates compare equal by target and method, so removing a newly created
                // handler for the same method detaches the one attached in instanceConnect.
                desktop.Connected -= connected;
                desktop.Disconnected -= new DisconnectedEventHandler(disconnected);

            }


            LogWriter.WriteLog(Level.INFO, "镜像实例连接成功" + e.IP + " " + desktop.GetConnectProtocol().ToString());


        }

        /// <summary>
        /// Raised by the Desktop when its session ends or fails.
        /// </summary>
        void disconnected(object sender, DisconnectedEventArgs e)
        {
            (sender as Desktop).Loading = false;

            // Network data is gathered and posted on its own thread, and only when
            // ConfigUtil.IsCheckNetwork is set, so the UI thread is not held up.
            new Thread(() =>
            {
                if (ConfigUtil.IsCheckNetwork)
                {
                    NetworkManager.GetManager().GatherAndPostNetworkInfo(e.IP, e.DisconnectReason);
                }
            }
            ).Start();

            LogWriter.WriteLog(Level.ERROR, "镜像实例断开连接，" + e.DisconnectReason);

            this.showWarningText("镜像实例断开连接,请重启镜像实例后再试");

        }


        //刷新按钮
        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Both lists are fetched again; the replies may arrive in either order.
            this.getImageInstances();
            this.getImages();
        }


        //生成镜像按钮
        private void generateImageButton_Click(object sender, RoutedEventArgs e)
        {
            // GenerateImageBox gets the instance's id and name and this page.
            Desktop desktop = (sender as Button).DataContext as Desktop;
            GenerateImageBox generateBox = new GenerateImageBox(desktop.Id, desktop.Name);
            generateBox.ImageManagePage = this;

            bool? result = generateBox.ShowDialog();
            if (result == true)
            {
                this.showInfoText("正在生成镜像，请等待几分钟");
                // Starts the image watch; detectImageActive then polls for the image named
                // NewImageName.
                _imageListTimer.Start();

                // Refreshes the instances so the instance's changed status shows.
                this.getImageInstances();
            }

        }


        /// <summary>
        /// 删除还原失败的镜像实例
        /// </summary>
        private void deleteInstance()
        {   

            HttpWorker.GetWorker().DeleteSnapshotInstance(result =>
                this.Dispatcher.Invoke(new Action(() =>
                {
                    HttpResponseParam param = HttpWorker.GetResponseParam(result);

                    if (param.Status.Contains("success"))
                    {

                        if (param.Data.ContainsKey("count"))
                        {
                            var count = (int)param.Data["count"];
                            if (count > 0)
                            {
                                this.showInfoText("正在删除镜像实例");
                                //更新镜像实例列表
                                this.getImageInstances();
                                LogWriter.WriteLog(Level.INFO, "删除镜像实例数目：" + count);
                            }
                            if (count == 0)
                            {
                                LogWriter.WriteLog(Level.INFO, "无需删除镜像实例");
                                return;
                            }
                        }
                    }
                    else
                    {
                        this.showWarningText("删除镜像实例失败");
                        LogWriter.WriteLog(Level.ERROR, "删除镜像实例失败");
                    }
                })),
                () =>
                {
                    this.showWarningText(Properties.Resources.connect_failed);
                }
            );
        }



        //不断检测镜像是否可用
        private void detectImageActive()
        {
            // Reports the failure, then resetImageListTimer stops the watch and clears
            // NewImageName; it is also used when the request itself fails.
            Action failureAction = () =>
            {
                LogWriter.WriteLog(Level.INFO, "生成镜像失败" + this.NewImageName);
                this.showWarningText("生成镜像" + this.NewImageName + "失败");

                this.resetImageListTimer();
            };


            HttpWorker.GetWorker().GetImages(result => this.Dispatcher.Invoke(new Action(() =>
            {

                HttpResponseParam param = HttpWorker.GetResponseParam(result);

                bool newImageExist = false;
                if (param.Status.Contains("success") && param.Data.ContainsKey("image_list"))
                {
                    ArrayList imageList = (ArrayList)param.Data["image_list"];
                    // The list is rebuilt only from a successful reply; otherwise the current list
                    // stays.
                    _imageList.Clear();

                    foreach (Image image in Image.GetImageList(imageList))
                    {

                        _imageList.Add(image);

                        if (image.Name == this.NewImageName)
                        {
                            newImageExist = true;
                            if (image.Status == "active")
                            {
                                LogWriter.WriteLog(Level.INFO, "生成镜像成功" + image.Name);
                                showInfoText("生成镜像" + " " + image.Name + "成功");

                                // The instance list is fetched again so the instance used for the
                                // generation drops out of it.
                                getImageInstances(); //更新镜像实例列表，把实例从镜像实例列表中删除
                                resetImageListTimer();
                            }
                        }

                    }

                }

                // 检测已结束（如本次生成成功）时定时器已复位，不再改动间隔和计数
                if (this.NewImageName == null)
                {
                    return;
                }

                // Setting Interval on a running System.Timers.Timer restarts its countdown, so the
                // next tick comes 30 s after this reply.
                _imageListTimer.Interval = REFRESH_INTERVAL_LONG;
                _imageListTimerCount++;

                //检测不到新生成的镜像，失败
                if (!newImageExist && _imageListTimerCount > 1)
                {
                    failureAction();
                    return;
                }

                //超时，失败
                if (_imageListTimerCount > 20 || param.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    failureAction();
                }

            })), failureAction);
        }


        /// <summary>
        /// Ends the image watch, used at construction and when a generation succeeds or fails. Stop
        /// comes before the interval change so a running countdown is not restarted by it.
        /// </summary>
        private void resetImageListTimer()
        {
            _imageListTimer.Stop();
            _imageListTimer.Interval = REFRESH_INTERVAL_SHORT;
            _imageListTimerCount = 0;

            // Clearing the name is what keeps Page_Loaded, getImages and diagnoseDesktop from
            // restarting the watch.
            NewImageName = null;
        }


        /// <summary>
        /// 唤醒镜像实例
        /// </summary>
        private void resumeButton_Click(object sender, RoutedEventArgs e)
        {
            Desktop desktop = (sender as Button).DataContext as Desktop;
            LogWriter.WriteLog(Level.INFO, "点击启动按钮" + desktop.Ip);

            Action failureAction = () =>
            {
                LogWriter.WriteLog(Level.ERROR, "启动失败" + desktop.Ip);

                desktop.Loading = false;


                showWarningText(Properties.Resources.connect_failed);
            };

            desktop.Loading = true;
            string action = "resume";
            HttpWorker.GetWorker().DesktopAction(desktop.Id, action, result => this.Dispatcher.Invoke(new Action(() =>
            {

                HttpResponseParam param = HttpWorker.GetResponseParam(result);
                if (param.Status.Contains("success"))
                {
                    // The same check as for a new instance; detectDesktopActive keeps rescheduling
                    // it.
                    desktop.Timer = new Timer(detectDesktopActive, desktop, REFRESH_INTERVAL_SHORT, Timeout.Infinite);

                    // Refresh stays disabled so a list rebuild does not replace the instance
                    // object while it is being checked; detectDesktopActive enables it again.
                    refreshButton.IsEnabled = false;
                }
                else if (param.Data.ContainsKey("vm_status"))
                {
                    desktop.Loading = false;
                    // Compared in lower case, so "ACTIVE" and "active" both count as active.
                    string desktop_status = ((string)param.Data["vm_status"]).ToLower();
                    if (desktop_status == "active")
                    {
                        showInfoText("启动实例" + desktop.Name + "成功");
                        LogWriter.WriteLog(Level.ERROR, "启动失败" + desktop.Ip + ",桌面状态已是active");
                        desktop.Status = desktop_status;
                    }
                    else
                    {
                        showWarningText("启动实例" + desktop.Name + "失败, 请稍后重试");
                        LogWriter.WriteLog(Level.ERROR, "启动失败" + desktop.Ip);
                    }
                }
                else
                {
                    failureAction();
                }
            })), failureAction);
        }


        //不断检测镜像实例是否可用
        private void detectDesktopActive(object sender)
        {
            Desktop currentDesktop = sender as Desktop;

            // Resets the count, clears loading, disposes the timer and re-enables refresh, so the
            // instance can be checked again later.
            Action failureAction = () =>
            {
                LogWriter.WriteLog(Level.INFO, "启动实例失败" + currentDesktop.Ip);
                currentDesktop.TimerCount = 0;
                currentDesktop.Loading = false;
                currentDesktop.Timer.Dispose();

                refreshButton.IsEnabled = true;
                showWarningText("启动实例" + currentDesktop.Name + "失败, 请稍后重试.");
            };

            HttpWorker.GetWorker().GetImageInstances(result => this.Dispatcher.Invoke(new Action(() =>
            {
                HttpResponseParam param = HttpWorker.GetResponseParam(result);
                if (param.Status.Contains("success") && param.Data.ContainsKey("instance_list"))
                {
                    ArrayList list = (ArrayList)param.Data["instance_list"];

                    foreach (Desktop desktop in Desktop.GetDesktopList(list))
                    {
                        if (desktop.Id == currentDesktop.Id && currentDesktop.Loading && desktop.Status == "active")
                        {
                            LogWriter.WriteLog(Level.INFO, "启动实例成功" + currentDesktop.Ip);

                            showInfoText("启动实例" + " " + currentDesktop.Name + "成功，请手动连接实例！");

                            currentDesktop.Loading = false;
                            currentDesktop.Status = desktop.Status;
                            currentDesktop.Ip = (desktop.Ip);
                            currentDesktop.SpiceConsoleUrl = desktop.SpiceConsoleUrl;
                            currentDesktop.Timer.Dispose();

                            refreshButton.IsEnabled = true;

                            // The flags are cleared before connecting so the automatic connect
                            // happens only once.
                            if (currentDesktop.Name == this.NewInstanceName && AutoConnectNewInstance)
                            {
                                AutoConnectNewInstance = false;
                                this.NewInstanceName = null;
                                this.instanceConnect(currentDesktop);
                            }

                            this.NewInstanceName = null;
                            return;
                        }
                    }
                }

                // Each reply without a match counts; failure comes on the 16th, at about 15 + 15 ×
                // 5 = 90 s after the start.
                currentDesktop.TimerCount++;

                //超时，失败
                if (currentDesktop.TimerCount > 15 || param.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    failureAction();
                    return;
                }

                //重启定时器
                if (currentDesktop.Timer != null)
                {
                    // Re-arms the one-shot timer for another check in 5 s; it is skipped when the
                    // timer was never set.
                    currentDesktop.Timer.Change(5000, Timeout.Infinite);
                }

            })), failureAction);
        }


        //删除镜像实例
        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {

            // Deletion is requested at once; on success a one-shot check for the instance's
            // removal starts 5 s later.
            Desktop desktop = (sender as Button).DataContext as Desktop;

            HttpWorker.GetWorker().DeleteImageInstance(desktop.Id, result =>
                this.Dispatcher.Invoke(new Action(() =>
                {
                    HttpResponseParam param = HttpWorker.GetResponseParam(result);

                    if (param.Status.Contains("success"))
                    {
                        //启动定时器
                        desktop.Timer = new Timer(detectDesktopDeleted, desktop, 5000, Timeout.Infinite);

                        desktop.Loading = true;
                        showInfoText("正在删除镜像实例" + desktop.Name);

                    }
                    else
                    {
                        showWarningText("删除镜像实例" + desktop.Name + "失败");
                    }
                })),
                () =>
                {
                    this.showWarningText(Properties.Resources.connect_failed);
                }
            );
        }


        //不断检测镜像实例是否删除
        private void detectDesktopDeleted(object sender)
        {
            Desktop currentDesktop = sender as Desktop;

            // Reports the failure, disposes the timer and resets the count and loading state, so
            // the instance can be deleted again.
            Action failureAction = () =>
            {
                LogWriter.WriteLog(Level.ERROR, "镜像实例删除失败" + currentDesktop.Name);
                showWarningText("删除镜像实例" + currentDesktop.Name + "失败");
                currentDesktop.Timer.Dispose();

                currentDesktop.TimerCount = 0;
                currentDesktop.Loading = false;
            };

            HttpWorker.GetWorker().GetImageInstances(result => this.Dispatcher.Invoke(new Action(() =>
            {
                HttpResponseParam param = HttpWorker.GetResponseParam(result);
                if (param.Status.Contains("success") && param.Data.ContainsKey("instance_list"))
                {
                    ArrayList list = (ArrayList)param.Data["instance_list"];

                    foreach (Desktop desktop in Desktop.GetDesktopList(list))
                    {
                        // Only the matching entry is handled; the status copy lets the row show
                        // the server's current state while the deletion goes on.
                        if (desktop.Id == currentDesktop.Id)
                        {
                            currentDesktop.Status = desktop.Status;

                            currentDesktop.TimerCount++;
                            //超时，失败
                            if (currentDesktop.TimerCount > 15 || param.StatusCode != System.Net.HttpStatusCode.OK)
                            {
                                failureAction();
                                return;

                            }

                            //重启定时器
                            if (currentDesktop.Timer != null)
                            {
                                currentDesktop.Timer.Change(5000, Timeout.Infinite);
                            }

                            return;
                        }
                    }
                    //镜像实例不存在，释放定时器
                    currentDesktop.Timer.Dispose();
                    showInfoText("删除镜像实例" + currentDesktop.Name + "成功");
                    this.getImageInstances();
                }
                else
                {
                    failureAction();
                }
            })), failureAction);
        }

      

        private void diagnoseDesktop(Desktop desktop)
        {
            // Image polling pauses during diagnosis. Every reply restarts it, but only while an
            // image generation is pending.
            this._imageListTimer.Stop();

            refreshButton.IsEnabled = false;
            desktop.Loading = true;

            // Run before any result dialog opens, so the row and refresh button are usable again
            // while it is shown.
            Action restorePage = () =>
            {
                desktop.Loading = false;
                refreshButton.IsEnabled = true;
                if (this.NewImageName != null)
                {
                    this._imageListTimer.Start();
                }
            };
            Action failureAction = () =>
            {
                restorePage();
                showWarningText(Properties.Resources.connect_failed);
            };
            // Sends the diagnose action. Both a success and a refusal whose action is not
            // "diagnose" read origin_state, desktop_state and info, classify them, log the result,
            // refresh the instances and show it in DiagnoseTipsBox. A refusal whose action is
            // "diagnose", or a connection failure, only restores the page and warns.
            var action = "diagnose";
            HttpWorker.GetWorker().DesktopAction(desktop.Id, action, result => this.Dispatcher.Invoke(new Action(() =>
            {
                HttpResponseParam param = HttpWorker.GetResponseParam(result);
                if (param.Status.Contains("success"))
                {
                    DiagnoseTipsBox diagnoseTipsBox = new DiagnoseTipsBox(this);
                    var origin_desktop_state = (string)param.Data["origin_state"];
                    var desktop_state = (string)param.Data["desktop_state"];
                    var info = (string)param.Data["info"];
                    var ret = classify_diagnose_result(origin_desktop_state, desktop_state, info);
                    LogWriter.WriteLog(Level.INFO, "诊断结果：" + ret["diagnose_result"] + "，诊断建议：" + ret["diagnose_suggestion"]);

                    this.getImageInstances();
                    restorePage();
                    diagnoseTipsBox.messageLabel1.Text = ret["diagnose_result"];
                    diagnoseTipsBox.messageLabel3.Text = ret["diagnose_suggestion"];

                    // Modal; in this branch nothing follows the dialog, whatever its result.
                    var dialogResult = diagnoseTipsBox.ShowDialog();
                    if (dialogResult == false)
                    {
                        return;
                    }
                }
                else if ((string)param.Data["action"] == "diagnose")
                {
                    failureAction();
                    return;
                }
                else
                {
                    DiagnoseTipsBox diagnoseTipsBox = new DiagnoseTipsBox(this);
                    var origin_desktop_state = (string)param.Data["origin_state"];
                    var desktop_state = (string)param.Data["desktop_state"];
                    var info = (string)param.Data["info"];
                    var ret = classify_diagnose_result(origin_desktop_state, desktop_state, info);
                    LogWriter.WriteLog(Level.INFO, "诊断结果：" + ret["diagnose_result"] + "，诊断建议：" + ret["diagnose_suggestion"]);

                    this.getImageInstances();
                    restorePage();
                    diagnoseTipsBox.messageLabel1.Text = ret["diagnose_result"];
                    diagnoseTipsBox.messageLabel3.Text = ret["diagnose_suggestion"];

                    // The error is logged only when this dialog does not return false.
                    var dialogResult = diagnoseTipsBox.ShowDialog();
                    if (dialogResult == false)
                    {
                        return;
                    }

                    LogWriter.WriteLog(Level.ERROR, "诊断失败 " + desktop.Ip);
                }
            })), failureAction);
        }

        /// <summary>
        /// Builds the result and suggestion texts from the state before and after diagnosis and the
        /// server's info string. Matches are exact and case-sensitive on the upper-case state
        /// names. For example origin "SHUTOFF", state "ACTIVE", info "ping success" gives the
        /// shut-off prefix followed by the changed-to-active text and the "usable" suggestion. A
        /// pairing that matches nothing leaves both texts empty, but both keys are always added.
        /// </summary>
        private Dictionary<string, string> classify_diagnose_result(string origin_desktop_state, string desktop_state, string info)
        {
            var diagnose_result = "";
            var diagnose_suggestion = "";
            Dictionary<string, string> Dictionary_result = new Dictionary<string, string>();
            var first_state_info = judge_diagnose_state_change_result(origin_desktop_state);

            if (desktop_state == "ACTIVE")
            {

                if (info == "ping success")
                {
                    diagnose_result = first_state_info + "诊断后更改为 激活";
                    diagnose_suggestion = "镜像实例可正常使用";
                }
                if (info == "desktop status reset active")
                {
                    diagnose_result = first_state_info + "诊断后更改为 激活";
                    diagnose_suggestion = "镜像实例虚机状态异常，已经重置状态，请尝试强制重启！";
                }
            }

            if (desktop_state == "ERROR")
            {
                if (info == "ping error")
                {
                    diagnose_result = first_state_info + "诊断后更改为 错误";
                    diagnose_suggestion = "镜像实例虚机状态正常，但网络不通。请联系管理员！";
                }
                if (info == "ip not exsit")
                {
                    diagnose_result = first_state_info + "诊断后更改为 错误";
                    diagnose_suggestion = "镜像实例虚机IP不存在，请联系管理员！";
                }
                if (info == "desktop status error")
                {
                    diagnose_result = first_state_info + "诊断后更改为 错误";
                    diagnose_suggestion = "镜像实例虚机状态异常，请联系管理员！";
                }
                if (info == "vm not exist")
                {
                    diagnose_result = first_state_info + "诊断后更改为 错误";
                    diagnose_suggestion = "镜像实例虚机已不存在，请联系管理员！";
                }
                if (info == "")
                {
                    diagnose_result = first_state_info + "诊断后更改为 错误";
                    diagnose_suggestion = "镜像实例虚机状态正常，但诊断过程出错。请尝试重新诊断或联系管理员！";
                }


            }

            // Suspended and shut-off states take no info into account.
            if (desktop_state == "SUSPENDED")
            {

                diagnose_result = first_state_info + "诊断后更改为 挂起";
                diagnose_suggestion = "镜像实例已经挂起，请尝试唤醒！";
            }

            if (desktop_state == "SHUTOFF")
            {

                diagnose_result = first_state_info + "诊断后更改为 关机";
                diagnose_suggestion = "镜像实例已经关机，请尝试唤醒！";
            }
            // Checked last, so info "exception" overrides any text chosen above; a state outside
            // the four cases leaves only the prefix and the "changed to" text with no state word.
            if (info == "exception")
            {
                var state_now = "诊断后更改为 ";
                switch (desktop_state)
                {
                    case "ACTIVE":
                        state_now += "激活";
                        break;
                    case "ERROR":
                        state_now += "错误";
                        break;
                    case "SUSPENDED":
                        state_now += "挂起";
                        break;
                    case "SHUTOFF":
                        state_now += "关机";
                        break;
                }
                diagnose_result = first_state_info + state_now;
                diagnose_suggestion = "诊断过程出错。请尝试重新诊断或联系管理员！";


            }

            Dictionary_result.Add("diagnose_result", diagnose_result);
            Dictionary_result.Add("diagnose_suggestion", diagnose_suggestion);
            return Dictionary_result;
        }

        /// <summary>
        /// Turns one of the four upper-case state names into the "original state" prefix; any other
        /// value gives an empty prefix.
        /// </summary>
        private string judge_diagnose_state_change_result(string origin_desktop_state)
        {
            string first_state_info = "";
            if (origin_desktop_state == "ACTIVE")
            {
                first_state_info = "镜像实例原状态为 激活，";

            }

            if (origin_desktop_state == "ERROR")
            {
                first_state_info = "镜像实例原状态为 错误，";

            }
            if (origin_desktop_state == "SUSPENDED")
            {
                first_state_info = "镜像实例原状态为 挂起，";
            }
            if (origin_desktop_state == "SHUTOFF")
            {
                first_state_info = "镜像实例原状态为 关机，";
            }

            return first_state_info;
        }



        #region infoTextBlock

        /// <summary>
        /// Shows a message on a translucent black background and fades text and border from opaque
        /// to transparent over 7 s. Starting a new animation replaces the running one, so the
        /// latest message always gets the full 7 s. It touches controls, so it belongs on the UI
        /// thread.
        /// </summary>
        private void showInfoText(string text)
        {
            this.infoTextBlock.Text = text;
            this.infoTextBlock.FontSize = 16;
            this.infoTextBlockBorder.Background = (Brush)(App.Current.Resources["TranslucentBlack"]);

            DoubleAnimation opacityAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            this.infoTextBlock.BeginAnimation(TextBlock.OpacityProperty, opacityAnimation);
            this.infoTextBlockBorder.BeginAnimation(TextBlock.OpacityProperty, opacityAnimation);
        }

        /// <summary>
        /// Same as showInfoText, but on the Purple background used for warnings.
        /// </summary>
        private void showWarningText(string text)
        {
            this.infoTextBlock.Text = text;
            this.infoTextBlock.FontSize = 16;
            this.infoTextBlockBorder.Background = (Brush)(App.Current.Resources["Purple"]);

            DoubleAnimation opacityAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            this.infoTextBlock.BeginAnimation(TextBlock.OpacityProperty, opacityAnimation);
            this.infoTextBlockBorder.BeginAnimation(TextBlock.OpacityProperty, opacityAnimation);
        }

        #endregion


        private void backButton_Click(object sender, RoutedEventArgs e)
        {

            // The cleanup timer stops when leaving by this button. Page_Unloaded pauses only the
            // image timer.
            _DeleteInstanceTimer.Stop();
            // Goes to the desktop list page; Page_Unloaded then pauses the image watch.
            this.NavigationService.Navigate(MainNavigationWindow.GetDesktopListPage());

        }

        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Minimize();
        }

        /// <summary>
        /// TAG is handed to Utils.Quit.
        /// </summary>
        private void quitButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.Quit(TAG);
        }

        

        private void shutdownButton_Click(object sender, RoutedEventArgs e)
        {
            // TAG is handed to Utils.Shutdown.
            Utils.Shutdown(TAG);
        }

        private void diagnoseButton_Click(object sender, RoutedEventArgs e)
        {
            // The row's Desktop comes from the button's DataContext, and its IP is logged before
            // diagnosis starts.
            Desktop desktop = (sender as Button).DataContext as Desktop;
            LogWriter.WriteLog(Level.INFO, "点击疑难诊断按钮 " + desktop.Ip);

            this.diagnoseDesktop(desktop);
        }

    }
}
