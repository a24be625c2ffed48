/*
 * Drives what goes on air from the main window. It manages studio overlay blocks (timers, titles
 * and similar) on the output window, paged PDF and PowerPoint advance, session autosave and
 * automatic resume, background thumbnails, the live-source and web-page libraries, and per-item
 * fade and transition fields. Most paths first check `_output`, which stays null without an output
 * window, and `_programItem`, the row currently on air. `ShowPdfPage` and `ApplyPptAuto` share the
 * `_imageEnd` deadline and the shown-at timestamps that the two auto-advance handlers compare
 * against. `AutoSaveSession` writes the project and a state record that `TryResumeSession` reads
 * back on a later start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
namespace SeldaNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// One entry per timer row in the panel, read by the shared tick handler to refresh each clock
    /// and play button. It is cleared and refilled on every rebuild, so the handler only ever
    /// touches controls that are currently in the panel.
    /// </summary>
    private readonly List<(StudioTimerController Ctl, TextBlock Clock, Button Play)> _timerRows = [];
    /// <summary>
    /// Created on the first rebuild that finds a timer and then reused. Later rebuilds only stop or
    /// restart it, so its single Tick handler is never attached twice.
    /// </summary>
    private DispatcherTimer? _timerPanelClock;

    /// <summary>
    /// Rebuilds the panel from scratch with one row per active studio id that starts with "Timer:"
    /// and whose visual carries a timer controller. With no output, or when no row gets built, the
    /// refresh clock is stopped.
    /// </summary>
    private void RebuildTimerPanel()
    {
        if (CmTimerPanel == null) return;
        CmTimerPanel.Children.Clear();
        _timerRows.Clear();
        if (_output == null) { _timerPanelClock?.Stop(); return; }

        // ToList snapshots the matching ids before any row is built.
        foreach (var id in _output.StudioActiveIds.Where(i => i.StartsWith("Timer:", StringComparison.Ordinal)).ToList())
        {
            // Ids whose visual is missing or has no Timer get no row and no refresh.
            if (_output.StudioVisualOf(id)?.Timer is not { } ctl) continue;
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var hide = new Button { Content = "✕", ToolTip = "Togli dall'onda", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(2, 0, 0, 0) };
            // This is the same call `ApplyAutoBlocks` uses to switch a block off with a fade. The
            // block leaves the air, and the next rebuild drops its row.
            hide.Click += (_, _) => _output?.StudioHide(id, true);
            var reset = new Button { Content = "↺", ToolTip = "Azzera", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(2, 0, 0, 0) };
            reset.Click += (_, _) => ctl.Reset();
            var play = new Button
            {
                Content = "▶ AVVIA", Padding = new Thickness(8, 2, 8, 2), MinWidth = 78,
                Margin = new Thickness(2, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(39, 174, 96)), Foreground = Brushes.White
            };
            play.Click += (_, _) => ctl.Toggle();
            var clock = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, FontSize = 16,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
                Text = "--:--"
            };
            // Right-docked children are placed from the right edge inward in the order they are
            // added. The row therefore reads label, clock, play, reset, hide from left to right.
            // The undocked label, added last, fills the remaining width.
            DockPanel.SetDock(hide, Dock.Right);
            DockPanel.SetDock(reset, Dock.Right);
            DockPanel.SetDock(play, Dock.Right);
            DockPanel.SetDock(clock, Dock.Right);
            row.Children.Add(hide);
            row.Children.Add(reset);
            row.Children.Add(play);
            row.Children.Add(clock);
            row.Children.Add(new TextBlock
            {
                Text = "⏱ " + id[(id.IndexOf(':') + 1)..], Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            CmTimerPanel.Children.Add(row);
            _timerRows.Add((ctl, clock, play));
        }

        if (_timerRows.Count == 0)
        {
            _timerPanelClock?.Stop();
            return;
        }

        if (_timerPanelClock == null)
        {
            // The 100 ms interval lets the clock show tenths when the timer document asks for
            // them.
            _timerPanelClock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _timerPanelClock.Tick += (_, _) =>
            {
                foreach (var (ctl, clock, play) in _timerRows)
                {
                    clock.Text = ctl.Text(ctl.Doc.ShowTenths);
                    // The play button label follows the controller state. Running shows PAUSA, and
                    // an ended countdown shows RIPARTI. Anything else, including an ended count-up
                    // timer, shows AVVIA.
                    play.Content = ctl.Running ? "❚❚ PAUSA" : (ctl.Ended && ctl.Countdown ? "↺ RIPARTI" : "▶ AVVIA");
                }
            };
        }
        _timerPanelClock.Start();
    }
    /// <summary>
    /// An empty slot opens slot assignment. Otherwise the tile toggles its block id: a block
    /// already on air is hidden, and one that is off air is loaded, built and shown.
    /// </summary>
    private void CmTile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CmTile tile }) return;
        if (string.IsNullOrEmpty(tile.FilePath))
        {
            AssignCmSlot(tile.Slot);          // slot vuoto: assegnaci un documento
            return;
        }
        // On-air / off-air per id blocco (Timer:Orologio, Title:Sotto_titoli, …:<nome>): una struttura per volta
        try
        {
            // `EnsureOutput` is tried once. If the output is still null afterwards, only the
            // status message is shown.
            if (_output == null) EnsureOutput();
            if (_output == null) { StatusBarText.Text = "OUTPUT non disponibile (serve un secondo monitor)."; return; }
            if (_output.IsStudioOnAir(tile.Id)) { _output.StudioHide(tile.Id, true); return; }
            var doc = LoadStudioDoc(tile.Kind, tile.FilePath);
            if (doc == null) return;
            var visual = StudioRenderer.Build(doc);
            // The source is tagged in "Kind|path" form, the same shape `TryResumeSession` and
            // `ApplyAutoBlocks` split back into kind and path at the first '|'.
            visual.SourceRef = tile.Kind + "|" + tile.FilePath;
            _output.StudioShow(tile.Id, visual);
        }
        catch (Exception ex) { RegiaLogger.Exception("CmTile_Click", ex); MessageBox.Show("Impossibile mandare in onda il blocco: " + ex.Message, "ON AIR"); }
    }
    /// <summary>
    /// A paged document selected in the playlist takes precedence over the one on air, so settings
    /// can be edited before the document is played. The result is null when neither is a paged
    /// document.
    /// </summary>
    private MediaItem? GetPptTarget()
    {
        if (PlaylistView?.SelectedItem is MediaItem selected && selected.IsPagedDoc) return selected;
        if (_programItem?.IsPagedDoc == true) return _programItem;
        return null;
    }

    /// <summary>
    /// Copies the target's advance mode into the controls and disables them when there is no
    /// target. The `_loadingPptUi` flag makes `PptAuto_Changed` ignore the events these
    /// programmatic changes raise. The finally block clears the flag even if an assignment throws.
    /// </summary>
    private void LoadPptUi()
    {
        if (PptAutoRadio == null || PptManualRadio == null || PptAutoSecondsInput == null) return;
        var target = GetPptTarget();
        _loadingPptUi = true;
        try
        {
            PptAutoRadio.IsEnabled = target != null;
            PptManualRadio.IsEnabled = target != null;
            PptAutoSecondsInput.IsEnabled = target != null;
            var auto = target != null && target.PptAutoSeconds > 0;
            PptAutoRadio.IsChecked = auto;
            PptManualRadio.IsChecked = !auto;
            // The seconds field is not overwritten while it has keyboard focus, so a refresh
            // cannot replace what the operator is typing.
            if (auto && !PptAutoSecondsInput.IsKeyboardFocusWithin)
                PptAutoSecondsInput.Text = target!.PptAutoSeconds.ToString("0.##", CultureInfo.InvariantCulture);
            if (PptModeText != null)
                PptModeText.Text = _programItem?.IsPagedDoc == true
                    ? (_programItem.PptAutoSeconds > 0 ? $"Avanzamento: AUTOMATICO ogni {_programItem.PptAutoSeconds:0.##} s" : "Avanzamento: MANUALE")
                    : "";
        }
        finally { _loadingPptUi = false; }
    }
    private void PptAutoSeconds_TextChanged(object sender, TextChangedEventArgs e) => PptAuto_Changed(sender, e);
    /// <summary>
    /// Shared by the radios and the seconds field. Manual mode sends 0 to `ApplyPptAuto`, and
    /// automatic mode sends the parsed seconds.
    /// </summary>
    private void PptAuto_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingPptUi || PptAutoRadio == null) return;
        var target = GetPptTarget();
        if (target == null) return;
        double seconds = 0;
        if (PptAutoRadio.IsChecked == true)
        {
            // A comma is accepted as the decimal mark. "2,5" gives 2.5, while empty text,
            // unparsable text or anything below 1 (such as "0.5") falls back to 10 seconds.
            if (!double.TryParse(PptAutoSecondsInput.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < 1) seconds = 10;
        }
        ApplyPptAuto(target, seconds);
    }

    /// <summary>Seconds per slide/page (0 = manual) for the target's document, from here and from the playlist editor.</summary>
    internal void ApplyPptAuto(MediaItem target, double seconds)
    {
        // `PresentationSourcePath` groups presentation rows that come from the same source file.
        var source = target.PresentationSourcePath;
        // The value goes to the target and to every presentation row with the same non-empty
        // source path. When the target is a PDF, it also goes to every PDF row with the same file
        // path, so repeated rows of one document always share the setting.
        foreach (var it in Playlist.Where(x => x == target || (x.IsPresentationItem && !string.IsNullOrEmpty(source) && x.PresentationSourcePath == source) || (target.IsPdf && x.IsPdf && x.FilePath == target.FilePath)))
            it.PptAutoSeconds = seconds;
        // Restarting the slide clock makes the new interval count from now rather than from the
        // last slide change.
        _pptSlideShownAt = DateTime.UtcNow;
        // Se il documento e' in onda come slideshow continuo, ricalcola la scadenza dell'immagine corrente.
        if (_programItem != null && _programItem.IsPagedPdf && _programItem.PptAutoSeconds > 0)
            _imageEnd = DateTime.Now.AddSeconds(_programItem.PptAutoSeconds * (_programItem.PdfPageCount - _pdfPage));
        else if (_programItem != null && _programItem.IsPagedPdf)
            _imageEnd = DateTime.MaxValue;
        // Auto-mode deadline example: at 10 s per page with 12 pages while on page index 4, the
        // document ends 10 × (12 − 4) = 80 s from now, covering pages 4 to 11. Manual mode pushes
        // the end to MaxValue. The output gets the item's fade-out only when auto mode is on.
        if (_programItem?.IsPagedPdf == true) _output?.SetStillEnd(_imageEnd, _programItem.PptAutoSeconds > 0 ? _programItem.FadeOutSeconds : 0);
        // The refresh lets every playlist row affected above show its new value.
        PlaylistView.Items.Refresh();
        if (PptModeText != null)
            PptModeText.Text = _programItem?.IsPagedDoc == true
                ? (_programItem.PptAutoSeconds > 0 ? $"Avanzamento: AUTOMATICO ogni {_programItem.PptAutoSeconds:0.##} s" : "Avanzamento: MANUALE")
                : "";
        StatusBarText.Text = seconds > 0 ? $"POWERPOINT: avanzamento automatico ogni {seconds:0.##} s" : "POWERPOINT: avanzamento manuale";
    }
    /// <summary>
    /// Shows a page of the on-air PDF, clamped to the valid range. With 5 pages, 7 becomes 4 and −1
    /// becomes 0. A document reporting zero pages ends up at 0.
    /// </summary>
    private void ShowPdfPage(int page)
    {
        var current = _programItem;
        if (current == null || !current.IsPagedPdf || _output == null) return;
        page = Math.Max(0, Math.Min(current.PdfPageCount - 1, page));
        _pdfPage = page;
        // `HandlePdfAutoAdvance` measures the next interval from this timestamp.
        _pdfPageShownAt = DateTime.UtcNow;
        // Same remaining-time formula as in ApplyPptAuto. It must be recomputed on every jump,
        // or a manual page change would leave the old deadline in place.
        if (current.PptAutoSeconds > 0) _imageEnd = DateTime.Now.AddSeconds(current.PptAutoSeconds * (current.PdfPageCount - page));
        if (current.PptAutoSeconds > 0) _output.SetStillEnd(_imageEnd, current.FadeOutSeconds);
        // The returned task is not awaited, so the prefetch and status update run without waiting
        // for the page to render.
        _output.ShowPdfPageAsync(current.FilePath, page);
        // Precarica nella cache la pagina successiva.
        if (page + 1 < current.PdfPageCount) PdfRenderer.Prefetch(current.FilePath, page + 1);
        UpdatePdfStatus();
    }
    private void NextPdfPage()
    {
        var current = _programItem;
        if (current == null || !current.IsPagedPdf) return;
        // Next on the last page leaves the document and moves to the next program item.
        if (_pdfPage >= current.PdfPageCount - 1) { AdvanceProgram(); return; }
        ShowPdfPage(_pdfPage + 1);
    }
    private void PreviousPdfPage()
    {
        var current = _programItem;
        if (current == null || !current.IsPagedPdf) return;
        // Previous on the first page goes back to the previous program item.
        if (_pdfPage <= 0) { PreviousProgram(); return; }
        ShowPdfPage(_pdfPage - 1);
    }
    private void UpdatePdfStatus()
    {
        var current = _programItem;
        if (current == null || !current.IsPagedPdf) return;
        // The page index is zero-based, so one is added for display.
        ProgramText.Text = $"{current.Name} • Pagina {_pdfPage + 1}/{current.PdfPageCount}";
        PresentationPositionText.Text = $"PDF • PAGINA {_pdfPage + 1}/{current.PdfPageCount}";
        PptCompactText.Text = $"{current.Name}\nPagina {_pdfPage + 1}/{current.PdfPageCount}";
        RefreshPresentationMediaPanel();
        LoadPptUi();
    }
    /// <summary>
    /// Steps the PDF forward once its page has been shown for the configured seconds. It does
    /// nothing unless called repeatedly. It never moves past the last page, where the deadline set
    /// in `ShowPdfPage` runs out after one more interval.
    /// </summary>
    private void HandlePdfAutoAdvance()
    {
        var current = _programItem;
        if (current == null || !current.IsPagedPdf || current.PptAutoSeconds <= 0 || _output == null)
        {
            return;
        }
        if (_pdfPage >= current.PdfPageCount - 1) return;
        // Example: at 8 s per page, a page shown 7.9 s ago stays, and one shown 8.0 s ago
        // advances.
        if ((DateTime.UtcNow - _pdfPageShownAt).TotalSeconds < current.PptAutoSeconds) return;
        ShowPdfPage(_pdfPage + 1);
    }
    /// <summary>
    /// Advances the running presentation one step each time the configured seconds have passed. It
    /// does nothing while the output reports the presentation is still starting.
    /// </summary>
    private void HandlePptAutoAdvance()
    {
        var seconds = _programItem?.PptAutoSeconds ?? 0.0;
        if (seconds <= 0 || _output == null || _output.IsPresentationStarting) return;
        if ((DateTime.UtcNow - _pptSlideShownAt).TotalSeconds < seconds) return;
        // The clock is reset before advancing, so each elapsed interval triggers exactly one step.
        _pptSlideShownAt = DateTime.UtcNow;
        RegiaLogger.Event("PPT", $"Avanzamento automatico dopo {seconds:0.##} s.");
        AdvancePresentationStep();
    }
    private void StartSessionAutosave()
    {
        // Calling this again is harmless: the first call creates the 3-second timer, and later
        // calls return at once.
        if (_sessionTimer != null) return;
        _sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _sessionTimer.Tick += (_, _) => AutoSaveSession();
        _sessionTimer.Start();
    }
    /// <summary>
    /// Each tick serializes the playlist project and writes it only when the JSON differs from the
    /// last text written, while the state record is saved every time. Exceptions are only logged,
    /// so a failing save does not stop the autosave timer.
    /// </summary>
    private void AutoSaveSession()
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(CapturePlaylistProject(), ProfileJsonOptions);
            if (json != _lastProjectJson)
            {
                // `_lastProjectJson` is updated only after the write returns. A failed write
                // therefore leaves the old text in place, and the next tick tries again.
                SessionRecovery.WriteAtomic(SessionRecovery.ProjectPath, json);
                _lastProjectJson = json;
            }
            var state = new SessionState
            {
                ProgramIndex = _programIndex,
                OnAir = _sessionOnAir && _programItem != null,
                StartedUtc = _sessionStartedUtc,
                SavedUtc = DateTime.UtcNow,
                WasResume = _sessionWasResume
            };
            if (_output != null && _programItem != null)
            {
                // Position is recorded only for video, and the slide only while the presentation
                // player is active. Other items leave both at their defaults.
                if (_programItem.Type == MediaType.Video) state.PositionSeconds = _output.CurrentPosition.TotalSeconds;
                if (_programItem.IsPresentationItem && _output.IsPresentationPlayerActive) state.Slide = _output.PresentationCurrentSlide;
            }
            // These stored source references are what `TryResumeSession` replays as studio blocks.
            if (_output != null) state.StudioOnAir = _output.StudioActiveSources.ToList();
            SessionRecovery.SaveState(state);
        }
        catch (Exception ex) { RegiaLogger.Exception("AutoSaveSession", ex); }
    }
    /// <summary>
    /// Restores the last session when the setting is on and the saved state says something was on
    /// air. It loads the saved project, starts the saved row and re-shows the saved studio blocks.
    /// It returns false on any missing piece or exception, so the caller can start normally.
    /// </summary>
    private bool TryResumeSession()
    {
        try
        {
            if (!_appSettings.ResumeSession) return false;
            var state = SessionRecovery.LoadState();
            if (state == null || !state.OnAir || state.ProgramIndex < 0) return false;
            // Anti-loop: se anche la sessione precedente era una ripresa automatica e si e' chiusa subito
            // dopo, NON si riavvia da capo un'altra volta.
            if (state.WasResume && (state.SavedUtc - state.StartedUtc).TotalSeconds < PptStageLeadSeconds)
            {
                // Example: if the previous run was itself a resume and its last save came fewer
                // than `PptStageLeadSeconds` after it started, a further automatic restart is
                // skipped.
                RegiaLogger.Event("RECOVERY", "Ripresa automatica saltata: la sessione precedente (già una ripresa) si è chiusa dopo pochi secondi.");
                StatusBarText.Text = "RIPRESA AUTOMATICA SALTATA (la ripresa precedente si era chiusa subito). Avvia a mano.";
                return false;
            }
            var json = SessionRecovery.ReadProject();
            if (json == null) return false;
            var project = System.Text.Json.JsonSerializer.Deserialize<PlaylistProject>(json);
            if (project?.Playlist == null || project.Playlist.Count == 0) return false;
            RegiaLogger.Event("RECOVERY", $"Ripresa sessione: riga {state.ProgramIndex}, posizione {state.PositionSeconds:0.0} s, slide {state.Slide}.");
            ApplyPlaylistProject(project);
            // The saved row is clamped to the restored playlist. Row 7 with only 5 rows resumes at
            // index 4.
            var index = Math.Min(state.ProgramIndex, Playlist.Count - 1);
            // Marks this run as a resume, so the state it saves next carries `WasResume` for the
            // check above.
            _sessionWasResume = true;   // catena anti-loop
            _resumeSlide = state.Slide;
            PlaylistView.SelectedIndex = index;
            // The seek is queued before `StartProgram` and only for video past the first second.
            // Smaller offsets simply start from the beginning.
            if (state.PositionSeconds > 1 && Playlist[index].Type == MediaType.Video) _output?.SeekWhenReady(state.PositionSeconds);
            StartProgram(index);
            if (_output != null)
            {
                foreach (var src in state.StudioOnAir)
                {
                    // Each stored reference is split at the first '|' only, so a path containing
                    // '|' stays whole. Entries whose file no longer exists are skipped. The block
                    // id is rebuilt as Kind:name.
                    var p = src.Split('|', 2);
                    if (p.Length != 2 || !File.Exists(p[1])) continue;
                    var doc = LoadStudioDoc(p[0], p[1]);
                    if (doc == null) continue;
                    var visual = StudioRenderer.Build(doc);
                    visual.SourceRef = src;
                    _output.StudioShow(p[0] + ":" + StudioNameOf(p[0], p[1]), visual);
                }
            }
            StatusBarText.Text = $"RIPRESA AUTOMATICA: riga {index + 1}" + (state.PositionSeconds > 1 ? $" da {state.PositionSeconds:0} s" : "");
            return true;
        }
        catch (Exception ex) { RegiaLogger.Exception("TryResumeSession", ex); return false; }
    }
    private void ResumeSessionCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Events raised while the settings load into the controls are ignored, so loading does not
        // write settings back.
        if (_loadingSettings) return;
        _appSettings.ResumeSession = ResumeSessionCheck.IsChecked == true;
        SaveAppSettings();
    }
    /// <summary>
    /// Loads shell thumbnails for playlist rows that have none, with at most one background worker
    /// at a time. Rows are marked as requested on the UI thread before the worker starts, so a
    /// second call cannot queue them again.
    /// </summary>
    private void QueueThumbnails()
    {
        if (_thumbWorkerRunning) return;
        var pending = Playlist.Where(x => !x.ThumbRequested && x.Thumb == null).ToList();
        if (pending.Count == 0) return;
        _thumbWorkerRunning = true;
        foreach (var item in pending) item.ThumbRequested = true;
        Task.Run(() =>
        {
            foreach (var item in pending)
            {
                // Window captures and web pages get no static thumbnail.
                if (item.Type == MediaType.WindowCapture) continue;   // anteprima = la finestra reale
                var path = item.FilePath;
                // PowerPoint rows prefer the source file when it exists. If that yields nothing,
                // the row's own file is tried.
                if (item.Type == MediaType.PowerPoint && File.Exists(item.PresentationSourcePath)) path = item.PresentationSourcePath;
                if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;  // pagina web: niente anteprima statica
                var thumb = ShellThumbnail.Get(path);
                if (thumb == null && !string.Equals(path, item.FilePath, StringComparison.OrdinalIgnoreCase))
                    thumb = ShellThumbnail.Get(item.FilePath);
                if (thumb != null)
                    Dispatcher.BeginInvoke(() => item.Thumb = thumb);
            }
        }).ContinueWith(_ => Dispatcher.BeginInvoke(() => { _thumbWorkerRunning = false; QueueThumbnails(); }));
    }
    /// <summary>
    /// Keeps a single library window. The callback appends the chosen item, selects it and
    /// refreshes the timeline. `Closed` clears the field so the next click builds a new window,
    /// while a click on an open window restores and activates it.
    /// </summary>
    internal void OpenLiveLibrary_Click(object sender, RoutedEventArgs e)
    {
        StopPreviewLive();
        if (_liveLibrary == null)
        {
            _liveLibrary = new LiveLibraryWindow(item =>
            {
                Playlist.Add(item);
                PlaylistView.SelectedIndex = Playlist.Count - 1;
                RefreshTimeline();
                StatusBarText.Text = "Sorgente live aggiunta alla playlist: " + item.Name;
            }) { Owner = this };
            _liveLibrary.Closed += (_, _) => _liveLibrary = null;
            _liveLibrary.Show();
            return;
        }
        if (_liveLibrary.WindowState == WindowState.Minimized) _liveLibrary.WindowState = WindowState.Normal;
        _liveLibrary.Activate();
    }
    private void AddLiveSource_Click(object sender, RoutedEventArgs e) => OpenLiveLibrary_Click(sender, e);
    /// <summary>
    /// Same single-window pattern as the live library, for web pages.
    /// </summary>
    internal void AddWebPage_Click(object sender, RoutedEventArgs e)
    {
        StopPreviewLive();
        if (_webLibrary == null)
        {
            _webLibrary = new WebLibraryWindow(item =>
            {
                Playlist.Add(item);
                PlaylistView.SelectedIndex = Playlist.Count - 1;
                RefreshTimeline();
                StatusBarText.Text = "Pagina web aggiunta alla playlist: " + item.Name;
            }) { Owner = this };
            _webLibrary.Closed += (_, _) => _webLibrary = null;
            _webLibrary.Show();
            return;
        }
        if (_webLibrary.WindowState == WindowState.Minimized) _webLibrary.WindowState = WindowState.Normal;
        _webLibrary.Activate();
    }
    private void EditLiveSource_Click(object sender, RoutedEventArgs e)
    {
        // Pagina web o cattura finestra: apre il dialogo di modifica adatto.
        if (PlaylistView.SelectedItem is MediaItem recallable && (recallable.Type == MediaType.WebPage || recallable.Type == MediaType.WindowCapture))
        {
            // The cast to Window gives the two dialog types a common type for the conditional
            // expression.
            var rdlg = recallable.Type == MediaType.WindowCapture ? (Window)new WindowSourceDialog(recallable) : new WebPageDialog(recallable);
            rdlg.Owner = this;
            // Only a confirmed dialog refreshes the list, the timeline and the preview.
            if (rdlg.ShowDialog() != true) return;
            PlaylistView.Items.Refresh();
            RefreshTimeline();
            PreviewSelected();
            return;
        }
        if (PlaylistView.SelectedItem is not MediaItem item || item.Type != MediaType.LiveSource)
        {
            StatusBarText.Text = "Seleziona nella playlist una SORGENTE LIVE o PAGINA WEB da modificare.";
            return;
        }
        StopPreviewLive();
        var dlg = new LiveSourceDialog(item) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        PlaylistView.Items.Refresh();
        RefreshTimeline();
        PreviewSelected();
    }
    /// <summary>
    /// Accepts a comma as the decimal mark and rejects negatives. Null is read as empty text and
    /// fails. "0,5" gives 0.5, and "-1" gives false.
    /// </summary>
    private static bool TryParseSeconds(string? text, out double value) =>
        double.TryParse((text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;
    private void ApplyItemFade_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistView.SelectedItem is not MediaItem item) { StatusBarText.Text = "Seleziona un soggetto nella playlist."; return; }
        // "Applica" legge direttamente i campi (non si affida solo al TextChanged).
        if (!TryParseSeconds(ItemFadeInInput.Text, out var fi) || !TryParseSeconds(ItemFadeOutInput.Text, out var fo))
        { StatusBarText.Text = "Fade non valido: scrivi i secondi (es. 1 oppure 0,5)."; return; }
        // Both fades are capped at 30 s, so entering 45 stores 30.
        item.FadeInSeconds = Math.Min(fi, 30.0);
        item.FadeOutSeconds = Math.Min(fo, 30.0);
        PlaylistView.Items.Refresh();
        StatusBarText.Text = $"{item.Name}: fade IN {item.FadeInSeconds:0.#} s, OUT {item.FadeOutSeconds:0.#} s (valgono dal prossimo ingresso in onda).";
    }
    /// <summary>
    /// Fills the fade, transition and duration fields from the selected row. It returns early when
    /// the fields or a selection are missing.
    /// </summary>
    private void LoadItemFormatUi()
    {
        if (ItemFadeInInput == null || ItemFadeOutInput == null) return;
        if (PlaylistView?.SelectedItem is not MediaItem item) return;
        ItemFadeInInput.Text = item.FadeInSeconds.ToString("0.##", CultureInfo.InvariantCulture);
        ItemFadeOutInput.Text = item.FadeOutSeconds.ToString("0.##", CultureInfo.InvariantCulture);
        if (TransitionCombo != null)
        {
            // The transition list is filled only on its first use.
            if (TransitionCombo.Items.Count == 0) foreach (var n in TransitionNames.All) TransitionCombo.Items.Add(n);
            TransitionCombo.SelectedItem = string.IsNullOrEmpty(item.TransitionType) ? "Taglio (nessuna)" : item.TransitionType;
            // An unknown transition name leaves nothing selected, so the first entry is chosen
            // instead.
            if (TransitionCombo.SelectedIndex < 0) TransitionCombo.SelectedIndex = 0;
            TransitionSecondsInput.Text = item.TransitionSeconds.ToString("0.##", CultureInfo.InvariantCulture);
        }
        // The duration field is loaded only for images, hold items and CG rows, so other rows
        // leave the field as it was.
        if (item.Type == MediaType.Image || item.IsHoldItem || item.Type == MediaType.CG) ImageDurationInput.Text = item.ImageDuration.ToString("0.##", CultureInfo.InvariantCulture);
    }
    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();
    // Risolve il riferimento "Tipo|percorso" (percorso assoluto, altrimenti nome file nella cartella della Regia)
    private static string? ResolveStudioRef(string r)
    {
        // Resolves a "Kind|path" reference. An existing path is used as it is. Otherwise the same
        // file name is looked for in that kind's studio folder, so "Title|<old
        // folder>\titoli.json" falls back to titoli.json in the Title folder. The result is null
        // when neither file exists.
        var p = r.Split('|', 2);
        if (p.Length != 2) return null;
        if (File.Exists(p[1])) return p[1];
        var alt = Path.Combine(StudioStore.Folder(p[0]), Path.GetFileName(p[1]));
        return File.Exists(alt) ? alt : null;
    }
    // STRUTTURE COLLEGATE ALLA PLAYLIST: on-air solo mentre la riga è in onda (fade).
    // idBlocco = tipo:nome (Title:titoli, Timer:orologio, …) usato per spegnere solo il blocco deselezionato.
    private void ApplyAutoBlocks()
    {
        try
        {
        // Compares the blocks the playlist and the on-air row ask for with those this method put
        // on air, hiding extras and showing what is missing. Exceptions are only logged.
        if (_output == null) return;
        var desired = new Dictionary<string, string>();   // idBlocco → "Tipo|path"
        // Playlist-wide references come first and the on-air row's references second. When both
        // resolve to the same kind:name, the row's path overwrites the playlist's.
        foreach (var r in _playlistStudioRefs.Concat(_programItem?.StudioRefs ?? new List<string>()))
        {
            var path = ResolveStudioRef(r);
            if (path == null) continue;
            var kind = r.Split('|', 2)[0];
            desired[kind + ":" + StudioNameOf(kind, path)] = kind + "|" + path;
        }
        // spegni ciò che non serve più (fade 1 s)
        foreach (var id in _autoBlocks.Keys.Where(k => !desired.ContainsKey(k)).ToList()) { _output.StudioHide(id, true); _autoBlocks.Remove(id); }
        // accendi i blocchi richiesti che non sono già in onda
        foreach (var kv in desired)
        {
            // A tracked block is skipped only while it is still on air. One hidden by other means,
            // for example a tile click, is loaded and shown again.
            if (_autoBlocks.ContainsKey(kv.Key) && _output.IsStudioOnAir(kv.Key)) continue;
            var p = kv.Value.Split('|', 2);
            var doc = LoadStudioDoc(p[0], p[1]);
            if (doc == null) continue;
            var visual = StudioRenderer.Build(doc);
            visual.SourceRef = kv.Value;
            _output.StudioShow(kv.Key, visual);
            _autoBlocks[kv.Key] = kv.Value;
        }
        }
        catch (Exception ex) { RegiaLogger.Exception("ApplyAutoBlocks", ex); }
    }
    /// <summary>
    /// Hides every block this code put on air and forgets them all. The list is cleared even when
    /// there is no output.
    /// </summary>
    private void HideAutoBlocks()
    {
        foreach (var id in _autoBlocks.Keys.ToList()) _output?.StudioHide(id, true);
        _autoBlocks.Clear();
    }
}
