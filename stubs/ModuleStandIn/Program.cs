// Stand-in for the programs that the updater starts but does not hold: ClassroomWinApp.exe,
// ClassroomWinAppService.exe, KioskWinApp.exe and Updater.Update.exe. Copied under those names,
// it appends its own file name and its arguments to started.txt beside itself, and ends.
using System;
using System.IO;
using System.Reflection;

namespace ModuleStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            string yol = Assembly.GetEntryAssembly().Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(yol), "started.txt"), Path.GetFileName(yol) + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
