using System;
using System.Collections.Generic;

namespace MuLauncher.Core.Models;

/// <summary>
/// The list of files that make up one update, as the launcher reads it from manifest.json.
/// </summary>
public class UpdateManifest
{
    public string Version { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string BaseDownloadUrl { get; set; } = "";
    public List<FileEntry> Files { get; set; } = new List<FileEntry>();
}
