/*
 * Shows the on-air picture full screen as a stack of layers: the program grid with the VLC video
 * element and a still image, a frozen snapshot of the outgoing picture for dissolves, a canvas
 * with title, RSS text, logo and clock, the STUDIO blocks scaled from a fixed canvas, and a DEMO
 * mark on top. Every take goes through Release, which stops the previous source, resets fades and
 * reveals any snapshot made by PrepareTransition. StartTransition then fades that snapshot out
 * once the new picture exists. Fades, text motion and STUDIO hold times run on dispatcher timers,
 * and events report ended media, clamped positions and finished motions back to the control room.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SeldaNex;

/// <summary>
/// Uscita PROGRAM a tutto schermo sul monitor di uscita. Dal basso: l'immagine del programma (video e
/// audio con VLC, immagini, pagine PDF, le sorgenti dei file parziali), l'istantanea della transizione,
/// titolo / RSS / logo / orologio, i blocchi STUDIO. Posizione e bordi li imposta la regia.
/// </summary>
public partial class OutputWindow : Window
{
    /// <summary>
    /// Holds both the video and the still, so ApplyFade darkens either one by changing this grid's
    /// opacity while the snapshot and graphics above stay untouched.
    /// </summary>
    private readonly Grid _program = new() { Background = Brushes.Black };
    private readonly VlcVideoElement _video = new() { Stretch = Stretch.Uniform };
    private readonly Image _still = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// Covers the program with the frozen snapshot during a dissolve, and stays collapsed whenever
    /// no transition is pending or running.
    /// </summary>
    private readonly Border _shotHost = new() { Background = Brushes.Black, Visibility = Visibility.Collapsed };
    private readonly Image _shot = new() { Stretch = Stretch.Fill };
    private readonly Canvas _graphics = new() { ClipToBounds = true };
    private readonly TextOverlay _title, _rss;
    private readonly Image _logo = new() { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
    private readonly TextBlock _clock = new() { FontWeight = FontWeights.Bold, Visibility = Visibility.Collapsed };
    /// <summary>
    /// STUDIO blocks are laid out on this fixed-size canvas, and the Viewbox in the constructor
    /// scales it uniformly to the window.
    /// </summary>
    private readonly Grid _studio = new() { Width = StudioVisual.CW, Height = StudioVisual.CH };
    /// <summary>
    /// Maps a block id to its visual on air, with one visual per id, because StudioShow replaces
    /// any earlier one.
    /// </summary>
    private readonly Dictionary<string, StudioVisual> _blocks = new();
    /// <summary>
    /// Shared by the title and RSS overlays; the Tick handler stops it once neither of them moves.
    /// </summary>
    private readonly DispatcherTimer _motion = new() { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// Recomputes the fade factor every 40 ms, and StartFade runs it only while a fade-in or
    /// fade-out is set.
    /// </summary>
    private readonly DispatcherTimer _fade = new() { Interval = TimeSpan.FromMilliseconds(40) };

    /// <summary>
    /// Stop action of the current source; Release runs it once and clears it.
    /// </summary>
    private Action? _stopSource;
    /// <summary>
    /// Incremented by every Release; TakeProgram returns it, so a caller holding the number can
    /// tell that a later take happened by comparing it with the current value.
    /// </summary>
    private int _take;
    private bool _videoOn;
    /// <summary>
    /// _seekAt is -1 when no seek is pending, and a _markOut of 0 means the clip plays to its
    /// natural duration.
    /// </summary>
    private double _volume = 1, _seekAt = -1, _markIn, _markOut;
    private double _fadeIn, _fadeOut, _stillSeconds;
    /// <summary>
    /// Moment the current still went on air; ApplyFade and SetStillEnd measure from it.
    /// </summary>
    private DateTime _stillFrom;
    private double _transSeconds;
    private bool _transRunning;
    /// <summary>
    /// Bumped by CancelTransition, so the Completed handler of an older dissolve animation finds a
    /// different value and does nothing.
    /// </summary>
    private int _transGen;
    private double _logoX, _logoY, _clockX, _clockY;
    private bool _clock24 = true;

    public event EventHandler? MediaFinished;
    public event Action<double, double>? TitlePositionChanged, RssPositionChanged, LogoPositionChanged, OnAirClockPositionChanged;
    public event Action? TitleMotionCompleted, RssMotionCompleted;
    public event Action? StudioChanged;

    public OutputWindow()
    {
        Title = "SeldaNex — PROGRAM";
        Background = Brushes.Black;
        // The window is not activated when it is shown, so the active window keeps keyboard focus.
        ShowActivated = false;
        _program.Children.Add(_video);
        _program.Children.Add(_still);
        _shotHost.Child = _shot;
        _title = new TextOverlay(this, (x, y) => TitlePositionChanged?.Invoke(x, y), () => TitleMotionCompleted?.Invoke());
        _rss = new TextOverlay(this, (x, y) => RssPositionChanged?.Invoke(x, y), () => RssMotionCompleted?.Invoke());
        _graphics.Children.Add(_title.Box);
        _graphics.Children.Add(_rss.Box);
        _graphics.Children.Add(_logo);
        _graphics.Children.Add(_clock);
        // Children are added from bottom to top (program, snapshot, graphics, STUDIO, DEMO),
        // because a Grid draws later children above earlier ones.
        var root = new Grid { ClipToBounds = true };
        root.Children.Add(_program);
        root.Children.Add(_shotHost);
        root.Children.Add(_graphics);
        root.Children.Add(new Viewbox { Child = _studio, Stretch = Stretch.Uniform });
        // Finché il programma non ha licenza in onda compare la scritta DEMO (segue LicenseService.Changed).
        var demo = new TextBlock { Text = "DEMO", FontSize = 140, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        root.Children.Add(demo);
        // The update is queued on this window's dispatcher, so LicenseService.Changed may be
        // raised from any thread; it is called once right away to set the initial state.
        Action demoUi = () => Dispatcher.InvokeAsync(() => demo.Visibility = LicenseService.IsLicensed ? Visibility.Collapsed : Visibility.Visible);
        demoUi();
        LicenseService.Changed += demoUi;
        Content = root;

        _video.MediaOpened += Video_Opened;
        _video.MediaEnded += (_, _) => MediaFinished?.Invoke(this, EventArgs.Empty);
        // A failed file first clears to black and then raises the same MediaFinished as a normal
        // end, so listeners handle both cases alike.
        _video.MediaFailed += (_, _) => { StopMedia(); MediaFinished?.Invoke(this, EventArgs.Empty); };
        _motion.Tick += (_, _) =>
        {
            _title.Step();
            _rss.Step();
            // The timer stops itself here, and TextOverlay.Set restarts it when a moving text is
            // shown.
            if (!_title.Moving && !_rss.Moving) _motion.Stop();
        };
        _fade.Tick += (_, _) => ApplyFade();
        // Overlay positions are fractions of the canvas, so every resize has to recompute their
        // pixel positions.
        SizeChanged += (_, _) => { _title.Place(); _rss.Place(); PlaceLogo(); PlaceClock(); };
        // Unsubscribing from the static LicenseService.Changed stops that event from keeping the
        // closed window alive.
        Closed += (_, _) => { Release(); DiscardStaged(null); _ppt.Shutdown(); _motion.Stop(); LicenseService.Changed -= demoUi; };
    }

    // =====================================================================
    // Immagine del programma
    // =====================================================================

    public double Volume
    {
        get => _volume;
        // The value is clamped to 0..1, and ApplyFade reapplies it multiplied by the fade factor:
        // a volume of 0.8 at half fade gives 0.4.
        set { _volume = Math.Clamp(value, 0, 1); ApplyFade(); if (_live != null) _live.Volume = _volume; }
    }

    /// <summary>
    /// Returns zero whenever no video or audio is on air, for example during a still or black.
    /// </summary>
    public TimeSpan CurrentPosition => _videoOn ? _video.Position : TimeSpan.Zero;

    public TimeSpan NaturalDuration => _videoOn && _video.NaturalDuration.HasTimeSpan ? _video.NaturalDuration.TimeSpan : TimeSpan.Zero;

    public void ShowItem(MediaItem item, bool autoPlay)
    {
        // The previous source is always released first, which also reveals any prepared snapshot.
        TakeProgram(null);
        try
        {
            // Unknown types whose path starts with http are sent to the player as streams.
            if (item.Type is MediaType.Video or MediaType.Audio
                || (item.Type == MediaType.Unknown && item.FilePath.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
            {
                _videoOn = true;
                _video.Source = new Uri(item.FilePath, UriKind.Absolute);
                if (autoPlay) _video.Play();
            }
            else if (item.Type == MediaType.Image && item.IsPdf) _ = ShowPdfPageAsync(item.FilePath, 0);
            else if (item.Type == MediaType.Image) ShowFrame(StudioRenderer.LoadImage(item.FilePath) ?? throw new InvalidDataException("immagine non leggibile"));
            else StartTransition();
        }
        catch (Exception ex)
        {
            RegiaLogger.Error("Errore riproduzione: " + item.FilePath + " — " + ex.Message);
            // On error the program stays black, and the snapshot still dissolves instead of
            // staying frozen on screen.
            StartTransition();
        }
    }

    public void ShowBlack() => StopMedia();

    public void StopMedia()
    {
        Release();
        StartTransition();
    }

    public void Play() { if (_videoOn) _video.Play(); }

    public void Pause() { if (_videoOn) _video.Pause(); }

    public void SetVideoMarks(double markIn, double markOut, double fadeIn, double fadeOut)
    {
        _markIn = Math.Max(0, markIn);
        // A mark-out at or before the mark-in is dropped: markIn 5 with markOut 3 stores 0, so the
        // clip runs to its natural end.
        _markOut = markOut > _markIn ? markOut : 0;
        StartFade(fadeIn, fadeOut);
    }

    /// <summary>Solo le dissolvenze: la fine dell'immagine la decide la regia.</summary>
    public void SetStillTiming(double seconds, double fadeIn, double fadeOut)
    {
        // Timing starts now, so call this after the still is shown, because Release resets the
        // fades.
        _stillFrom = DateTime.Now;
        _stillSeconds = seconds;
        StartFade(fadeIn, fadeOut);
    }

    /// <summary>La regia sposta la fine dell'immagine in onda (pagine PDF): la dissolvenza d'uscita la segue.</summary>
    public void SetStillEnd(DateTime end, double fadeOut)
    {
        // The end is converted to seconds after _stillFrom: an end 12 s after it gives 12, and the
        // fade-in already set is kept.
        _stillSeconds = (end - _stillFrom).TotalSeconds;
        StartFade(_fadeIn, fadeOut);
    }

    /// <summary>
    /// The position is only stored here; Video_Opened applies it once, when the next media opens,
    /// in place of the mark-in.
    /// </summary>
    public void SeekWhenReady(double seconds) => _seekAt = seconds;

    private void Video_Opened(object? sender, RoutedEventArgs e)
    {
        // Il lettore tiene il salto in attesa fino al primo Playing.
        double at = _seekAt >= 0 ? _seekAt : _markIn;
        _seekAt = -1;
        if (at > 0) _video.Position = TimeSpan.FromSeconds(at);
        // The video has opened, so the snapshot can now dissolve into it.
        StartTransition();
    }

    private void StartFade(double fadeIn, double fadeOut)
    {
        _fadeIn = Math.Max(0, fadeIn);
        _fadeOut = Math.Max(0, fadeOut);
        ApplyFade();
        if (_fadeIn > 0 || _fadeOut > 0) _fade.Start(); else _fade.Stop();
    }

    /// <summary>
    /// Entrata e uscita in nero (e in silenzio per il video): il video conta sulla sua posizione fra
    /// mark-in e mark-out (o la durata), l'immagine sul tempo trascorso dalla messa in onda.
    /// </summary>
    private void ApplyFade()
    {
        double t, start = 0, end, f = 1;
        if (_videoOn) { t = _video.Position.TotalSeconds; start = _markIn; end = _markOut > 0 ? _markOut : NaturalDuration.TotalSeconds; }
        else { t = (DateTime.Now - _stillFrom).TotalSeconds; end = _stillSeconds; }
        // Fade-in ramps from 0 at the start to 1 after _fadeIn seconds: with markIn 10, fadeIn 2
        // and position 11 the factor is 0.5.
        if (_fadeIn > 0) f = Math.Min(f, (t - start) / _fadeIn);
        // Fade-out needs a known end: with end 60, fadeOut 4 and t 58 the factor is 0.5, while an
        // end of 0, such as an unknown duration, skips it.
        if (_fadeOut > 0 && end > 0) f = Math.Min(f, (end - t) / _fadeOut);
        // Clamping keeps the factor in 0..1 before the start and past the end.
        f = Math.Clamp(f, 0, 1);
        _program.Opacity = f;
        _video.Volume = _volume * f;
    }

    /// <summary>
    /// Toglie ciò che è in onda (video, immagine, la sorgente di un file parziale con la sua azione di
    /// arresto) e registra quella della nuova sorgente. Restituisce il numero della presa.
    /// </summary>
    private int TakeProgram(Action? stop)
    {
        Release();
        _stopSource = stop;
        return _take;
    }

    private void Release()
    {
        // Incrementing first makes the old take's number stale before anything else changes.
        _take++;
        var stop = _stopSource;
        // The field is cleared before the call, so a stop action that throws runs only once and
        // the rest of the release still happens.
        _stopSource = null;
        try { stop?.Invoke(); } catch (Exception ex) { RegiaLogger.Exception("OutputWindow.Release", ex); }
        _videoOn = false;
        _video.Source = null;
        _still.Source = null;
        _fade.Stop();
        // Marks and fades are reset here, so callers must set them after ShowItem, or this reset
        // would erase them.
        _fadeIn = _fadeOut = _markIn = _markOut = 0;
        _program.Opacity = 1;
        _video.Volume = _volume;
        // L'istantanea preparata copre il cambio finché la nuova immagine non parte.
        if (_shot.Source != null) _shotHost.Visibility = Visibility.Visible;
    }

    private void ShowFrame(ImageSource frame)
    {
        _still.Source = frame;
        StartTransition();
    }

    // =====================================================================
    // Transizioni: l'istantanea dell'immagine uscente si fonde nella nuova
    // =====================================================================

    public void PrepareTransition(string type, double seconds)
    {
        CancelTransition();
        // No snapshot is made when the type is empty, the duration is not positive or the program
        // has no size yet, and the next take is then an immediate cut.
        if (string.IsNullOrEmpty(type) || seconds <= 0 || _program.ActualWidth < 1 || _program.ActualHeight < 1) return;
        var dpi = VisualTreeHelper.GetDpi(_program);
        // The bitmap is sized in device pixels: 1920 DIP at a DPI scale of 1.25 gives 2400 pixels,
        // so the snapshot matches the screen.
        var shot = new RenderTargetBitmap((int)(_program.ActualWidth * dpi.DpiScaleX), (int)(_program.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        shot.Render(_program);
        // Frozen so it can no longer change; it stays hidden until Release makes the host visible.
        shot.Freeze();
        _shot.Source = shot;
        // The required order is PrepareTransition before the take, then Release reveals the
        // snapshot, then StartTransition fades it once the new picture exists.
        _transSeconds = seconds;
    }

    public void CancelTransition()
    {
        // Invalidates the Completed handler of any running fade, so that handler cannot clear a
        // later snapshot.
        _transGen++;
        _transRunning = false;
        // Removing the animation returns the opacity to its base value for the next dissolve.
        _shotHost.BeginAnimation(OpacityProperty, null);
        _shotHost.Visibility = Visibility.Collapsed;
        _shot.Source = null;
    }

    /// <summary>Parte quando la nuova immagine c'è: l'istantanea si dissolve (TransitionNames.All).</summary>
    private void StartTransition()
    {
        // Nothing happens without a revealed snapshot, and a second call while the fade runs is
        // ignored, so a later Video_Opened does not restart it.
        if (_shotHost.Visibility != Visibility.Visible || _transRunning) return;
        _transRunning = true;
        int gen = _transGen;
        var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(_transSeconds))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        // Only the dissolve that is still current clears the snapshot when it ends.
        fade.Completed += (_, _) => { if (gen == _transGen) CancelTransition(); };
        _shotHost.BeginAnimation(OpacityProperty, fade);
    }

    // =====================================================================
    // Titolo, RSS, logo, orologio (come l'anteprima della regia)
    // =====================================================================

    public void SetTitle(List<FormattedTextRun> runs, bool visible, string mode, string borderStyle, string borderColorHex, double speed,
        double x, double y, bool repeat, bool shadowOn, double shadowSize, double shadowDepth, double shadowOpacity, TextAlignment align)
        => _title.Set(runs, visible, mode, borderStyle, borderColorHex, speed, x, y, repeat, shadowOn, shadowSize, shadowDepth, shadowOpacity, align);

    public void SetRssTitle(List<FormattedTextRun> runs, bool visible, string mode, string borderStyle, string borderColorHex, double speed,
        double x, double y, bool repeat, bool shadowOn, double shadowSize, double shadowDepth, double shadowOpacity, TextAlignment align)
        => _rss.Set(runs, visible, mode, borderStyle, borderColorHex, speed, x, y, repeat, shadowOn, shadowSize, shadowDepth, shadowOpacity, align);

    /// <summary>
    /// Only the box is hidden; Moving turns false, so the motion timer stops at its next tick if
    /// the title is still too.
    /// </summary>
    public void HideRssTitle() => _rss.Box.Visibility = Visibility.Collapsed;

    public void SetTitlePosition(double x, double y) => _title.MoveTo(x, y);

    public void SetRssTitlePosition(double x, double y) => _rss.MoveTo(x, y);

    public void SetLogo(string path, bool visible, string keyMode, string keyColorHex, double tolerancePct, double softnessPct, double x, double y, double size)
    {
        (_logoX, _logoY) = Fit(x, y, LogoPositionChanged);
        _logo.Width = size;
        // The height is two thirds of the width: size 300 gives a 300x200 box, and Uniform stretch
        // fits the image inside it.
        _logo.Height = size * 0.6667;
        // The logo is hidden until the image loads, so a failed load leaves no stale logo on
        // screen.
        _logo.Visibility = Visibility.Collapsed;
        if (!visible || string.IsNullOrWhiteSpace(path)) { _logo.Source = null; return; }
        try
        {
            BitmapSource src = StudioRenderer.LoadImage(path) ?? throw new InvalidDataException(path);
            // The colour key uses black as its fallback colour.
            if (keyMode == "Key colore") src = MainWindow.MakeColorTransparent(src, StudioRenderer.ParseColor(keyColorHex, Colors.Black), tolerancePct, softnessPct);
            _logo.Source = src;
            _logo.Visibility = Visibility.Visible;
            PlaceLogo();
        }
        catch (Exception ex) { RegiaLogger.Error("Errore logo: " + ex.Message); }
    }

    public void SetLogoPosition(double x, double y)
    {
        (_logoX, _logoY) = Fit(x, y, LogoPositionChanged);
        PlaceLogo();
    }

    public void SetOnAirClock(bool visible, double size, Color color, bool format24h, double x, double y)
    {
        (_clockX, _clockY) = Fit(x, y, OnAirClockPositionChanged);
        _clock.FontSize = size;
        _clock.Foreground = new SolidColorBrush(color);
        _clock24 = format24h;
        _clock.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The text is set right away, but the clock changes only when UpdateOnAirClock is called
        // again.
        UpdateOnAirClock();
    }

    public void SetOnAirClockPosition(double x, double y)
    {
        (_clockX, _clockY) = Fit(x, y, OnAirClockPositionChanged);
        PlaceClock();
    }

    public void UpdateOnAirClock()
    {
        if (_clock.Visibility != Visibility.Visible) return;
        // The 24h format gives, for example, 14:05:09; otherwise it gives 02:05:09 with the
        // culture's AM/PM designator.
        _clock.Text = DateTime.Now.ToString(_clock24 ? "HH:mm:ss" : "hh:mm:ss tt");
        PlaceClock();
    }

    /// <summary>Un CG è un titolo e, se incluso, un logo; senza logo il logo in onda si toglie.</summary>
    public void ShowCg(CgDocument doc)
    {
        var t = doc.Title ?? new TitlePreset();
        // Word formatting is used only when the preset has runs; otherwise a single run is built
        // from the plain fields.
        bool word = t.UsesWordFormatting && t.Runs.Count > 0;
        var runs = word ? t.Runs.Select(r => r.ToRun()).ToList()
            : [new FormattedTextRun { Text = t.Text, FontFamily = t.Font, FontSize = Math.Clamp(t.Size, 10, 200), Foreground = StudioRenderer.ParseColor(t.TextColor, Colors.White), Bold = t.Bold, Underline = t.Underline }];
        var align = word ? MainWindow.AlignmentFromString(t.Alignment) : TextAlignment.Center;
        // The speed is clamped to 1..40, and repeat is on only when Repeat equals Ripetizione.
        SetTitle(runs, true, t.Mode, t.BorderStyle, t.BorderColor, Math.Clamp(t.Speed, 1, 40), t.X, t.Y, t.Repeat == "Ripetizione",
            t.ShadowEnabled, t.ShadowSize, t.ShadowDepth, t.ShadowOpacity, align);
        var l = doc.Logo;
        // The logo size is clamped to 60..500; without a logo in the document, the logo on air is
        // hidden.
        if (doc.IncludeLogo && l != null) SetLogo(l.Path, l.Visible, l.KeyMode, l.KeyColor, l.Tolerance, l.Softness, l.X, l.Y, Math.Clamp(l.Size, 60, 500));
        else _logo.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Before the first layout ActualWidth is 0, so the window's Width is used instead, or 0 if
    /// Width is unset.
    /// </summary>
    private double CanvasW => _graphics.ActualWidth > 0 ? _graphics.ActualWidth : double.IsNaN(Width) ? 0 : Width;
    private double CanvasH => _graphics.ActualHeight > 0 ? _graphics.ActualHeight : double.IsNaN(Height) ? 0 : Height;

    /// <summary>Le posizioni sono frazioni 0..1 dello spazio libero; una correzione dell'uscita si riferisce alla regia.</summary>
    private static (double, double) Fit(double x, double y, Action<double, double>? changed)
    {
        double cx = Math.Clamp(x, 0, 1), cy = Math.Clamp(y, 0, 1);
        // A clamped value is reported through the changed event so the caller can store it: x 1.2
        // becomes 1 and raises (1, y).
        if (cx != x || cy != y) changed?.Invoke(cx, cy);
        return (cx, cy);
    }

    private void PlaceAt(FrameworkElement el, double x, double y, double w, double h)
    {
        // Positions are fractions of the free space: x 0.5 on a 1920-wide canvas with a 300-wide
        // logo gives a left of 810, and x 1 places it flush right.
        Canvas.SetLeft(el, x * Math.Max(0, CanvasW - w));
        Canvas.SetTop(el, y * Math.Max(0, CanvasH - h));
    }

    private void PlaceLogo() => PlaceAt(_logo, _logoX, _logoY, _logo.Width, _logo.Height);

    private void PlaceClock()
    {
        // The text is measured with unlimited space to get its size before layout, because it
        // changes every second.
        _clock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        PlaceAt(_clock, _clockX, _clockY, _clock.DesiredSize.Width, _clock.DesiredSize.Height);
    }

    /// <summary>
    /// Titolo o RSS: Fisso, Crawl (da destra a sinistra) o Scroll (dal basso in alto), velocità x 0,55 px
    /// ogni 30 ms partendo 10 px fuori schermo; con la ripetizione riparte, altrimenti sparisce a fine
    /// passaggio e lo segnala.
    /// </summary>
    private sealed class TextOverlay
    {
        private readonly OutputWindow _owner;
        private readonly Action<double, double> _moved;
        private readonly Action _completed;
        private readonly TextBlock _text = new();
        /// <summary>
        /// Fisso, Crawl or Scroll; any other value behaves as fixed, because Moving is false and
        /// Place uses the fractions.
        /// </summary>
        private string _mode = "Fisso";
        private bool _repeat;
        /// <summary>
        /// _pos is the moving coordinate: left for Crawl, top for Scroll.
        /// </summary>
        private double _speed, _x, _y, _pos;

        public readonly Border Box = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(10, 4, 10, 4) };

        public TextOverlay(OutputWindow owner, Action<double, double> moved, Action completed)
        {
            _owner = owner;
            _moved = moved;
            _completed = completed;
            Box.Child = _text;
        }

        /// <summary>
        /// A hidden overlay never moves, whatever its mode.
        /// </summary>
        public bool Moving => Box.Visibility == Visibility.Visible && _mode is "Crawl" or "Scroll";

        public void Set(List<FormattedTextRun> runs, bool visible, string mode, string borderStyle, string borderColorHex, double speed,
            double x, double y, bool repeat, bool shadowOn, double shadowSize, double shadowDepth, double shadowOpacity, TextAlignment align)
        {
            (_x, _y) = Fit(x, y, _moved);
            _mode = mode;
            _repeat = repeat;
            _speed = speed;
            // Invisible or whitespace-only text hides the box, and the motion timer then stops by
            // itself.
            if (!visible || string.IsNullOrWhiteSpace(string.Concat(runs.Select(r => r.Text))))
            {
                Box.Visibility = Visibility.Collapsed;
                return;
            }
            MainWindow.RenderRuns(_text, runs);
            _text.TextAlignment = align;
            _text.Effect = shadowOn
                ? new DropShadowEffect { Color = Colors.Black, BlurRadius = shadowSize, ShadowDepth = shadowDepth, Direction = 315, Opacity = shadowOpacity / 100.0, RenderingBias = RenderingBias.Quality }
                : null;
            var border = StudioRenderer.ParseColor(borderColorHex, Colors.Black);
            Box.BorderBrush = new SolidColorBrush(border);
            // Nessuno draws no border, Pieno fills the box with the border colour, and any other
            // style gets a 3 px outline on a transparent background.
            Box.BorderThickness = new Thickness(borderStyle == "Nessuno" ? 0 : 3);
            Box.Background = borderStyle == "Pieno" ? new SolidColorBrush(border) : Brushes.Transparent;
            Box.Visibility = Visibility.Visible;
            // Motion starts 10 px past the right edge for Crawl, or past the bottom edge
            // otherwise.
            _pos = (mode == "Crawl" ? _owner.CanvasW : _owner.CanvasH) + 10;
            Place();
            if (Moving) _owner._motion.Start();
        }

        public void MoveTo(double x, double y)
        {
            (_x, _y) = Fit(x, y, _moved);
            Place();
        }

        public void Place()
        {
            if (Box.Visibility != Visibility.Visible) return;
            Box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The free space is never negative, so text larger than the canvas sits at 0.
            double fw = Math.Max(0, _owner.CanvasW - Box.DesiredSize.Width), fh = Math.Max(0, _owner.CanvasH - Box.DesiredSize.Height);
            // The moving axis takes _pos, and the other axis takes its fraction of the free space.
            Canvas.SetLeft(Box, _mode == "Crawl" ? _pos : _x * fw);
            Canvas.SetTop(Box, _mode == "Scroll" ? _pos : _y * fh);
        }

        public void Step()
        {
            if (!Moving) return;
            // Each 30 ms tick moves speed × 0.55 px: speed 10 moves 5.5 px, about 183 px per
            // second.
            _pos -= _speed * .55;
            bool crawl = _mode == "Crawl";
            // A pass ends when the far edge is 10 px beyond the left or top edge: a 400 px wide
            // crawl ends once _pos drops below -410.
            if (_pos < -(crawl ? Box.DesiredSize.Width : Box.DesiredSize.Height) - 10)
            {
                if (_repeat) _pos = (crawl ? _owner.CanvasW : _owner.CanvasH) + 10;
                else { Box.Visibility = Visibility.Collapsed; _completed(); return; }
            }
            Place();
        }
    }

    // =====================================================================
    // Blocchi STUDIO: tela 1920x1080 scalata sulla finestra
    // =====================================================================

    public IReadOnlyList<string> StudioActiveIds => _blocks.Keys.ToList();

    public IEnumerable<string> StudioActiveSources => _blocks.Values.Select(v => v.SourceRef).Where(s => !string.IsNullOrEmpty(s)).ToList();

    public bool IsStudioOnAir(string id) => _blocks.ContainsKey(id);

    public StudioVisual? StudioVisualOf(string id) => _blocks.GetValueOrDefault(id);

    public void StudioShow(string id, StudioVisual visual)
    {
        // An id that is already on air is replaced at once, without an out animation.
        if (_blocks.Remove(id, out var old)) _studio.Children.Remove(old);
        _blocks[id] = visual;
        _studio.Children.Add(visual);
        // Timer "Togli dall'onda" e CG "Sparisce dopo": tolgono solo questo blocco, se è ancora in onda.
        void Remove() { if (_blocks.GetValueOrDefault(id) == visual) StudioHide(id, true); }
        // The identity check in Remove stops a replaced block's timer or removal request from
        // taking its successor off air.
        visual.RequestRemove = Remove;
        if (visual.HoldSeconds > 0)
        {
            // This timer fires once, because its Tick handler stops it before removing the block.
            var hold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(visual.HoldSeconds) };
            hold.Tick += (_, _) => { hold.Stop(); Remove(); };
            hold.Start();
        }
        StudioChanged?.Invoke();
    }

    public void StudioHide(string id, bool animated)
    {
        // The block leaves the dictionary at once, so IsStudioOnAir is already false during the
        // out animation, and the visual leaves the grid when PlayOut calls back.
        if (!_blocks.Remove(id, out var v)) return;
        if (animated) v.PlayOut(() => _studio.Children.Remove(v));
        else _studio.Children.Remove(v);
        StudioChanged?.Invoke();
    }

    public void StudioHideAll(bool immediate)
    {
        // The keys are copied first, because StudioHide changes the dictionary.
        foreach (var id in _blocks.Keys.ToList()) StudioHide(id, !immediate);
    }
}
