using System.Windows.Interop;

namespace SeldaNex;

// Presentazioni PowerPoint in onda: la proiezione gira dietro l'uscita e ne arrivano i fotogrammi,
// così titoli, loghi e CG restano sopra.
public partial class OutputWindow
{
    public enum PresentationPollState { Unknown, Running, Ended }

    private readonly PowerPointEngine _ppt = new();
    private WindowCaptureHost? _pptCapture;

    public event Action? PresentationOnAir;
    public event Action<string>? PresentationFailed;

    public bool IsPresentationPlayerActive => _ppt.Active;
    public bool IsPresentationStarting { get; private set; }
    public bool IsPowerPointEngineRunning => _ppt.Running;
    public int PresentationCurrentSlide => _ppt.Slide;
    public int PresentationSlideCount => _ppt.SlideCount;

    private nint OutputHandle => new WindowInteropHelper(this).Handle;

    public bool ShowPresentation(string path, int startSlide, out string error)
    {
        if (!_ppt.EnsureApp(out error)) return false;
        int take = TakeProgram(ClosePresentationPlayer);
        if (!_ppt.Start(path, startSlide, OutputHandle, out error)) return false;
        RegiaLogger.Event("PPT", $"Presentazione avviata: \"{path}\", slide {_ppt.Slide}/{_ppt.SlideCount}.");
        IsPresentationStarting = true;
        CapturePresentation();
        _ = FailIfNotOnAirAsync(take);
        return true;
    }

    // Il primo fotogramma porta la presentazione in onda.
    private void CapturePresentation()
    {
        _pptCapture?.Dispose();
        _pptCapture = WindowCaptureHost.Open(_ppt.Hwnd);
        _pptCapture.Frame += frame =>
        {
            ShowFrame(frame);
            if (!IsPresentationStarting) return;
            IsPresentationStarting = false;
            _ppt.KeepPresenterBehind();
            PresentationOnAir?.Invoke();
        };
    }

    private async Task FailIfNotOnAirAsync(int take)
    {
        await Task.Delay(TimeSpan.FromSeconds(15));
        if (take != _take || !IsPresentationStarting) return;
        ClosePresentationPlayer();
        PresentationFailed?.Invoke("PowerPoint non ha mostrato la presentazione (vedi Log).");
    }

    public bool PreparePresentation(string path, out string error) => _ppt.Prepare(path, out error);

    public void StagePresentation(string path) => _ppt.Stage(path, OutputHandle);

    public PresentationPollState PollPresentation(out int slide)
    {
        var state = IsPresentationStarting ? PresentationPollState.Unknown : _ppt.Poll();
        slide = _ppt.Slide;
        return state;
    }

    public int PresentationNext()
    {
        int slide = _ppt.Next();
        if (slide <= 0) FreezePresentationFrame();   // la fine della proiezione non va in onda
        return slide;
    }

    public int PresentationPrevious() => _ppt.Previous();

    public void FreezePresentationFrame()
    {
        _pptCapture?.Dispose();
        _pptCapture = null;
    }

    public void ResumePresentationCapture() { if (_ppt.Active && _pptCapture == null) CapturePresentation(); }

    // L'ultimo fotogramma resta in onda fino alla sorgente successiva.
    public void ClosePresentationPlayer()
    {
        FreezePresentationFrame();
        IsPresentationStarting = false;
        _ppt.Close();
    }

    public void ShutdownPowerPointWarmEngine()
    {
        ClosePresentationPlayer();
        _ppt.Shutdown();
    }

    public IReadOnlyList<PresentationMedia> GetPresentationMedia() => IsPresentationStarting ? [] : _ppt.Media();

    public bool PresentationMediaCommand(int shapeId, string action) => _ppt.MediaCommand(shapeId, action);

    // PLAY durante una presentazione: il primo video/audio della slide in onda.
    public bool PresentationPlayEmbeddedVideo()
    {
        var media = GetPresentationMedia();
        return media.Count > 0 && _ppt.MediaCommand(media[0].ShapeId, "play");
    }

    /// <summary>Il pannello relatore di PowerPoint, che la regia porta sopra di sé e rimanda sotto (0 se non c'è).</summary>
    public nint FindPresenterWindow() => _ppt.PresenterWindow();
}
