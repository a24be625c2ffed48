using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SeldaNex;

// Presentazioni PowerPoint in onda: la proiezione gira dietro l'uscita e ne arrivano i fotogrammi,
// così titoli, loghi e CG restano sopra.
public partial class OutputWindow
{
    public enum PresentationPollState { Unknown, Running, Ended }

    private readonly PowerPointEngine _ppt = new();
    private DispatcherTimer? _pptCapture;
    private WriteableBitmap? _pptFrame;
    private DateTime _pptStartedAt;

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
        TakeProgram(ClosePresentationPlayer);
        if (!_ppt.Start(path, startSlide, OutputHandle, out error)) return false;
        RegiaLogger.Event("PPT", $"Presentazione avviata: \"{path}\", slide {_ppt.Slide}/{_ppt.SlideCount}.");
        IsPresentationStarting = true;
        _pptStartedAt = DateTime.UtcNow;
        _pptFrame = null;
        if (_pptCapture == null)
        {
            _pptCapture = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _pptCapture.Tick += PptCapture_Tick;
        }
        _pptCapture.Start();
        return true;
    }

    private void PptCapture_Tick(object? sender, EventArgs e)
    {
        var previous = _pptFrame;
        if (!_ppt.Capture(ref _pptFrame))
        {
            if (IsPresentationStarting && DateTime.UtcNow - _pptStartedAt > TimeSpan.FromSeconds(15))
            {
                ClosePresentationPlayer();
                PresentationFailed?.Invoke("PowerPoint non ha mostrato la presentazione (vedi Log).");
            }
            return;
        }
        if (_pptFrame != previous) ShowFrame(_pptFrame!);
        if (!IsPresentationStarting) return;
        IsPresentationStarting = false;
        _ppt.KeepPresenterBehind();
        PresentationOnAir?.Invoke();
    }

    public bool PreparePresentation(string path, out string error) => _ppt.Prepare(path, out error);

    public void StagePresentation(string path) => _ppt.Stage(path, OutputHandle);

    public PresentationPollState PollPresentation(out int slide)
    {
        var state = IsPresentationStarting ? 0 : _ppt.Poll();
        slide = _ppt.Slide;
        return state == 0 ? PresentationPollState.Unknown : state == 5 ? PresentationPollState.Ended : PresentationPollState.Running;
    }

    public int PresentationNext()
    {
        int slide = _ppt.Next();
        if (slide <= 0) _pptCapture?.Stop();   // la fine della proiezione non va in onda
        return slide;
    }

    public int PresentationPrevious() => _ppt.Previous();

    public void FreezePresentationFrame() => _pptCapture?.Stop();

    public void ResumePresentationCapture() { if (_ppt.Active) _pptCapture?.Start(); }

    // L'ultimo fotogramma resta in onda fino alla sorgente successiva.
    public void ClosePresentationPlayer()
    {
        _pptCapture?.Stop();
        IsPresentationStarting = false;
        _ppt.Close();
    }

    public void ShutdownPowerPointWarmEngine()
    {
        ClosePresentationPlayer();
        _ppt.Shutdown();
        RegiaLogger.Event("PPT", "PowerPoint chiuso.");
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
