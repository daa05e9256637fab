/*
 * Checks that AdminSettings survives being written as indented JSON with Newtonsoft.Json and read
 * back, as the admin tool's save and load do.
 */
using MuLauncher.Admin;
using Newtonsoft.Json;
using Xunit;

namespace MuLauncher.Tests;

public class AdminSettingsTests
{
    [Fact]
    public void Settings_RoundTripAsSaveAndLoadDo()
    {
        // As BtnSaveSettings_Click writes admin_settings.json and LoadAdminSettings reads it.
        var saved = new AdminSettings { SourceDir = "C:\\Mu\\Update", FtpHost = "ftp.example.test", FtpPort = 2121, LicenseDomain = "launcher.example.test" };
        var read = JsonConvert.DeserializeObject<AdminSettings>(JsonConvert.SerializeObject(saved, Formatting.Indented))!;
        // The tuple checks all four values in one assertion, and port 2121 shows that a
        // non-default port is kept.
        Assert.Equal((saved.SourceDir, saved.FtpHost, 2121, saved.LicenseDomain), (read.SourceDir, read.FtpHost, read.FtpPort, read.LicenseDomain));
    }
}
