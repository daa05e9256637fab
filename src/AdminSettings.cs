/*
 * Holds the admin tool's editable values: the patch source folder, patch name, base download URL
 * and version, FTP connection details (port 21 and "/public_html/updates" by default) and license
 * fields.
 */
namespace MuLauncher.Admin;

public class AdminSettings
{
    public string SourceDir { get; set; } = "";
    public string PatchName { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string Version { get; set; } = "";

    public string FtpHost { get; set; } = "";
    public string FtpUser { get; set; } = "";
    public int FtpPort { get; set; } = 21;
    
    public string FtpPassword { get; set; } = "";
    public string FtpRemotePath { get; set; } = "/public_html/updates";

    public string LicenseUser { get; set; } = "";
    public string LicensePassword { get; set; } = "";
    public string LicenseUrl { get; set; } = "";
    public string LicenseDomain { get; set; } = "";
}
