/*
 * Loads and saves the application settings file, fills the output-screen and audio-device pickers,
 * and saves or loads title, RSS title, logo and CG presets for the main window. LoadAppSettings
 * reads the JSON into _appSettings and publishes it as AppSettings.Current. ApplyAppSettingsToUi
 * then pushes those values into the controls while _loadingSettings is set, so change handlers
 * such as DefaultPlaylistSettings_Changed and OutputSettings_Changed ignore the selections made
 * during filling. After that, user changes update _appSettings and call SaveAppSettings, which
 * rewrites the whole file. Preset methods copy control values into preset objects stored in
 * user-chosen JSON files, and on load they clamp each number back into its control's range.
 */
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InputKey = System.Windows.Input.Key;
using Point = System.Windows.Point;
using WinFormsScreen = System.Windows.Forms.Screen;
using WinFormsSendKeys = System.Windows.Forms.SendKeys;
using Microsoft.Win32;

namespace SeldaNex
{
    public partial class MainWindow : Window
    {
        private void DefaultPlaylistSettings_Changed(object sender, RoutedEventArgs e)
        {
            // ApplyAppSettingsToUi sets this checkbox while the flag is up, so this return stops
            // the value being loaded from being saved straight back.
            if (_loadingSettings)
            {
                return;
            }

            // IsChecked is a nullable bool, so an indeterminate checkbox is stored as false.
            _appSettings.LoadDefaultPlaylistAtStartup = LoadDefaultPlaylistCheck.IsChecked == true;
            SaveAppSettings();
        }

        /// <summary>
        /// If the file does not exist, _appSettings is left as it was. Any read or parse error
        /// replaces it with defaults, and so does a file that holds the JSON literal null. Reading
        /// uses the serializer's default options, while saving uses ProfileJsonOptions.
        /// </summary>
        private void LoadAppSettings()
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);

            if (File.Exists(SettingsFile))
            {
                _appSettings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings();
            }
        }
        catch
        {
            _appSettings = new AppSettings();
        }

        // This runs on every path, so AppSettings.Current is the same instance this window later
        // edits and saves.
        AppSettings.Current = _appSettings;
    }

    /// <summary>
    /// Serializes the whole settings object over the file. Any failure is swallowed, so the
    /// in-memory settings keep the change and callers get no signal that the disk copy is out of
    /// date.
    /// </summary>
    private void SaveAppSettings()
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(
                SettingsFile,
                JsonSerializer.Serialize(_appSettings, ProfileJsonOptions));
        }
        catch
        {
        }
    }

        /// <summary>
        /// Item i stands for Screen.AllScreens[i], so OutputScreenIndex is an index into that array
        /// order, and the combo must be filled in the same order.
        /// </summary>
        private void PopulateOutputScreens()
    {
        OutputScreenCombo.Items.Clear();

        var screens = WinFormsScreen.AllScreens;

        for (int i = 0; i < screens.Length; i++)
        {
            OutputScreenCombo.Items.Add(
                $"Monitor {i + 1} " +
                $"{(screens[i].Primary ? "(principale)" : "(uscita)")} " +
                $"{screens[i].Bounds.Width}x{screens[i].Bounds.Height}");
        }

        // Clamps the saved index to the screens present. For example, a saved index of 3 with two
        // monitors gives Min(3, 1) = 1. When this is reached from ApplyAppSettingsToUi, the
        // selection change is ignored by OutputSettings_Changed because _loadingSettings is set.
        OutputScreenCombo.SelectedIndex =
            Math.Max(0, Math.Min(_appSettings.OutputScreenIndex, Math.Max(0, screens.Length - 1)));

        // The rest of the settings panels are also initialised from here, so every call to
        // PopulateOutputScreens repeats all of these refreshes.
        PopulatePreviewScreens();
        PopulateCardCombos();
        InitStreamingUi();
        InitDeckLinkUi();
        InitLanguageUi();
        RefreshVideoInputsList();
    }

    /// <summary>
    /// Rebuilds the playback device list and selects the entry whose Id, as a string, equals the
    /// saved AudioDeviceId. If nothing matches, including when no id was saved, the first device is
    /// selected.
    /// </summary>
    private void PopulateAudioDevices()
    {
        AudioDeviceCombo.Items.Clear();

        foreach (var device in AudioDeviceService.GetPlaybackDevices())
        {
            AudioDeviceCombo.Items.Add(device);
        }

        int selected = 0;

        for (int i = 0; i < AudioDeviceCombo.Items.Count; i++)
        {
            if (AudioDeviceCombo.Items[i] is AudioDeviceInfo device &&
                device.Id.ToString() == _appSettings.AudioDeviceId)
            {
                selected = i;
                break;
            }
        }

        // Skips setting the selection when no playback devices were returned.
        if (AudioDeviceCombo.Items.Count > 0)
        {
            AudioDeviceCombo.SelectedIndex = selected;
        }
    }

    /// <summary>
    /// The finally block clears _loadingSettings even if a step throws, so later user changes are
    /// not silently ignored.
    /// </summary>
    private void ApplyAppSettingsToUi()
    {
        _loadingSettings = true;

        try
        {
            if (OutputResolutionCombo.Items.Count > 0)
            {
                    SelectComboByText(OutputResolutionCombo, _appSettings.OutputResolution, 0);
            }

            LoadDefaultPlaylistCheck.IsChecked = _appSettings.LoadDefaultPlaylistAtStartup;
            ResumeSessionCheck.IsChecked = _appSettings.ResumeSession;

            // Clamping writes the corrected value back into _appSettings, so an out-of-range
            // stored volume such as 1.3 becomes 1 in memory and is written to disk at the next
            // save.
            _appSettings.ProgramVolume = Math.Clamp(_appSettings.ProgramVolume, 0, 1);
            _appSettings.PreviewVolume = Math.Clamp(_appSettings.PreviewVolume, 0, 1);
            ProgramVolumeSlider.Value = _appSettings.ProgramVolume;
            PreviewVolumeSlider.Value = _appSettings.PreviewVolume;
            PreviewVolumeSliderBottom.Value = _appSettings.PreviewVolume;
            // The "0" format rounds the percentage, so a volume of 0.456 shows as "46%".
            ProgramVolumeText.Text = $"{_appSettings.ProgramVolume * 100:0}%";
            PreviewVolumeText.Text = $"{_appSettings.PreviewVolume * 100:0}%";
            _previewAudio.Volume = _appSettings.PreviewVolume;
            // The program output window may not exist yet; in that case its volume is only kept in
            // the settings.
            if (_output != null) _output.Volume = _appSettings.ProgramVolume;

            PopulateOutputScreens();
            PopulateAudioDevices();
            PopulatePreviewAudioDevices();

            // Each time settings are applied, the saved device is made the Windows default again.
            // This is skipped when the stored id is not a valid GUID.
            if (Guid.TryParse(_appSettings.AudioDeviceId, out Guid deviceId))
            {
                AudioDeviceService.SetDefault(deviceId);
            }
        }
        finally
        {
            _loadingSettings = false;
        }
    }

    private void OutputSettings_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skipped before the window has loaded (the preview monitor needs a shown owner) and
        // while a combo has no selection (refilled, or not yet set from the settings).
        if (_loadingSettings || !IsLoaded || OutputScreenCombo.SelectedIndex < 0 || OutputResolutionCombo.SelectedIndex < 0)
        {
            return;
        }

        // The combo index is saved as is because the combo was filled in Screen.AllScreens order.
        _appSettings.OutputScreenIndex = Math.Max(0, OutputScreenCombo.SelectedIndex);
        // Any selection that is not a ComboBoxItem with content is stored as "Auto".
        _appSettings.OutputResolution = (OutputResolutionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Auto";

        // Saving happens before repositioning, so a screen index that RepositionOutputWindow
        // rewrites is only changed in memory until the next save.
        SaveAppSettings();
        RepositionOutputWindow();
        UpdatePreviewMonitor();
    }

    /// <summary>
    /// Moves the existing output window so it covers the chosen monitor. Nothing happens without an
    /// output window or with fewer than two screens, so on a single monitor the window stays where
    /// it is.
    /// </summary>
    private void RepositionOutputWindow()
    {
        if (_output == null)
        {
            return;
        }

        var screens = WinFormsScreen.AllScreens;

        if (screens.Length < 2)
        {
            return;
        }

        var screen = FindOutputScreen(_appSettings.OutputScreenIndex);

        if (screen == null)
            return;

        // Stores where the screen returned by FindOutputScreen actually sits in AllScreens, so the
        // in-memory index matches the monitor in use.
        _appSettings.OutputScreenIndex = Array.IndexOf(screens, screen);

        _output.WindowStartupLocation = WindowStartupLocation.Manual;
        _output.Topmost = true;
        // The window is set to Normal before assigning explicit bounds, so the size and position
        // below define the window rather than being held back for a later restore.
        _output.WindowState = WindowState.Normal;

        _output.Width = screen.Bounds.Width;
        _output.Height = screen.Bounds.Height;
        _output.Left = screen.Bounds.Left;
        _output.Top = screen.Bounds.Top;
    }

    /// <summary>
    /// Makes the selected device the Windows default playback device. Settings are saved only if
    /// that succeeds, and the VU meter is then restarted on the new device id with the current
    /// program volume.
    /// </summary>
    private void SetAudioDevice_Click(object sender, RoutedEventArgs e)
    {
        if (AudioDeviceCombo.SelectedItem is not AudioDeviceInfo device)
        {
            return;
        }

        if (AudioDeviceService.SetDefault(device.Id))
        {
            _appSettings.AudioDeviceId = device.Id.ToString();
            _appSettings.AudioDeviceName = device.Name;
            SaveAppSettings();
            _audioVu.Start(_appSettings.AudioDeviceId);
            _audioVu.SetProgramVolume(_appSettings.ProgramVolume);

            MessageBox.Show(
                "Uscita audio impostata su:\n" +
                device.Name +
                "\n\nWindows la utilizzerà come uscita predefinita.",
                "SeldaNex",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(
                "Impossibile impostare la scheda audio selezionata.",
                "Audio",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }


        /// <summary>
        /// Selects the first ComboBoxItem whose content equals text, ignoring case. Items that are
        /// not ComboBoxItems never match. With no match, fallbackIndex is clamped to the item
        /// count; for example, a fallback of 1 in a one-item combo selects index 0.
        /// </summary>
        private static void SelectComboByText(ComboBox? combo, string? text, int fallbackIndex = 0)
        {
            if (combo == null) return;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item && string.Equals(item.Content?.ToString(), text, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.SelectedIndex = Math.Max(0, Math.Min(fallbackIndex, combo.Items.Count - 1));
        }

        /// <summary>
        /// Turns an alignment into the string stored in presets. Center and any other value both
        /// map to "Center", so AlignmentFromString turns these strings back into the same values.
        /// </summary>
        private static string AlignmentToString(System.Windows.TextAlignment alignment)
        {
            return alignment switch
            {
                System.Windows.TextAlignment.Left => "Left",
                System.Windows.TextAlignment.Right => "Right",
                System.Windows.TextAlignment.Justify => "Justify",
                _ => "Center"
            };
        }

        /// <summary>
        /// Matching is case-sensitive, and any unknown or null string gives Center.
        /// </summary>
        internal static System.Windows.TextAlignment AlignmentFromString(string? value)
        {
            return value switch
            {
                "Left" => System.Windows.TextAlignment.Left,
                "Right" => System.Windows.TextAlignment.Right,
                "Justify" => System.Windows.TextAlignment.Justify,
                _ => System.Windows.TextAlignment.Center
            };
        }

        /// <summary>
        /// Copies the title editor controls into a preset. The success result of TryGetTitleSize is
        /// ignored, so Size is whatever value it writes out.
        /// </summary>
        private TitlePreset CaptureTitlePreset()
        {
            TryGetTitleSize(out double size);
            // When Word formatting is active and loaded, its runs and alignment are saved.
            // Otherwise runs are rebuilt from the manual controls and alignment is recorded as
            // "Center".
            var runs = _titleUsesWordFormatting && _wordContent != null ? _wordContent.Runs : BuildManualRuns();
            var preset = new TitlePreset
            {
                Text = TitleInput.Text,
                Size = size,
                Font = SelectedTitleFont(),
                Mode = SelectedTitleMode(),
                Repeat = SelectedTitleRepeat() ? "Ripetizione" : "Una volta",
                BorderStyle = SelectedTitleBorderStyle(),
                TextColor = ColorToHex(GetButtonColor(TitleTextColorButton, System.Windows.Media.Colors.White)),
                BorderColor = ColorToHex(GetButtonColor(TitleBorderColorButton, System.Windows.Media.Colors.Black)),
                Bold = TitleBoldCheck.IsChecked == true,
                Underline = TitleUnderlineCheck.IsChecked == true,
                Speed = TitleSpeedSlider.Value,
                PositionHIndex = TitlePositionHCombo.SelectedIndex,
                PositionVIndex = TitlePositionVCombo.SelectedIndex,
                X = _titleX,
                Y = _titleY,
                ShadowEnabled = TitleShadowEnabledCheck.IsChecked == true,
                ShadowSize = TitleShadowSizeSlider.Value,
                ShadowDepth = TitleShadowDepthSlider.Value,
                ShadowOpacity = TitleShadowOpacitySlider.Value,
                UsesWordFormatting = _titleUsesWordFormatting,
                Alignment = _titleUsesWordFormatting && _wordContent != null ? AlignmentToString(_wordContent.Alignment) : "Center",
                Runs = []
            };
            // Each run is converted separately because the preset stores TextRunPreset objects
            // rather than live runs.
            foreach (var run in runs) preset.Runs.Add(TextRunPreset.FromRun(run));
            return preset;
        }

        /// <summary>
        /// _suppressTitleTextChanged is held while the controls are filled, so text-change handling
        /// does not run on each partly applied field. Numbers are clamped to the control ranges,
        /// for example a speed of 55 becomes 40. Visibility is decided only after the flag is
        /// cleared, and then the live title is refreshed.
        /// </summary>
        private void ApplyTitlePreset(TitlePreset preset)
        {
            if (preset == null) return;
            _suppressTitleTextChanged = true;
            try
            {
                TitleInput.Text = preset.Text;
                TitleSizeInput.Text = preset.Size.ToString("0.##");
                SelectComboByText(TitleFontCombo, preset.Font, 0);
                SelectComboByText(TitleModeCombo, preset.Mode, 0);
                // The fallback indices differ per combo: repeat and border style fall back to item
                // 1, while font and mode fall back to item 0.
                SelectComboByText(TitleRepeatCombo, preset.Repeat, 1);
                SelectComboByText(TitleBorderStyleCombo, preset.BorderStyle, 1);
                TitleBoldCheck.IsChecked = preset.Bold;
                TitleUnderlineCheck.IsChecked = preset.Underline;
                TitleSpeedSlider.Value = Math.Max(1, Math.Min(40, preset.Speed));
                TitlePositionHCombo.SelectedIndex = Math.Max(0, Math.Min(2, preset.PositionHIndex));
                TitlePositionVCombo.SelectedIndex = Math.Max(0, Math.Min(2, preset.PositionVIndex));
                _titleX = Math.Max(0, Math.Min(1, preset.X));
                _titleY = Math.Max(0, Math.Min(1, preset.Y));
                TitleShadowEnabledCheck.IsChecked = preset.ShadowEnabled;
                TitleShadowSizeSlider.Value = Math.Max(0, Math.Min(40, preset.ShadowSize));
                TitleShadowDepthSlider.Value = Math.Max(0, Math.Min(30, preset.ShadowDepth));
                TitleShadowOpacitySlider.Value = Math.Max(0, Math.Min(100, preset.ShadowOpacity));
                SetButtonColor(TitleTextColorButton, ParseBrushColor(preset.TextColor, System.Windows.Media.Colors.White));
                SetButtonColor(TitleBorderColorButton, ParseBrushColor(preset.BorderColor, System.Windows.Media.Colors.Black));
                // Word formatting is kept only when runs exist, so a preset marked as
                // Word-formatted but with zero runs loads as a manual title.
                _titleUsesWordFormatting = preset.UsesWordFormatting && preset.Runs.Count > 0;
                _wordContent = null;
                if (_titleUsesWordFormatting)
                {
                    _wordContent = new WordDocumentContent { Alignment = AlignmentFromString(preset.Alignment) };
                    foreach (var run in preset.Runs) _wordContent.Runs.Add(run.ToRun());
                    WordStatusText.Text = "Titolazione caricata con formattazione avanzata";
                }
                else WordStatusText.Text = "Titolazione manuale caricata";
            }
            finally
            {
                _suppressTitleTextChanged = false;
            }
            // The title is shown when there is non-blank text or loaded Word content.
            _previewTitleVisible = !string.IsNullOrWhiteSpace(TitleInput.Text) || (_titleUsesWordFormatting && _wordContent != null);
            ApplyTitleLive(true);
        }

        /// <summary>
        /// The saved profile bundles the current title and logo settings into one .sctitle file.
        /// </summary>
        private void SaveTitlePreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = "Titolazione LorveVex|*.sctitle", FileName = "Titolazione.sctitle" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                File.WriteAllText(
                    dialog.FileName,
                    JsonSerializer.Serialize(new TitlingProfile { Title = CaptureTitlePreset(), Logo = CaptureLogoPreset() }, ProfileJsonOptions));
            }
            catch (Exception ex) { MessageBox.Show("Errore salvataggio titolazione: " + ex.Message); }
        }

        private void LoadTitlePreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Titolazione LorveVex|*.sctitle" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // A file containing only null is ignored. Otherwise the title is applied before
                // the logo, and the status line then replaces the message set by ApplyTitlePreset
                // with the file name.
                var profile = JsonSerializer.Deserialize<TitlingProfile>(File.ReadAllText(dialog.FileName));
                if (profile == null) return;
                ApplyTitlePreset(profile.Title);
                ApplyLogoPreset(profile.Logo);
                WordStatusText.Text = "Titolazione caricata: " + Path.GetFileName(dialog.FileName);
            }
            catch (Exception ex) { MessageBox.Show("Errore caricamento titolazione: " + ex.Message); }
        }

        /// <summary>
        /// Unlike the main title, the RSS preset has no runs or alignment. Its size is read from
        /// the text box, falls back to 42 if it cannot be parsed, and is clamped to 10..200, so
        /// "300" is saved as 200.
        /// </summary>
        private TitlePreset CaptureRssTitlePreset()
        {
            double size = 42;
            if (!double.TryParse(RssTitleSizeInput.Text, out size)) size = 42;
            size = Math.Max(10, Math.Min(200, size));
            return new TitlePreset
            {
                Text = RssTitleInput.Text,
                Size = size,
                Font = SelectedRssTitleFont(),
                Mode = SelectedRssTitleMode(),
                Repeat = SelectedRssTitleRepeat() ? "Ripetizione" : "Una volta",
                BorderStyle = SelectedRssTitleBorderStyle(),
                TextColor = ColorToHex(GetButtonColor(RssTitleTextColorButton, System.Windows.Media.Colors.White)),
                BorderColor = ColorToHex(GetButtonColor(RssTitleBorderColorButton, System.Windows.Media.Colors.Black)),
                Bold = RssTitleBoldCheck.IsChecked == true,
                Underline = RssTitleUnderlineCheck.IsChecked == true,
                Speed = RssTitleSpeedSlider.Value,
                PositionHIndex = RssTitlePositionHCombo.SelectedIndex,
                PositionVIndex = RssTitlePositionVCombo.SelectedIndex,
                X = _rssTitleX,
                Y = _rssTitleY,
                ShadowEnabled = RssTitleShadowEnabledCheck.IsChecked == true,
                ShadowSize = RssTitleShadowSizeSlider.Value,
                ShadowDepth = RssTitleShadowDepthSlider.Value,
                ShadowOpacity = RssTitleShadowOpacitySlider.Value
            };
        }

        /// <summary>
        /// Unlike ApplyTitlePreset, there is no null check and the size is not clamped here. The
        /// mode fallback is item 1 and the repeat fallback is item 0. The live RSS output is
        /// redrawn only if the RSS preview is already visible.
        /// </summary>
        private void ApplyRssTitlePreset(TitlePreset preset)
        {
            RssTitleInput.Text = preset.Text;
            RssTitleSizeInput.Text = preset.Size.ToString("0.##");
            SelectComboByText(RssTitleFontCombo, preset.Font, 0);
            SelectComboByText(RssTitleModeCombo, preset.Mode, 1);
            SelectComboByText(RssTitleRepeatCombo, preset.Repeat, 0);
            SelectComboByText(RssTitleBorderStyleCombo, preset.BorderStyle, 1);
            RssTitleBoldCheck.IsChecked = preset.Bold;
            RssTitleUnderlineCheck.IsChecked = preset.Underline;
            RssTitleSpeedSlider.Value = Math.Max(1, Math.Min(40, preset.Speed));
            RssTitlePositionHCombo.SelectedIndex = Math.Max(0, Math.Min(2, preset.PositionHIndex));
            RssTitlePositionVCombo.SelectedIndex = Math.Max(0, Math.Min(2, preset.PositionVIndex));
            _rssTitleX = Math.Max(0, Math.Min(1, preset.X));
            _rssTitleY = Math.Max(0, Math.Min(1, preset.Y));
            RssTitleShadowEnabledCheck.IsChecked = preset.ShadowEnabled;
            RssTitleShadowSizeSlider.Value = Math.Max(0, Math.Min(40, preset.ShadowSize));
            RssTitleShadowDepthSlider.Value = Math.Max(0, Math.Min(30, preset.ShadowDepth));
            RssTitleShadowOpacitySlider.Value = Math.Max(0, Math.Min(100, preset.ShadowOpacity));
            SetButtonColor(RssTitleTextColorButton, ParseBrushColor(preset.TextColor, System.Windows.Media.Colors.White));
            SetButtonColor(RssTitleBorderColorButton, ParseBrushColor(preset.BorderColor, System.Windows.Media.Colors.Black));
            if (_previewRssVisible) ApplyRssLive(true);
        }

        private void SaveRssTitlePreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = "Titolazione RSS LorveVex|*.srsstitle", FileName = "TitolazioneRSS.srsstitle" };
            if (dialog.ShowDialog() != true) return;
            try { File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(CaptureRssTitlePreset(), ProfileJsonOptions)); }
            catch (Exception ex) { MessageBox.Show("Errore salvataggio titolazione RSS: " + ex.Message); }
        }

        /// <summary>
        /// A file containing only null is ignored. Read and parse errors are reported in a message
        /// box.
        /// </summary>
        private void LoadRssTitlePreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Titolazione RSS LorveVex|*.srsstitle" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                var preset = JsonSerializer.Deserialize<TitlePreset>(File.ReadAllText(dialog.FileName));
                if (preset != null) ApplyRssTitlePreset(preset);
            }
            catch (Exception ex) { MessageBox.Show("Errore caricamento titolazione RSS: " + ex.Message); }
        }

        /// <summary>
        /// A missing logo path is stored as an empty string.
        /// </summary>
        private LogoPreset CaptureLogoPreset()
        {
            return new LogoPreset
            {
                Path = _logoPath ?? "",
                Visible = _previewLogoVisible,
                KeyMode = SelectedLogoKeyMode(),
                KeyColor = ColorToHex(SelectedLogoKeyColor()),
                Tolerance = LogoKeyToleranceSlider.Value,
                Softness = LogoKeySoftnessSlider.Value,
                Size = LogoSize(),
                PositionHIndex = LogoPositionHCombo.SelectedIndex,
                PositionVIndex = LogoPositionVCombo.SelectedIndex,
                X = _logoX,
                Y = _logoY
            };
        }

        private void ApplyLogoPreset(LogoPreset preset)
        {
            if (preset == null) return;
            _logoPath = preset.Path;
            // Only the exact string "Key colore" selects colour keying; any other value selects
            // item 0.
            LogoKeyModeCombo.SelectedIndex = preset.KeyMode == "Key colore" ? 1 : 0;
            SetButtonColor(LogoKeyColorButton, ParseBrushColor(preset.KeyColor, System.Windows.Media.Colors.Black));
            LogoKeyToleranceSlider.Value = Math.Max(0, Math.Min(100, preset.Tolerance));
            LogoKeySoftnessSlider.Value = Math.Max(0, Math.Min(100, preset.Softness));
            // The logo size is clamped to 60..500, for example 20 becomes 60.
            LogoSizeSlider.Value = Math.Max(60, Math.Min(500, preset.Size));
            LogoPositionHCombo.SelectedIndex = Math.Max(0, Math.Min(2, preset.PositionHIndex));
            LogoPositionVCombo.SelectedIndex = Math.Max(0, Math.Min(2, preset.PositionVIndex));
            _logoX = Math.Max(0, Math.Min(1, preset.X));
            _logoY = Math.Max(0, Math.Min(1, preset.Y));
            // The logo is shown again through the same handler its preview button uses, but only
            // if the file still exists. Otherwise only the visibility flag is cleared.
            if (preset.Visible && File.Exists(_logoPath)) PreviewLogo_Click(this, new RoutedEventArgs());
            else _previewLogoVisible = false;
            UpdateLogoKeyUi();
        }

        /// <summary>
        /// Adds each chosen file that LoadCgDocument can read to CgFiles, skipping paths already
        /// listed, compared without case. Only the name and path are kept; the parsed document is
        /// discarded here.
        /// </summary>
        private void LoadCgFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CG LorveVex|*.cg|Tutti i file|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog() != true) return;
            foreach (var file in dialog.FileNames)
            {
                var cg = LoadCgDocument(file);
                if (cg == null) continue;
                if (!CgFiles.Any(x => string.Equals(x.FilePath, file, StringComparison.OrdinalIgnoreCase)))
                    CgFiles.Add(new CgListItem { Name = Path.GetFileName(file), FilePath = file });
            }
            // Selecting the first item raises CgFiles_SelectionChanged, whose status text is then
            // replaced by the count on the next line.
            if (CgFiles.Count > 0 && CgFilesList.SelectedIndex < 0) CgFilesList.SelectedIndex = 0;
            CgStatusText.Text = $"CG caricati: {CgFiles.Count}";
        }

        /// <summary>
        /// Returns null only when the file cannot be read. Malformed JSON does not fail the load
        /// but takes the plain-text path described below.
        /// </summary>
        private CgDocument? LoadCgDocument(string path)
        {
            try
            {
                string json = File.ReadAllText(path);
                CgDocument? cg = null;
                // Only JsonException is caught here, leaving cg null. Other exceptions reach the
                // outer catch, which returns null.
                try { cg = JsonSerializer.Deserialize<CgDocument>(json); } catch (JsonException) { }
                // A file whose Format is not "LorveVexCG" is not rejected: its whole text,
                // trimmed, becomes the title text of a new CG named after the file.
                if (cg != null && string.Equals(cg.Format, "LorveVexCG", StringComparison.OrdinalIgnoreCase)) return cg;
                return new CgDocument
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Title = new TitlePreset { Text = json.Trim() }
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// A CG without a title applies an empty TitlePreset. If the logo is not included, both the
        /// logo flag and the preview image are hidden.
        /// </summary>
        private void ApplyCgToUi(CgDocument cg)
        {
            ApplyTitlePreset(cg.Title ?? new TitlePreset());
            if (cg.IncludeLogo && cg.Logo != null) ApplyLogoPreset(cg.Logo);
            else
            {
                _previewLogoVisible = false;
                PreviewLogoImage.Visibility = System.Windows.Visibility.Collapsed;
            }
            CgStatusText.Text = "CG applicato: " + cg.Name;
        }

        /// <summary>
        /// Selecting a CG only updates the status text; applying it happens through ApplyCgToUi.
        /// </summary>
        private void CgFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CgFilesList.SelectedItem is CgListItem item)
                CgStatusText.Text = "CG selezionato: " + item.Name;
        }
    }
}
