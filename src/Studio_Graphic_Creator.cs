using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SeldaNex
{
    // ================================================================
    // Documenti salvabili — UN file JSON per grafica (+ eventuali immagini
    // dei livelli imagePath, relative alla cartella del file), così è
    // condivisibile tra computer/tecnici semplicemente copiando la cartella.
    // Il campo "kind" dice quale tipo di grafica è.
    // ================================================================
    public sealed class StudioTitleDoc : IStudioDoc
    {
        public string Kind { get; set; } = "Title";
        public string Name { get; set; } = "Titolo";
        public string Text { get; set; } = "TITOLO DI PROVA\nSeconda riga";
        public string Font { get; set; } = "Segoe UI";
        public double Size { get; set; } = 90;
        public bool Bold { get; set; } = true;
        public bool Italic { get; set; }
        public string Align { get; set; } = "Centro"; // Sinistra / Centro / Destra
        public string TextColor { get; set; } = "#FFFFFF";
        public string BackMode { get; set; } = "Rettangolo"; // Trasparente / Rettangolo / Parallelogramma
        public string BackColor { get; set; } = "#C00020";
        public double BackOpacity { get; set; } = 0.85;
        public double Padding { get; set; } = 28;
        public string BorderColor { get; set; } = "#FFFFFF";
        public double BorderThickness { get; set; } = 0;
        public bool Shadow { get; set; } = true;
        // Layout per-grafica: Mode = come/dove la grafica sta mentre è in onda.
        // Speed = pixel/sec (scorrimento). X/Y = punto centrale (frazione del canvas).
        public string Mode { get; set; } = "Fisso";
        public double Speed { get; set; } = 220;
        public bool Loop { get; set; } = true;
        /// <summary>
        /// 0.5 puts the centre at 960 px on the 1920 px canvas.
        /// </summary>
        public double X { get; set; } = 0.5; // 0..1 fraction of canvas width (center point)
        /// <summary>
        /// 0.82 puts the centre at about 886 px on the 1080 px canvas.
        /// </summary>
        public double Y { get; set; } = 0.82; // 0..1 fraction of canvas height (center point)
        public string AnimIn { get; set; } = "Scorri da sinistra";
        public string AnimOut { get; set; } = "Dissolvenza";
        public int AnimMs { get; set; } = 600;
    }

    public sealed class StudioRssDoc : IStudioDoc
    {
        public string Kind { get; set; } = "Rss";
        public string Name { get; set; } = "Lista RSS";
        public List<RssSourceItem> Sources { get; set; } = new();
        public string Separator { get; set; } = "   ●   ";
        public int MaxItemsPerSource { get; set; } = 10;
        public int RefreshSeconds { get; set; } = 300;
        public string Font { get; set; } = "Segoe UI";
        public double Size { get; set; } = 54;
        public bool Bold { get; set; }
        public string TextColor { get; set; } = "#FFFFFF";
        public string BackColor { get; set; } = "#0B2A5B";
        public double BackOpacity { get; set; } = 0.9;
        public string Label { get; set; } = "NEWS"; // testo fisso dell'etichetta ("NEWS"...)
        public string LabelColor { get; set; } = "#FFD400";
        // Layout per-grafica: Y = posizione verticale (frazione dell'altezza del canvas)
        // mentre è in onda. Speed = pixel/sec.
        public double Speed { get; set; } = 180;
        /// <summary>
        /// 0.93 of 1080 is about 1004 px, close to the bottom edge.
        /// </summary>
        public double Y { get; set; } = 0.93;
        public string AnimIn { get; set; } = "Scorri dal basso";
        public string AnimOut { get; set; } = "Scorri dal basso";
        public int AnimMs { get; set; } = 500;
    }

    public sealed class StudioCgLayer
    {
        /// <summary>
        /// The first 8 hex characters of a new Guid give a short id; it is saved with the layer, so
        /// reloading keeps the same id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string Name { get; set; } = "Livello";
        public string Kind { get; set; } = "Testo"; // Testo / Immagine / Rettangolo / Ellisse / Rombo
        public string Text { get; set; } = "Testo";
        public string Font { get; set; } = "Segoe UI";
        public double FontSize { get; set; } = 80;
        public bool Bold { get; set; } = true;
        public bool Italic { get; set; }
        public string Align { get; set; } = "Sinistra";
        public string Fill { get; set; } = "#FFFFFF";
        public string Stroke { get; set; } = "#000000";
        public double StrokeThickness { get; set; }
        public double Opacity { get; set; } = 1;
        public string ImagePath { get; set; } = ""; // relativo alla cartella del documento studio
        public double X { get; set; } = 200;
        public double Y { get; set; } = 800;
        public double W { get; set; } = 900;
        public double H { get; set; } = 120;
        public double CornerRadius { get; set; }
        public double Rotation { get; set; }
        public int DelayMs { get; set; } // piccolo ritardo prima dell'animazione del livello
        public string AnimIn { get; set; } = "Dissolvenza";
        public string AnimOut { get; set; } = "Dissolvenza";
        public string Loop { get; set; } = "Nessuno"; // Nessuno / Flipper / On/Off / Particelle
        public int DurationMs { get; set; } = 600;

        public override string ToString() => $"{Kind}: {Name}";
    }

    public sealed class StudioCgDoc : IStudioDoc
    {
        public string Kind { get; set; } = "Cg";
        public string Name { get; set; } = "CG";
        public string BackMode { get; set; } = "Trasparente"; // Trasparente / Colore / Sfumatura / Immagine
        public string BackColor { get; set; } = "#0B2A5B";
        public string BackColor2 { get; set; } = "#000000";
        public string BackImage { get; set; } = "";               // relativo alla cartella del documento
        public double BackOpacity { get; set; } = 1;
        public int HoldSeconds { get; set; }
        public List<StudioCgLayer> Layers { get; set; } = new();
    }

    // ================================================================
    // Cartella dati "Studio" condivisa (default <MyDocuments>\SeldaNex\Studio,
    // modificabile in Impostazioni), una sottocartella per ciascun tipo di
    // grafica (nome = .Kind).
    // ================================================================
    public static class StudioStore
    {
        public static string Root
        {
            get
            {
                // A blank or whitespace-only setting, or missing settings, falls back to the
                // default folder under MyDocuments.
                string? custom = AppSettings.Current?.StudioFolder;
                string dir = !string.IsNullOrWhiteSpace(custom)
                    ? custom!
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SeldaNex", "Studio");
                // Directory creation failures are swallowed; the path is still returned and any
                // error shows up later when a file is read or written.
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        public static string Folder(string kind)
        {
            // The kind string is used directly as the subfolder name, so each kind keeps its own
            // folder.
            string dir = Path.Combine(Root, kind);
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>
        /// Case-insensitive names let hand-edited or differently cased JSON still load.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Any kind not listed, including "Cg", gets the ".sccg.json" extension.
        /// </summary>
        public static string Extension(string kind) => kind switch
        {
            "Clock" => ".scclock.json",
            "Title" => ".sctitle.json",
            "Rss" => ".scrsslist.json",
            "Live" => ".sclive.json",
            "Web" => ".scweb.json",
            "Timer" => ".sctimer.json",
            _ => ".sccg.json"
        };

        /// <summary>
        /// Overwrites the whole file; exceptions from the write are passed to the caller.
        /// </summary>
        public static void Save<T>(string path, T doc) => File.WriteAllText(path, JsonSerializer.Serialize(doc, Json));
        /// <summary>
        /// Returns null when the file holds the JSON literal null; read and parse errors are
        /// thrown, not caught.
        /// </summary>
        public static T? Load<T>(string path) where T : class
            => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
    }

    // ================================================================
    // Renderer nativo condiviso dagli editor e dalla messa in onda:
    // una grafica = un albero di elementi WPF con le sue animazioni.
    // ================================================================
    public sealed class StudioAnimTarget
    {
        public FrameworkElement El = null!;
        public ScaleTransform? Sc;
        public TranslateTransform? Tr;
        /// <summary>
        /// Left, top, width and height of the element on the canvas.
        /// </summary>
        public double L, T, W, H;
        public string In = "Nessuna", Out = "Nessuna";
        public int Ms = 500;
        /// <summary>
        /// The opacity the element ends at once its entry has finished, so entry animations need
        /// not assume full opacity.
        /// </summary>
        public double TargetOpacity = 1;
        public int Delay;
    }

    public sealed class StudioVisual : Canvas
    {
        public const double CW = 1920, CH = 1080; // spazio di coordinate fisso 1920x1080

        public string DocName = "";
        public string SourceRef = ""; // riferimento alla sorgente della grafica (es. path del file)
        public int HoldSeconds;
        public StudioTimerController? Timer;  // solo grafiche di tipo Timer; null per tutto il resto
        public Action? RequestRemove;  // richiesta di rimozione della grafica

        public readonly List<StudioAnimTarget> Targets = new();
        private bool _started;

        // Azioni eseguite quando il visual viene caricato / scaricato.
        public readonly List<Action> OnLoadedActions = new();
        public readonly List<Action> OnUnloadedActions = new();

        public StudioVisual()
        {
            Width = CW; Height = CH;
            // Content is laid out in the fixed 1920x1080 space, so anything animating in from
            // outside stays hidden until it crosses the edge.
            ClipToBounds = true;
            // The visual never takes mouse input, so clicks pass through to whatever lies beneath
            // it.
            IsHitTestVisible = false;
            Loaded += delegate
            {
                // Loaded can be raised again when the visual is re-parented; the flag keeps entry
                // animations from replaying, while OnLoadedActions still run every time.
                if (!_started)
                {
                    _started = true;
                    foreach (var t in Targets) StudioRenderer.Run(t, true, null);
                }
                // Iterates a snapshot so an action may add or remove actions without breaking the
                // loop; one action throwing does not stop the rest.
                foreach (var a in OnLoadedActions.ToList()) try { a(); } catch { }
            };
            Unloaded += delegate
            {
                // Same snapshot and per-action catch as on load, so every unload action gets its
                // chance to run.
                foreach (var a in OnUnloadedActions.ToList()) try { a(); } catch { }
            };
        }

        public void PlayOut(Action done)
        {
            // With no targets nothing would ever count down, so done is called at once; the
            // guard's Max below would also fail on an empty list.
            if (Targets.Count == 0) { done(); return; }
            bool fired = false;
            // Each target's exit callback decrements this; done fires when it reaches zero, so a
            // target that never calls back leaves the wait to the guard.
            int remaining = Targets.Count;
            // Runs done at most once: the countdown and the guard timer can both reach it, and
            // whichever fires second is ignored.
            void once() { if (fired) return; fired = true; done(); }
            foreach (var t in Targets)
                StudioRenderer.Run(t, false, () => { if (--remaining <= 0) once(); });
            // rete di sicurezza: se qualche target non completa mai l'animazione,
            // non resta più nulla on air per sempre.
            var guard = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(Targets.Max(x => x.Ms) + 500)
            };
            // The guard fires after the longest exit duration plus 500 ms, e.g. 500 ms and 800 ms
            // targets give 1300 ms; it stops itself so it ticks only once.
            guard.Tick += delegate { guard.Stop(); once(); };
            guard.Start();
        }
    }
}
