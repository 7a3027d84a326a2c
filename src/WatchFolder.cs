/*
 * Holds one monitored folder's settings: its path, an optional name, a target id, and whether and
 * where files are backed up.
 */
namespace FileUploader
{
    public class WatchFolder
    {
        public string Path { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string TargetId { get; set; } = string.Empty;
        public bool BackupFiles { get; set; }
        public string BackupLocation { get; set; } = string.Empty;
    }
}
