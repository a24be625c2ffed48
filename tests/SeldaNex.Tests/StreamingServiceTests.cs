using System.Collections.Concurrent;

namespace SeldaNex.Tests;

public class StreamingServiceTests
{
    [Theory]
    [InlineData("RTSP (server locale)", "-f rtsp -rtsp_flags listen -rtsp_transport tcp \"rtsp://0.0.0.0:8554/live\"")]
    [InlineData("RTSP (verso server)", "-f rtsp -rtsp_transport tcp \"rtsp://indirizzo-server:8554/live\"")]
    [InlineData("UDP (MPEG-TS)", "-f mpegts \"udp://239.1.1.1:1234?pkt_size=1316\"")]
    public void OutputArgs_FollowTheDestinationKind(string platform, string expected)
    {
        var dest = new StreamDestination { Platform = platform, Url = StreamingService.DefaultServer(platform) };
        Assert.Equal(expected, StreamingService.OutputArgs(dest));
    }

    [Fact]
    public void FindFfmpeg_ConfiguredPathWins_ThenInstalled_ThenPath()
    {
        string configured = Touch(Path.Combine(TestFolders.NewDir(), "my-ffmpeg.exe"));
        string onPath = Touch(Path.Combine(TestFolders.NewDir(), "ffmpeg.exe"));
        Touch(FfmpegInstaller.ExePath);
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(onPath) + Path.PathSeparator + path);
        try
        {
            Assert.Equal(configured, StreamingService.FindFfmpeg(configured));
            Assert.Equal(FfmpegInstaller.ExePath, StreamingService.FindFfmpeg(configured + ".missing"));
            File.Delete(FfmpegInstaller.ExePath);
            Assert.Equal(onPath, StreamingService.FindFfmpeg(""));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void ListAudioDevices_TakesTheAudioNamesFromFfmpegsList()
    {
        string ffmpeg = FakeFfmpeg(
            "[dshow @ 000001c8] \"Integrated Camera\" (video)\r\n" +
            "[dshow @ 000001c8]   Alternative name \"@device_pnp_\\\\?\\usb#vid_04f2\"\r\n" +
            "[dshow @ 000001c8] \"Microfono (Realtek(R) Audio)\" (audio)\r\n" +
            "[dshow @ 000001c8]   Alternative name \"@device_cm_{33D9A762}\\wave_{A1}\"\r\n" +
            "[dshow @ 000001c8] \"Missaggio stereo (Realtek(R) Audio)\" (audio)\r\n" +
            "dummy: Immediate exit requested\r\n");

        Assert.Equal(new[] { "Microfono (Realtek(R) Audio)", "Missaggio stereo (Realtek(R) Audio)" },
            StreamingService.ListAudioDevices(ffmpeg));
    }

    [Fact]
    public void StartAndStop_RunFfmpegWithTheScreenAndDestination_AndQuitItWithQ()
    {
        string ffmpeg = FakeFfmpeg("");
        var service = new StreamingService();
        var status = new ConcurrentQueue<string>();
        service.StatusChanged += status.Enqueue;
        var dest = new StreamDestination { Name = "Prova", Platform = "YouTube", Url = "rtmp://localhost/live", Key = "SECRET" };

        Assert.True(service.Start(ffmpeg, new System.Drawing.Rectangle(1920, 0, 1281, 721), dest, 30, 4000, "", out string error), error);
        Assert.True(service.IsRunning);
        // ffmpeg's stderr reaches the status with the key masked.
        Assert.True(SpinWait.SpinUntil(() => status.Any(s => s.Contains("rtmp://localhost/live/****")), 5000));
        string args = string.Join(" ", File.ReadAllLines(ffmpeg + ".args"));
        Assert.Contains("-offset_x 1920 -offset_y 0 -video_size 1280x720 -i desktop", args);
        Assert.Contains("-f lavfi -i anullsrc", args);
        Assert.EndsWith("-f flv rtmp://localhost/live/SECRET", args);

        service.Stop();
        Assert.False(service.IsRunning);
        Assert.True(File.Exists(ffmpeg + ".quit"));
    }

    private static string Touch(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    /// <summary>A stand-in ffmpeg: records its arguments, prints the given stderr (and its last
    /// argument), and when streaming waits for "q" on stdin.</summary>
    private static string FakeFfmpeg(string stderr)
    {
        string path = Path.Combine(TestFolders.NewDir(), "ffmpeg.exe");
        File.WriteAllText(path + ".err", stderr);
        File.WriteAllText(path, """
            #!/bin/bash
            printf '%s\n' "$@" > "$0.args"
            cat "$0.err" >&2
            [ "$2" = -list_devices ] && exit 1
            echo "frame=1 ${@: -1}" >&2
            while read -rn1 c; do [ "$c" = q ] && touch "$0.quit" && exit 0; done
            """.ReplaceLineEndings("\n"));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
