using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace SeldaNex;

// LibVLC condiviso da lettori video e sorgenti live, e buffer di rete delle sorgenti live.
public static class LiveSourcePlayer
{
    private static readonly object LibLock = new();
    private static LibVLC? _lib;

    // Ultimo messaggio di errore di VLC: spiega all'operatore perche' un file o una sorgente non parte.
    public static string LastVlcError { get; private set; } = "";

    public static LibVLC EnsureLib()
    {
        lock (LibLock)
        {
            if (_lib != null) return _lib;
            Core.Initialize();
            var lib = new LibVLC("--no-video-title-show");
            lib.Log += (_, e) =>
            {
                if (e.Level != LogLevel.Error) return;
                LastVlcError = e.Message;
                RegiaLogger.Event("VIDEO", $"VLC [{e.Module}] Error: {e.Message}");
            };
            return _lib = lib;
        }
    }

    // Buffer in ms: quello della sorgente, altrimenti quello delle impostazioni, altrimenti
    // automatico secondo l'indirizzo (url; vuoto = quello della sorgente).
    public static int EffectiveCacheMs(MediaItem? item, string url)
    {
        int own = item?.NetworkCachingMs ?? 0, setting = AppSettings.Current?.LiveBufferMs ?? 0;
        if (own > 0) return own;
        if (setting > 0) return setting;
        if (string.IsNullOrEmpty(url)) url = item?.FilePath ?? "";
        if (url.StartsWith("dshow", StringComparison.OrdinalIgnoreCase)) return 300;
        return url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? 3000 : 1000;
    }

    public static bool IsCapture(MediaItem item) => string.Equals(item.SourceKind, "Capture", StringComparison.OrdinalIgnoreCase);
    public static bool IsWeb(MediaItem item) => string.Equals(item.SourceKind, "Web", StringComparison.OrdinalIgnoreCase);

    // Indirizzi da provare in ordine, con le opzioni LibVLC: scheda di acquisizione (dshow://),
    // oppure l'indirizzo di rete con utente/password; senza protocollo si provano rtsp:// e http://.
    public static List<(string Mrl, string[] Options)> MediaFor(MediaItem item, string url)
    {
        if (IsCapture(item))
        {
            var o = new List<string> { ":dshow-vdev=" + item.CaptureVideoDevice, ":dshow-adev=" + item.CaptureAudioDevice, ":live-caching=" + EffectiveCacheMs(item, "dshow://") };
            if (!string.IsNullOrWhiteSpace(item.CaptureSize)) o.Add(":dshow-size=" + item.CaptureSize);
            return [("dshow://", o.ToArray())];
        }
        url = url.Trim();
        var list = new List<(string, string[])>();
        foreach (string u in url.Contains("://") ? [url] : new[] { "rtsp://" + url, "http://" + url })
        {
            string mrl = u;
            int i = u.IndexOf("://") + 3, end = u.IndexOfAny(['/', '?'], i);
            if (!string.IsNullOrEmpty(item.SourceUser) && !u[i..(end < 0 ? u.Length : end)].Contains('@'))
                mrl = u[..i] + Uri.EscapeDataString(item.SourceUser) + (string.IsNullOrEmpty(item.SourcePassword) ? "" : ":" + Uri.EscapeDataString(item.SourcePassword)) + "@" + u[i..];
            list.Add((mrl, [":network-caching=" + EffectiveCacheMs(item, u)]));
        }
        return list;
    }

    // Indirizzo della pagina di una webcam: "ipcamlive:ALIAS" e' il player di quell'alias; senza protocollo, https://.
    public static Uri PageUri(string page)
    {
        page = page.Trim();
        if (page.StartsWith("ipcamlive:", StringComparison.OrdinalIgnoreCase)) page = "https://ipcamlive.com/player/player.php?alias=" + page[10..].Trim();
        return new Uri(page.Contains("://") ? page : "https://" + page);
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    // "Webcam da pagina web": scarica la pagina e ne cerca il flusso (.m3u8, oppure il player
    // ipcamlive.com con address/streamid); "ipcamlive:ALIAS" apre direttamente quel player.
    // null = nessun flusso nella pagina.
    public static async Task<string?> FindWebStreamAsync(string page, bool follow = true)
    {
        var uri = PageUri(page);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        string html = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Replace("\\/", "/");
        var address = Regex.Match(html, @"var\s+address\s*=\s*['""]([^'""]+)['""]");
        var streamId = Regex.Match(html, @"var\s+streamid\s*=\s*['""]([^'""]+)['""]");
        if (address.Success && streamId.Success)
            return new Uri(new Uri(uri, address.Groups[1].Value), "streams/" + streamId.Groups[1].Value + "/stream.m3u8").AbsoluteUri;
        var m3u8 = Regex.Match(html, @"[^""'\s()<>=,;]+\.m3u8[^""'\s()<>]*", RegexOptions.IgnoreCase);
        if (m3u8.Success) return new Uri(uri, WebUtility.HtmlDecode(m3u8.Value)).AbsoluteUri;
        var alias = Regex.Match(html, @"ipcamlive\.com/player/player\.php\?alias=([\w-]+)", RegexOptions.IgnoreCase);
        return follow && alias.Success ? await FindWebStreamAsync("ipcamlive:" + alias.Groups[1].Value, false).ConfigureAwait(false) : null;
    }

    private static readonly object StopLock = new();

    // Una sorgente live in riproduzione: LibVLC decodifica nei pixel di una WriteableBitmap
    // (Picture, di nuovo a ogni cambio di formato); se il flusso cade si riaggancia ogni 3 s.
    // Si crea e si usa sul thread della UI; gli eventi arrivano su quel thread.
    public sealed class Session : IDisposable
    {
        private readonly MediaItem _item;
        private readonly bool _noAudio;
        private readonly List<(string Mrl, string[] Options)> _media;
        private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
        private readonly DispatcherTimer _retry = new() { Interval = TimeSpan.FromSeconds(3) };
        private MediaPlayer? _player;
        private Media? _currentMedia;
        private Frames? _frames;
        private int _index;
        private bool _playing, _disposed;
        private double _volume = 1;

        public event Action<WriteableBitmap>? Picture;
        public event Action? Playing;
        public event Action<string>? Failed;       // errore o caduta: segue un nuovo tentativo tra 3 s
        public WriteableBitmap? Current { get; private set; }

        public Session(MediaItem item, string url, bool noAudio)
        {
            _item = item;
            _noAudio = noAudio;
            _media = MediaFor(item, url);
            _retry.Tick += (_, _) => { _retry.Stop(); Open(); };
            Open();
        }

        public double Volume
        {
            get => _volume;
            set { _volume = Math.Clamp(value, 0, 1); try { if (_player != null) _player.Volume = (int)Math.Round(_volume * 100); } catch { } }
        }

        private void Open()
        {
            if (_disposed) return;
            Release();
            var (mrl, options) = _media[_index];
            var media = new Media(EnsureLib(), mrl, FromType.FromLocation, _noAudio ? [.. options, ":no-audio"] : options);
            var player = new MediaPlayer(media);
            var frames = new Frames(this, player);
            player.Playing += (_, _) => _ui.BeginInvoke(() =>
            {
                if (player != _player) return;
                _playing = true;
                Volume = _volume;
                Playing?.Invoke();
            });
            player.EncounteredError += (_, _) => _ui.BeginInvoke(() => Dropped(player, string.IsNullOrWhiteSpace(LastVlcError) ? "segnale assente" : LastVlcError));
            player.EndReached += (_, _) => _ui.BeginInvoke(() => Dropped(player, "segnale assente"));
            _player = player; _currentMedia = media; _frames = frames;
            RegiaLogger.Event("LIVE", $"Connessione a \"{_item.Name}\" ({(IsCapture(_item) ? "scheda " + _item.CaptureVideoDevice : _item.FilePath)}, tentativo {_index + 1}/{_media.Count}).");
            player.Play();
        }

        private void Dropped(MediaPlayer player, string error)
        {
            if (player != _player || _disposed) return;
            bool next = !_playing && _index + 1 < _media.Count;
            if (!_playing && !next) _index = 0;
            if (next) _index++;
            _playing = false;
            RegiaLogger.Warn($"LIVE \"{_item.Name}\": {error}; nuovo tentativo {(next ? "con l'indirizzo successivo" : "tra 3 s")}.");
            if (next) { Open(); return; }
            Release();
            Failed?.Invoke(error);
            _retry.Start();
        }

        private void OnFormat(WriteableBitmap bmp)
        {
            Current = bmp;
            Picture?.Invoke(bmp);
        }

        // Ferma e libera il lettore in background: il thread della UI non aspetta LibVLC.
        private void Release()
        {
            var (p, m, f) = (_player, _currentMedia, _frames);
            _player = null; _currentMedia = null; _frames = null;
            if (p == null) return;
            _ = Task.Run(() =>
            {
                lock (StopLock)
                {
                    try { p.Stop(); } catch { }
                    try { p.Dispose(); } catch { }
                    try { m?.Dispose(); } catch { }
                }
                f?.Free();
            });
        }

        public void Dispose()
        {
            _disposed = true;
            _retry.Stop();
            Release();
        }

        // Buffer nativo in cui LibVLC scrive ogni fotogramma (RV32), copiato nella bitmap sul thread della UI.
        private sealed class Frames
        {
            private readonly object _sync = new();
            private IntPtr _buf;
            private int _w, _h;
            private volatile bool _dead, _copyPending;
            private WriteableBitmap? _bmp;
            // I delegate restano vivi quanto il lettore: LibVLC li chiama dal codice nativo.
            private readonly MediaPlayer.LibVLCVideoFormatCb _format;
            private readonly MediaPlayer.LibVLCVideoCleanupCb _cleanup;
            private readonly MediaPlayer.LibVLCVideoLockCb _lock;
            private readonly MediaPlayer.LibVLCVideoDisplayCb _display;

            public Frames(Session owner, MediaPlayer player)
            {
                _format = (ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines) =>
                {
                    // Larghezza massima 1920 (altezza in proporzione), dimensioni pari.
                    int w = (int)width, h = (int)height;
                    if (w > 1920) { h = (int)Math.Round(h * 1920d / w); w = 1920; }
                    w = Math.Max(2, w & ~1); h = Math.Max(2, h & ~1);
                    Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
                    width = (uint)w; height = (uint)h; pitches = (uint)(w * 4); lines = (uint)h;
                    lock (_sync)
                    {
                        if (_buf != IntPtr.Zero) Marshal.FreeHGlobal(_buf);
                        _buf = Marshal.AllocHGlobal(w * 4 * h);
                        _w = w; _h = h;
                    }
                    owner._ui.BeginInvoke(() =>
                    {
                        if (_dead || owner._frames != this) return;
                        _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                        owner.OnFormat(_bmp);
                    });
                    return 1;
                };
                _cleanup = (ref IntPtr opaque) => { };
                _lock = (IntPtr opaque, IntPtr planes) => { Marshal.WriteIntPtr(planes, _buf); return IntPtr.Zero; };
                _display = (IntPtr opaque, IntPtr picture) =>
                {
                    // Al massimo una copia in coda: i fotogrammi successivi si scartano.
                    if (_dead || _copyPending) return;
                    _copyPending = true;
                    owner._ui.BeginInvoke(() =>
                    {
                        try
                        {
                            lock (_sync)
                                if (!_dead && _buf != IntPtr.Zero && _bmp != null && _bmp.PixelWidth == _w && _bmp.PixelHeight == _h)
                                    _bmp.WritePixels(new Int32Rect(0, 0, _w, _h), _buf, _w * 4 * _h, _w * 4);
                        }
                        catch { }
                        finally { _copyPending = false; }
                    }, DispatcherPriority.Render);
                };
                player.SetVideoFormatCallbacks(_format, _cleanup);
                player.SetVideoCallbacks(_lock, null, _display);
            }

            // Dopo lo Stop del lettore: nessun fotogramma arriva piu'.
            public void Free()
            {
                lock (_sync)
                {
                    _dead = true;
                    if (_buf != IntPtr.Zero) { Marshal.FreeHGlobal(_buf); _buf = IntPtr.Zero; }
                }
            }
        }
    }
}
