/*
 * Runs a panel of eight buttons, each bound to a studio block stored in app settings as a
 * "Kind|path" string. AllStudioBlocks lists block files from each kind's folder, and StudioNameOf
 * reads their display names. RefreshControlMachine rebuilds every button from the settings and
 * gives each a menu to assign or clear it; each change saves the settings and rebuilds.
 * UpdateCmTiles then colours each button by whether the output reports its block on air.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex;

public partial class MainWindow
{
    private void CmRefresh_Click(object sender, RoutedEventArgs e) => RefreshControlMachine();

    private void CmHideAll_Click(object sender, RoutedEventArgs e)
    {
        _output?.StudioHideAll(true);
    }

    /// <summary>
    /// Uses the document's Name when it is not blank. Otherwise, and on any load exception, it
    /// returns the file name. Unknown kinds are read as CG documents.
    /// </summary>
    private static string StudioNameOf(string kind, string file)
    {
        var fallback = Path.GetFileName(file);
        try
        {
            switch (kind)
            {
                case "Clock": { var d = StudioStore.Load<StudioClockDoc>(file); return !string.IsNullOrWhiteSpace(d?.Name) ? d!.Name! : fallback; }
                case "Timer": { var d = StudioStore.Load<StudioTimerDoc>(file); return !string.IsNullOrWhiteSpace(d?.Name) ? d!.Name! : fallback; }
                case "Title": { var d = StudioStore.Load<StudioTitleDoc>(file); return !string.IsNullOrWhiteSpace(d?.Name) ? d!.Name! : fallback; }
                case "Rss":   { var d = StudioStore.Load<StudioRssDoc>(file);  return !string.IsNullOrWhiteSpace(d?.Name) ? d!.Name! : fallback; }
                default:      { var d = StudioStore.Load<StudioCgDoc>(file);   return !string.IsNullOrWhiteSpace(d?.Name) ? d!.Name! : fallback; }
            }
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Unlike StudioNameOf, this does not catch load exceptions.
    /// </summary>
    private static object? LoadStudioDoc(string kind, string file) => kind switch
    {
        "Clock" => StudioStore.Load<StudioClockDoc>(file),
        "Timer" => StudioStore.Load<StudioTimerDoc>(file),
        "Title" => StudioStore.Load<StudioTitleDoc>(file),
        "Rss" => StudioStore.Load<StudioRssDoc>(file),
        _ => StudioStore.Load<StudioCgDoc>(file)
    };

    /// <summary>
    /// Unknown kinds are shown upper-cased as they are.
    /// </summary>
    internal static string KindLabel(string kind) => kind switch
    {
        "Clock" => "OROLOGIO",
        "Timer" => "TIMER",
        "Title" => "TITOLO",
        "Rss" => "RSS",
        "Cg" => "CG",
        _ => kind.ToUpperInvariant()
    };

    /// <summary>
    /// Kinds are scanned in a fixed order, with each folder's files sorted case-insensitively. A
    /// folder that cannot be listed is skipped instead of failing the whole list.
    /// </summary>
    private static List<(string Kind, string File, string Name)> AllStudioBlocks()
    {
        var list = new List<(string, string, string)>();
        foreach (var kind in new[] { "Clock", "Timer", "Title", "Rss", "Cg" })
        {
            string[] files;
            try
            {
                files = Directory.GetFiles(StudioStore.Folder(kind), "*" + StudioStore.Extension(kind))
                                 .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch { continue; }
            foreach (var file in files)
                list.Add((kind, file, StudioNameOf(kind, file)));
        }
        return list;
    }

    private void EnsureCmSlots()
    {
        // The list is made exactly eight long: a null list is replaced, short lists are padded
        // with empty strings, and extra entries are removed.
        _appSettings.CmSlots ??= new List<string>();
        while (_appSettings.CmSlots.Count < 8)
            _appSettings.CmSlots.Add("");
        if (_appSettings.CmSlots.Count > 8)
            _appSettings.CmSlots.RemoveRange(8, _appSettings.CmSlots.Count - 8);

        // Prima volta: precarica con il primo blocco di ogni tipo disponibile
        if (!_appSettings.CmSlotsInitialized)
        {
            // The flag is set before filling, so the prefill runs only once, even if every slot is
            // emptied later. It fills slots in AllStudioBlocks order and stops after eight, and a
            // failed save is ignored.
            _appSettings.CmSlotsInitialized = true;
            if (_appSettings.CmSlots.All(string.IsNullOrEmpty))
            {
                int i = 0;
                foreach (var b in AllStudioBlocks())
                {
                    if (i >= 8) break;
                    _appSettings.CmSlots[i++] = b.Kind + "|" + b.File;
                }
            }
            try { SaveAppSettings(); } catch { }
        }
    }

    private void RefreshControlMachine()
    {
        // Does nothing while the panel is null. Both the visual children and _cmTiles are cleared,
        // so they stay matched by index.
        if (CmTiles == null) return;
        CmTiles.Children.Clear();
        _cmTiles.Clear();
        EnsureCmSlots();

        for (int i = 0; i < 8; i++)
        {
            var spec = _appSettings.CmSlots[i] ?? "";
            var tile = new CmTile { Slot = i };
            var label = "";
            if (!string.IsNullOrEmpty(spec))
            {
                // Splits only at the first '|', so the path part stays whole. A spec without '|'
                // or one that ResolveStudioRef cannot resolve is shown as a missing file.
                var parts = spec.Split('|', 2);
                var file = parts.Length == 2 ? ResolveStudioRef(spec) : null;
                if (file != null)
                {
                    tile.Kind = parts[0];
                    tile.FilePath = file;
                    label = StudioNameOf(tile.Kind, file);
                    // The Id is what UpdateCmTiles asks the output about; two blocks of the same
                    // kind with the same name get the same Id.
                    tile.Id = tile.Kind + ":" + label;
                }
                else
                {
                    label = "(file mancante)";
                }
            }

            // Etichetta piccola col tipo + nome del blocco caricato
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // A bound tile shows its kind and name. An unbound one shows either the missing-file
            // label or the empty placeholder.
            if (tile.FilePath.Length > 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = KindLabel(tile.Kind),
                    FontSize = 8,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xD3, 0xDF))
                });
                content.Children.Add(new TextBlock
                {
                    Text = label,
                    FontWeight = System.Windows.FontWeights.Bold,
                    FontSize = 12,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    Foreground = System.Windows.Media.Brushes.White
                });
            }
            else
            {
                content.Children.Add(new TextBlock
                {
                    Text = label.Length > 0 ? label : "＋ vuoto",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8D, 0x98, 0xA6)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
            }

            var btn = new Button
            {
                Height = 46,
                Margin = new Thickness(2),
                Padding = new Thickness(4, 2, 4, 2),
                Content = content,
                Tag = tile,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Background = CmOffBrush
            };
            btn.Click += CmTile_Click;

            // The loop variable is copied, so each menu handler keeps its own slot index instead
            // of the value the shared for-variable has when the loop ends.
            int slot = i;
            var menu = new ContextMenu();
            var assign = new MenuItem { Header = "Scegli blocco per questo pulsante…" };
            assign.Click += (_, _) => AssignCmSlot(slot);
            var clear = new MenuItem { Header = "Svuota pulsante" };
            clear.Click += (_, _) =>
            {
                // Clearing writes an empty spec, saves, and rebuilds every tile.
                _appSettings.CmSlots[slot] = "";
                SaveAppSettings();
                RefreshControlMachine();
            };
            menu.Items.Add(assign);
            menu.Items.Add(clear);
            btn.ContextMenu = menu;

            tile.Btn = btn;
            _cmTiles.Add(tile);
            CmTiles.Children.Add(btn);
        }
        UpdateCmTiles();
    }

    private void AssignCmSlot(int slot)
    {
        var dlg = new CmBlockPickerDialog(AllStudioBlocks()) { Owner = this };
        // Cancelling leaves the slot as it was; EnsureCmSlots runs again so the slot index is
        // valid before writing.
        if (dlg.ShowDialog() != true) return;
        EnsureCmSlots();
        _appSettings.CmSlots[slot] = dlg.Spec;
        SaveAppSettings();
        RefreshControlMachine();
    }

    private void UpdateCmTiles()
    {
        foreach (var tile in _cmTiles)
            tile.Btn!.Background = _output != null && _output.IsStudioOnAir(tile.Id) ? CmOnBrush : CmOffBrush;
        RebuildTimerPanel();
    }
}
