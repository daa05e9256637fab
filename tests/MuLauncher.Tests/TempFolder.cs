/*
 * Test helper: the GUID in the folder name keeps parallel tests apart, and Write creates parent
 * folders so that paths like "Data/Player.bmd" work.
 */
using System;
using System.IO;

namespace MuLauncher.Tests;

/// <summary>
/// A fresh folder under the system temp path, removed on Dispose.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mulauncher-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string Write(string relativePath, string content)
    {
        string full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        // Errors are swallowed so that a file still held open cannot fail a test during cleanup.
        try { Directory.Delete(Path, true); } catch { }
    }
}
