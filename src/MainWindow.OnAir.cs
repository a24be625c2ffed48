/*
 * Puts playlist items on air in the output window on the second monitor and keeps the operator
 * panels in step with what is showing. StartProgram records the chosen row as program and resets
 * the per-item flags. It makes sure the output window exists, then branches on media type to show
 * the item and set its end time in _imageEnd and its DurationText. After each successful start it
 * applies auto blocks, requests a background PowerPoint preload, may close the PowerPoint engine,
 * and rebuilds the web clone and presentation media panels. The other methods are helpers run from
 * timers or events: pre-rolling the next deck or PDF near the end of the current item, and logging
 * a video that stops advancing.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IO = System.IO;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Orientation = System.Windows.Controls.Orientation;

namespace SeldaNex;

public partial class MainWindow
{
    private void StartProgram(int index)
    {
        // An out-of-range index, such as -1 on an empty playlist, returns before any state
        // changes, so the current program stays as it was.
        if (index < 0 || index >= Playlist.Count) return;
        // PANNELLO RELATORE starts hidden for each deck that goes on air.
        if (Playlist[index].PresentationSourcePath != _programItem?.PresentationSourcePath) { _presenterShown = false; PresenterButton.Content = "▲ PANNELLO RELATORE"; }
        _programIndex = index;
        _programItem = Playlist[index];
        _sessionOnAir = true;
        // These flags are per item. Clearing them lets the PowerPoint pre-roll, live pre-roll, PDF
        // prefetch and end-of-deck polling each run once more for the new item.
        _pptPrerollAttempted = false;
        _livePrerollAttempted = false;
        _pdfPrefetchDone = false;
        _pptEndedPolls = 0;
        _lastPolledSlide = 0;
        _pptFrozen = false;
        // The logged path is the presentation source when one is set, otherwise the plain file
        // path.
        RegiaLogger.Event("PLAYLIST", $"StartProgram index={index}, name=\"{_programItem.Name}\", type={_programItem.Type}, presentation={_programItem.IsPresentationItem}, path=\"{(string.IsNullOrWhiteSpace(_programItem.PresentationSourcePath) ? _programItem.FilePath : _programItem.PresentationSourcePath)}\"");
        ProgramText.Text = _programItem.Name;

        // The row is already recorded as program and the session is on air at this point. Without
        // a second screen the method stops here, so nothing is shown and no follow-up panels are
        // refreshed.
        if (System.Windows.Forms.Screen.AllScreens.Length < 2)
        {
            RegiaLogger.Error("Nessun secondo monitor rilevato: OUTPUT non disponibile.");
            SetOutputUnavailableState();
            return;
        }

        EnsureOutput();
        // EnsureOutput can leave _output null, for example when the screen count drops below two.
        if (_output is null) return;
        _output.DiscardStagedLive(_programItem);
        // Only ordinary items get a transition. Presentation and PowerPoint items cancel any
        // pending one, so a deck never starts with a crossfade queued by the previous item.
        if (!_programItem.IsPresentationItem && _programItem.Type != MediaType.PowerPoint)
        {
            _output.PrepareTransition(_programItem.TransitionType, _programItem.TransitionSeconds);
        }
        else { _output.CancelTransition(); }

        // A CG whose document fails to load is shown as a normal item instead. Either way it runs
        // for a fixed 10 seconds.
        if (_programItem.Type == MediaType.CG)
        {
            var cgDocument = LoadCgDocument(_programItem.FilePath);
            if (cgDocument is not null) _output.ShowCg(cgDocument);
            else { _output.ShowItem(_programItem, true); }
            _programItem.DurationText = FormatTimeSpan(TimeSpan.FromSeconds(10));
            _imageEnd = DateTime.Now.AddSeconds(10);
        }
        else if (_programItem.Type == MediaType.WindowCapture)
        {
            // If the capture fails, _imageEnd keeps its previous value and only the texts and log
            // report the error.
            if (!_output.ShowWindowCapture(_programItem, out var err))
            {
                ProgramText.Text = _programItem.Name + " • ERRORE FINESTRA";
                StatusBarText.Text = "FINESTRA: " + err;
                RegiaLogger.Error("Finestra: " + err);
            }
            else
            {
                // An ImageDuration of zero or less means open-ended. _imageEnd becomes
                // DateTime.MaxValue so no timed end is ever reached, and the text reads LIVE. With
                // 30, the end is now plus 30 seconds.
                _imageEnd = _programItem.ImageDuration > 0 ? DateTime.Now.AddSeconds(_programItem.ImageDuration) : DateTime.MaxValue;
                _programItem.DurationText = _programItem.ImageDuration > 0 ? FormatTimeSpan(TimeSpan.FromSeconds(_programItem.ImageDuration)) : "LIVE";
            }
        }
        else if (_programItem.Type == MediaType.WebPage)
        {
            if (!_output.ShowWebPage(_programItem, out var err))
            {
                ProgramText.Text = _programItem.Name + " • ERRORE PAGINA WEB";
                StatusBarText.Text = "PAGINA WEB: " + err;
                RegiaLogger.Error("Pagina web: " + err);
            }
            else
            {
                // Same timing rule as window capture; an open-ended page shows WEB instead of
                // LIVE.
                _imageEnd = _programItem.ImageDuration > 0 ? DateTime.Now.AddSeconds(_programItem.ImageDuration) : DateTime.MaxValue;
                _programItem.DurationText = _programItem.ImageDuration > 0 ? FormatTimeSpan(TimeSpan.FromSeconds(_programItem.ImageDuration)) : "WEB";
            }
        }
        else if (_programItem.Type == MediaType.LiveSource)
        {
            // L'anteprima si ferma prima di consegnare il flusso all'uscita.
            if (_previewLive is not null) { StopPreviewLive(); System.Threading.Thread.Sleep(350); }
            // liveErr holds the failure reason and may be replaced below by the web-page error.
            bool ok = _output.ShowLiveSource(_programItem, out var liveErr);
            // Sorgente catalogata come web: se il flusso diretto non parte, si passa alla pagina web.
            if (!ok && string.Equals(_programItem.SourceKind, "Web", StringComparison.OrdinalIgnoreCase))
            {
                RegiaLogger.Event("LIVE", "Flusso diretto non disponibile (" + liveErr + "): passo alla pagina web.");
                // The row itself is changed into a web-page item, so later starts of the same row
                // skip the live attempt and go straight to ShowWebPage. The list refresh below
                // makes the new type visible.
                _programItem.Type = MediaType.WebPage;
                _programItem.SourceKind = "";
                _programItem.WebVideoOnly = true;
                if (_output.ShowWebPage(_programItem, out var webErr))
                {
                    ok = true;
                    liveErr = "";
                    StatusBarText.Text = "Webcam mostrata come PAGINA WEB (il sito non offre un flusso diretto).";
                    PlaylistView.Items.Refresh();
                }
                else { liveErr = webErr; }
            }
            if (!ok)
            {
                ProgramText.Text = _programItem.Name + " • ERRORE SORGENTE LIVE";
                StatusBarText.Text = "SORGENTE LIVE: " + liveErr;
                RegiaLogger.Error("Sorgente live: " + liveErr);
            }
            else
            {
                _imageEnd = _programItem.ImageDuration > 0 ? DateTime.Now.AddSeconds(_programItem.ImageDuration) : DateTime.MaxValue;
                _programItem.DurationText = _programItem.ImageDuration > 0 ? FormatTimeSpan(TimeSpan.FromSeconds(_programItem.ImageDuration)) : "LIVE";
            }
            // Title and RSS title positions are reapplied here whether or not the source started.
            // The logo position is only reapplied in the file branch below.
            _output.SetTitlePosition(_titleX, _titleY);
            _output.SetRssTitlePosition(_rssTitleX, _rssTitleY);
        }
        else
        {
            // The deck path is used only when the item is a presentation and its source file
            // exists. Otherwise the item goes through ShowItem like any other file.
            if (_programItem.IsPresentationItem && !string.IsNullOrWhiteSpace(_programItem.PresentationSourcePath) && File.Exists(_programItem.PresentationSourcePath))
            {
                if (!_output.ShowPresentation(_programItem.PresentationSourcePath, TakeStartSlide(_programItem), out var startError))
                {
                    // On failure the output goes black, and a warning box appears only when there
                    // is error text to show.
                    _output.ShowBlack();
                    ProgramText.Text = _programItem.Name + " • ERRORE POWERPOINT";
                    RegiaLogger.Error("Errore ingresso PowerPoint: " + startError);
                    if (!string.IsNullOrWhiteSpace(startError))
                        System.Windows.MessageBox.Show(startError, "PowerPoint", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // A current slide of 0 or less is reported as slide 1.
                    UpdatePresentationProgramStatus(_output.PresentationCurrentSlide > 0 ? _output.PresentationCurrentSlide : 1);
                }
            }
            else
            {
                _output.ShowItem(_programItem, true);
            }
            if (_programItem.Type == MediaType.Video)
            {
                // Mark in/out and fades are applied only to video items, after ShowItem has loaded
                // them.
                _output.SetVideoMarks(_programItem.MarkInSeconds, _programItem.MarkOutSeconds, _programItem.FadeInSeconds, _programItem.FadeOutSeconds);
            }
            _output.SetTitlePosition(_titleX, _titleY);
            _output.SetRssTitlePosition(_rssTitleX, _rssTitleY);
            // The logo is repositioned only when a logo file is configured.
            if (!string.IsNullOrWhiteSpace(_logoPath)) _output.SetLogoPosition(_logoX, _logoY);
            if (_programItem.Type == MediaType.Image)
            {
                if (_programItem.IsPresentationItem)
                {
                    // Presentation images never end on a timer and show MANUALE. When the
                    // presentation player is not active, the still gets a ten-year duration with
                    // no fade-out, so it does not leave the screen on its own.
                    _imageEnd = DateTime.MaxValue;
                    _programItem.DurationText = "MANUALE";
                    if (!_output.IsPresentationPlayerActive)
                        _output.SetStillTiming(TimeSpan.FromDays(3650).TotalSeconds, _programItem.FadeInSeconds, 0);
                }
                else
                {
                    // EnsurePdfInfo must run before IsPagedPdf and PdfPageCount are read. Paging
                    // restarts at page 0 with a fresh timestamp.
                    _programItem.EnsurePdfInfo();
                    _pdfPage = 0;
                    _pdfPageShownAt = DateTime.UtcNow;
                    if (_programItem.IsPagedPdf)
                    {
                        // Example: PptAutoSeconds 8 with 5 pages gives 40 seconds in total, an end
                        // time 40 s ahead and the normal fade-out. PptAutoSeconds 0 gives ten
                        // years, MANUALE and no fade-out, so pages change only by hand.
                        var total = _programItem.PptAutoSeconds > 0 ? _programItem.PptAutoSeconds * _programItem.PdfPageCount : TimeSpan.FromDays(3650).TotalSeconds;
                        _imageEnd = _programItem.PptAutoSeconds > 0 ? DateTime.Now.AddSeconds(total) : DateTime.MaxValue;
                        _programItem.DurationText = _programItem.PptAutoSeconds > 0 ? FormatTimeSpan(TimeSpan.FromSeconds(total)) : "MANUALE";
                        _output.SetStillTiming(total, _programItem.FadeInSeconds, _programItem.PptAutoSeconds > 0 ? _programItem.FadeOutSeconds : 0);
                        UpdatePdfStatus();
                    }
                    else
                    {
                        // A single image or unpaged PDF runs for ImageDuration seconds, using both
                        // fades.
                        _imageEnd = DateTime.Now.AddSeconds(_programItem.ImageDuration);
                        _programItem.DurationText = FormatTimeSpan(TimeSpan.FromSeconds(_programItem.ImageDuration));
                        _output.SetStillTiming(_programItem.ImageDuration, _programItem.FadeInSeconds, _programItem.FadeOutSeconds);
                    }
                }
            }
            else if (_programItem.Type == MediaType.Unknown && _programItem.FilePath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // An unknown type with an http address is treated as a stream. Only the text
                // changes, and _imageEnd keeps its previous value.
                _programItem.DurationText = "LIVE";
            }
            else if (_programItem.Type == MediaType.CG)
            {
                _imageEnd = DateTime.Now.AddSeconds(10);
                _programItem.DurationText = FormatTimeSpan(TimeSpan.FromSeconds(10));
            }
        }
        // These follow-ups run only after the item is on the output, because the preload,
        // lifecycle and panel checks read the new program state.
        ApplyAutoBlocks();
        PreloadNextPresentation(_programIndex);
        UpdatePowerPointLifecycle();
        RefreshPresentationMediaPanel();
        RefreshTimeline();
    }

    /// <summary>
    /// Reports whether any presentation row other than fromIndex exists where playback can still
    /// reach it. Without loop only later rows count; with loop every other row counts. Example: 5
    /// rows, fromIndex 2, no loop, checks rows 3 and 4. A fromIndex equal to Count finds nothing
    /// unless looping.
    /// </summary>
    private bool HasPresentationAhead(int fromIndex)
    {
        bool loop = PlaylistLoopCheck.IsChecked == true;
        for (int i = 0; i < Playlist.Count; i++)
        {
            if (i == fromIndex) continue;
            if (!loop && i < fromIndex) continue;
            var candidate = Playlist[i];
            if (candidate.IsPresentationItem && !string.IsNullOrWhiteSpace(candidate.PresentationSourcePath))
                return true;
        }
        return false;
    }

    private void UpdatePowerPointLifecycle()
    {
        try
        {
            // The PowerPoint engine is closed only when it is running, the program is not a
            // presentation, and no reachable row needs one. Any exception is logged and not
            // rethrown.
            if (_output is null || !_output.IsPowerPointEngineRunning) return;
            if (_programItem?.IsPresentationItem == true) return;
            // With no program index, Count is passed so that without loop no row counts as ahead,
            // while with loop every row is checked.
            if (HasPresentationAhead(_programIndex >= 0 ? _programIndex : Playlist.Count)) return;
            RegiaLogger.Event("PPT", "Nessun altro PowerPoint in timeline: chiusura dell'applicazione PowerPoint.");
            _output.ShutdownPowerPointWarmEngine();
        }
        catch (Exception ex)
        {
            RegiaLogger.Exception("UpdatePowerPointLifecycle", ex);
        }
    }

    // Pannello clone: visibile quando in onda c'e' una pagina web o una finestra programma.
    private void UpdateWebPanel() {
        if (WebRegiaPanel is null) return;
        // The window-capture case needs the output's capture to be active, and the web case needs
        // its page to be active. Selecting the item alone does not show the panel.
        bool win = _programItem?.Type == MediaType.WindowCapture && _output is not null && _output.WindowActive;
        bool show = win || (_programItem?.Type == MediaType.WebPage && _output is not null && _output.WebActive);
        if (WebPanelTitle is not null) WebPanelTitle.Text = win ? "FINESTRA PROGRAMMA IN ONDA (clone)" : "PAGINA WEB IN ONDA (clone)";
        // Back, scroll, reload and zoom buttons only make sense for a page, so they are hidden for
        // a captured window.
        if (WebButtonsGrid is not null) WebButtonsGrid.Visibility = win ? Visibility.Collapsed : Visibility.Visible;
        WebRegiaPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show && _cloneZoom is not null) { try { _cloneZoom.Close(); } catch { } _cloneZoom = null; }
        // Frame and status handlers are removed when the panel hides. The block below adds them only when
        // none exist, so they are never attached twice.
        if (_output is not null && _webFrameHandler is not null && !show)
        {
            _output.WebFrame -= _webFrameHandler;
            _webFrameHandler = null;
            if (_webStatusHandler is not null) { _output.WebStatus -= _webStatusHandler; _webStatusHandler = null; }
        }
        if (show)
        {
            // _programItem is non-null here because show needs its type to match.
            WebCompactText.Text = _programItem.Name + " — " + _programItem.FilePath;
        }
        if (show && _output is not null && _webFrameHandler is null)
        {
            _webFrameHandler = bmp =>
            {
                // Each frame feeds both the clone image and, when open, the zoom window, so the
                // two show the same picture.
                WebCloneImage.Source = bmp;
                _cloneZoom?.SetFrame(bmp);
            };
            _output.WebFrame += _webFrameHandler;
            // An empty status message falls back to the item's address after its name.
            _webStatusHandler = m => { WebCompactText.Text = _programItem?.Name + (string.IsNullOrEmpty(m) ? " — " + _programItem?.FilePath : " — " + m); };
            _output.WebStatus += _webStatusHandler;
        }
    }

    // Punto del clone in coordinate normalizzate 0..1 (immagine con Stretch=Uniform).
    internal static bool TryWebPoint(Image image, MouseEventArgs e, out double nx, out double ny)
    {
        // Maps the mouse position to the drawn picture, not to the control, so letterbox bars fall
        // outside 0..1 and return false. Without a bitmap, or with a control under one pixel in
        // size, it returns false.
        nx = ny = 0;
        if (image.Source is not BitmapSource frame || image.ActualWidth < 1 || image.ActualHeight < 1) return false;
        var pos = e.GetPosition(image);
        double boxW = image.ActualWidth;
        double boxH = image.ActualHeight;
        double aspect = (double)frame.PixelWidth / frame.PixelHeight;
        double drawW, drawH;
        // Example: a 800×400 box with a 1920×1080 frame has a box ratio of 2 and an aspect of
        // about 1.78. The picture is therefore drawn 711×400 with 44 px bars on each side. A click
        // at x=400 gives nx about 0.5, and one at x=20 falls in a bar.
        if (boxW / boxH > aspect)
        {
            drawH = boxH;
            drawW = boxH * aspect;
        }
        else
        {
            drawW = boxW;
            drawH = boxW / aspect;
        }
        nx = (pos.X - (boxW - drawW) / 2) / drawW;
        ny = (pos.Y - (boxH - drawH) / 2) / drawH;
        return nx >= 0 && nx <= 1 && ny >= 0 && ny <= 1;
    }

    private void OpenCloneZoom()
    {
        // Only one zoom window exists at a time; a second request brings the open one to the
        // front.
        if (_cloneZoom is not null) { _cloneZoom.Activate(); return; }
        if (_output is null) return;
        // The click and wheel callbacks read _output when they run, so they do nothing once the
        // output is gone.
        var zoom = new CloneZoomWindow(_programItem?.Name ?? "",
            (x, y) => _output?.WebClick(x, y),
            (x, y, d) => _output?.WebWheel(x, y, d))
        { Owner = this };
        if (WebCloneImage.Source is not null) zoom.SetFrame(WebCloneImage.Source);
        // Clearing the field on close lets the next request create a new window.
        zoom.Closed += (_, _) => _cloneZoom = null;
        _cloneZoom = zoom;
        zoom.Show();
    }

    private void WebClone_RightDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the right click handled keeps it from also reaching other handlers.
        e.Handled = true;
        OpenCloneZoom();
    }

    private void WebClone_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The first press of a double click still arrives with ClickCount 1 and is sent to the
        // page as a click before the second press opens the zoom.
        if (e.ClickCount >= 2) { OpenCloneZoom(); return; }
        if (TryWebPoint(WebCloneImage, e, out var x, out var y)) _output?.WebClick(x, y);
    }

    private void WebClone_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (TryWebPoint(WebCloneImage, e, out var x, out var y))
        {
            // Delta is negated before it is sent. The event is marked handled only when the
            // pointer is over the drawn picture; otherwise it is left for other handlers.
            _output?.WebWheel(x, y, -e.Delta);
            e.Handled = true;
        }
    }

    private void WebBack_Click(object s, RoutedEventArgs e) => _output?.WebBack();

    /// <summary>
    /// The up and down buttons send a fixed wheel step of 400 at the page centre, with the same
    /// sign rule as the mouse wheel.
    /// </summary>
    private void WebUp_Click(object s, RoutedEventArgs e) => _output?.WebWheel(0.5, 0.5, -400);

    private void WebDown_Click(object s, RoutedEventArgs e) => _output?.WebWheel(0.5, 0.5, 400);

    private void WebReload_Click(object s, RoutedEventArgs e) => _output?.WebReload();

    /// <summary>
    /// Each zoom press changes the page zoom by 0.1 in either direction.
    /// </summary>
    private void WebZoomOut_Click(object s, RoutedEventArgs e) => _output?.WebZoom(-0.1);

    private void WebZoomIn_Click(object s, RoutedEventArgs e) => _output?.WebZoom(0.1);

    private void RefreshPresentationMediaPanel()
    {
        // The web panel is refreshed first, so callers of this method update both panels at once.
        UpdateWebPanel();
        if (PresentationMediaPanel is null) return;
        // The rows are cleared on every call, so a rebuild never doubles them.
        PresentationMediaStack.Children.Clear();
        // A paged PDF uses the regia panel for page control but has no media rows and no presenter
        // panel.
        if (_programItem?.IsPagedPdf == true && _output is not null)
        {
            PresentationMediaPanel.Visibility = Visibility.Collapsed;
            if (PptRegiaPanel is not null) PptRegiaPanel.Visibility = Visibility.Visible;
            if (PresenterButton is not null) PresenterButton.Visibility = Visibility.Collapsed;
            return;
        }
        if (PresenterButton is not null) PresenterButton.Visibility = Visibility.Visible;
        // When no presentation is playing, the compact text and presenter button are reset and
        // both panels are hidden.
        if (_programItem?.IsPresentationItem != true || _output is null || !_output.IsPresentationPlayerActive)
        {
            if (PptCompactText is not null) PptCompactText.Text = "Nessuna presentazione in onda";
            if (PresenterButton is not null) PresenterButton.Content = "▲ PANNELLO RELATORE";
            PresentationMediaPanel.Visibility = Visibility.Collapsed;
            if (PptRegiaPanel is not null) PptRegiaPanel.Visibility = Visibility.Collapsed;
            return;
        }
        PresentationMediaPanel.Visibility = Visibility.Visible;
        if (PptRegiaPanel is not null) PptRegiaPanel.Visibility = Visibility.Visible;
        LoadPptUi();
        var media = _output.GetPresentationMedia();
        if (media.Count == 0)
        {
            PresentationMediaStack.Children.Add(new TextBlock
            {
                Text = "Nessun video/audio in questa slide",
                Foreground = new SolidColorBrush(Color.FromRgb(141, 152, 166)),
                FontSize = 11
            });
            return;
        }
        foreach (var info in media)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // One star column takes the label and four auto columns, 1 to 4, take the buttons.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 4; i++)
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = info.Label,
                Foreground = Brushes.White,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 6, 0)
            });
            // The trigger is stored per shape so the click handler can choose a fallback. Entries
            // are overwritten, never removed.
            _mediaTriggers[info.ShapeId] = info.Trigger;
            AddMediaButton(row, 1, "▶", "play", info.ShapeId, "Avvia");
            AddMediaButton(row, 2, "❚❚", "pause", info.ShapeId, "Pausa");
            AddMediaButton(row, 3, "■", "stop", info.ShapeId, "Stop");
            AddMediaButton(row, 4, "↺", "restart", info.ShapeId, "Riparti dall'inizio");
            PresentationMediaStack.Children.Add(row);
        }
    }

    private void AddMediaButton(Grid row, int column, string text, string action, int shapeId, string tooltip)
    {
        // The Tag carries both action and shape as "action:id", for example "pause:12", and the
        // click handler splits it apart again.
        var button = new Button
        {
            Content = text,
            Tag = action + ":" + shapeId.ToString(),
            ToolTip = tooltip,
            Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(2, 0, 0, 0),
            MinWidth = 34
        };
        button.Click += PresentationMediaButton_Click;
        Grid.SetColumn(button, column);
        row.Children.Add(button);
    }

    private void PresentationMediaButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag }) return;
        var parts = tag.Split(':');
        // A tag without exactly two parts or with a non-numeric id is ignored.
        if (parts.Length != 2 || !int.TryParse(parts[1], out var shapeId)) return;
        if (_output is null || !_output.IsPresentationPlayerActive) return;
        bool ok = _output.PresentationMediaCommand(shapeId, parts[0]);
        // When a direct play fails on a video set to start on click, stepping the slideshow
        // forward fires that animation. The step is counted as success.
        if (!ok && parts[0] == "play" && _mediaTriggers.TryGetValue(shapeId, out var trigger) && trigger == "click")
        {
            _output.PresentationNext();
            ok = true;
            RegiaLogger.Event("PPT", "Comando diretto non riuscito: usato il passo avanti (animazione al click).");
        }
        StatusBarText.Text = ok ? "VIDEO POWERPOINT: " + parts[0].ToUpperInvariant() : "VIDEO POWERPOINT: comando non riuscito (vedi Log)";
    }

    private void PresentationMediaRefresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshPresentationMediaPanel();
    }

    private void EnsureOutput()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        // The screen count is checked again on each call, because monitors can be removed while
        // the program runs.
        if (screens.Length < 2)
        {
            SetOutputUnavailableState();
            return;
        }
        if (_output is not null)
        {
            // An existing window only gets its volume refreshed, clamped to 0..1; for example, 1.4
            // becomes 1.
            _output.Volume = Math.Clamp(_appSettings.ProgramVolume, 0, 1);
            return;
        }
        _output = new OutputWindow();
        RegiaLogger.Event("OUTPUT", "Creazione OutputWindow.");
        _output.Volume = Math.Clamp(_appSettings.ProgramVolume, 0, 1);
        // Event wiring is reached only when the window is first created, so handlers are attached
        // once. Media end is marshalled to the UI thread before AdvanceProgram runs.
        _output.MediaFinished += (_, _) => Dispatcher.Invoke(new Action(AdvanceProgram));
        _output.PresentationOnAir += OnPresentationOnAirDeferred;
        _output.PresentationFailed += OnPresentationFailedDeferred;
        _output.TitlePositionChanged += (x, y) => { _titleX = x; _titleY = y; };
        _output.TitleMotionCompleted += AdvanceRssOnAir;
        _output.RssMotionCompleted += AdvanceRssOnAir;
        _output.RssPositionChanged += (x, y) => { _rssTitleX = x; _rssTitleY = y; };
        _output.LogoPositionChanged += (x, y) => { _logoX = x; _logoY = y; };
        _output.OnAirClockPositionChanged += (x, y) => { _onAirClockX = x; _onAirClockY = y; };
        _output.StudioChanged += () => Dispatcher.BeginInvoke(new Action(UpdateCmTiles));
        _output.LiveSourceMessage += m => StatusBarText.Text = m;
        // When no usable screen is found, the method stops before placing or showing the window.
        var target = FindOutputScreen(_appSettings.OutputScreenIndex);
        if (target is null)
        {
            SetOutputUnavailableState();
            return;
        }
        // The stored setting is rewritten to the index of the screen actually used.
        _appSettings.OutputScreenIndex = Array.IndexOf(screens, target);
        _output.WindowStartupLocation = WindowStartupLocation.Manual;
        _output.WindowState = WindowState.Normal;
        _output.WindowStyle = WindowStyle.None;
        _output.ResizeMode = ResizeMode.NoResize;
        _output.Topmost = true;
        RegiaLogger.Event("OUTPUT", $"Monitor OUTPUT selezionato: index={_appSettings.OutputScreenIndex}, bounds={target.Bounds}");
        // The borderless, topmost window is sized to the full bounds of the chosen screen before
        // RepositionOutputWindow and Show run.
        _output.Left = target.Bounds.Left;
        _output.Top = target.Bounds.Top;
        _output.Width = target.Bounds.Width;
        _output.Height = target.Bounds.Height;
        RepositionOutputWindow();
        _output.Show();
        // A new output starts on black until an item is shown.
        _output.ShowBlack();
    }

    private void PreloadNextPresentation(int currentIndex)
    {
        if (_output is null || currentIndex < 0 || currentIndex >= Playlist.Count) return;
        // Nothing is preloaded while a presentation is itself on air.
        if (_programItem?.IsPresentationItem == true) return;
        int nextIndex = FindNextPresentationIndex(currentIndex);
        if (nextIndex < 0) return;
        var next = Playlist[nextIndex];
        if (!File.Exists(next.PresentationSourcePath)) return;
        RegiaLogger.Event("PPT", $"Preload richiesto: index corrente={currentIndex}, PowerPoint alla riga={nextIndex}, file=\"{next.PresentationSourcePath}\"");
        // The preload runs later at background priority. It is dropped if the program row has
        // changed or a presentation has gone on air in the meantime.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (_programIndex != currentIndex || _programItem?.IsPresentationItem == true || _output is null) return;
            if (!_output.PreparePresentation(next.PresentationSourcePath, out var error))
            {
                RegiaLogger.Error($"Preload PowerPoint FALLITO: file=\"{next.PresentationSourcePath}\" errore=\"{error}\"");
                StatusBarText.Text = "PRELOAD PPT: " + error;
                return;
            }
            RegiaLogger.Event("PPT", "Preload PowerPoint OK: " + next.Name);
            StatusBarText.Text = "PRELOAD PPT PRONTO: " + next.Name;
        }));
    }

    private int FindNextPresentationIndex(int fromIndex)
    {
        // Searches forward first, then wraps from row 0 up to, but not including, fromIndex when
        // loop is on. Example: 6 rows and fromIndex 4 checks row 5, then rows 0 to 3. Returns -1
        // when none is found.
        for (int i = fromIndex + 1; i < Playlist.Count; i++)
        {
            if (Playlist[i].IsPresentationItem && !string.IsNullOrWhiteSpace(Playlist[i].PresentationSourcePath))
                return i;
        }
        if (PlaylistLoopCheck.IsChecked == true)
        {
            for (int i = 0; i < fromIndex && i < Playlist.Count; i++)
            {
                if (Playlist[i].IsPresentationItem && !string.IsNullOrWhiteSpace(Playlist[i].PresentationSourcePath))
                    return i;
            }
        }
        return -1;
    }

    private void TryPrerollNextPresentation(TimeSpan remaining)
    {
        try
        {
            if (_pptPrerollAttempted || _output is null || _programItem is null) return;
            if (_programItem.IsPresentationItem) return;
            // Timed items end on their own. An open hold (a hold item with no end) has no
            // remaining time to wait for.
            bool timed = _programItem.Type == MediaType.Video || _programItem.Type == MediaType.Audio || _programItem.Type == MediaType.Image || _programItem.Type == MediaType.CG || (_programItem.IsHoldItem && _imageEnd != DateTime.MaxValue);
            bool openHold = _programItem.IsHoldItem && _imageEnd == DateTime.MaxValue;
            if (!timed && !openHold) return;
            // Timed items pre-roll only within PptStageLeadSeconds of their end, while an open
            // hold pre-rolls on the first call.
            if (timed && remaining.TotalSeconds > PptStageLeadSeconds) return;
            // Unlike the preload, only the row directly after the program is considered, wrapping
            // to row 0 when loop is on.
            int nextIndex = _programIndex + 1;
            if (nextIndex >= Playlist.Count)
            {
                if (PlaylistLoopCheck.IsChecked != true || Playlist.Count == 0) return;
                nextIndex = 0;
            }
            var next = Playlist[nextIndex];
            if (!next.IsPresentationItem || string.IsNullOrWhiteSpace(next.PresentationSourcePath)) return;
            if (!File.Exists(next.PresentationSourcePath)) return;
            // The flag is set before staging, so a failing call is not retried for the same item.
            _pptPrerollAttempted = true;
            RegiaLogger.Event("PPT", $"Pre-roll: mancano {remaining.TotalSeconds:0.0} s alla fine, avvio slideshow di \"{next.Name}\" in background.");
            _output.StagePresentation(next.PresentationSourcePath);
        }
        catch (Exception ex)
        {
            RegiaLogger.Exception("TryPrerollNextPresentation", ex);
        }
    }

    private double LiveStageLeadSeconds
    {
        get
        {
            // The configured lead is clamped to 3..60 s, with 10 s by default. It is raised to the
            // source's cache time plus 3 s when that is longer. Example: 5 s configured and a 4000
            // ms cache give 7 s.
            double configured = Math.Clamp(AppSettings.Current?.LivePreloadSeconds ?? 10, 3, 60);
            int cacheMs = LiveSourcePlayer.EffectiveCacheMs(_programItem, "");
            return Math.Max(configured, cacheMs / 1000.0 + 3);
        }
    }

    private void WatchVideoStall()
    {
        try
        {
            if (_programItem is null || _output is null || _programItem.Type != MediaType.Video)
            {
                // Resetting the last position makes the next video start a fresh measurement.
                _stallLastPos = TimeSpan.MinValue;
                return;
            }
            // The item's identity hash tells one playlist object from another, even when two rows
            // have equal content.
            int itemId = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_programItem);
            var position = _output.CurrentPosition;
            // Any change of item or position restarts the stall timer, so only a position that
            // stays frozen is counted.
            if (itemId != _stallItemId || position != _stallLastPos)
            {
                _stallItemId = itemId;
                _stallLastPos = position;
                _stallSince = DateTime.Now;
                _stallLogged = false;
                return;
            }
            // A warning is logged once per stall, after more than 2.5 s without movement. Stops in
            // the last second of the video are ignored, since a video ending there is expected to
            // stop.
            if (!_stallLogged && (DateTime.Now - _stallSince).TotalSeconds > 2.5 && position < _output.NaturalDuration - TimeSpan.FromSeconds(1))
            {
                _stallLogged = true;
                RegiaLogger.Warn($"VIDEO FERMO: \"{_programItem.Name}\" ferma a {position:mm\\:ss\\.f} da {(DateTime.Now - _stallSince).TotalSeconds:0.0} s (CPU processo={Environment.ProcessorCount} core, memoria={Process.GetCurrentProcess().WorkingSet64 / 1048576L} MB).");
            }
        }
        catch { }
    }

    private void TryPrefetchNextPdf()
    {
        try
        {
            if (_pdfPrefetchDone || _programItem is null) return;
            // The flag is set before any check, so the prefetch is tried at most once per program
            // item, even when the next row is not a PDF.
            _pdfPrefetchDone = true;
            int nextIndex = _programIndex + 1;
            if (nextIndex >= Playlist.Count)
            {
                if (PlaylistLoopCheck.IsChecked != true || Playlist.Count == 0) return;
                nextIndex = 0;
            }
            var next = Playlist[nextIndex];
            // The same object as the current program is skipped; with loop on, a playlist of one
            // PDF would otherwise prefetch itself.
            if (!next.IsPdf || ReferenceEquals(next, _programItem) || !File.Exists(next.FilePath)) return;
            RegiaLogger.Event("PDF", "Pre-roll: preparo le prime pagine di \"" + next.Name + "\".");
            // PdfRenderer is asked to prepare the opening pages of the next PDF so its first page
            // is ready when it goes on air.
            PdfRenderer.Prefetch(next.FilePath, 0, 3);
        }
        catch (Exception ex)
        {
            RegiaLogger.Exception("TryPrefetchNextPdf", ex);
        }
    }
}
