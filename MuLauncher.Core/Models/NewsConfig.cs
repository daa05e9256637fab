using System.Collections.Generic;

namespace MuLauncher.Core.Models;

/// <summary>
/// The launcher's add-ons, written to and read from Complementos.xml with XmlSerializer.
/// </summary>
public class NewsConfig
{
    public bool ShowNewsButton { get; set; }
    public string MainMarqueeNews { get; set; } = "";
    public string ButtonText { get; set; } = "";
    public List<SocialMediaItem> SocialMediaItems { get; set; } = new List<SocialMediaItem>();
    public List<NewsItem> Items { get; set; } = new List<NewsItem>();
}
