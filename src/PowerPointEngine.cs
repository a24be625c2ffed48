/*
 * Drives Microsoft PowerPoint through late-bound COM to play presentations on the output.
 * EnsureApp keeps one application instance and recreates it when the old one stops answering.
 * Prepare and Stage open and start the next file ahead of time, and Start adopts that staged
 * presentation when its path matches case-insensitively; otherwise it opens the file itself. Once
 * a show is active, Poll, Next and Previous write the slide number back into _slide. Close,
 * CloseAhead and Shutdown clear the fields before closing, so a failing COM close still leaves the
 * engine idle.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SeldaNex;

/// <summary>Un video o audio della slide in onda (Trigger "click": parte col passo avanti).</summary>
public sealed record PresentationMedia(int ShapeId, string Label, string Trigger);

/// <summary>
/// Microsoft PowerPoint via COM tardivo: l'applicazione resta calda fra una presentazione e l'altra,
/// la prossima si apre (e si avvia) in anticipo, la presentazione gira dietro l'uscita (WindowCaptureHost ne
/// cattura i fotogrammi). Costanti: ppShowTypeSpeaker 1, ppSlideShowManualAdvance 1, ppShowAll 1,
/// ppSlideShowDone 5, msoMedia 16, msoPlaceholder 14, msoAnimTriggerOnPageClick 1.
/// </summary>
internal sealed class PowerPointEngine
{
    /// <summary>
    /// _show and _view are the presentation on air and its slide show view. _ahead is a
    /// presentation opened early for _aheadPath, and _aheadWindow is its slide show window once
    /// Stage has started it.
    /// </summary>
    private dynamic? _app, _show, _view, _ahead, _aheadWindow;
    private string _aheadPath = "";
    private nint _hwnd;
    private int _slide;

    public bool Running => _app != null;
    public bool Active => _show != null;
    public int Slide => _slide;
    public nint Hwnd => _hwnd;
    public int SlideCount { get; private set; }

    public bool EnsureApp(out string error)
    {
        error = "";
        if (_app != null)
        {
            // Reading Version throws when the cached application object no longer answers. The
            // cached references are then dropped, so a fresh instance is created below.
            try { _ = _app.Version; return true; }
            catch { _app = null; _ahead = _aheadWindow = null; _aheadPath = ""; }   // PowerPoint chiuso da fuori
        }
        var type = Type.GetTypeFromProgID("PowerPoint.Application");
        if (type == null) { error = "Errore: Microsoft PowerPoint non è installato su questo PC."; return false; }
        try
        {
            _app = Activator.CreateInstance(type)!;
            _app.DisplayAlerts = 1;   // ppAlertsNone
            RegiaLogger.Event("PPT", "PowerPoint avviato (motore caldo).");
            return true;
        }
        catch (Exception ex) { error = "Errore: " + ex.Message; return false; }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // Apre la presentazione in anticipo, senza finestra e in sola lettura.
    public bool Prepare(string path, out string error)
    {
        if (!EnsureApp(out error)) return false;
        if (_ahead != null && Same(_aheadPath, path)) return true;
        CloseAhead();
        // After the path come ReadOnly -1 (msoTrue), Untitled 0 and WithWindow 0, in PowerPoint's
        // Open order.
        try { _ahead = _app!.Presentations.Open(path, -1, 0, 0); _aheadPath = path; return true; }
        catch (Exception ex) { error = "Errore apertura file: " + ex.Message; return false; }
    }

    // Avvia in anticipo la presentazione aperta, dietro l'uscita: in onda va con Start.
    public void Stage(string path, nint output)
    {
        if (!Prepare(path, out var error)) { RegiaLogger.Error("Pre-roll PowerPoint: " + error); return; }
        // The ??= skips Run when this path is already staged. Prepare returns early for the same
        // path and keeps _aheadWindow, while a different path goes through CloseAhead, which
        // clears it.
        try { _aheadWindow ??= Run(_ahead!, output); }
        catch (Exception ex) { RegiaLogger.Exception("PowerPoint Stage", ex); }
    }

    public bool Start(string path, int startSlide, nint output, out string error)
    {
        error = "";
        try
        {
            dynamic? window = null;
            // A staged presentation for the same path is handed over together with its running
            // window. The ahead fields are cleared so CloseAhead cannot close the show now on air.
            // Otherwise the file is opened here, which needs _app set beforehand by EnsureApp or
            // Prepare.
            if (_ahead != null && Same(_aheadPath, path)) { _show = _ahead; window = _aheadWindow; _ahead = _aheadWindow = null; _aheadPath = ""; }
            else _show = _app!.Presentations.Open(path, -1, 0, 0);
            window ??= Run(_show!, output);
            _view = window.View;
            _hwnd = (nint)(int)window.HWND;
            SlideCount = (int)_show!.Slides.Count;
            // Clamp keeps the start slide inside the deck: with 10 slides, 0 becomes 1 and 15
            // becomes 10. Math.Max covers an empty deck, where SlideCount 0 would put the upper
            // bound below the lower one and make Clamp throw; the result is 1.
            _slide = Math.Clamp(startSlide, 1, Math.Max(1, SlideCount));
            _view.GotoSlide(_slide, -1);   // ResetSlide: le animazioni della slide ripartono
            return true;
        }
        catch (Exception ex)
        {
            error = "Errore apertura file: " + ex.Message;
            Close();
            return false;
        }
    }

    private dynamic Run(dynamic presentation, nint output)
    {
        var front = GetForegroundWindow();
        dynamic settings = presentation.SlideShowSettings;
        settings.ShowType = 1;
        // -1 (msoTrue) turns on presenter view, whose separate window FindPresenter looks for
        // later.
        settings.ShowPresenterView = -1;
        settings.AdvanceMode = 1;   // le slide avanzano solo dalla regia
        settings.LoopUntilStopped = 0;
        settings.RangeType = 1;
        dynamic window = settings.Run();
        // La presentazione va sul monitor di uscita, sotto l'uscita (che la copre): la regia resta libera.
        WindowCaptureHost.GetWindowRect(output, out var r);
        // The slide show window takes the output window's screen rectangle and drops to the bottom
        // of the Z order without being activated.
        SetWindowPos((nint)(int)window.HWND, HwndBottom, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, SwpNoActivate);
        KeepPresenterBehind((nint)(int)window.HWND);
        SetForegroundWindow(front);
        return window;
    }

    // Il pannello relatore nasce sopra la regia: torna sotto finché la regia non lo chiama.
    public void KeepPresenterBehind() => KeepPresenterBehind(_hwnd);

    /// <summary>
    /// With NoMove and NoSize, only the presenter window's Z order changes. Nothing happens if no
    /// presenter window is found.
    /// </summary>
    private static void KeepPresenterBehind(nint slideShow)
    {
        var presenter = FindPresenter(slideShow);
        if (presenter != 0) SetWindowPos(presenter, HwndBottom, 0, 0, 0, 0, SwpNoActivate | SwpNoMove | SwpNoSize);
    }

    /// <summary>Il pannello relatore della presentazione in onda (0 se non c'è).</summary>
    public nint PresenterWindow()
    {
        var presenter = _hwnd == 0 ? 0 : FindPresenter(_hwnd);
        if (presenter == 0) RegiaLogger.Error("Pannello relatore di PowerPoint non trovato.");
        return presenter;
    }

    // La finestra "PodiumParent" visibile del processo di PowerPoint.
    private static nint FindPresenter(nint slideShow)
    {
        // Only windows of the slide show's own process are candidates. The first visible one with
        // class PodiumParent wins, and returning false stops EnumWindows there.
        GetWindowThreadProcessId(slideShow, out var pid);
        nint found = 0;
        WindowCaptureHost.EnumWindows((h, _) =>
        {
            var cls = new StringBuilder(64);
            GetWindowThreadProcessId(h, out var p);
            if (p == pid && WindowCaptureHost.IsWindowVisible(h) && GetClassName(h, cls, cls.Capacity) > 0 && cls.ToString() == "PodiumParent") { found = h; return false; }
            return true;
        }, 0);
        return found;
    }

    public OutputWindow.PresentationPollState Poll()
    {
        if (_view == null) return OutputWindow.PresentationPollState.Unknown;
        try
        {
            // State 5 is ppSlideShowDone. The show has reached its end, so the slide number is not
            // read.
            if ((int)_view.State == 5) return OutputWindow.PresentationPollState.Ended;
            _slide = (int)_view.CurrentShowPosition;
            return OutputWindow.PresentationPollState.Running;
        }
        catch (COMException ex) when (Busy(ex)) { return OutputWindow.PresentationPollState.Unknown; }
        catch { return OutputWindow.PresentationPollState.Ended; }   // la finestra della presentazione non c'è più
    }

    // PowerPoint occupato (RPC_E_CALL_REJECTED, RPC_E_SERVERCALL_RETRYLATER): la proiezione non è finita.
    private static bool Busy(COMException ex) => ex.HResult is unchecked((int)0x80010001) or unchecked((int)0x8001010A);

    public int Next()
    {
        try
        {
            // Returns 0 when this step ends the show or when the call fails. A busy server leaves
            // _slide as it was and returns it.
            _view!.Next();
            if ((int)_view.State == 5) return 0;
            return _slide = (int)_view.CurrentShowPosition;
        }
        catch (COMException ex) when (Busy(ex)) { return _slide; }
        catch { return 0; }
    }

    public int Previous()
    {
        try { _view!.Previous(); return _slide = (int)_view.CurrentShowPosition; }
        catch { return 0; }
    }

    public List<PresentationMedia> Media()
    {
        var list = new List<PresentationMedia>();
        if (_view == null) return list;
        try
        {
            dynamic slide = _view.Slide;
            dynamic sequence = slide.TimeLine.MainSequence;
            for (int i = 1; i <= (int)slide.Shapes.Count; i++)
            {
                dynamic shape = slide.Shapes.Item(i);
                int type = (int)shape.Type;
                // A shape counts when it is a media object (16) or a placeholder (14) whose
                // contained type is media.
                if (type != 16 && !(type == 14 && (int)shape.PlaceholderFormat.ContainedType == 16)) continue;
                int id = (int)shape.Id;
                string trigger = "";
                // Only the first main-sequence effect on the same shape Id decides the trigger:
                // TriggerType 1 gives click and any other value gives auto. A shape with no effect
                // keeps an empty trigger.
                for (int e = 1; e <= (int)sequence.Count; e++)
                {
                    dynamic effect = sequence.Item(e);
                    if ((int)effect.Shape.Id != id) continue;
                    trigger = (int)effect.Timing.TriggerType == 1 ? "click" : "auto";
                    break;
                }
                list.Add(new PresentationMedia(id, (string)shape.Name, trigger));
            }
        }
        catch (Exception ex) { RegiaLogger.Exception("PowerPoint media", ex); }
        // After an exception the list still holds the shapes added before it, so a partial result
        // comes back.
        return list;
    }

    public bool MediaCommand(int shapeId, string action)
    {
        try
        {
            // Player is fetched by shape Id before the action is checked. An unknown action then
            // returns false without touching the player.
            dynamic player = _view!.Player(shapeId);
            switch (action)
            {
                case "play": player.Play(); break;
                case "pause": player.Pause(); break;
                case "stop": player.Stop(); break;
                case "restart": player.CurrentPosition = 0; player.Play(); break;
                default: return false;
            }
            return true;
        }
        catch (Exception ex) { RegiaLogger.Error($"Comando video PowerPoint \"{action}\" (forma {shapeId}): {ex.Message}"); return false; }
    }

    // Chiude la presentazione in onda (e la sua proiezione); PowerPoint resta aperto.
    public void Close()
    {
        // The presentation is copied to a local and the fields are cleared first, so the engine
        // reports inactive even if the COM Close throws.
        var show = _show;
        _show = _view = null;
        _hwnd = 0;
        _slide = SlideCount = 0;
        try { show?.Close(); } catch (Exception ex) { RegiaLogger.Exception("PowerPoint Close", ex); }
    }

    private void CloseAhead()
    {
        var ahead = _ahead;
        _ahead = _aheadWindow = null;
        _aheadPath = "";
        try { ahead?.Close(); } catch (Exception ex) { RegiaLogger.Exception("PowerPoint CloseAhead", ex); }
    }

    // Chiude tutto; PowerPoint esce se non tiene altre presentazioni (aperte dall'utente).
    public void Shutdown()
    {
        Close();
        CloseAhead();
        // The show and the staged presentation are closed first, so the count below only sees
        // presentations opened outside this engine.
        dynamic? app = _app;
        _app = null;
        if (app == null) return;
        try { if ((int)app.Presentations.Count == 0) app.Quit(); }
        catch (Exception ex) { RegiaLogger.Exception("PowerPoint Quit", ex); }
    }

    private const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoActivate = 0x10;
    private static readonly nint HwndBottom = 1;

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hWnd, StringBuilder name, int max);
}
