using System.Windows.Media.Imaging;

namespace SeldaNex;

// Sorgenti del programma oltre ai file: sorgenti live (LiveSourcePlayer), pagine web (WebCloneHost),
// finestre di altri programmi (WindowCaptureHost) e le pagine PDF successive. Tutte arrivano come
// fotogrammi, cosi' le transizioni e la grafica restano sopra.
public partial class OutputWindow
{
    private LiveSourcePlayer.Session? _live, _stagedLive;
    private MediaItem? _stagedLiveItem, _stagedWebItem;
    private WebCloneHost? _web, _stagedWeb;
    private WindowCaptureHost? _window;
    private BitmapSource? _stagedWebFrame;
    private bool _webError;

    public event Action<string>? LiveSourceMessage;
    public event Action<BitmapSource>? WebFrame;
    public event Action<string>? WebStatus;
    public bool WebActive => _web != null;
    public bool WindowActive => _window != null;

    public bool ShowLiveSource(MediaItem item, out string error)
    {
        error = "";
        var staged = ReferenceEquals(item, _stagedLiveItem) ? _stagedLive : null;
        if (staged != null) _stagedLive = null;
        DiscardStaged(null);
        string url = item.FilePath;
        try
        {
            // "Webcam da pagina web": il flusso trovato nella pagina; se non c'e' la regia passa alla pagina web.
            if (staged == null && LiveSourcePlayer.IsWeb(item))
                url = Task.Run(() => LiveSourcePlayer.FindWebStreamAsync(item.FilePath)).GetAwaiter().GetResult() ?? "";
            if (url == "") { error = "nessun flusso video trovato nella pagina"; return false; }
            LiveSourcePlayer.EnsureLib();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        // Prima si libera quanto e' in onda (una scheda di acquisizione serve a un solo lettore).
        LiveSourcePlayer.Session? onAir = null;
        TakeProgram(() => { onAir?.Dispose(); if (_live == onAir) _live = null; });
        onAir = staged ?? new LiveSourcePlayer.Session(item, url, noAudio: false);
        _live = onAir;
        onAir.Volume = Volume;
        onAir.Picture += ShowFrame;
        onAir.Playing += () => LiveSourceMessage?.Invoke("SORGENTE LIVE: " + item.Name + " in onda");
        onAir.Failed += e =>
        {
            StartTransition();   // niente immagine: il nero al posto dell'istantanea della voce precedente
            LiveSourceMessage?.Invoke("SORGENTE LIVE: " + item.Name + " — " + e + " (nuovo tentativo tra 3 s)");
        };
        if (onAir.Current != null) ShowFrame(onAir.Current);
        LiveSourceMessage?.Invoke(onAir.Current != null ? "SORGENTE LIVE: " + item.Name + " in onda" : "Connessione a " + item.Name + "…");
        return true;
    }

    // Collega in anticipo (senza audio) la prossima sorgente di rete; ShowLiveSource la prende gia' pronta.
    public void StageLiveSource(MediaItem next)
    {
        if (ReferenceEquals(next, _stagedLiveItem)) return;
        DiscardStaged(null);
        _stagedLiveItem = next;
        _ = StageLiveAsync(next);
    }

    private async Task StageLiveAsync(MediaItem next)
    {
        try
        {
            string? url = LiveSourcePlayer.IsWeb(next) ? await LiveSourcePlayer.FindWebStreamAsync(next.FilePath) : next.FilePath;
            if (url != null && ReferenceEquals(next, _stagedLiveItem)) _stagedLive = new LiveSourcePlayer.Session(next, url, noAudio: false) { Volume = 0 };
        }
        catch (Exception ex) { RegiaLogger.Warn($"Pre-roll live \"{next.Name}\": {ex.Message}"); }
    }

    // Toglie quanto preparato per una voce diversa da quella che va in onda (pagine web comprese).
    public void DiscardStagedLive(MediaItem current) => DiscardStaged(current);

    private void DiscardStaged(MediaItem? keep)
    {
        if (!ReferenceEquals(keep, _stagedLiveItem)) { _stagedLive?.Dispose(); _stagedLive = null; _stagedLiveItem = null; }
        if (!ReferenceEquals(keep, _stagedWebItem)) { _stagedWeb?.Dispose(); _stagedWeb = null; _stagedWebItem = null; _stagedWebFrame = null; }
    }

    public bool ShowWebPage(MediaItem item, out string error)
    {
        error = "";
        Uri uri;
        try { uri = LiveSourcePlayer.PageUri(item.FilePath); }
        catch (Exception ex) { error = ex.Message; return false; }
        var host = ReferenceEquals(item, _stagedWebItem) ? _stagedWeb : null;
        // Una pagina gia' caricata manda fotogrammi solo quando cambia: si parte dall'ultimo ricevuto.
        var first = host != null ? _stagedWebFrame : null;
        if (host != null) _stagedWeb = null;
        DiscardStaged(null);
        bool open = host == null;
        host ??= new WebCloneHost();
        TakeProgram(() => { host.Dispose(); if (_web == host) _web = null; });
        _web = host;
        _webError = false;
        host.Frame += bmp =>
        {
            if (_web != host) return;
            if (_webError) { _webError = false; WebStatus?.Invoke(""); }
            ShowFrame(bmp);
            WebFrame?.Invoke(bmp);
        };
        host.Error += m => { if (_web == host) { _webError = true; WebStatus?.Invoke(m); } };
        host.SetMuted(false);
        if (first != null)
        {
            ShowFrame(first);
            Dispatcher.BeginInvoke(() => { if (_web == host) WebFrame?.Invoke(first); });
        }
        if (open) _ = OpenWebAsync(host, uri, item);
        return true;
    }

    // Carica in anticipo la prossima pagina, muta, nel suo browser nascosto.
    public void StageWebPage(MediaItem next)
    {
        if (ReferenceEquals(next, _stagedWebItem)) return;
        Uri uri;
        try { uri = LiveSourcePlayer.PageUri(next.FilePath); }
        catch (Exception ex) { RegiaLogger.Warn($"Pre-roll pagina web \"{next.Name}\": {ex.Message}"); return; }
        DiscardStaged(null);
        _stagedWebItem = next;
        var staged = _stagedWeb = new WebCloneHost { StartMuted = true };
        staged.Frame += bmp => { if (_stagedWeb == staged) _stagedWebFrame = bmp; };
        _ = OpenWebAsync(staged, uri, next);
    }

    private async Task OpenWebAsync(WebCloneHost host, Uri uri, MediaItem item)
    {
        try { await host.OpenAsync(uri, item.WebRefreshSeconds, item.WebVideoOnly); }
        catch (Exception ex)
        {
            RegiaLogger.Error($"Pagina web \"{item.Name}\": {ex.Message}");
            if (_web == host) { _webError = true; WebStatus?.Invoke(ex.Message); StartTransition(); }
        }
    }

    public void WebClick(double nx, double ny) => _web?.Click(nx, ny);
    public void WebWheel(double nx, double ny, double deltaY) => _web?.Wheel(nx, ny, deltaY);
    public void WebBack() => _web?.Back();
    public void WebReload() => _web?.Reload();
    public void WebZoom(double delta) => _web?.Zoom(delta);

    public bool ShowWindowCapture(MediaItem item, out string error)
    {
        error = "";
        var capture = WindowCaptureHost.Open(item.FilePath);
        if (capture == null) { error = $"nessuna finestra aperta con \"{item.FilePath}\" nel titolo"; return false; }
        TakeProgram(() => { capture.Dispose(); if (_window == capture) _window = null; });
        _window = capture;
        capture.Frame += bmp => { ShowFrame(bmp); WebFrame?.Invoke(bmp); };
        return true;
    }

    // Una pagina del PDF in onda (0 = la prima), dalla cache di PdfRenderer; se non si legge, la transizione va sul nero.
    public async Task ShowPdfPageAsync(string path, int page)
    {
        int n = _take;
        var b = await PdfRenderer.GetPageAsync(path, page);
        if (n != _take) return;
        if (b != null) ShowFrame(b); else StartTransition();
    }
}
