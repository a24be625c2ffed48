using System.Windows;
using System.Windows.Media;

namespace SeldaNex;

/// <summary>Monitor extra: replica dal vivo, a tutto schermo, l'anteprima della regia. Posizione e misure le decide chi la apre.</summary>
public sealed class PreviewMonitorWindow : Window
{
    public PreviewMonitorWindow(Visual source)
    {
        Title = "Monitor extra";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = Brushes.Black;
        Content = new System.Windows.Controls.Border { Background = new VisualBrush(source) { Stretch = Stretch.Uniform } };
    }
}
