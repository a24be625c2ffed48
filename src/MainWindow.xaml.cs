/*
 * Runs the main control window of a playout console. It holds the playlist, RSS and CG
 * collections, binds them by setting DataContext to itself, and owns the services for streaming,
 * VU metering, preview audio and DeckLink output. The constructor wires every title, RSS and clock
 * control to its live-apply method, loads settings and starts the VU meter. The Loaded handler
 * then waits for a second monitor, opens the output window, restores the last session or the
 * default playlist, and starts autosave. A 750 ms display watch closes or reopens the output
 * window as the second monitor comes and goes, and Closed saves the session and releases every
 * resource.
 */
namespace SeldaNex
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using Microsoft.Win32;
    using WinForms = System.Windows.Forms;

    public partial class MainWindow : Window
    {
        private readonly StreamingService _stream = new();
        /// <summary>
        /// Bound through DataContext = this. Every change queues thumbnails, and the constructor's
        /// second handler keeps _programIndex on the row that is on air.
        /// </summary>
        public ObservableCollection<MediaItem> Playlist { get; } = new ObservableCollection<MediaItem>();
        public ObservableCollection<RssEntry> RssEntries { get; } = new ObservableCollection<RssEntry>();
        public ObservableCollection<RssSourceItem> RssSources { get; } = new ObservableCollection<RssSourceItem>();
        public ObservableCollection<CgListItem> CgFiles { get; } = new ObservableCollection<CgListItem>();
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(500) };
        private readonly DispatcherTimer _pptPollTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
        private readonly DispatcherTimer _previewMotionTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
        private readonly DispatcherTimer _rssRefreshTimer = new() { Interval = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// -1 means no row is on air. Positive values are kept in step with Playlist edits by the
        /// constructor's CollectionChanged handler.
        /// </summary>
        private int _programIndex = -1;
        private readonly DispatcherTimer _fadeTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
        /// <summary>
        /// Polls the screen count every 750 ms. DisplayWatchTimer_Tick uses it to close or reopen
        /// the output window.
        /// </summary>
        private readonly DispatcherTimer _displayWatchTimer = new() { Interval = TimeSpan.FromMilliseconds(750) };
        private double _titleX = .5, _titleY = .82;
        private double _logoX = .88, _logoY = .10;
        private string _previewRssMode = "Crawl";
        private double _previewRssSpeed = 6;
        private string _previewTitleMode = "Fisso";
        private double _previewSpeed = 6;
        private bool _previewRepeat = true;
        private double _onAirClockX = 0.50;
        private double _onAirClockY = 0.08;
        private string _rssOnAirText = "";
        private int _rssOnAirIndex = -1;
        private double _rssTitleX = .5;
        private double _rssTitleY = .82;
        private readonly DispatcherTimer _rssFixedAdvanceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        private AppSettings _appSettings = new();
        private string _activeRssSourceUrl = "";
        private readonly AudioVuService _audioVu = new();
        private readonly PreviewAudioService _previewAudio = new();
        private readonly Dictionary<int, string> _mediaTriggers = new();
        private TimeSpan _stallLastPos = TimeSpan.MinValue;
        private DateTime _stallSince = DateTime.Now;

        private readonly List<CmTile> _cmTiles = new();
        // Quando la slide corrente è apparsa.
        private DateTime _pptSlideShownAt = DateTime.UtcNow;
        // Quando la pagina PDF corrente è apparsa (regia PDF).
        private DateTime _pdfPageShownAt = DateTime.UtcNow;
        private readonly DateTime _sessionStartedUtc = DateTime.UtcNow;
        // Autosave: confronto per non ri-scrivere a vuoto.
        private string _lastProjectJson = "";
        private List<string> _playlistStudioRefs = new();
        private readonly Dictionary<string, string> _autoBlocks = new();
        private readonly DeckLinkOutputService _deckLink = new();
        private List<string> _detectedCards = new();
        /// <summary>
        /// As an example of the index tracking: if the on-air row sits at index 3 and is deleted,
        /// e.OldStartingIndex is 3, so _programIndex becomes 2 and the row that slid into index 3
        /// comes next. Deleting the on-air row at index 0 gives -1. InitializeComponent must run
        /// first because the handlers below touch named controls.
        /// </summary>
        public MainWindow() { InitializeComponent(); RegiaLogger.Event("UI", "MainWindow inizializzata."); DataContext = this; Playlist.CollectionChanged += (_, _) => QueueThumbnails();
            // _programIndex follows the row on air when rows are moved, cut, pasted or dropped, so NEXT takes the row after it;
            // when it is removed, NEXT takes the row that took its place.
            Playlist.CollectionChanged += (_, e) => { if (_programItem == null) return; int i = Playlist.IndexOf(_programItem); if (i >= 0) _programIndex = i; else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove) _programIndex = e.OldStartingIndex - 1; };
            // The clock, PowerPoint poll and display watch timers start at construction. The
            // preview motion, RSS refresh and fixed RSS advance timers below only get their
            // handlers attached here.
            _clock.Tick += Clock_Tick; _clock.Start();
            _pptPollTimer.Tick += PptPollTimer_Tick; _pptPollTimer.Start();
            _displayWatchTimer.Tick += DisplayWatchTimer_Tick; _displayWatchTimer.Start();
            _previewMotionTimer.Tick += PreviewMotion_Tick;
            _rssRefreshTimer.Tick += async (_, _) => await RefreshRssAsync(); _rssFixedAdvanceTimer.Tick += (_, _) => AdvanceRssOnAir();
            // The preview graphics and the on-air clock are placed again on every canvas resize,
            // so their positions follow the canvas size.
            PreviewGraphicsCanvas.SizeChanged += (_, _) => { ApplyPreviewGraphicPositions(); ApplyOnAirClockPreviewPosition(); };

            // _suppressTitleTextChanged lets code set the text without triggering anything. A real
            // edit while Word formatting is active drops that formatting, clears _wordContent and
            // shows a status message before the title is re-applied.
            TitleInput.TextChanged += (_,_) => { if (_suppressTitleTextChanged) return; if (_titleUsesWordFormatting) { _titleUsesWordFormatting = false; _wordContent = null; WordStatusText.Text = "Titolo manuale: modifica Word disattivata"; } ApplyTitleLive(); };
            TitleSizeInput.TextChanged += (_,_) => ApplyTitleLive();
            // Mode and repeat changes call ApplyTitleLive(true); font, size and speed changes call
            // it without the flag.
            TitleFontCombo.SelectionChanged += (_,_) => ApplyTitleLive(); TitleModeCombo.SelectionChanged += (_,_) => ApplyTitleLive(true); TitleRepeatCombo.SelectionChanged += (_,_) => ApplyTitleLive(true); TitleSpeedSlider.ValueChanged += (_,_) => ApplyTitleLive();
            TitleBoldCheck.Checked += (_,_) => ApplyTitleLive(); TitleBoldCheck.Unchecked += (_,_) => ApplyTitleLive(); TitleUnderlineCheck.Checked += (_,_) => ApplyTitleLive(); TitleUnderlineCheck.Unchecked += (_,_) => ApplyTitleLive();
            TitleShadowEnabledCheck.Checked += (_,_) => ApplyTitleLive(); TitleShadowEnabledCheck.Unchecked += (_,_) => ApplyTitleLive(); TitleShadowSizeSlider.ValueChanged += (_,_) => ApplyTitleLive(); TitleShadowDepthSlider.ValueChanged += (_,_) => ApplyTitleLive(); TitleShadowOpacitySlider.ValueChanged += (_,_) => ApplyTitleLive();
            RssTitleInput.TextChanged += (_,_) => ApplyRssLive(); RssTitleSizeInput.TextChanged += (_,_) => ApplyRssLive();
            RssTitleFontCombo.SelectionChanged += (_,_) => ApplyRssLive(); RssTitleModeCombo.SelectionChanged += (_,_) => ApplyRssLive(true); RssTitleRepeatCombo.SelectionChanged += (_,_) => ApplyRssLive(true); RssTitleBorderStyleCombo.SelectionChanged += (_,_) => ApplyRssLive();
            RssTitleBoldCheck.Checked += (_,_) => ApplyRssLive(); RssTitleBoldCheck.Unchecked += (_,_) => ApplyRssLive(); RssTitleUnderlineCheck.Checked += (_,_) => ApplyRssLive(); RssTitleUnderlineCheck.Unchecked += (_,_) => ApplyRssLive(); RssTitleSpeedSlider.ValueChanged += (_,_) => ApplyRssLive();
            RssTitleShadowEnabledCheck.Checked += (_,_) => ApplyRssLive(); RssTitleShadowEnabledCheck.Unchecked += (_,_) => ApplyRssLive(); RssTitleShadowSizeSlider.ValueChanged += (_,_) => ApplyRssLive(); RssTitleShadowDepthSlider.ValueChanged += (_,_) => ApplyRssLive(); RssTitleShadowOpacitySlider.ValueChanged += (_,_) => ApplyRssLive();
            // The horizontal and vertical position combos go through the preset method, not the
            // live style update.
            RssTitlePositionHCombo.SelectionChanged += (_,_) => ApplyRssPositionPreset(); RssTitlePositionVCombo.SelectionChanged += (_,_) => ApplyRssPositionPreset();
            OnAirClockCheck.Checked += (_, _) => ApplyOnAirClockLive(); OnAirClockCheck.Unchecked += (_, _) => ApplyOnAirClockLive();
            OnAirClockFormatCombo.SelectionChanged += (_, _) => ApplyOnAirClockLive(); OnAirClockSizeSlider.ValueChanged += (_, _) => ApplyOnAirClockLive();
            OnAirClockPositionHCombo.SelectionChanged += (_, _) => ApplyOnAirClockPositionPreset(); OnAirClockPositionVCombo.SelectionChanged += (_, _) => ApplyOnAirClockPositionPreset();
            RssAutoRefreshCheck.Checked += RssAutoRefresh_Checked; RssAutoRefreshCheck.Unchecked += RssAutoRefresh_Checked; RssRefreshIntervalCombo.SelectionChanged += (_, _) => ConfigureRssTimer();
            SourceInitialized += MainWindow_SourceInitialized; Closed += MainWindow_Closed;
            // Settings must be loaded before DemoContent.InstallIfNeeded reads _appSettings. They
            // are saved again only when that call reports true.
            LoadAppSettings();
            if (DemoContent.InstallIfNeeded(_appSettings, PlaylistFolder())) SaveAppSettings();
            // A failure here is logged and construction continues.
            try { RefreshControlMachine(); } catch (Exception ex) { RegiaLogger.Exception("RefreshControlMachine", ex); }
            PopulateOutputScreens();
            PopulateAudioDevices();
            PopulatePreviewAudioDevices();
            _audioVu.LevelsChanged += AudioVu_LevelsChanged;
            _audioVu.DiagnosticsChanged += AudioVu_DiagnosticsChanged;
            // The VU meter starts with the stored device before the window loads. It is started
            // again in Loaded after the settings reach the UI.
            _audioVu.Start(_appSettings.AudioDeviceId);
            _audioVu.SetProgramVolume(_appSettings.ProgramVolume);
            // Runs once the window is shown, in this order: license, background LibVLC preload,
            // extended desktop, an 1800 ms wait, then screen enumeration and output setup. On
            // session restore: outside demo mode, TryResumeSession runs first, and a successful
            // resume skips the default playlist. In demo mode it is never called. The default
            // playlist then loads only when enabled and its file exists, with _applyingDemo set
            // just for that load, and demo playback starts if rows exist.
            Loaded += async (_, _) => {
                StartLicense();
                // VLC: pre-carica la libreria a freddo in background, così il primo play è istantaneo.
                _ = Task.Run(() => {
                    try { var sw = Stopwatch.StartNew(); LiveSourcePlayer.EnsureLib(); RegiaLogger.Event("VIDEO", $"LibVLC pronto in {sw.ElapsedMilliseconds} ms."); }
                    catch (Exception ex) { RegiaLogger.Error("LibVLC non inizializzato: " + ex.Message); }
                });
                EnsureExtendedDesktop();
                // Gives Windows time to apply the extend request before the screens are enumerated
                // again.
                await Task.Delay(1800);
                PopulateOutputScreens();
                CheckOutput();
                // Con almeno due schermi l'output predefinito è il secondo monitor.
                if (WinForms.Screen.AllScreens.Length >= 2 && _appSettings.OutputScreenIndex < 1) _appSettings.OutputScreenIndex = 1;
                // AppSettings.Current is published only after the settings reach the UI. The
                // output window opens only when at least two screens exist.
                ApplyAppSettingsToUi(); PopulateOutputScreens(); AppSettings.Current = _appSettings; BuildFoldersUi(); UpdatePreviewMonitor(); if (WinForms.Screen.AllScreens.Length >= 2) EnsureOutput(); else SetOutputUnavailableState();
                _audioVu.Start(_appSettings.AudioDeviceId);
                _audioVu.SetProgramVolume(_appSettings.ProgramVolume);
                LogoKeyToleranceText.Text = $"{LogoKeyToleranceSlider.Value:0}%"; LogoKeySoftnessText.Text = $"{LogoKeySoftnessSlider.Value:0}%"; UpdateLogoKeyUi(); ApplyTitleLive(); ApplyRssLive(); ApplyOnAirClockLive();
                // Sessione: ripristina lo stato dell'ultima chiusura (se c'è); altrimenti
                // carica la playlist predefinita se configurata.
                // In DEMO la playlist precedente non deve riapparire. Si ricrea la demo e si lancia subito.
                if (!(!_appSettings.DemoMode && TryResumeSession()) &&
                    _appSettings.LoadDefaultPlaylistAtStartup &&
                    File.Exists(_appSettings.DefaultPlaylistPath)) { _applyingDemo = _appSettings.DemoMode; LoadPlaylistProject(_appSettings.DefaultPlaylistPath, false); _applyingDemo = false; if (_appSettings.DemoMode && Playlist.Count > 0) StartDemoPlayback(); }
                // Autosave starts after the session or default playlist is in place, so the first
                // snapshot reflects the loaded state.
                StartSessionAutosave();
                QueueThumbnails(); };
        }

        private void AudioVu_DiagnosticsChanged(string text) { }
        /// <summary>
        /// Skips a zero handle and does not call the native function with it.
        /// </summary>
        private static void NativeSetForegroundWindow(nint hwnd) { if (hwnd != IntPtr.Zero) SetForegroundWindow(hwnd); }

        /// <summary>
        /// Marshals to the UI thread with BeginInvoke, so the levels can arrive from any thread.
        /// The readout uses the louder channel: a peak of 0.5 gives 20·log10(0.5) ≈ -6.0 dB, and
        /// 1.0 gives 0.0 dB. At or below 0.0001 it shows -∞ dB, and the Math.Max floor keeps Log10
        /// finite.
        /// </summary>
        private void AudioVu_LevelsChanged(double left, double right)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (VuLeftBar != null) VuLeftBar.Value = left;
                if (VuRightBar != null) VuRightBar.Value = right;
                var peak = Math.Max(left, right);
                if (VuDbText != null) VuDbText.Text = peak <= 0.0001 ? "-∞ dB" : $"{(20 * Math.Log10(Math.Max(0.0001, peak))):0.0} dB";
            });
        }

        /// <summary>
        /// Press and release bracket a fader drag on the audio service, around the ValueChanged
        /// updates in between.
        /// </summary>
        private void ProgramVolumeSlider_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => _audioVu.BeginProgramFaderChange();
        private void ProgramVolumeSlider_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => _audioVu.EndProgramFaderChange();

        /// <summary>
        /// Ignored while settings load or before the window is loaded, so setting the saved value
        /// does not write it back. The value is clamped to 0–1 and shown as a percentage (0.75
        /// shows "75%"). It then goes to the output window, the VU service and the settings file on
        /// every change.
        /// </summary>
        private void ProgramVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loadingSettings || !IsLoaded) return;
            var v = Math.Clamp(e.NewValue, 0, 1);
            _appSettings.ProgramVolume = v;
            ProgramVolumeText.Text = $"{v * 100:0}%";
            if (_output != null) _output.Volume = v;
            _audioVu.SetProgramVolume(v);
            SaveAppSettings();
        }

        /// <summary>
        /// Mirrors into the bottom slider. Its handler sets this slider back to the same value, and
        /// the echo stops there because WPF raises ValueChanged only when the value actually
        /// changes.
        /// </summary>
        private void PreviewVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loadingSettings || !IsLoaded) return;
            var v = Math.Clamp(e.NewValue, 0, 1);
            _appSettings.PreviewVolume = v;
            PreviewVolumeText.Text = $"{v * 100:0}%";
            PreviewVolumeSliderBottom.Value = v;
            _previewAudio.Volume = v;
            SaveAppSettings();
        }

        /// <summary>
        /// Twin of PreviewVolumeSlider_ValueChanged. Both sliders write the same PreviewVolume
        /// setting and keep each other in step.
        /// </summary>
        private void PreviewVolumeSliderBottom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loadingSettings || !IsLoaded) return;
            var v = Math.Clamp(e.NewValue, 0, 1);
            _appSettings.PreviewVolume = v;
            PreviewVolumeText.Text = $"{v * 100:0}%";
            PreviewVolumeSlider.Value = v;
            _previewAudio.Volume = v;
            SaveAppSettings();
        }

        /// <summary>
        /// Acts only with fewer than two screens. It asks Windows to extend the desktop, waits at
        /// most 4 s for the process, and swallows any failure so startup continues.
        /// </summary>
        private void EnsureExtendedDesktop()
        {
            try
            {
                if (WinForms.Screen.AllScreens.Length >= 2) return;
                var psi = new ProcessStartInfo { FileName = "DisplaySwitch.exe", Arguments = "/extend", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true };
                using var p = Process.Start(psi);
                p?.WaitForExit(4000);
            }
            catch { }
        }

        /// <summary>
        /// The HWND exists only from SourceInitialized on, so the hook and hotkey are registered
        /// here. Modifier 7 combines Alt (1), Control (2) and Shift (4) with VK_Q.
        /// </summary>
        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                _hotkeySource = (HwndSource)PresentationSource.FromVisual(this);
                _hotkeySource.AddHook(WndProcHotkey);
                RegisterHotKey(_hotkeySource.Handle, HOTKEY_ID_EMERGENCY_EXIT, 7u /* ALT | CONTROL | SHIFT */, VK_Q);
            }
            catch { }
        }

        /// <summary>
        /// Only the emergency hotkey id is marked handled. The return value is zero in every case.
        /// </summary>
        private IntPtr WndProcHotkey(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID_EMERGENCY_EXIT)
            {
                handled = true;
                EmergencyExit();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Each close is wrapped on its own so one failure does not skip the rest. If closing the
        /// main window throws, Environment.Exit(0) ends the process.
        /// </summary>
        private void EmergencyExit()
        {
            try { _output?.ClosePresentationPlayer(); } catch { }
            try { _output?.Close(); } catch { }
            _output = null;
            try { Close(); } catch { Environment.Exit(0); }
        }

        /// <summary>
        /// The session is saved first, while the playlist and output state are still intact. The
        /// preview, PowerPoint engine and output are stopped next, then the hotkey is released and
        /// the services are disposed.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            try { AutoSaveSession(); } catch { }                  // salva lo stato prima di uscire
            try { StopPreviewLive(); } catch { }
            try { _output?.ShutdownPowerPointWarmEngine(); } catch { }
            try { _output?.Close(); } catch { }                  // the output has no owner: it would keep the program running
            try { if (_hotkeySource != null) { UnregisterHotKey(_hotkeySource.Handle, HOTKEY_ID_EMERGENCY_EXIT); _hotkeySource.RemoveHook(WndProcHotkey); } } catch { }
            _displayWatchTimer.Stop();
            _stream.Stop();
            _audioVu.Dispose();
            _previewAudio.Dispose();
        }

        /// <summary>
        /// Only reports a missing second monitor; opening the output is left to the Loaded handler
        /// and the display watch.
        /// </summary>
        private void CheckOutput()
        {
            if (WinForms.Screen.AllScreens.Length < 2)
            {
                SetOutputUnavailableState();
            }
        }

        private void SetOutputUnavailableState()
        {
            if (ProgramText != null) ProgramText.Text = "OUTPUT NON DISPONIBILE — collega il monitor 2";
        }

        /// <summary>
        /// With fewer than two screens, the output window is closed and set to null. Otherwise a
        /// missing output is reopened on FindOutputScreen's result, and the stored index is
        /// replaced by that screen's actual position. For example, a stored 1 becomes 2 if the
        /// matching screen is now third in AllScreens.
        /// </summary>
        private void DisplayWatchTimer_Tick(object sender, EventArgs e)
        {
            if (!IsLoaded) return;
            // Se il secondo monitor sparisce, chiude la finestra di uscita.
            if (WinForms.Screen.AllScreens.Length < 2)
            {
                if (_output != null) { try { _output.Close(); } catch { } _output = null; }
                SetOutputUnavailableState();
                return;
            }
            // Con il secondo monitor presente, la finestra di uscita si riapre da sola.
            if (_output == null)
            {
                var found = FindOutputScreen(_appSettings.OutputScreenIndex);
                if (found != null)
                {
                    _appSettings.OutputScreenIndex = Array.IndexOf(WinForms.Screen.AllScreens, found);
                    PopulateOutputScreens();
                    EnsureOutput();
                }
            }
        }

        /// <summary>
        /// The dialog starts in MediaFolder only when that folder exists. Every chosen file that
        /// still exists goes through AddItem, and the first row is selected if nothing was
        /// selected.
        /// </summary>
        internal void AddFiles_Click(object s,RoutedEventArgs e)
        { var d=new OpenFileDialog{Multiselect=true,InitialDirectory=!string.IsNullOrWhiteSpace(_appSettings.MediaFolder)&&Directory.Exists(_appSettings.MediaFolder)?_appSettings.MediaFolder:"",Filter="Media|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.m4v;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.mp3;*.wav;*.aac;*.flac;*.m4a;*.ppt;*.pptx;*.pps;*.ppsx;*.pptm;*.odp;*.otp;*.sxi;*.cg;*.pdf;*.tif;*.tiff;*.ico|Presentazioni Office|*.ppt;*.pptx;*.pps;*.ppsx;*.pptm|Presentazioni OpenOffice/LibreOffice|*.odp;*.otp;*.sxi|CG|*.cg|PDF|*.pdf|Immagini|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff;*.ico|Tutti i file|*.*" }; if(d.ShowDialog()==true)foreach(var f in d.FileNames) { if(File.Exists(f))AddItem(f); }; if(Playlist.Count>0&&PlaylistView.SelectedIndex<0)PlaylistView.SelectedIndex=0; }
        /// <summary>
        /// Presentations become PowerPoint-type rows with duration "MANUALE", slide 1, layer 1 and
        /// their own path as presentation source. Everything else gets the type from
        /// MediaItem.Detect and that type's default layer.
        /// </summary>
        private void AddItem(string f) { if(!PresentationService.IsPresentation(f)){var t=MediaItem.Detect(f);Playlist.Add(new MediaItem{FilePath=f,Type=t,Layer=MediaItem.DefaultLayer(t)});return;} Playlist.Add(new MediaItem{FilePath=f,DisplayName=Path.GetFileName(f),Type=MediaType.PowerPoint,DurationText="MANUALE",PresentationSourcePath=f,SlideIndex=1,Layer=1}); }
        /// <summary>
        /// Accepts only file drops and handles them like AddFiles_Click. Row reordering within the
        /// grid is handled by PlaylistView_Drop.
        /// </summary>
        private void Window_Drop(object s,DragEventArgs e) { if(!e.Data.GetDataPresent(DataFormats.FileDrop))return; foreach(var f in(string[])e.Data.GetData(DataFormats.FileDrop)) { if(File.Exists(f))AddItem(f); }; if(Playlist.Count>0&&PlaylistView.SelectedIndex<0)PlaylistView.SelectedIndex=0; }
        /// <summary>
        /// PDF info is ensured before the preview and the per-item panels load. Items.Refresh then
        /// redraws the rows.
        /// </summary>
        private void Playlist_SelectionChanged(object s,SelectionChangedEventArgs e) { (PlaylistView.SelectedItem as MediaItem)?.EnsurePdfInfo(); PreviewSelected(); LoadPptUi(); LoadItemFormatUi(); PlaylistView.Items.Refresh(); }
        private void Playlist_DoubleClick(object s,System.Windows.Input.MouseButtonEventArgs e) { PreviewSelected(); }
        /// <summary>
        /// Stores the pressed row and position. A drag starts only later, in PreviewMouseMove.
        /// </summary>
        private void PlaylistView_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
            _playlistDragItem = row?.Item as MediaItem;
            _playlistDragStart = e.GetPosition(PlaylistView);
        }
        /// <summary>
        /// The drag starts once either axis passes the system threshold. The stored item is cleared
        /// before the blocking DoDragDrop call, so one press starts at most one drag.
        /// </summary>
        private void PlaylistView_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_playlistDragItem == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var moved = e.GetPosition(PlaylistView) - _playlistDragStart;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var item = _playlistDragItem;
            _playlistDragItem = null;
            DragDrop.DoDragDrop(PlaylistView, item, DragDropEffects.Move);
        }
        /// <summary>A row dropped on another row takes its place; files go on to Window_Drop.</summary>
        private void PlaylistView_Drop(object sender, DragEventArgs e)
        {
            // Only a MediaItem dropped onto another row is handled. Moving from index 1 to 4
            // places the item at 4 and shifts rows 2–4 up by one, and the resulting
            // CollectionChanged keeps _programIndex on the on-air row.
            if (e.Data.GetData(typeof(MediaItem)) is not MediaItem item || FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is not MediaItem target) return;
            Playlist.Move(Playlist.IndexOf(item), Playlist.IndexOf(target));
            // Reselects the moved row, which also raises Playlist_SelectionChanged and refreshes
            // the preview.
            PlaylistView.SelectedItem = item;
        }
        
    }
}
