using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace UpdaterV2.Tests
{
    /// <summary>
    /// The jobs through the built Updater.exe, one at a time (the program ends other Updater and
    /// module processes). Each waits for the result, then ends the process: under Mono its own
    /// exit takes about 40 s.
    /// </summary>
    public class UpdaterTestleri
    {
        [Fact]
        public void SunucuyaUlasilamazsaModulBaslatilirVeVersiyonYazilir()
        {
            // There is no Version line, and Url points at a free port where nothing listens, so
            // the update check cannot reach any server.
            using (var ortam = new UpdaterOrtami($"[ClientSettings]\nModulName=KIOSKV2\nUrl=http://127.0.0.1:{UpdaterOrtami.BosPort()}/\n"))
            {
                ortam.ModulKopyala("KioskWinApp.exe");
                ortam.UpdaterBaslat();

                Assert.True(UpdaterOrtami.Bekle(() => ortam.Baslatilanlar().Contains("KioskWinApp.exe appIsAvailable:True")));
                // The updater is expected to fill in the missing Version with 1.0.0.0.
                Assert.Contains("Version=1.0.0.0", File.ReadAllText(ortam.Yol("Ayarlar.ini")));
            }
        }

        [Fact]
        public void ModulBaslatilamazsaHataLoguYazilir()
        {
            // No KioskWinApp.exe is copied here, so starting the module has to fail and leave an
            // error log.
            using (var ortam = new UpdaterOrtami($"[ClientSettings]\nModulName=KIOSKV2\nVersion=1.0.0.0\nUrl=http://127.0.0.1:{UpdaterOrtami.BosPort()}/\n"))
            {
                ortam.UpdaterBaslat();

                // This gives an empty string until Logs exists, so Bekle keeps polling instead of
                // throwing. LogError.txt is searched for in every subfolder of Logs.
                Func<string> hataLogu = () => string.Concat(Directory.Exists(ortam.Yol("Logs"))
                    ? Directory.GetFiles(ortam.Yol("Logs"), "LogError.txt", SearchOption.AllDirectories).Select(File.ReadAllText)
                    : Enumerable.Empty<string>());
                Assert.True(UpdaterOrtami.Bekle(() => hataLogu().Contains("KioskWinApp.exe")));
            }
        }

        [Fact]
        public void LauncherGuncellemesiIndirilirVeUpdaterUpdateBaslatilir()
        {
            // There is no Url line here because SunucuBaslat appends it.
            using (var ortam = new UpdaterOrtami("[ClientSettings]\nModulName=KIOSKV2\nVersion=1.0.0.0\n"))
            {
                byte[] paket = Encoding.UTF8.GetBytes("launcher paketi 2.0.0.0");
                File.WriteAllBytes(ortam.PaketYolu("launcher", "2.0.0.0.zip"), paket);
                ortam.SunucuBaslat();
                ortam.ModulKopyala("Updater.Update.exe");
                ortam.UpdaterBaslat();

                Assert.True(UpdaterOrtami.Bekle(() => ortam.Baslatilanlar().Any(s => s.StartsWith("Updater.Update.exe "))));
                // Single requires exactly one zip, the download, which the updater names itself
                // inside Klasor.
                string indirilen = Directory.GetFiles(ortam.Klasor, "*.zip").Single();
                // The expected argument is the download path with each '-' turned into '>' and
                // each space into '<', so x-y z.zip becomes x>y<z.zip. Single also proves that
                // nothing else was started.
                Assert.Equal("Updater.Update.exe updater=" + indirilen.Replace('-', '>').Replace(' ', '<'), ortam.Baslatilanlar().Single());
                Assert.Equal(paket, File.ReadAllBytes(indirilen));
            }
        }

        [Fact]
        public void LauncherPaketiBossaModulBaslatilir()
        {
            using (var ortam = new UpdaterOrtami("[ClientSettings]\nModulName=KIOSKV2\nVersion=1.0.0.0\n"))
            {
                // An empty package is served with FileSize 0, and the updater is expected to skip
                // the launcher and start the module anyway.
                File.WriteAllBytes(ortam.PaketYolu("launcher", "2.0.0.0.zip"), new byte[0]);
                ortam.SunucuBaslat();
                ortam.ModulKopyala("KioskWinApp.exe");
                ortam.UpdaterBaslat();

                Assert.True(UpdaterOrtami.Bekle(() => ortam.Baslatilanlar().Contains("KioskWinApp.exe appIsAvailable:True")));
            }
        }

        [Fact]
        public void ModulGuncellemesiAcilirVersiyonYazilirVeModulBaslatilir()
        {
            using (var ortam = new UpdaterOrtami("[ClientSettings]\nModulName=KIOSKV2\nVersion=1.0.0.0\n"))
            {
                using (var zip = new ZipArchive(File.Create(ortam.PaketYolu("kioskv2", "1.1.0.0.zip")), ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(UpdaterOrtami.ModulStandIn, "KioskWinApp.exe");
                    using (var yazici = new StreamWriter(zip.CreateEntry("Veri/ayar.txt").Open()))
                    {
                        yazici.Write("yeni ayar");
                    }
                }
                ortam.SunucuBaslat();
                // An empty download left over from an earlier run.
                File.WriteAllBytes(ortam.Yol(Guid.NewGuid() + ".zip"), new byte[0]);
                ortam.UpdaterBaslat();

                Assert.True(UpdaterOrtami.Bekle(() => ortam.Baslatilanlar().Contains("KioskWinApp.exe appIsAvailable:True")));
                Assert.Equal("yeni ayar", File.ReadAllText(ortam.Yol(Path.Combine("Veri", "ayar.txt"))));
                Assert.Contains("Version=1.1.0.0", File.ReadAllText(ortam.Yol("Ayarlar.ini")));
                Assert.Empty(Directory.GetFiles(ortam.Klasor, "*.zip"));
            }
        }

        [Fact]
        public void ModulPaketiAcilamazsaTekrarIndirilmezModulBaslatilir()
        {
            using (var ortam = new UpdaterOrtami("[ClientSettings]\nModulName=KIOSKV2\nVersion=1.0.0.0\n"))
            {
                File.WriteAllText(ortam.PaketYolu("kioskv2", "1.1.0.0.zip"), "bozuk paket");
                ortam.SunucuBaslat();
                ortam.ModulKopyala("KioskWinApp.exe");
                ortam.UpdaterBaslat();

                // The error's message box: its OK button is clicked once, as a user clicks it.
                var tikla = Process.Start(new ProcessStartInfo("timeout", "90 xdotool search --sync --onlyvisible --name ^OK$ mousemove --window %1 5 5 click 1") { UseShellExecute = false });
                tikla.WaitForExit();
                Assert.Equal(0, tikla.ExitCode);
                Assert.True(UpdaterOrtami.Bekle(() => ortam.Baslatilanlar().Contains("KioskWinApp.exe appIsAvailable:True")));
                // The failed unpack must leave the installed version unchanged.
                Assert.Contains("Version=1.0.0.0", File.ReadAllText(ortam.Yol("Ayarlar.ini")));
            }
        }

        [Fact]
        public void GuncelSinifModuluServisiyleBaslatilir()
        {
            using (var ortam = new UpdaterOrtami("[ClientSettings]\nModulName=SINIFV2\nVersion=1.0.0.0\n"))
            {
                // The version equals the installed one, so the server's strict "greater than"
                // check finds nothing and answers Success with no Payload. These bytes are never
                // read.
                File.WriteAllBytes(ortam.PaketYolu("sinifv2", "1.0.0.0.zip"), new byte[] { 1, 2 });
                ortam.SunucuBaslat();
                ortam.ModulKopyala("ClassroomWinAppService.exe", "ClassroomWinApp.exe");
                ortam.UpdaterBaslat();

                // The service and the module start together and may write in either order, so the
                // test waits for two lines and then checks each one with Contains.
                Assert.True(UpdaterOrtami.Bekle(() => ortam.Baslatilanlar().Length == 2));
                Assert.Contains("ClassroomWinAppService.exe ", ortam.Baslatilanlar());
                Assert.Contains("ClassroomWinApp.exe appIsAvailable:True", ortam.Baslatilanlar());
            }
        }
    }
}
