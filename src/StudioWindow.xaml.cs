/*
 * Builds a studio window with five editor tabs: clock, titles, RSS, CG and timer. Each tab is a
 * StudioTab over its own document type and receives a form-builder method, the output-window
 * getter and SetStatus. Each builder binds one control per document property through a setter
 * lambda and hands the tab's changed callback to a new StudioForm. The window attaches to the
 * output window's StudioChanged event and lists what is currently on air in StatusText. The CG
 * builder also keeps the selected layer in a window field, so the selection survives each rebuild
 * of that form.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex;

public partial class StudioWindow : Window
{
    /// <summary>
    /// Called again on every subscribe attempt because it can return null, so the output window can
    /// appear after this window is created.
    /// </summary>
    private readonly Func<OutputWindow?> _getOutput;
    /// <summary>
    /// Output window that currently has OnStudioChanged attached. It is kept so the handler can be
    /// removed when a different output window shows up or this window closes.
    /// </summary>
    private OutputWindow? _subscribed;

    // Elenco delle animazioni disponibili, pubblico per l'uso da altre classi.
    public static readonly string[] Animations = { "Nessuna", "Dissolvenza", "Scorri da sinistra", "Scorri da destra",
        "Scorri dall'alto", "Scorri dal basso", "Zoom", "Rimbalzo" };
    /// <summary>
    /// Shared by the title form and by text layers in the CG form.
    /// </summary>
    private static readonly string[] Aligns = { "Sinistra", "Centro", "Destra" };

    /// <summary>
    /// Index into the current CG document's Layers, or -1 for no selection. It is a window field
    /// rather than a local of BuildCgForm, so it outlives each rebuilt form.
    /// </summary>
    private int _cgSel = -1;

    public StudioWindow(Func<OutputWindow?> getOutput)
    {
        InitializeComponent();
        _getOutput = getOutput;

        // Tab order sets the SelectTab indices: 0 clock, 1 titles, 2 RSS, 3 CG, 4 timer. Each
        // tab's Root becomes the page content.
        Tabs.Items.Add(new TabItem { Header = "OROLOGIO",
            Content = new StudioTab<StudioClockDoc>("Clock", BuildClockForm, getOutput, SetStatus).Root });
        Tabs.Items.Add(new TabItem { Header = "TITOLI",
            Content = new StudioTab<StudioTitleDoc>("Title", BuildTitleForm, getOutput, SetStatus).Root });
        Tabs.Items.Add(new TabItem { Header = "RSS",
            Content = new StudioTab<StudioRssDoc>("Rss", BuildRssForm, getOutput, SetStatus).Root });
        Tabs.Items.Add(new TabItem { Header = "CG",
            Content = new StudioTab<StudioCgDoc>("Cg", BuildCgForm, getOutput, SetStatus).Root });
        Tabs.Items.Add(new TabItem { Header = "TIMER",
            Content = new StudioTab<StudioTimerDoc>("Timer", BuildTimerForm, getOutput, SetStatus).Root });

        // First subscribe attempt. SetStatus and HideAll_Click retry it, because the getter may
        // still return null at this point.
        Loaded += (_, _) => Subscribe();
        // Detaches on close so the output window's event stops calling into a closed window.
        Closed += (_, _) => { if (_subscribed != null) _subscribed.StudioChanged -= OnStudioChanged; };
    }

    // Seleziona la pagina (0..4).
    public void SelectTab(int index)
    {
        // Out-of-range indices are ignored, so the current page stays selected.
        if (index >= 0 && index < Tabs.Items.Count) Tabs.SelectedIndex = index;
    }

    /// <summary>
    /// Safe to call repeatedly. It returns early when there is no output window or it is already
    /// subscribed to the same one. Otherwise it moves the handler from the old window to the new
    /// one.
    /// </summary>
    private void Subscribe()
    {
        var o = _getOutput();
        if (o == null || ReferenceEquals(o, _subscribed)) return;
        if (_subscribed != null) _subscribed.StudioChanged -= OnStudioChanged;
        _subscribed = o;
        o.StudioChanged += OnStudioChanged;
        // Refreshes the status at once instead of waiting for the output window's next change.
        OnStudioChanged();
    }

    /// <summary>
    /// Queued through the window's Dispatcher, so StatusText is touched on the UI thread whichever
    /// thread raised the event.
    /// </summary>
    private void OnStudioChanged() => Dispatcher.BeginInvoke(() =>
    {
        // Reads _subscribed when the queued work runs, not when it was queued, so a subscription
        // switch in between is respected.
        var o = _subscribed;
        if (o == null) return;
        var ids = o.StudioActiveIds;
        // Each id shows only the text after its first colon. For example, "Title:Main" becomes
        // "Main". An id without a colon gives IndexOf -1, and +1 makes the range start at 0, so
        // the whole id is shown. Several ids are joined with "  |  ".
        StatusText.Text = ids.Count == 0
            ? "Nessun blocco in onda."
            : "IN ONDA: " + string.Join("  |  ", ids.Select(i => i[(i.IndexOf(':') + 1)..]));
    });

    /// <summary>
    /// Passed to every tab. The message stays until the next StudioChanged update overwrites
    /// StatusText.
    /// </summary>
    private void SetStatus(string text)
    {
        StatusText.Text = text;
        // Each status message from a tab is also a chance to attach to an output window that
        // appeared later.
        Subscribe();
    }

    private void HideAll_Click(object sender, RoutedEventArgs e)
    {
        // Subscribing first ensures the status bar receives the change that the hide-all causes.
        Subscribe();
        // With no output window, the null-conditional makes the button do nothing.
        _getOutput()?.StudioHideAll(immediate: true);
    }

    // =====================================================================
    // Form: orologio
    // =====================================================================
    private StudioForm BuildClockForm(StudioClockDoc d, Action changed, Action rebuild)
    {
        // Each Add call shows the document's current value and writes edits back through its
        // lambda. The numbers after the label are the control's minimum and maximum. The rebuild
        // callback is not used here because the clock form has a fixed layout.
        var form = new StudioForm(changed);
        form.AddText("Nome", d.Name, v => d.Name = v, multi: false);
        form.AddCombo("Stile", new[] { "Digitale", "Analogico" }, d.Style, v => d.Style = v);
        form.AddHeader("Aspetto");
        form.AddNumber("Dimensione", 30, 1000, d.Size, v => d.Size = v);
        form.AddFont("Carattere", d.Font, v => d.Font = v);
        form.AddCheck("Grassetto", d.Bold, v => d.Bold = v);
        form.AddColor("Colore testo", d.TextColor, v => d.TextColor = v);
        form.AddHeader("Digitale");
        form.AddCheck("Formato 24 ore", d.Format24, v => d.Format24 = v);
        form.AddCheck("Mostra secondi", d.ShowSeconds, v => d.ShowSeconds = v);
        form.AddCheck("Mostra data", d.ShowDate, v => d.ShowDate = v);
        form.AddHeader("Sfondo");
        form.AddCombo("Sfondo", new[] { "Nessuno", "Rettangolo", "Arrotondato" }, d.BackMode, v => d.BackMode = v);
        form.AddColor("Colore sfondo", d.BackColor, v => d.BackColor = v);
        form.AddNumber("Opacità sfondo", 0, 1, d.BackOpacity, v => d.BackOpacity = v);
        form.AddNumber("Margine interno", 0, 150, d.Padding, v => d.Padding = v);
        form.AddColor("Colore bordo", d.BorderColor, v => d.BorderColor = v);
        form.AddNumber("Spessore bordo", 0, 40, d.BorderThickness, v => d.BorderThickness = v);
        form.AddHeader("Analogico");
        form.AddColor("Colore quadrante", d.FaceColor, v => d.FaceColor = v);
        form.AddColor("Colore lancette", d.HandColor, v => d.HandColor = v);
        form.AddCheck("Lancetta secondi", d.ShowSecondHand, v => d.ShowSecondHand = v);
        form.AddColor("Colore secondi", d.SecondHandColor, v => d.SecondHandColor = v);
        form.AddCheck("Numeri 1-12", d.ShowNumbers, v => d.ShowNumbers = v);
        form.AddHeader("Posizione e animazione");
        // Position uses a 0..1 range here, unlike CG layers, whose coordinates go up to
        // StudioVisual.CW and CH.
        form.AddNumber("Posizione X", 0, 1, d.X, v => d.X = v);
        form.AddNumber("Posizione Y", 0, 1, d.Y, v => d.Y = v);
        form.AddCombo("Entrata", Animations, d.AnimIn, v => d.AnimIn = v);
        form.AddCombo("Uscita", Animations, d.AnimOut, v => d.AnimOut = v);
        // The cast to int drops any fractional part, so 250.7 is stored as 250 ms.
        form.AddNumber("Durata (ms)", 50, 5000, d.AnimMs, v => d.AnimMs = (int)v);
        return form;
    }

    // =====================================================================
    // Form: timer (conto alla rovescia / cronometro)
    // =====================================================================
    private StudioForm BuildTimerForm(StudioTimerDoc d, Action changed, Action rebuild)
    {
        // Same binding pattern as the clock form. The timer adds time, end-of-run sound and
        // after-end behaviour.
        var form = new StudioForm(changed);
        form.AddText("Nome", d.Name, v => d.Name = v, multi: false);
        form.AddCombo("Funzione", new[] { "Conto alla rovescia", "Cronometro" }, d.Mode, v => d.Mode = v);
        form.AddCombo("Stile", new[] { "Digitale", "Analogico" }, d.Style, v => d.Style = v);
        form.AddHeader("Tempo");
        // Minutes (0..600) and Seconds (0..59) are stored as separate integers. 90 seconds must be
        // entered as 1 minute and 30 seconds.
        form.AddNumber("Minuti (durata, oppure segnale a…)", 0, 600, d.Minutes, v => d.Minutes = (int)v);
        form.AddNumber("Secondi", 0, 59, d.Seconds, v => d.Seconds = (int)v);
        form.AddCheck("Parte appena va in onda", d.AutoStart, v => d.AutoStart = v);
        form.AddCheck("Mostra decimi di secondo", d.ShowTenths, v => d.ShowTenths = v);
        form.AddNumber("Ultimi secondi in colore di allarme", 0, 120, d.WarnSeconds, v => d.WarnSeconds = (int)v);
        form.AddColor("Colore di allarme", d.WarnColor, v => d.WarnColor = v);
        form.AddHeader("Aspetto");
        form.AddNumber("Dimensione", 60, 1000, d.Size, v => d.Size = v);
        form.AddFont("Carattere", d.Font, v => d.Font = v);
        form.AddCheck("Grassetto", d.Bold, v => d.Bold = v);
        form.AddColor("Colore testo", d.TextColor, v => d.TextColor = v);
        form.AddCombo("Sfondo", new[] { "Nessuno", "Rettangolo", "Arrotondato" }, d.BackMode, v => d.BackMode = v);
        form.AddColor("Colore sfondo", d.BackColor, v => d.BackColor = v);
        form.AddNumber("Opacità sfondo", 0, 1, d.BackOpacity, v => d.BackOpacity = v);
        form.AddNumber("Margine interno", 0, 150, d.Padding, v => d.Padding = v);
        form.AddColor("Colore bordo", d.BorderColor, v => d.BorderColor = v);
        form.AddNumber("Spessore bordo", 0, 40, d.BorderThickness, v => d.BorderThickness = v);
        form.AddHeader("Analogico");
        form.AddColor("Colore quadrante", d.FaceColor, v => d.FaceColor = v);
        form.AddColor("Colore lancette e tacche", d.HandColor, v => d.HandColor = v);
        form.AddColor("Colore lancetta secondi", d.SecondHandColor, v => d.SecondHandColor = v);
        form.AddCheck("Anello di avanzamento", d.ShowRing, v => d.ShowRing = v);
        form.AddColor("Colore anello", d.RingColor, v => d.RingColor = v);
        form.AddCheck("Numeri sul quadrante", d.ShowNumbers, v => d.ShowNumbers = v);
        form.AddCheck("Tempo scritto sotto", d.ShowReadout, v => d.ShowReadout = v);
        form.AddHeader("Alla fine");
        // The sound choices come from StudioSound.Choices, so this list and the player share one
        // source.
        form.AddCombo("Suono", StudioSound.Choices, d.EndSound, v => d.EndSound = v);
        form.AddFile("File audio (per \"File audio\")", d.SoundFile, v => d.SoundFile = v,
            "Audio|*.wav;*.mp3;*.m4a;*.wma;*.aac|Tutti i file|*.*");
        form.AddNumber("Ripetizioni del suono", 1, 10, d.SoundRepeat, v => d.SoundRepeat = (int)v);
        form.AddNumber("Volume (solo file audio)", 0, 1, d.SoundVolume, v => d.SoundVolume = v);
        // Plays using the document d as currently edited, so changed sound settings can be heard
        // right away.
        form.AddButtons(("▶ PROVA SUONO", () => StudioSound.Play(d)));
        form.AddCombo("Dopo la fine", new[] { "Resta a zero", "Lampeggia a zero", "Togli dall'onda" },
            d.EndBehavior, v => d.EndBehavior = v);
        form.AddHeader("Posizione e animazione");
        form.AddNumber("Posizione X", 0, 1, d.X, v => d.X = v);
        form.AddNumber("Posizione Y", 0, 1, d.Y, v => d.Y = v);
        form.AddCombo("Entrata", Animations, d.AnimIn, v => d.AnimIn = v);
        form.AddCombo("Uscita", Animations, d.AnimOut, v => d.AnimOut = v);
        form.AddNumber("Durata (ms)", 50, 5000, d.AnimMs, v => d.AnimMs = (int)v);
        return form;
    }

    // =====================================================================
    // Form: titoli
    // =====================================================================
    private StudioForm BuildTitleForm(StudioTitleDoc d, Action changed, Action rebuild)
    {
        // Same pattern. The title form adds a multi-line text, italics, alignment and a scrolling
        // mode with speed and loop.
        var form = new StudioForm(changed);
        form.AddText("Nome", d.Name, v => d.Name = v, multi: false);
        form.AddText("Testo", d.Text, v => d.Text = v, multi: true);
        form.AddHeader("Carattere");
        form.AddNumber("Dimensione", 10, 700, d.Size, v => d.Size = v);
        form.AddFont("Carattere", d.Font, v => d.Font = v);
        form.AddCheck("Grassetto", d.Bold, v => d.Bold = v);
        form.AddCheck("Corsivo", d.Italic, v => d.Italic = v);
        form.AddCombo("Allineamento", Aligns, d.Align, v => d.Align = v);
        form.AddColor("Colore testo", d.TextColor, v => d.TextColor = v);
        form.AddCheck("Ombra", d.Shadow, v => d.Shadow = v);
        form.AddHeader("Sfondo");
        // Titles have a fourth background option, "Barra intera", which the clock and timer forms
        // do not offer.
        form.AddCombo("Sfondo", new[] { "Nessuno", "Rettangolo", "Arrotondato", "Barra intera" }, d.BackMode, v => d.BackMode = v);
        form.AddColor("Colore sfondo", d.BackColor, v => d.BackColor = v);
        form.AddNumber("Opacità sfondo", 0, 1, d.BackOpacity, v => d.BackOpacity = v);
        form.AddNumber("Margine interno", 0, 200, d.Padding, v => d.Padding = v);
        form.AddColor("Colore bordo", d.BorderColor, v => d.BorderColor = v);
        form.AddNumber("Spessore bordo", 0, 40, d.BorderThickness, v => d.BorderThickness = v);
        form.AddHeader("Movimento");
        form.AddCombo("Modo", new[] { "Fisso", "Scorrimento orizzontale", "Scorrimento verticale" }, d.Mode, v => d.Mode = v);
        form.AddNumber("Velocità (px/s)", 20, 1500, d.Speed, v => d.Speed = v);
        form.AddCheck("Ripeti", d.Loop, v => d.Loop = v);
        form.AddHeader("Posizione e animazione");
        form.AddNumber("Posizione X", 0, 1, d.X, v => d.X = v);
        form.AddNumber("Posizione Y", 0, 1, d.Y, v => d.Y = v);
        form.AddCombo("Entrata", Animations, d.AnimIn, v => d.AnimIn = v);
        form.AddCombo("Uscita", Animations, d.AnimOut, v => d.AnimOut = v);
        form.AddNumber("Durata (ms)", 50, 5000, d.AnimMs, v => d.AnimMs = (int)v);
        return form;
    }

    // =====================================================================
    // Form: RSS
    // =====================================================================
    private StudioForm BuildRssForm(StudioRssDoc d, Action changed, Action rebuild)
    {
        // Besides the plain bindings, the RSS form edits the d.Sources list through a list box and
        // three buttons.
        var form = new StudioForm(changed);
        form.AddText("Nome lista", d.Name, v => d.Name = v, multi: false);

        form.AddHeader("Fonti della lista");
        // The list box is filled by hand and not data-bound, so every change to d.Sources must be
        // followed by RefreshList.
        var lb = new ListBox { Height = 150, Background = new SolidColorBrush(Color.FromRgb(32, 35, 40)), Foreground = Brushes.White };
        // Clears and re-adds one line per source in d.Sources order. That keeps list index i equal
        // to d.Sources index i, which the toggle and delete buttons rely on. For example, an
        // enabled source named "News" shows as "✔ News  —  " followed by its URL.
        void RefreshList()
        {
            lb.Items.Clear();
            foreach (var s in d.Sources)
                lb.Items.Add((s.Enabled ? "✔ " : "✖ ") + (string.IsNullOrWhiteSpace(s.Name) ? s.Url : s.Name) + "  —  " + s.Url);
        }
        RefreshList();
        form.Panel.Children.Add(lb);

        // Righe per aggiungere una fonte.
        string newName = "", newUrl = "";
        var tbName = form.AddText("Nome fonte", "", v => newName = v, multi: false);
        var tbUrl = form.AddText("Indirizzo RSS", "", v => newUrl = v, multi: false);
        form.AddButtons(
            ("AGGIUNGI", () =>
            {
                // Only a blank URL is rejected. A blank name falls back to the URL entered.
                if (string.IsNullOrWhiteSpace(newUrl)) { MessageBox.Show("Inserisci l'indirizzo del feed RSS.", "RSS"); return; }
                d.Sources.Add(new RssSourceItem { Name = string.IsNullOrWhiteSpace(newName) ? newUrl : newName, Url = newUrl.Trim(), Enabled = true });
                tbName.Clear(); tbUrl.Clear();
                RefreshList(); changed();
            }),
            ("ATTIVA / DISATTIVA", () =>
            {
                // With nothing selected, SelectedIndex is -1 and the button does nothing.
                int i = lb.SelectedIndex;
                if (i < 0) return;
                d.Sources[i].Enabled = !d.Sources[i].Enabled;
                // RefreshList clears the items, which drops the selection, so the previous index
                // is selected again.
                RefreshList(); lb.SelectedIndex = i; changed();
            }),
            ("ELIMINA", () =>
            {
                int i = lb.SelectedIndex;
                if (i < 0) return;
                // Removing at the list index deletes the matching source because the two orders
                // match. The selection is not restored afterwards.
                d.Sources.RemoveAt(i);
                RefreshList(); changed();
            }));

        form.AddHeader("Testo");
        form.AddText("Etichetta", d.Label, v => d.Label = v, multi: false);
        form.AddColor("Colore etichetta", d.LabelColor, v => d.LabelColor = v);
        form.AddText("Separatore", d.Separator, v => d.Separator = v, multi: false);
        form.AddNumber("Notizie per fonte", 1, 50, d.MaxItemsPerSource, v => d.MaxItemsPerSource = (int)v);
        form.AddNumber("Aggiorna ogni (s)", 60, 3600, d.RefreshSeconds, v => d.RefreshSeconds = (int)v);
        form.AddNumber("Dimensione", 12, 300, d.Size, v => d.Size = v);
        form.AddFont("Carattere", d.Font, v => d.Font = v);
        form.AddCheck("Grassetto", d.Bold, v => d.Bold = v);
        form.AddColor("Colore testo", d.TextColor, v => d.TextColor = v);
        form.AddHeader("Barra");
        form.AddColor("Colore barra", d.BackColor, v => d.BackColor = v);
        form.AddNumber("Opacità barra", 0, 1, d.BackOpacity, v => d.BackOpacity = v);
        form.AddNumber("Velocità (px/s)", 20, 1000, d.Speed, v => d.Speed = v);
        form.AddNumber("Posizione Y", 0, 1, d.Y, v => d.Y = v);
        form.AddCombo("Entrata", Animations, d.AnimIn, v => d.AnimIn = v);
        form.AddCombo("Uscita", Animations, d.AnimOut, v => d.AnimOut = v);
        form.AddNumber("Durata (ms)", 50, 5000, d.AnimMs, v => d.AnimMs = (int)v);
        return form;
    }

    // =====================================================================
    // Form: generatore di caratteri
    // =====================================================================
    private StudioForm BuildCgForm(StudioCgDoc d, Action changed, Action rebuild)
    {
        // Unlike the other forms, this form changes its shape: the selected layer decides which
        // editor fields appear. Every selection or layer-list change sets _cgSel and calls
        // rebuild.
        var form = new StudioForm(changed);
        form.AddText("Nome CG", d.Name, v => d.Name = v, multi: false);

        form.AddHeader("Sfondo");
        form.AddCombo("Sfondo", new[] { "Trasparente", "Colore", "Gradiente", "Immagine" }, d.BackMode, v => d.BackMode = v);
        form.AddColor("Colore 1", d.BackColor, v => d.BackColor = v);
        form.AddColor("Colore 2 (gradiente)", d.BackColor2, v => d.BackColor2 = v);
        form.AddFile("Immagine sfondo", d.BackImage, v => d.BackImage = v,
            "Immagini|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tutti i file|*.*");
        form.AddNumber("Opacità sfondo", 0, 1, d.BackOpacity, v => d.BackOpacity = v);
        form.AddNumber("Sparisce dopo (s, 0 = no)", 0, 300, d.HoldSeconds, v => d.HoldSeconds = (int)v);

        form.AddHeader("Livelli (dal basso verso l'alto)");
        var lb = new ListBox { Height = 140, Background = new SolidColorBrush(Color.FromRgb(32, 35, 40)), Foreground = Brushes.White };
        foreach (var l in d.Layers) lb.Items.Add(new ListBoxItem { Content = l.ToString() });
        // Clamps a selection left over from a larger layer list. With zero layers, it becomes -1.
        if (_cgSel >= d.Layers.Count) _cgSel = d.Layers.Count - 1;
        lb.SelectedIndex = _cgSel;
        // Attached after SelectedIndex is set, so the initial selection does not trigger it. The
        // comparison skips rebuilding when the selection already matches _cgSel.
        lb.SelectionChanged += (_, _) =>
        {
            if (lb.SelectedIndex != _cgSel) { _cgSel = lb.SelectedIndex; rebuild(); }
        };
        form.Panel.Children.Add(lb);
        form.AddButtons(
            ("+ TESTO", () => AddCgLayer("Testo")),
            ("+ RETTANGOLO", () => AddCgLayer("Rettangolo")),
            ("+ ELLISSE", () => AddCgLayer("Ellisse")),
            ("+ IMMAGINE", () => AddCgLayer("Immagine")));
        form.AddButtons(
            ("DUPLICA", () =>
            {
                if (_cgSel < 0 || _cgSel >= d.Layers.Count) return;
                // A JSON round trip produces a deep copy that shares no references with the source
                // layer. This needs StudioCgLayer to serialize and deserialize fully.
                var c = JsonSerializer.Deserialize<StudioCgLayer>(JsonSerializer.Serialize(d.Layers[_cgSel]))!;
                // Gives the copy its own id: the first 8 hex characters of a new GUID.
                c.Id = Guid.NewGuid().ToString("N")[..8];
                c.Name = d.Layers[_cgSel].Name + " copia"; c.X += 30; c.Y += 30;
                // The list runs bottom to top, so inserting at _cgSel + 1 places the copy just
                // above the original. The copy then becomes the selection.
                d.Layers.Insert(_cgSel + 1, c);
                _cgSel++;
                rebuild(); changed();
            }),
            ("ELIMINA", () =>
            {
                if (_cgSel < 0 || _cgSel >= d.Layers.Count) return;
                d.Layers.RemoveAt(_cgSel);
                // The selection stays at the same index, or moves to the new last layer if the
                // deleted one was last. After deleting the only layer it is -1.
                _cgSel = Math.Min(_cgSel, d.Layers.Count - 1);
                rebuild(); changed();
            }),
            ("▲ SU", () =>
            {
                // "Up" swaps with the next index, because a higher index is higher in the stack.
                // The top layer, at index Count - 1, cannot move up.
                if (_cgSel < 0 || _cgSel >= d.Layers.Count - 1) return;
                (d.Layers[_cgSel], d.Layers[_cgSel + 1]) = (d.Layers[_cgSel + 1], d.Layers[_cgSel]);
                _cgSel++;
                rebuild(); changed();
            }),
            ("▼ GIÙ", () =>
            {
                // "Down" swaps with the previous index. Layer 0 is already at the bottom and
                // cannot move down.
                if (_cgSel <= 0 || _cgSel >= d.Layers.Count) return;
                (d.Layers[_cgSel], d.Layers[_cgSel - 1]) = (d.Layers[_cgSel - 1], d.Layers[_cgSel]);
                _cgSel--;
                rebuild(); changed();
            }));

        // The per-layer editor appears only when the selection is a valid index. Otherwise the
        // form ends after the buttons.
        if (_cgSel >= 0 && _cgSel < d.Layers.Count)
        {
            var l = d.Layers[_cgSel];
            form.AddHeader("Livello selezionato: " + l.Kind);
            // Renaming updates the list entry in place through RefreshLayerItem instead of
            // rebuilding the form.
            form.AddText("Nome livello", l.Name, v => { l.Name = v; RefreshLayerItem(l); }, multi: false);
            // The kinds handled are "Testo", "Immagine" and, in the final branch, the shape kinds
            // "Rettangolo" and "Ellisse".
            if (l.Kind == "Testo")
            {
                form.AddText("Testo", l.Text, v => l.Text = v, multi: true);
                form.AddNumber("Dimensione", 6, 700, l.FontSize, v => l.FontSize = v);
                form.AddFont("Carattere", l.Font, v => l.Font = v);
                form.AddCheck("Grassetto", l.Bold, v => l.Bold = v);
                form.AddCheck("Corsivo", l.Italic, v => l.Italic = v);
                form.AddCombo("Allineamento", Aligns, l.Align, v => l.Align = v);
                form.AddColor("Colore testo", l.Fill, v => l.Fill = v);
                form.AddColor("Colore contorno/ombra", l.Stroke, v => l.Stroke = v);
                form.AddNumber("Spessore ombra", 0, 20, l.StrokeThickness, v => l.StrokeThickness = v);
            }
            else if (l.Kind == "Immagine")
            {
                form.AddFile("File immagine", l.ImagePath, v => l.ImagePath = v,
                    "Immagini|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tutti i file|*.*");
            }
            else
            {
                form.AddColor("Riempimento", l.Fill, v => l.Fill = v);
                form.AddColor("Colore bordo", l.Stroke, v => l.Stroke = v);
                form.AddNumber("Spessore bordo", 0, 60, l.StrokeThickness, v => l.StrokeThickness = v);
                // Corner radius applies only to rectangles. Ellipses share the fill and border
                // fields but not this one.
                if (l.Kind == "Rettangolo")
                    form.AddNumber("Angoli arrotondati", 0, 300, l.CornerRadius, v => l.CornerRadius = v);
            }
            form.AddHeader("Posizione");
            // X and Y can go down to -500, which allows partly off-canvas placement. Width and
            // height are at least 1.
            form.AddNumber("X", -500, StudioVisual.CW, l.X, v => l.X = v);
            form.AddNumber("Y", -500, StudioVisual.CH, l.Y, v => l.Y = v);
            form.AddNumber("Larghezza", 1, StudioVisual.CW, l.W, v => l.W = v);
            form.AddNumber("Altezza", 1, StudioVisual.CH, l.H, v => l.H = v);
            form.AddNumber("Rotazione", -180, 180, l.Rotation, v => l.Rotation = v);
            form.AddNumber("Opacità", 0, 1, l.Opacity, v => l.Opacity = v);
            form.AddHeader("Animazione del livello");
            form.AddCombo("Entrata", Animations, l.AnimIn, v => l.AnimIn = v);
            form.AddCombo("Uscita", Animations, l.AnimOut, v => l.AnimOut = v);
            form.AddCombo("Effetto continuo", new[] { "Nessuno", "Pulsazione", "Lampeggio" }, l.Loop, v => l.Loop = v);
            form.AddNumber("Ritardo (ms)", 0, 10000, l.DelayMs, v => l.DelayMs = (int)v);
            form.AddNumber("Durata (ms)", 50, 5000, l.DurationMs, v => l.DurationMs = (int)v);
        }
        return form;

        // Assumes the layer being edited sits at _cgSel. This holds because the editor is built
        // only for d.Layers[_cgSel].
        void RefreshLayerItem(StudioCgLayer layer)
        {
            if (_cgSel >= 0 && _cgSel < lb.Items.Count && lb.Items[_cgSel] is ListBoxItem it)
                it.Content = layer.ToString();
        }

        // Appends a new layer on top of the stack with defaults for its kind, selects it and
        // rebuilds. The name uses the count before adding, so a fourth layer of kind Ellisse is
        // named "Ellisse 4".
        void AddCgLayer(string kind)
        {
            var l = new StudioCgLayer { Kind = kind, Name = kind + " " + (d.Layers.Count + 1) };
            switch (kind)
            {
                case "Rettangolo":
                    l.Fill = "#C00020"; l.X = 160; l.Y = 780; l.W = 1000; l.H = 140; break;
                case "Ellisse":
                    l.Fill = "#FFD400"; l.X = 1500; l.Y = 100; l.W = 260; l.H = 260; break;
                case "Immagine":
                    l.X = 1500; l.Y = 60; l.W = 340; l.H = 220; break;
                // The default branch covers "Testo", the only other kind the buttons pass.
                default:
                    l.Text = "Nuovo testo"; l.X = 180; l.Y = 790; l.W = 1000; l.H = 120; break;
            }
            d.Layers.Add(l);
            _cgSel = d.Layers.Count - 1;
            rebuild(); changed();
        }
    }
}
