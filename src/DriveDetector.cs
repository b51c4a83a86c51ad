using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Telvador.Log;

namespace Telvador.DriveDetector
{
    public delegate void DriveDetectorEventHandler(object sender, DriveDetectorEventArgs e);

    public class DriveDetectorEventArgs : EventArgs
    {
        /// <summary>
        /// 盘符，如 "E:\"
        /// </summary>
        public string Drive;
    }

    /// <summary>
    /// 检测U盘等卷的插入和拔出：一个隐藏窗口接收 WM_DEVICECHANGE 消息
    /// </summary>
    public class DriveDetector : IDisposable
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_VOLUME = 2;

        // DEV_BROADCAST_HDR / DEV_BROADCAST_VOLUME 中字段的偏移
        private const int OFFSET_DEVICE_TYPE = 4;
        private const int OFFSET_UNIT_MASK = 12;

        public event DriveDetectorEventHandler DeviceArrived;
        public event DriveDetectorEventHandler DeviceRemoved;

        /// <summary>
        /// 接收设备消息的隐藏窗口
        /// </summary>
        public Form detectorWindow;

        public DriveDetector()
        {
            detectorWindow = new DetectorForm(this);
        }

        public void Dispose()
        {
            if (detectorWindow != null)
            {
                detectorWindow.Dispose();
            }
        }

        private void onDeviceChange(ref Message m)
        {
            int eventType = (int)m.WParam.ToInt64();
            if ((eventType != DBT_DEVICEARRIVAL && eventType != DBT_DEVICEREMOVECOMPLETE) || m.LParam == IntPtr.Zero)
            {
                return;
            }
            if (Marshal.ReadInt32(m.LParam, OFFSET_DEVICE_TYPE) != DBT_DEVTYP_VOLUME)
            {
                return;
            }
            int unitMask = Marshal.ReadInt32(m.LParam, OFFSET_UNIT_MASK);
            // 第 0 位是 A 盘，第 1 位是 B 盘，依此类推
            for (int i = 0; i < 26; i++)
            {
                if ((unitMask & (1 << i)) == 0)
                {
                    continue;
                }
                DriveDetectorEventArgs e = new DriveDetectorEventArgs();
                e.Drive = (char)('A' + i) + ":\\";
                DriveDetectorEventHandler handler = (eventType == DBT_DEVICEARRIVAL) ? DeviceArrived : DeviceRemoved;
                if (handler != null)
                {
                    try
                    {
                        handler(this, e);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.WriteLog(Level.ERROR, "处理设备事件异常: " + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// 不显示的窗口，构造时即创建句柄以接收广播的 WM_DEVICECHANGE
        /// </summary>
        private class DetectorForm : Form
        {
            private DriveDetector _detector;

            public DetectorForm(DriveDetector detector)
            {
                _detector = detector;
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.None;
                Size = new System.Drawing.Size(0, 0);
                CreateHandle();
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg == WM_DEVICECHANGE)
                {
                    _detector.onDeviceChange(ref m);
                }
            }
        }
    }
}
