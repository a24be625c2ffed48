using LibVLCSharp.Shared;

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
}
