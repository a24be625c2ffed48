namespace SeldaNex.Tests;

// Reads AppSettings.Current (the automatic buffer): runs apart from the tests that change it.
[Collection("AppSettings.Current")]
public class LiveSourceTests
{
    // What LibVLC opens for a live item: network address with user/password and the item's
    // buffer, both protocols for an address without one, a capture card through dshow://.
    [Fact]
    public void MediaFor_builds_the_address_and_options_of_each_kind()
    {
        var stream = new MediaItem { SourceKind = "Stream", SourceUser = "regia", SourcePassword = "p@ss w", NetworkCachingMs = 2500 };
        var (mrl, options) = Assert.Single(LiveSourcePlayer.MediaFor(stream, " rtsp://cam.example:554/stream1 "));
        Assert.Equal("rtsp://regia:p%40ss%20w@cam.example:554/stream1", mrl);
        Assert.Equal([":network-caching=2500"], options);

        var bare = LiveSourcePlayer.MediaFor(new MediaItem { SourceKind = "Stream" }, "cam.example/live");
        Assert.Equal(["rtsp://cam.example/live", "http://cam.example/live"], bare.Select(m => m.Mrl));
        Assert.Equal([":network-caching=1000", ":network-caching=3000"], bare.Select(m => m.Options.Single()));

        var card = new MediaItem { SourceKind = "Capture", FilePath = "dshow://", CaptureVideoDevice = "Intensity Pro 4K", CaptureAudioDevice = "Intensity Audio", CaptureSize = "1920x1080" };
        var capture = Assert.Single(LiveSourcePlayer.MediaFor(card, card.FilePath));
        Assert.Equal("dshow://", capture.Mrl);
        Assert.Equal([":dshow-vdev=Intensity Pro 4K", ":dshow-adev=Intensity Audio", ":live-caching=300", ":dshow-size=1920x1080"], capture.Options);
    }

    // A webcam's web page: the stream is found in it (a .m3u8, or an ipcamlive player's
    // address and stream id); a page without one gives null.
    [Fact]
    public async Task FindWebStreamAsync_finds_the_stream_in_the_page()
    {
        var pages = new Dictionary<string, string>
        {
            ["/hotel"] = "<script>var cfg = {\"src\":\"\\/live\\/cam1.m3u8?token=a&amp;b=1\"};</script>",
            ["/player/player.php"] = "<script>var address = 'http://127.0.0.1:9/'; var streamid = 'abc123';</script>",
            ["/none"] = "<html><body><video src=\"clip.mp4\"></video></body></html>"
        };
        using var server = TestHttp.Serve(ctx => pages[ctx.Request.Url!.AbsolutePath]);

        Assert.Equal(server.Url + "live/cam1.m3u8?token=a&b=1", await LiveSourcePlayer.FindWebStreamAsync(server.Url + "hotel"));
        Assert.Equal("http://127.0.0.1:9/streams/abc123/stream.m3u8", await LiveSourcePlayer.FindWebStreamAsync(server.Url + "player/player.php?alias=x"));
        Assert.Null(await LiveSourcePlayer.FindWebStreamAsync(server.Url + "none"));
    }
}
