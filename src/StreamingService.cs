using System.Diagnostics;
using System.IO;
using System.Text;

namespace SeldaNex;

/// <summary>
/// Destinazione del flusso in uscita: una piattaforma (YouTube, Facebook, Twitch) con il suo
/// server RTMP(S) e la sua chiave stream, oppure un indirizzo libero (rtmp/rtmps/rtsp/srt/udp)
/// per mandarlo ad altri server (es. un secondo LorveVex Video Out, che fa da server RTSP).
/// </summary>
public sealed class StreamDestination
{
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "YouTube";
    public string Url { get; set; } = "";
    public string Key { get; set; } = "";

    /// <summary>URL completo usato da FFmpeg (server + eventuale chiave accodata).</summary>
    public string FullUrl
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Key)) return Url.Trim().TrimEnd('/') + "/" + Key.Trim();
            return Url.Trim();
        }
    }

    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Platform : Name;

    /// <summary>URL da mostrare nei registri (la chiave viene mascherata).</summary>
    public string MaskedUrl => !string.IsNullOrWhiteSpace(Key) ? Url.Trim().TrimEnd('/') + "/****" : Url.Trim();
}

/// <summary>
/// Streaming del programma in uscita: FFmpeg trasmette a una piattaforma (YouTube Live,
/// Facebook Live, Twitch, ...) catturando lo schermo secondario tramite gdigrab e mandando
/// l'audio del dispositivo dshow scelto (Miscelatore stereo di Windows, ecc.;
/// se non si indica un dispositivo audio, arriva silenzio).
/// Richiede FFmpeg nel PATH (o accanto all'eseguibile). Le chiavi stream sono sensibili:
/// nei registri vengono mascherate.
/// </summary>
public sealed class StreamingService
{
    private Process? _proc;
    private string _lastLine = "";

    /// <summary>Server suggeriti per piattaforma; "Personalizzato" lascia libero l'indirizzo completo.</summary>
    public static readonly string[] Platforms = { "YouTube", "Facebook", "Twitch", "RTSP (server locale)", "RTSP (verso server)", "SRT", "UDP (MPEG-TS)", "Personalizzato" };

    /// <summary>
    /// The platform strings here are compared literally with the Platforms entries, and also in
    /// OutputArgs and IsLocalServer; renaming one means changing every place. An empty result means
    /// there is no suggested server.
    /// </summary>
    public static string DefaultServer(string platform) => platform switch
    {
        "YouTube" => "rtmp://a.rtmp.youtube.com/live2",
        "Facebook" => "rtmps://live-api-s.facebook.com:443/rtmp/",
        "Twitch" => "rtmp://live.twitch.tv/app",
        // FFmpeg in ascolto: VLC (o un altro LorveVex) si collegano a rtsp://IP-DI-QUESTO-PC:8554/live
        "RTSP (server locale)" => "rtsp://0.0.0.0:8554/live",
        // Verso un altro server RTSP (es. MediaMTX) in rete.
        "RTSP (verso server)" => "rtsp://indirizzo-server:8554/live",
        // Flussi MPEG-TS: decoder hardware di rete, encoder video, altri LorveVex.
        "SRT" => "srt://indirizzo-server:9000?mode=caller",
        "UDP (MPEG-TS)" => "udp://239.1.1.1:1234?pkt_size=1316",
        _ => ""
    };

    /// <summary>FLV per RTMP/RTMPS e piattaforme, RTSP per i flussi RTSP, MPEG-TS per SRT/UDP.</summary>
    public static string OutputArgs(StreamDestination dest)
    {
        // Double quotes are stripped because the URL is placed inside a quoted command-line
        // argument.
        string url = dest.FullUrl.Replace("\"", "");
        string low = url.ToLowerInvariant();
        // rtsp_flags=listen: FFmpeg ospita un server RTSP in ascolto (uno spettatore alla volta).
        if (dest.Platform == "RTSP (server locale)") return "-f rtsp -rtsp_flags listen -rtsp_transport tcp \"" + url + "\"";
        // Other destinations are chosen by URL scheme, case-insensitively. rtmp, rtmps and any
        // unknown scheme end up as FLV.
        if (low.StartsWith("rtsp://")) return "-f rtsp -rtsp_transport tcp \"" + url + "\"";
        if (low.StartsWith("srt://") || low.StartsWith("udp://")) return "-f mpegts \"" + url + "\"";
        return "-f flv \"" + url + "\"";
    }

    /// <summary>Il server RTSP locale aspetta che un lettore si colleghi: nessun errore se resta in attesa.</summary>
    public static bool IsLocalServer(StreamDestination dest) => dest.Platform == "RTSP (server locale)";

    /// <summary>
    /// This becomes false once FFmpeg exits on its own, even though _proc is not cleared.
    /// </summary>
    public bool IsRunning => _proc != null && !_proc.HasExited;

    public event Action<string>? StatusChanged;

    /// <summary>
    /// Search order: configured path, program-installed copy, next to the executable, ffmpeg\bin,
    /// then PATH. Returns null if none is found.
    /// </summary>
    public static string? FindFfmpeg(string configured)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
            if (File.Exists(FfmpegInstaller.ExePath)) return FfmpegInstaller.ExePath;              // installato dal programma
            string local = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
            if (File.Exists(local)) return local;
            string alt = Path.Combine(AppContext.BaseDirectory, "ffmpeg", "bin", "ffmpeg.exe");
            if (File.Exists(alt)) return alt;
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                // A malformed PATH entry is skipped without ending the search.
                try
                {
                    string cand = Path.Combine(dir.Trim(), "ffmpeg.exe");
                    if (File.Exists(cand)) return cand;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Elenca i dispositivi audio (dshow) riconosciuti da FFmpeg.</summary>
    public static List<string> ListAudioDevices(string ffmpeg)
    {
        var list = new List<string>();
        try
        {
            var psi = new ProcessStartInfo(ffmpeg, "-hide_banner -list_devices true -f dshow -i dummy")
            {
                RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            using var p = Process.Start(psi);
            if (p == null) return list;
            // Stderr is read to the end before waiting, so a full pipe cannot stall FFmpeg. The
            // 8-second wait only applies after the stream has closed.
            string all = p.StandardError.ReadToEnd();
            p.WaitForExit(8000);
            foreach (string raw in all.Split('\n'))
            {
                string line = raw.Trim();
                // Formato: |    "Nome dispositivo"  (audio)
                if (!line.EndsWith("(audio)")) continue;
                // The name sits between the first and last quote, e.g. "Microphone (USB)" (audio)
                // yields Microphone (USB).
                int a = line.IndexOf('"');
                int b = line.LastIndexOf('"');
                if (a >= 0 && b > a) list.Add(line.Substring(a + 1, b - a - 1));
            }
        }
        catch (Exception ex)
        {
            RegiaLogger.Error("Elenco audio FFmpeg: " + ex.Message);
        }
        return list;
    }

    /// <summary>Avvia il flusso: cattura la finestra dello schermo secondario (gdigrab) e la trasmette alla destinazione.</summary>
    public bool Start(string ffmpeg, System.Drawing.Rectangle screen, StreamDestination dest, int fps, int kbps, string audioDevice, out string error)
    {
        error = "";
        if (IsRunning) { error = "Streaming già attivo."; return false; }
        if (string.IsNullOrWhiteSpace(dest.Url)) { error = "Indirizzo del server mancante."; return false; }

        // Out-of-range values are clamped, not rejected, e.g. fps 5 becomes 10 and 50000 kbps
        // becomes 20000.
        fps = Math.Clamp(fps, 10, 60);
        kbps = Math.Clamp(kbps, 500, 20000);
        // H.264 richiede dimensioni pari.
        int w = screen.Width & ~1, h = screen.Height & ~1;

        var args = new StringBuilder();
        args.Append("-hide_banner -loglevel warning -stats_period 5 ");
        // Width and height are rounded down to even numbers, e.g. 1366x767 becomes 1366x766. The
        // offsets keep the screen origin unchanged.
        args.Append($"-f gdigrab -framerate {fps} -draw_mouse 0 -offset_x {screen.X} -offset_y {screen.Y} -video_size {w}x{h} -i desktop ");
        bool hasAudio = !string.IsNullOrWhiteSpace(audioDevice);
        if (hasAudio)
            args.Append($"-f dshow -i audio=\"{audioDevice.Replace("\"", "")}\" ");
        else
            args.Append("-f lavfi -i anullsrc=r=44100:cl=stereo ");
        // There is a keyframe every two seconds (30 fps gives -g 60), and the buffer is twice the
        // bitrate (4000k gives 8000k).
        args.Append($"-c:v libx264 -preset veryfast -tune zerolatency -pix_fmt yuv420p -b:v {kbps}k -maxrate {kbps}k -bufsize {kbps * 2}k -g {fps * 2} -r {fps} ");
        args.Append("-c:a aac -b:a 160k -ar 44100 ");
        args.Append(OutputArgs(dest));

        try
        {
            var psi = new ProcessStartInfo(ffmpeg, args.ToString())
            {
                RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, StandardErrorEncoding = Encoding.UTF8
            };
            var p = Process.Start(psi);
            if (p == null) { error = "FFmpeg non si è avviato."; return false; }
            // The previous process is disposed only after the new one has started.
            _proc?.Dispose();
            _proc = p;
            _lastLine = "";
            p.ErrorDataReceived += (_, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                // The stream key is masked in every stderr line before it is logged or shown.
                string line = string.IsNullOrEmpty(dest.Key) ? e.Data : e.Data.Replace(dest.Key, "****");
                _lastLine = line;
                RegiaLogger.Event("STREAM", "ffmpeg: " + line);
                StatusChanged?.Invoke("FFmpeg: " + line);
            };
            // Exited is raised only with EnableRaisingEvents. Both handlers run on thread-pool
            // threads, so StatusChanged subscribers may be called off the UI thread.
            p.EnableRaisingEvents = true;
            p.Exited += (_, _) =>
            {
                RegiaLogger.Event("STREAM", "FFmpeg terminato. Codice=" + SafeExit(p));
                StatusChanged?.Invoke("STREAMING FERMO" + (string.IsNullOrEmpty(_lastLine) ? "" : " — " + _lastLine));
            };
            p.BeginErrorReadLine();
            RegiaLogger.Event("STREAM", $"Streaming avviato verso {dest.MaskedUrl} ({w}x{h}, {fps} fps, {kbps} kbps, audio={(hasAudio ? audioDevice : "silenzio")}).");
            StatusChanged?.Invoke(IsLocalServer(dest) ? "RTSP IN ATTESA di un lettore su " + dest.Url + " (VLC: apri rete → rtsp://IP-DI-QUESTO-PC:" + PortOf(dest.Url) + "/…)"
                                                      : "STREAMING IN CORSO → " + dest.Name);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            _proc = null;
            return false;
        }
    }

    private static string PortOf(string url)
    {
        // Any parse failure falls back to 8554, the port of the local server preset.
        try { return new System.Uri(url.Replace("0.0.0.0", "localhost")).Port.ToString(); } catch { return "8554"; }
    }

    /// <summary>
    /// ExitCode can throw, for example if the process is already disposed; "?" is logged instead.
    /// </summary>
    private static string SafeExit(Process p) { try { return p.ExitCode.ToString(); } catch { return "?"; } }

    /// <summary>Ferma il flusso inviando 'q' a FFmpeg (stop pulito); se non risponde, lo termina.</summary>
    public void Stop()
    {
        // Clearing _proc first makes IsRunning false at once and makes a second Stop return early.
        var p = _proc;
        _proc = null;
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                // 'q' asks FFmpeg to finish the output cleanly. If it has not exited after 3 s,
                // the whole process tree is killed.
                try { p.StandardInput.Write("q"); p.StandardInput.Flush(); } catch { }
                if (!p.WaitForExit(3000)) p.Kill(entireProcessTree: true);
            }
        }
        catch { }
        try { p.Dispose(); } catch { }
        RegiaLogger.Event("STREAM", "Streaming fermato.");
        // The Exited handler is still attached, so a stopped stream may report "STREAMING FERMO"
        // twice.
        StatusChanged?.Invoke("STREAMING FERMO");
    }
}
