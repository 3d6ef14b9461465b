/*
 * Describes one module release: its application and database versions, an enable flag, its
 * creation date, and the path and size of its file.
 */
using System;

namespace UpdaterV2.Models
{
    public class VersionControl
    {
        public int Id { get; set; }
        public string ModulName { get; set; }
        public string AppVersion { get; set; } //uygulamanın versiyonu
        public string DatabaseVersion { get; set; } //DBnin versiyonu
        public bool IsEnable { get; set; }
        public DateTime CreateDate { get; set; }
        public string FilePath { get; set; }
        public Int64 FileSize { get; set; }

    }
}
