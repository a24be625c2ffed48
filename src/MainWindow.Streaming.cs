/*
 * Builds the streaming panel in Settings and keeps its choices in _appSettings, saving them after
 * each change. The panel is built the first time it is needed; later calls do nothing.
 * Destinations come from a list edited through StreamDestDialog. Audio devices are listed by
 * FFmpeg on a background task, then placed in the combo on the UI thread. StartStreaming checks
 * for a destination and an open output on a valid screen, and installs FFmpeg if none is found. It
 * then hands the screen bounds, fps, kbps and audio device to _stream, whose status messages come
 * back into _streamStatusText.
 */
using System.Windows;
using System.Windows.Controls;

namespace SeldaNex;

public partial class MainWindow
{
    // ── STREAMING: pannello in Impostazioni (il monitor di PROGRAM trasmesso con FFmpeg) ──
    private ComboBox? _streamDestCombo;
    /// <summary>
    /// Assigned only in InitStreamingUi; the nullable _streamDestCombo, not these two, marks
    /// whether the panel exists.
    /// </summary>
    private ComboBox _streamAudioCombo = null!;
    private TextBlock _streamStatusText = null!;

    /// <summary>Runs on every PopulateOutputScreens: the panel is built and subscribed once.</summary>
    private void InitStreamingUi()
    {
        // Without this return a second call would add a second copy of the panel and subscribe
        // StatusChanged again.
        if (_streamDestCombo != null) return;
        var s = _appSettings;
        _streamDestCombo = new ComboBox();
        _streamAudioCombo = new ComboBox();
        _streamStatusText = new TextBlock { Text = "STREAMING FERMO", Foreground = System.Windows.Media.Brushes.Gold, TextWrapping = TextWrapping.Wrap };
        StreamingPanel.Children.Add(new TextBlock { Text = "Destinazione streaming", Style = (Style)FindResource("H") });
        var form = new StudioForm(SaveAppSettings);
        form.Row("Destinazione", _streamDestCombo);
        form.AddButtons(("NUOVA", () => EditStreamDestination(null)),
            ("MODIFICA", () => { if (SelectedStreamDestination() is { } d) EditStreamDestination(d); }),
            ("ELIMINA", () =>
            {
                if (SelectedStreamDestination() is not { } d) return;
                s.StreamDestinations.Remove(d);
                // The refill clamps the saved index to the shorter list: with three destinations
                // and index 2, deleting the third leaves two, and the selection becomes 1.
                FillStreamDestinations();
                SaveAppSettings();
            }));
        // The clamp holds the range even if the form passes an outside value: 75 fps is stored as
        // 60, and 300 kbps as 500.
        form.AddNumber("Fotogrammi/s", 10, 60, s.StreamFps, v => s.StreamFps = (int)Math.Clamp(v, 10, 60));
        form.AddNumber("Qualità", 500, 20000, s.StreamKbps, v => s.StreamKbps = (int)Math.Clamp(v, 500, 20000));
        form.Row("Audio (scheda)", _streamAudioCombo);
        var path = form.AddText("FFmpeg", s.FfmpegPath, v => s.FfmpegPath = v.Trim());
        path.ToolTip = "Percorso di ffmpeg.exe (vuoto = cerca accanto al programma o nel PATH)";
        form.AddButtons(("SFOGLIA…", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "ffmpeg.exe|ffmpeg.exe|*.exe|*.exe" };
            // The device list is reloaded because FFmpeg itself is what produces it.
            if (dlg.ShowDialog() == true) { path.Text = dlg.FileName; LoadStreamAudioDevices(); }
        }));
        form.AddButtons(("▶ AVVIA STREAMING", StartStreaming), ("■ FERMA", _stream.Stop), ("INSTALLA FFMPEG", async () => { await InstallFfmpegAsync(); }));
        // The cast relies on AddButtons having just appended its WrapPanel last, with buttons in
        // argument order: 0 is AVVIA and 2 is INSTALLA.
        var bar = (WrapPanel)form.Panel.Children[^1];
        ((Button)bar.Children[0]).ToolTip = "Trasmetti l'uscita PROGRAM in diretta (YouTube, Facebook, Twitch o server RTMP)";
        ((Button)bar.Children[2]).ToolTip = "Scarica e installa FFmpeg automaticamente";
        form.Panel.Margin = new Thickness(0);
        StreamingPanel.Children.Add(form.Panel);
        StreamingPanel.Children.Add(_streamStatusText);
        StreamingPanel.Children.Add(new TextBlock { Style = (Style)FindResource("Note"), Text = "FFmpeg (il motore di streaming) si installa da solo al primo avvio dello streaming, oppure col pulsante INSTALLA FFMPEG. Si trasmette ciò che appare sul monitor di OUTPUT, quindi apri prima l'OUTPUT. Audio: scegli un dispositivo (es. 'Missaggio stereo' o un cavo audio virtuale) per trasmettere l'audio del programma; senza dispositivo la diretta parte muta." });

        // Index -1 is skipped because Items.Clear in FillStreamDestinations resets the selection,
        // and that must not overwrite the saved index.
        _streamDestCombo.SelectionChanged += (_, _) => { if (_streamDestCombo.SelectedIndex >= 0) { s.StreamDestinationIndex = _streamDestCombo.SelectedIndex; SaveAppSettings(); } };
        // Index 0 is "MUTO": no device, FFmpeg sends silence.
        _streamAudioCombo.SelectionChanged += (_, _) => { if (_streamAudioCombo.SelectedIndex >= 0) { s.StreamAudioDevice = _streamAudioCombo.SelectedIndex > 0 ? (string)_streamAudioCombo.SelectedItem : ""; SaveAppSettings(); } };
        // BeginInvoke moves the text update onto the UI thread, so _stream may raise the event
        // from any thread.
        _stream.StatusChanged += m => Dispatcher.BeginInvoke(() => _streamStatusText.Text = m);
        FillStreamDestinations();
        // This runs after the status TextBlock is created, because it may write the "not
        // installed" message into it.
        LoadStreamAudioDevices();
    }

    private void FillStreamDestinations()
    {
        _streamDestCombo!.Items.Clear();
        foreach (var d in _appSettings.StreamDestinations) _streamDestCombo.Items.Add(d);
        // A saved index beyond the list is pulled back: index 5 with two items selects 1, and the
        // SelectionChanged handler then stores 1.
        if (_streamDestCombo.Items.Count > 0) _streamDestCombo.SelectedIndex = Math.Clamp(_appSettings.StreamDestinationIndex, 0, _streamDestCombo.Items.Count - 1);
    }

    private StreamDestination? SelectedStreamDestination()
    {
        // Callers get null after the message, so MODIFICA and ELIMINA just stop.
        if (_streamDestCombo!.SelectedItem is StreamDestination d) return d;
        MessageBox.Show(this, "Seleziona una destinazione.", "Streaming");
        return null;
    }

    /// <summary>NUOVA (null) adds the dialog's result; MODIFICA edits the destination in place.</summary>
    private void EditStreamDestination(StreamDestination? existing)
    {
        var dlg = new StreamDestDialog(existing) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // Only a new destination is appended and made current. With two entries, its index becomes
        // 2, and the refill selects it.
        if (existing == null) { _appSettings.StreamDestinations.Add(dlg.Result); _appSettings.StreamDestinationIndex = _appSettings.StreamDestinations.Count - 1; }
        FillStreamDestinations();
        SaveAppSettings();
    }

    /// <summary>The dshow audio devices come from FFmpeg, listed off the UI thread.</summary>
    private void LoadStreamAudioDevices()
    {
        // Captured before the rebuild, because the Items.Clear below fires SelectionChanged with
        // -1, which is ignored, so the setting is kept.
        var saved = _appSettings.StreamAudioDevice;
        var ffmpeg = StreamingService.FindFfmpeg(_appSettings.FfmpegPath);
        if (ffmpeg == null) _streamStatusText.Text = "FFmpeg non installato: premi INSTALLA FFMPEG.";
        // Without FFmpeg an empty list is used, so the combo still gets MUTO.
        Task.Run(() => ffmpeg == null ? new List<string>() : StreamingService.ListAudioDevices(ffmpeg)).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            _streamAudioCombo.Items.Clear();
            _streamAudioCombo.Items.Add("MUTO");
            foreach (var n in t.Result) _streamAudioCombo.Items.Add(n);
            // A saved device that FFmpeg no longer reports is added back, so the choice is not
            // silently switched to MUTO.
            if (saved.Length > 0 && !_streamAudioCombo.Items.Contains(saved)) _streamAudioCombo.Items.Add(saved);
            // An empty saved name selects MUTO. Otherwise IndexOf finds the name, since the line
            // above guarantees it is present.
            _streamAudioCombo.SelectedIndex = saved.Length > 0 ? _streamAudioCombo.Items.IndexOf(saved) : 0;
        }));
    }

    private async Task<string?> InstallFfmpegAsync()
    {
        try
        {
            // A Progress created on the UI thread posts its reports back there, so the status text
            // can be set directly.
            var exe = await FfmpegInstaller.InstallAsync(new Progress<string>(m => _streamStatusText.Text = m));
            _streamStatusText.Text = "FFmpeg installato. Ora puoi avviare lo streaming.";
            LoadStreamAudioDevices();
            return exe;
        }
        catch (Exception ex)
        {
            // Every failure ends here as a status message and null, so StartStreaming and the
            // INSTALLA button see no exception.
            _streamStatusText.Text = "Installazione FFmpeg non riuscita: " + ex.Message;
            return null;
        }
    }

    /// <summary>Streams the PROGRAM monitor, so the output must be open on it; FFmpeg is installed first if missing.</summary>
    private async void StartStreaming()
    {
        // The type pattern also rejects an empty selection.
        if (_streamDestCombo!.SelectedItem is not StreamDestination dest) { MessageBox.Show(this, "Crea o seleziona una destinazione di streaming.", "Streaming"); return; }
        var screens = System.Windows.Forms.Screen.AllScreens;
        var idx = _appSettings.OutputScreenIndex;
        // The index is checked against the current screen list, so a monitor that has disappeared
        // stops the start here.
        if (_output == null || idx < 0 || idx >= screens.Length) { MessageBox.Show(this, "Apri prima l'OUTPUT sul monitor di PROGRAM: lo streaming trasmette quel monitor.", "Streaming"); return; }
        var ffmpeg = StreamingService.FindFfmpeg(_appSettings.FfmpegPath) ?? await InstallFfmpegAsync();
        // A failed install has already written its reason into the status text.
        if (ffmpeg == null) return;
        if (!_stream.Start(ffmpeg, screens[idx].Bounds, dest, _appSettings.StreamFps, _appSettings.StreamKbps, _appSettings.StreamAudioDevice, out var error))
            MessageBox.Show(this, "Streaming non avviato: " + error, "Streaming");
    }
}
