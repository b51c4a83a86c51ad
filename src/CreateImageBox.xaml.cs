using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telvador.Log;

namespace Telvador
{
    /// <summary>
    /// CreateImageBox.xaml 的交互逻辑
    /// 用选定的镜像、规格和网络创建镜像实例
    /// </summary>
    public partial class CreateImageBox : Window
    {
        // 规格的显示文字由ImageManagePage按"{0}CPU | {1}MB RAM| {2}GB DISK"生成，从中读回内存和磁盘大小
        private static readonly Regex FLAVOR_PATTERN = new Regex(@"(\d+)MB RAM\|\s*(\d+)GB DISK");

        private List<Image> _imageList;     //可选的镜像列表
        private string _selectedImageId;    //打开对话框时预选的镜像ID

        /// <summary>
        /// 当前可选的规格（规格ID -> 显示文字），选择镜像后从FlavorDictALL中筛选
        /// </summary>
        public Dictionary<string, string> FlavorDict
        {
            get;
            set;
        }

        /// <summary>
        /// 全部规格（规格ID -> 显示文字）
        /// </summary>
        public Dictionary<string, string> FlavorDictALL
        {
            get;
            set;
        }

        /// <summary>
        /// 可选的网络（网络ID -> 名称）
        /// </summary>
        public Dictionary<string, string> NetworkDict
        {
            get;
            set;
        }

        /// <summary>
        /// 镜像管理页面，创建成功后在其中记录新实例的名称和是否自动连接
        /// </summary>
        public ImageManagePage ImageManagePage
        {
            get;
            set;
        }

        public CreateImageBox()
        {
            InitializeComponent();
            this.Topmost = true;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.ResizeMode = ResizeMode.NoResize;

            _imageList = new List<Image>();

            nameTextBox.Focus();
        }

        public void SetImageList(List<Image> images)
        {
            _imageList = images ?? new List<Image>();
        }

        public void SetSelectedImage(string imageId)
        {
            _selectedImageId = imageId;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 属性在构造之后才赋值，所以在窗口加载时填充下拉框
            imageComboBox.ItemsSource = _imageList;
            setFlavorItems();

            if (NetworkDict != null)
            {
                networkComboBox.ItemsSource = NetworkDict;
                if (NetworkDict.Count > 0)
                {
                    networkComboBox.SelectedIndex = 0;
                }
            }

            // 预选镜像，SelectionChanged会按该镜像筛选规格
            if (_selectedImageId != null)
            {
                foreach (Image image in _imageList)
                {
                    if (image.Id == _selectedImageId)
                    {
                        imageComboBox.SelectedItem = image;
                        break;
                    }
                }
            }
        }

        private void imageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Image image = imageComboBox.SelectedItem as Image;
            if (image == null || FlavorDictALL == null)
            {
                return;
            }

            // 新建字典而不是在原字典上删减：调用者传入的FlavorDict就是镜像管理页面自己的规格字典
            Dictionary<string, string> flavorDict = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> flavor in FlavorDictALL)
            {
                Match match = FLAVOR_PATTERN.Match(flavor.Value);
                if (!match.Success)
                {
                    LogWriter.WriteLog(Level.WARN, "无法解析规格 " + flavor.Value);
                    continue;
                }

                // 镜像要求的最小内存单位为MB，最小磁盘单位为GB
                if (int.Parse(match.Groups[1].Value) >= image.MinRam && int.Parse(match.Groups[2].Value) >= image.MinDisk)
                {
                    flavorDict.Add(flavor.Key, flavor.Value);
                }
            }
            FlavorDict = flavorDict;
            setFlavorItems();

            if (FlavorDict.Count == 0)
            {
                showWarningText("没有满足该镜像要求的规格");
            }
        }

        //用FlavorDict填充规格下拉框，保留仍然可选的已选规格
        private void setFlavorItems()
        {
            string selectedFlavorId = flavorComboBox.SelectedValue as string;

            flavorComboBox.ItemsSource = FlavorDict;
            if (FlavorDict == null || FlavorDict.Count == 0)
            {
                return;
            }

            if (selectedFlavorId != null && FlavorDict.ContainsKey(selectedFlavorId))
            {
                flavorComboBox.SelectedValue = selectedFlavorId;
            }
            else
            {
                flavorComboBox.SelectedIndex = 0;
            }
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            string name = nameTextBox.Text.Trim();
            Image image = imageComboBox.SelectedItem as Image;
            string flavorId = flavorComboBox.SelectedValue as string;
            string networkId = networkComboBox.SelectedValue as string;

            if (String.IsNullOrEmpty(name))
            {
                showWarningText("请填写实例名称");
                nameTextBox.Focus();
                return;
            }
            if (image == null)
            {
                showWarningText("请选择镜像");
                return;
            }
            if (flavorId == null)
            {
                showWarningText("请选择规格");
                return;
            }
            if (networkId == null)
            {
                showWarningText("请选择网络");
                return;
            }

            bool autoConnect = autoConnectCheckBox.IsChecked == true;
            LogWriter.WriteLog(Level.INFO, "点击创建镜像实例 " + name + " 镜像:" + image.Id + " 规格:" + flavorId + " 网络:" + networkId);

            // 请求返回之前禁用确定按钮，避免重复提交
            confirmButton.IsEnabled = false;

            HttpWorker.GetWorker().LaunchImageInstance(name, image.Id, flavorId, networkId, result => this.Dispatcher.Invoke(new Action(() =>
            {
                // 对话框已经关闭（用户取消）时不再处理返回结果
                if (!this.IsVisible)
                {
                    return;
                }

                HttpResponseParam param = HttpWorker.GetResponseParam(result);

                if (param.Status.Contains("success"))
                {
                    LogWriter.WriteLog(Level.INFO, "提交创建镜像实例成功 " + name);

                    if (this.ImageManagePage != null)
                    {
                        this.ImageManagePage.NewInstanceName = name;
                        this.ImageManagePage.AutoConnectNewInstance = autoConnect;
                    }
                    this.DialogResult = true;
                }
                else
                {
                    LogWriter.WriteLog(Level.ERROR, "创建镜像实例失败 " + name + " " + param.Message);
                    confirmButton.IsEnabled = true;

                    if (!String.IsNullOrEmpty(param.Message))
                    {
                        showWarningText(param.Message);
                    }
                    else
                    {
                        showWarningText("创建镜像实例失败，请稍后重试");
                    }
                }
            })), () =>
            {
                confirmButton.IsEnabled = true;
                showWarningText(Properties.Resources.connect_failed);
            });
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        //显示警告文本
        private void showWarningText(string text)
        {
            warningTextBlock.Text = text;
            warningTextBlock.Background = (Brush)Application.Current.Resources["Purple"];
            DoubleAnimation animation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(7));
            warningTextBlock.BeginAnimation(TextBlock.OpacityProperty, animation);
        }
    }
}
