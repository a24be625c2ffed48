/*
 * Exercises the program's data classes one by one: media detection and default layers, PDF page
 * counting, RSS and Atom reading from a local HTTP server, JSON round trips of a playlist project,
 * session recovery files, the one-time demo install, the Studio library and the Studio timer.
 * Tests that set the static AppSettings.Current do so at their start, and the class shares a
 * collection so they do not run alongside others that use it.
 */
using System.Text.Json;

namespace SeldaNex.Tests;

/// <summary>
/// xUnit runs tests of one collection one after another, so the shared AppSettings.Current is not
/// changed under a running test.
/// </summary>
[Collection("AppSettings.Current")]
public class DataClassTests
{
    // The kinds of AddFiles_Click's filter, as AddItem types and layers them.
    [Theory]
    [InlineData("clip.MP4", (int)MediaType.Video, 0)]
    [InlineData("doc.pdf", (int)MediaType.Image, 0)]
    [InlineData("song.flac", (int)MediaType.Audio, 0)]
    [InlineData("grafica.cg", (int)MediaType.CG, 2)]
    [InlineData("notes.txt", (int)MediaType.Unknown, 0)]
    public void Detect_and_DefaultLayer_follow_the_file_kind(string file, int type, int layer)
    {
        // Detection ignores case, as "clip.MP4" shows, and a PDF counts as an image.
        Assert.Equal((MediaType)type, MediaItem.Detect(file));
        Assert.Equal(layer, MediaItem.DefaultLayer(MediaItem.Detect(file)));
        // The PowerPoint layer is checked once per row, independently of the row's file.
        Assert.Equal(1, MediaItem.DefaultLayer(MediaType.PowerPoint));
    }

    // A PDF in the playlist learns its page count; a broken one stays a single still.
    [Fact]
    public void EnsurePdfInfo_counts_pages_and_leaves_a_broken_file_at_zero()
    {
        string dir = TestFolders.NewDir();
        var pdf = new MediaItem { FilePath = TestPdf.Write(Path.Combine(dir, "three.pdf"), 3), Type = MediaType.Image };
        // A three-page file must give PdfPageCount 3 and count as both a paged PDF and a paged
        // document.
        pdf.EnsurePdfInfo();
        Assert.Equal(3, pdf.PdfPageCount);
        Assert.True(pdf.IsPagedPdf && pdf.IsPagedDoc);
        var single = new MediaItem { FilePath = TestPdf.Write(Path.Combine(dir, "one.pdf"), 1), Type = MediaType.Image };
        single.EnsurePdfInfo();
        Assert.False(single.IsPagedPdf, "one page is a still timed like an image");

        string broken = Path.Combine(dir, "broken.pdf");
        // A text file with a .pdf name: EnsurePdfInfo must not throw and must leave the count at
        // 0.
        File.WriteAllText(broken, "not a pdf");
        var bad = new MediaItem { FilePath = broken, Type = MediaType.Image };
        bad.EnsurePdfInfo();
        Assert.Equal(0, bad.PdfPageCount);
        Assert.False(bad.IsPagedPdf);
    }

    // RSS 2.0 and Atom feeds are read; a page that is no feed is an error.
    [Fact]
    public async Task RssReader_reads_rss_and_atom_and_throws_on_a_non_feed()
    {
        var pages = new Dictionary<string, string>
        {
            ["/rss"] = "<rss version=\"2.0\"><channel><title>c</title><item><title>Uno</title><link>http://a/1</link><description>D1</description><pubDate>Mon, 01 Jan 2024</pubDate></item><item><title>Due</title></item></channel></rss>",
            ["/atom"] = "<feed xmlns=\"http://www.w3.org/2005/Atom\"><entry><title>Tre</title><link href=\"http://a/3\"/><summary>S3</summary><updated>2024-01-01</updated></entry></feed>",
            ["/html"] = "<html><body>no feed</body></html>"
        };
        // The handler picks each page by request path, so the three feeds are served from one
        // server.
        using var server = TestHttp.Serve(ctx => pages[ctx.Request.Url!.AbsolutePath]);

        var rss = await RssReader.LoadAsync(server.Url + "rss");
        // The second item has only a title and must still be read.
        Assert.Equal(new[] { "Uno", "Due" }, rss.Select(e => e.Title));
        Assert.Equal(("http://a/1", "D1", "Mon, 01 Jan 2024"), (rss[0].Link, rss[0].Description, rss[0].PubDate));

        var atom = Assert.Single(await RssReader.LoadAsync(server.Url + "atom"));
        // Atom's summary maps to Description, updated to PubDate and the link's href attribute to
        // Link.
        Assert.Equal(("Tre", "http://a/3", "S3", "2024-01-01"), (atom.Title, atom.Link, atom.Description, atom.PubDate));

        // ThrowsAnyAsync accepts any exception type, since the page is not tied to one error.
        await Assert.ThrowsAnyAsync<Exception>(() => RssReader.LoadAsync(server.Url + "html"));
    }

    // A .vplay written as Save_Click does (System.Text.Json) loads back whole; a minimal one keeps its defaults.
    [Fact]
    public void PlaylistProject_survives_save_and_load_and_a_minimal_one_keeps_defaults()
    {
        // One non-default value in each section, so a part lost on the round trip fails its own
        // assertion.
        var project = new PlaylistProject
        {
            Name = "Serata",
            Playlist = [new MediaItem { FilePath = "a.mp4", Type = MediaType.Video, MarkInSeconds = 2, TransitionType = "Dissolvenza", StudioRefs = ["Clock|c.json"], Thumb = new object() }],
            Title = new TitlePreset { Text = "Ciao", Runs = [new TextRunPreset { Text = "Ciao", Foreground = "#FF0000", Bold = true }] },
            Logo = new LogoPreset { Path = "logo.png", KeyMode = "Key colore", Tolerance = 30 },
            Rss = new RssProfile { Sources = [new RssSourceItem { Name = "N", Url = "http://x/feed" }], Entries = [new RssEntry { Title = "T" }] },
            CgFiles = [new CgListItem { Name = "a.cg", FilePath = "c:/a.cg" }],
            OnAirClockVisible = true, ProgramVolume = 0.4
        };
        string json = JsonSerializer.Serialize(project, new JsonSerializerOptions { WriteIndented = true });
        // Thumb must stay out of the JSON; the object put there could not be read back.
        Assert.DoesNotContain("Thumb", json);

        var back = JsonSerializer.Deserialize<PlaylistProject>(json)!;
        var item = Assert.Single(back.Playlist);
        // The tuples compare element by element, so one assertion covers several fields and a
        // failure shows both tuples.
        Assert.Equal((MediaType.Video, 2.0, "Dissolvenza", "Clock|c.json"), (item.Type, item.MarkInSeconds, item.TransitionType, item.StudioRefs[0]));
        Assert.Equal(("#FF0000", true), (back.Title!.Runs[0].Foreground, back.Title.Runs[0].Bold));
        Assert.Equal(("Key colore", 30.0), (back.Logo!.KeyMode, back.Logo.Tolerance));
        Assert.Equal("http://x/feed", back.Rss!.Sources![0].Url);
        Assert.Equal("T", back.Rss.Entries![0].Title);
        Assert.Equal("c:/a.cg", back.CgFiles![0].FilePath);
        Assert.Equal((true, 0.4), (back.OnAirClockVisible, back.ProgramVolume));

        // Only four properties are given; every other one must keep its initializer default, as
        // the next assertions check.
        var minimal = JsonSerializer.Deserialize<PlaylistProject>("{\"Name\":\"DEMO\",\"Playlist\":[],\"PlaylistLoop\":true,\"OutputScreenIndex\":1}")!;
        Assert.Equal((1.0, 1.0), (minimal.ProgramVolume, minimal.PreviewVolume));
        Assert.Equal((0.5, 0.08, "#FFFFFF", true), (minimal.OnAirClockX, minimal.OnAirClockY, minimal.OnAirClockColor, minimal.OnAirClock24Hour));
        Assert.Null(minimal.AudioDeviceId);
    }

    // The session state is written atomically and read back; a corrupt state gives null.
    [Fact]
    public void SessionRecovery_round_trips_state_and_project_and_rejects_a_corrupt_state()
    {
        // After an atomic write the content reads back and no .tmp file is left beside the target.
        SessionRecovery.WriteAtomic(SessionRecovery.ProjectPath, "{\"Name\":\"s\"}");
        Assert.Equal("{\"Name\":\"s\"}", SessionRecovery.ReadProject());
        Assert.False(File.Exists(SessionRecovery.ProjectPath + ".tmp"));

        SessionRecovery.SaveState(new SessionState { ProgramIndex = 3, OnAir = true, PositionSeconds = 12.5, Slide = 4, StudioOnAir = ["Clock|c.json"] });
        var state = SessionRecovery.LoadState()!;
        Assert.Equal((3, true, 12.5, 4, "Clock|c.json"), (state.ProgramIndex, state.OnAir, state.PositionSeconds, state.Slide, state.StudioOnAir[0]));

        // The state file is found by name in the project's folder; Single fails if there are none
        // or several.
        string statePath = Directory.GetFiles(Path.GetDirectoryName(SessionRecovery.ProjectPath)!, "*state*").Single();
        File.WriteAllText(statePath, "{ corrupt");
        // Invalid JSON must make LoadState return null rather than throw.
        Assert.Null(SessionRecovery.LoadState());
    }

    // The demo installs its shipped media, Studio documents, library entries, playlist and
    // settings once; a demo file the user has replaced is kept at the next start.
    [Fact]
    public void DemoContent_installs_once()
    {
        var settings = new AppSettings();
        AppSettings.Current = settings;
        string playlists = TestFolders.NewDir();
        // The shipped media folder is created under the test's base directory, where the install
        // looks for it.
        string shipped = Path.Combine(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Demo", "Media")).FullName, "Demo_Immagine_1.jpg");
        File.WriteAllText(shipped, "shipped");
        // An old modification time on the shipped file makes the copy the user rewrites later in
        // the test newer than it.
        File.SetLastWriteTimeUtc(shipped, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        // The first call installs and returns true, setting the demo flags and the default
        // playlist path.
        Assert.True(DemoContent.InstallIfNeeded(settings, playlists));
        string playlist = Path.Combine(playlists, DemoContent.PlaylistName);
        Assert.Equal((true, true, true, playlist), (settings.DemoInstalled, settings.DemoMode, settings.LoadDefaultPlaylistAtStartup, settings.DefaultPlaylistPath));
        var project = JsonSerializer.Deserialize<PlaylistProject>(File.ReadAllText(playlist))!;
        Assert.Equal(8, project.Playlist.Count);
        Assert.True(project.PlaylistLoop);
        // Every Studio kind must get at least one document in its library folder.
        foreach (var kind in new[] { "Title", "Clock", "Timer", "Rss", "Cg", "Live", "Web" })
            Assert.NotEmpty(Directory.GetFiles(StudioStore.Folder(kind)));
        string media = Path.Combine(DemoContent.MediaDir, "Demo_Immagine_1.jpg");
        Assert.Equal("shipped", File.ReadAllText(media));

        File.WriteAllText(media, "the user's own picture");
        File.Delete(playlist);
        // The second call returns false, does not rewrite the deleted playlist and keeps the
        // user's picture.
        Assert.False(DemoContent.InstallIfNeeded(settings, playlists));
        Assert.False(File.Exists(playlist));
        Assert.Equal("the user's own picture", File.ReadAllText(media));
        // Removing the Demo folder lets the next run start without shipped media.
        Directory.Delete(Path.Combine(AppContext.BaseDirectory, "Demo"), true);
    }

    // A Studio clock is saved in the library, listed and loaded back.
    [Fact]
    public void StudioStore_saves_lists_and_loads_a_clock()
    {
        // A fresh Studio folder, so the Single below proves exactly one clock file was written.
        AppSettings.Current = new AppSettings { StudioFolder = TestFolders.NewDir() };
        string path = Path.Combine(StudioStore.Folder("Clock"), "Regia" + StudioStore.Extension("Clock"));
        StudioStore.Save(path, new StudioClockDoc { Name = "Regia", Style = "Analogico", ShowDate = true, X = 0.3 });

        Assert.Equal(path, Assert.Single(Directory.GetFiles(StudioStore.Folder("Clock"), "*" + StudioStore.Extension("Clock"))));
        var clock = StudioStore.Load<StudioClockDoc>(path)!;
        Assert.Equal(("Regia", "Analogico", true, 0.3), (clock.Name, clock.Style, clock.ShowDate, clock.X));
    }

    // A countdown that reaches zero ends once and fires Finished (end sound, removal); a
    // stopwatch that passes its minutes and seconds runs on and fires nothing.
    [Fact]
    public void StudioTimer_countdown_finishes_once_and_a_stopwatch_runs_on()
    {
        // Both last one second; the stopwatch is chosen by Mode.
        var countdown = new StudioTimerController(new StudioTimerDoc { Minutes = 0, Seconds = 1 });
        var stopwatch = new StudioTimerController(new StudioTimerDoc { Mode = "Cronometro", Minutes = 0, Seconds = 1 });
        int finished = 0;
        countdown.Finished += () => finished++;
        stopwatch.Finished += () => finished += 10;
        countdown.Start();
        stopwatch.Start();
        // 1.1 s of sleep carries both past their one second before the ticks.
        Thread.Sleep(1100);
        countdown.Tick();
        countdown.Tick();
        stopwatch.Tick();
        // The countdown adds 1 and the stopwatch 10, so a total of 1 shows the countdown finished
        // once despite two ticks and the stopwatch fired nothing.
        Assert.Equal((1, true, false, "00:00"), (finished, countdown.Ended, countdown.Running, countdown.Text(false)));
        Assert.True(stopwatch.Running);
    }
}
