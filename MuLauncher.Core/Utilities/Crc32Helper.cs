using System.IO;
using System.IO.Hashing;

namespace MuLauncher.Core.Utilities;

public static class Crc32Helper
{
    /// <summary>
    /// The CRC-32 of the file's bytes as 8 upper-case hex digits.
    /// </summary>
    public static string Compute(string path)
    {
        var crc = new Crc32();
        using (var stream = File.OpenRead(path))
            crc.Append(stream);
        return crc.GetCurrentHashAsUInt32().ToString("X8");
    }
}
