/*
 * Fetches a feed over HTTP and turns it into a flat list of RssEntry values; the other types hold
 * an RSS source's settings and cached entries. LoadAsync tells Atom from RSS by the root element's
 * local name. It matches child elements by local name as well, so namespace prefixes do not
 * matter.
 */
using System.Net.Http;
using System.Xml.Linq;

namespace SeldaNex;

public sealed class RssEntry
{
    public string Title { get; set; } = "";
    public string Link { get; set; } = "";
    public string Description { get; set; } = "";
    public string PubDate { get; set; } = "";
}

public sealed class RssSourceItem
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

public sealed class RssProfile
{
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public List<RssSourceItem>? Sources { get; set; }
    public bool AutoRefresh { get; set; }
    public int RefreshIntervalSeconds { get; set; } = 60;
    public int SelectedIndex { get; set; }
    public List<RssEntry>? Entries { get; set; }
    public TitlePreset? Titling { get; set; }
}

// Legge un feed RSS 2.0 (<item>) o Atom (<entry>); un errore di rete o di formato arriva al chiamante.
public static class RssReader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<List<RssEntry>> LoadAsync(string url)
    {
        // The shared client has a 20-second timeout. GetStringAsync throws for a failed request or
        // a non-success status, and Parse throws for malformed XML.
        var doc = XDocument.Parse(await Http.GetStringAsync(url));
        var root = doc.Root ?? throw new InvalidDataException("Feed vuoto.");
        // V returns the trimmed text of the first child with that local name, or an empty string
        // when there is none.
        string V(XElement e, string name) => e.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim() ?? "";
        if (root.Name.LocalName == "feed")
            return root.Elements().Where(e => e.Name.LocalName == "entry").Select(e => new RssEntry
            {
                Title = V(e, "title"),
                Link = e.Elements().FirstOrDefault(x => x.Name.LocalName == "link")?.Attribute("href")?.Value ?? "",
                Description = V(e, "summary") is { Length: > 0 } s ? s : V(e, "content"),
                PubDate = V(e, "updated") is { Length: > 0 } u ? u : V(e, "published")
            }).ToList();
        if (root.Name.LocalName is not ("rss" or "RDF"))
            throw new InvalidDataException("Il documento non è un feed RSS o Atom.");
        // Descendants, rather than direct children, finds items both under channel in RSS 2.0 and
        // directly under the RDF root.
        return root.Descendants().Where(e => e.Name.LocalName == "item").Select(e => new RssEntry
        {
            Title = V(e, "title"),
            Link = V(e, "link"),
            Description = V(e, "description"),
            PubDate = V(e, "pubDate")
        }).ToList();
    }
}
