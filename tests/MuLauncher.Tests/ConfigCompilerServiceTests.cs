/*
 * Compiles a LauncherConfig into a real DLL in a temp folder, reads it back through reflection,
 * and checks that a value the compiler rejects makes the call fail without leaving a file.
 */
using System.IO;
using System.Reflection;
using MuLauncher.Admin.Services;
using MuLauncher.Core.Models;
using Xunit;

namespace MuLauncher.Tests;

public class ConfigCompilerServiceTests
{
    [Fact]
    public void CompileConfigDll_WritesSettingsThatLoadBackFromBytes()
    {
        using var folder = new TempFolder();
        string dll = Path.Combine(folder.Path, "Launcher.Config.dll");
        // ServerName mixes quotes and backslashes, so the round trip shows that these characters
        // reach the compiled field unchanged.
        var config = new LauncherConfig
        {
            ServerName = "Mu \"Legend\" C:\\Games\\",
            EnableServerStatus = true,
            ServerStatusPort = 55901,
            LauncherWidth = 1080,
            StartButtonStyle = "CyberNeon",
            ServerVersionFgColor = "#FFFFFFFF"
        };

        // The compiler output is passed as the assertion message, so a failed compile shows why it
        // failed.
        Assert.True(new ConfigCompilerService().CompileConfigDll(config, dll, out string errors), errors);

        // As LoadConfigFromDll does: the bytes are loaded, so the file stays unlocked.
        var type = Assembly.Load(File.ReadAllBytes(dll)).GetType("MuLauncher.Config.Settings")!;
        object? Field(string name) => type.GetField(name, BindingFlags.Public | BindingFlags.Static)!.GetValue(null);
        Assert.Equal(config.ServerName, Field("ServerName"));
        Assert.Equal(true, Field("EnableServerStatus"));
        Assert.Equal(55901, Field("ServerStatusPort"));
        Assert.Equal(1080, Field("LauncherWidth"));
        Assert.Equal("CyberNeon", Field("StartButtonStyle"));
        Assert.Equal("#FFFFFFFF", Field("ServerVersionFgColor"));
        // LicenseDomain was never set, so its field holds the class default, the empty string.
        Assert.Equal("", Field("LicenseDomain"));
    }

    [Fact]
    public void CompileConfigDll_ValueWithLineBreak_FailsAndWritesNothing()
    {
        using var folder = new TempFolder();
        string dll = Path.Combine(folder.Path, "Launcher.Config.dll");

        // A raw line break inside a value breaks compilation. The test expects compiler error
        // codes, which start with "CS", and no DLL on disk.
        bool ok = new ConfigCompilerService().CompileConfigDll(new LauncherConfig { ServerHeader = "one\ntwo" }, dll, out string errors);

        Assert.False(ok);
        Assert.Contains("CS", errors);
        Assert.False(File.Exists(dll));
    }
}
