/*
 * Builds and signs a manifest over a temp folder, then saves and reloads it. The test checks which
 * entries are listed, their CRC and size, and that the signature covers the compact JSON.
 */
using System.IO;
using System.Linq;
using MuLauncher.Admin.Services;
using MuLauncher.Core.Models;
using MuLauncher.Core.Utilities;
using Newtonsoft.Json;
using Xunit;

namespace MuLauncher.Tests;

public class ManifestBuilderServiceTests
{
    [Fact]
    public void BuildAndSignManifest_ListsPatchFilesThenFolders_AndSignsCompactJson()
    {
        using var folder = new TempFolder();
        folder.Write("Data/Player.bmd", "123456789");
        folder.Write("main.exe", "exe");
        // cache.tmp, manifest.json and launcher_log.txt are missing from the expected list, so the
        // builder must skip them.
        folder.Write("cache.tmp", "x");
        folder.Write("manifest.json", "{}");
        folder.Write("Data/launcher_log.txt", "log");

        var service = new ManifestBuilderService();
        var signed = service.BuildAndSignManifest(folder.Path, "1.2", "https://example.test/updates");

        var files = signed.Manifest.Files;
        // Files come first in no fixed order, hence the sort; folders follow, here only Data.
        Assert.Equal(new[] { "Data/Player.bmd", "main.exe" }, files.Take(2).Select(f => f.RelativePath).OrderBy(p => p));
        Assert.Equal(new[] { false, false, true }, files.Select(f => f.IsDirectory));
        Assert.Equal("Data", files[2].RelativePath);
        var player = files.Single(f => f.RelativePath == "Data/Player.bmd");
        // CBF43926 is the standard CRC-32 check value of the text "123456789", whose 9 bytes also
        // give the Size of 9.
        Assert.Equal("CBF43926", player.Crc32);
        Assert.Equal(9, player.Size);
        Assert.Equal("1.2", signed.Manifest.Version);
        Assert.Equal("https://example.test/updates", signed.Manifest.BaseDownloadUrl);

        Assert.Equal("HMAC-SHA256", signed.Algorithm);
        Assert.Equal(ManifestSecurity.ComputeSignature(JsonConvert.SerializeObject(signed.Manifest, Formatting.None)), signed.Signature);
        // Signing the indented JSON gives a different value, so only the compact Formatting.None
        // form matches the stored signature.
        Assert.NotEqual(ManifestSecurity.ComputeSignature(JsonConvert.SerializeObject(signed.Manifest, Formatting.Indented)), signed.Signature);
        Assert.Matches("^[0-9A-F]{64}$", signed.Signature);

        string output = Path.Combine(folder.Path, "out.json");
        service.SaveSignedManifest(signed, output);
        var read = JsonConvert.DeserializeObject<SignedUpdateManifest>(File.ReadAllText(output))!;
        Assert.Equal(signed.Signature, read.Signature);
        Assert.Equal(files.Select(f => (f.RelativePath, f.Crc32, f.Size, f.IsDirectory)), read.Manifest.Files.Select(f => (f.RelativePath, f.Crc32, f.Size, f.IsDirectory)));
    }
}
