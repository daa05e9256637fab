namespace MuLauncher.Core.Models;

/// <summary>
/// One file or folder of an update; RelativePath uses '/' and Crc32 is 8 upper-case hex digits.
/// </summary>
public class FileEntry
{
    public string RelativePath { get; set; } = "";
    public string Crc32 { get; set; } = "";
    public long Size { get; set; }
    public bool IsDirectory { get; set; }
}
