using System;
using System.Security.Cryptography;
using System.Text;

namespace MuLauncher.Core.Utilities;

public static class ManifestSecurity
{
    /// <summary>
    /// The launcher that checks the manifest must hold this same key.
    /// </summary>
    private const string SigningKey = "YOUR_MANIFEST_SIGNING_KEY";

    /// <summary>
    /// The HMAC-SHA256 of the UTF-8 text under SigningKey, as hex.
    /// </summary>
    public static string ComputeSignature(string json)
    {
        byte[] hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(SigningKey), Encoding.UTF8.GetBytes(json));
        return Convert.ToHexString(hash);
    }
}
