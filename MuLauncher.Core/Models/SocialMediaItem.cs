/*
 * A social link with an on/off flag, kept in NewsConfig.SocialMediaItems.
 */
namespace MuLauncher.Core.Models;

public class SocialMediaItem
{
    public string Platform { get; set; } = "";
    public string Url { get; set; } = "";
    public bool IsEnabled { get; set; }
}
