/*
 * Handles three settings actions: removing a saved video source, choosing working folders, and
 * setting clip transitions on the timeline. BuildFoldersUi rebuilds the whole folder panel and
 * adds one row per folder through AddFolderRow. Each row gets a getter lambda for the text it
 * displays and a setter lambda for the setting it writes. The row buttons pass the new value
 * through ApplyFolder, which saves the settings, and then rebuild the panel so the rows show it.
 * The two transition handlers share ReadTransitionUi, so an invalid duration stops them before any
 * item changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex;

public partial class MainWindow
{
    // ── SORGENTI: rimozione dalla lista persistente ────────
    private void RemoveVideoInput_Click(object sender, RoutedEventArgs e)
    {
        // Only a string selection is acted on, so with nothing selected the settings are left
        // unchanged.
        if (this.VideoInputsList.SelectedItem is not string device)
        {
            return;
        }

        // Every entry matching case-insensitively is removed. If the list is null, nothing is
        // removed, but the settings are still saved and the list is refreshed.
        _appSettings.VideoInputs?.RemoveAll(x =>
            string.Equals(x, device, StringComparison.OrdinalIgnoreCase));
        SaveAppSettings();
        RefreshVideoInputsList();
    }

    // ── CARTELLE: pannello UI in Impostazioni ──────────────
    private void BuildFoldersUi()
    {
        if (this.FoldersPanel is null)
        {
            return;
        }

        // Clearing first lets the row buttons call this again after a change without duplicating
        // rows.
        this.FoldersPanel.Children.Clear();
        this.FoldersPanel.Children.Add(new TextBlock
        {
            Text = "Cartelle di lavoro (vuoto = predefinita in Documenti\\SeldaNex)",
            Foreground = new SolidColorBrush(Color.FromRgb(126, 215, 255)),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 6),
        });
        // The STUDIO row displays StudioStore.Root rather than the stored setting. Its isStudio
        // flag makes ApplyFolder offer to copy existing blocks.
        AddFolderRow("Blocchi STUDIO (titoli, orologi, RSS, timer, CG, fonti live)", () => StudioStore.Root, v => _appSettings.StudioFolder = v, isStudio: true);
        AddFolderRow("Playlist (.vplay)", () => PlaylistFolder(), v => _appSettings.PlaylistFolder = v, isStudio: false);
        // With no media folder set, the box shows a placeholder text. That text is not a
        // directory, so the dialog starts empty and APRI does nothing.
        AddFolderRow("File multimediali (cartella iniziale di + FILE)", () => string.IsNullOrWhiteSpace(_appSettings.MediaFolder) ? "(ultima usata da Windows)" : _appSettings.MediaFolder, v => _appSettings.MediaFolder = v, isStudio: false);
    }

    private void AddFolderRow(string label, Func<string> current, Action<string> set, bool isStudio)
    {
        var path = new TextBox
        {
            IsReadOnly = true,
            Width = 520,
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = current(),
        };
        var choose = new Button
        {
            Content = "SCEGLI…",
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(6, 0, 0, 0),
        };
        var reset = new Button
        {
            Content = "PREDEFINITA",
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(4, 0, 0, 0),
        };
        var open = new Button
        {
            Content = "APRI",
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(4, 0, 0, 0),
        };
        choose.Click += (_, _) =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = label,
                UseDescriptionForTitle = true,
                SelectedPath = Directory.Exists(path.Text) ? path.Text : "",
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            ApplyFolder(set, dialog.SelectedPath, isStudio);
            // Rebuilding the panel replaces this row, so its read-only box shows the new value.
            BuildFoldersUi();
        };
        reset.Click += (_, _) =>
        {
            // An empty value means the default location under Documents\SeldaNex, as the panel
            // heading says.
            ApplyFolder(set, "", isStudio);
            BuildFoldersUi();
        };
        open.Click += (_, _) =>
        {
            // Any failure to launch Explorer is ignored, and a missing folder is skipped silently.
            try
            {
                if (Directory.Exists(path.Text))
                {
                    // Quoting the path keeps a path with spaces as a single argument.
                    Process.Start("explorer.exe", "\"" + path.Text + "\"");
                }
            }
            catch
            {
            }
        };

        this.FoldersPanel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 8, 0, 2),
        });
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(path);
        row.Children.Add(choose);
        row.Children.Add(reset);
        row.Children.Add(open);
        this.FoldersPanel.Children.Add(row);
    }

    private void ApplyFolder(Action<string> set, string folder, bool isStudio)
    {
        // The old root must be read before the setter runs, because it is compared with
        // StudioStore.Root read afterwards. Non-STUDIO rows skip this.
        var old = isStudio ? StudioStore.Root : "";
        set(folder);
        SaveAppSettings();
        if (!isStudio)
        {
            return;
        }

        var newRoot = StudioStore.Root;
        // There is no copy prompt when the root is unchanged, ignoring case, or when the old
        // folder no longer exists. For example, choosing the same folder with different
        // capitalization only refreshes.
        if (string.Equals(old, newRoot, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(old))
        {
            RefreshControlMachine();
            return;
        }
        if (MessageBox.Show(this,
            "Copiare nella nuova cartella i blocchi già salvati?\n\nDa: " + old + "\nA: " + newRoot,
            "Cartella STUDIO", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            try
            {
                foreach (var file in Directory.GetFiles(old, "*", SearchOption.AllDirectories))
                {
                    // The relative path is rebuilt under the new root, so old\a\b.x becomes
                    // newRoot\a\b.x, with subfolders created as needed.
                    var target = Path.Combine(newRoot, Path.GetRelativePath(old, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Files already present in the destination are kept and never overwritten.
                    if (!File.Exists(target))
                    {
                        File.Copy(file, target);
                    }
                }
            }
            catch (Exception ex)
            {
                // The first failure ends the loop, and files copied before it stay in place.
                MessageBox.Show(this, ex.Message, "Cartella STUDIO");
            }
        }
        RefreshControlMachine();
    }

    // ── TRANSIZIONE di un soggetto ─────────────────────────
    private bool ReadTransitionUi(out string type, out double secs)
    {
        // With no combo selection, the cut option is used.
        type = this.TransitionCombo.SelectedItem as string ?? "Taglio (nessuna)";
        // Commas are turned into dots and parsed with the invariant culture, so "1,5" and "1.5"
        // both give 1.5. Accepted values run from 0.1 to 10 inclusive.
        if (!double.TryParse(this.TransitionSecondsInput.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out secs)
            || secs is < 0.1 or > 10)
        {
            this.StatusBarText.Text = "Durata transizione non valida (0,1 - 10 s).";
            return false;
        }
        return true;
    }

    private void ApplyTransition_Click(object sender, RoutedEventArgs e)
    {
        if (this.PlaylistView.SelectedItem is not MediaItem item)
        {
            this.StatusBarText.Text = "Seleziona un soggetto nella timeline.";
            return;
        }
        if (!ReadTransitionUi(out var type, out var secs))
        {
            return;
        }
        // The cut option is stored as an empty type, while the seconds are still stored.
        item.TransitionType = type == "Taglio (nessuna)" ? "" : type;
        item.TransitionSeconds = secs;
        // Refreshes the timeline so the edited row shows its new transition.
        this.PlaylistView.Items.Refresh();
        this.StatusBarText.Text = "Transizione impostata: " + type
            + (type == "Taglio (nessuna)" ? "" : $" {secs:0.#} s") + ". Non si applica ai PowerPoint.";
    }

    private void ApplyTransitionAll_Click(object sender, RoutedEventArgs e)
    {
        if (!ReadTransitionUi(out var type, out var secs))
        {
            return;
        }
        // An invalid duration has already returned above, so either every item changes or none
        // does.
        foreach (var item in this.Playlist)
        {
            item.TransitionType = type == "Taglio (nessuna)" ? "" : type;
            item.TransitionSeconds = secs;
        }
        this.PlaylistView.Items.Refresh();
        this.StatusBarText.Text = "Transizione applicata a tutta la timeline: " + type + ".";
    }
}
