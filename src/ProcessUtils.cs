using System.Diagnostics;

namespace Telvador
{
    public class ProcessUtils
    {
        public static bool IsUnique()
        {
            // Matching is by process name, so a count of 1 means only this process is running.
            return Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length <= 1;
        }

        public static void KillCurrentProcess()
        {
            Process.GetCurrentProcess().Kill();
        }

        public static void KillOtherRunningProcess()
        {
            Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            foreach (Process p in processes)
            {
                // The current process is excluded so that only other instances with the same name
                // are killed.
                if (p.Id != Process.GetCurrentProcess().Id)
                {
                    p.Kill();
                }
            }
        }
    }
}
