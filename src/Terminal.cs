/*
 * Terminal record plus static code that checks this machine's lock state with the server.
 * GetTerminalList turns a list of dictionaries into Terminal objects. updateTerminalState sends
 * the configured MAC and a status, and on a successful reply compares the server's system_state
 * with ConfigUtil.LockMode, raising TerminalUnlocked or TerminalLocked on the UI thread only when
 * the two disagree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Telvador.Log;

namespace Telvador
{
    public class Terminal
    {
        public string Id { get; set; }
        public string Place { get; set; }
        public string Seat { get; set; }
        public string Mac { get; set; }
        public string Status { get; set; }
        public static event TerminalLockEventHandler TerminalLocked; //订阅该事件以在终端锁定时做相应处理
        public static event TerminalUnlockEventHandler TerminalUnlocked; //订阅该事件以在终端解锁时做相应处理

        public static List<Terminal> GetTerminalList(ArrayList terminalListData)
        {
            List<Terminal> terminalList = new List<Terminal>();
            for (int i = 0; i < terminalListData.Count; i++)
            {
                // Each element must be a Dictionary<string, object> holding strings under id,
                // place, seat and mac; a missing key or another type throws. Status is not filled
                // here.
                Dictionary<string, object> terminalData = (Dictionary<string, object>)terminalListData[i];
                Terminal terminal = new Terminal();
                terminal.Id = (string)terminalData["id"];
                terminal.Place = (string)terminalData["place"];
                terminal.Seat = (string)terminalData["seat"];
                terminal.Mac = (string)terminalData["mac"];
                terminalList.Add(terminal);
            }
            return terminalList;
        }

        public static void updateTerminalState(string status)
        {
            HttpWorker.GetWorker().TerminalVerify(ConfigUtil.MAC, status, result =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    HttpResponseParam responseParam = HttpWorker.GetResponseParam(result);
                    // Both the HTTP code and the status text must match exactly; any other reply
                    // is ignored without logging.
                    if (responseParam.StatusCode == System.Net.HttpStatusCode.OK && responseParam.Status == "success")
                    {
                        if (responseParam.Data.ContainsKey("system_state"))
                        {
                            string system_state = (string)responseParam.Data["system_state"];
                            if (system_state == "UNLOCKED")
                            {
                                // Unlock is raised only while LockMode is on, and lock only while
                                // it is off, so a server state that already matches the local mode
                                // raises nothing.
                                if (ConfigUtil.LockMode)
                                {
                                    onTerminalUnlock();
                                    LogWriter.WriteLog(Log.Level.INFO, "更新终端状态成功，终端解锁");
                                }
                            }
                            else if (system_state == "LOCKED")
                            {
                                if (!ConfigUtil.LockMode)
                                {
                                    onTerminalLocked();
                                    LogWriter.WriteLog(Log.Level.INFO, "更新终端状态成功，终端锁定");
                                }
                            }
                            // Logged for every system_state value, including ones matching neither
                            // branch.
                            LogWriter.WriteLog(Log.Level.DEBUG, "定时更新终端状态，系统状态:" + system_state + ",当前状态:" + status);
                        }
                    }
                }));
            }, delegate
            {
                // A failed request is only logged; no event is raised.
                LogWriter.WriteLog(Log.Level.WARN, "更新终端状态失败");
            });
        }

        private static void onTerminalUnlock()
        {
            // When called from the callback above this already runs on the UI thread, where
            // Dispatcher.Invoke executes the delegate directly.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                TerminalUnlocked?.Invoke();
            }));
        }

        private static void onTerminalLocked()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                TerminalLocked?.Invoke();
            }));
        }
    }
}
