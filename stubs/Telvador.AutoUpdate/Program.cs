// Stand-in for Telvador.AutoUpdate.exe, the external updater that UpdateManager.ExecuteUpdateProcess
// starts: it writes the arguments it got, one per line, to autoupdate_args.txt beside itself.
using System;
using System.IO;

namespace Telvador.AutoUpdate
{
    static class Program
    {
        static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllLines(Path.Combine(folder, "autoupdate_args.txt"), args);
            return 0;
        }
    }
}
