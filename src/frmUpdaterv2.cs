/*
 * A borderless Windows Forms window that checks an HTTP update endpoint, first for the launcher
 * and then for a configured module. It downloads any package the server returns, unpacks it into
 * the program folder and finally starts the module. When the form is shown, the launcher check
 * runs first. A launcher package is handed to Updater.Update.exe through startInfoLauncher, which
 * FormClosing starts as the process exits; otherwise launcherDownloadCompleted is set, and
 * UpdateStart moves on to the module. Each extracted module package writes the server's version
 * into the ini file and repeats the check, so the loop ends when the server sends no payload and
 * ModulBaslat starts the module. The launcher and module phases share fileGuidName,
 * downloadFilePath and versionServer, so the module phase waits on the launcher flag before
 * reusing them.
 */
using Aspose.Zip;
using Aspose.Zip.Rar;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using UpdaterV2.Helpers;
using UpdaterV2.Models;

namespace UpdaterV2
{
    /// <summary>
    /// UpdaterWinApp
    /// </summary>
    public class frmUpdaterv2 : Form
    {
        #region Drag Form
        const int WM_NCHITTEST = 0x0084;
        const int HTCLIENT = 0x0001;
        const int HTCAPTION = 0x0002;
        #endregion

        /// <summary>
        /// Full path of the background picture under StartupPath\files. The watcher on that folder
        /// reloads the picture from this path.
        /// </summary>
        public string imagePath = Application.StartupPath + "\\files\\background.jpg";
        /// <summary>
        /// Base address of the update service. The constructor replaces it with ClientSettings/Url
        /// when that key is not blank. Request paths such as "api/CheckUpdate?..." are appended
        /// with no separator, so the value must end with a slash.
        /// </summary>
        readonly string url = "https://updates.example/";
        /// <summary>
        /// Gate polled by UpdateStart. It becomes true when the launcher check finds nothing to
        /// install, or when the launcher download finishes without ending the process.
        /// </summary>
        private bool launcherDownloadCompleted = false;
        /// <summary>
        /// GUID part of the current download's file name. Each download start overwrites it, and
        /// Launcher_DownloadFileCompleted builds the updater argument from it.
        /// </summary>
        private string fileGuidName = "";
        /// <summary>
        /// Full path of the zip being downloaded into the program folder. Completion handlers read
        /// it, so only one download at a time can use these two fields.
        /// </summary>
        private string downloadFilePath = "";
        /// <summary>
        /// Module name read from the ini file. ModulBaslat and ModulKapat compare it with exact
        /// upper-case values such as SINIFV2 and KIOSKV2.
        /// </summary>
        private string moduleName = "";
        private string compiledVersion = "";
        /// <summary>
        /// Installed module version, parsed from the ini Version key and sent in the module check
        /// query.
        /// </summary>
        private System.Version appCurrentVersion;
        /// <summary>
        /// Last payload parsed from the server. After a successful extraction,
        /// Module_DownloadFileCompleted writes its AppVersion back to the ini file.
        /// </summary>
        VersionControl versionServer = new VersionControl();
        /// <summary>
        /// Every setting used here comes from the ClientSettings section of Ayarlar.ini next to the
        /// executable.
        /// </summary>
        readonly IniIslemleri _iniislem = new IniIslemleri(Path.GetDirectoryName(Application.ExecutablePath) + "\\Ayarlar.ini");
        /// <summary>
        /// Unit names indexed by the power of 1024 computed in SizeSuffix, from 0 for bytes up to
        /// 8.
        /// </summary>
        readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        /// <summary>
        /// FileName stays empty until a launcher package has downloaded, and Updater_FormClosing
        /// starts this process only when FileName is set.
        /// </summary>
        ProcessStartInfo startInfoLauncher = new ProcessStartInfo();

        /// <summary>
        /// server tarafından uygulama aktif değilse
        /// </summary>
        bool appIsAvailable = true;
        /// <summary>
        /// Step marker embedded in error texts, for example in the exception ModulKapat rethrows,
        /// to show which step failed.
        /// </summary>
        string hataAdimi = "";

        private IContainer components = null;
        private Button btnClose;
        private Label lblVersion;
        private Label lblGuncelleniyor;
        private PictureBox pictureBox1;
        private ProgressBar progressBar1;

        /// <summary>
        /// Builds the controls and applies the configured service address. It starts at the
        /// picture-only height of 303 pixels; later steps grow the form to 336 to show the status
        /// label, and to 366 for the progress bar.
        /// </summary>
        public frmUpdaterv2()
        {
            InitializeComponent();
            // A blank or missing Url setting keeps the built-in base address.
            string ayarUrl = _iniislem.oku("ClientSettings", "Url");
            if (!string.IsNullOrWhiteSpace(ayarUrl))
            {
                url = ayarUrl;
            }
            this.Size = new Size(592, 303);
            pictureBox1.Size = new Size(592, 303);
            pictureBox1.Image = GetImage(imagePath);
        }

        /// <summary>
        /// Deletes empty leftover download files from the program folder. Any failure, including
        /// one from another program holding a file, is ignored.
        /// </summary>
        private void ZipDosyaTemizle()
        {
            try
            {
                var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Keeps only 40-character names. A GUID string is 36 characters, plus 4 for
                // ".zip", which is how downloads are named, so other zips are left untouched.
                var zipDosyalari = folder.GetFiles("*.zip").Where(s => s.Name.Length==40).ToList();
                foreach (var file in zipDosyalari)
                {
                    // Only zero-length files are removed. The current downloadFilePath is skipped,
                    // so a file still being written is kept.
                    if (file.Length == 0 && file.FullName != downloadFilePath)
                    {
                        File.Delete(file.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                //güvenlik yazılımları sorun çıkarabiliyor loga yazmıyoruz.
            }
        }

        /// <summary>
        /// Returns null when the file is missing or empty, which leaves the picture box blank.
        /// </summary>
        private Image GetImage(string imagePath)
        {            
            if (System.IO.File.Exists(imagePath))
            {
                if (new FileInfo(imagePath).Length > 0)
                {
                    using (var fileStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                    using (var img = Image.FromStream(fileStream))
                    {
                        // The image is copied into a new Bitmap before the stream closes. The
                        // picture therefore does not depend on the open file, and background.jpg
                        // can be replaced while it is shown.
                        return new Bitmap(img);
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Starts the folder watcher, then runs the whole launcher-then-module chain. Cleanup of
        /// empty zips runs only after that chain's awaited part returns.
        /// </summary>
        private async void Updater_Shown(object sender, EventArgs e)
        {
            BackgroundDirectoryWatcher();
            Application.DoEvents();
            //uygulama launcher güncelleme kontrol eder
            await UpdateStartLauncher();

            Application.DoEvents();
            // Runs after downloads may already have started. That is why the cleanup excludes the
            // current download path.
            ZipDosyaTemizle();
        }

        /// <summary>
        /// Reads the module name and installed version from the ini file, closes a running V2
        /// module, and asks the server whether a newer package exists.
        /// </summary>
        private async Task<ResultDto> CheckUpdateV2()
        {

            // ModulName is tried first, then ModulAdi. If both are blank, a warning is shown but
            // the check still continues.
            this.moduleName = _iniislem.oku("ClientSettings", "ModulName");
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                moduleName = _iniislem.oku("ClientSettings", "ModulAdi");
                if (string.IsNullOrWhiteSpace(moduleName))
                {
                    MessageBox.Show("Modul adı zorunludur !!", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            if (string.IsNullOrWhiteSpace(_iniislem.oku("ClientSettings", "Version")))
            {
                _iniislem.yaz("ClientSettings", "Version", "1.0.0.0");
            }

            hataAdimi = "2";
            // A running SINIFV2 or KIOSKV2 module is closed before the check, so a package
            // extracted later does not meet that program still running.
            if (moduleName.ToUpper().Contains("SINIFV2"))
            {
                hataAdimi = "ModulKapat() SINIFV2";
                ModulKapat(moduleName.ToUpper());
                hataAdimi = "2.2";
            }
            hataAdimi = "3";
            if (moduleName.ToUpper().Contains("KIOSKV2"))
            {
                hataAdimi = "ModulKapat()";
                ModulKapat(moduleName.ToUpper());
                hataAdimi = "3.2";
            }

            appCurrentVersion = new System.Version(_iniislem.oku("ClientSettings", "Version"));


            string requestUrl = url + string.Format("api/CheckUpdate?moduleName={0}&version={1}", this.moduleName.ToLower(), this.appCurrentVersion);

            lblVersion.Text = appCurrentVersion.ToString();
            Uri requestUri = new Uri(requestUrl);
            ResultDto control = new ResultDto();
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                string response;
                // Any network or JSON error becomes Success false with the exception message, and
                // UpdateStart treats that like "no update" and starts the module.
                try
                {
                    response = await client.GetStringAsync(requestUri);
                    control = Newtonsoft.Json.JsonConvert.DeserializeObject<ResultDto>(response);
                }
                catch (Exception ex)
                {
                    control.Message = ex.Message;
                    control.Success = false;
                }
            }

            return control;
        }

        /// <summary>
        /// Runs only after the launcher phase has released launcherDownloadCompleted, then either
        /// starts a module download or starts the installed module.
        /// </summary>
        private async Task UpdateStart()
        {
            // Polls every 200 ms. Without this wait, the module download would overwrite
            // fileGuidName and downloadFilePath while the launcher download still needs them.
            while (!launcherDownloadCompleted)
            {
                await Task.Delay(200);
                if (launcherDownloadCompleted) { break; }
            }
            versionServer = new VersionControl();
            var kontrolSonucu = await CheckUpdateV2();
            if (kontrolSonucu.Success)
            {
                if (kontrolSonucu.Payload != null)
                {
                    // The payload's string form is parsed as VersionControl; its FilePath is the
                    // package address and its AppVersion the version to record.
                    versionServer = JsonConvert.DeserializeObject<VersionControl>(kontrolSonucu.Payload.ToString());
                    if (versionServer != null)
                    {

                        WebClient wc = new WebClient();
                        wc.Encoding = Encoding.UTF8;
                        wc.DownloadProgressChanged += Module_DownloadProgressChanged;
                        wc.DownloadFileCompleted += Module_DownloadFileCompleted;
                        // A new GUID name per download keeps files from successive passes apart,
                        // and matches the 40-character pattern used by ZipDosyaTemizle.
                        fileGuidName = Guid.NewGuid().ToString();
                        downloadFilePath = AppDomain.CurrentDomain.BaseDirectory + fileGuidName + ".zip";
                        // The download runs in the background. The rest of the work happens in
                        // Module_DownloadFileCompleted, so this method returns before the file
                        // arrives.
                        wc.DownloadFileAsync(new System.Uri(versionServer.FilePath), downloadFilePath);
                        Application.DoEvents();
                    }
                }
                else //Modulu güncelliyor en yeni versiyon kurulu olan
                {
                    // No payload means the installed version is current, so the module starts
                    // right away; ModulBaslat then exits the application.
                    ChangeProgressLabel("Uygulamanız güncel, başlatılıyor.. " + this.moduleName);
                    ModulBaslat(500, this.moduleName);
                }
            }
            else // Modulu güncelliyor en yeni versiyon kurulu olan
            {
                // A failed check takes the same path as "up to date", so the installed module
                // still starts.
                ChangeProgressLabel("Uygulamanız güncel, başlatılıyor.. " + this.moduleName);
                ModulBaslat(500, this.moduleName);
            }
        }

        /// <summary>
        /// Launcher phase. Either it starts a launcher package download and then waits in
        /// UpdateStart, or it sets the gate itself and goes straight on.
        /// </summary>
        private async Task UpdateStartLauncher()
        {
            versionServer = new VersionControl();
            var kontrolSonucu = await CheckLauncherV2();
            if (kontrolSonucu.Success)
            {
                if (kontrolSonucu.Payload != null)
                {

                    // The label may be touched from a non-UI thread, so it is hidden through
                    // Invoke when required.
                    if (lblGuncelleniyor.InvokeRequired)
                    {
                        lblGuncelleniyor.Invoke(new MethodInvoker(() =>
                        {
                            lblGuncelleniyor.Visible = false;
                        }));
                    }
                    else
                    {
                        lblGuncelleniyor.Visible = false;
                    }
                    versionServer = JsonConvert.DeserializeObject<VersionControl>(kontrolSonucu.Payload.ToString());
                    if (versionServer != null)
                    {
                        // Starts the launcher download without waiting. UpdateStart then blocks on
                        // the flag until Launcher_DownloadFileCompleted sets it, unless the
                        // process exits first.
                        CheckLauncherUpdate(versionServer.FilePath);
                        Application.DoEvents();
                        await UpdateStart();
                    }
                }
                else //Launcherı güncelliyor en yeni versiyon kurulu olan
                {
                    ChangeProgressLabel("Uygulamanız güncel, başlatılıyor.. " + this.moduleName);
                    // The flag is set before UpdateStart so its wait loop exits at once.
                    launcherDownloadCompleted = true;
                    await UpdateStart();
                }
            }
            else // Launcherı güncelliyor en yeni versiyon kurulu olan
            {
                ChangeProgressLabel("Uygulamanız güncel, başlatılıyor.. " + this.moduleName);
                launcherDownloadCompleted = true;
                await UpdateStart();
            }
        }

        /// <summary>
        /// Downloads the launcher package from the given address to a new GUID-named zip in the
        /// program folder. Progress and completion go to the Launcher_ handlers.
        /// </summary>
        private void CheckLauncherUpdate(string downloadUrl = "")
        {
            fileGuidName = "";
            downloadFilePath = "";
            // Shows the running executable's file version while the check runs.
            string appVer = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
            lblVersion.Text = appVer.ToString();
            WebClient wc = new WebClient();
            wc.Encoding = Encoding.UTF8;
            wc.DownloadProgressChanged += Launcher_DownloadProgressChanged;
            wc.DownloadFileCompleted += Launcher_DownloadFileCompleted;
            fileGuidName = Guid.NewGuid().ToString();
            downloadFilePath = AppDomain.CurrentDomain.BaseDirectory + fileGuidName + ".zip";
            wc.DownloadFileAsync(new System.Uri(downloadUrl), downloadFilePath);
            ChangeProgressLabel("Güncelleme Kontrol Ediliyor..");
            // Grows the form to 336 pixels so the status label row below the picture becomes
            // visible.
            this.Size = new Size(592, 336);
        }

        private async Task<ResultDto> CheckLauncherV2()
        {
            // Clears the shared download fields before a new launcher round starts.
            fileGuidName = "";
            downloadFilePath = "";
            string appVer = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
            lblVersion.Text = appVer.ToString();

            var requestUrl = this.url + "api/CheckUpdate?moduleName=launcher&version=" + appVer;
            Uri requestUri = new Uri(requestUrl);
            ResultDto control = new ResultDto();
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                string response;
                try
                {
                    response = await client.GetStringAsync(requestUri);
                    control = Newtonsoft.Json.JsonConvert.DeserializeObject<ResultDto>(response);
                }
                catch (Exception ex)
                {
                    // Errors are returned as Success false, which the caller handles like "no
                    // launcher update".
                    control.Message = ex.Message;
                    control.Success = false;
                }
            }

            return control;
        }
        /// <summary>
        /// Watches StartupPath\files, creating it if needed, and reloads the background picture on
        /// any change there.
        /// </summary>
        private void BackgroundDirectoryWatcher()
        {
            string path = Path.Combine(Application.StartupPath, "files");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            System.IO.FileSystemWatcher watcher;
            watcher = new System.IO.FileSystemWatcher();
            watcher.Path = path;
            // With SynchronizingObject set to the form, the watcher raises events on the UI
            // thread, so the picture box can be assigned directly.
            watcher.SynchronizingObject = this;
            watcher.InternalBufferSize = 10240;
            watcher.IncludeSubdirectories = false;

            // Every event in the folder reloads background.jpg, whichever file actually changed.
            watcher.Created += new FileSystemEventHandler(async (s, evnt) =>
            {
                pictureBox1.Image = GetImage(imagePath);
            });
            watcher.Changed += new FileSystemEventHandler(async (s, evnt) =>
            {
                // A failed load on a change event is ignored, and the previous picture stays.
                try
                {
                    pictureBox1.Image = GetImage(imagePath);
                }
                catch (Exception)
                {

                }
            });
            watcher.Deleted += new FileSystemEventHandler(async (s, evnt) =>
            {
                // After a delete, the picture is reloaded only if background.jpg still exists.
                // Deleting background.jpg itself leaves the last image on screen.
                if (File.Exists(imagePath))
                {
                    pictureBox1.Image = GetImage(imagePath);
                }
            });
            watcher.Renamed += new RenamedEventHandler(async (s, evnt) =>
            {
                pictureBox1.Image = GetImage(imagePath);
            });
            watcher.EnableRaisingEvents = true;

        }

        // Takes the number of bytes and returns how many kilobytes, megabytes, gigabytes, etc
        // that would be in that number of bytes. E.g. If you put in 2048 it will return 2KB.
        private string SizeSuffix(Int64 value, int decimalPlaces = 1)
        {
            // Negative values are formatted as their absolute value with a leading minus sign.
            // Zero prints as "0.0 bytes" with the default single decimal.
            if (decimalPlaces < 0) { throw new ArgumentOutOfRangeException("decimalPlaces"); }
            if (value < 0) { return "-" + SizeSuffix(-value, decimalPlaces); }
            if (value == 0) { return string.Format("{0:n" + decimalPlaces + "} bytes", 0); }

            // mag is 0 for bytes, 1 for KB, 2, for MB, etc.
            int mag = (int)Math.Log(value, 1024);

            // 1L << (mag * 10) == 2 ^ (10 * mag) 
            // [i.e. the number of bytes in the unit corresponding to mag]
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            // make adjustment when the value is large enough that
            // it would round up to 1000 or more
            if (Math.Round(adjustedSize, decimalPlaces) >= 1000)
            {
                // Example: 1,048,000 bytes gives mag 1 and 1023.4375, which rounds to 1023.4 (at
                // least 1000). It moves to MB as 0.99945..., printed "1.0 MB" instead of "1023.4
                // KB".
                mag += 1;
                adjustedSize /= 1024;
            }

            // Uses the n format, so group and decimal separators follow the current culture.
            return string.Format("{0:n" + decimalPlaces + "} {1}",
                adjustedSize,
                SizeSuffixes[mag]);
        }

        private void CheckLauncherUpdate()
        {
            fileGuidName = "";
            downloadFilePath = "";
            string appVer = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
            lblVersion.Text = appVer.ToString();

            var requestUrl = this.url + "api/CheckUpdate?moduleName=launcher&version=" + appVer;
            WebClient wc = new WebClient();
            wc.Encoding = Encoding.UTF8;
            wc.DownloadProgressChanged += Launcher_DownloadProgressChanged;
            wc.DownloadFileCompleted += Launcher_DownloadFileCompleted;
            fileGuidName = Guid.NewGuid().ToString();
            downloadFilePath = AppDomain.CurrentDomain.BaseDirectory + fileGuidName + ".zip";
            Uri uri = new Uri(requestUrl);
            wc.DownloadFileAsync(uri, downloadFilePath);
            ChangeProgressLabel("Güncelleme Kontrol Ediliyor..");
            this.Size = new Size(592, 336);
        }

        /// <summary>
        /// Shows the launcher download's percentage and sizes in the label and the progress bar.
        /// </summary>
        private void Launcher_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            string durum = "";
            double bytesIn = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            // When the total size is zero or unknown, the percentage stays 0. Example: 512 KB of 2
            // MB gives 25, truncated rather than rounded.
            double percentage = totalBytes > 0 ? bytesIn / totalBytes * 100 : 0;
            durum = string.Format("İndirilen : %{0} - {1} / {2}", int.Parse(Math.Truncate(percentage).ToString()), SizeSuffix(e.BytesReceived), SizeSuffix(e.TotalBytesToReceive));
            ChangeProgressLabel(durum);
            ChangeProgressbarValue(int.Parse(Math.Truncate(percentage).ToString()));
        }

        /// <summary>
        /// Runs when the launcher download finishes. A real package hands over to
        /// Updater.Update.exe and ends this process; a file of at most one byte counts as "nothing
        /// to install".
        /// </summary>
        private void Launcher_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The whole file is read just to test that it holds more than one byte.
            if (File.ReadAllBytes(downloadFilePath).Length > 1)
            {
                ChangeProgressLabel("Çalışan uygulamalar kontrol ediliyor..");

                Process[] pro = Process.GetProcesses();
                // Ends every running Updater.Update process before a new one is prepared.
                var updaterUpdateList = pro.Where(t => t.ProcessName == "Updater.Update")
                        .ToList();
                if (updaterUpdateList.Count > 0)
                {
                    foreach (var item in updaterUpdateList)
                    {
                        item.Kill();

                    }
                }
                startInfoLauncher.CreateNoWindow = false;
                startInfoLauncher.UseShellExecute = false;
                startInfoLauncher.FileName = AppDomain.CurrentDomain.BaseDirectory + "Updater.Update.exe";
                var launcherArguments = "updater=" + AppDomain.CurrentDomain.BaseDirectory + fileGuidName + ".zip";
                // Hyphens become '>' and spaces '<'. For example, "C:\My App\1b2c-..." becomes
                // "C:\My<App\1b2c>...", so the argument forms one space-free token, and
                // Updater.Update.exe receives it in this form.
                launcherArguments = launcherArguments.Replace('-', '>');
                launcherArguments = launcherArguments.Replace(' ', '<');
                startInfoLauncher.Arguments = launcherArguments;

                // Other processes named Updater are ended; the current one is skipped because it
                // still has to close itself.
                var updaterList = pro.Where(t => t.ProcessName == "Updater")
                      .ToList();
                if (updaterList.Count > 1)
                {
                    foreach (var item in updaterList)
                    {
                        //Launcher si kapatmayı engello
                        if (item.Id != Process.GetCurrentProcess().Id)
                        {
                            item.Kill();
                        }
                    }
                }
                ChangeProgressLabel("Güncelleme dosyası çalıştırılıyor..");

                // Application.Exit raises Updater_FormClosing, which starts startInfoLauncher and
                // then calls Environment.Exit.
                Application.Exit();
            }
            // On the small-file path, this releases UpdateStart's wait so the module check
            // proceeds.
            launcherDownloadCompleted = true;
        }

        private async Task GuncellemeVarmi(string moduleName)
        {
            await Task.Run(() =>
            {
                try
                {
                    string path = "";
                    string modName = "";

                    switch (moduleName)
                    {
                        case "SINIFV2":
                            path = AppDomain.CurrentDomain.BaseDirectory + "ClassroomWinApp.exe";
                            modName = "Sınıf Modülü V2";
                            break;
                        case "KIOSKV2":
                            path = AppDomain.CurrentDomain.BaseDirectory + "KioskWinApp.exe";
                            modName = "Kiosk Modülü V2";
                            break;

                        default:
                            break;
                    }
                    string fileVersion = "-1";
                    long fileLength = -1;
                    try
                    {
                        fileVersion = FileVersionInfo.GetVersionInfo(path).FileVersion;
                        FileInfo fileInfo = new FileInfo(path);
                        fileLength = fileInfo.Length;
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message+ path + modName);
                    }


                    fileGuidName = "";
                    downloadFilePath = "";
                    Thread.Sleep(2000);
                    var requestUrl = this.url + string.Format("api/CheckUpdate?moduleName={0}&version={1}&fileLength={2}", modName, fileVersion, fileLength);
                    WebClient wc = new WebClient();
                    wc.Encoding = Encoding.UTF8;

                    fileGuidName = Guid.NewGuid().ToString();
                    downloadFilePath = AppDomain.CurrentDomain.BaseDirectory + fileGuidName + ".zip";

                    ChangeProgressLabel("Güncelleme Kontrol Ediliyor.. Bekleyiniz..");
                    wc.DownloadProgressChanged += Module_DownloadProgressChanged;
                    wc.DownloadFileCompleted += Module_DownloadFileCompleted;
                    wc.DownloadFileAsync(new System.Uri(requestUrl), downloadFilePath);
                    while (!indirmeIslemiBitti)
                    {
                        Application.DoEvents();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            });
        }

        /// <summary>
        /// Modul başlatma
        /// </summary>
        /// <param name="ThreadSleep">application restart sonrası beklemesi gemen milisaniye</param>
        /// <param name="_modul">SINIFV2,KIOSKV2</param>
        private void ModulBaslat(int ThreadSleep, string _modul)
        {
            // This local hides the field of the same name, so step text set here appears only in
            // this method's error message.
            string hataAdimi = "işlem modülü = " + _modul;
            ProcessStartInfo startInfo = new ProcessStartInfo();
            try
            {
                startInfo.CreateNoWindow = false;
                startInfo.UseShellExecute = false;

                // Only SINIFV2 and KIOSKV2 set a FileName. Any other name leaves it empty,
                // Process.Start then fails, and the catch reports the error and exits.
                switch (_modul)
                {
                    case "SINIFV2":
                        // The flag is passed as text, for example "appIsAvailable:True".
                        startInfo.Arguments = $"appIsAvailable:{appIsAvailable}";
                        startInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "ClassroomWinApp.exe";
                        break;
                    case "KIOSKV2":
                        hataAdimi = "kiosk startInfo ayarlandı";
                        startInfo.Arguments = $"appIsAvailable:{appIsAvailable}";// parametreler geçilebilir.
                        startInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "KioskWinApp.exe";
                        break;
                    default:
                        break;
                }
                // For SINIFV2 only, ClassroomWinAppService.exe is started first unless some
                // process name already contains ClassroomWinAppService.
                if (this.moduleName == "SINIFV2")
                {
                    hataAdimi = "çalışan sınıfv2 var mı kontrol ediliyor..";
                    if (startInfo.FileName.Contains("ClassroomWinApp"))
                    {
                        bool serviceIsRunning = false;
                        var classServis = "ClassroomWinAppService";

                        Process[] pro = Process.GetProcesses();
                        hataAdimi = "çalışan sınıf servis varsa kapatılıyor";

                        if (pro.Where(t => t.ProcessName.Contains(classServis)).Count() > 0)
                        {
                            serviceIsRunning = true;
                            hataAdimi = "Service is running";
                        }
                        if (!serviceIsRunning)
                        {
                            hataAdimi = "Sinif servis çalıştırılıyor";
                            ProcessStartInfo serviceStart = new ProcessStartInfo();
                            serviceStart.CreateNoWindow = false;
                            serviceStart.UseShellExecute = false;
                            serviceStart.FileName = AppDomain.CurrentDomain.BaseDirectory + "ClassroomWinAppService.exe";
                            hataAdimi = "Servis is starting Error SINIFV2";
                            Process.Start(serviceStart);


                        }

                    }
                }
                Process.Start(startInfo);
                // Waits the given number of milliseconds after starting the module, before this
                // application exits.
                Thread.Sleep(ThreadSleep);
            }
            catch (Exception ex)
            {
                // The full exception is logged as JSON. The message box adds the step and the
                // expected executable path.
                Log.HataLoguYaz(JsonConvert.SerializeObject(ex));
                MessageBox.Show("-> " + hataAdimi + "\r\n-> Program silinmiş veya yeri değiştirilmiş olabilir \r\n " + startInfo.FileName + "\r\n ->" + ex.Message, "Solveren Uyarı !", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            // Exiting raises Updater_FormClosing, which may start a pending launcher updater and
            // then ends the process.
            Application.Exit();
        }

        /// <summary>
        /// Ends the running process of the named module, plus its companion service for the SINIF
        /// variants. Any failure is rethrown with the current step marker.
        /// </summary>
        private void ModulKapat(string modulIsmi)
        {
            string _modulIsmi = "";
            try
            {

                // Matching is exact and case-sensitive. An unlisted name leaves the executable
                // name empty, so the final kill step finds no process by that name.
                switch (modulIsmi)
                {
                    case "INFO":
                        _modulIsmi = "Solveren Info Modülü.exe";
                        break;
                    case "SINIF":
                        _modulIsmi = "Solveren Sınıf Modülü.exe";
                        break;
                    case "SINIFV2":
                        _modulIsmi = "ClassroomWinApp.exe";
                        break;
                    case "YONETIM":
                        _modulIsmi = "Solveren Yönetim Modülü.exe";
                        break;
                    case "KIOSKV2":
                        _modulIsmi = "KioskWinApp.exe";
                        break;
                    case "SERVER":
                        _modulIsmi = "SignalRServer.exe";
                        break;
                    default:
                        break;
                }
                Application.DoEvents();
                Process[] pro = Process.GetProcesses();
                // SINIFV2 is tested before SINIF because "SINIFV2" also contains "SINIF".
                // Reversing the order would kill SinifService processes instead of
                // ClassroomWinAppService.
                if (modulIsmi.ToUpper().Contains("SINIFV2"))
                {
                    var classService = pro.Where(t => t.ProcessName.Contains("ClassroomWinAppService"))
                                      .ToList();
                    if (classService != null)
                    {
                        hataAdimi = "ClassroomWinAppService çalışıyor mu evet";
                        try
                        {
                            foreach (var item in classService)
                            {
                                item.Kill();
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                else if (modulIsmi.ToUpper().Contains("SINIF"))
                {
                    var classService = pro.Where(t => t.ProcessName.Contains("SinifService"))
                                        .ToList();
                    if (classService != null)
                    {
                        hataAdimi = "sinifServiceCalisiyorMu evet";
                        foreach (var item in classService)
                        {
                            item.Kill();
                        }
                    }
                }
                // Process names have no extension, so ".exe" is stripped before comparing. For
                // example, "KioskWinApp.exe" matches process name "KioskWinApp".
                var list = Process.GetProcesses().Where(t => t.ProcessName == _modulIsmi.Replace(".exe", string.Empty))
                                .ToList();
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        item.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(hataAdimi + "--" + ex.Message);
            }
            // Short pause after the kills and before the caller continues.
            Thread.Sleep(100);
        }

        private async void CheckModuleUpdate()
        {
            try
            {
                moduleName = _iniislem.oku("ClientSettings", "ModulAdi");

                hataAdimi = "2";
                if (moduleName.ToUpper().Contains("SINIFV2"))
                {
                    hataAdimi = "ModulKapat() SINIFV2";
                    ModulKapat(moduleName.ToUpper());
                    hataAdimi = "2.2";
                }
                hataAdimi = "3";
                if (moduleName.ToUpper().Contains("KIOSKV2"))
                {
                    hataAdimi = "ModulKapat()";
                    ModulKapat(moduleName.ToUpper());
                    hataAdimi = "3.2";
                }
                Thread.Sleep(5000);
                hataAdimi = "4";
                await GuncellemeVarmi(moduleName).ContinueWith(task =>
                {
                    hataAdimi = "4.1";
                    ModulBaslat(1000, moduleName);
                    hataAdimi = "4.2";
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(moduleName + "-" + hataAdimi + "-" + ex.Message);
            }

        }


        #region File download text and progresbar
        /// <summary>
        /// Same progress display as the launcher handler, used for module package downloads.
        /// </summary>
        private void Module_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesIn = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            double percentage = totalBytes > 0 ? bytesIn / totalBytes * 100 : 0;
            ChangeProgressLabel(string.Format("İndirilen : %{0} - {1} / {2}", int.Parse(Math.Truncate(percentage).ToString()), SizeSuffix(e.BytesReceived), SizeSuffix(e.TotalBytesToReceive)));
            ChangeProgressbarValue(int.Parse(Math.Truncate(percentage).ToString()));
        }

        [Obsolete]
        private async void Module_DownloadFileCompleted2(object sender, AsyncCompletedEventArgs e)
        {
            if (File.ReadAllBytes(downloadFilePath).Length > 1)
            {
                string modName = _iniislem.oku("ClientSettings", "ModulName");
                ModulKapat(modName);
                progressBar1.Invoke(new MethodInvoker(() =>
                {
                    progressBar1.Visible = false;
                }));

                ChangeProgressLabel("Dosya çıkartılıyor..");
                using (FileStream fileStream = File.OpenRead(downloadFilePath))
                {
                    try
                    {

                        using (var ra = new RarArchive(downloadFilePath))
                        {
                            ra.ExtractToDirectory(AppDomain.CurrentDomain.BaseDirectory);
                        }
                    }
                    catch (InvalidDataException ex)
                    {
                        using (Archive af = new Archive(fileStream))
                        { //load archive
                            af.ExtractToDirectory(AppDomain.CurrentDomain.BaseDirectory);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.HataLoguYaz("Module_DownloadFileCompleted2");
                    }
                }
                File.Delete(downloadFilePath);

                await GuncellemeVarmi(modName);
            }
            else
            {
                ChangeProgressLabel("Uygulamanız güncel");
                if (File.Exists(downloadFilePath))
                {
                    File.Delete(downloadFilePath);
                }
                this.Size = new Size(592, 336);
                progressBar1.Invoke(new MethodInvoker(() =>
                {
                    progressBar1.Visible = false;
                }));
                string modName = _iniislem.oku("ClientSettings", "ModulAdi");
                ChangeProgressLabel("Uygulamanız güncel, Uygulama başlatılıyor.." + modName);
                Thread.Sleep(100);
                indirmeIslemiBitti = true;
            }
        }
        bool indirmeIslemiBitti = false;
        [Obsolete]
        private async void Module_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A file of more than one byte is treated as a package to install; otherwise the
            // module is started as it is.
            if (File.ReadAllBytes(downloadFilePath).Length > 1)
            {
                //modulu kapat
                ModulKapat(moduleName);

                //progresbarları gizle
                progressBar1.Invoke(new MethodInvoker(() =>
                {
                    progressBar1.Visible = false;
                }));

                //dosya indirildi, zipi açıyor
                ChangeProgressLabel("Dosya çıkartılıyor..");
                bool cikartilamadi = false;
                // Extraction runs on a thread-pool task. The method resumes after it finishes,
                // with cikartilamadi telling whether it failed.
                await Task.Factory.StartNew(() =>
                {
                    try
                    {
                        try
                        {
                            Application.DoEvents();
                            // The package is first opened as RAR and extracted over the program
                            // folder.
                            using (var ra = new RarArchive(downloadFilePath))
                            {
                                ra.ExtractToDirectory(AppDomain.CurrentDomain.BaseDirectory);
                                // The ini Version is updated only after extraction succeeds, so a
                                // failed package keeps the old version for the next check.
                                _iniislem.yaz("ClientSettings", "Version", versionServer.AppVersion.ToString());
                            }
                        }
                        catch (InvalidDataException ex)
                        {
                            // When the RAR reader raises InvalidDataException, the same file is
                            // opened with the general Archive reader and extracted the same way.
                            Thread.Sleep(100);
                            Application.DoEvents();
                            using (Archive af = new Archive(downloadFilePath))
                            { //load archive
                                af.ExtractToDirectory(AppDomain.CurrentDomain.BaseDirectory);
                                _iniislem.yaz("ClientSettings", "Version", versionServer.AppVersion.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other extraction error is logged and shown, and the flag sends
                        // control to start the installed module.
                        cikartilamadi = true;
                        Log.HataLoguYaz("Module_DownloadFileCompleted => " + ex);
                        MessageBox.Show("Module_DownloadFileCompleted => " + ex);
                    }
                });

                if (progressBar1.InvokeRequired)
                {
                    progressBar1.Invoke(new MethodInvoker(() =>
                    {
                        progressBar1.Visible = false;
                    }));
                }
                progressBar1.Visible = false;
                Thread.Sleep(200);

                try
                {
                    if (progressBar1.InvokeRequired)
                    {
                        progressBar1.Invoke(new MethodInvoker(() =>
                        {
                            progressBar1.Visible = false;
                        }));
                    }
                    else
                    {
                        progressBar1.Visible = false;
                    }
                    if (lblGuncelleniyor.InvokeRequired)
                    {
                        lblGuncelleniyor.Invoke(new MethodInvoker(() =>
                        {
                            lblGuncelleniyor.Visible = false;
                        }));
                    }
                    lblGuncelleniyor.Visible = false;
                    // The downloaded zip is deleted whether or not extraction worked; errors in
                    // this cleanup block are ignored.
                    File.Delete(downloadFilePath);
                }
                catch (Exception ex)
                {
                }
                // On failure, the installed module starts. On success, UpdateStart checks again
                // with the version just written, so packages apply one after another until the
                // server sends no payload.
                if (cikartilamadi)
                {
                    ModulBaslat(500, moduleName);
                }
                else
                {
                    await UpdateStart();
                }
            }
            else
            {
                // Branch for an empty or one-byte download: the file is removed, the status row is
                // hidden, and the installed module is started.
                ChangeProgressLabel("Uygulamanız güncel");
                if (File.Exists(downloadFilePath))
                {
                    File.Delete(downloadFilePath);
                }
                if (progressBar1.InvokeRequired)
                {
                    progressBar1.Invoke(new MethodInvoker(() =>
                    {
                        progressBar1.Visible = false;
                    }));
                }
                else
                {
                    progressBar1.Visible = false;
                }
                if (lblGuncelleniyor.InvokeRequired)
                {
                    lblGuncelleniyor.Invoke(new MethodInvoker(() =>
                    {
                        lblGuncelleniyor.Visible = false;
                    }));
                }
                lblGuncelleniyor.Visible = false;

                ChangeProgressLabel("Uygulamanız güncel, başlatılıyor.. " + moduleName);
                ModulBaslat(500, moduleName);
                indirmeIslemiBitti = true;
            }
        }
        #endregion
        /// <summary>
        /// Grows the form to 366 pixels and shows the bar with the given value. The value must lie
        /// in the bar's default 0–100 range, which the truncated percentage gives.
        /// </summary>
        private void ChangeProgressbarValue(int progressValue)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    this.Size = new Size(592, 366);
                }));
            }
            if (progressBar1.InvokeRequired)
            {
                progressBar1.Invoke(new MethodInvoker(() =>
                {
                    progressBar1.Visible = true;
                    progressBar1.Value = progressValue;
                }));
            }
            this.Size = new Size(592, 366);
            progressBar1.Visible = true;
            progressBar1.Value = progressValue;
            // Pumps pending messages so the bar repaints while the download continues.
            Application.DoEvents();

        }

        /// <summary>
        /// Sets the status text, marshalling through Invoke when off the UI thread, then pumps
        /// messages so it shows at once.
        /// </summary>
        private void ChangeProgressLabel(string value)
        {
            if (lblGuncelleniyor.InvokeRequired)
            {
                lblGuncelleniyor.Invoke(new MethodInvoker(() =>
                {
                    lblGuncelleniyor.Text = value;
                }));
            }

            lblGuncelleniyor.Text = value;
            Application.DoEvents();
        }

        /// <summary>
        /// Kill ends the process without raising FormClosing, so a pending launcher updater in
        /// startInfoLauncher is not started.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Final exit point for normal closes. It starts Updater.Update.exe only when a launcher
        /// package was prepared, then ends the process with the current exit code.
        /// </summary>
        private void Updater_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(startInfoLauncher.FileName))
            {

                Process.Start(startInfoLauncher);
            }
            Environment.Exit(Environment.ExitCode);
        }

        private void LogYaz()
        {

        }

        /// <summary>
        /// Standard form disposal of the designer components container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer layout: the borderless, centred form has a 595-pixel-wide stretched picture at
        /// the top, a status label docked to the bottom, and a hidden progress bar at y 319 that
        /// ChangeProgressbarValue reveals.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmUpdaterv2));
            this.btnClose = new System.Windows.Forms.Button();
            this.lblVersion = new System.Windows.Forms.Label();
            this.lblGuncelleniyor = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(557, 11);
            this.btnClose.Margin = new System.Windows.Forms.Padding(2);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(26, 20);
            this.btnClose.TabIndex = 18;
            this.btnClose.Text = "X";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.lblVersion.Location = new System.Drawing.Point(536, 313);
            this.lblVersion.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(17, 13);
            this.lblVersion.TabIndex = 17;
            this.lblVersion.Text = "V:";
            // 
            // lblGuncelleniyor
            // 
            this.lblGuncelleniyor.BackColor = System.Drawing.Color.Transparent;
            this.lblGuncelleniyor.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblGuncelleniyor.Font = new System.Drawing.Font("Comic Sans MS", 10F, System.Drawing.FontStyle.Bold);
            this.lblGuncelleniyor.ForeColor = System.Drawing.Color.Blue;
            this.lblGuncelleniyor.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblGuncelleniyor.Location = new System.Drawing.Point(0, 305);
            this.lblGuncelleniyor.Name = "lblGuncelleniyor";
            this.lblGuncelleniyor.Size = new System.Drawing.Size(594, 27);
            this.lblGuncelleniyor.TabIndex = 16;
            this.lblGuncelleniyor.Text = "Güncelleme Kontrol Ediliyor..";
            this.lblGuncelleniyor.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.lblGuncelleniyor.UseWaitCursor = true;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(-1, -1);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(595, 303);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 15;
            this.pictureBox1.TabStop = false;
            // 
            // progressBar1
            // 
            this.progressBar1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.progressBar1.Location = new System.Drawing.Point(85, 319);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(435, 23);
            this.progressBar1.TabIndex = 14;
            this.progressBar1.UseWaitCursor = true;
            this.progressBar1.Value = 50;
            this.progressBar1.Visible = false;
            // 
            // frmUpdaterv2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(594, 332);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblGuncelleniyor);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmUpdaterv2";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Form1";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Updater_FormClosing);
            this.Shown += new System.EventHandler(this.Updater_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
