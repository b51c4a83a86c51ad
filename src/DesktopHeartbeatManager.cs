/*
 * Sends periodic heartbeat requests to the server for each connected desktop through one shared
 * timer. StartDesktopHeartbeat registers a desktop, sends at once and starts the timer if it is
 * idle. Each tick drops desktops that report not connected, posts a heartbeat for the rest, and
 * stops the timer once the list is empty. The list doubles as the lock shared by callers and the
 * timer thread.
 */
using Telvador.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvador
{
    /// <summary>
    /// 保持与用户链接的云桌面与服务端心跳
    /// </summary>
    public class DesktopHeartbeatManager
    {
        /// <summary>
        /// 心跳间隔5分钟，用户需要频繁操作虚机，不需要频繁发送心跳
        /// </summary>
        private const int HEARTBEAT_INTERVAL = 60 * 5 * 1000;

        private static DesktopHeartbeatManager _manager;

        private List<Desktop> _desktopList;

        private System.Timers.Timer _timer;

        private DesktopHeartbeatManager()
        {
            _desktopList = new List<Desktop>();
            // The interval is read once here from ConfigUtil, so InitializeConfigData must run
            // first; an unloaded value of 0 would be rejected by the Timer constructor.
            _timer = new System.Timers.Timer(ConfigUtil.DesktopHeartbeatInterval);
            _timer.AutoReset = true;
            _timer.Enabled = false;
            _timer.Elapsed += (sender, e) => { timerElapsed(); };
        }

        public static DesktopHeartbeatManager GetManager()
        {
            if (_manager == null)
            {
                _manager = new DesktopHeartbeatManager();
            }
            return _manager;
        }

        /// <summary>
        /// 开始云桌面的心跳发送
        /// </summary>
        public void StartDesktopHeartbeat(Desktop desktop)
        {
            // 与计时器线程互斥访问列表，避免计时器在新桌面加入后停止
            lock (_desktopList)
            {
                if (!_desktopList.Contains(desktop))
                {
                    _desktopList.Add(desktop);
                }

                // This check runs under the same lock that timerElapsed holds when it stops the
                // timer, so a desktop added here is never left without a running timer.
                if (!_timer.Enabled)
                {
                    // Calling timerElapsed while holding the lock works because C# locks are
                    // re-entrant on the same thread.
                    timerElapsed();
                    _timer.Start();
                }
            }
        }

        private void timerElapsed()
        {
            lock (_desktopList)
            {
                // Iterates a copy so that disconnected desktops can be removed from the live list
                // inside the loop.
                foreach (Desktop desktop in _desktopList.ToList())
                {
                    if (!desktop.IsConnected())
                    {
                        _desktopList.Remove(desktop);
                        continue;
                    }

                    postDesktopHeartbeat(desktop);
                }

                if (_desktopList.Count == 0)
                {
                    _timer.Stop();
                }
            }
        }

        private void postDesktopHeartbeat(Desktop desktop)
        {
            HttpWorker.GetWorker().DesktopAction(desktop.Id, "heartbeat"
                , (result) =>
                {
                    // Only a status containing "success" counts as success; any other status, and
                    // the failure callback, both log an error with the desktop IP.
                    if (HttpWorker.GetResponseParam(result).Status.Contains("success"))
                    {
                        LogWriter.WriteLog(Level.INFO, "心跳成功" + desktop.Ip);
                    }
                    else
                    {
                        LogWriter.WriteLog(Level.ERROR, "心跳失败" + desktop.Ip);
                    }
                }, () =>
                {
                    LogWriter.WriteLog(Level.ERROR, "心跳失败" + desktop.Ip);
                }
                );
        }
    }
}
