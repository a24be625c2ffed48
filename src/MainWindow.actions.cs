/*
 * Implements the main window's control-room actions: preview audio routing, opening the separate
 * STUDIO and output windows, the play/still/stop/next transport, RSS loading and on-air cycling,
 * and saving and loading whole playlist projects. Preview audio follows the device combo, the mute
 * box and the video in preview, and restarts at the video's current position whenever routing
 * changes. RSS entries are reloaded by hand or by a timer, and the selected entry is kept across
 * reloads. StartRssOnAir and AdvanceRssOnAir walk the entries on the output window.
 * CapturePlaylistProject and ApplyPlaylistProject turn the playlist, titling, logo, RSS, CG,
 * clock, output and audio settings into one serializable project and back.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex
{
    public partial class MainWindow
    {
        private void PopulatePreviewAudioDevices()
        {
            // The method is a no-op if it runs before the combo exists.
            if (PreviewAudioDeviceCombo == null) return;

            PreviewAudioDeviceCombo.Items.Clear();
            // Index 0 is always the mute entry. Its empty Id is what every other preview-audio
            // method treats as "no output".
            PreviewAudioDeviceCombo.Items.Add(new PreviewAudioDeviceInfo { Id = "", Name = "MUTO / nessuna uscita" });

            foreach (PreviewAudioDeviceInfo device in PreviewAudioService.GetDevices())
                PreviewAudioDeviceCombo.Items.Add(device);

            // Falls back to index 0, the mute entry, when no device is saved or the saved Id no
            // longer matches any listed device. For example, a device that was unplugged since the
            // last run leaves the combo on mute.
            int selected = 0;
            if (!string.IsNullOrWhiteSpace(_appSettings.PreviewAudioDeviceId))
            {
                for (int i = 0; i < PreviewAudioDeviceCombo.Items.Count; i++)
                {
                    if (PreviewAudioDeviceCombo.Items[i] is PreviewAudioDeviceInfo d &&
                        string.Equals(d.Id, _appSettings.PreviewAudioDeviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        selected = i;
                        break;
                    }
                }
            }

            PreviewAudioDeviceCombo.SelectedIndex = selected;
            // The mute box is kept in step with the combo: it is checked exactly when the mute
            // entry is selected.
            PreviewAudioMuteCheck.IsChecked = selected == 0;
        }

        private void PreviewAudioDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the change while settings are being loaded, so filling the combo does not
            // write the settings back or start audio.
            if (_loadingSettings) return;
            if (!(PreviewAudioDeviceCombo.SelectedItem is PreviewAudioDeviceInfo selected)) return;

            _appSettings.PreviewAudioDeviceId = selected.Id;
            _appSettings.PreviewAudioDeviceName = selected.Name;
            // Choosing the mute entry checks the mute box, and choosing a real device clears it.
            PreviewAudioMuteCheck.IsChecked = string.IsNullOrWhiteSpace(selected.Id);
            SaveAppSettings();

            // Audio is restarted at the current video position only when a video is in preview,
            // audio is not muted and the video's duration is known. A media file that is still
            // opening, or any non-video item, just stops the preview audio.
            if (_previewItem?.Type == MediaType.Video && PreviewAudioMuteCheck.IsChecked != true && PreviewVideo.NaturalDuration.HasTimeSpan)
                StartPreviewAudioAt(PreviewVideo.Position);
            else
                _previewAudio.Stop();
        }

        private void PreviewAudioMute_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings) return;

            // Muting only stops playback. The selected device is left as it is, so unmuting can
            // resume on it.
            if (PreviewAudioMuteCheck.IsChecked == true)
            {
                _previewAudio.Stop();
                return;
            }

            // Unmuting with the mute entry still selected does nothing, because there is no device
            // to play on.
            if (PreviewAudioDeviceCombo.SelectedItem is PreviewAudioDeviceInfo selected && !string.IsNullOrWhiteSpace(selected.Id))
            {
                _appSettings.PreviewAudioDeviceId = selected.Id;
                _appSettings.PreviewAudioDeviceName = selected.Name;
                SaveAppSettings();

                if (_previewItem?.Type == MediaType.Video && PreviewVideo.NaturalDuration.HasTimeSpan)
                    StartPreviewAudioAt(PreviewVideo.Position);
            }
        }

        private void StartPreviewAudioAt(TimeSpan position)
        {
            // Every guard below returns quietly. Callers can call this freely after a seek or a
            // device change without checking state first.
            if (_loadingSettings || PreviewAudioMuteCheck?.IsChecked == true) return;
            if (_previewItem == null || _previewItem.Type != MediaType.Video || string.IsNullOrWhiteSpace(_previewItem.FilePath)) return;

            if (!(PreviewAudioDeviceCombo?.SelectedItem is PreviewAudioDeviceInfo selected) || string.IsNullOrWhiteSpace(selected.Id))
                return;

            // Load receives the start position, so the separate audio stream begins in sync with
            // the video frame shown. If Load reports failure, playback is not started.
            if (!_previewAudio.Load(_previewItem.FilePath, selected.Id, position))
                return;

            // The stored volume is clamped to the 0..1 range, so a value of 1.4 in the settings
            // plays at 1.
            _previewAudio.Volume = Math.Clamp(_appSettings.PreviewVolume, 0, 1);
            _previewAudio.Play();
        }

        // STUDIO apre una finestra separata: la finestra principale resta
        // sempre visibile e usabile.
        //
        // Se il bottone ha un "Tag" numerico, il STUDIO si apre gia posizionato
        // sulla scheda corrispondente; senza tag resta sull'ultima scheda usata.
        private void Studio_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only one STUDIO window exists at a time. A second click brings the existing
                // window forward instead of creating another.
                if (_studioWindow == null)
                {
                    // The studio gets a lambda rather than the output window itself, so it always
                    // reads the current _output, even one created or recreated after the studio
                    // was opened.
                    _studioWindow = new StudioWindow(() => _output) { Owner = this };
                    // Clearing the field on close lets the next click build a fresh window instead
                    // of activating a closed one.
                    _studioWindow.Closed += (_, _) => _studioWindow = null;
                    _studioWindow.Show();
                }
                else
                {
                    if (_studioWindow.WindowState == WindowState.Minimized)
                        _studioWindow.WindowState = WindowState.Normal;
                    _studioWindow.Activate();
                }

                // A button with Tag "2" opens the studio on tab 2. A missing or non-numeric tag
                // leaves the tab unchanged.
                if (sender is FrameworkElement fe && fe.Tag is string tag && int.TryParse(tag, out int tab))
                    _studioWindow.SelectTab(tab);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Impossibile aprire STUDIO: " + ex.Message, "STUDIO");
            }
        }

        private void Output_Click(object s, RoutedEventArgs e)
        {
            // With fewer than two screens there is nowhere to put the output, so the window is not
            // created and the UI is switched to its unavailable state instead.
            if (System.Windows.Forms.Screen.AllScreens.Length < 2)
            {
                SetOutputUnavailableState();
                return;
            }
            // EnsureOutput creates the output window if needed. The null-conditional activation
            // covers the case where it still did not produce one.
            EnsureOutput();
            _output?.Activate();
        }

        private void Play_Click(object s, RoutedEventArgs e)
        {
            // For a presentation on program, the first try is the video embedded in the current
            // slide. Only if that call reports false does control fall through to the generic
            // Play.
            if (_programItem?.IsPresentationItem == true && _output?.IsPresentationPlayerActive == true)
            {
                if (_output.PresentationPlayEmbeddedVideo())
                {
                    StatusBarText.Text = "PLAY VIDEO POWERPOINT";
                    return;
                }
            }

            _output?.Play();
        }

        private void Still_Click(object s, RoutedEventArgs e)
        {
            _output?.Pause();
            // The VU meter is zeroed so it does not freeze at the last level while the output is
            // paused.
            _audioVu.ResetLevel();
        }

        private void Stop_Click(object s, RoutedEventArgs e)
        {
            // STOP generale: termina anche la sessione ON AIR.
            _sessionOnAir = false;
            _output?.StopMedia();
            _output?.ShowBlack();
            HideAutoBlocks();
            _audioVu.ResetLevel();
            ProgramText.Text = "STOP";
            CountdownText.Text = "COUNTDOWN: --:--";
            // Program index -1 together with a null item means nothing is on program, and later
            // program logic starts from this state.
            _programIndex = -1;
            _programItem = null;
            // DateTime.MaxValue pushes the end time of the last image out of reach, so no pending
            // image duration can fire after STOP.
            _imageEnd = DateTime.MaxValue;
            // Presentation lifecycle and media panel are refreshed last, after _programItem has
            // been cleared, so both see the stopped state.
            UpdatePowerPointLifecycle();
            RefreshPresentationMediaPanel();
        }

        private void Next_Click(object s, RoutedEventArgs e)
        {
            AdvanceProgram();
        }

        private async void LoadRss_Click(object s, RoutedEventArgs e)
        {
            await RefreshRssAsync(true);
        }

        private async Task RefreshRssAsync(bool showMessage = false)
        {
            // A null source URL is treated as empty.
            string source = (_activeRssSourceUrl ?? "").Trim();
            if (string.IsNullOrWhiteSpace(source))
            {
                RssStatusText.Text = "Apri EDITOR RSS e usa CARICA IN REGIA per scegliere una sorgente.";
                // The message box appears only on a manual load. Timer refreshes just update the
                // status text.
                if (showMessage)
                    MessageBox.Show("Nessuna sorgente RSS attiva. Apri EDITOR RSS e premi CARICA IN REGIA.", "RSS", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The current selection is remembered before the list is replaced, so the
                // operator's chosen story survives a reload.
                var oldSelected = RssEntriesList.SelectedItem as RssEntry;
                string keepLink = string.IsNullOrWhiteSpace(oldSelected?.Link) ? null : oldSelected.Link;
                string keepTitle = oldSelected?.Title;
                string keepDate = oldSelected?.PubDate;
                int oldIndex = RssEntriesList.SelectedIndex;
                var entries = await RssReader.LoadAsync(source);
                RssEntries.Clear();
                foreach (var e in entries) RssEntries.Add(e);

                int newIndex = -1;
                // The first match is by link, ignoring case. For example, if the selected story
                // moved from index 3 to index 0 in the new feed, index 0 is selected.
                if (!string.IsNullOrWhiteSpace(keepLink))
                    newIndex = RssEntries.Select((x, i) => new { x, i }).FirstOrDefault(a => string.Equals(a.x.Link, keepLink, StringComparison.OrdinalIgnoreCase))?.i ?? -1;
                // If no link matched, the fallback is an exact match on both title and publish
                // date.
                if (newIndex < 0 && !string.IsNullOrWhiteSpace(keepTitle))
                    newIndex = RssEntries.Select((x, i) => new { x, i }).FirstOrDefault(a => string.Equals(a.x.Title, keepTitle, StringComparison.Ordinal) && string.Equals(a.x.PubDate, keepDate, StringComparison.Ordinal))?.i ?? -1;
                // If nothing matched, the old index is kept when it still fits the new list, or
                // else the first entry is taken. A story at old index 3 in a feed that now has 2
                // entries ends up at index 0.
                if (newIndex >= 0) RssEntriesList.SelectedIndex = newIndex;
                else if (oldIndex >= 0 && oldIndex < RssEntries.Count) RssEntriesList.SelectedIndex = oldIndex;
                else if (RssEntries.Count > 0) RssEntriesList.SelectedIndex = 0;

                // While on air, the status shows the 1-based position, for example "RSS ON AIR
                // 3/10" for _rssOnAirIndex 2.
                RssStatusText.Text = _rssOnAir
                    ? $"{RssEntries.Count} notizie — RSS ON AIR {(_rssOnAirIndex + 1)}/{RssEntries.Count}"
                    : $"{RssEntries.Count} notizie caricate alle {DateTime.Now:HH:mm:ss}";
                // The refresh timer is reconfigured after each successful load, so it starts once
                // a source first loads.
                ConfigureRssTimer();
            }
            catch (Exception ex)
            {
                // On failure the entry list is left as it was before the load.
                RssStatusText.Text = "Errore RSS: " + ex.Message;
                if (showMessage) MessageBox.Show("Errore caricamento RSS: " + ex.Message, "SeldaNex", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RssEntries_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (RssEntriesList.SelectedItem is not RssEntry entry)
            {
                RssSelectedTitleText.Text = "Seleziona una notizia";
                RssSelectedDescriptionText.Text = "";
                return;
            }
            RssSelectedTitleText.Text = entry.Title;
            RssSelectedDescriptionText.Text = entry.Description;
            // Selecting a story also fills the title input, and if the RSS preview is visible the
            // preview is redrawn live with it.
            RssTitleInput.Text = entry.Title;
            if (_previewRssVisible) ApplyRssLive(true);
        }


        private void RssPreview_Click(object s, RoutedEventArgs e)
        {
            if (RssEntriesList.SelectedItem is not RssEntry entry)
            {
                MessageBox.Show("Seleziona una notizia RSS.");
                return;
            }
            RssTitleInput.Text = entry.Title;
            // The flag keeps later selection changes updating the preview until it is cleared
            // elsewhere.
            _previewRssVisible = true;
            ApplyRssLive(true);
        }

        private void RssProgram_Click(object s, RoutedEventArgs e)
        {
            if (RssEntries.Count == 0)
            {
                MessageBox.Show("Carica prima un feed RSS.");
                return;
            }
            int start = RssEntriesList.SelectedIndex;
            // With no valid selection, cycling starts from the first entry.
            if (start < 0 || start >= RssEntries.Count) start = 0;
            _rssOnAir = true;
            _rssOnAirIndex = start;
            StartRssOnAir(start);
        }

        private void StartRssOnAir(int index)
        {
            // Does nothing unless on-air mode is set, so a stray timer tick after StopRssOnAir
            // cannot bring the title back.
            if (!_rssOnAir || RssEntries.Count == 0) return;
            // An index out of range, for example after a reload shortened the list, wraps to the
            // first entry.
            if (index < 0 || index >= RssEntries.Count) index = 0;
            _rssOnAirIndex = index;

            var entry = RssEntries[index];
            _rssOnAirText = entry.Title;
            RssEntriesList.SelectedIndex = index;
            RssTitleInput.Text = _rssOnAirText;
            RssStatusText.Text = $"RSS ON AIR — riga {index + 1}/{RssEntries.Count}";

            // The output window is created first if needed, because SetRssTitle is called on it
            // directly below.
            EnsureOutput();
            var runs = BuildRssRuns(_rssOnAirText);
            string mode = SelectedRssTitleMode();
            bool repeat = SelectedRssTitleRepeat();
            // Position comes from _rssTitleX/_rssTitleY, and the text is always centered. Every
            // other style value is read from the RSS title controls at this moment.
            _output.SetRssTitle(runs, true, mode, SelectedRssTitleBorderStyle(), ColorToHex(GetButtonColor(RssTitleBorderColorButton, Colors.Black)), RssTitleSpeedSlider.Value, _rssTitleX, _rssTitleY, repeat, RssTitleShadowEnabledCheck.IsChecked == true, RssTitleShadowSizeSlider.Value, RssTitleShadowDepthSlider.Value, RssTitleShadowOpacitySlider.Value, TextAlignment.Center);
            // The fixed-advance timer runs only in "Fisso" mode. Stopping it first keeps a timer
            // from a previous entry from staying active in the other modes.
            _rssFixedAdvanceTimer.Stop();
            if (mode == "Fisso")
                _rssFixedAdvanceTimer.Start();
        }

        private void AdvanceRssOnAir()
        {
            if (!_rssOnAir || RssEntries.Count == 0) return;
            _rssFixedAdvanceTimer.Stop();

            // In repeat mode the same entry is shown again instead of moving on.
            if (SelectedRssTitleRepeat())
            {
                StartRssOnAir(_rssOnAirIndex);
                return;
            }

            int next = _rssOnAirIndex + 1;
            // Past the last entry it wraps around. With 5 entries, index 4 advances to 0.
            if (next >= RssEntries.Count) next = 0;
            StartRssOnAir(next);
        }

        private void StopRssOnAir()
        {
            _rssFixedAdvanceTimer.Stop();
            _output?.HideRssTitle();
            _rssOnAir = false;
            // Index -1 marks that no entry is on air.
            _rssOnAirIndex = -1;
            _rssOnAirText = "";
        }

        private void RssAutoRefresh_Checked(object sender, RoutedEventArgs e)
        {
            ConfigureRssTimer();
        }

        private void ConfigureRssTimer()
        {
            _rssRefreshTimer.Stop();
            if (RssAutoRefreshCheck.IsChecked != true) return;
            if (string.IsNullOrWhiteSpace(_activeRssSourceUrl)) return;
            // Combo index 0 means 30 s and index 2 means 120 s. Any other index, including 1 or no
            // selection (-1), gives 60 s.
            int seconds = RssRefreshIntervalCombo.SelectedIndex switch { 0 => 30, 2 => 120, _ => 60 };
            _rssRefreshTimer.Interval = TimeSpan.FromSeconds(seconds);
            _rssRefreshTimer.Start();
        }

        private PlaylistProject CapturePlaylistProject()
        {
            // The RSS title preset is captured twice, once inside Rss.Titling and once as
            // RssTitle. ApplyPlaylistProject reads RssTitle first and falls back to Titling.
            return new PlaylistProject
            {
                Name = "LorveVex Playlist",
                Playlist = Playlist.ToList(),
                Title = CaptureTitlePreset(),
                Logo = CaptureLogoPreset(),
                Rss = new RssProfile
                {
                    Name = "RSS",
                    Source = _activeRssSourceUrl,
                    Sources = RssSources.ToList(),
                    AutoRefresh = RssAutoRefreshCheck.IsChecked == true,
                    RefreshIntervalSeconds = RssRefreshIntervalCombo.SelectedIndex switch { 0 => 30, 2 => 120, _ => 60 },
                    SelectedIndex = Math.Max(0, RssEntriesList.SelectedIndex),
                    Entries = RssEntries.ToList(),
                    Titling = CaptureRssTitlePreset()
                },
                RssTitle = CaptureRssTitlePreset(),
                CgFiles = CgFiles.ToList(),
                PlaylistLoop = PlaylistLoopCheck.IsChecked == true,
                StudioRefs = _playlistStudioRefs.ToList(),
                OnAirClockVisible = OnAirClockCheck.IsChecked == true,
                OnAirClockColor = ColorToHex(GetButtonColor(OnAirClockColorButton, Colors.White)),
                OnAirClockSize = OnAirClockSizeSlider.Value,
                OnAirClock24Hour = OnAirClock24Hour(),
                OnAirClockX = _onAirClockX,
                OnAirClockY = _onAirClockY,
                OutputResolution = _appSettings.OutputResolution,
                OutputScreenIndex = _appSettings.OutputScreenIndex,
                AudioDeviceId = _appSettings.AudioDeviceId,
                AudioDeviceName = _appSettings.AudioDeviceName,
                PreviewAudioDeviceId = _appSettings.PreviewAudioDeviceId,
                PreviewAudioDeviceName = _appSettings.PreviewAudioDeviceName,
                ProgramVolume = _appSettings.ProgramVolume,
                PreviewVolume = _appSettings.PreviewVolume
            };
        }

        private void ApplyPlaylistProject(PlaylistProject project)
        {
            Playlist.Clear();
            // A null playlist in the file yields an empty playlist instead of an exception.
            foreach (var item in project.Playlist ?? new List<MediaItem>())
            {
                // Items saved with layer 0 get a default layer: 1 for presentations and 2 for CG.
                // The presentation check comes first, so an item matching both ends up on layer 1,
                // and the CG check then sees a non-zero layer.
                if (item.Layer == 0 && item.IsPresentationItem) item.Layer = 1;
                if (item.Layer == 0 && item.Type == MediaType.CG) item.Layer = 2;
                Playlist.Add(item);
            }
            PlaylistLoopCheck.IsChecked = project.PlaylistLoop;
            _playlistStudioRefs = (project.StudioRefs ?? new List<string>()).ToList();
            ApplyTitlePreset(project.Title ?? new TitlePreset());
            ApplyLogoPreset(project.Logo ?? new LogoPreset());

            if (project.Rss != null)
            {
                RssSources.Clear();
                foreach (var srcItem in project.Rss.Sources ?? new List<RssSourceItem>())
                    RssSources.Add(srcItem);
                // A project with a single Source and no Sources list gets one enabled source made
                // from that URL, so the source list is never empty when a URL exists.
                if (RssSources.Count == 0 && !string.IsNullOrWhiteSpace(project.Rss.Source))
                    RssSources.Add(new RssSourceItem { Url = project.Rss.Source, Name = project.Rss.Source, Enabled = true });

                _activeRssSourceUrl = project.Rss.Source ?? "";
                // When no active URL is saved, the first source becomes active.
                if (string.IsNullOrWhiteSpace(_activeRssSourceUrl) && RssSources.Count > 0)
                    _activeRssSourceUrl = RssSources[0].Url;

                var active = RssSources.FirstOrDefault(x => string.Equals(x.Url, _activeRssSourceUrl, StringComparison.OrdinalIgnoreCase));
                RssActiveSourceText.Text = active != null ? active.Name + " — " + active.Url : "Nessuna sorgente caricata";
                RssAutoRefreshCheck.IsChecked = project.Rss.AutoRefresh;
                // Seconds are mapped back to combo indices: 120 or more gives 2, 31..119 gives 1,
                // and 30 or less gives 0. A saved 90 therefore becomes index 1, which runs at 60
                // s.
                RssRefreshIntervalCombo.SelectedIndex = project.Rss.RefreshIntervalSeconds >= 120 ? 2 : project.Rss.RefreshIntervalSeconds > 30 ? 1 : 0;
                RssEntries.Clear();
                foreach (var e in project.Rss.Entries ?? new List<RssEntry>()) RssEntries.Add(e);
                // The saved index is clamped into the list. Index 7 with 5 entries selects 4, and
                // -3 selects 0.
                if (RssEntries.Count > 0) RssEntriesList.SelectedIndex = Math.Max(0, Math.Min(project.Rss.SelectedIndex, RssEntries.Count - 1));
                // With neither RSS preset present, a one-time crawl is used.
                ApplyRssTitlePreset(project.RssTitle ?? project.Rss.Titling ?? new TitlePreset { Mode = "Crawl", Repeat = "Una volta" });
                ConfigureRssTimer();
            }

            CgFiles.Clear();
            foreach (var c in project.CgFiles ?? new List<CgListItem>()) CgFiles.Add(c);

            OnAirClockCheck.IsChecked = project.OnAirClockVisible;
            // Clock size is limited to 12..200, and position to the 0..1 fraction of the output.
            OnAirClockSizeSlider.Value = Math.Max(12, Math.Min(200, project.OnAirClockSize));
            SetButtonColor(OnAirClockColorButton, ParseBrushColor(project.OnAirClockColor, Colors.White));
            SelectComboByText(OnAirClockFormatCombo, project.OnAirClock24Hour ? "24 ore" : "12 ore", 0);
            _onAirClockX = Math.Max(0, Math.Min(1, project.OnAirClockX));
            _onAirClockY = Math.Max(0, Math.Min(1, project.OnAirClockY));
            ApplyOnAirClockLive();

            // An empty resolution or a null device field keeps the current setting. Screen index
            // and volumes are always taken from the project, with volumes clamped to 0..1.
            _appSettings.OutputResolution = string.IsNullOrWhiteSpace(project.OutputResolution) ? _appSettings.OutputResolution : project.OutputResolution;
            _appSettings.OutputScreenIndex = project.OutputScreenIndex;
            _appSettings.AudioDeviceId = project.AudioDeviceId ?? _appSettings.AudioDeviceId;
            _appSettings.AudioDeviceName = project.AudioDeviceName ?? _appSettings.AudioDeviceName;
            _appSettings.PreviewAudioDeviceId = project.PreviewAudioDeviceId ?? _appSettings.PreviewAudioDeviceId;
            _appSettings.PreviewAudioDeviceName = project.PreviewAudioDeviceName ?? _appSettings.PreviewAudioDeviceName;
            _appSettings.ProgramVolume = Math.Clamp(project.ProgramVolume, 0, 1);
            _appSettings.PreviewVolume = Math.Clamp(project.PreviewVolume, 0, 1);
            // The UI is refreshed only after all settings values have been assigned, so it shows
            // the complete loaded state.
            ApplyAppSettingsToUi();

            if (Playlist.Count > 0) PlaylistView.SelectedIndex = 0;
            RefreshTimeline();
        }

        private static string PlaylistFolder()
        {
            // Uses the configured folder when there is one, or else a fixed subfolder of My
            // Documents.
            string path = AppSettings.Current?.PlaylistFolder;
            if (string.IsNullOrWhiteSpace(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SeldaNex", "Playlist");

            try
            {
                // If the folder cannot be created, the error is swallowed and the path is still
                // returned, so the file dialog just opens without that start folder.
                Directory.CreateDirectory(path);
            }
            catch
            {
            }

            return path;
        }



        internal bool GetPlaylistLoop() => PlaylistLoopCheck.IsChecked == true;

        internal void SetPlaylistLoop(bool on) => PlaylistLoopCheck.IsChecked = on;

        internal void RefreshAutoBlocksFor(MediaItem item)
        {
            PlaylistView.Items.Refresh();
            // The list is redrawn for any item. Auto blocks are reapplied only when the changed
            // item is the one on program.
            if (item == _programItem) ApplyAutoBlocks();
        }
        internal void Save_Click(object s, RoutedEventArgs e)
        {
            SaveFileDialog d = new SaveFileDialog { Filter = "Playlist LorveVex|*.vplay", FileName = "Playlist.vplay", InitialDirectory = PlaylistFolder() };
            if (d.ShowDialog() == true)
            {
                try
                {
                    // Writes the same project snapshot that SaveDefaultProject writes, using
                    // ProfileJsonOptions.
                    File.WriteAllText(d.FileName, JsonSerializer.Serialize(CapturePlaylistProject(), ProfileJsonOptions));
                    StatusBarText.Text = "Playlist salvata: " + Path.GetFileName(d.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Errore salvataggio playlist: " + ex.Message);
                }
            }
        }

        internal void Load_Click(object s, RoutedEventArgs e)
        {
            OpenFileDialog d = new OpenFileDialog { Filter = "Playlist LorveVex|*.vplay", InitialDirectory = PlaylistFolder() };
            if (d.ShowDialog() == true)
            {
                LoadPlaylistProject(d.FileName, true);
            }
        }

        private void LoadPlaylistProject(string path, bool showErrors)
        {
            try
            {
                string json = File.ReadAllText(path);
                // Text beginning with '[' is a bare array of media items, not a project object, so
                // object parsing is skipped for it.
                PlaylistProject project = json.TrimStart().StartsWith('[') ? null : JsonSerializer.Deserialize<PlaylistProject>(json);
                if (project?.Playlist == null)
                {
                    // A bare array, or an object whose playlist is missing, is read as a list of
                    // media items wrapped in a new project with default values for every other
                    // setting.
                    List<MediaItem> oldItems = JsonSerializer.Deserialize<List<MediaItem>>(json);
                    if (oldItems != null) project = new PlaylistProject { Playlist = oldItems };
                }
                if (project == null) throw new InvalidDataException("Playlist non valida.");
                ApplyPlaylistProject(project);
                // A successful load also makes this file the default playlist path.
                _appSettings.DefaultPlaylistPath = path;
                SaveAppSettings();
            }
            catch (Exception ex)
            {
                // Errors are shown only when the caller asks for them. Otherwise a failed load
                // leaves the current state untouched and silent.
                if (showErrors)
                    MessageBox.Show("Errore caricamento playlist: " + ex.Message);
            }
        }

        private void SetDefaultPlaylist_Click(object s, RoutedEventArgs e)
        {
            OpenFileDialog d = new OpenFileDialog { Filter = "Playlist LorveVex|*.vplay" };
            if (d.ShowDialog() == true)
            {
                // Records the chosen file and turns on loading at startup. Nothing is loaded or
                // written now.
                _appSettings.DefaultPlaylistPath = d.FileName;
                _appSettings.LoadDefaultPlaylistAtStartup = true;
                LoadDefaultPlaylistCheck.IsChecked = true;
                SaveAppSettings();
                MessageBox.Show("Playlist impostata come playlist di default.\n\n" + d.FileName, "SeldaNex", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SaveDefaultProject_Click(object sender, RoutedEventArgs e)
        {
            string path = _appSettings.DefaultPlaylistPath;
            // A save dialog opens only when no default path exists. An existing default file is
            // overwritten without asking.
            if (string.IsNullOrWhiteSpace(path))
            {
                SaveFileDialog d = new SaveFileDialog
                {
                    Filter = "Playlist LorveVex|*.vplay",
                    FileName = "LorveVex_Default.vplay"
                };
                if (d.ShowDialog() != true)
                    return;

                path = d.FileName;
            }

            try
            {
                // The settings are changed only after the write succeeds, so a failed write leaves
                // the previous default in place.
                File.WriteAllText(path, JsonSerializer.Serialize(CapturePlaylistProject(), ProfileJsonOptions));
                _appSettings.DefaultPlaylistPath = path;
                _appSettings.LoadDefaultPlaylistAtStartup = true;
                LoadDefaultPlaylistCheck.IsChecked = true;
                SaveAppSettings();

                MessageBox.Show(
                    "Configurazione default salvata.\n\nAll'avvio verranno richiamati playlist, titolazione, logo, RSS, CG, clock, uscita e audio salvati nel progetto.",
                    "SeldaNex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Errore salvataggio default: " + ex.Message);
            }
        }
    }
}
