// Stand-in for the programs that the updater starts but does not hold: ClassroomWinApp.exe,
// ClassroomWinAppService.exe, KioskWinApp.exe and Updater.Update.exe. Copied under those names,
// it appends its own file name and its arguments to started.txt beside itself, and ends.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ModuleStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            string yol = Assembly.GetEntryAssembly().Location;
            string liste = Path.Combine(Path.GetDirectoryName(yol), "started.txt");
            // Two stand-ins start at once (the service and the module); Mono's append mode is no
            // O_APPEND, so the one that creates the lock file writes first.
            while (true)
            {
                try
                {
                    new FileStream(liste + ".lock", FileMode.CreateNew).Dispose();
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(20);
                }
            }
            File.AppendAllText(liste, Path.GetFileName(yol) + " " + string.Join(" ", args) + Environment.NewLine);
            File.Delete(liste + ".lock");
        }
    }
}
