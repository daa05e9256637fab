/*
 * Writes a NewsConfig with one news item and one social link to Complementos.xml with
 * XmlSerializer, reads it back, and compares every value that was set.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MuLauncher.Core.Models;
using Xunit;

namespace MuLauncher.Tests;

public class NewsConfigTests
{
    [Fact]
    public void Complementos_RoundTripsThroughXmlSerializer()
    {
        using var folder = new TempFolder();
        string file = Path.Combine(folder.Path, "Complementos.xml");
        // The marquee text has non-ASCII characters, so the round trip also checks the encoding:
        // StreamWriter writes UTF-8 by default, and the reader follows that.
        var config = new NewsConfig { ShowNewsButton = true, MainMarqueeNews = "¡Evento doble XP!" };
        config.Items.Add(new NewsItem { Title = "Parche 1.2", Url = "https://example.test/news/12" });
        config.SocialMediaItems.Add(new SocialMediaItem { Platform = "Discord", Url = "https://discord.test/x", IsEnabled = true });

        // As BtnSaveNews_Click writes it and LoadNewsConfig reads it.
        var serializer = new XmlSerializer(typeof(NewsConfig));
        // The writer is closed before the file is opened again, so the FileStream sees fully
        // flushed content and a released file.
        using (var writer = new StreamWriter(file)) serializer.Serialize(writer, config);
        NewsConfig read;
        using (var fs = new FileStream(file, FileMode.Open))
            read = (NewsConfig)serializer.Deserialize(fs)!;

        Assert.True(read.ShowNewsButton);
        Assert.Equal(config.MainMarqueeNews, read.MainMarqueeNews);
        Assert.Equal(("Parche 1.2", "https://example.test/news/12"), read.Items.Select(i => (i.Title, i.Url)).Single());
        Assert.Equal(("Discord", "https://discord.test/x", true), read.SocialMediaItems.Select(s => (s.Platform, s.Url, s.IsEnabled)).Single());
    }
}
