using System;
using System.IO;
using Microsoft.Win32;
using Telvador.Log;

namespace Telvador
{
    public class RegistryEditor
    {
        public static int GetCurrentSystemDPI()
        {
            RegistryKey rkey = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop\\WindowMetrics");

            if (rkey != null)
            {
                if (rkey.GetValue("AppliedDPI") == null)
                {
                    return 96;
                }
                // AppliedDPI is read as a DWORD and cast to int. 96 is returned when the key or
                // value is absent.
                return (int) rkey.GetValue("AppliedDPI");
            }
            return 96;
        }

        public static void DisableTaskManager()
        {
            string subKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
            try
            {
                // CreateSubKey opens the key or creates it if absent. The policy value is written
                // under the current user only.
                RegistryKey rkey = Registry.CurrentUser.CreateSubKey(subKey);
                rkey.SetValue("DisableTaskMgr", 1, RegistryValueKind.DWord);
                rkey.Close();
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, e.ToString());
            }
        }


        public static void EnableTaskManager()
        {
            string subKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
            try
            {
                RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subKey, true);
                // The value is deleted only when present, because DeleteValue throws on a missing
                // value.
                if (rkey != null && rkey.GetValue("DisableTaskMgr") != null)
                {
                    rkey.DeleteValue("DisableTaskMgr");
                    rkey.Close();
                }
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, e.ToString());
            }
        }

        public static void AuthenticationLevelOverride()
        {
            string subKey = "Software\\Microsoft\\Terminal Server Client";
            try
            {
                RegistryKey rkey = Registry.CurrentUser.CreateSubKey(subKey);
                // Writes 0 to AuthenticationLevelOverride under the Terminal Server Client key.
                // DeleteAuthenticationLevel removes it.
                rkey.SetValue("AuthenticationLevelOverride", 0, RegistryValueKind.DWord);
                rkey.Close();
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, e.ToString());
            }
        }

        public static void DeleteAuthenticationLevel()
        {
            try
            {
                string subKey = "Software\\Microsoft\\Terminal Server Client";
                RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subKey, true);
                if (rkey.GetValue("AuthenticationLevelOverride") != null)
                {
                    rkey.DeleteValue("AuthenticationLevelOverride");
                    rkey.Close();
                }
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, e.ToString());
            }
        }

        public static void AddLocalDevicesKey(string ip)
        {
            string subkey = "Software\\Microsoft\\Terminal Server Client\\LocalDevices";
            try
            {
                RegistryKey rkey = Registry.CurrentUser.CreateSubKey(subkey);
                // The value name is the IP itself, so each host gets its own entry. The data is
                // fixed at 109.
                rkey.SetValue(ip, 109 , RegistryValueKind.DWord);
                rkey.Close();
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// delete mstsc register
        /// 在以下注册表出现的记录是远程桌面客户端连接历史记录。删除remote desktop cache后，还是可以在这保留的记录。
        /// </summary>
        public static void DeleteMstscRecord()
        {
            try
            {
                string subKey = "Software\\Microsoft\\Terminal Server Client\\Default";
                RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subKey, true);
                // Only MRU0, the most recent entry, is removed. A missing key throws and is logged
                // by the catch.
                if (rkey.GetValue("MRU0") != null)
                {
                    rkey.DeleteValue("MRU0");
                    rkey.Close();
                }

                string subKey2 = "Software\\Microsoft\\Terminal Server Client\\Default";
                RegistryKey rkey2 = Registry.CurrentUser.OpenSubKey(subKey2, true);
                if (rkey2.GetValue("MRU0") != null) {
                    rkey2.DeleteValue("MRU0");
                    rkey2.Close();
                }
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, e.ToString());
            }

        }

        public static void SetAutoStart(bool isStartup)
        {
            try
            {
                string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telvador.exe");
                string subKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

                RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subKey, true);
                // The Run key stores the expected path of Telvador.exe next to this assembly.
                // Disabling removes the value only if present.
                if (isStartup)
                    rkey.SetValue("Telvador", exePath, RegistryValueKind.String);
                else if (rkey.GetValue("Telvador") != null)
                    rkey.DeleteValue("Telvador");
                    
                rkey.Close();
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, e.ToString());
            }
        }
    }
}
