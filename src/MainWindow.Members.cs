using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace SeldaNex;

public partial class MainWindow
{
    private OutputWindow? _output;
    private MediaItem? _previewItem, _programItem, _playlistDragItem;
    private LivePreviewBox? _previewLive;
    private StudioWindow? _studioWindow;
    private LiveLibraryWindow? _liveLibrary;
    private WebLibraryWindow? _webLibrary;
    private PlaylistEditorWindow? _playlistEditor;
    private RssEditorWindow? _rssEditor;
    private PreviewMonitorWindow? _previewMonitor;
    private CloneZoomWindow? _cloneZoom;
    private DispatcherTimer? _sessionTimer;
    private WordDocumentContent? _wordContent;
    private HwndSource? _hotkeySource;
    private string _logoPath = "";
    private BitmapSource? _logoOriginalSource;
    private int _stallItemId, _pdfPage, _resumeSlide, _pptEndedPolls, _lastPolledSlide;
    private DateTime _imageEnd;
    private Point _previewDragStart, _playlistDragStart;
    private double _previewRssX, _previewRssY, _previewTitleX, _previewTitleY;
    private bool _rssOnAir, _sessionOnAir, _sessionWasResume, _stallLogged, _thumbWorkerRunning, _demoActive, _applyingDemo,
        _detectDone, _logoPickColorMode, _logoKeyReapplyGuard, _pptFrozen, _loadingPptUi, _loadingSettings,
        _livePrerollAttempted, _pptPrerollAttempted, _pdfPrefetchDone, _previewRssRepeat, _previewTitleVisible,
        _previewRssVisible, _previewLogoVisible, _previewOnAirClockVisible, _previewTitleDragging, _previewRssDragging,
        _previewLogoDragging, _previewOnAirClockDragging, _suppressTitleTextChanged, _titleUsesWordFormatting, _deckLinkUiReady;
    private Action<BitmapSource>? _webFrameHandler;
    private Action<string>? _webStatusHandler;

    // Pre-roll of the next PowerPoint deck, and the anti-loop window of the session resume.
    private const double PptStageLeadSeconds = 10;
    private const int WM_HOTKEY = 0x0312, HOTKEY_ID_EMERGENCY_EXIT = 0x5E1D;
    private const uint VK_Q = 0x51;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>The screen at the index, else the first non-primary one; null without one.</summary>
    private static WinForms.Screen? FindOutputScreen(int index)
    {
        var screens = WinForms.Screen.AllScreens;
        // An index out of range, including -1, falls back to the first non-primary screen. With a
        // single screen the result is null.
        return index >= 0 && index < screens.Length ? screens[index] : screens.FirstOrDefault(s => !s.Primary);
    }

    private static T? FindVisualParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T)
            d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    internal static string FormatTimeSpan(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm\\:ss}" : t.ToString("mm\\:ss");

    /// <summary>Cues the selected row: videos in PreviewVideo at mark-in, live and web rows in a LivePreviewBox.</summary>
    private void PreviewSelected()
    {
        var item = PlaylistView.SelectedItem as MediaItem;
        _previewItem = item;
        // The preview audio and any live preview stop even when nothing is selected.
        _previewAudio.Stop();
        StopPreviewLive();
        if (item?.Type == MediaType.Video && File.Exists(item.FilePath))
        {
            PreviewVideo.Source = new Uri(item.FilePath);
            PreviewVideo.Visibility = Visibility.Visible;
            // The video is loaded paused. PreviewVideo_MediaOpened moves it to mark-in once the
            // length is known. A negative mark-in is shown as 0.
            PreviewVideo.Pause();
            PreviewSeekSlider.Value = Math.Max(0, item.MarkInSeconds);
            PreviewTimeText.Text = FormatTimeSpan(TimeSpan.FromSeconds(PreviewSeekSlider.Value)) + " / --:--";
            PreviewText.Text = item.Name;
            return;
        }
        if (PreviewVideo.Source != null) { PreviewVideo.Stop(); PreviewVideo.Source = null; }
        PreviewVideo.Visibility = Visibility.Collapsed;
        PreviewTimeText.Text = "00:00 / 00:00";
        PreviewText.Text = item?.Name ?? "Seleziona un contenuto";
        if (item?.Type is MediaType.LiveSource or MediaType.WebPage)
        {
            PreviewText.Text = "";
            // The new box goes right after the first child of the preview grid.
            _previewLive = new LivePreviewBox();
            ((Grid)PreviewBox.Child).Children.Insert(1, _previewLive);
            _previewLive.Offer(item);
        }
    }

    /// <summary>Once the video is open: the seek bar's length and the cue at mark-in.</summary>
    private void PreviewVideo_MediaOpened(object sender, RoutedEventArgs e)
    {
        // With no known length, the slider's maximum and the cue stay as they were.
        if (!PreviewVideo.NaturalDuration.HasTimeSpan) return;
        PreviewSeekSlider.Maximum = PreviewVideo.NaturalDuration.TimeSpan.TotalSeconds;
        PreviewVideo.Position = TimeSpan.FromSeconds(Math.Max(0, _previewItem?.MarkInSeconds ?? 0));
        PreviewTimeText.Text = FormatTimeSpan(PreviewVideo.Position) + " / " + FormatTimeSpan(PreviewVideo.NaturalDuration.TimeSpan);
    }

    private void PreviewSeek_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (PreviewVideo.Source == null) return;
        PreviewVideo.Position = TimeSpan.FromSeconds(PreviewSeekSlider.Value);
        _previewAudio.Seek(PreviewVideo.Position);
    }

    /// <summary>Stops and removes the live preview, freeing a capture card for the output.</summary>
    private void StopPreviewLive()
    {
        if (_previewLive == null) return;
        _previewLive.Stop("");
        ((Grid)PreviewBox.Child).Children.Remove(_previewLive);
        _previewLive = null;
    }

    private void PreviousProgram()
    {
        // At row 0 the selection wraps to the last row only with loop on. With nothing on air (-1)
        // nothing happens.
        if (_programIndex > 0) { PlaylistView.SelectedIndex = _programIndex - 1; StartProgram(_programIndex - 1); }
        else if (_programIndex == 0 && PlaylistLoopCheck.IsChecked == true && Playlist.Count > 0) { PlaylistView.SelectedIndex = Playlist.Count - 1; StartProgram(Playlist.Count - 1); }
    }

    /// <summary>A resumed session's slide once, then the row's own start slide.</summary>
    private int TakeStartSlide(MediaItem item)
    {
        // _resumeSlide is used once and then cleared. A SlideIndex of 0 or less gives slide 1.
        var slide = _resumeSlide > 0 ? _resumeSlide : Math.Max(1, item.SlideIndex);
        _resumeSlide = 0;
        return slide;
    }
}
