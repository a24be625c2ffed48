/*
 * Wires the main window's setup controls to the shared `_appSettings` object: it handles block
 * pickers for one item and for the whole playlist, language choice, the start-up demo playlist,
 * the DeckLink card output, licence status, the preview monitor and the list of video inputs.
 * Nearly every handler writes `_appSettings` and then calls `SaveAppSettings`. While combos are
 * being refilled, `_loadingSettings` or `_langInit` is set so that the selection events this
 * triggers are ignored. `DetectBlackmagicAsync` fills `_detectedCards` and `_detectDone`, which
 * the card notes and the diagnostics report then read. `InitDeckLinkUi` may run many times, but it
 * subscribes to events and schedules auto-start only on its first run.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using Docnet.Core;
using Docnet.Core.Models;
using System.Net.Http.Json;
using System.Diagnostics;
using System.Net.Http;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using System.IO.Compression;
using AudioSwitcher.AudioApi.CoreAudio;
using ColorPalette = System.Drawing.Imaging.ColorPalette;
using DrawingImage = System.Drawing.Image;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingColor = System.Drawing.Color;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingImageLockMode = System.Drawing.Imaging.ImageLockMode;
using DrawingBmpData = System.Drawing.Imaging.BitmapData;
using DrawingColorMatrix = System.Drawing.Imaging.ColorMatrix;
using DrawingImageAttributes = System.Drawing.Imaging.ImageAttributes;
using DrawingColorMatrixFlag = System.Drawing.Imaging.ColorMatrixFlag;
using DrawingColorAdjustType = System.Drawing.Imaging.ColorAdjustType;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingFont = System.Drawing.Font;
using DrawingStringFormat = System.Drawing.StringFormat;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using DrawingForms = System.Windows.Forms;
using DrawingPenType = System.Drawing.Pen;

namespace SeldaNex;

public partial class MainWindow
{
    /// <summary>
    /// Works only on the item selected in the playlist; with no selection it shows a hint in the
    /// status bar and opens no dialog.
    /// </summary>
    private void ItemBlocks_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistView.SelectedItem is not MediaItem item)
        {
            StatusBarText.Text = "Seleziona un soggetto nella playlist.";
            return;
        }
        EditItemBlocks(item);
    }

    /// <summary>TITOLI / LOGHI DEL SOGGETTO, here and in the playlist editor.</summary>
    internal void EditItemBlocks(MediaItem item)
    {
        // The picker starts from the item's current `StudioRefs`. Cancelling leaves them
        // unchanged, and OK replaces them wholesale with the dialog's selection.
        var dialog = new BlockPickerDialog($"Titoli / loghi del soggetto: {item.Name}", item.StudioRefs)
        {
            Owner = this,
        };
        if (dialog.ShowDialog() != true) return;
        item.StudioRefs = dialog.Selected;
        StatusBarText.Text = $"{item.Name}: {item.StudioRefs.Count} blocchi collegati.";
        // Runs after the new list is assigned, so the refreshed automatic blocks for this item use
        // the new selection.
        RefreshAutoBlocksFor(item);
    }

    internal void PlaylistBlocks_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as `EditItemBlocks`, but the selection goes into `_playlistStudioRefs`, the
        // blocks kept active for the whole playlist.
        var dialog = new BlockPickerDialog("Titoli / loghi per tutta la playlist", _playlistStudioRefs)
        {
            Owner = this,
        };
        if (dialog.ShowDialog() != true) return;
        _playlistStudioRefs = dialog.Selected;
        StatusBarText.Text = $"Playlist: {_playlistStudioRefs.Count} blocchi attivi per tutta la durata.";
        // Blocks are reapplied at once only when something is on program; otherwise the new list
        // is simply stored.
        if (_programItem != null) ApplyAutoBlocks();
    }

    // ---------- Lingua ----------
    private bool _langInit;

    /// <summary>
    /// On first run with no saved language, the current `Loc.Lang` is saved so later runs have a
    /// value. `_langInit` stays true while the combo is cleared and filled, so
    /// `LanguageCombo_Changed` ignores the selection events this raises.
    /// </summary>
    private void InitLanguageUi()
    {
        if (string.IsNullOrEmpty(_appSettings.Language))
        {
            _appSettings.Language = Loc.Lang;
            SaveAppSettings();
        }
        _langInit = true;
        LanguageCombo.Items.Clear();
        foreach (var n in Loc.Names) LanguageCombo.Items.Add(n);
        // The index of the saved code in `Loc.Codes` is used as the combo index, which relies on
        // `Loc.Names` and `Loc.Codes` being in the same order. An unknown code selects the first
        // entry.
        var idx = Array.IndexOf(Loc.Codes, _appSettings.Language);
        LanguageCombo.SelectedIndex = idx < 0 ? 0 : idx;
        _langInit = false;
    }

    /// <summary>
    /// Ignores events during initialisation and the -1 index of a cleared combo. Picking the
    /// language already saved does nothing. A new choice is saved only and takes effect after a
    /// restart, as the message says.
    /// </summary>
    private void LanguageCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_langInit || LanguageCombo.SelectedIndex < 0) return;
        var code = Loc.Codes[LanguageCombo.SelectedIndex];
        if (code == _appSettings.Language) return;
        _appSettings.Language = code;
        SaveAppSettings();
        MessageBox.Show(
            "Language saved. Lingua salvata. Idioma guardado.\n\n" +
            "Riavvia il programma / Restart the program / Reinicia el programa.",
            "SeldaNex", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---------- Playlist demo all'avvio ----------
    private void StartDemoPlayback()
    {
        // Looping is forced on so the demo keeps playing. The handler is removed before it is
        // added so that calling this twice does not subscribe it twice.
        _demoActive = true;
        PlaylistLoopCheck.IsChecked = true;
        // Modificare la playlist = entri in PRODUZIONE: il demo si toglie da solo.
        Playlist.CollectionChanged -= DemoPlaylist_Changed;
        Playlist.CollectionChanged += DemoPlaylist_Changed;
        StatusBarText.Text = "DEMO: playlist dimostrativa in onda. Crea o apri la tua playlist per sostituirla.";
        // Waits 2.5 s off the UI thread, then returns to the dispatcher. The conditions are
        // checked again at that point because the user may have edited the playlist or closed the
        // output during the delay.
        Task.Delay(2500).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_demoActive || _output == null || Playlist.Count == 0) return;
            PlaylistView.SelectedIndex = 0;
            _programIndex = 0;
            StartProgram(0);
        })));
    }

    /// <summary>
    /// The first playlist change not made by the demo itself (those run with `_applyingDemo` set)
    /// ends the demo for good. The handler unsubscribes itself, and both `DemoMode` and
    /// `LoadDefaultPlaylistAtStartup` are cleared and saved so the demo does not load at the next
    /// start.
    /// </summary>
    private void DemoPlaylist_Changed(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Aggiunte fatte da noi stessi (demo): ignora.
        if (!_demoActive || _applyingDemo) return;
        _demoActive = false;
        Playlist.CollectionChanged -= DemoPlaylist_Changed;
        _appSettings.DemoMode = false;
        _appSettings.LoadDefaultPlaylistAtStartup = false;
        SaveAppSettings();
        RegiaLogger.Event("DEMO", "Playlist modificata dall'utente: demo disattivata.");
    }

    // ---------- Scheda DeckLink direttamente pilotata ----------
    private void InitDeckLinkUi()
    {
        // Returns if the controls do not exist yet. The previous `_loadingSettings` value is
        // restored in `finally` instead of being forced to false, so a caller that already set the
        // flag keeps it.
        if (DeckLinkModeCombo == null) return;
        var wasLoading = _loadingSettings;
        _loadingSettings = true;
        try
        {
            DeckLinkModeCombo.Items.Clear();
            foreach (var m in DeckLinkOutputService.Modes)
                DeckLinkModeCombo.Items.Add(m.Label);
            // The saved mode is found by its FourCC; an unknown code selects the first mode.
            var sel = DeckLinkOutputService.Modes.ToList().FindIndex(m => m.FourCC == _appSettings.DeckLinkMode);
            DeckLinkModeCombo.SelectedIndex = sel >= 0 ? sel : 0;
            DeckLinkIndexCombo.Items.Clear();
            // Eight fixed card slots are offered. The saved index is clamped to 0..7, so 9 becomes
            // 7 and -1 becomes 0.
            for (var i = 1; i <= 8; i++) DeckLinkIndexCombo.Items.Add($"Scheda {i}");
            DeckLinkIndexCombo.SelectedIndex = Math.Clamp(_appSettings.DeckLinkCardIndex, 0, 7);
            DeckLinkAutoCheck.IsChecked = _appSettings.DeckLinkAutoStart;
        }
        finally { _loadingSettings = wasLoading; }
        // Runs on every PopulateOutputScreens: subscribe and auto-start once.
        if (_deckLinkUiReady) return;
        // Everything below runs once per window: the status subscription, disposal on close and
        // the delayed auto-start.
        _deckLinkUiReady = true;

        // Status messages may arrive off the UI thread, so they are posted to the dispatcher
        // before the two text blocks are updated.
        _deckLink.StatusChanged += m => Dispatcher.BeginInvoke(new Action(() =>
        {
            DeckLinkStatusText.Text = m;
            StatusBarText.Text = m;
        }));
        Closed += (_, _) => _deckLink.Dispose();

        // Auto-start waits 5 s, then runs on the UI thread with `announce` false, so a failure
        // only updates the status text and shows no message box.
        if (_appSettings.DeckLinkAutoStart)
            Task.Delay(5000).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() => StartDeckLinkOutput(false))));
    }

    private void DeckLinkSettings_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while the combos are being filled. An out-of-range mode index leaves the saved
        // mode unchanged, and a card index of -1 is stored as 0.
        if (_loadingSettings || DeckLinkModeCombo == null) return;
        var i = DeckLinkModeCombo.SelectedIndex;
        if (i >= 0 && i < DeckLinkOutputService.Modes.Count)
            _appSettings.DeckLinkMode = DeckLinkOutputService.Modes[i].FourCC;
        _appSettings.DeckLinkCardIndex = Math.Max(0, DeckLinkIndexCombo.SelectedIndex);
        _appSettings.DeckLinkAutoStart = DeckLinkAutoCheck.IsChecked == true;
        SaveAppSettings();
    }

    /// <summary>
    /// Riprende il monitor di PROGRAM e lo invia alla scheda DeckLink.
    /// </summary>
    private void StartDeckLinkOutput(bool announce)
    {
        // The card output captures the program screen, so it needs both an open output window and
        // a valid `OutputScreenIndex`; the bounds of that screen are passed to `_deckLink.Start`.
        var screens = System.Windows.Forms.Screen.AllScreens;
        var idx = _appSettings.OutputScreenIndex;
        if (_output == null || idx < 0 || idx >= screens.Length)
        {
            DeckLinkStatusText.Text = "Apri prima l'OUTPUT: l'uscita scheda riprende il monitor di PROGRAM (anche un monitor fittizio/dummy HDMI va bene).";
            return;
        }
        if (!_deckLink.Start(screens[idx].Bounds, _appSettings.DeckLinkCardIndex, _appSettings.DeckLinkMode, out var reason))
        {
            // On failure the reason always goes into the status text; the message box appears only
            // for manual starts, where `announce` is true.
            DeckLinkStatusText.Text = "Uscita scheda non avviata: " + reason + " — premi DIAGNOSTICA SCHEDE.";
            if (announce)
                MessageBox.Show(this,
                    "Uscita scheda non avviata.\n\n" + reason +
                    "\n\nPremi DIAGNOSTICA SCHEDE per verificare driver e scheda.",
                    "Scheda DeckLink", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DeckLinkStart_Click(object sender, RoutedEventArgs e)
    {
        // Saves whatever the combos currently show before starting, so the start uses the visible
        // mode and card.
        DeckLinkSettings_Changed(sender, e);
        StartDeckLinkOutput(true);
    }

    private void DeckLinkStop_Click(object sender, RoutedEventArgs e) => _deckLink.Stop();

    private async void DeckLinkDiag_Click(object sender, RoutedEventArgs e)
    {
        // Detection runs again silently so the report is built from a fresh device list. For the
        // log, line breaks are turned into " | " so the report fits on one line.
        await DetectBlackmagicAsync(announce: false);
        var report = DeckLinkOutputService.Diagnose(_detectedCards);
        RegiaLogger.Event("DECKLINK", report.Replace("\r", "").Replace("\n", " | "));

        var box = new TextBox
        {
            Text = report,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Margin = new Thickness(10),
        };
        var copy = new Button
        {
            Content = "COPIA", Padding = new Thickness(18, 6, 18, 6),
            Margin = new Thickness(10, 0, 10, 10), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        // Any exception from the clipboard is swallowed, so a failed copy leaves the dialog open
        // and working.
        copy.Click += (_, _) => { try { System.Windows.Clipboard.SetText(report); } catch { } };

        var panel = new DockPanel();
        // The button is docked at the bottom and added first, so the text box, added last, fills
        // the remaining space.
        DockPanel.SetDock(copy, Dock.Bottom);
        panel.Children.Add(copy);
        panel.Children.Add(box);
        var win = new Window { Title = "Diagnostica schede Blackmagic", Width = 720, Height = 440, Owner = this, Content = panel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        win.ShowDialog();
    }

    // ---------- Licenza ----------
    private System.Windows.Threading.DispatcherTimer? _licenseTimer;
    /// <summary>
    /// Set while a transfer prompt is open so that a timer-driven check finishing during that await
    /// cannot open a second prompt.
    /// </summary>
    private bool _licensePrompting;

    /// <summary>
    /// Subscribes to `LicenseService.Changed`, loads the stored licence, updates the button once
    /// directly, checks now, and then checks again every 4 hours. Each check is fire-and-forget.
    /// </summary>
    private void StartLicense()
    {
        LicenseService.Changed += UpdateLicenseUi;
        LicenseService.Load();
        UpdateLicenseUi();
        _ = RunLicenseCheckAsync();
        _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        _licenseTimer.Tick += (_, _) => { _ = RunLicenseCheckAsync(); };
        _licenseTimer.Start();
    }

    private void UpdateLicenseUi()
    {
        // Can be called from another thread through `Changed`; in that case it re-posts itself to
        // the dispatcher and returns.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(UpdateLicenseUi)); return; }
        if (LicenseButton == null) return;
        (LicenseButton.Content, LicenseButton.Background) = LicenseState();
    }

    /// <summary>The licence state as the LICENZA button and the LICENZA window show it.</summary>
    internal static (string, System.Windows.Media.SolidColorBrush) LicenseState()
    {
        // Examples: not licensed gives DEMO in orange. With `DaysLeft` at -3 the text says
        // expired, and because -3 ≤ 14 also sets `warn`, the colour is amber. With 10 days the
        // text shows the countdown in amber. With 30 days, or no expiry (null), it shows ACTIVE in
        // green.
        bool lic = LicenseService.IsLicensed;
        var days = lic ? LicenseService.DaysLeft : null;
        var warn = lic && days.HasValue && days.Value <= 14;
        return (!lic ? "DEMO — ATTIVA LICENZA"
            : days.HasValue && days.Value < 0 ? "⚠ ABBONAMENTO SCADUTO — RINNOVA"
            : warn ? "⚠ ABBONAMENTO: scade tra " + days + " gg"
            : "✔ LICENZA ATTIVA", new System.Windows.Media.SolidColorBrush(
            !lic ? System.Windows.Media.Color.FromRgb(217, 122, 18)
            : warn ? System.Windows.Media.Color.FromRgb(199, 138, 16)
            : System.Windows.Media.Color.FromRgb(31, 143, 90)));
    }

    private async Task RunLicenseCheckAsync()
    {
        // With no stored key there is nothing to check, so no request is made.
        if (string.IsNullOrEmpty(LicenseService.StoredKey)) return;
        var r = await LicenseService.CheckAsync();
        RegiaLogger.Event("LICENZA", "Controllo: " + r.Status + (string.IsNullOrEmpty(r.Message) ? "" : " — " + r.Message));
        // For "bound_other" the user is offered a transfer. If they decline while transfers
        // remain, nothing is shown; only when none remain does the limit message appear. "expired"
        // and "revoked" only set status text, and any other status just gets logged.
        if (r.Status == "bound_other" && !_licensePrompting)
        {
            _licensePrompting = true;
            try
            {
                if (AskTransfer(this, r.TransfersLeft))
                {
                    var tr = await LicenseService.TransferAsync(LicenseService.StoredKey);
                    StatusBarText.Text = tr.Ok ? "Licenza spostata su questo PC." : "Cambio PC non riuscito: " + tr.Message;
                }
                else if (r.TransfersLeft <= 0)
                    StatusBarText.Text = "Licenza in uso su un altro PC: limite di 3 cambi mensili raggiunto. Contatta RENBEDOR SRL.";
            }
            finally { _licensePrompting = false; }
        }
        else if (r.Status == "expired")
            StatusBarText.Text = "Abbonamento scaduto: rinnova dal pulsante LICENZA. " + r.Message;
        else if (r.Status == "revoked")
            StatusBarText.Text = "Licenza disattivata: contatta RENBEDOR SRL.";
    }

    /// <summary>Bound to another PC: while transfers remain, asks whether to move the licence to this PC.</summary>
    internal static bool AskTransfer(Window owner, int transfersLeft)
    {
        var msg = "La licenza risulta attiva su un altro PC.\n\nVuoi usarla su QUESTO PC? L'altro PC tornerà in versione DEMO.\n\nCambi ancora disponibili questo mese: " + transfersLeft;
        // The `&&` short-circuits: with no transfers left it returns false without showing the
        // dialog.
        return transfersLeft > 0 && MessageBox.Show(owner, msg, "Cambio PC", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        new LicenseWindow { Owner = this }.ShowDialog();
    }

    // ---------- Impostazioni: monitor anteprima e schede ----------
    private void PopulatePreviewScreens()
    {
        // Combo entry 0 means "none", and screen i sits at entry i+1. For example, a saved index
        // of 1 selects entry 2 (Monitor 2), while -1 or an index past the last screen selects
        // entry 0.
        if (PreviewScreenCombo == null) return;
        var wasLoading = _loadingSettings;
        _loadingSettings = true;
        try
        {
            PreviewScreenCombo.Items.Clear();
            PreviewScreenCombo.Items.Add("Nessuno (anteprima solo in regia)");
            var screens = System.Windows.Forms.Screen.AllScreens;
            for (var i = 0; i < screens.Length; i++)
                PreviewScreenCombo.Items.Add(
                    $"Monitor {i + 1} {(screens[i].Primary ? "(principale)" : "")} {screens[i].Bounds.Width}x{screens[i].Bounds.Height}");
            var idx = _appSettings.PreviewScreenIndex;
            PreviewScreenCombo.SelectedIndex = idx >= 0 && idx < screens.Length ? idx + 1 : 0;
        }
        finally { _loadingSettings = wasLoading; }
    }

    private void PopulateCardCombos()
    {
        if (ProgramCardCombo == null) return;
        var wasLoading = _loadingSettings;
        _loadingSettings = true;
        try
        {
            // Every combo starts with `PlayoutCards.None`. The saved name is selected only if it
            // is still listed; otherwise None is selected.
            void Fill(ComboBox box, IEnumerable<string> names, string current)
            {
                box.Items.Clear();
                box.Items.Add(PlayoutCards.None);
                foreach (var n in names) box.Items.Add(n);
                box.SelectedItem = box.Items.Contains(current) ? current
                    : PlayoutCards.None;
            }
            Fill(ProgramCardCombo, PlayoutCards.OutputNames(), _appSettings.ProgramCard);
            Fill(PreviewCardCombo, PlayoutCards.OutputNames(), _appSettings.PreviewCard);
            Fill(InputCardCombo, PlayoutCards.InputNames(), _appSettings.InputCard);
            UpdateCardNotes();
        }
        finally { _loadingSettings = wasLoading; }
    }

    /// <summary>
    /// `PlayoutCards.Find` returns null for None or an empty name, which gives the "no card" text
    /// for the matching direction (input or output).
    /// </summary>
    private static string CardText(string name, bool input)
    {
        var card = PlayoutCards.Find(name);
        if (card == null)
            return input
                ? "Nessuna scheda scelta: si usano i dispositivi di acquisizione rilevati da Windows."
                : "Nessuna scheda scelta: l'uscita va sul monitor selezionato.";
        return input
            ? card.Name + " — " + card.Note + ". Richiede Blackmagic Desktop Video: la scheda compare come dispositivo DirectShow (\"Decklink Video Capture\") e si usa nell'EDITOR LIVE → Scheda di acquisizione."
            : card.Name + " — " + card.Note + ". Selezione salvata; il motore di uscita video sulla scheda (Desktop Video / DeckLink API) è in preparazione: per ora l'uscita va sul monitor scelto.";
    }

    private void UpdateCardNotes()
    {
        if (ProgramCardNote == null) return;
        ProgramCardNote.Text = CardText(_appSettings.ProgramCard, false);
        PreviewCardNote.Text = CardText(_appSettings.PreviewCard, false);
        InputCardNote.Text = CardText(_appSettings.InputCard, true);
        // The detection line is appended only once detection has run at least once, so before that
        // no "none detected" message can appear.
        if (_detectDone)
            ProgramCardNote.Text += _detectedCards.Count > 0
                ? "\nSchede Blackmagic rilevate in Windows: " + string.Join(", ", _detectedCards)
                : "\nNessuna scheda Blackmagic rilevata in Windows (dopo aver montato la scheda installa i driver Blackmagic Desktop Video, riavvia e premi RILEVA SCHEDE).";
    }

    private async void DetectBlackmagic_Click(object sender, RoutedEventArgs e) => await DetectBlackmagicAsync(true);

    private async Task DetectBlackmagicAsync(bool announce)
    {
        // Runs PowerShell `Get-PnpDevice` on the thread pool and keeps present devices whose
        // friendly name matches the pattern. Output is read fully before waiting, and each
        // non-empty line is trimmed and de-duplicated. Any exception leaves the list empty, which
        // looks the same as finding no devices.
        var found = await Task.Run(() =>
        {
            var list = new List<string>();
            try
            {
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -Command \"Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.FriendlyName -match 'DeckLink|Ultimatte|Blackmagic' } | ForEach-Object { $_.FriendlyName }\"")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var proc = Process.Start(psi);
                if (proc == null) return list;
                var outText = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(15_000);
                foreach (var line in outText.Split('\n'))
                {
                    var t = line.Trim();
                    if (t.Length > 0 && !list.Contains(t)) list.Add(t);
                }
            }
            catch { }
            return list;
        });
        // Results are stored before cards are proposed, so the notes and diagnostics rebuilt below
        // see them.
        _detectedCards = found;
        _detectDone = true;
        // Schede rilevate -> le propone nelle selezioni.
        bool changed = false;
        foreach (var c in PlayoutCards.All)
        {
            // A detected PnP name matches a known card when it contains the card name after both
            // pass through NormalizeName; a card is proposed only for an empty Program or Input slot, so
            // existing choices are never overwritten.
            if (!found.Any(n => NormalizeName(n).Contains(NormalizeName(c.Name)))) continue;
            // An output-capable match fills an empty `ProgramCard` and also turns on auto-start,
            // both in the settings and in the checkbox.
            if (c.Output && string.IsNullOrEmpty(_appSettings.ProgramCard))
            {
                _appSettings.ProgramCard = c.Name;
                _appSettings.DeckLinkAutoStart = true;
                if (DeckLinkAutoCheck != null) DeckLinkAutoCheck.IsChecked = true;
                changed = true;
            }
            if (c.Input && string.IsNullOrEmpty(_appSettings.InputCard))
            {
                _appSettings.InputCard = c.Name;
                changed = true;
            }
        }
        // Aggiunge il formato scheda agli ingressi video riconosciuti
        // (la scheda compare come dispositivo DirectShow "Decklink Video Capture")
        if (found.Count > 0)
        {
            // Creates the list when it is null, then adds the two card capture device names only
            // if they are absent, compared case-insensitively.
            _appSettings.VideoInputs ??= new List<string>();
            foreach (var dev in new[] { "Decklink Video Capture", "Decklink Audio Capture" })
                if (!_appSettings.VideoInputs.Contains(dev, StringComparer.OrdinalIgnoreCase))
                {
                    _appSettings.VideoInputs.Add(dev);
                    changed = true;
                }
            RefreshVideoInputsList();
        }
        // Saves only when something was added or proposed. The combos are always refilled so they
        // show the new selections and notes.
        if (changed) SaveAppSettings();
        PopulateCardCombos();
        RegiaLogger.Event("SCHEDE", found.Count == 0 ? "Nessuna scheda Blackmagic rilevata." : "Schede rilevate: " + string.Join("; ", found));
        if (announce)
            StatusBarText.Text = found.Count == 0
                ? "Nessuna scheda Blackmagic rilevata."
                : "Schede rilevate: " + string.Join(", ", found);
    }

    private void CardSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSettings || ProgramCardCombo == null) return;
        // `None`, or a non-string item, is stored as an empty string, the settings form of "no
        // card".
        string Get(ComboBox c) => c.SelectedItem is string s && s != PlayoutCards.None ? s : "";
        _appSettings.ProgramCard = Get(ProgramCardCombo);
        _appSettings.PreviewCard = Get(PreviewCardCombo);
        var prevInput = _appSettings.InputCard;
        _appSettings.InputCard = Get(InputCardCombo);
        // The capture device names are added only when the input card changes to a non-empty
        // value. Choosing the same card again or clearing it adds nothing.
        if (!string.IsNullOrEmpty(_appSettings.InputCard) && _appSettings.InputCard != prevInput)
        {
            // aggiunge il nome dispositivo scheda agli ingressi video riconosciuti
            _appSettings.VideoInputs ??= new List<string>();
            foreach (var dev in new[] { "Decklink Video Capture", "Decklink Audio Capture" })
                if (!_appSettings.VideoInputs.Contains(dev, StringComparer.OrdinalIgnoreCase))
                    _appSettings.VideoInputs.Add(dev);
            RefreshVideoInputsList();
        }
        SaveAppSettings();
        UpdateCardNotes();
        StatusBarText.Text = "Schede salvate nelle impostazioni.";
    }

    private void PreviewScreen_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSettings || PreviewScreenCombo == null) return;
        // Subtracting 1 maps entry 0 ("none") to -1 and entry i+1 back to screen i.
        _appSettings.PreviewScreenIndex = PreviewScreenCombo.SelectedIndex - 1; // -1 = nessuno
        SaveAppSettings();
        UpdatePreviewMonitor();
    }

    /// <summary>Mostra/aggiorna/chiude la finestra anteprima a schermo intero sul monitor scelto.</summary>
    private void UpdatePreviewMonitor()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var idx = _appSettings.PreviewScreenIndex;
        // Closes the preview window when no valid screen is chosen or it is the program screen.
        // For example, preview 1 with output 1 shows the warning and closes the window.
        if (idx < 0 || idx >= screens.Length || idx == _appSettings.OutputScreenIndex)
        {
            if (idx >= 0 && idx == _appSettings.OutputScreenIndex)
                StatusBarText.Text = "PREVIEW: il monitor scelto è lo stesso di PROGRAM, scegline un altro.";
            if (_previewMonitor != null)
            {
                try { _previewMonitor.Close(); } catch { }
                _previewMonitor = null;
            }
            return;
        }
        var bounds = screens[idx].Bounds;
        if (_previewMonitor == null)
        {
            _previewMonitor = new PreviewMonitorWindow(PreviewBox) { Owner = this };
            // Clearing the field when the window closes means a window closed by other means is
            // created again on the next update.
            _previewMonitor.Closed += (_, _) => _previewMonitor = null;
        }
        // Position and size are reapplied on every call, so a window that already exists is moved
        // when a different screen is picked.
        _previewMonitor.Left = bounds.Left;
        _previewMonitor.Top = bounds.Top;
        _previewMonitor.Width = bounds.Width;
        _previewMonitor.Height = bounds.Height;
        if (!_previewMonitor.IsVisible) _previewMonitor.Show();
        StatusBarText.Text = $"PREVIEW su monitor {idx + 1}.";
    }

    /// <summary>
    /// Also rewrites the two live buffer boxes from the settings, which is how
    /// `LiveBufferSettings_Changed` puts clamped values back into the text.
    /// </summary>
    private void RefreshVideoInputsList()
    {
        if (VideoInputsList == null) return;
        VideoInputsList.Items.Clear();
        _appSettings.VideoInputs ??= new List<string>();
        foreach (var i in _appSettings.VideoInputs) VideoInputsList.Items.Add(i);
        if (LivePreloadBox != null)
        {
            // Invariant culture with up to two decimals: 4.5 shows as "4.5" and 10 as "10".
            LivePreloadBox.Text = _appSettings.LivePreloadSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            LiveBufferBox.Text = _appSettings.LiveBufferMs.ToString();
        }
    }

    private void DetectVideoInputs_Click(object sender, RoutedEventArgs e)
    {
        // Only names not already in the list, compared case-insensitively, are added; `added`
        // counts those, so detecting again reports 0 new devices.
        var names = LiveSourceDialog.DetectCaptureDevices();
        if (names.Count == 0)
        {
            StatusBarText.Text = "Nessun dispositivo di acquisizione rilevato: aggiungi il nome a mano.";
            return;
        }
        _appSettings.VideoInputs ??= new List<string>();
        int added = 0;
        foreach (var n in names)
            if (!_appSettings.VideoInputs.Contains(n, StringComparer.OrdinalIgnoreCase))
            {
                _appSettings.VideoInputs.Add(n);
                added++;
            }
        SaveAppSettings();
        RefreshVideoInputsList();
        StatusBarText.Text = $"Ingressi video: {added} nuovi dispositivi aggiunti.";
    }

    private void LiveBufferSettings_Changed(object sender, RoutedEventArgs e)
    {
        // Commas become dots so "4,5" parses as 4.5. Preload is clamped to 3..60 s (1 becomes 3),
        // and the buffer to 0..20000 ms. Text that does not parse keeps the old value.
        if (double.TryParse(LivePreloadBox.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var pl))
            _appSettings.LivePreloadSeconds = Math.Clamp(pl, 3, 60);
        if (int.TryParse(LiveBufferBox.Text.Trim(), out var b))
            _appSettings.LiveBufferMs = Math.Clamp(b, 0, 20000);
        SaveAppSettings();
        RefreshVideoInputsList(); // ripristina i valori ammessi nella cella
    }

    private void AddVideoInput_Click(object sender, RoutedEventArgs e)
    {
        // An empty or whitespace-only name is ignored. A duplicate, compared case-insensitively,
        // is not added again, but the box is still cleared and the settings saved.
        var name = (VideoInputNameBox.Text ?? "").Trim();
        if (name.Length == 0) return;
        _appSettings.VideoInputs ??= new List<string>();
        if (!_appSettings.VideoInputs.Contains(name, StringComparer.OrdinalIgnoreCase))
            _appSettings.VideoInputs.Add(name);
        VideoInputNameBox.Text = "";
        SaveAppSettings();
        RefreshVideoInputsList();
    }
}
