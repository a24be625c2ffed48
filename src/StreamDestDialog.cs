/*
 * Builds a code-only WPF dialog that edits a StreamDestination. Each StudioForm field writes into
 * a local copy of name, platform, URL and key, and only OK copies them into Result, so cancelling
 * leaves an existing destination unchanged. Choosing a different platform overwrites the URL box
 * with that platform's default server when one is defined. OK requires a non-blank URL, trims
 * every value and falls back to the platform name when the name is blank.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex;

/// <summary>Finestra per aggiungere/modificare una destinazione di streaming.</summary>
public sealed class StreamDestDialog : Window
{
    /// <summary>
    /// This is either the destination passed in or a new one; callers should read it only after
    /// DialogResult is true.
    /// </summary>
    public StreamDestination Result { get; }

    public StreamDestDialog(StreamDestination? existing)
    {
        Title = "Destinazione streaming";
        Width = 620; Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x17, 0x1A, 0x20));
        Foreground = Brushes.White;

        // A new destination starts with a preset platform and that platform's default server
        // already filled in.
        Result = existing ?? new StreamDestination { Name = "Nuova destinazione", Platform = "YouTube", Url = StreamingService.DefaultServer("YouTube") };
        string name = Result.Name, platform = Result.Platform, url = Result.Url, key = Result.Key;

        var form = new StudioForm(() => { });
        form.AddText("Nome", name, v => name = v);
        // Declared before the combo so the combo's handler can reach the URL box, which is created
        // only afterwards; until then the null check skips the update.
        TextBox? urlBox = null;
        form.AddCombo("Piattaforma", StreamingService.Platforms, platform, v =>
        {
            // Only an actual change of platform replaces the URL, so re-selecting the current
            // platform keeps any address the user typed.
            bool changed = v != platform;
            platform = v;
            if (changed && urlBox != null)
            {
                string d = StreamingService.DefaultServer(v);
                // An empty default, as for "Personalizzato", leaves the current text in place.
                if (d.Length > 0) urlBox.Text = d;
            }
        });
        urlBox = form.AddText("Server (URL)", url, v => url = v);
        form.AddPassword("Chiave stream", key, v => key = v);
        form.Panel.Children.Add(new TextBlock
        {
            Text = "RTSP (server locale): il programma diventa un server RTSP; VLC, telecamere/decoder o altri PC si collegano "
                 + "a rtsp://IP-DI-QUESTO-PC:8554/live (un lettore alla volta; alla richiesta di Windows consenti FFmpeg nel firewall). Chiave: lasciare vuota.\n"
                 + "RTSP (verso server): invia il video a un server RTSP (es. MediaMTX) all'indirizzo indicato.\n"
                 + "SRT / UDP: flusso MPEG-TS verso un decoder o un altro software (es. srt://host:9000?mode=caller oppure udp://239.1.1.1:1234).\n\n"
                 + "YouTube: Studio → Crea → Vai in diretta → copia la \"Chiave stream\" (server rtmp://a.rtmp.youtube.com/live2).\n"
                 + "Facebook: Produttore live → Software di streaming → copia la chiave (server rtmps://live-api-s.facebook.com:443/rtmp/).\n"
                 + "Twitch: Dashboard → Impostazioni → Stream → chiave.\n"
                 + "Personalizzato: scrivi l'indirizzo completo del server (rtmp://… o rtmps://…) e, se serve, la chiave.\n\n"
                 + "Le piattaforme non usano utente e password ma una chiave stream, che cambia da diretta a diretta o resta fissa "
                 + "a seconda delle impostazioni. La chiave è salvata in chiaro nel file delle impostazioni del programma: non condividerlo.",
            Foreground = new SolidColorBrush(Color.FromRgb(0x8d, 0x98, 0xa6)),
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0)
        });

        // IsDefault and IsCancel bind Enter to OK and Escape to Annulla; cancelling closes the
        // dialog without writing anything into Result.
        var ok = new Button { Content = "OK", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsDefault = true };
        var cancel = new Button { Content = "Annulla", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsCancel = true };
        ok.Click += (_, _) =>
        {
            // Returning here keeps the dialog open so the user can enter the server address.
            if (string.IsNullOrWhiteSpace(url)) { MessageBox.Show(this, "Inserisci l'indirizzo del server.", "Streaming"); return; }
            Result.Name = string.IsNullOrWhiteSpace(name) ? platform : name.Trim();
            Result.Platform = platform;
            Result.Url = url.Trim();
            // The key may be empty; FullUrl then uses the server address alone instead of
            // appending "/" and the key.
            Result.Key = key.Trim();
            // Setting DialogResult closes a dialog opened with ShowDialog and reports success to
            // the caller.
            DialogResult = true;
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(8) };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);

        // The buttons are added first and docked to the bottom, so the last child, the scrolling
        // form, fills the remaining space.
        var dock = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(buttons);
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form.Panel });
        Content = dock;
    }
}
