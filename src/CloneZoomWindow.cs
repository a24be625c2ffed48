using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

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
        _image.MouseLeftButtonDown += (_, e) => { if (TryPoint(e, out var x, out var y)) click(x, y); };
        _image.MouseWheel += (_, e) => { if (TryPoint(e, out var x, out var y)) { wheel(x, y, -e.Delta); e.Handled = true; } };
    }

    public void SetFrame(ImageSource frame) => _image.Source = frame;

    // Punto del fotogramma in coordinate 0..1, tolte le bande nere di Stretch=Uniform.
    private bool TryPoint(MouseEventArgs e, out double nx, out double ny)
    {
        nx = ny = 0;
        if (_image.Source is not BitmapSource frame || _image.ActualWidth < 1 || _image.ActualHeight < 1) return false;
        var pos = e.GetPosition(_image);
        double boxW = _image.ActualWidth, boxH = _image.ActualHeight, aspect = (double)frame.PixelWidth / frame.PixelHeight;
        double drawW = boxW / boxH > aspect ? boxH * aspect : boxW, drawH = boxW / boxH > aspect ? boxH : boxW / aspect;
        nx = (pos.X - (boxW - drawW) / 2) / drawW;
        ny = (pos.Y - (boxH - drawH) / 2) / drawH;
        return nx >= 0 && nx <= 1 && ny >= 0 && ny <= 1;
    }
}
