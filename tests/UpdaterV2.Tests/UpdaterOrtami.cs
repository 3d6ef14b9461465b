using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace UpdaterV2.Tests
{
    /// <summary>
    /// A fresh copy of the Updater build folder with its own Ayarlar.ini, started as the README
    /// starts it; and the update server stand-in, started as the README starts it.
    /// </summary>
    public sealed class UpdaterOrtami : IDisposable
    {
        // tests/UpdaterV2.Tests/bin/<yapılandırma>/net48/
        static readonly string testCiktisi = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each instance gets its own folder.
        /// Everything, the packages included, lives under it, so Dispose removes all of it with one
        /// recursive delete.
        /// </summary>
        public readonly string Klasor = Path.Combine(Path.GetTempPath(), "UpdaterTest" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is the root handed to UpdateServer.exe; each module gets a subfolder of it through
        /// PaketYolu.
        /// </summary>
        readonly string PaketKlasoru;
        readonly List<Process> surecler = new List<Process>();

        public UpdaterOrtami(string ayarlar)
        {
            PaketKlasoru = Path.Combine(Klasor, "paketler");
            Directory.CreateDirectory(PaketKlasoru);
            // Subfolders of the build output are not copied. File.Copy does not overwrite, which
            // is fine because the folder was just made.
            foreach (string dosya in Directory.GetFiles(CiktiKlasoru("src")))
            {
                File.Copy(dosya, Path.Combine(Klasor, Path.GetFileName(dosya)));
            }
            // This is written after the copy, so it replaces any Ayarlar.ini that came with the
            // build output.
            File.WriteAllText(Path.Combine(Klasor, "Ayarlar.ini"), ayarlar);
        }

        public static string CiktiKlasoru(string proje)
        {
            // Swaps the tests/UpdaterV2.Tests segment of this test's base folder for another
            // project's path. For example, .../tests/UpdaterV2.Tests/bin/Debug/net48/ with "src"
            // becomes .../src/bin/Debug/net48/, so every project must build to the same
            // configuration and framework layout.
            return testCiktisi.Replace(Path.Combine("tests", "UpdaterV2.Tests"), proje);
        }

        public static string ModulStandIn => Path.Combine(CiktiKlasoru(Path.Combine("stubs", "ModuleStandIn")), "ModuleStandIn.exe");

        public string Yol(string ad) => Path.Combine(Klasor, ad);

        public void ModulKopyala(params string[] adlar)
        {
            foreach (string ad in adlar)
            {
                File.Copy(ModulStandIn, Yol(ad));
            }
        }

        public static int BosPort()
        {
            // Port 0 lets the system choose a free loopback port. The listener is stopped before
            // returning, so the caller can bind the port itself. The tests also use it as an
            // address where nothing listens.
            var dinleyici = new TcpListener(IPAddress.Loopback, 0);
            dinleyici.Start();
            int port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            dinleyici.Stop();
            return port;
        }

        /// <summary>The path of package &lt;dosya&gt; of module &lt;modul&gt; on the server; its folder is made.</summary>
        public string PaketYolu(string modul, string dosya)
        {
            return Path.Combine(Directory.CreateDirectory(Path.Combine(PaketKlasoru, modul)).FullName, dosya);
        }

        /// <summary>Starts UpdateServer.exe on a free port and writes its address to Ayarlar.ini as Url.</summary>
        public void SunucuBaslat()
        {
            int port = BosPort();
            // The package folder is quoted because arguments are joined into one command line and
            // the temp path may hold spaces.
            Calistir(CiktiKlasoru(Path.Combine("stubs", "UpdateServer")), "UpdateServer.exe", $"\"{PaketKlasoru}\" {port}");
            // Polls until a TCP connect succeeds, that is, until the HttpListener is up. The test
            // fails once Bekle's 90 s limit passes.
            Assert.True(Bekle(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }), "UpdateServer dinlemeye başlamadı");
            // This is appended as a new line, so the settings given to the constructor must end in
            // a newline, as every test's do.
            File.AppendAllText(Yol("Ayarlar.ini"), $"Url=http://127.0.0.1:{port}/\n");
        }

        public void UpdaterBaslat()
        {
            // FONTCONFIG_FILE points fontconfig at fonts.conf in the test folder. Only the copied
            // build output could have put that file there.
            Calistir(Klasor, "Updater.exe", "", Path.Combine(Klasor, "fonts.conf"));
        }

        void Calistir(string klasor, string exe, string argumanlar, string fontAyari = null)
        {
            // The exe name is resolved against WorkingDirectory, and arguments are passed exactly
            // as given, so callers do their own quoting.
            var bilgi = new ProcessStartInfo("mono", exe + " " + argumanlar) { WorkingDirectory = klasor, UseShellExecute = false };
            // Mono's IO path mapping ignores case differences and Windows-style separators in file
            // paths.
            bilgi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (fontAyari != null)
            {
                bilgi.EnvironmentVariables["FONTCONFIG_FILE"] = fontAyari;
            }
            surecler.Add(Process.Start(bilgi));
        }

        /// <summary>Lines that the module stand-ins wrote: "&lt;file name&gt; &lt;arguments&gt;".</summary>
        public string[] Baslatilanlar()
        {
            return File.Exists(Yol("started.txt")) ? File.ReadAllLines(Yol("started.txt")) : new string[0];
        }

        public static bool Bekle(Func<bool> kosul)
        {
            var sure = Stopwatch.StartNew();
            // The condition is checked before any sleep, so a condition already met returns at
            // once. Otherwise it is checked every 200 ms, and false is returned after 90 s.
            while (!kosul())
            {
                if (sure.Elapsed > TimeSpan.FromSeconds(90))
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            // Only running processes are killed. Each gets up to 5 s to exit before the folder
            // holding their executables and files is deleted recursively.
            foreach (var surec in surecler.Where(s => !s.HasExited))
            {
                surec.Kill();
                surec.WaitForExit(5000);
            }
            Directory.Delete(Klasor, true);
        }
    }
}
