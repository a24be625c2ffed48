/*
 * Manages the library of live sources (streams, capture cards, web webcams), each stored as its
 * own file in the `StudioStore` "Live" folder. `Refresh` rebuilds the list from disk after every
 * create, edit, duplicate or delete, and keeps each file's path and loaded item in an `Entry` on
 * the list item's `Tag`. Selecting an entry offers it to the preview, which is stopped before a
 * dialog opens and when the window closes. Adding to the playlist passes a JSON clone to the
 * callback, so the playlist copy and the library item can change separately.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Text.Json;

namespace SeldaNex
{
    /// <summary>Libreria separata delle fonti esterne (stream + schede): ognuna ha un nome e si aggiunge alla playlist con un doppio clic.</summary>
    public sealed class LiveLibraryWindow : Window
    {
        /// <summary>
        /// Callback supplied by the owner that receives each source added to the playlist.
        /// </summary>
        private readonly Action<MediaItem> _addToPlaylist;
        private readonly ListBox _list;
        private readonly LivePreviewBox _preview;
        private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        private readonly TextBlock _status;
        private static string Folder => StudioStore.Folder("Live");
        private static string Ext => StudioStore.Extension("Live");

        public LiveLibraryWindow(Action<MediaItem> addToPlaylist)
        {
            _addToPlaylist = addToPlaylist;
            Title = "EDITOR LIVE — fonti esterne";
            Width = 760;
            Height = 680;
            MinWidth = 560;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 26, 32));
            Foreground = System.Windows.Media.Brushes.White;

            _list = new ListBox { Margin = new Thickness(8) };
            _preview = new LivePreviewBox { Height = 200, Margin = new Thickness(8, 0, 8, 4) };
            _status = new TextBlock { Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(8, 0, 8, 6), TextWrapping = TextWrapping.Wrap };
            var buttons = new StackPanel { Margin = new Thickness(0, 8, 8, 8), Width = 170 };
            var buttonScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = buttons };
            buttons.Children.Add(MakeButton("＋ NUOVA FONTE", New_Click, accent: true));
            buttons.Children.Add(MakeButton("MODIFICA", Edit_Click));
            buttons.Children.Add(MakeButton("DUPLICA", Duplicate_Click));
            buttons.Children.Add(MakeButton("ELIMINA", Delete_Click));
            buttons.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
            buttons.Children.Add(MakeButton("▶ AGGIUNGI IN PLAYLIST", AddToPlaylist_Click, accent: true));

            var header = new TextBlock
            {
                Text = "Le tue fonti esterne: dai un nome a ogni stream o scheda di acquisizione, poi aggiungile alla playlist (doppio clic).",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(191, 199, 213)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 8, 8, 0)
            };
            // `DockPanel` docks children in the order they are added: header at the top, status at
            // the very bottom, preview just above it and buttons on the right. `_list` is added
            // last, so it fills the remaining space.
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(_status, Dock.Bottom);
            DockPanel.SetDock(_preview, Dock.Bottom);
            DockPanel.SetDock(buttonScroll, Dock.Right);
            var root = new DockPanel();
            root.Children.Add(header);
            root.Children.Add(_status);
            root.Children.Add(_preview);
            root.Children.Add(buttonScroll);
            root.Children.Add(_list);
            Content = root;

            // A double click acts like the "add to playlist" button on the current selection.
            _list.MouseDoubleClick += (_, _) => AddToPlaylist_Click(this, new RoutedEventArgs());
            _list.SelectionChanged += (_, _) =>
            {
                var entry = Selected;
                if (entry is not null) _preview.Offer(entry.Item);
                else _preview.Stop("Seleziona una fonte per vederne l'anteprima");
            };
            // Stops the preview when the window closes, so it does not keep running after the
            // window is gone.
            Closed += (_, _) => { _previewTimer.Stop(); _preview.Stop("Anteprima non attiva"); };
            Refresh();
        }

        /// <summary>
        /// Shared button factory; `accent` gives the green background with white text.
        /// </summary>
        internal static Button MakeButton(string text, RoutedEventHandler click, bool accent = false)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 0, 5), Padding = new Thickness(8, 5, 8, 5) };
            if (accent)
            {
                b.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 174, 96));
                b.Foreground = System.Windows.Media.Brushes.White;
            }
            b.Click += click;
            return b;
        }

        /// <summary>Le fonti sono file SEPARATI (una per file).</summary>
        private void Refresh()
        {
            // Rebuilds the list from scratch; this also clears the selection, and with it the
            // preview.
            _list.Items.Clear();
            // Files are sorted by path, ignoring case. A file that fails to load or loads as null
            // is skipped and does not stop the rest.
            foreach (var path in Directory.GetFiles(Folder, "*" + Ext).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var item = StudioStore.Load<MediaItem>(path);
                    if (item is null) continue;
                    // "Capture" shows as "scheda", "Web" as "webcam web", and any other
                    // `SourceKind` (including null) as "stream".
                    string kind = string.Equals(item.SourceKind, "Capture", StringComparison.OrdinalIgnoreCase) ? "scheda"
                        : string.Equals(item.SourceKind, "Web", StringComparison.OrdinalIgnoreCase) ? "webcam web" : "stream";
                    // Capture cards show their device, or the default-device text when none is
                    // set; other kinds show their `FilePath`.
                    string detail = kind == "scheda" ? (string.IsNullOrWhiteSpace(item.CaptureVideoDevice) ? "dispositivo predefinito" : item.CaptureVideoDevice) : item.FilePath;
                    _list.Items.Add(new ListBoxItem
                    {
                        Content = $"{item.Name}   [{kind}]   {detail}",
                        Tag = new Entry { Path = path, Item = item }
                    });
                }
                catch { }
            }
            _status.Text = _list.Items.Count == 0 ? "Nessuna fonte salvata: premi NUOVA FONTE." : $"{_list.Items.Count} fonti salvate in {Folder}";
        }

        /// <summary>
        /// Turns a source name into a file name: invalid file-name characters become '_', then
        /// spaces at the ends are trimmed. "Cam 1/North" becomes "Cam 1_North", and a blank result
        /// becomes "fonte".
        /// </summary>
        internal static string Sanitize(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim();
            return name == "" ? "fonte" : name;
        }

        /// <summary>Salva la fonte in un file proprio; se rinominata elimina il file precedente.</summary>
        private void Save(MediaItem item, string? oldPath)
        {
            // The file name comes from the item's name, so two sources that sanitize to the same
            // name share a file, and the later save overwrites the earlier one.
            string path = Path.Combine(Folder, Sanitize(item.Name) + Ext);
            StudioStore.Save(path, item);
            // The comparison ignores case, so renaming a source only in letter case does not
            // delete the file just written.
            if (!string.IsNullOrEmpty(oldPath) && !string.Equals(oldPath, path, StringComparison.OrdinalIgnoreCase))
                try { File.Delete(oldPath); } catch { }
        }

        /// <summary>
        /// The `Entry` behind the selected list item, or null when nothing is selected.
        /// </summary>
        private Entry? Selected => (_list.SelectedItem as ListBoxItem)?.Tag as Entry;

        private void New_Click(object sender, RoutedEventArgs e)
        {
            _preview.Stop("Anteprima non attiva");
            var dialog = new LiveSourceDialog(null) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            // A new source has no previous file, so nothing is deleted.
            Save(dialog.Result, null);
            Refresh();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var entry = Selected;
            if (entry is null) { _status.Text = "Seleziona una fonte."; return; }
            // Stops the preview before the dialog opens, while the source is being edited.
            _preview.Stop("Anteprima non attiva");
            var dialog = new LiveSourceDialog(entry.Item) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            // Saves `entry.Item` with its old path, so a rename removes the previous file.
            Save(entry.Item, entry.Path);
            Refresh();
        }

        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            var entry = Selected;
            if (entry is null) { _status.Text = "Seleziona una fonte."; return; }
            var copy = Clone(entry.Item);
            // The " copia" suffix gives the copy a different name, and so a different file.
            copy.DisplayName = entry.Item.Name + " copia";
            Save(copy, null);
            Refresh();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var entry = Selected;
            if (entry is null) { return; }
            if (MessageBox.Show(this, $"Eliminare \"{entry.Item.Name}\" dall'elenco?", "EDITOR LIVE", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A delete error is shown to the user; the list is refreshed either way.
            try { File.Delete(entry.Path); } catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            Refresh();
        }

        private void AddToPlaylist_Click(object sender, RoutedEventArgs e)
        {
            var entry = Selected;
            if (entry is null) { _status.Text = "Seleziona una fonte da aggiungere."; return; }
            // Passes a clone, so later changes in the playlist do not touch the item held by the
            // library.
            _addToPlaylist(Clone(entry.Item));
            _status.Text = $"Aggiunta alla playlist: {entry.Item.Name}";
        }

        /// <summary>
        /// Deep copy made by a JSON round trip with the `StudioStore` options; if deserializing
        /// gives null, a new empty `MediaItem` is returned.
        /// </summary>
        internal static MediaItem Clone(MediaItem item)
            => JsonSerializer.Deserialize<MediaItem>(JsonSerializer.Serialize(item, StudioStore.Json), StudioStore.Json) ?? new MediaItem();

        /// <summary>
        /// Ties a list row to its file path and the item loaded from it.
        /// </summary>
        private sealed class Entry { public string Path = ""; public MediaItem Item = new(); }
    }
}
