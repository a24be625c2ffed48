/*
 * Provides a non-modal window that edits the control room's playlist collection in place, so
 * moves, cut and paste, and removals change the shared ObservableCollection and the owner sees
 * them at once. File, library, web, block, loop, load and save commands are forwarded to the
 * owning MainWindow, so Owner must be that window before any command runs. Selecting a row loads
 * its name, image duration and slide timing into the side form, and the APPLICA buttons send the
 * edited values back through MainWindow. Layout and MakeGrid are static helpers that build this
 * window's arrangement and dark grid.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace SeldaNex;

/// <summary>Editor playlist (non modale): modifica sul posto la stessa playlist della regia; i comandi di file, fonti e blocchi passano alla regia (Owner).</summary>
public sealed class PlaylistEditorWindow : Window
{
    /// <summary>
    /// Numbers are shown and parsed with a dot, whatever the system culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly ObservableCollection<MediaItem> _playlist;
    private readonly DataGrid _grid;
    private readonly TextBlock _count, _selected, _status;
    private readonly TextBox _duration, _pptSeconds;
    private readonly RadioButton _pptAuto, _pptManual;
    private readonly CheckBox _loop;
    /// <summary>
    /// Holds the row removed by Cut until Paste puts it back; a second Cut replaces it, and the
    /// first row then stays out of the list.
    /// </summary>
    private MediaItem? _clip;

    /// <summary>
    /// The cast requires Owner to be the MainWindow, otherwise every forwarded command fails.
    /// </summary>
    private MainWindow Main => (MainWindow)Owner;
    private MediaItem? Selected => _grid.SelectedItem as MediaItem;

    public PlaylistEditorWindow(ObservableCollection<MediaItem> playlist)
    {
        _playlist = playlist;
        Title = "SeldaNex — Editor Playlist";
        Width = 1000; Height = 680; MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(23, 26, 32));
        Foreground = Brushes.White;

        _grid = MakeGrid(playlist);
        _grid.Columns.Add(new DataGridTextColumn { Header = "Nome", Binding = new Binding(nameof(MediaItem.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Durata", Binding = new Binding(nameof(MediaItem.DurationText)), Width = 90 });
        // Every change of selection refreshes the side form.
        _grid.SelectionChanged += (_, _) => LoadSelected();

        var form = new StudioForm(() => { });
        form.AddButtons(("AGGIUNGI FILE", () => Main.AddFiles_Click(this, new RoutedEventArgs())),
            ("✎ EDITOR LIVE", () => Main.OpenLiveLibrary_Click(this, new RoutedEventArgs())),
            ("＋ WEB / FINESTRA", () => Main.AddWebPage_Click(this, new RoutedEventArgs())));
        form.AddButtons(("↑ SU", () => Move(-1)), ("↓ GIÙ", () => Move(1)), ("TAGLIA", Cut), ("INCOLLA", Paste), ("RIMUOVI SELEZIONATO", Remove));
        form.AddButtons(("TITOLI / LOGHI DEL SOGGETTO", () => { if (Need() is { } it) Main.EditItemBlocks(it); }), ("TITOLI / LOGHI PLAYLIST", () => Main.PlaylistBlocks_Click(this, new RoutedEventArgs())));
        _loop = new CheckBox { Content = "LOOP", Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 4) };
        // The loop flag lives in the main window, and Activated reads it back.
        _loop.Click += (_, _) => Main.SetPlaylistLoop(_loop.IsChecked == true);
        form.Panel.Children.Add(_loop);
        form.AddButtons(("APRI FILE PLAYLIST", () => Main.Load_Click(this, new RoutedEventArgs())),
            ("SALVA TIMELINE SU FILE PLAYLIST", () => Main.Save_Click(this, new RoutedEventArgs())));

        _selected = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 14, 0, 4), TextWrapping = TextWrapping.Wrap };
        form.Panel.Children.Add(_selected);
        _duration = form.AddText("Durata (s)", "", _ => { });
        form.AddButtons(("APPLICA", ApplyDuration));
        _pptAuto = new RadioButton { Content = "AUTOMATICO — secondi per slide:", GroupName = "ppt", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        _pptSeconds = new TextBox { Width = 56, Margin = new Thickness(6, 0, 6, 0) };
        var auto = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4) };
        auto.Children.Add(_pptAuto);
        auto.Children.Add(_pptSeconds);
        auto.Children.Add(new TextBlock { Text = "s per slide/pagina", VerticalAlignment = VerticalAlignment.Center });
        _pptManual = new RadioButton { Content = "MANUALE (pulsanti SLIDE ◀ ▶)", GroupName = "ppt", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) };
        form.Panel.Children.Add(auto);
        form.Panel.Children.Add(_pptManual);
        form.AddButtons(("APPLICA", ApplySlideSeconds));
        form.Panel.Width = 400;

        _count = new TextBlock { Margin = new Thickness(8, 8, 8, 0), Foreground = new SolidColorBrush(Color.FromRgb(191, 199, 213)) };
        _status = new TextBlock { Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
        Content = Layout(this, _count, _status, new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form.Panel }, _grid);

        // The main window may change the list (load, drop, library) or the loop while this stays open.
        playlist.CollectionChanged += Playlist_Changed;
        Closed += (_, _) => playlist.CollectionChanged -= Playlist_Changed;
        // The flag is read again on every activation, because the main window may have changed it
        // meanwhile.
        Activated += (_, _) => _loop.IsChecked = Main.GetPlaylistLoop();
        // Called once here to fill in the count before any change arrives.
        Playlist_Changed(null, EventArgs.Empty);
        LoadSelected();
    }

    /// <summary>This editor's and RssEditorWindow's layout: a text on top, the status and CHIUDI below, the form on the right, the grid in the middle.</summary>
    internal static DockPanel Layout(Window window, UIElement top, TextBlock status, UIElement side, UIElement grid)
    {
        var close = new Button { Content = "CHIUDI", Width = 90, Margin = new Thickness(8), Padding = new Thickness(0, 5, 0, 5), IsCancel = true };
        close.Click += (_, _) => window.Close();
        // The close button is docked right, so the status text takes the rest of the bottom row.
        var bottom = new DockPanel { Children = { close, status } };
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        DockPanel.SetDock(side, Dock.Right);
        // Docking follows the order of the children, so the grid, added last, fills the space that
        // remains.
        return new DockPanel { Children = { top, bottom, side, grid } };
    }

    /// <summary>The dark read-only grid of this editor and of RssEditorWindow.</summary>
    internal static DataGrid MakeGrid(System.Collections.IEnumerable items) => new()
    {
        ItemsSource = items, AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column,
        Background = new SolidColorBrush(Color.FromRgb(30, 34, 42)), RowBackground = new SolidColorBrush(Color.FromRgb(30, 34, 42)), Foreground = Brushes.White, Margin = new Thickness(8),
        ColumnHeaderStyle = new Style(typeof(DataGridColumnHeader)) { Setters = { new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(16, 19, 24))), new Setter(ForegroundProperty, new SolidColorBrush(Color.FromRgb(191, 199, 213))) } }
    };

    private void Playlist_Changed(object? sender, EventArgs e) => _count.Text = $"{_playlist.Count} elementi";

    private void LoadSelected()
    {
        var it = Selected;
        // PDF information is loaded before the fields below are read.
        it?.EnsurePdfInfo();
        _selected.Text = it?.Name ?? "Nessun elemento selezionato";
        _duration.Text = it == null ? "" : it.ImageDuration.ToString("0.##", Inv);
        // A row without automatic timing shows 10 s as a suggestion and selects MANUALE:
        // PptAutoSeconds 0 gives 10 and the manual button.
        _pptSeconds.Text = (it?.PptAutoSeconds > 0 ? it.PptAutoSeconds : 10).ToString("0.##", Inv);
        (it?.PptAutoSeconds > 0 ? _pptAuto : _pptManual).IsChecked = true;
    }

    private MediaItem? Need()
    {
        // The missing selection is reported in the status line, so callers only need to return on
        // null.
        if (Selected == null) _status.Text = "Nessun elemento selezionato";
        return Selected;
    }

    private void Move(int delta)
    {
        if (Need() is not { } it) return;
        int i = _playlist.IndexOf(it), j = i + delta;
        // Moves out of range, such as up on the first row, do nothing.
        if (j < 0 || j >= _playlist.Count) return;
        _playlist.Move(i, j);
        // The moved row is selected again, so repeated presses keep moving the same row.
        _grid.SelectedItem = it;
    }

    private void Cut()
    {
        if (Need() is not { } it) return;
        _clip = it;
        // Removing it from the shared collection also takes the row out of the main playlist.
        _playlist.Remove(it);
    }

    /// <summary>La riga tagliata va prima di quella selezionata, o in fondo se non c'è selezione.</summary>
    private void Paste()
    {
        if (_clip == null) return;
        int i = _grid.SelectedIndex;
        // A SelectedIndex of -1 means there is no selection, so the row is appended at the end.
        _playlist.Insert(i < 0 ? _playlist.Count : i, _clip);
        _grid.SelectedItem = _clip;
        // The clip is cleared, so the same row cannot be inserted twice.
        _clip = null;
    }

    private void Remove()
    {
        if (Need() is { } it) _playlist.Remove(it);
    }

    private void ApplyDuration()
    {
        // Any returned text is shown as an error message, and null clears the status.
        if (Need() is { } it) _status.Text = MainWindow.SetImageDuration(it, _duration.Text) ?? "";
    }

    /// <summary>Secondi per slide/pagina (0 = manuale) su tutte le righe dello stesso file, dalla regia.</summary>
    private void ApplySlideSeconds()
    {
        if (Need() is not { } target) return;
        if (!target.IsPagedDoc) { _status.Text = "Il soggetto selezionato non è un PowerPoint né un PDF a più pagine."; return; }
        double seconds = 0;
        // A comma is accepted as the decimal separator, so 2,5 becomes 2.5; values under 1 or
        // unparsable text are rejected, and in manual mode seconds stays 0.
        if (_pptAuto.IsChecked == true && (!double.TryParse(_pptSeconds.Text.Replace(',', '.'), NumberStyles.Float, Inv, out seconds) || seconds < 1))
        {
            _status.Text = "Inserisci i secondi per slide (almeno 1).";
            return;
        }
        Main.ApplyPptAuto(target, seconds);
    }
}
