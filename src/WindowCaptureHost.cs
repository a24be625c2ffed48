using System.Runtime.InteropServices;
using System.Text;

namespace SeldaNex;

// Finestre di altri programmi da mettere in onda.
public sealed class WindowCaptureHost
{
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    // Titoli delle finestre principali visibili e con un titolo.
    public static List<string> ListWindows()
    {
        var titles = new List<string>();
        EnumWindows((hWnd, _) =>
        {
            int length = GetWindowTextLength(hWnd);
            if (length == 0 || !IsWindowVisible(hWnd)) return true;
            var sb = new StringBuilder(length + 1);
            GetWindowText(hWnd, sb, sb.Capacity);
            if (!string.IsNullOrWhiteSpace(sb.ToString())) titles.Add(sb.ToString());
            return true;
        }, IntPtr.Zero);
        return titles;
    }
}
