/*
 * Keeps a library of web pages and captured program windows, one MediaItem file each in the Studio
 * Web folder, and sends copies of them to the playlist. Refresh rebuilds the list from the folder
 * and tags each row with its file path and loaded item. Selected reads that pair back, and every
 * command starts from it. Saves go through Save, which names the file after the item and then
 * refreshes the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex;

// Libreria delle pagine web e delle finestre di programmi (una voce per file nella cartella Studio "Web"),
// sorella di LiveLibraryWindow: si aggiungono alla playlist con un doppio clic.
public sealed class WebLibraryWindow : Window
{
    private readonly Action<MediaItem> _addToPlaylist;
    private readonly ListBox _list = new() { Margin = new Thickness(8) };
    private readonly TextBlock _status = new() { Foreground = Brushes.Gray, Margin = new Thickness(8, 0, 8, 6), TextWrapping = TextWrapping.Wrap };
    private static string Folder => StudioStore.Folder("Web");
    private static string Ext => StudioStore.Extension("Web");

    public WebLibraryWindow(Action<MediaItem> addToPlaylist)
    {
        _addToPlaylist = addToPlaylist;
        Title = "PAGINE WEB E FINESTRE — elenco salvato";
        Width = 760; Height = 560; MinWidth = 560; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(23, 26, 32));
        Foreground = Brushes.White;

        var buttons = new StackPanel { Margin = new Thickness(0, 8, 8, 8), Width = 170 };
        buttons.Children.Add(LiveLibraryWindow.MakeButton("＋ PAGINA WEB", (_, _) => New(new WebPageDialog(null) { Owner = this }), accent: true));
        buttons.Children.Add(LiveLibraryWindow.MakeButton("＋ FINESTRA", (_, _) => New(new WindowSourceDialog(null) { Owner = this }), accent: true));
        buttons.Children.Add(LiveLibraryWindow.MakeButton("MODIFICA", (_, _) => Edit()));
        buttons.Children.Add(LiveLibraryWindow.MakeButton("DUPLICA", (_, _) => Duplicate()));
        buttons.Children.Add(LiveLibraryWindow.MakeButton("ELIMINA", (_, _) => Delete()));
        buttons.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
        buttons.Children.Add(LiveLibraryWindow.MakeButton("▶ AGGIUNGI IN PLAYLIST", (_, _) => AddToPlaylist(), accent: true));
        var header = new TextBlock
        {
            Text = "Pagine internet e finestre di altri programmi (Zoom, Teams…): salvale una volta con nome e durata, poi aggiungile alla playlist con un doppio clic.",
            Foreground = new SolidColorBrush(Color.FromRgb(191, 199, 213)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 8, 8, 0)
        };
        var buttonScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = buttons };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        DockPanel.SetDock(buttonScroll, Dock.Right);
        var root = new DockPanel();
        root.Children.Add(header);
        root.Children.Add(_status);
        root.Children.Add(buttonScroll);
        root.Children.Add(_list);
        Content = root;
        _list.MouseDoubleClick += (_, _) => AddToPlaylist();
        Refresh();
    }

    private void Refresh()
    {
        _list.Items.Clear();
        // Files are sorted by name, ignoring case. A file that fails to load, or loads as null, is
        // skipped without a message.
        foreach (var path in Directory.GetFiles(Folder, "*" + Ext).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var item = StudioStore.Load<MediaItem>(path);
                if (item is null) continue;
                string kind = item.Type == MediaType.WindowCapture ? "finestra" : "pagina web";
                // The Tag keeps the path next to the item, so Edit and Delete reach the file
                // without rebuilding its name.
                _list.Items.Add(new ListBoxItem { Content = $"{item.Name}   [{kind}]   {item.FilePath}   {item.DurationText}", Tag = (path, item) });
            }
            catch { }
        }
        _status.Text = _list.Items.Count == 0 ? "Nessuna voce salvata: premi ＋ PAGINA WEB o ＋ FINESTRA." : $"{_list.Items.Count} voci salvate in {Folder}";
    }

    /// <summary>
    /// Unpacks the row's Tag. The result is null when nothing is selected or when the Tag is not
    /// that tuple.
    /// </summary>
    private (string Path, MediaItem Item)? Selected => (_list.SelectedItem as ListBoxItem)?.Tag as (string, MediaItem)?;

    private static Window EditorFor(MediaItem item) => item.Type == MediaType.WindowCapture ? new WindowSourceDialog(item) : new WebPageDialog(item);

    // Una voce per file, dal nome; se rinominata si elimina il file precedente.
    private void Save(MediaItem item, string? oldPath)
    {
        // The file name is the sanitized item name plus the Web extension, so two items whose
        // names sanitize alike map to the same path.
        string path = Path.Combine(Folder, LiveLibraryWindow.Sanitize(item.Name) + Ext);
        StudioStore.Save(path, item);
        // The old file is removed only when its path differs from the new one, ignoring case.
        // Saving under the same name just rewrites the file, and a failed delete is ignored.
        if (!string.IsNullOrEmpty(oldPath) && !string.Equals(oldPath, path, StringComparison.OrdinalIgnoreCase))
            try { File.Delete(oldPath); } catch { }
        Refresh();
    }

    private void New(Window dialog)
    {
        if (dialog.ShowDialog() != true) return;
        // A cancelled dialog saves nothing. The result is taken from whichever of the two dialog
        // types was shown.
        Save(dialog is WindowSourceDialog w ? w.Result : ((WebPageDialog)dialog).Result, null);
    }

    private void Edit()
    {
        if (Selected is not { } entry) { _status.Text = "Seleziona una voce."; return; }
        var dialog = EditorFor(entry.Item);
        dialog.Owner = this;
        // The item handed to the editor is the one saved, together with its old path, so a rename
        // removes the previous file.
        if (dialog.ShowDialog() == true) Save(entry.Item, entry.Path);
    }

    private void Duplicate()
    {
        if (Selected is not { } entry) { _status.Text = "Seleziona una pagina."; return; }
        // The clone is saved with no old path, so the original file stays. Its display name gets
        // the suffix copia.
        var copy = LiveLibraryWindow.Clone(entry.Item);
        copy.DisplayName = entry.Item.Name + " copia";
        Save(copy, null);
    }

    private void Delete()
    {
        if (Selected is not { } entry) { _status.Text = "Seleziona una voce."; return; }
        if (MessageBox.Show(this, $"Eliminare \"{entry.Item.Name}\" dall'elenco?", "PAGINE WEB E FINESTRE — elenco salvato", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // A failed delete is shown in a message box, and the list is refreshed either way.
        try { File.Delete(entry.Path); } catch (Exception ex) { MessageBox.Show(this, ex.Message); }
        Refresh();
    }

    private void AddToPlaylist()
    {
        if (Selected is not { } entry) { _status.Text = "Seleziona una pagina da aggiungere."; return; }
        // The playlist receives a clone rather than the object held in the row's Tag.
        _addToPlaylist(LiveLibraryWindow.Clone(entry.Item));
        _status.Text = "Aggiunta alla playlist: " + entry.Item.Name;
    }
}
