namespace MuLauncher.Core.Models;

/// <summary>
/// A manifest with the signature of its compact JSON and the name of the algorithm used.
/// </summary>
public class SignedUpdateManifest
{
    public UpdateManifest Manifest { get; set; } = new UpdateManifest();
    public string Signature { get; set; } = "";
    public string Algorithm { get; set; } = "";
}
