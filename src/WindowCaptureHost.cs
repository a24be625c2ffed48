/*
 * Copies another program's top-level window into a WPF bitmap at up to 25 frames a second. Open
 * starts a background loop that, about every 40 ms, has the window paint itself into a GDI+ bitmap
 * through PrintWindow, copies the pixels out and queues one update on the dispatcher captured at
 * construction. Only one update may wait at a time, and _bmp is touched only inside that update.
 * Dispose just raises _stopped, which ends the loop and makes any queued update do nothing.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SeldaNex;

// Finestre di altri programmi da mettere in onda: PrintWindow copia il contenuto della finestra
// (anche se coperta da altre, non se ridotta a icona) in una WriteableBitmap, 25 volte al secondo.
public sealed class WindowCaptureHost : IDisposable
{
    internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);
    [StructLayout(LayoutKind.Sequential)] internal struct RECT { public int Left, Top, Right, Bottom; }
    private const uint PW_RENDERFULLCONTENT = 2;

    /// <summary>
    /// Read when the constructor runs inside Open, so bitmaps are created and Frame is raised on
    /// the thread that called Open.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private readonly string _title;
    private readonly IntPtr _hwnd;
    /// <summary>
    /// Both are read by the capture loop and written from other threads, hence volatile; _pending
    /// is raised before an update is queued and cleared when it runs, so captures are skipped while
    /// the UI is behind.
    /// </summary>
    private volatile bool _stopped, _pending;
    private WriteableBitmap? _bmp;
    // Nuova bitmap (primo fotogramma o finestra ridimensionata), sul thread della UI; poi e' aggiornata sul posto.
    public event Action<WriteableBitmap>? Frame;

    private WindowCaptureHost(string title, IntPtr hwnd) { _title = title; _hwnd = hwnd; }

    // La prima finestra visibile il cui titolo contiene il testo (maiuscole indifferenti); null se nessuna.
    public static WindowCaptureHost? Open(string titleFragment)
    {
        IntPtr hwnd = Find(titleFragment);
        if (hwnd == IntPtr.Zero) return null;
        // The fragment becomes the title shown in logged warnings.
        return Open(hwnd, titleFragment);
    }

    // Una finestra nota (la proiezione di PowerPoint): chiusa, non si cerca altro.
    public static WindowCaptureHost Open(IntPtr hwnd, string title = "")
    {
        var host = new WindowCaptureHost(title, hwnd);
        // The returned task is not kept; the loop stops only through _stopped.
        Task.Run(host.Loop);
        return host;
    }

    /// <summary>
    /// With no match FirstOrDefault yields a default tuple whose Hwnd is IntPtr.Zero, which Open
    /// reads as not found.
    /// </summary>
    private static IntPtr Find(string fragment) => Windows().FirstOrDefault(w => w.Title.Contains(fragment.Trim(), StringComparison.OrdinalIgnoreCase)).Hwnd;

    private async Task Loop()
    {
        // A failure repeating every 40 ms is logged once, until a different message appears.
        string lastError = "";
        while (!_stopped)
        {
            try
            {
                // A minimized window, or one 1 pixel or less wide or high, is skipped and the last
                // frame stays shown; Left 100 and Right 900 give w 800.
                if (!_pending && _hwnd != IntPtr.Zero && !IsIconic(_hwnd) && GetWindowRect(_hwnd, out var r) && r.Right - r.Left > 1 && r.Bottom - r.Top > 1)
                {
                    int w = r.Right - r.Left, h = r.Bottom - r.Top;
                    // Format32bppRgb stores bytes as blue, green, red, unused, the same layout as
                    // WPF's Bgr32, so rows pass to WritePixels unchanged.
                    using var gdi = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    using (var g = System.Drawing.Graphics.FromImage(gdi))
                    {
                        IntPtr hdc = g.GetHdc();
                        try { PrintWindow(_hwnd, hdc, PW_RENDERFULLCONTENT); } finally { g.ReleaseHdc(hdc); }
                    }
                    var data = gdi.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, gdi.PixelFormat);
                    // The pixels go into a managed array because the GDI+ bitmap is unlocked and
                    // disposed before the dispatcher runs the update.
                    var pixels = new byte[data.Stride * h];
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    int stride = data.Stride;
                    gdi.UnlockBits(data);
                    _pending = true;
                    _ = _ui.BeginInvoke(() =>
                    {
                        _pending = false;
                        if (_stopped) return;
                        // A new bitmap is made only for the first frame or a size change, and
                        // Frame fires only then; later frames overwrite it in place.
                        bool fresh = _bmp == null || _bmp.PixelWidth != w || _bmp.PixelHeight != h;
                        if (fresh) _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                        _bmp!.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
                        if (fresh) Frame?.Invoke(_bmp);
                    });
                }
            }
            catch (Exception ex) { if (ex.Message != lastError) RegiaLogger.Warn("Finestra \"" + _title + "\": " + (lastError = ex.Message)); }
            await Task.Delay(40);
        }
    }

    public void Dispose() => _stopped = true;

    // Titoli delle finestre principali visibili e con un titolo.
    public static List<string> ListWindows() => Windows().Select(w => w.Title).ToList();

    private static List<(IntPtr Hwnd, string Title)> Windows()
    {
        var windows = new List<(IntPtr, string)>();
        // Returning true keeps the enumeration going over every window; untitled or invisible ones
        // are simply left out.
        EnumWindows((hWnd, _) =>
        {
            int length = GetWindowTextLength(hWnd);
            if (length == 0 || !IsWindowVisible(hWnd)) return true;
            // The extra character leaves room for the terminating null GetWindowText writes.
            var sb = new StringBuilder(length + 1);
            GetWindowText(hWnd, sb, sb.Capacity);
            if (!string.IsNullOrWhiteSpace(sb.ToString())) windows.Add((hWnd, sb.ToString()));
            return true;
        }, IntPtr.Zero);
        return windows;
    }
}
