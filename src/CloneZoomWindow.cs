using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex;

// Il clone in onda (pagina web o finestra) ingrandito: clic e rotella arrivano alla pagina.
public sealed class CloneZoomWindow : Window
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform };

    public CloneZoomWindow(string name, Action<double, double> click, Action<double, double, double> wheel)
    {
        Title = "INGRANDITO — " + name;
        Width = 1280; Height = 760; MinWidth = 480; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.Black;
        Content = _image;
        _image.MouseLeftButtonDown += (_, e) => { if (MainWindow.TryWebPoint(_image, e, out var x, out var y)) click(x, y); };
        _image.MouseWheel += (_, e) => { if (MainWindow.TryWebPoint(_image, e, out var x, out var y)) { wheel(x, y, -e.Delta); e.Handled = true; } };
    }

    public void SetFrame(ImageSource frame) => _image.Source = frame;
}
