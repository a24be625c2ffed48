/*
 * Handles the control-desk buttons by calling existing MainWindow methods. The SLIDE buttons
 * choose PDF page navigation or presentation steps from the item on air. MARK IN and MARK OUT
 * store the preview player's position on the preview item. SetImageDuration checks and applies a
 * duration, and the playlist editor calls it too. The presenter button toggles PowerPoint's
 * presenter window in front of or behind this window, with _presenterShown recording the last
 * state.
 */
using System.Windows;
using System.Windows.Interop;

namespace SeldaNex;

// I comandi di regia che richiamano il codice esistente: ON AIR, SLIDE ◀ ▶, MARK IN/OUT,
// APPLICA DURATA e il pannello relatore di PowerPoint.
public partial class MainWindow
{
    /// <summary>
    /// Reset whenever no presentation is on air, so the next press brings the presenter window up
    /// again.
    /// </summary>
    private bool _presenterShown;

    private void OnAir_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistView.SelectedIndex < 0) { MessageBox.Show("Seleziona prima un contenuto in PREVIEW."); return; }
        StartProgram(PlaylistView.SelectedIndex);
    }

    private void SlideNext_Click(object sender, RoutedEventArgs e)
    {
        // A null program item gives false here and goes to the presentation step. Only a PDF with
        // more than one page uses page navigation.
        if (_programItem?.IsPagedPdf == true) NextPdfPage(); else AdvancePresentationStep();
    }

    private void SlidePrevious_Click(object sender, RoutedEventArgs e)
    {
        if (_programItem?.IsPagedPdf == true) PreviousPdfPage(); else PreviousPresentationStep();
    }

    private void MarkIn_Click(object sender, RoutedEventArgs e)
    {
        if (_previewItem == null) return;
        // The two marks are not checked against each other; MediaItem.HasMarkOut ignores an out
        // point that is not after the in point.
        _previewItem.MarkInSeconds = PreviewVideo.Position.TotalSeconds;
        StatusBarText.Text = $"MARK IN {FormatTimeSpan(PreviewVideo.Position)}";
    }

    private void MarkOut_Click(object sender, RoutedEventArgs e)
    {
        if (_previewItem == null) return;
        _previewItem.MarkOutSeconds = PreviewVideo.Position.TotalSeconds;
        StatusBarText.Text = $"MARK OUT {FormatTimeSpan(PreviewVideo.Position)}";
    }

    private void ApplyImageDuration_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistView.SelectedItem is not MediaItem item) { StatusBarText.Text = "Seleziona un soggetto nella timeline."; return; }
        if (SetImageDuration(item, ImageDurationInput.Text) is { } error) MessageBox.Show(error);
    }

    /// <summary>APPLICA DURATA, here and in the playlist editor: null, or why the value is refused.</summary>
    internal static string? SetImageDuration(MediaItem item, string text)
    {
        if (!TryParseSeconds(text, out double seconds)) return "Durata non valida.";
        // Zero means "until NEXT" and is allowed only for hold items: "0" is refused for an image
        // but accepted for a live source.
        if (seconds == 0 && !item.IsHoldItem)
            return "La durata deve essere maggiore di zero (solo le sorgenti live possono avere 0 = fino a NEXT).";
        item.ImageDuration = seconds;
        // Videos, audio and paged documents keep their own length label.
        if (item.Type != MediaType.Video && item.Type != MediaType.Audio && !item.IsPagedDoc)
            item.DurationText = seconds > 0 ? FormatTimeSpan(TimeSpan.FromSeconds(seconds)) : item.Type == MediaType.WebPage ? "WEB" : "LIVE";
        return null;
    }

    private void PresenterButton_Click(object sender, RoutedEventArgs e)
    {
        // If any of the three checks fails, the toggle state is reset along with the message.
        if (_output == null || _programItem?.IsPresentationItem != true || !_output.IsPresentationPlayerActive)
        {
            _presenterShown = false;
            StatusBarText.Text = "Nessuna presentazione in onda.";
            return;
        }
        if (_presenterShown)
        {
            // Bringing this window to the foreground is what sends the presenter window behind it.
            NativeSetForegroundWindow(new WindowInteropHelper(this).Handle);
            _presenterShown = false;
            PresenterButton.Content = "▲ PANNELLO RELATORE";
            StatusBarText.Text = "Pannello relatore sotto la regia.";
            return;
        }
        nint presenter = _output.FindPresenterWindow();
        // A zero handle means no presenter window was found, so the state is left unchanged.
        if (presenter == 0) { StatusBarText.Text = "Pannello relatore non trovato (vedi Log)."; return; }
        NativeSetForegroundWindow(presenter);
        _presenterShown = true;
        PresenterButton.Content = "▼ NASCONDI RELATORE";
        StatusBarText.Text = "Pannello relatore sopra la timeline.";
    }
}
