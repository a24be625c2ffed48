/*
 * Edits a list of RSS sources in place. The ObservableCollection passed to the constructor is the
 * one the window adds to, changes and clears, so every change is seen by whoever else holds it.
 * Each edit ends in Changed, which redraws the grid, updates the count and raises SourcesSaved.
 * CARICA IN REGIA raises SourceActivated with the selected item itself. Lists are saved to and
 * loaded from .scrss files through StudioStore.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace SeldaNex;

/// <summary>Editor RSS (non modale): la libreria degli URL, modificata sul posto nella stessa lista della regia; la lista si salva in un file .scrss (JSON).</summary>
public sealed class RssEditorWindow : Window
{
    public event EventHandler<RssSourceItem>? SourceActivated;
    public event EventHandler? SourcesSaved;

    private const string Filter = "Lista URL RSS|*.scrss";
    private readonly ObservableCollection<RssSourceItem> _sources;
    private readonly DataGrid _grid;
    private readonly TextBox _name, _url;
    private readonly TextBlock _status;

    public RssEditorWindow(ObservableCollection<RssSourceItem> sources)
    {
        _sources = sources;
        Title = "SeldaNex — Editor RSS";
        Width = 900; Height = 560; MinWidth = 640; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(23, 26, 32));
        Foreground = Brushes.White;

        _grid = PlaylistEditorWindow.MakeGrid(sources);
        _grid.Columns.Add(new DataGridTextColumn { Header = "Nome", Binding = new Binding(nameof(RssSourceItem.Name)), Width = 200 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Indirizzo URL", Binding = new Binding(nameof(RssSourceItem.Url)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Selecting a row copies its name and URL into the form, which is how SALVA MODIFICA
        // changes an existing source.
        _grid.SelectionChanged += (_, _) =>
        {
            if (_grid.SelectedItem is not RssSourceItem s) return;
            _name.Text = s.Name;
            _url.Text = s.Url;
        };
        _grid.MouseDoubleClick += (_, _) => LoadInRegia();

        // The form's change callbacks do nothing. The text boxes are read only when a button is
        // pressed.
        var form = new StudioForm(() => { });
        form.AddHeader("LIBRERIA URL");
        _name = form.AddText("Nome", "", _ => { });
        _url = form.AddText("Indirizzo URL", "", _ => { });
        form.Panel.Children.Add(new TextBlock { Text = "Esempio: https://sito.it/feed.xml", Foreground = Brushes.Gray, FontSize = 11, Margin = new Thickness(112, 0, 0, 4) });
        form.AddButtons(("AGGIUNGI URL", Add), ("SALVA MODIFICA", Edit), ("ELIMINA", Delete));
        form.AddButtons(("CARICA IN REGIA", LoadInRegia));
        form.AddButtons(("SALVA LISTA URL", SaveList), ("CARICA LISTA URL", LoadList));
        form.Panel.Width = 330;

        var header = new TextBlock
        {
            Text = "La libreria contiene gli indirizzi URL delle sorgenti RSS. Puoi creare più sorgenti, modificarle, eliminarle e salvarle in un unico file .scrss. Con CARICA IN REGIA la sorgente selezionata diventa attiva nella regia; il progetto .vplay salva automaticamente la libreria.",
            Foreground = new SolidColorBrush(Color.FromRgb(191, 199, 213)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 8, 8, 0)
        };
        _status = new TextBlock { Text = $"{sources.Count} sorgenti", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
        Content = PlaylistEditorWindow.Layout(this, header, _status, form.Panel, _grid);
    }

    private RssSourceItem? Selected => _grid.SelectedItem as RssSourceItem;

    /// <summary>Dopo ogni modifica della libreria la regia ricontrolla la sorgente attiva.</summary>
    private void Changed()
    {
        // RssSourceItem has plain properties without change notification, so after an in-place
        // edit the grid redraws its rows explicitly.
        _grid.Items.Refresh();
        _status.Text = $"{_sources.Count} sorgenti";
        SourcesSaved?.Invoke(this, EventArgs.Empty);
    }

    private void Add()
    {
        string url = _url.Text.Trim();
        if (url == "") { _url.Focus(); return; }
        var s = new RssSourceItem { Name = string.IsNullOrWhiteSpace(_name.Text) ? url : _name.Text.Trim(), Url = url };
        _sources.Add(s);
        Changed();
        _grid.SelectedItem = s;
    }

    private void Edit()
    {
        string url = _url.Text.Trim();
        // The selection is checked before the URL. The selected object itself is changed, so any
        // other holder of that instance sees the new values.
        if (Selected is not { } s) { _status.Text = "Nessun elemento selezionato"; return; }
        if (url == "") { _url.Focus(); return; }
        s.Name = string.IsNullOrWhiteSpace(_name.Text) ? url : _name.Text.Trim();
        s.Url = url;
        Changed();
    }

    private void Delete()
    {
        if (Selected is not { } s) { _status.Text = "Nessun elemento selezionato"; return; }
        _sources.Remove(s);
        Changed();
    }

    private void LoadInRegia()
    {
        if (Selected is not { } s) { _status.Text = "Nessun elemento selezionato"; return; }
        // The handler receives the library object itself, not a copy.
        SourceActivated?.Invoke(this, s);
        _status.Text = "Sorgente caricata in regia: " + s.Name;
    }

    private void SaveList()
    {
        var d = new SaveFileDialog { Filter = Filter, FileName = "Sorgenti RSS.scrss" };
        if (d.ShowDialog(this) != true) return;
        try
        {
            // The collection is copied into a List before saving. A failed write is reported in a
            // message box and leaves the collection untouched.
            StudioStore.Save(d.FileName, _sources.ToList());
            _status.Text = "Lista URL salvata: " + Path.GetFileName(d.FileName);
        }
        catch (Exception ex) { MessageBox.Show(this, "Errore: " + ex.Message); }
    }

    private void LoadList()
    {
        var d = new OpenFileDialog { Filter = Filter };
        if (d.ShowDialog(this) != true) return;
        try
        {
            // A file that loads as null gives an empty list, which clears the library. The
            // collection is refilled with Clear and Add rather than replaced, so the shared
            // instance stays the same object.
            var list = StudioStore.Load<List<RssSourceItem>>(d.FileName) ?? new();
            _sources.Clear();
            foreach (var s in list) _sources.Add(s);
            Changed();
            _status.Text = "Lista URL caricata: " + Path.GetFileName(d.FileName);
        }
        catch (Exception ex) { MessageBox.Show(this, "Errore: " + ex.Message); }
    }
}
