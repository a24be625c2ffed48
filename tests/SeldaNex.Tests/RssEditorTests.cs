namespace SeldaNex.Tests;

public class RssEditorTests
{
    // J11: the RSS editor's URL library saved as one .scrss file and loaded back.
    [Fact]
    public void Scrss_list_is_saved_and_loaded_back()
    {
        string path = Path.Combine(TestFolders.NewDir(), "fonti.scrss");
        RssSourceList.Save(path, new[]
        {
            new RssSourceItem { Name = "Notizie", Url = "https://sito.example/feed.xml" },
            new RssSourceItem { Name = "Meteo", Url = "https://meteo.example/rss", Enabled = false }
        });
        var back = RssSourceList.Load(path);
        Assert.Equal(new[] { ("Notizie", "https://sito.example/feed.xml", true), ("Meteo", "https://meteo.example/rss", false) },
            back.Select(s => (s.Name, s.Url, s.Enabled)));
    }
}
