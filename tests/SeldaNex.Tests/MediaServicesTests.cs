namespace SeldaNex.Tests;

// Shares AppSettings.Current with DataClassTests: the collection keeps them from running at once.
[Collection("AppSettings.Current")]
public class MediaServicesTests
{
    // A page goes to pixels fitted to the 1920x1080 output, opaque white where nothing is drawn.
    [Fact]
    public void PdfPage_renders_to_output_sized_opaque_pixels()
    {
        string pdf = TestPdf.Write(Path.Combine(TestFolders.NewDir(), "page.pdf"), 1, 960, 540);

        var page = PdfRenderer.RenderPage(pdf, 0);

        Assert.NotNull(page);
        Assert.Equal((1920, 1080, 1920 * 1080 * 4), (page.Width, page.Height, page.Bgra.Length));
        Assert.True(page.Bgra[0] > 250 && page.Bgra[3] == 255, "white, opaque");
    }

    [Fact]
    public void Missing_pdf_renders_nothing()
    {
        Assert.Null(PdfRenderer.RenderPage(Path.Combine(TestFolders.NewDir(), "missing.pdf"), 0));
    }

    // The next PDF's first pages are rendered ahead, none past its last page (no false errors in the log).
    [Fact]
    public async Task Prefetch_stops_at_the_last_page()
    {
        string pdf = TestPdf.Write(Path.Combine(TestFolders.NewDir(), "short.pdf"), 2);

        await PdfRenderer.Prefetch(pdf, 0, 3);

        Assert.DoesNotContain(pdf, File.ReadAllText(RegiaLogger.FilePath));
    }

    // Without the item's own buffer (MediaFor's test), the setting's, else the automatic one.
    [Fact]
    public void EffectiveCacheMs_setting_then_automatic()
    {
        var saved = AppSettings.Current;
        try
        {
            AppSettings.Current = new AppSettings { LiveBufferMs = 2500 };
            var item = new MediaItem { Type = MediaType.LiveSource, SourceKind = "Stream", FilePath = "rtsp://cam.example/stream1" };
            Assert.Equal(2500, LiveSourcePlayer.EffectiveCacheMs(item, ""));
            AppSettings.Current.LiveBufferMs = 0;
            Assert.Equal(1000, LiveSourcePlayer.EffectiveCacheMs(item, ""));
        }
        finally
        {
            AppSettings.Current = saved;
        }
    }
}
