/*
 * Drives one editing tab for a single document type. The top holds a scaled preview stage with
 * on-air commands, the left holds a file library, and the right holds the form returned by the
 * supplied factory. Form edits restart a 400 ms timer, and the preview is rebuilt only when it
 * expires. Documents are files in a per-kind folder: loading replaces Doc and rebuilds both form
 * and preview, and _currentPath tracks the last loaded or saved file so the library can highlight
 * it. On-air commands hand a separately built visual to the output window under an id made from
 * the kind and the document name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SeldaNex;

/// <summary>
/// Comportamento comune delle schede STUDIO: libreria di documenti (una cartella per tipo), nuovo /
/// apri / salva / elimina, anteprima con debounce, e pilotaggio dell'onda sulla finestra di uscita.
/// </summary>
internal sealed class StudioTab<T> where T : class, IStudioDoc, new()
{
    /// <summary>
    /// Chooses the storage folder, the extension, the default name, and whether the timer buttons
    /// appear.
    /// </summary>
    private readonly string _kind;
    /// <summary>
    /// Given the document, the change callback and the rebuild callback, returns the form whose
    /// panel fills the right side.
    /// </summary>
    private readonly Func<T, Action, Action, StudioForm> _buildForm;
    /// <summary>
    /// Returns null when no output window is open, and every on-air command checks for that.
    /// </summary>
    private readonly Func<OutputWindow?> _getOutput;
    private readonly Action<string> _status;

    private readonly ListBox _lib;
    private readonly ScrollViewer _formHost;
    private readonly Grid _stage;
    private readonly DispatcherTimer _debounce;

    /// <summary>
    /// Preview currently on the stage, replaced on each refresh.
    /// </summary>
    private StudioVisual? _visual;
    /// <summary>
    /// Empty until the document has been loaded or saved.
    /// </summary>
    private string _currentPath = "";
    /// <summary>
    /// Set while the library list is rebuilt, so the selection changes this causes do not reload
    /// documents.
    /// </summary>
    private bool _busy;

    public T Doc { get; private set; } = new T();
    public Grid Root { get; }

    // ------------- costruzione -------------

    public StudioTab(string kind, Func<T, Action, Action, StudioForm> buildForm, Func<OutputWindow?> getOutput, Action<string> status)
    {
        _kind = kind;
        _buildForm = buildForm;
        _getOutput = getOutput;
        _status = status;
        _lib = new ListBox { Background = new SolidColorBrush(Color.FromRgb(32, 35, 40)), Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0) };
        _lib.SelectionChanged += Lib_SelectionChanged;
        _formHost = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 8, 8) };
        // The stage has the visual's native size, and the Viewbox below scales it down to 260
        // pixels high for display.
        _stage = new Grid { Width = StudioVisual.CW, Height = StudioVisual.CH, Background = Brushes.Black, ClipToBounds = true };
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _debounce.Tick += Debounce_Tick;

        // In alto l'anteprima 1920x1080 scalata con i comandi d'onda; sotto libreria e form.
        var air = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        air.Children.Add(MakeButton("ANTEPRIMA", Preview_Click));
        air.Children.Add(MakeButton("IN ONDA", OnAir_Click, accent: true));
        air.Children.Add(MakeButton("TOGLI", Off_Click));
        air.Children.Add(MakeButton("PROVA USCITA", Out_Click));
        // Only the timer kind gets the start/pause and reset commands.
        if (kind == "Timer")
        {
            air.Children.Add(MakeButton("▶ AVVIA / ❚❚ PAUSA", Start_Click));
            air.Children.Add(MakeButton("↺ AZZERA", Reset_Click));
        }
        var top = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(air, Dock.Right);
        top.Children.Add(air);
        top.Children.Add(new Viewbox { Child = _stage, Height = 260 });

        var files = new WrapPanel();
        files.Children.Add(MakeButton("NUOVO", New_Click));
        files.Children.Add(MakeButton("APRI", Open_Click));
        files.Children.Add(MakeButton("SALVA", Save_Click));
        files.Children.Add(MakeButton("SALVA CON NOME", SaveAs_Click));
        files.Children.Add(MakeButton("ELIMINA", Delete_Click));
        var left = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(files, Dock.Top);
        left.Children.Add(files);
        left.Children.Add(_lib);

        Root = new Grid { Background = new SolidColorBrush(Color.FromRgb(23, 26, 32)) };
        Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumnSpan(top, 2);
        Grid.SetRow(left, 1);
        Grid.SetRow(_formHost, 1);
        Grid.SetColumn(_formHost, 1);
        Root.Children.Add(top);
        Root.Children.Add(left);
        Root.Children.Add(_formHost);

        // The new document is named first so the form and preview show that name, and then
        // existing files are listed.
        Doc.Name = DefaultName();
        RebuildForm();
        Refresh();
        RefreshLibrary();
    }

    private static Button MakeButton(string text, RoutedEventHandler click, bool accent = false)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 4), Padding = new Thickness(10, 5, 10, 5) };
        if (accent) { b.Background = new SolidColorBrush(Color.FromRgb(0x27, 0xae, 0x60)); b.Foreground = Brushes.White; }
        b.Click += click;
        return b;
    }

    private string DefaultName() => _kind switch
    {
        "Clock" => "Orologio",
        "Timer" => "Timer",
        "Title" => "Titolo",
        "Rss" => "Lista RSS",
        _ => "CG",
    };

    /// <summary>
    /// Computed on each use from the current name. After renaming a document that is on air, TOGLI
    /// and the timer commands address a different id from the one that was shown.
    /// </summary>
    private string OnAirId => _kind + ":" + Doc.Name;

    private void RebuildForm()
    {
        // Creates a fresh form bound to the current Doc, which is needed whenever loading or NUOVO
        // replaces Doc.
        var f = _buildForm(Doc, OnChanged, RebuildFormAndRefresh);
        _formHost.Content = f.Panel;
    }

    private void RebuildFormAndRefresh() => RebuildForm();

    private void OnChanged()
    {
        // Stop followed by Start resets the wait: three keystrokes 100 ms apart give a single
        // refresh 400 ms after the last one.
        _debounce.Stop();   // niente anteprima pesante a ogni carattere digitato
        _debounce.Start();
    }

    private void Refresh()
    {
        // Render errors go to the status line rather than a dialog, so a refresh triggered while
        // typing does not open a popup.
        try
        {
            // The old visual is removed first so the stage holds one preview.
            if (_visual != null) _stage.Children.Remove(_visual);
            _visual = StudioRenderer.Build(Doc);
            _stage.Children.Add(_visual);
        }
        catch (Exception ex) { _status("Errore anteprima: " + ex.Message); }
    }

    // ------------- libreria -------------

    private string Folder => StudioStore.Folder(_kind);
    private string Ext => StudioStore.Extension(_kind);

    /// <summary>
    /// Lists this kind's folder sorted case-insensitively, shows names without the extension, keeps
    /// the full path in Tag, and reselects the current file. Errors are swallowed, leaving whatever
    /// was listed before the failure.
    /// </summary>
    private void RefreshLibrary()
    {
        _busy = true;
        try
        {
            _lib.Items.Clear();
            foreach (var file in Directory.GetFiles(Folder, "*" + Ext).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(file);
                // Trims the extension, e.g. with extension ".abc", "Meteo.abc" becomes "Meteo".
                name = name[..^Ext.Length];
                var item = new ListBoxItem { Content = name, Tag = file };
                _lib.Items.Add(item);
                if (string.Equals(file, _currentPath, StringComparison.OrdinalIgnoreCase)) item.IsSelected = true;
            }
        }
        catch { }
        finally { _busy = false; }
    }

    private void Lib_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_busy) return;
        // A null selection, such as the one NUOVO sets, loads nothing.
        if (_lib.SelectedItem is ListBoxItem li && li.Tag is string path) LoadFrom(path);
    }

    /// <summary>
    /// Doc and the path change only after a successful load, so a failed open keeps the current
    /// document in the editor.
    /// </summary>
    private void LoadFrom(string path)
    {
        try
        {
            var d = StudioStore.Load<T>(path);
            if (d == null) throw new InvalidDataException("File vuoto o non valido.");
            Doc = d;
            _currentPath = path;
            RebuildForm();
            Refresh();
            _status("Caricato: " + d.Name);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossibile aprire il file:\n" + ex.Message, "STUDIO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        var d = new T();
        d.Name = DefaultName();
        Doc = d;
        _currentPath = "";
        // This raises Lib_SelectionChanged, but the null item loads nothing.
        _lib.SelectedItem = null;
        RebuildForm();
        Refresh();
        _status("Nuovo blocco.");
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            InitialDirectory = Folder,
            Filter = "Blocchi LorveVex (*.json)|*.json|Tutti i file|*.*",
        };
        if (dlg.ShowDialog() == true)
        {
            LoadFrom(dlg.FileName);
            // Highlights the opened file if it lies in the library folder.
            RefreshLibrary();
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Only the file selected in the library can be deleted.
        if (_lib.SelectedItem is not ListBoxItem li || li.Tag is not string path) return;
        if (MessageBox.Show($"Eliminare \"{li.Content}\" dalla libreria?", "STUDIO",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { File.Delete(path); } catch (Exception ex) { MessageBox.Show(ex.Message); }
        // The document stays in the editor but is no longer tied to a file.
        if (string.Equals(path, _currentPath, StringComparison.OrdinalIgnoreCase)) _currentPath = "";
        RefreshLibrary();
    }

    /// <summary>
    /// Replaces characters that are invalid in file names, then trims: "A/B: x " becomes "A_B_ x",
    /// and a blank name becomes "senza nome".
    /// </summary>
    private static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim();
        return name.Length == 0 ? "senza nome" : name;
    }

    private void Save(bool asNew)
    {
        try
        {
            // A plain save always writes to the library folder under the sanitized current name,
            // not to _currentPath. A renamed document therefore goes to a new file, and a file
            // opened from elsewhere is written into the folder.
            var path = Path.Combine(Folder, Sanitize(Doc.Name) + Ext);
            if (asNew)
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    InitialDirectory = Folder,
                    FileName = Sanitize(Doc.Name) + Ext,
                    Filter = "Blocchi LorveVex (*.json)|*.json",
                };
                // Cancelling returns without saving or posting a status.
                if (dlg.ShowDialog() != true) return;
                path = dlg.FileName;
            }
            StudioStore.Save(path, Doc);
            // Remembered so RefreshLibrary highlights the saved file.
            _currentPath = path;
            RefreshLibrary();
            _status("Salvato: " + path);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Salvataggio non riuscito:\n" + ex.Message, "STUDIO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ------------- onda -------------

    private void OnAir_Click(object sender, RoutedEventArgs e)
    {
        var o = _getOutput();
        if (o == null) { MessageBox.Show("Apri prima l'uscita (OUTPUT) dalla regia.", "STUDIO"); return; }
        try
        {
            // Built separately from the preview visual, so the output window receives its own
            // instance.
            var v = StudioRenderer.Build(Doc);
            // Set only when the document has a file, in the form kind|path.
            if (!string.IsNullOrEmpty(_currentPath)) v.SourceRef = _kind + "|" + _currentPath;
            o.StudioShow(OnAirId, v);
            _status("IN ONDA: " + Doc.Name);
        }
        catch (Exception ex) { MessageBox.Show("Errore: " + ex.Message, "STUDIO"); }
    }

    private void Off_Click(object sender, RoutedEventArgs e) => _getOutput()?.StudioHide(OnAirId, true);

    private void Save_Click(object sender, RoutedEventArgs e) => Save(false);

    private void SaveAs_Click(object sender, RoutedEventArgs e) => Save(true);

    private void Preview_Click(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Plays the exit on the preview visual only, with a no-op completion callback.
    /// </summary>
    private void Out_Click(object sender, RoutedEventArgs e) => _visual?.PlayOut(() => { });

    private StudioTimerController? OnAirTimer()
        => _getOutput()?.StudioVisualOf(OnAirId)?.Timer ?? _visual?.Timer;

    private void Start_Click(object sender, RoutedEventArgs e) => OnAirTimer()?.Toggle();
    private void Reset_Click(object sender, RoutedEventArgs e) => OnAirTimer()?.Reset();

    private void Debounce_Tick(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire once per burst of edits.
        _debounce.Stop();
        Refresh();
    }
}
