/*
 * Builds two modal windows entirely in code. LiveSourceDialog edits a MediaItem for a live source:
 * a network stream, a webcam found on a web page, or a DirectShow capture card. The form callbacks
 * write into local variables, and only the OK handler copies them back onto Result. The preview
 * button copies the same values into a separate throwaway item for LivePreviewBox.
 * BlockPickerDialog lists the Studio block files saved on disk, grouped by kind, and pre-checks
 * those already in the caller's list. It returns the checked blocks as "kind|path" strings.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MediaType = SeldaNex.MediaType;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Rectangle = System.Drawing.Rectangle;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Size = System.Drawing.Size;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using TimeSpan = System.TimeSpan;

namespace SeldaNex;

/// <summary>Modulo OnAir per una sorgente LIVE (stream di rete o scheda di acquisizione).</summary>
public sealed class LiveSourceDialog : Window
{
    /// <summary>
    /// Either the caller's existing item or a new one. Its properties change only in the OK
    /// handler, so cancelling leaves an existing item exactly as it was.
    /// </summary>
    public MediaItem Result { get; }

    public LiveSourceDialog(MediaItem? existing)
    {
        Title = "Sorgente live";
        Width = 1040; Height = 700; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(23, 26, 32));
        Foreground = Brushes.White;

        // Reusing the passed instance means the caller sees the edits on the same object it
        // already holds.
        Result = existing ?? new MediaItem { Type = MediaType.LiveSource, DisplayName = "Sorgente live", DurationText = "LIVE" };
        string name = string.IsNullOrWhiteSpace(Result.DisplayName) ? "Sorgente live" : Result.DisplayName;
        // The static string.Equals accepts a null SourceKind. Any value other than "Capture" or
        // "Web", null included, leaves both flags false, so the dialog opens in network-stream
        // mode.
        bool isCapture = string.Equals(Result.SourceKind, "Capture", StringComparison.OrdinalIgnoreCase);
        bool isWeb = string.Equals(Result.SourceKind, "Web", StringComparison.OrdinalIgnoreCase);
        string url = isCapture ? "" : Result.FilePath ?? "";
        string user = Result.SourceUser ?? "", pass = Result.SourcePassword ?? "";
        string vdev = Result.CaptureVideoDevice ?? "", adev = Result.CaptureAudioDevice ?? "";
        string size = Result.CaptureSize ?? "";
        double duration = Result.ImageDuration;
        double cacheMs = Result.NetworkCachingMs;

        // Every field callback assigns one of the locals above. The OK and preview handlers
        // capture the same variables, so they always read what the user last typed.
        var f = new StudioForm(() => { });
        f.AddText("Nome", name, v => name = v);
        // Each selection sets both flags. Choosing "Stream di rete" clears both, which is how the
        // stream mode is represented.
        f.AddCombo("Tipo di sorgente", new[] { "Stream di rete", "Webcam da pagina web", "Scheda di acquisizione" },
            isCapture ? "Scheda di acquisizione" : isWeb ? "Webcam da pagina web" : "Stream di rete",
            v => { isCapture = v == "Scheda di acquisizione"; isWeb = v == "Webcam da pagina web"; });
        f.AddHeader("Stream di rete");
        f.AddText("Indirizzo", url, v => url = v);
        f.AddText("Utente (facoltativo)", user, v => user = v);
        f.AddPassword("Password (facoltativa)", pass, v => pass = v);
        f.Panel.Children.Add(new TextBlock { Text = "WEBCAM DA PAGINA WEB: incolla l'indirizzo della pagina che mostra la diretta (es. https://www.hotel-esempio.example/it/live-webcam). Il programma cerca da solo il flusso (supporta i player ipcamlive.com e le pagine con un flusso .m3u8). In alternativa scrivi ipcamlive:NOMEALIAS.\n\nSTREAM DI RETE: scrivi l'indirizzo COMPLETO con il protocollo (rtsp://, http://, …): senza protocollo il programma prova solo rtsp:// e http:// e di solito non basta. Esempi: rtsp://192.168.1.20:554/stream1 · http://server/live.m3u8 · rtmp://server/app/chiave · udp://@:5000 · srt://host:port", Foreground = new SolidColorBrush(Color.FromRgb(141, 152, 166)), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
        f.AddHeader("Scheda di acquisizione (DirectShow)");
        TextBox tbVideo = f.AddText("Dispositivo video", vdev, v => vdev = v);
        TextBox tbAudio = f.AddText("Dispositivo audio", adev, v => adev = v);
        f.AddCombo("Risoluzione", new[] { "", "1920x1080", "1280x720", "720x576", "720x480" }, size, v => size = v);
        f.AddButtons((ButtonCaption: "ELENCA DISPOSITIVI VIDEO/AUDIO", Click: () =>
        {
            // The list starts empty when PowerShell fails or finds nothing, so the saved inputs
            // merged next may be the only entries.
            var devices = ListDevices();
            // A null AppSettings.Current contributes nothing. Saved names are added only when
            // missing, compared case-insensitively, so a detected device is not listed twice.
            foreach (string saved in AppSettings.Current?.VideoInputs ?? new List<string>())
                if (!devices.Contains(saved, StringComparer.OrdinalIgnoreCase)) devices.Add(saved);
            if (devices.Count == 0)
            {
                MessageBox.Show(this, "Nessun dispositivo trovato. Scrivi il nome come appare in Windows (es. \"Intensity Pro 4K\"). Lascia vuoto per usare quello predefinito.", "Schede di acquisizione");
                return;
            }
            string? chosen = PickFromList("Scegli il dispositivo", devices);
            if (chosen == null) return;
            // The same list feeds both boxes. Yes fills the video box, No fills the audio box, and
            // Cancel or closing changes neither.
            MessageBoxResult answer = MessageBox.Show(this, $"Usare \"{chosen}\" come dispositivo VIDEO?\n\nSì = video   No = audio", "Schede di acquisizione", MessageBoxButton.YesNoCancel);
            if (answer == MessageBoxResult.Yes) tbVideo.Text = chosen;
            else if (answer == MessageBoxResult.No) tbAudio.Text = chosen;
        }));
        f.AddHeader("Comune");
        f.AddNumber("Buffer di rete (ms, 0 = auto)", 0, 10000, cacheMs, v => cacheMs = v);
        f.AddNumber("Durata automatica (s)", 0, 3600, duration, v => duration = v);
        f.Panel.Children.Add(new TextBlock { Text = "0 = resta in onda finché non premi NEXT. Se la rete cade, la sorgente prova a riagganciarsi da sola ogni 3 secondi. Utente e password sono salvati in chiaro nel file playlist.", Foreground = new SolidColorBrush(Color.FromRgb(141, 152, 166)), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });

        var ok = new Button { Content = "OK", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsDefault = true };
        var cancel = new Button { Content = "Annulla", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsCancel = true };
        // Both the stream and web modes need an address, and validation returns early without
        // closing the dialog. The capture mode needs none.
        ok.Click += (_, _) =>
        {
            if (!isCapture && string.IsNullOrWhiteSpace(url)) { MessageBox.Show(this, "Inserisci l'indirizzo dello stream.", "Sorgente live"); return; }
            Result.Type = MediaType.LiveSource;
            // A blank name falls back to the default label. The user name is trimmed, but the
            // password is stored exactly as typed.
            Result.DisplayName = string.IsNullOrWhiteSpace(name) ? "Sorgente live" : name.Trim();
            Result.SourceKind = isCapture ? "Capture" : isWeb ? "Web" : "Stream";
            Result.FilePath = isCapture ? "dshow://" : url.Trim();
            Result.SourceUser = isCapture ? "" : user.Trim();
            Result.SourcePassword = isCapture ? "" : pass;
            Result.CaptureVideoDevice = vdev.Trim();
            Result.CaptureAudioDevice = adev.Trim();
            Result.CaptureSize = size;
            // Negative values are clamped to 0, and 0 means the source stays on air until NEXT.
            // For example, 90 gives a DurationText from FormatTimeSpan of 90 seconds, while 0
            // gives "LIVE".
            Result.ImageDuration = Math.Max(0, duration);
            // The cast truncates any fraction, so 250.7 ms becomes 250.
            Result.NetworkCachingMs = (int)Math.Max(0, cacheMs);
            Result.DurationText = Result.ImageDuration > 0 ? MainWindow.FormatTimeSpan(TimeSpan.FromSeconds(Result.ImageDuration)) : "LIVE";
            DialogResult = true;
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(8) };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);

        // Anteprima: prova la sorgente con i valori attuali del modulo.
        var preview = new LivePreviewBox { Height = 270 };
        var previewOk = new Button { Content = "▶ PROVA ANTEPRIMA", Margin = new Thickness(0, 8, 6, 0), Padding = new Thickness(10, 6, 10, 6), Background = new SolidColorBrush(Color.FromRgb(39, 174, 96)), Foreground = Brushes.White };
        var previewStop = new Button { Content = "■ FERMA", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 6, 10, 6) };
        // The preview reuses the OK handler's mapping but leaves Result untouched. ImageDuration
        // is not set because the probe never goes on air.
        previewOk.Click += (_, _) =>
        {
            // A missing address shows the message in the preview box instead of a message box.
            if (!isCapture && string.IsNullOrWhiteSpace(url)) { preview.Stop("Inserisci l'indirizzo dello stream."); return; }
            var probe = new MediaItem
            {
                Type = MediaType.LiveSource,
                DisplayName = string.IsNullOrWhiteSpace(name) ? "Sorgente live" : name.Trim(),
                SourceKind = isCapture ? "Capture" : isWeb ? "Web" : "Stream",
                FilePath = isCapture ? "dshow://" : url.Trim(),
                SourceUser = isCapture ? "" : user.Trim(),
                SourcePassword = isCapture ? "" : pass,
                CaptureVideoDevice = vdev.Trim(),
                CaptureAudioDevice = adev.Trim(),
                CaptureSize = size,
                NetworkCachingMs = (int)Math.Max(0, cacheMs)
            };
            preview.Start(probe);
        };
        previewStop.Click += (_, _) => preview.Stop("Anteprima non attiva");
        // Stopping on Closed means the preview does not keep running after the window has gone,
        // whichever way it was closed.
        Closed += (_, _) => preview.Stop("Anteprima non attiva");

        var previewPanel = new StackPanel { Width = 470, Margin = new Thickness(8, 8, 12, 8) };
        previewPanel.Children.Add(new TextBlock { Text = "ANTEPRIMA / PROVA FONTE", FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(126, 215, 255)), Margin = new Thickness(0, 0, 0, 6) });
        previewPanel.Children.Add(preview);
        var previewButtons = new StackPanel { Orientation = Orientation.Horizontal };
        previewButtons.Children.Add(previewOk); previewButtons.Children.Add(previewStop);
        previewPanel.Children.Add(previewButtons);
        previewPanel.Children.Add(new TextBlock { Text = "Compila il modulo a sinistra e premi PROVA ANTEPRIMA: vedi subito se l'indirizzo, l'utente e la password funzionano (senza audio). Una scheda di acquisizione già in onda non può essere provata.", Foreground = new SolidColorBrush(Color.FromRgb(141, 152, 166)), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });

        // The docked children are added before the scroll viewer. As the last child, the scroll
        // viewer takes the remaining space on the left.
        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(previewPanel, Dock.Right);
        root.Children.Add(buttons);
        root.Children.Add(previewPanel);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = f.Panel;
        root.Children.Add(scroll);
        Content = root;
    }

    /// <summary>Elenca i dispositivi di acquisizione presenti su questo PC.</summary>
    public static List<string> DetectCaptureDevices() => ListDevices();

    /// <summary>
    /// Runs PowerShell Get-PnpDevice for present devices in the Camera, Image and MEDIA classes and
    /// reads one friendly name per output line. Lines are trimmed, blank ones dropped, duplicates
    /// removed and the rest sorted. Any exception yields an empty list, and the cursor is always
    /// reset in finally.
    /// </summary>
    private static List<string> ListDevices()
    {
        var devices = new List<string>();
        try
        {
            // The whole call runs on the UI thread, so the wait cursor is the only feedback while
            // it blocks.
            Mouse.OverrideCursor = Cursors.Wait;
            var psi = new ProcessStartInfo("powershell", "-NoProfile -Command \"Get-PnpDevice -PresentOnly | Where-Object { $_.Class -in 'Camera','Image','MEDIA' } | ForEach-Object { $_.FriendlyName }\"")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p != null)
            {
                // ReadToEnd already blocks until the process closes its output. The 8-second
                // WaitForExit after it only bounds the final wait for exit.
                string all = p.StandardOutput.ReadToEnd();
                p.WaitForExit(8000);
                // Distinct uses the default case-sensitive comparer here, unlike the
                // case-insensitive merge done by the caller.
                devices = all.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().OrderBy(x => x).ToList();
            }
        }
        catch { /* niente dispositivi */ }
        finally { Mouse.OverrideCursor = null; }
        return devices;
    }

    /// <summary>
    /// Shows a small modal list owned by this dialog and returns the chosen string, or null. OK
    /// with nothing selected sets DialogResult to false, which closes the window and yields null. A
    /// double-click only closes the window when an item is selected.
    /// </summary>
    private string? PickFromList(string title, List<string> items)
    {
        string? chosen = null;
        var w = new Window { Title = title, Width = 420, Height = 380, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.FromRgb(23, 26, 32)) };
        var lb = new ListBox { Margin = new Thickness(8) };
        foreach (string it in items) lb.Items.Add(it);
        var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(8), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, IsDefault = true };
        ok.Click += (_, _) => { chosen = lb.SelectedItem as string; w.DialogResult = chosen != null; };
        lb.MouseDoubleClick += (_, _) => { chosen = lb.SelectedItem as string; if (chosen != null) w.DialogResult = true; };
        var root = new DockPanel();
        DockPanel.SetDock(ok, Dock.Bottom);
        root.Children.Add(ok); root.Children.Add(lb);
        w.Content = root;
        return w.ShowDialog() == true ? chosen : null;
    }
}

/// <summary>Scelta di una playlist: sfoglia i blocchi salvati in Studio (OROLOGI, TIMER, TITOLI, LISTE RSS, CG) con un "v" spuntato davanti.</summary>
public sealed class BlockPickerDialog : Window
{
    /// <summary>
    /// Left empty unless OK is pressed. Each entry is the group folder key, a '|' and the full file
    /// path from the directory listing.
    /// </summary>
    public List<string> Selected { get; private set; } = new();

    public BlockPickerDialog(string title, List<string> current)
    {
        Title = title;
        Width = 460; Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(23, 26, 32));
        Foreground = Brushes.White;

        var stack = new StackPanel { Margin = new Thickness(10) };
        // Pairs each checkbox with the exact reference string that OK returns for it.
        var boxes = new List<(CheckBox box, string kindFile)>();
        (string Dir, string Header)[] groups = { ("Clock", "OROLOGI"), ("Timer", "TIMER / CRONOMETRI"), ("Title", "TITOLI"), ("Rss", "LISTE RSS"), ("Cg", "CG / GRAFICHE") };
        // Le playlist salvate possono contenere il percorso completo o il nome del file
        // (da un'altra postazione): li confronto in forma risolta così il "v" resta sui
        // blocchi effettivamente già nel canale.
        var selectedSet = new HashSet<string>(current.Select(c => ResolveStudioRef(c) ?? c),
            StringComparer.OrdinalIgnoreCase);
        // A folder that cannot be listed is skipped, and so is one with no matching files, so
        // empty groups get no header.
        foreach (var (dir, header) in groups)
        {
            string[] entries;
            try { entries = Directory.GetFiles(StudioStore.Folder(dir), "*" + StudioStore.Extension(dir)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(); }
            catch { continue; }
            if (entries.Length == 0) continue;
            stack.Children.Add(new TextBlock { Text = header, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(126, 215, 255)), Margin = new Thickness(0, 10, 0, 4) });
            foreach (string file in entries)
            {
                // The box is checked when this full path equals a resolved current reference,
                // compared case-insensitively. For example, a reference naming a missing path on
                // another machine still checks the local file with the same name.
                var box = new CheckBox { Content = StudioNameOf(dir, file), Foreground = Brushes.White, Margin = new Thickness(8, 2, 0, 2), IsChecked = selectedSet.Contains(file) };
                stack.Children.Add(box);
                boxes.Add((box, dir + "|" + file));
            }
        }
        // The hint appears only when every group was skipped or empty.
        if (boxes.Count == 0)
            stack.Children.Add(new TextBlock { Text = "Nessun blocco salvato. Preparali in STUDIO.", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });

        var ok = new Button { Content = "OK", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsDefault = true };
        var cancel = new Button { Content = "Annulla", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsCancel = true };
        // The result is built only here, in the on-screen order of groups and files.
        ok.Click += (_, _) => { Selected = boxes.Where(c => c.box.IsChecked == true).Select(c => c.kindFile).ToList(); DialogResult = true; };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(8) };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);

        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = stack;
        root.Children.Add(scroll);
        Content = root;
    }

    /// <summary>Traduce un riferimento "tipo|percorso" nel percorso da aprire qui: quello com'è,
    /// oppure il file con lo stesso nome nella cartella locale corrispondente.
    /// null se il blocco non esiste.</summary>
    private static string? ResolveStudioRef(string r)
    {
        // Splitting into at most two parts keeps any later '|' inside the path. Text without a '|'
        // resolves to null, and the caller then compares the raw string instead.
        string[] parts = r.Split('|', 2);
        if (parts.Length != 2) return null;
        // A path that exists as written wins. Otherwise the same file name is looked up in this
        // machine's folder for that kind.
        if (File.Exists(parts[1])) return parts[1];
        string local = Path.Combine(StudioStore.Folder(parts[0]), Path.GetFileName(parts[1]));
        return File.Exists(local) ? local : null;
    }

    /// <summary>Il nome del blocco salvato al suo interno, non quello del file.</summary>
    private static string StudioNameOf(string kind, string file)
    {
        string fileName = Path.GetFileName(file);
        try
        {
            // Kinds other than the four named ones are loaded as CG documents.
            IStudioDoc? doc = kind switch
            {
                "Clock" => StudioStore.Load<StudioClockDoc>(file),
                "Timer" => StudioStore.Load<StudioTimerDoc>(file),
                "Title" => StudioStore.Load<StudioTitleDoc>(file),
                "Rss" => StudioStore.Load<StudioRssDoc>(file),
                _ => StudioStore.Load<StudioCgDoc>(file)
            };
            if (doc != null && !string.IsNullOrWhiteSpace(doc.Name)) return doc.Name;
        }
        catch { }
        // The file name is used when loading throws, returns null or gives a blank name.
        return fileName;
    }
}
