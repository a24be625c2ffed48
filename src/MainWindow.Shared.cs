/*
 * Shared static settings for the main window: the JSON format and settings file location, two tile
 * colours, a name normaliser and a small holder type for tile data. All the fields are static and
 * read-only, so every part of the partial class reads the same values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AudioSwitcher.AudioApi.CoreAudio;
using NAudio.Wave;
using Docnet.Core;
using Docnet.Core.Models;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace SeldaNex;

public partial class MainWindow : Window
{
    private static readonly JsonSerializerOptions ProfileJsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Resolves to a SeldaNex folder under the user's roaming application data directory, computed
    /// once when the type is initialised.
    /// </summary>
    private static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SeldaNex");
    private static readonly string SettingsFile = Path.Combine(SettingsDirectory, "settings.json");
    /// <summary>
    /// Static brushes, so every tile shares the same two instances.
    /// </summary>
    private static readonly Brush CmOffBrush = new SolidColorBrush(Color.FromRgb(38, 57, 74));
    private static readonly Brush CmOnBrush = new SolidColorBrush(Color.FromRgb(31, 168, 91));

    /// <summary>Lower case, with symbols and spaces taken out.</summary>
    internal static string NormalizeName(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Mutable holder linking a slot number to its kind, file path, id and button; its string
    /// fields start empty rather than null.
    /// </summary>
    private sealed class CmTile {
        public int Slot;
        public string Kind = "";
        public string FilePath = "";
        public string Id = "";
        /// <summary>
        /// null! only silences the nullable warning, so the field starts null and must be set
        /// before use.
        /// </summary>
        public Button Btn = null!;
    }
}
