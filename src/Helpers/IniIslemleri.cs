/*
 * Reads and writes individual keys in a Windows INI file through the kernel32 private-profile
 * functions. The file path is fixed once in the constructor and reused by every read and write.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace UpdaterV2.Helpers
{
    public class IniIslemleri
    {

        public string kök;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string bölüm, string başlık, string değer, string dosyayolu);

        [DllImport("kernel32")]

        private static extern int GetPrivateProfileString(string bölüm, string başlık, string bağıntı, StringBuilder düzen, int boyut, string dosyayolu);

        public IniIslemleri(string inikök)
        {

            if (string.IsNullOrWhiteSpace(inikök))
            {
                // A null, empty or whitespace-only argument falls back to Ayarlar.ini in the
                // application's base directory.
                this.kök = AppDomain.CurrentDomain.BaseDirectory + "Ayarlar.ini";
            }
            else
            {
                this.kök = inikök;
            }
        }

        public void yaz(string bölüm, string başlık, string değer)
        {
            WritePrivateProfileString(bölüm, başlık, değer, this.kök);
        }

        public string oku(string bölüm, string başlık)
        {

            // The buffer holds at most 254 characters plus the terminator, so longer values come
            // back cut short.
            StringBuilder sb = new StringBuilder(255);
            // A missing section or key yields the empty default string.
            GetPrivateProfileString(bölüm, başlık, "", sb, 255, this.kök);
            return sb.ToString();
        }
    }
}
