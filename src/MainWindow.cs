/*
 * Drives on-air playback timing and overlay graphics for the control window. A clock tick works
 * out the time left on the current program item and advances the playlist when a mark-out point or
 * a still item's end time is reached. The same tick asks the output window to stage the next web
 * page or live source ahead of time. A separate poll tick watches a PowerPoint slideshow on the
 * output and freezes the frame on the first "ended" report. It advances only on a second
 * consecutive "ended" report, and the manual slide steps fall back to playlist steps at the edges.
 * The rest keeps the on-air clock and the preview title overlay in sync with their controls. Both
 * store their position as 0..1 fractions of free canvas space, and title motion shares one timer
 * with the RSS ticker.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SeldaNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stages the next playlist entry on the output before the current one ends, at most once
        /// while _livePrerollAttempted stays set. Presentation-like items qualify at any time.
        /// Timed items qualify only when the remaining time is within LiveStageLeadSeconds. For
        /// example, with a 5 s lead, 3.2 s remaining stages the entry, while 12 s remaining returns
        /// and the next tick tries again.
        /// </summary>
        private void TryPrerollNextLive(TimeSpan remaining)
        {
            try
            {
                if (_livePrerollAttempted || _output == null || _programItem == null) return;
                // An _imageEnd of DateTime.MaxValue marks an open-ended hold, so it is grouped
                // with presentations that have no countdown to wait for.
                bool presentation = _programItem.IsPresentationItem || _programItem.IsPagedPdf || _imageEnd == DateTime.MaxValue;
                bool timed = !presentation && (_programItem.Type == MediaType.Video || _programItem.Type == MediaType.Audio || _programItem.Type == MediaType.Image || _programItem.Type == MediaType.CG || _programItem.IsHoldItem);
                if (!presentation && !timed) return;
                if (timed && remaining.TotalSeconds > LiveStageLeadSeconds) return;
                int nextIndex = _programIndex + 1;
                // Past the last entry it wraps to index 0 only with looping on. With 3 items at
                // index 2 the candidate becomes 0, and with looping off nothing is staged.
                if (nextIndex >= Playlist.Count)
                {
                    if (PlaylistLoopCheck.IsChecked != true || Playlist.Count == 0) return;
                    nextIndex = 0;
                }
                var next = Playlist[nextIndex];
                // The reference check stops a single-item looping playlist from restaging the page
                // that is already on air.
                if (next.Type == MediaType.WebPage && !ReferenceEquals(next, _programItem))
                {
                    // The flag is set before staging, so a throwing stage call is not retried on
                    // every tick.
                    _livePrerollAttempted = true;
                    RegiaLogger.Event("WEB", $"Pre-roll: carico \"{next.Name}\" in anticipo (mancano {remaining.TotalSeconds:0.0} s).");
                    _output.StageWebPage(next);
                    return;
                }
                // Only live sources are pre-connected, and a "Capture" source kind (any case) is
                // excluded.
                if (next.Type != MediaType.LiveSource || string.Equals(next.SourceKind, "Capture", StringComparison.OrdinalIgnoreCase)) return;
                if (ReferenceEquals(next, _programItem)) return; // ciclo su una sola sorgente live
                _livePrerollAttempted = true;
                RegiaLogger.Event("LIVE", $"Pre-roll: collego \"{next.Name}\" in anticipo (mancano {remaining.TotalSeconds:0.0} s).");
                _output.StageLiveSource(next);
            }
            catch (Exception ex) { RegiaLogger.Exception("TryPrerollNextLive", ex); }
        }


        /// <summary>
        /// A "finished" report must arrive on two polls in a row. The first freezes the last frame,
        /// and the second closes the player and advances the playlist. Any Running or other known
        /// state in between resets the count and resumes capture. Unknown leaves the count
        /// untouched, and losing the presentation item or player resets it.
        /// </summary>
        private void PptPollTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_output == null || _programItem?.IsPresentationItem != true
                    || !_output.IsPresentationPlayerActive)
                {
                    _pptEndedPolls = 0;
                    return;
                }
                var state = _output.PollPresentation(out int slide);
                if (state == OutputWindow.PresentationPollState.Unknown) return;
                if (state == OutputWindow.PresentationPollState.Ended)
                {
                    _pptEndedPolls++;
                    if (_pptEndedPolls == 1)
                    {
                        _output.FreezePresentationFrame();
                        _pptFrozen = true;
                    }
                    if (_pptEndedPolls >= 2)
                    {
                        _pptEndedPolls = 0;
                        _pptFrozen = false;
                        RegiaLogger.Event("PPT", $"Presentazione terminata da PowerPoint (slide {slide}/{_output.PresentationSlideCount}): passo al soggetto successivo.");
                        _output.ClosePresentationPlayer();
                        AdvanceProgram();
                    }
                    return;
                }
                _pptEndedPolls = 0;
                if (_pptFrozen) { _pptFrozen = false; _output.ResumePresentationCapture(); }
                // Status and _pptSlideShownAt change only when a new positive slide number
                // appears, so timed auto-advance measures from the real slide change and not from
                // every poll.
                if (state == OutputWindow.PresentationPollState.Running && slide > 0 && slide != _lastPolledSlide)
                {
                    _lastPolledSlide = slide;
                    _pptSlideShownAt = DateTime.UtcNow; // per l'avanzamento temporizzato
                    UpdatePresentationProgramStatus(slide);
                }
                if (state == OutputWindow.PresentationPollState.Running) HandlePptAutoAdvance();
            }
            catch (Exception ex) { RegiaLogger.Exception("PptPollTimer", ex); }
        }


        /// <summary>
        /// Runs once the slideshow is on air and restarts the slide timer from now. If the output
        /// has no current slide yet (0 or less), the status shows slide 1.
        /// </summary>
        private void OnPresentationOnAirDeferred()
        {
            if (_programItem?.IsPresentationItem != true || _output == null) return;
            _pptSlideShownAt = DateTime.UtcNow;
            UpdatePresentationProgramStatus(_output.PresentationCurrentSlide > 0 ? _output.PresentationCurrentSlide : 1);
            RefreshPresentationMediaPanel();
            StatusBarText.Text = "POWERPOINT IN ONDA";
        }


        /// <summary>
        /// On a PowerPoint start failure the output goes black and the program label gets an error
        /// suffix. The error is always logged, but the dialog appears only when the message has
        /// visible text.
        /// </summary>
        private void OnPresentationFailedDeferred(string error)
        {
            if (_programItem == null) return;
            _output?.ShowBlack();
            ProgramText.Text = _programItem.Name + " • ERRORE POWERPOINT";
            RegiaLogger.Error("Errore ingresso PowerPoint: " + error);
            RefreshPresentationMediaPanel();
            if (!string.IsNullOrWhiteSpace(error))
                MessageBox.Show(error, "PowerPoint", MessageBoxButton.OK, MessageBoxImage.Warning);
        }


        /// <summary>
        /// Input is ignored while the slideshow is still starting, so a press during loading cannot
        /// skip the whole item. Without an active player the step becomes a playlist advance. A
        /// PresentationNext result of 0 or less means the deck ran past its last slide.
        /// </summary>
        private void AdvancePresentationStep()
        {
            if (_programItem?.IsPresentationItem == true && _output != null && _output.IsPresentationStarting)
                return;
            if (_programItem?.IsPresentationItem != true || _output == null || !_output.IsPresentationPlayerActive)
            {
                AdvanceProgram();
                return;
            }
            int slide = _output.PresentationNext();
            if (slide <= 0) { AdvanceProgram(); return; } // fine presentazione
            UpdatePresentationProgramStatus(slide);
        }


        /// <summary>
        /// At slide 1 or before, stepping back leaves the deck for the previous playlist item.
        /// Otherwise the status is refreshed only when the output reports a positive slide.
        /// </summary>
        private void PreviousPresentationStep()
        {
            if (_programItem?.IsPresentationItem == true && _output != null && _output.IsPresentationStarting)
                return;
            if (_programItem?.IsPresentationItem != true || _output == null || !_output.IsPresentationPlayerActive)
            {
                PreviousProgram();
                return;
            }
            if (_output.PresentationCurrentSlide <= 1) { PreviousProgram(); return; }
            int slide = _output.PresentationPrevious();
            if (slide > 0) UpdatePresentationProgramStatus(slide);
        }


        /// <summary>
        /// Writes the slide position into three labels and then redraws the dependent panels. When
        /// the slide count is unknown (0) the "/total" part is dropped. For example, item "Intro"
        /// at slide 3 of 12 gives "Intro • Slide 3/12", and with no count it gives "Intro • Slide
        /// 3".
        /// </summary>
        private void UpdatePresentationProgramStatus(int slide)
        {
            if (_programItem == null) return;
            int total = _output?.PresentationSlideCount ?? 0;
            ProgramText.Text = total > 0 ? $"{_programItem.Name} • Slide {slide}/{total}" : $"{_programItem.Name} • Slide {slide}";
            PresentationPositionText.Text = total > 0 ? $"PRESENTAZIONE • SLIDE {slide}/{total}" : $"PRESENTAZIONE • SLIDE {slide}";
            PptCompactText.Text = total > 0 ? $"{_programItem.Name}\nSlide {slide}/{total}" : $"{_programItem.Name}\nSlide {slide}";
            LoadPptUi();
            RefreshPresentationMediaPanel();
            RefreshTimeline();
        }


        /// <summary>
        /// Chooses the next index if one exists, wraps to 0 with looping on, or else ends the
        /// session. The list selection is set before StartProgram so the highlighted row matches
        /// what goes on air. For example, 4 items at index 3 with looping off reaches the end
        /// branch.
        /// </summary>
        private void AdvanceProgram()
        {
            RegiaLogger.Event("PLAYLIST", $"AdvanceProgram da index={_programIndex}, count={Playlist.Count}, loop={PlaylistLoopCheck.IsChecked == true}");
            if (_programIndex + 1 < Playlist.Count) { PlaylistView.SelectedIndex = _programIndex + 1; StartProgram(_programIndex + 1); }
            else if (PlaylistLoopCheck.IsChecked == true && Playlist.Count > 0) { RegiaLogger.Event("PLAYLIST", "LOOP PLAYLIST: ritorno all'elemento 0."); PlaylistView.SelectedIndex = 0; StartProgram(0); }
            else
            {
                _sessionOnAir = false;
                HideAutoBlocks();
                _output?.ShowBlack();
                ProgramText.Text = "Playlist terminata";
                CountdownText.Text = "COUNTDOWN: 00:00";
                // Index -1 with a null item is the "no program" state, and Clock_Tick then shows
                // "--:--".
                _programIndex = -1;
                _programItem = null;
                // Runs after _programItem has been cleared to null.
                UpdatePowerPointLifecycle();
                RefreshPresentationMediaPanel();
            }
        }


        /// <summary>
        /// Each tick refreshes the preview clock and video readout, then computes the time left.
        /// For video, or audio with a known length, this is the mark-out (or natural duration)
        /// minus the position, and reaching the mark-out advances at once. Still items use
        /// _imageEnd minus now. Anything else counts as zero. For example, a mark-out of 30 s at
        /// position 27.5 s leaves 2.5 s.
        /// </summary>
        private void Clock_Tick(object sender, EventArgs e)
        {
            UpdatePreviewOnAirClock();
            if (_previewItem?.Type == MediaType.Video)
            {
                if (PreviewVideo.NaturalDuration.HasTimeSpan && PreviewVideo.Visibility == Visibility.Visible)
                {
                    // The slider is not moved while the user holds it, so playback does not fight
                    // a drag.
                    if (!PreviewSeekSlider.IsMouseCaptureWithin) PreviewSeekSlider.Value = Math.Min(PreviewSeekSlider.Maximum, PreviewVideo.Position.TotalSeconds);
                    PreviewTimeText.Text = FormatTimeSpan(PreviewVideo.Position) + " / " + FormatTimeSpan(PreviewVideo.NaturalDuration.TimeSpan);
                }
            }
            _output?.UpdateOnAirClock();
            if (_programItem == null || _output == null)
            {
                CountdownText.Text = "COUNTDOWN: --:--";
                return;
            }
            TimeSpan remaining;
            if (_programItem.Type == MediaType.Video || (_programItem.Type == MediaType.Audio && _output.NaturalDuration > TimeSpan.Zero))
            {
                remaining = (_programItem.HasMarkOut ? TimeSpan.FromSeconds(_programItem.MarkOutSeconds) : _output.NaturalDuration) - _output.CurrentPosition;
                if (_programItem.HasMarkOut && _output.CurrentPosition.TotalSeconds >= _programItem.MarkOutSeconds) { AdvanceProgram(); return; }
            }
            else if (_programItem.Type == MediaType.Image || _programItem.Type == MediaType.CG || (_programItem.IsHoldItem && _imageEnd != DateTime.MaxValue))
            {
                // presentazioni e PDF sono durata indeterminata: countdown fermo
                remaining = _programItem.IsPresentationItem || _imageEnd == DateTime.MaxValue ? TimeSpan.Zero : _imageEnd - DateTime.Now;
            }
            else remaining = TimeSpan.Zero;
            // The position can pass the duration, and now can pass _imageEnd, so negative results
            // are shown as zero.
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            WatchVideoStall();
            if (_programItem.Type == MediaType.Audio || _programItem.Type == MediaType.Video)
            {
                // The "--:--" placeholder is replaced once, when the output first reports a real
                // duration, and the timeline is redrawn to show it.
                if (_programItem.DurationText == "--:--" && _output.NaturalDuration > TimeSpan.Zero)
                {
                    _programItem.DurationText = FormatTimeSpan(_output.NaturalDuration);
                    RefreshTimeline();
                }
            }
            // Pre-roll and prefetch calls all receive the clamped remaining time, never a negative
            // one.
            HandlePdfAutoAdvance();
            TryPrerollNextPresentation(remaining);
            TryPrerollNextLive(remaining);
            TryPrefetchNextPdf();
            CountdownText.Text = "COUNTDOWN: " + FormatTimeSpan(remaining);
            // Still and hold items advance when their end time passes. An _imageEnd of MaxValue is
            // never reached, so open-ended holds stay on air.
            if ((_programItem.Type == MediaType.Image || _programItem.Type == MediaType.CG || _programItem.IsHoldItem) && !_programItem.IsPresentationItem && DateTime.Now >= _imageEnd) AdvanceProgram();
        }


        private void OnAirClockColor_Click(object s, RoutedEventArgs e) { ChooseColorForButton(OnAirClockColorButton); ApplyOnAirClockLive(); }
        /// <summary>
        /// Returns true unless the selected entry reads exactly "12 ore". With no selection it
        /// defaults to "24 ore", which gives true.
        /// </summary>
        private bool OnAirClock24Hour() => ((OnAirClockFormatCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "24 ore") != "12 ore";


        /// <summary>
        /// Ignored until the window is initialized, because control events can fire while the
        /// controls are still being created. It updates the preview clock, calls EnsureOutput, then
        /// pushes the same visibility, size, color, format and position to the output.
        /// </summary>
        private void ApplyOnAirClockLive()
        {
            if (!IsInitialized) return;
            _previewOnAirClockVisible = OnAirClockCheck.IsChecked == true;
            PreviewOnAirClock.FontSize = OnAirClockSizeSlider.Value;
            PreviewOnAirClock.Foreground = new SolidColorBrush(GetButtonColor(OnAirClockColorButton, Colors.White));
            // For example, at 14:05:09 the 24-hour format gives "14:05:09" and the 12-hour one
            // gives "02:05:09" plus the culture's AM/PM designator.
            PreviewOnAirClock.Text = DateTime.Now.ToString(OnAirClock24Hour() ? "HH:mm:ss" : "hh:mm:ss tt");
            PreviewOnAirClock.Visibility = _previewOnAirClockVisible ? Visibility.Visible : Visibility.Collapsed;
            ApplyOnAirClockPreviewPosition();
            EnsureOutput();
            _output?.SetOnAirClock(_previewOnAirClockVisible, OnAirClockSizeSlider.Value, GetButtonColor(OnAirClockColorButton, Colors.White), OnAirClock24Hour(), _onAirClockX, _onAirClockY);
        }


        /// <summary>
        /// Only the text changes each tick, and a hidden clock is skipped.
        /// </summary>
        private void UpdatePreviewOnAirClock()
        {
            if (!_previewOnAirClockVisible) return;
            PreviewOnAirClock.Text = DateTime.Now.ToString(OnAirClock24Hour() ? "HH:mm:ss" : "hh:mm:ss tt");
        }


        /// <summary>
        /// The preset combo indices are turned into 0..1 fractions, and the same fractions go to
        /// the preview and to the output.
        /// </summary>
        private void ApplyOnAirClockPositionPreset()
        {
            if (!IsInitialized) return;
            _onAirClockX = HorizontalValue(OnAirClockPositionHCombo.SelectedIndex);
            _onAirClockY = VerticalValue(OnAirClockPositionVCombo.SelectedIndex);
            ApplyOnAirClockPreviewPosition();
            _output?.SetOnAirClockPosition(_onAirClockX, _onAirClockY);
        }


        /// <summary>
        /// Measuring with unbounded size gives a DesiredSize before layout has run. Position is the
        /// fraction times the free space. For example, a 640-wide canvas with a 120-wide clock
        /// leaves 520, and x = 0.5 puts it at 260. Max(0, …) keeps the free space from going
        /// negative when the clock is wider than the canvas.
        /// </summary>
        private void ApplyOnAirClockPreviewPosition()
        {
            if (PreviewOnAirClock.Visibility != Visibility.Visible) return;
            PreviewOnAirClock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double maxX = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - PreviewOnAirClock.DesiredSize.Width);
            double maxY = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - PreviewOnAirClock.DesiredSize.Height);
            Canvas.SetLeft(PreviewOnAirClock, Clamp(_onAirClockX) * maxX);
            Canvas.SetTop(PreviewOnAirClock, Clamp(_onAirClockY) * maxY);
        }


        /// <summary>
        /// Capturing the mouse keeps move events coming when the pointer leaves the clock. Marking
        /// the event handled stops it reaching the canvas.
        /// </summary>
        private void PreviewOnAirClock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _previewOnAirClockDragging = true;
            _previewDragStart = e.GetPosition(PreviewGraphicsCanvas);
            PreviewOnAirClock.CaptureMouse();
            e.Handled = true;
        }


        /// <summary>
        /// Moves the clock by the pointer delta since the last event and then resets the start
        /// point, so motion stays incremental. It clamps the clock inside the canvas and converts
        /// back to fractions for the output. With no free space the fractions fall back to 0.5 and
        /// 0.08.
        /// </summary>
        private void PreviewOnAirClock_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_previewOnAirClockDragging) return;
            var p = e.GetPosition(PreviewGraphicsCanvas);
            double left = Canvas.GetLeft(PreviewOnAirClock); double top = Canvas.GetTop(PreviewOnAirClock);
            left += p.X - _previewDragStart.X;
            top += p.Y - _previewDragStart.Y;
            _previewDragStart = p;
            double maxX = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - PreviewOnAirClock.ActualWidth);
            double maxY = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - PreviewOnAirClock.ActualHeight);
            left = Math.Max(0, Math.Min(left, maxX));
            top = Math.Max(0, Math.Min(top, maxY));
            Canvas.SetLeft(PreviewOnAirClock, left);
            Canvas.SetTop(PreviewOnAirClock, top);
            _onAirClockX = maxX > 0 ? left / maxX : .5;
            _onAirClockY = maxY > 0 ? top / maxY : .08;
            _output?.SetOnAirClockPosition(_onAirClockX, _onAirClockY);
        }


        /// <summary>
        /// Ends the drag and releases capture. The fractions were already sent during the moves.
        /// </summary>
        private void PreviewOnAirClock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _previewOnAirClockDragging = false;
            PreviewOnAirClock.ReleaseMouseCapture();
        }


        /// <summary>
        /// With no selection each getter returns a default ("Arial", "Fisso", "Solo bordo"). Repeat
        /// is on only for the exact text "Ripetizione".
        /// </summary>
        private string SelectedTitleFont() => (TitleFontCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Arial";
        private string SelectedTitleMode() => (TitleModeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Fisso";
        private string SelectedTitleBorderStyle() => (TitleBorderStyleCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Solo bordo";
        private bool SelectedTitleRepeat() => (TitleRepeatCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() == "Ripetizione";


        /// <summary>
        /// Always returns true. Unparsable text falls back to 42 and the result is clamped to
        /// 10..200, so "abc" gives 42 and "250" gives 200.
        /// </summary>
        private bool TryGetTitleSize(out double size)
        {
            size = 42;
            if (!double.TryParse(TitleSizeInput.Text, out size)) size = 42;
            size = Math.Max(10, Math.Min(200, size));
            return true;
        }


        /// <summary>
        /// Builds one run from the manual controls, which is the input used when Word formatting is
        /// off.
        /// </summary>
        private List<FormattedTextRun> BuildManualRuns()
        {
            TryGetTitleSize(out double size);
            var color = GetButtonColor(TitleTextColorButton, Colors.White);
            return new List<FormattedTextRun> { new FormattedTextRun { Text = TitleInput.Text, FontFamily = SelectedTitleFont(), FontSize = size, Foreground = color, Bold = TitleBoldCheck.IsChecked == true, Underline = TitleUnderlineCheck.IsChecked == true } };
        }


        /// <summary>
        /// The title counts as visible when the text box has content or imported Word content is
        /// active. Motion is then restarted from its start edge.
        /// </summary>
        private void PreviewTitle_Click(object s, RoutedEventArgs e) { EnsureOutput(); _previewTitleVisible = !string.IsNullOrWhiteSpace(TitleInput.Text) || (_titleUsesWordFormatting && _wordContent != null); ApplyTitleLive(true); }


        /// <summary>
        /// Redraws the preview title from either the Word runs or the manual controls. An empty or
        /// whitespace-only result hides the overlay and stops its motion.
        /// </summary>
        private void ApplyTitleLive(bool restartMotion = false)
        {
            if (!_previewTitleVisible) return;
            var runs = _titleUsesWordFormatting && _wordContent != null ? _wordContent.Runs : BuildManualRuns();
            if (runs.Count == 0 || string.IsNullOrWhiteSpace(string.Concat(runs.Select(r => r.Text)).Trim()))
            {
                PreviewTitleOverlay.Visibility = Visibility.Collapsed;
                StopPreviewTitleMotion();
                return;
            }
            string mode = SelectedTitleMode(); bool repeat = SelectedTitleRepeat();
            // Motion restarts only when the mode or repeat setting changed, or the caller asks for
            // it. A speed change alone just updates _previewSpeed, which the next ticks use.
            bool modeChanged = mode != _previewTitleMode || repeat != _previewRepeat;
            _previewTitleMode = mode; _previewRepeat = repeat; _previewSpeed = TitleSpeedSlider.Value;
            RenderRuns(PreviewTitleText, runs);
            // Manual settings are also applied to the whole TextBlock on top of the per-run
            // values, and underline is forced on or off for every run.
            if (!_titleUsesWordFormatting)
            {
                PreviewTitleText.FontFamily = new FontFamily(SelectedTitleFont());
                PreviewTitleText.FontSize = GetManualSize();
                PreviewTitleText.FontWeight = TitleBoldCheck.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
                PreviewTitleText.Foreground = new SolidColorBrush(GetButtonColor(TitleTextColorButton, Colors.White));
                ApplyTextUnderline(PreviewTitleText, TitleUnderlineCheck.IsChecked == true);
            }
            // With Word formatting the alignment comes from the document; every place that raises
            // that flag (Word import, title preset) sets _wordContent with it.
            PreviewTitleText.TextAlignment = _titleUsesWordFormatting ? _wordContent.Alignment : TextAlignment.Center;
            // Border style "Nessuno" means no border, "Pieno" fills the background with the border
            // color, and any other style draws a 3 px outline on a transparent background.
            var border = GetButtonColor(TitleBorderColorButton, Colors.Black);
            string style = SelectedTitleBorderStyle();
            PreviewTitleOverlay.BorderBrush = new SolidColorBrush(border);
            PreviewTitleOverlay.BorderThickness = style == "Nessuno" ? new Thickness(0) : new Thickness(3);
            PreviewTitleOverlay.Background = style == "Pieno" ? new SolidColorBrush(border) : Brushes.Transparent;
            PreviewTitleText.Effect = CreateShadowEffect();
            PreviewTitleOverlay.Visibility = Visibility.Visible;
            // Measuring here makes DesiredSize current for SetPreviewTitleToNormalizedPosition.
            PreviewTitleOverlay.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (modeChanged || restartMotion)
            {
                StopPreviewTitleMotion();
                // Crawl starts 10 px past the right edge and Scroll 10 px below the bottom, so
                // text enters from off-screen.
                if (mode == "Crawl") { _previewTitleX = PreviewGraphicsCanvas.ActualWidth + 10; PositionPreviewTitleMotion(); StartPreviewTitleMotion(); }
                else if (mode == "Scroll") { _previewTitleY = PreviewGraphicsCanvas.ActualHeight + 10; PositionPreviewTitleMotion(); StartPreviewTitleMotion(); }
                else { SetPreviewTitleToNormalizedPosition(); ApplyPreviewTitlePosition(true); }
            }
            else if (mode == "Fisso") ApplyPreviewTitlePosition(true);
            else PositionPreviewTitleMotion();
        }


        private double GetManualSize() { TryGetTitleSize(out double size); return size; }


        /// <summary>
        /// Normalizes CRLF and CR to LF and splits each run into lines, putting a LineBreak between
        /// pieces. Empty pieces add no Run, so consecutive newlines still leave blank lines. For
        /// example, "A\r\nB" becomes Run A, a line break, then Run B. A missing font or a size of 0
        /// or less defaults to Arial at 42.
        /// </summary>
        internal static void RenderRuns(TextBlock target, IEnumerable<FormattedTextRun> runs)
        {
            target.Inlines.Clear();
            foreach (var item in runs)
            {
                var parts = item.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0) target.Inlines.Add(new LineBreak());
                    if (parts[i].Length == 0) continue;
                    var run = new Run(parts[i]) { FontFamily = new FontFamily(string.IsNullOrWhiteSpace(item.FontFamily) ? "Arial" : item.FontFamily), FontSize = item.FontSize > 0 ? item.FontSize : 42, FontWeight = item.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = item.Italic ? FontStyles.Italic : FontStyles.Normal, Foreground = new SolidColorBrush(item.Foreground) };
                    if (item.Underline) run.TextDecorations = TextDecorations.Underline;
                    target.Inlines.Add(run);
                }
            }
        }


        /// <summary>
        /// Overrides any per-run underline, and null removes the decoration.
        /// </summary>
        private static void ApplyTextUnderline(TextBlock target, bool enabled)
        {
            foreach (var run in target.Inlines.OfType<Run>()) run.TextDecorations = enabled ? TextDecorations.Underline : null;
        }


        /// <summary>
        /// Returns null when the shadow is off, which clears any previous effect. The opacity
        /// slider works in percent, so 60 becomes 0.6.
        /// </summary>
        private DropShadowEffect CreateShadowEffect()
        {
            if (TitleShadowEnabledCheck.IsChecked != true) return null;
            return new DropShadowEffect { Color = Colors.Black, BlurRadius = TitleShadowSizeSlider.Value, ShadowDepth = TitleShadowDepthSlider.Value, Direction = 315, Opacity = TitleShadowOpacitySlider.Value / 100.0, RenderingBias = RenderingBias.Quality };
        }


        private void StartPreviewTitleMotion() { if (_previewTitleMode != "Fisso") _previewMotionTimer.Start(); }
        /// <summary>
        /// The timer is shared with the RSS ticker. It stops only when the RSS overlay is hidden,
        /// not shown, or fixed, so stopping the title never freezes a moving ticker.
        /// </summary>
        private void StopPreviewTitleMotion() { if (!_previewRssVisible || PreviewRssOverlay.Visibility != Visibility.Visible || _previewRssMode == "Fisso") _previewMotionTimer.Stop(); }


        /// <summary>
        /// Each tick moves the title and the RSS overlay by speed × 0.55 px, so a speed of 10 moves
        /// 5.5 px. Once an overlay is fully off-screen (more than its size plus 10 px), repeat puts
        /// it back at the far edge, or else it is collapsed. Only the title branch tries to stop
        /// the timer.
        /// </summary>
        private void PreviewMotion_Tick(object sender, EventArgs e)
        {
            if (_previewTitleVisible && PreviewTitleOverlay.Visibility == Visibility.Visible)
            {
                if (_previewTitleMode == "Crawl") { _previewTitleX -= _previewSpeed * .55; if (_previewTitleX < -PreviewTitleOverlay.ActualWidth - 10) { if (_previewRepeat) _previewTitleX = PreviewGraphicsCanvas.ActualWidth + 10; else { StopPreviewTitleMotion(); PreviewTitleOverlay.Visibility = Visibility.Collapsed; } } if (PreviewTitleOverlay.Visibility == Visibility.Visible) PositionPreviewTitleMotion(); }
                else if (_previewTitleMode == "Scroll") { _previewTitleY -= _previewSpeed * .55; if (_previewTitleY < -PreviewTitleOverlay.ActualHeight - 10) { if (_previewRepeat) _previewTitleY = PreviewGraphicsCanvas.ActualHeight + 10; else { StopPreviewTitleMotion(); PreviewTitleOverlay.Visibility = Visibility.Collapsed; } } if (PreviewTitleOverlay.Visibility == Visibility.Visible) PositionPreviewTitleMotion(); }
            }
            if (_previewRssVisible && PreviewRssOverlay.Visibility == Visibility.Visible)
            {
                if (_previewRssMode == "Crawl") { _previewRssX -= _previewRssSpeed * .55; if (_previewRssX < -PreviewRssOverlay.ActualWidth - 10) { if (_previewRssRepeat) _previewRssX = PreviewGraphicsCanvas.ActualWidth + 10; else PreviewRssOverlay.Visibility = Visibility.Collapsed; } if (PreviewRssOverlay.Visibility == Visibility.Visible) PositionPreviewRssMotion(); }
                else if (_previewRssMode == "Scroll") { _previewRssY -= _previewRssSpeed * .55; if (_previewRssY < -PreviewRssOverlay.ActualHeight - 10) { if (_previewRssRepeat) _previewRssY = PreviewGraphicsCanvas.ActualHeight + 10; else PreviewRssOverlay.Visibility = Visibility.Collapsed; } if (PreviewRssOverlay.Visibility == Visibility.Visible) PositionPreviewRssMotion(); }
            }
        }


        /// <summary>
        /// Converts the stored 0..1 title position to pixels within the free space. It uses
        /// DesiredSize, so the overlay must be measured after the size changes.
        /// </summary>
        private void SetPreviewTitleToNormalizedPosition()
        {
            // For example, a free width of 400 px with _titleX = 0.5 gives 200 px. Max(0, …) keeps
            // an oversized title at 0.
            double maxX = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - PreviewTitleOverlay.DesiredSize.Width);
            double maxY = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - PreviewTitleOverlay.DesiredSize.Height);
            _previewTitleX = _titleX * maxX; _previewTitleY = _titleY * maxY;
        }
    }
}
