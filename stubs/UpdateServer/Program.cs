// Stand-in for the update server that the updater asks (url + api/CheckUpdate), which is not in
// the project. Started as: UpdateServer.exe <packages folder> <port>; it listens on
// http://127.0.0.1:<port>/ until stopped. The packages folder holds <module>/<version>.zip (or .rar).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using UpdaterV2.Models;

namespace UpdateServer
{
    static class Program
    {
        static string paketKlasoru;
        static string adres;

        static void Main(string[] args)
        {
            paketKlasoru = Path.GetFullPath(args[0]);
            adres = $"http://127.0.0.1:{args[1]}/";
            var dinleyici = new HttpListener();
            dinleyici.Prefixes.Add(adres);
            dinleyici.Start();
            Console.WriteLine("Dinleniyor: " + adres);
            while (true)
            {
                var baglam = dinleyici.GetContext();
                try
                {
                    Cevapla(baglam.Request, baglam.Response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                baglam.Response.Close();
            }
        }

        static void Cevapla(HttpListenerRequest istek, HttpListenerResponse cevap)
        {
            string yol = istek.Url.AbsolutePath;
            if (yol.Equals("/api/CheckUpdate", StringComparison.OrdinalIgnoreCase))
            {
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(GuncellemeKontrol(istek.QueryString["moduleName"], istek.QueryString["version"])));
                cevap.ContentType = "application/json";
                cevap.ContentLength64 = json.Length;
                cevap.OutputStream.Write(json, 0, json.Length);
                return;
            }
            string dosya = Path.Combine(paketKlasoru, Uri.UnescapeDataString(yol.TrimStart('/')));
            if (!File.Exists(dosya))
            {
                cevap.StatusCode = 404;
                return;
            }
            byte[] icerik = File.ReadAllBytes(dosya);
            cevap.ContentLength64 = icerik.Length;
            cevap.OutputStream.Write(icerik, 0, icerik.Length);
        }

        static ResultDto GuncellemeKontrol(string modul, string versiyon)
        {
            if (!Version.TryParse(versiyon, out Version mevcut))
            {
                return new ResultDto { Success = false, Message = "Geçersiz versiyon: " + versiyon };
            }
            string klasor = Path.Combine(paketKlasoru, modul ?? "");
            if (string.IsNullOrWhiteSpace(modul) || !Directory.Exists(klasor))
            {
                return new ResultDto { Success = false, Message = "Modül bulunamadı: " + modul };
            }
            var enYeni = new DirectoryInfo(klasor).GetFiles()
                .Where(d => d.Extension == ".zip" || d.Extension == ".rar")
                .Select(d => new { Dosya = d, Versiyon = Version.TryParse(Path.GetFileNameWithoutExtension(d.Name), out Version v) ? v : null })
                .Where(p => p.Versiyon != null && p.Versiyon > mevcut)
                .OrderByDescending(p => p.Versiyon)
                .FirstOrDefault();
            if (enYeni == null)
            {
                return new ResultDto { Success = true };
            }
            return new ResultDto
            {
                Success = true,
                Payload = new VersionControl
                {
                    ModulName = modul,
                    AppVersion = enYeni.Versiyon.ToString(),
                    FilePath = adres + modul + "/" + enYeni.Dosya.Name,
                    FileSize = enYeni.Dosya.Length,
                    IsEnable = true,
                    CreateDate = enYeni.Dosya.LastWriteTime
                }
            };
        }
    }
}
