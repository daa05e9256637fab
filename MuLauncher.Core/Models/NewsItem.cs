/*
 * A news entry's title and address, serialized inside NewsConfig.Items.
 */
namespace MuLauncher.Core.Models;

public class NewsItem
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}
