/*
 * Builds a code-only WPF dialog that turns a MediaItem into a window-capture source. The item
 * stores a full or partial window title in FilePath, plus a display name and an on-air duration
 * where 0 means it stays until NEXT. A button fills a combo with titles from
 * WindowCaptureHost.ListWindows, and picking one copies it into the title box. Edits are held in
 * local variables until OK, which requires a non-blank title and then writes the type, trimmed
 * title, name, duration and its display text into Result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex;

/// <summary>
/// Seleziona una finestra aperta sul PC (es. la riunione di Zoom) da mettere in onda.
/// </summary>
public sealed class WindowSourceDialog : Window
{
    /// <summary>
    /// This is either the item passed in or a new one; callers should read it only after
    /// DialogResult is true.
    /// </summary>
    public MediaItem Result { get; }

    public WindowSourceDialog(MediaItem? existing)
    {
        Title = "Finestra di un programma";
        Width = 640; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x17, 0x1A, 0x20));
        Foreground = Brushes.White;

        // A new item starts as a live capture with duration 0 and the "LIVE" label.
        Result = existing ?? new MediaItem { Type = MediaType.WindowCapture, DisplayName = "Finestra", ImageDuration = 0, DurationText = "LIVE" };

        // The null-forgiving operator holds here because the blank check on the same line has
        // already ruled out null.
        string name = string.IsNullOrWhiteSpace(Result.DisplayName) ? "Finestra" : Result.DisplayName!;
        string title = Result.FilePath ?? "";
        double duration = Result.ImageDuration; // 0 = fino a NEXT

        var form = new StudioForm(() => { });
        form.AddText("Nome", name, v => name = v);
        // The returned box is kept so that choosing a window from the combo can overwrite its
        // text.
        var titleBox = form.AddText("Titolo della finestra (anche solo una parte)", title, v => title = v);

        var combo = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        var refresh = new Button { Content = "ELENCA LE FINESTRE APERTE", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 6, 8, 6) };
        // Only string items are copied; clearing the list on refresh leaves no selection, which
        // this pattern test ignores.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is string s) titleBox.Text = s; };
        refresh.Click += (_, _) =>
        {
            combo.Items.Clear();
            // The list is rebuilt on every press, and the dropdown is opened so the user can pick
            // a window straight away.
            foreach (string w in WindowCaptureHost.ListWindows()) combo.Items.Add(w);
            combo.IsDropDownOpen = true;
        };
        form.Panel.Children.Add(refresh);
        form.Panel.Children.Add(combo);

        // The bounds passed allow 0 to 36000 seconds, which is ten hours.
        form.AddNumber("Durata in onda (s, 0 = fino a NEXT)", 0, 36000, duration, v => duration = v);
        form.Panel.Children.Add(new TextBlock
        {
            Text = "Apri prima il programma (es. Zoom con la riunione), poi premi ELENCA e scegli la finestra, oppure scrivi una parte del titolo (es. \"Zoom\"). "
                 + "Il programma cattura il contenuto della finestra e ne mette in onda il clone, con titoli e loghi sopra; nel pannello della Control Room vedi l'immagine in onda.\n\n"
                 + "La finestra deve restare aperta e NON ridotta a icona (può stare dietro ad altre finestre). "
                 + "Se compare nera, disattiva l'accelerazione hardware nelle impostazioni video del programma catturato. "
                 + "L'audio del programma esce dalla scheda audio predefinita di Windows.",
            Foreground = new SolidColorBrush(Color.FromRgb(0x8d, 0x98, 0xa6)),
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0)
        });

        var ok = new Button { Content = "OK", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsDefault = true };
        var cancel = new Button { Content = "Annulla", Width = 90, Margin = new Thickness(4), Padding = new Thickness(0, 5, 0, 5), IsCancel = true };
        ok.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                MessageBox.Show(this, "Indica il titolo (o una parte) della finestra da catturare.", "Finestra");
                return;
            }
            Result.Type = MediaType.WindowCapture;
            // FilePath holds the window title for this item type, not a file path.
            Result.FilePath = title.Trim();
            Result.DisplayName = string.IsNullOrWhiteSpace(name) ? title.Trim() : name.Trim();
            // Math.Max keeps a negative duration from reaching the item.
            Result.ImageDuration = Math.Max(0, duration);
            // Any positive duration is shown through MainWindow.FormatTimeSpan; 0 keeps the "LIVE"
            // label, matching the until-NEXT behaviour.
            Result.DurationText = Result.ImageDuration > 0 ? MainWindow.FormatTimeSpan(TimeSpan.FromSeconds(Result.ImageDuration)) : "LIVE";
            DialogResult = true;
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(8) };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);

        // The buttons are docked to the bottom first, so the scrolling form added last fills the
        // remaining space.
        var dock = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(buttons);
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form.Panel });
        Content = dock;
    }
}
