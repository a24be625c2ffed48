using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex;

// Anteprima di prova di una sorgente live o pagina web, senza audio: stream e schede con LibVLC
// (LiveSourcePlayer), webcam da pagina e pagine web con WebCloneHost. Parte solo a richiesta.
public sealed class LivePreviewBox : Border
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _message = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10) };
    private readonly Button _show = new() { Content = "▶  MOSTRA ANTEPRIMA", ToolTip = "Avvia l'anteprima della sorgente live (non parte da sola per non rallentare il programma)", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10), Padding = new Thickness(10, 5, 10, 5), Visibility = Visibility.Collapsed };
    private LiveSourcePlayer.Session? _live;
    private WebCloneHost? _web;
    private MediaItem? _offered;

    public LivePreviewBox()
    {
        Background = Brushes.Black;
        var grid = new Grid();
        grid.Children.Add(_image);
        grid.Children.Add(_message);
        grid.Children.Add(_show);
        Child = grid;
        _show.Click += (_, _) => { if (_offered != null) Start(_offered); };
    }

    // Mostra la voce pronta, con il pulsante per avviarla.
    public void Offer(MediaItem item)
    {
        Stop(item.Name);
        _offered = item;
        _show.Visibility = Visibility.Visible;
    }

    public void Start(MediaItem item)
    {
        Release();
        _show.Visibility = Visibility.Collapsed;
        try
        {
            if (item.Type == MediaType.WebPage || LiveSourcePlayer.IsWeb(item))
            {
                var uri = LiveSourcePlayer.PageUri(item.FilePath);
                bool videoOnly = item.WebVideoOnly || LiveSourcePlayer.IsWeb(item);
                var web = _web = new WebCloneHost { StartMuted = true };
                web.Frame += bmp => { if (web != _web) return; _image.Source = bmp; _message.Text = ""; };
                web.Error += m => { if (web == _web) _message.Text = "Anteprima non riuscita: " + m; };
                _message.Text = videoOnly ? "Caricamento pagina webcam… (solo video)" : "ANTEPRIMA WEB: " + uri.AbsoluteUri;
                _ = OpenWebAsync(web, uri, videoOnly);
                return;
            }
            var live = _live = new LiveSourcePlayer.Session(item, item.FilePath, noAudio: true);
            live.Picture += bmp => _image.Source = bmp;
            live.Playing += () => _message.Text = "";
            live.Failed += error => _message.Text = "Anteprima non riuscita: " + error;
            _message.Text = "Connessione a " + (LiveSourcePlayer.IsCapture(item) ? (string.IsNullOrWhiteSpace(item.CaptureVideoDevice) ? "dispositivo predefinito" : item.CaptureVideoDevice) : item.FilePath) + "…";
        }
        catch (Exception ex)
        {
            RegiaLogger.Exception("LivePreviewBox.Start", ex);
            Stop("Anteprima non riuscita: " + ex.Message);
        }
    }

    private async Task OpenWebAsync(WebCloneHost web, Uri uri, bool videoOnly)
    {
        try { await web.OpenAsync(uri, 0, videoOnly); }
        catch (Exception ex) { if (web == _web) _message.Text = "Anteprima non riuscita: " + ex.Message; }
    }

    // Libera il lettore (una scheda di acquisizione si usa da un solo lettore) e mostra il messaggio.
    public void Stop(string message)
    {
        Release();
        _show.Visibility = Visibility.Collapsed;
        _message.Text = message;
    }

    private void Release()
    {
        _live?.Dispose(); _live = null;
        _web?.Dispose(); _web = null;
        _image.Source = null;
    }
}
