/*
 * One file in a version list: its name, expected hash, length in bytes, and a FileInfo for its
 * path.
 */
namespace SysaTia_Patcher_V3_WPF
{
    public class VerInfoEntry
    {
        public string FileName { get; set; }
        public string FileHash { get; set; }
        public FileInfo FileInfo { get; set; }
        public long FileLength { get; set; }
    }
}
