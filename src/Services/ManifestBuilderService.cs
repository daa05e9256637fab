/*
 * Builds an update manifest from a folder tree and signs it. Each kept file gets its relative
 * path, CRC32 and size, and each subfolder gets a directory entry. The compact JSON of the
 * manifest is passed to ManifestSecurity for the signature. SaveSignedManifest writes the signed
 * wrapper as indented JSON.
 */
using System;
using System.IO;
using MuLauncher.Core.Models;
using MuLauncher.Core.Utilities;
using Newtonsoft.Json;

namespace MuLauncher.Admin.Services;

public class ManifestBuilderService
{
    public SignedUpdateManifest BuildAndSignManifest(string sourceFolder, string version, string baseUrl)
    {
        var manifest = new UpdateManifest
        {
            Version = version,
            CreatedAt = DateTime.UtcNow,
            BaseDownloadUrl = baseUrl
        };

        var allFiles = Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories);
        
        foreach (var file in allFiles)
        {
            // Paths always use forward slashes, e.g. sub\a.bmp becomes sub/a.bmp.
            var relativePath = Path.GetRelativePath(sourceFolder, file).Replace("\\", "/");
            var fileName = Path.GetFileName(relativePath);

            // Files ending in .tmp or .db are skipped, as are files named manifest.json,
            // launcher_log.txt or version.dat in any subfolder.
            if (relativePath.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || 
                relativePath.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || 
                fileName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("launcher_log.txt", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("version.dat", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var fileInfo = new FileInfo(file);
            manifest.Files.Add(new FileEntry
            {
                RelativePath = relativePath,
                Crc32 = Crc32Helper.Compute(file),
                Size = fileInfo.Length,
                IsDirectory = false
            });
        }

        // Directory entries follow all file entries. Folders, including empty ones, are recorded
        // with Crc32 "0" and size 0.
        var allDirs = Directory.GetDirectories(sourceFolder, "*", SearchOption.AllDirectories);
        foreach (var dir in allDirs)
        {
            var relativePath = Path.GetRelativePath(sourceFolder, dir).Replace("\\", "/");
            manifest.Files.Add(new FileEntry
            {
                RelativePath = relativePath,
                Crc32 = "0",
                Size = 0,
                IsDirectory = true
            });
        }

        // The signature covers this compact serialization, not the indented text
        // SaveSignedManifest writes. Matching it requires re-serializing Manifest with
        // Formatting.None rather than hashing the saved file.
        string rawJson = JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.None);
        string signature = ManifestSecurity.ComputeSignature(rawJson);

        return new SignedUpdateManifest
        {
            Manifest = manifest,
            Signature = signature,
            Algorithm = "HMAC-SHA256"
        };
    }

    public void SaveSignedManifest(SignedUpdateManifest manifest, string outputPath)
    {
        string jsonOutput = JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(outputPath, jsonOutput);
    }
}
