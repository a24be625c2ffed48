using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;

namespace SeldaNex;

/// <summary>
/// Carries the cause of a playback failure to MediaFailed handlers.
/// </summary>
public sealed class VideoFailedEventArgs(Exception ex) : EventArgs { public Exception ErrorException { get; } = ex; }

// Riproduttore video su elemento Image basato su LibVLC: i frame decodificati vengono copiati
// in una WriteableBitmap. Buffer per istanza, senza pool condiviso.
public sealed class VlcVideoElement : Image
{
    public VlcVideoElement() { }

    private Uri? _src;
    /// <summary>
    /// Every Teardown increments this. OpenAsync and the player event handlers compare it with the
    /// value they captured, so results from a replaced source are dropped.
    /// </summary>
    private int _token;
    private double _volume = 1;
    /// <summary>
    /// -1 means no seek is pending. Any value of 0 or more is a target in milliseconds.
    /// </summary>
    private long _pendingSeekMs = -1;

    /// <summary>
    /// Static, so native Stop and Dispose calls from every instance run one at a time.
    /// </summary>
    private static readonly object VlcLock = new();

    private LibVLCSharp.Shared.MediaPlayer? _player;
    private Media? _media;
    private Frames? _frames;
    private volatile bool _ready, _playReq;
    private long _durationMs;
    private int _vw, _vh;

    // Nomi di eventi e proprietà come in MediaElement.
    public event RoutedEventHandler? MediaOpened, MediaEnded;
    public event EventHandler<VideoFailedEventArgs>? MediaFailed;
    public int NaturalVideoWidth => _vw;
    public int NaturalVideoHeight => _vh;

    public Uri? Source
    {
        get => _src;
        set
        {
            // Any assignment, even the same Uri, tears down the current player. Null leaves the
            // element empty.
            Teardown();
            _src = value;
            if (value != null) _ = OpenAsync(value, _token);
        }
    }

    /// <summary>
    /// Stays Automatic until a parse reports a positive length.
    /// </summary>
    public Duration NaturalDuration => _durationMs > 0 ? new Duration(TimeSpan.FromMilliseconds(_durationMs)) : Duration.Automatic;

    public double Volume
    {
        get => _volume;
        set
        {
            // Stored even without a player so OpenAsync can apply it later. It maps to VLC's 0 to
            // 100 scale, e.g. 0.456 becomes 46.
            _volume = Math.Clamp(value, 0, 1);
            try { if (_player != null) _player.Volume = (int)Math.Round(_volume * 100); } catch { }
        }
    }

    public TimeSpan Position
    {
        get
        {
            // Before the player is ready this returns zero, and a negative VLC time is clamped to
            // zero.
            try { var p = _player; if (_ready && p != null) return TimeSpan.FromMilliseconds(Math.Max(0, p.Time)); }
            catch { }
            return TimeSpan.Zero;
        }
        set
        {
            long ms = (long)Math.Max(0, value.TotalMilliseconds);
            var p = _player;
            // Without a player yet (the source is still opening) the seek waits as well.
            if (p == null) { Interlocked.Exchange(ref _pendingSeekMs, ms); return; }
            try
            {
                // Se il player non è pronto o non è in Playing/Paused, il seek resta in attesa
                // e viene applicato al primo evento Playing.
                if (_ready && (p.State == VLCState.Playing || p.State == VLCState.Paused))
                    p.Time = ms;
                else
                    Interlocked.Exchange(ref _pendingSeekMs, ms);
            }
            catch { Interlocked.Exchange(ref _pendingSeekMs, ms); }
        }
    }

    public void Play()
    {
        // The intent is remembered so OpenAsync starts playback once ready if Play came first.
        _playReq = true;
        var p = _player;
        if (_ready && p != null) { try { p.Play(); } catch (Exception ex) { RaiseFailed(ex); } }
    }

    public void Pause()
    {
        _playReq = false;
        var p = _player;
        if (_ready && p != null) { try { p.SetPause(true); } catch { } }
    }

    public void Stop()
    {
        _playReq = false;
        var p = _player;
        if (p == null) return;
        // The native stop runs on the thread pool under VlcLock, so the UI thread never waits on
        // it. A Play that came in meanwhile on the same player is carried out after the stop.
        _ = Task.Run(() =>
        {
            lock (VlcLock) { try { p.Stop(); if (_playReq && _player == p) p.Play(); } catch { } }
        });
    }

    private void RaiseFailed(Exception ex)
    {
        try { RegiaLogger.Error("VIDEO (VLC): " + ex.Message); } catch { }
        // MediaFailed is always raised on the dispatcher thread, whatever thread hit the error.
        _ = Dispatcher.BeginInvoke(() => MediaFailed?.Invoke(this, new VideoFailedEventArgs(ex)));
    }

    // Smonta tutto e libera la memoria in background: il thread dell'interfaccia non si blocca.
    private void Teardown()
    {
        // Incrementing first invalidates in-flight opens and callbacks before the fields are
        // cleared.
        _token++;
        var p = _player;
        var m = _media;
        var s = _frames;
        _player = null;
        _media = null;
        _frames = null;
        _ready = false;
        _playReq = false;
        _durationMs = 0;
        _vw = _vh = 0;
        Interlocked.Exchange(ref _pendingSeekMs, -1);
        base.Source = null;
        if (p == null && m == null && s == null) return;
        _ = Task.Run(() =>
        {
            lock (VlcLock)
            {
                try { p?.Stop(); } catch { }
                try { p?.Dispose(); } catch { }
                try { m?.Dispose(); } catch { }
            }
            // The buffer is freed only after the player is stopped. Dead is set under Sync so
            // queued copies skip the freed memory.
            if (s != null)
            {
                lock (s.Sync)
                {
                    s.Dead = true;
                    if (s.Buf != IntPtr.Zero) { Marshal.FreeHGlobal(s.Buf); s.Buf = IntPtr.Zero; }
                }
            }
        });
    }

    private async Task OpenAsync(Uri uri, int token)
    {
        try
        {
            var lib = LiveSourcePlayer.EnsureLib();
            var med = uri.IsFile
                ? new Media(lib, uri.LocalPath, FromType.FromPath)
                : new Media(lib, uri.AbsoluteUri, FromType.FromLocation);
            await med.Parse();
            // The source changed while parsing, so this media is discarded.
            if (token != _token) { try { med.Dispose(); } catch { } return; }

            // Formato del frame dalla prima traccia video (larghezza corretta per il SAR).
            int w = 1920, h = 1080;
            double fps = 0;
            try
            {
                foreach (var t in med.Tracks)
                {
                    if (t.TrackType != TrackType.Video) continue;
                    var v = t.Data.Video;
                    if (v.Width > 0 && v.Height > 0) { w = (int)v.Width; h = (int)v.Height; }
                    // Corrects the width for non-square pixels, e.g. 720x576 with SAR 64/45
                    // becomes 1024 wide.
                    if (v.SarNum > 0 && v.SarDen > 0 && v.SarNum != v.SarDen) w = (int)Math.Round(w * (double)v.SarNum / v.SarDen);
                    if (v.FrameRateDen > 0) fps = (double)v.FrameRateNum / v.FrameRateDen;
                    break;
                }
            }
            catch { }

            // Larghezza massima 1920 (altezza in proporzione), dimensioni pari.
            if (w > 1920) { h = (int)Math.Round(h * 1920d / w); w = 1920; }
            // Clearing the low bit makes the size even, e.g. 1023 becomes 1022.
            w &= ~1;
            h &= ~1;
            // A track that is missing or too small falls back to 1280x720.
            if (w < 16 || h < 16) { w = 1280; h = 720; }
            _vw = w;
            _vh = h;
            _durationMs = med.Duration;

            // Un buffer nativo per lettore, liberato in Teardown.
            var s = new Frames { W = w, H = h, Pitch = w * 4 };
            // Pitch is 4 bytes per pixel, so 1920x1080 allocates 8,294,400 bytes.
            s.Buf = Marshal.AllocHGlobal(s.Pitch * s.H);
            s.Bmp = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
            // Every frame is decoded into the same buffer, and no picture handle is returned.
            s.Lock = (o, planes) => { Marshal.WriteIntPtr(planes, s.Buf); return IntPtr.Zero; };
            s.Unlock = (o, pic, planes) => { };   // il buffer resta vivo fino a Teardown()
            s.Display = (o, pic) =>
            {
                // At most one copy is queued on the dispatcher. Later frames are dropped instead
                // of piling up.
                if (s.Dead || s.CopyPending) return;   // frame scartato se la copia precedente non è ancora avvenuta
                s.CopyPending = true;
                _ = Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        lock (s.Sync)    // la copia avviene mentre il thread di VLC può riscrivere il buffer
                        { if (!s.Dead && s.Buf != IntPtr.Zero) s.Bmp.WritePixels(new Int32Rect(0, 0, s.W, s.H), s.Buf, s.Pitch * s.H, s.Pitch); }
                    }
                    catch { }
                    finally { s.CopyPending = false; }
                }, System.Windows.Threading.DispatcherPriority.Render);
            };

            var player = new LibVLCSharp.Shared.MediaPlayer(lib);
            // RV32 with this pitch matches the Bgr32 bitmap row layout, so WritePixels copies the
            // bytes unchanged.
            player.SetVideoFormat("RV32", (uint)w, (uint)h, (uint)s.Pitch);
            player.SetVideoCallbacks(s.Lock, s.Unlock, s.Display);
            player.Volume = (int)Math.Round(_volume * 100);

            // The token check ignores events from a player that has been replaced.
            player.EndReached += (_, _) => _ = Dispatcher.BeginInvoke(() => { if (token == _token) MediaEnded?.Invoke(this, new RoutedEventArgs()); });
            player.EncounteredError += (_, _) =>
                { if (token == _token) RaiseFailed(new InvalidOperationException(string.IsNullOrWhiteSpace(LiveSourcePlayer.LastVlcError) ? "Il file non può essere riprodotto." : LiveSourcePlayer.LastVlcError)); };

            // Seek richiesto prima che il player sia Playing: applicalo al primo Playing, su thread di lavoro.
            player.Playing += (_, _) =>
            {
                long seek = Interlocked.Exchange(ref _pendingSeekMs, -1);
                // The seek is applied on a pool thread, not inside VLC's event callback.
                if (seek >= 0) _ = Task.Run(() => { try { player.Time = seek; } catch { } });
            };

            player.Media = med;
            // The token is checked again after the player is built. If the open was superseded,
            // everything created here is released, including the native buffer.
            if (token != _token)
            {
                try { player.Dispose(); } catch { }
                try { med.Dispose(); } catch { }
                lock (s.Sync) { s.Dead = true; Marshal.FreeHGlobal(s.Buf); s.Buf = IntPtr.Zero; }
                return;
            }

            _player = player;
            _media = med;
            _frames = s;
            _ready = true;
            base.Source = s.Bmp;
            try { RegiaLogger.Event("VIDEO", $"Lettore VLC: {uri.LocalPath} | {w}x{h} | {fps:0.##} fps | durata={TimeSpan.FromMilliseconds(_durationMs):hh\\:mm\\:ss}"); } catch { }
            MediaOpened?.Invoke(this, new RoutedEventArgs());
            // Starts playback if Play was requested while the file was opening.
            if (_playReq && !player.IsPlaying) { try { player.Play(); } catch (Exception ex) { RaiseFailed(ex); } }
        }
        catch (Exception ex) { if (token == _token) RaiseFailed(ex); }
    }

    /// <summary>
    /// State for one open, shared by VLC threads and the UI thread. Dead and Buf change only under
    /// Sync.
    /// </summary>
    private sealed class Frames
    {
        public IntPtr Buf;
        public int W, H, Pitch;
        public WriteableBitmap Bmp = null!;
        public readonly object Sync = new();
        public volatile bool Dead, CopyPending;
        // I campi delegate coprono la vita del lettore: senza di loro il GC puo raccoglierli e libVLC chiama un puntatore a codice gia liberato.
        public LibVLCSharp.Shared.MediaPlayer.LibVLCVideoLockCb Lock = null!;
        public LibVLCSharp.Shared.MediaPlayer.LibVLCVideoUnlockCb Unlock = null!;
        public LibVLCSharp.Shared.MediaPlayer.LibVLCVideoDisplayCb Display = null!;
    }
}

public sealed record DeckLinkMode(string Label, string FourCC);

// Uscita broadcast SDI/HDMI su scheda DeckLink: LibVLC cattura la porzione di schermo indicata
// (screen://) e la manda al vout "decklinkoutput" con la scheda e il modo scelti.
public sealed class DeckLinkOutputService : IDisposable
{
    // Modi offerti nella UI: etichetta e codice del modo passato al modulo DeckLink.
    public static readonly IReadOnlyList<DeckLinkMode> Modes =
    [
        new("1080i 50 (Europa)", "Hi50"),
        new("1080p 25", "Hp25"),
        new("1080p 50", "Hp50"),
        new("1080i 59.94 (USA)", "Hi59"),
        new("1080p 29.97", "Hp29"),
        new("1080p 59.94", "Hp59"),
        new("720p 50", "hp50"),
        new("720p 59.94", "hp59"),
    ];

    private LibVLCSharp.Shared.LibVLC? _lib;
    private LibVLCSharp.Shared.MediaPlayer? _player;
    private LibVLCSharp.Shared.Media? _media;
    public bool IsRunning { get; private set; }
    private string _lastError = "";
    // Notifica alla regia lo stato dell'uscita su scheda.
    public event Action<string>? StatusChanged;

    public bool Start(System.Drawing.Rectangle screen, int cardIndex, string fourCC, out string error)
    {
        error = "";
        // Any previous output is always stopped first, so at most one LibVLC instance is held.
        Stop();
        try
        {
            LibVLCSharp.Shared.Core.Initialize();
            _lastError = "";
            // A new LibVLC is created on each start because the card and mode are instance
            // options. A negative index becomes 0 and a blank mode becomes Hi50.
            _lib = new LibVLCSharp.Shared.LibVLC(
                "--no-video-title-show", "--no-audio", "--no-snapshot-preview",
                "--vout=decklinkoutput",
                "--decklink-output-card-index=" + Math.Max(0, cardIndex),
                "--decklink-vout-mode=" + (string.IsNullOrWhiteSpace(fourCC) ? "Hi50" : fourCC));
            // I messaggi di errore e quelli del modulo DeckLink finiscono nel log di regia;
            // l'ultimo errore serve per il messaggio di Start.
            _lib.Log += (_, e) =>
            {
                var lvl = e.Level.ToString();
                if (e.Level == LibVLCSharp.Shared.LogLevel.Error || e.Module.Contains("decklink", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Only Error-level messages replace _lastError. Other DeckLink module messages
                    // are logged only.
                    if (e.Level == LibVLCSharp.Shared.LogLevel.Error) _lastError = e.Message;
                    RegiaLogger.Event("DECKLINK", $"VLC [{e.Module}] {lvl}: {e.Message}");
                }
            };
            _media = new LibVLCSharp.Shared.Media(_lib, "screen://", LibVLCSharp.Shared.FromType.FromLocation);
            // Captures at 30 fps with mouse following off, so the region stays fixed. Caching of
            // 100 ms keeps latency low.
            _media.AddOption(":screen-fps=30");
            _media.AddOption($":screen-left={screen.X}");
            _media.AddOption($":screen-top={screen.Y}");
            _media.AddOption($":screen-width={screen.Width}");
            _media.AddOption($":screen-height={screen.Height}");
            _media.AddOption(":screen-follow-mouse=0");
            _media.AddOption(":live-caching=100");
            _player = new LibVLCSharp.Shared.MediaPlayer(_media);
            // Errore di riproduzione: l'uscita non è più attiva.
            _player.EncounteredError += (_, _) =>
            {
                // This may run on a VLC thread, and StatusChanged subscribers run on that thread
                // too.
                IsRunning = false;
                RegiaLogger.Error("DeckLink: errore di riproduzione. " + _lastError);
                StatusChanged?.Invoke("USCITA SCHEDA: errore. " + (_lastError));
            };

            if (!_player.Play())
            {
                error = "LibVLC non ha avviato l'uscita. " + _lastError;
                // IsRunning is still false here, so this Stop reports no "stopped" status.
                Stop();
                return false;
            }
            IsRunning = true;
            RegiaLogger.Event("DECKLINK", $"Uscita scheda avviata: scheda #{cardIndex}, modo {fourCC}, schermo {screen.Width}x{screen.Height} @ {screen.X},{screen.Y}");
            StatusChanged?.Invoke($"USCITA SCHEDA ATTIVA (scheda {cardIndex + 1}, {fourCC})");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message + (string.IsNullOrEmpty(_lastError) ? "" : " — " + _lastError);
            RegiaLogger.Error("DeckLink: " + error);
            Stop();
            return false;
        }
    }

    // Stesso schema di VlcVideoElement.Teardown: Stop()/Dispose dei vecchi oggetti avvengono in background.
    public void Stop()
    {
        var p = _player; var m = _media; var l = _lib;
        _player = null; _media = null; _lib = null;
        // Fields are cleared before the background dispose, so a following Start never sees the
        // old objects.
        var wasOn = IsRunning; IsRunning = false;
        if (p == null && m == null && l == null) return;
        _ = Task.Run(() =>
        {
            try { p?.Stop(); } catch { }
            try { p?.Dispose(); } catch { }
            try { m?.Dispose(); } catch { }
            try { l?.Dispose(); } catch { }
        });
        // Stato "fermata" SOLO se c'era un'uscita in onda.
        if (wasOn) { RegiaLogger.Event("DECKLINK", "Uscita scheda fermata."); StatusChanged?.Invoke("USCITA SCHEDA FERMA"); }
    }

    public void Dispose() { Stop(); }

    // Rapporto diagnostico: dispositivi visti da Windows, driver Desktop Video installato,
    // modulo DeckLink di LibVLC nella cartella del programma.
    public static string Diagnose(IEnumerable<string> detectedDevices)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("DIAGNOSTICA SCHEDE BLACKMAGIC — " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
        sb.AppendLine("Windows: " + Environment.OSVersion.VersionString + " | 64 bit: " + Environment.Is64BitProcess);
        var d = detectedDevices.ToList();
        // An empty list prints NESSUNO and no bullet lines follow.
        sb.AppendLine("Schede/dispositivi Blackmagic visti da Windows: " + (d.Count == 0 ? "NESSUNO" : ""));
        foreach (var dev in d) sb.AppendLine("  • " + dev);
        var drivers = new List<string>();
        // Both registry views are read so that 32-bit and 64-bit installers are found.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                try
                {
                    using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (root == null) continue;
                    foreach (var sub in root.GetSubKeyNames())
                        using (var k = root.OpenSubKey(sub))
                        {
                            var name = k?.GetValue("DisplayName") as string ?? "";
                            if (name.Contains("Desktop Video", StringComparison.OrdinalIgnoreCase) ||
                                name.Contains("Blackmagic", StringComparison.OrdinalIgnoreCase))
                                drivers.Add(name + " " + (k?.GetValue("DisplayVersion") as string));
                        }
                }
                catch { }
        sb.AppendLine("Driver Blackmagic Desktop Video installato: " + (drivers.Count > 0 ? "SI" : "NO — installalo da www.blackmagicdesign.com (Support → Desktop Video), poi riavvia il PC"));
        // Distinct, because the same entry can appear in both views.
        foreach (var x in drivers.Distinct()) sb.AppendLine("  • " + x);
        var mod = "";
        // Takes the first match anywhere under the program folder. An I/O error leaves the result
        // empty, which is reported as not found.
        try { mod = Directory.EnumerateFiles(AppContext.BaseDirectory, "*decklink*", SearchOption.AllDirectories).FirstOrDefault() ?? ""; } catch { }
        sb.AppendLine("Modulo DeckLink di LibVLC: " + (mod.Length > 0 ? "presente (" + Path.GetFileName(mod) + ")" : "NON TROVATO nella cartella del programma"));
        sb.AppendLine();
        sb.AppendLine("Se il driver è installato e la scheda compare nell'elenco, premi PROVA USCITA SCHEDA.");
        sb.AppendLine("Per assistenza invia questo rapporto e il file Logs\\Regia_AAAAMMGG.log a assistenza@videoout.example.");
        return sb.ToString();
    }
}
