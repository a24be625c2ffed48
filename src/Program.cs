/*
 * Starts the WPF application: logging is set up first, then handlers for three kinds of unhandled
 * exception are registered, then the interface language is chosen before the base startup runs. A
 * dialog builds or edits a web-page item for the running order, copies its fields into locals and
 * writes them back only when OK passes validation. A fixed table of playout cards gives name lists
 * by capability and lookup by exact name. The clone host opens a page in an offscreen WebView2 at
 * 1920x1080 and receives screencast JPEG frames over the DevTools protocol. It raises those frames
 * as frozen bitmaps and forwards clicks, wheel, back, reload and zoom to the page; OpenAsync must
 * run before the input methods have any effect, and Dispose tears everything down once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace SeldaNex;
public partial class App : Application
{
    /// <summary>
    /// Running total of swallowed AudioSwitcher errors since startup, never reset, and written only
    /// by the unobserved-task handler below.
    /// </summary>
    private static int _audioLibErrors;
    /// <summary>
    /// MinValue makes the first matching error log at once, because the gap to now is then far
    /// above 60 seconds.
    /// </summary>
    private static DateTime _lastAudioLibLog = DateTime.MinValue;

    /// <summary>
    /// The order is logger, exception handlers, language, base startup, so that each later step can
    /// already log and the language is set before the base startup runs.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        RegiaLogger.Initialize();
        // A null argument array is joined as empty, so with no arguments the event text ends right
        // after "Args=".
        RegiaLogger.Event("APP", "Avvio applicazione. Args=" + string.Join(" | ", e.Args ?? Array.Empty<string>()));

        // Only logs: args.Handled is left false, so WPF's default handling of the exception still
        // follows.
        DispatcherUnhandledException += (_, args) =>
        {
            RegiaLogger.Exception("DispatcherUnhandledException", args.Exception);
        };

        // ExceptionObject need not be an Exception, so anything else is logged through its string
        // form.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                RegiaLogger.Exception("AppDomain.UnhandledException", ex);
            else
                RegiaLogger.Error($"AppDomain.UnhandledException: {args.ExceptionObject}");
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Every unobserved task exception is marked observed here, including those logged in
            // full further down.
            args.SetObserved();
            // Gli errori interni della libreria audio AudioSwitcher (misuratore VU) non riguardano il video:
            // si contano e si registrano ridotti per non riempire il registro.
            if (args.Exception.Flatten().InnerExceptions.All(x => x is ArgumentNullException
                && (x.StackTrace ?? "").Contains("AudioSwitcher")))
            {
                // Reached only when every flattened inner exception is an ArgumentNullException
                // whose stack mentions AudioSwitcher; a single other exception sends the whole
                // aggregate to the full log below.
                _audioLibErrors++;
                // At most one warning per 60 seconds, and it carries the cumulative count; for
                // example, errors at 0 s, 10 s and 65 s log counts 1 and 3, while the one at 10 s
                // is only counted.
                if ((DateTime.Now - _lastAudioLibLog).TotalSeconds >= 60)
                {
                    _lastAudioLibLog = DateTime.Now;
                    RegiaLogger.Warn($"AudioSwitcher (VU): errore interno ignorato ({_audioLibErrors} finora). Non influisce sul video.");
                }
                return;
            }
            RegiaLogger.Exception("TaskScheduler.UnobservedTaskException", args.Exception);
        };

        // Lingua iniziale: quella salvata; al primo avvio prende la lingua di Windows (it/es, altrimenti inglese)
        try
        {
            // Only the "Language" property of this settings file is read at this point.
            var settingsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldaNex", "settings.json");
            string lang = "";
            if (System.IO.File.Exists(settingsPath))
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(settingsPath));
                    // A JSON null yields an empty string, and a non-string value makes GetString
                    // throw, which the catch below handles.
                    if (doc.RootElement.TryGetProperty("Language", out var l)) lang = l.GetString() ?? "";
                }
                // A settings file that can't be read falls back to Windows' language below.
                catch (Exception ex) { RegiaLogger.Exception("Lingua", ex); }
            }
            // An empty saved language is treated the same as a missing file or a missing property.
            if (string.IsNullOrEmpty(lang))
            {
                var sys = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                // Any other Windows language falls to English; for example "de" gives "en".
                lang = sys == "es" ? "es" : sys == "it" ? "it" : "en";
            }
            Loc.Init(lang);
        }
        catch { }
        // Reached even when the language step threw, because the outer catch swallows the failure
        // without logging it.
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        RegiaLogger.Event("APP", $"Chiusura applicazione. ExitCode={e.ApplicationExitCode}");
        base.OnExit(e);
    }
}
// Finestra per inserire o modificare una pagina internet in scaletta
public sealed class WebPageDialog : Window
{
    /// <summary>
    /// When an item is passed in, Result is that same object, so OK edits it in place; Cancel
    /// leaves it untouched because the form writes only to locals.
    /// </summary>
    public MediaItem Result { get; }
    public WebPageDialog(MediaItem? existing)
    {
        Title = "Pagina internet";
        Width = 620; Height = 460; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 26, 32));
        Foreground = System.Windows.Media.Brushes.White;
        // A new item starts at 30 seconds, with the matching "00:30" text.
        Result = existing ?? new MediaItem { Type = MediaType.WebPage, DisplayName = "Pagina web", ImageDuration = 30, DurationText = "00:30" };
        string name = string.IsNullOrWhiteSpace(Result.DisplayName) ? "Pagina web" : Result.DisplayName;
        string url = Result.FilePath ?? "";
        double duration = Result.ImageDuration;
        double refresh = Result.WebRefreshSeconds;
        bool videoOnly = Result.WebVideoOnly;

        // Each field's callback stores edits in the captured locals, which the OK handler reads.
        var form = new StudioForm(() => { });
        form.AddText("Nome", name, v => name = v);
        form.AddText("Indirizzo (URL)", url, v => url = v);
        // The range 0 to 36000 allows up to ten hours.
        form.AddNumber("Durata in onda (s, 0 = fino a NEXT)", 0, 36000, duration, v => duration = v);
        form.AddNumber("Ricarica la pagina ogni (s, 0 = mai)", 0, 3600, refresh, v => refresh = v);
        form.AddCheck("Mostra SOLO il video della pagina (webcam)", videoOnly, v => videoOnly = v);
        form.Panel.Children.Add(new TextBlock
        {
            Text = "La pagina viene caricata in un browser nascosto (1920x1080) e il suo clone va in onda, come per i PowerPoint: titoli, loghi e CG possono comparire sopra. Quando è in onda, al posto del pannello PowerPoint compare un riquadro con il clone e i comandi (clic, rotella, indietro, ricarica, zoom). L'audio della pagina esce dalla scheda audio predefinita di Windows, non dal mixer del programma.\n\nScrivi l'indirizzo completo (https://…). Con 'Solo il video' il programma nasconde il resto del sito e mette a pieno schermo il video (per le webcam). Con la ricarica automatica la pagina si aggiorna da sola (utile per orari, risultati, meteo).",
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(141, 152, 166)),
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 6, 0, 0)
        });
        var ok = new Button { Content = "OK", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsDefault = true };
        var cancel = new Button { Content = "Annulla", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsCancel = true };
        ok.Click += (_, _) =>
        {
            // A null url from the form is treated as empty.
            var raw = (url ?? "").Trim();
            if (raw.Length == 0) { MessageBox.Show(this, "Inserisci l'indirizzo della pagina.", "Pagina internet"); return; }
            if (!raw.Contains("://")) raw = "https://" + raw;
            // Validation runs after the prefix is added; on failure Result stays unchanged and the
            // dialog stays open.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out _)) { MessageBox.Show(this, "Indirizzo non valido.", "Pagina internet"); return; }
            Result.Type = MediaType.WebPage;
            Result.FilePath = raw;
            // A blank name falls back to the full normalized address.
            Result.DisplayName = string.IsNullOrWhiteSpace(name) ? raw : name.Trim();
            // Negative values are clamped to 0, which means until NEXT for the duration and never
            // for the refresh.
            Result.ImageDuration = Math.Max(0, duration);
            Result.WebRefreshSeconds = Math.Max(0, refresh);
            Result.WebVideoOnly = videoOnly;
            // Durations of an hour or more show the hours, for example 3700 s is shown as 1:01:40.
            Result.DurationText = Result.ImageDuration > 0 ? MainWindow.FormatTimeSpan(TimeSpan.FromSeconds(Result.ImageDuration)) : "WEB";
            // A zero duration is labelled WEB instead of a time, and setting DialogResult closes
            // the dialog with true.
            DialogResult = true;
        };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(8) };
        bar.Children.Add(ok); bar.Children.Add(cancel);
        var root = new DockPanel();
        // The bar is added before the scroll viewer so that the last child, the form, fills the
        // space left above it.
        DockPanel.SetDock(bar, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = form.Panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
}
// Schede di playout supportate: "Output"/"Input" indicano se la scheda può fare uscita
// e/o ingresso video.
public sealed record PlayoutCard(string Name, bool Output, bool Input, string Note);
/// <summary>
/// Name is the key: Find matches it exactly, and OutputNames and InputNames return names in list
/// order.
/// </summary>
public static class PlayoutCards
{
    // voce per nessuna scheda: solo monitor e ingressi di Windows
    public const string None = "Nessuna (solo monitor / ingressi di Windows)";
    public static readonly IReadOnlyList<PlayoutCard> All = new List<PlayoutCard>
    {
        new("DeckLink 8K Pro Mini", true, true, "SDI 12G, ingressi/uscite configurabili"),
        new("DeckLink Mini Monitor 4K", true, false, "solo uscita (HDMI 2.0 / 4K)"),
        new("DeckLink Mini Monitor HD", true, false, "solo uscita (HDMI, fino a 1080p)"),
        new("DeckLink Mini Recorder 4K", false, true, "solo ingresso (SDI 6G / HDMI)"),
        new("DeckLink Duo 2", true, true, "4 connettori SDI, ciascuno impostabile come ingresso o uscita"),
        new("DeckLink Quad HDMI Recorder", false, true, "4 ingressi HDMI"),
        new("Ultimatte 12 HD Mini", true, true, "SDI 12G, ingresso e uscita (keyer)"),
    };
    public static IEnumerable<string> OutputNames() => All.Where(c => c.Output).Select(c => c.Name);
    public static IEnumerable<string> InputNames() => All.Where(c => c.Input).Select(c => c.Name);
    /// <summary>
    /// Case-sensitive exact match; null when no card has the name.
    /// </summary>
    public static PlayoutCard? Find(string name) => All.FirstOrDefault(c => c.Name == name);
}
// Host del clone: carica la pagina in un WebView2 nascosto a 1920x1080 e ne ricava i
// fotogrammi via CDP (Page.screencastFrame). Il video del clone è solo quello che esce da
// quella WebView2, mai una cattura di finestre di Windows.
public sealed class WebCloneHost : IDisposable
{
    /// <summary>
    /// Physical pixel size of the page viewport and frames, and also the coordinate space into
    /// which Click and Wheel scale their normalized positions.
    /// </summary>
    public const int W = 1920, H = 1080;
    private Window? _win;
    private Microsoft.Web.WebView2.Wpf.WebView2? _view;
    private System.Windows.Threading.DispatcherTimer? _refresh;
    private bool _disposed;
    /// <summary>
    /// Raised once per screencast frame with a frozen bitmap, so subscribers can hand it to other
    /// threads.
    /// </summary>
    public event Action<System.Windows.Media.Imaging.BitmapSource>? Frame;
    /// <summary>
    /// Applied when the core is created in OpenAsync, so setting it earlier only stores the wish.
    /// </summary>
    public bool StartMuted { get; set; }
    public void SetMuted(bool muted)
    {
        StartMuted = muted;
        try { if (_view?.CoreWebView2 != null) _view.CoreWebView2.IsMuted = muted; } catch { }
    }
    /// <summary>
    /// Receives the message of a failure while decoding or acknowledging a frame, except after
    /// Dispose.
    /// </summary>
    public event Action<string>? Error;

    /// <summary>
    /// Values of refreshSeconds under 1, such as 0 or 0.5, start no reload timer.
    /// </summary>
    public async Task OpenAsync(Uri uri, double refreshSeconds, bool videoOnly = false)
    {
        // Finestra contenitore fuori schermo: WebView2 non renderizza se non è in una finestra visibile
        _win = new Window { WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false,
            Left = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth + 80, Top = 0, Width = 640, Height = 360,
            Title = "LorveVex - pagina web (clone)", Background = System.Windows.Media.Brushes.Black };
        _view = new Microsoft.Web.WebView2.Wpf.WebView2();
        _win.Content = _view;
        _win.Show();
        // WPF lavora in DIP: per avere un'area WebView2 di 1920x1080 pixel fisici si divide per la scala DPI
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(_win);
        // At 150% scaling the window becomes 1280x720 DIP, which is 1920x1080 physical pixels.
        _win.Width = W / dpi.DpiScaleX;
        _win.Height = H / dpi.DpiScaleY;

        // The browser profile lives in its own folder under local application data, created if
        // missing.
        var userDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaNex", "WebClone");
        Directory.CreateDirectory(userDir);
        var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDir,
            new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions("--disable-gpu --disable-gpu-compositing --disable-accelerated-video-decode --autoplay-policy=no-user-gesture-required"));
        await _view.EnsureCoreWebView2Async(env);
        // Dispose may have run during the awaits, so nothing is configured on a torn-down view.
        if (_disposed) return;
        var core = _view.CoreWebView2;
        core.IsMuted = StartMuted;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        // Fixes the page viewport at 1920x1080 with scale 1, whatever the window's actual DPI.
        await core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride",
            $"{{\"width\":{W},\"height\":{H},\"deviceScaleFactor\":1,\"mobile\":false}}");
        // The window is shown without activation, so focus is emulated to let the page behave as
        // focused.
        await core.CallDevToolsProtocolMethodAsync("Emulation.setFocusEmulationEnabled", "{\"enabled\":true}");
        // Subscribed before the screencast starts so that no early frame is missed.
        core.GetDevToolsProtocolEventReceiver("Page.screencastFrame").DevToolsProtocolEventReceived += OnFrame;
        await core.CallDevToolsProtocolMethodAsync("Page.enable", "{}");
        await core.CallDevToolsProtocolMethodAsync("Page.startScreencast",
            $"{{\"format\":\"jpeg\",\"quality\":88,\"maxWidth\":{W},\"maxHeight\":{H},\"everyNthFrame\":1}}");
        // The script is registered before Navigate, so it covers the first document and later
        // ones, including frames. It re-checks every 800 ms, isolates the largest playing video
        // each time and resumes it if paused. Inside a frame it posts a message to its parent,
        // which isolates the matching iframe and posts upward in turn, chaining to the top page.
        if (videoOnly)
        {
            // "Solo il video": lo script nasconde il resto del sito e mette a pieno schermo
            // il <video> più grande visibile (webcam), risalendo i genitori per nasconderne i
            // fratelli; se il video sta in un iframe, la pagina madre isola l'iframe.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(@"
(function(){
  if (window.__scIso) return; window.__scIso = 1;
  var done = false;
  function pickVideo(){
    var best = null, ba = 0;
    var vs = document.querySelectorAll('video');
    for (var i = 0; i < vs.length; i++) {
      var v = vs[i]; var r = v.getBoundingClientRect(); var a = r.width * r.height;
      if (v.videoWidth > 0 && a > ba) { ba = a; best = v; }
    }
    return best;
  }
  function isolate(el){
    if (!document.getElementById('__scStyle')) {
      var st = document.createElement('style'); st.id = '__scStyle';
      st.textContent = 'html,body{background:#000!important;overflow:hidden!important;margin:0!important;padding:0!important}';
      document.documentElement.appendChild(st);
    }
    var n = el;
    while (n && n !== document.documentElement) {
      var p = n.parentElement; if (!p) break;
      for (var i = 0; i < p.children.length; i++) {
        var s = p.children[i];
        if (s !== n && s.tagName !== 'SCRIPT' && s.tagName !== 'STYLE' && s.tagName !== 'LINK') s.style.setProperty('display', 'none', 'important');
      }
      n = p;
    }
    n = el.parentElement;
    while (n && n !== document.documentElement) {
      ['transform','filter','perspective','contain','will-change'].forEach(function(k){ n.style.setProperty(k, 'none', 'important'); });
      n.style.setProperty('position', 'static', 'important');
      n.style.setProperty('overflow', 'visible', 'important');
      n.style.setProperty('margin', '0', 'important');
      n.style.setProperty('padding', '0', 'important');
      n = n.parentElement;
    }
    el.style.setProperty('position', 'fixed', 'important');
    el.style.setProperty('left', '0', 'important'); el.style.setProperty('top', '0', 'important');
    el.style.setProperty('width', '100vw', 'important'); el.style.setProperty('height', '100vh', 'important');
    el.style.setProperty('max-width', 'none', 'important'); el.style.setProperty('max-height', 'none', 'important');
    el.style.setProperty('object-fit', 'contain', 'important'); el.style.setProperty('background', '#000', 'important');
    el.style.setProperty('z-index', '2147483647', 'important'); el.style.setProperty('display', 'block', 'important');
    el.style.setProperty('border', '0', 'important');
  }
  function tick(){
    var v = pickVideo();
    if (v) {
      isolate(v);
      if (v.paused) { try { v.play(); } catch (e) {} }
      if (window.parent !== window) { try { window.parent.postMessage({ sc: 'video' }, '*'); } catch (e) {} }
    }
  }
  window.addEventListener('message', function(e){
    if (!e.data || e.data.sc !== 'video') return;
    var fr = document.querySelectorAll('iframe');
    for (var i = 0; i < fr.length; i++) {
      if (fr[i].contentWindow === e.source) {
        isolate(fr[i]);
        if (window.parent !== window) { try { window.parent.postMessage({ sc: 'video' }, '*'); } catch (x) {} }
        break;
      }
    }
  });
  setInterval(tick, 800);
})();
");
        }
        // Navigation comes last so that the viewport, screencast and script are all in place for
        // the first document.
        core.Navigate(uri.AbsoluteUri);
        if (refreshSeconds >= 1)
        {
            // The timer ticks on the UI thread and calls Reload, which swallows its own errors.
            _refresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(refreshSeconds) };
            _refresh.Tick += (_, _) => Reload();
            _refresh.Start();
        }
    }

    /// <summary>
    /// For each frame it parses the event, decodes the base64 JPEG, loads it with OnLoad caching so
    /// the stream can be closed at once, freezes it, raises Frame, then acknowledges the session.
    /// Without the acknowledgement the screencast stops sending further frames, and any failure
    /// goes to Error instead of escaping the async void method.
    /// </summary>
    private async void OnFrame(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            if (_disposed || _view?.CoreWebView2 == null) return;
            using var doc = System.Text.Json.JsonDocument.Parse(e.ParameterObjectAsJson);
            var sessionId = doc.RootElement.GetProperty("sessionId").GetInt32();
            var bytes = Convert.FromBase64String(doc.RootElement.GetProperty("data").GetString() ?? "");
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            bmp.Freeze();
            Frame?.Invoke(bmp);
            await _view.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.screencastFrameAck", $"{{\"sessionId\":{sessionId}}}");
        }
        catch (Exception ex) { if (!_disposed) Error?.Invoke(ex.Message); }
    }

    /// <summary>
    /// Fire-and-forget: callers do not wait for the call, and failures are logged rather than
    /// thrown.
    /// </summary>
    private async void Cdp(string method, string json)
    {
        try { if (!_disposed && _view?.CoreWebView2 != null) await _view.CoreWebView2.CallDevToolsProtocolMethodAsync(method, json); }
        catch (Exception ex) { RegiaLogger.Error("Pagina web (" + method + "): " + ex.Message); }
    }
    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator inside the JSON; for example,
    /// 1234.5678 becomes "1234.568", never "1234,568".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The coordinates are fractions of the clone area; for example (0.5, 0.25) becomes x 960, y
    /// 270. A move, a press and a release are then sent as one left click.
    /// </summary>
    public void Click(double nx, double ny)
    {
        var pos = $"\"x\":{N(nx * W)},\"y\":{N(ny * H)},\"button\":\"left\",\"clickCount\":1";
        Cdp("Input.dispatchMouseEvent", $"{{\"type\":\"mouseMoved\",{pos}}}");
        Cdp("Input.dispatchMouseEvent", $"{{\"type\":\"mousePressed\",\"buttons\":1,{pos}}}");
        Cdp("Input.dispatchMouseEvent", $"{{\"type\":\"mouseReleased\",{pos}}}");
    }
    public void Wheel(double nx, double ny, double deltaY)
    {
        // The deltaY value is passed through unscaled.
        Cdp("Input.dispatchMouseEvent", $"{{\"type\":\"mouseWheel\",\"x\":{N(nx * W)},\"y\":{N(ny * H)},\"deltaX\":0,\"deltaY\":{N(deltaY)}}}");
    }
    /// <summary>
    /// Also called by the auto-refresh timer; it does nothing before OpenAsync has created the
    /// core.
    /// </summary>
    public void Reload() { try { _view?.CoreWebView2?.Reload(); } catch { } }
    public void Back() { try { if (_view?.CoreWebView2?.CanGoBack == true) _view.CoreWebView2.GoBack(); } catch { } }
    private double _zoom = 1.0;
    /// <summary>
    /// The zoom accumulates and is clamped to between 0.25 and 4; for example, 3.9 plus 0.5 gives
    /// 4.0.
    /// </summary>
    public void Zoom(double delta) { _zoom = Math.Clamp(_zoom + delta, 0.25, 4.0); try { if (_view != null) _view.ZoomFactor = _zoom; } catch { } }
    /// <summary>
    /// The flag is set first so that OnFrame, Cdp and a pending OpenAsync see the disposal; a
    /// second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _refresh?.Stop(); } catch { }
        // Stopping the screencast is started but not awaited before the view is disposed.
        try { _view?.CoreWebView2?.CallDevToolsProtocolMethodAsync("Page.stopScreencast", "{}"); } catch { }
        try { _view?.Dispose(); } catch { }
        try { _win?.Close(); } catch { }
        _view = null; _win = null;
    }
}
