/*
 * Models one playlist entry for System.Text.Json; members marked JsonIgnore are derived or
 * runtime-only and are not saved. Only DurationText and Thumb raise PropertyChanged, so only those
 * refresh bound views when set. Detect picks a MediaType from the file extension. DefaultLayer
 * gives each type its starting layer. EnsurePdfInfo counts a PDF's pages once per path, and
 * IsPagedPdf, IsPagedDoc and IsHoldItem decide how the control desk treats the entry.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace SeldaNex;

// Una voce della playlist: file, pagina web, sorgente live o finestra, con il suo formato in onda.
public sealed class MediaItem : INotifyPropertyChanged
{
    private static readonly string[] VideoExt = { ".mp4", ".mov", ".mkv", ".avi", ".wmv", ".m4v" };
    /// <summary>
    /// .pdf is in the image list, so a PDF is detected as Image; IsPdf and IsPagedPdf then mark it
    /// as paged.
    /// </summary>
    private static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".tif", ".tiff", ".ico", ".pdf" };
    private static readonly string[] AudioExt = { ".mp3", ".wav", ".aac", ".flac", ".m4a" };
    private string _durationText = "--:--";
    private object? _thumb;
    /// <summary>
    /// Holds the path last passed to PdfRenderer.PageCount; changing FilePath makes EnsurePdfInfo
    /// count again.
    /// </summary>
    private string _pdfInfoPath = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public MediaType Type { get; set; }
    public string FilePath { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// A blank DisplayName falls back to the file name, extension included.
    /// </summary>
    public string Name => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Path.GetFileName(FilePath);
    public string DurationText { get => _durationText; set { _durationText = value; Changed(); } }
    /// <summary>
    /// Display time in seconds; SetImageDuration accepts 0 only for hold items.
    /// </summary>
    public double ImageDuration { get; set; } = 10;
    public int Layer { get; set; }
    public int SlideIndex { get; set; }
    public string PresentationSourcePath { get; set; } = "";
    public double PptAutoSeconds { get; set; }
    public int PdfPageCount { get; set; }
    public double MarkInSeconds { get; set; }
    public double MarkOutSeconds { get; set; }
    public double FadeInSeconds { get; set; }
    public double FadeOutSeconds { get; set; }
    public string TransitionType { get; set; } = "";
    public double TransitionSeconds { get; set; } = 1;
    public List<string> StudioRefs { get; set; } = [];
    public string SourceKind { get; set; } = "";
    public string SourceUser { get; set; } = "";
    public string SourcePassword { get; set; } = "";
    public string CaptureVideoDevice { get; set; } = "";
    public string CaptureAudioDevice { get; set; } = "";
    public string CaptureSize { get; set; } = "";
    public int NetworkCachingMs { get; set; }
    public double WebRefreshSeconds { get; set; }
    public bool WebVideoOnly { get; set; }

    // Miniatura (ShellThumbnail.Get), caricata dopo sul thread della UI: non si salva.
    [JsonIgnore] public object? Thumb { get => _thumb; set { _thumb = value; Changed(); } }
    [JsonIgnore] public bool ThumbRequested { get; set; }

    [JsonIgnore] public bool IsPdf => FilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A single-page PDF is not paged and is handled like an image.
    /// </summary>
    [JsonIgnore] public bool IsPagedPdf => IsPdf && PdfPageCount > 1;
    [JsonIgnore] public bool IsPresentationItem => Type == MediaType.PowerPoint || !string.IsNullOrWhiteSpace(PresentationSourcePath);
    [JsonIgnore] public bool IsPagedDoc => IsPresentationItem || IsPagedPdf;
    [JsonIgnore] public bool IsHoldItem => Type is MediaType.LiveSource or MediaType.WebPage or MediaType.WindowCapture;
    /// <summary>
    /// With in 5 and out 3, or with out 0, there is no mark out.
    /// </summary>
    [JsonIgnore] public bool HasMarkOut => MarkOutSeconds > 0 && MarkOutSeconds > MarkInSeconds;

    public static MediaType Detect(string path)
    {
        // GetExtension keeps the dot, and lowercasing lets ".MP4" match; a path with no extension
        // ends as Unknown.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (VideoExt.Contains(ext)) return MediaType.Video;
        if (ImageExt.Contains(ext)) return MediaType.Image;
        if (AudioExt.Contains(ext)) return MediaType.Audio;
        return ext == ".cg" ? MediaType.CG : MediaType.Unknown;
    }

    /// <summary>
    /// PowerPoint starts on layer 1, CG on layer 2, and every other type on layer 0.
    /// </summary>
    public static int DefaultLayer(MediaType type) => type switch { MediaType.PowerPoint => 1, MediaType.CG => 2, _ => 0 };

    // Conta le pagine di un PDF una volta sola per percorso; un file illeggibile resta a 0.
    public void EnsurePdfInfo()
    {
        // Returns at once for non-PDFs and when this path has already been counted.
        if (!IsPdf || _pdfInfoPath == FilePath) return;
        _pdfInfoPath = FilePath;
        PdfPageCount = PdfRenderer.PageCount(FilePath);
    }

    /// <summary>
    /// CallerMemberName fills in the property's name, so DurationText and Thumb each report
    /// themselves.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
