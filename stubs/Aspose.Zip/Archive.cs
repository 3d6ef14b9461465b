// Stand-in for Aspose.Zip, which is not served here: only the members that frmUpdaterv2 calls.
// Archive unpacks a ZIP with System.IO.Compression, RarArchive a RAR with SharpCompress.
using System;
using System.IO;
using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Aspose.Zip
{
    public class Archive : IDisposable
    {
        private readonly ZipArchive zip;

        public Archive(string dosyaYolu)
        {
            var akis = File.OpenRead(dosyaYolu);
            try
            {
                zip = new ZipArchive(akis, ZipArchiveMode.Read);
            }
            catch
            {
                // Not a ZIP: the file is closed before the error goes on, so it can be deleted.
                akis.Dispose();
                throw;
            }
        }

        public Archive(Stream akis)
        {
            zip = new ZipArchive(akis, ZipArchiveMode.Read);
        }

        public void ExtractToDirectory(string klasor)
        {
            foreach (var kayit in zip.Entries)
            {
                string hedef = Path.Combine(klasor, kayit.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                if (kayit.Name.Length > 0)
                {
                    kayit.ExtractToFile(hedef, true);
                }
            }
        }

        public void Dispose()
        {
            zip.Dispose();
        }
    }
}

namespace Aspose.Zip.Rar
{
    public class RarArchive : IDisposable
    {
        private readonly SharpCompress.Archives.Rar.RarArchive rar;

        public RarArchive(string dosyaYolu)
        {
            try
            {
                rar = SharpCompress.Archives.Rar.RarArchive.Open(dosyaYolu);
                rar.Entries.GetEnumerator().MoveNext();
            }
            catch (InvalidFormatException ex)
            {
                rar?.Dispose();
                throw new InvalidDataException(ex.Message, ex);
            }
        }

        public void ExtractToDirectory(string klasor)
        {
            foreach (var kayit in rar.Entries)
            {
                if (!kayit.IsDirectory)
                {
                    kayit.WriteToDirectory(klasor, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                }
            }
        }

        public void Dispose()
        {
            rar.Dispose();
        }
    }
}
