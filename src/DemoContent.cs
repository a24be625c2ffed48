/*
 * Installs the demo content once: sample media copied from the application's bundled Demo\Media
 * folder, a set of Studio documents (titles, clocks, timer, RSS, CG), two saved live/web sources
 * and a demo playlist that refers to all of them. `InstallIfNeeded` first calls `RefreshMedia` on
 * every run, so newer bundled media replace installed copies even after installation. The
 * first-time work runs only while `AppSettings.DemoInstalled` is false. On success it switches the
 * passed settings to demo mode and sets the demo playlist as the default at startup. `Save` writes
 * each Studio document into its `StudioStore` folder and returns the path, which the playlist
 * entries then reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SeldaNex
{
    /// <summary>Contenuti dimostrativi della Lite: media d'esempio + titoli/orologi di Studio + playlist demo,
    /// installati una volta sola e sostituibili da <c>Docs\SeldaNex\Media\Demo\</c> (carica uno stock).</summary>
    public static class DemoContent
    {
        /// <summary>
        /// The file name under which the demo playlist is written into the caller's playlist
        /// folder.
        /// </summary>
        public const string PlaylistName = "Demo_LorveVex.vplay";
        /// <summary>
        /// The app's root folder under the user's Documents; both the demo media folder and the
        /// default media folder are built from it.
        /// </summary>
        private static string Docs => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SeldaNex");
        public static string MediaDir => Path.Combine(Docs, "Media", "Demo");

        /// <summary>Riversa i contenuti dello stock aggiornato sopra quelli vecchi (override dei file bundled).</summary>
        private static void RefreshMedia()
        {
            // All I/O errors are swallowed, so a failed refresh never blocks startup or
            // installation.
            try
            {
                string bundle = Path.Combine(AppContext.BaseDirectory, "Demo", "Media");
                // Does nothing before the first installation has created `MediaDir`, or when no
                // bundle ships. Bundled files that are not yet installed are not copied here; only
                // `InstallIfNeeded` adds them.
                if (!Directory.Exists(bundle) || !Directory.Exists(MediaDir)) return;
                foreach (var f in Directory.GetFiles(bundle))
                {
                    string dest = Path.Combine(MediaDir, Path.GetFileName(f));
                    // Only a shipped file newer than the installed one replaces it, so a file the
                    // user has put in its place since is kept.
                    if (File.Exists(dest) && File.GetLastWriteTimeUtc(f) > File.GetLastWriteTimeUtc(dest))
                        File.Copy(f, dest, true);
                }
            }
            catch { }
        }

        /// <summary>True se ha installato i contenuti (la prima volta). Imposta la playlist demo come predefinita all'avvio.</summary>
        public static bool InstallIfNeeded(AppSettings s, string playlistFolder)
        {
            // Runs before the installed check, so updated bundled media reach users who already
            // have the demo.
            RefreshMedia();
            // Returns false both when the demo is already installed and, in the catch below, when
            // installation fails.
            if (s.DemoInstalled) return false;
            try
            {
                Directory.CreateDirectory(MediaDir);
                string bundle = Path.Combine(AppContext.BaseDirectory, "Demo", "Media");
                if (Directory.Exists(bundle))
                    foreach (var f in Directory.GetFiles(bundle))
                    {
                        string dest = Path.Combine(MediaDir, Path.GetFileName(f));
                        // Copies without overwriting, so files already in `MediaDir` are kept.
                        if (!File.Exists(dest)) File.Copy(f, dest);
                    }
                // Sets the media folder only when none is configured, leaving a user's choice
                // untouched.
                if (string.IsNullOrWhiteSpace(s.MediaFolder)) s.MediaFolder = Path.Combine(Docs, "Media");
                // Builds the full path of a bundled demo file inside `MediaDir`.
                string M(string n) => Path.Combine(MediaDir, n);

                // Contenuti di Studio (titoli, orologio, timer, RSS, CG) — usabili anche fuori dalla demo
                string titoloFisso = Save("Title", "Demo Titolo", new StudioTitleDoc { Name = "Demo Titolo", Text = "SELDANEX\nTitolo di esempio (terzo inferiore)", Y = 0.82 });
                string titoloCorrente = Save("Title", "Demo Titolo scorrevole", new StudioTitleDoc { Name = "Demo Titolo scorrevole", Text = "Benvenuto in SeldaNex ●  video, PDF, PowerPoint, web, webcam, titoli, orologi, RSS e CG in una sola regia", Size = 54, Bold = false, BackMode = "Barra intera", BackColor = "#102A6B", Mode = "Scorrimento orizzontale", Y = 0.90, AnimIn = "Dissolvenza" });
                string ora = Save("Clock", "Demo Orologio digitale", new StudioClockDoc { Name = "Demo Orologio digitale", Size = 120, BackMode = "Arrotondato", ShowSeconds = true, ShowDate = true, X = 0.93, Y = 0.07 });
                string oraAnalogico = Save("Clock", "Demo Orologio analogico", new StudioClockDoc { Name = "Demo Orologio analogico", Style = "Analogico", Size = 300, X = 0.88, Y = 0.22 });
                string timer = Save("Timer", "Demo Timer", new StudioTimerDoc { Name = "Demo Timer", Minutes = 2, Seconds = 0, Size = 200, X = 0.5, Y = 0.15 });
                string rss = Save("Rss", "Demo RSS", new StudioRssDoc { Name = "Demo RSS", Sources = new List<RssSourceItem> { new RssSourceItem { Name = "ANSA - ultime notizie", Url = "https://www.ansa.it/sito/ansait_rss.xml", Enabled = true } } });
                var cg = new StudioCgDoc { Name = "Demo CG" };
                cg.Layers.Add(new StudioCgLayer { Name = "Fascia", Kind = "Rettangolo", Fill = "#1B2A8C", Opacity = 0.85, X = 120, Y = 760, W = 1100, H = 210, CornerRadius = 24, AnimIn = "Dissolvenza" });
                cg.Layers.Add(new StudioCgLayer { Name = "Testo", Kind = "Testo", Text = "GRAFICA CG\nlivelli animati", FontSize = 64, Fill = "#FFFFFF", X = 170, Y = 780, W = 1000, H = 170, DelayMs = 200 });
                cg.Layers.Add(new StudioCgLayer { Name = "Cerchio", Kind = "Ellisse", Fill = "#FF3B78", Opacity = 0.95, X = 1280, Y = 790, W = 150, H = 150, Loop = "Pulsazione", DelayMs = 400 });
                string cgFile = Save("Cg", "Demo CG", cg);

                // Fonti demo: WEB e LIVE (webcam raccolta), salvate anche nelle librerie per poterle riaprire/modificare come stream reali.
                const string DemoWebcam = "https://www.skylinewebcams.com/it/webcam/italia/campania/salerno/spiaggia-positano.html";
                // The same web and live sources are used again in the playlist below, by copying
                // their `FilePath` and `DisplayName`.
                var webCam = new MediaItem { Type = MediaType.LiveSource, SourceKind = "Web", DisplayName = "Demo Webcam Positano", FilePath = DemoWebcam, ImageDuration = 15, WebVideoOnly = true };
                var webPage = new MediaItem { Type = MediaType.WebPage, DisplayName = "Demo Sito RENBEDOR", FilePath = "https://www.azienda.example", ImageDuration = 12 };
                StudioStore.Save(Path.Combine(StudioStore.Folder("Live"), "Demo Webcam Positano" + StudioStore.Extension("Live")), webCam);
                StudioStore.Save(Path.Combine(StudioStore.Folder("Web"), "Demo Sito RENBEDOR" + StudioStore.Extension("Web")), webPage);

                // Voci demo della playlist
                var playlist = new List<MediaItem>
                {
                    new MediaItem { FilePath = M("Demo_Immagine_1.jpg"), Type = MediaType.Image, ImageDuration = 8, TransitionType = "Dissolvenza", TransitionSeconds = 1, StudioRefs = new List<string>{ "Title|" + titoloFisso, "Clock|" + ora } },
                    new MediaItem { FilePath = M("Demo_Video.mp4"), Type = MediaType.Video, StudioRefs = new List<string>{ "Title|" + titoloCorrente } },
                    new MediaItem { FilePath = M("Demo_Documento.pdf"), Type = MediaType.Image, ImageDuration = 12, PptAutoSeconds = 4, StudioRefs = new List<string>{ "Clock|" + oraAnalogico } },
                    new MediaItem { FilePath = M("Demo_Immagine_2.jpg"), Type = MediaType.Image, ImageDuration = 8, StudioRefs = new List<string>{ "Cg|" + cgFile, "Timer|" + timer } },
                    new MediaItem { FilePath = webPage.FilePath, DisplayName = webPage.DisplayName, Type = MediaType.WebPage, ImageDuration = 12, StudioRefs = new List<string>{ "Title|" + titoloFisso } },
                    new MediaItem { FilePath = webCam.FilePath, DisplayName = webCam.DisplayName, Type = MediaType.LiveSource, SourceKind = "Web", WebVideoOnly = true, ImageDuration = 12, StudioRefs = new List<string>{ "Clock|" + ora, "Rss|" + rss } },
                    new MediaItem { FilePath = M("Demo_Audio.mp3"), Type = MediaType.Audio, StudioRefs = new List<string>() },
                    new MediaItem { FilePath = M("Demo_Presentazione.pptx"), DisplayName = "Demo_Presentazione.pptx", Type = MediaType.PowerPoint, DurationText = "MANUALE", PresentationSourcePath = M("Demo_Presentazione.pptx"), SlideIndex = 1, Layer = 1, PptAutoSeconds = 5 },
                };

                // Contrassegna le voci il cui media bundled manca
                foreach (var it in playlist)
                    if ((it.Type == MediaType.Image || it.Type == MediaType.Video || it.Type == MediaType.Audio || it.Type == MediaType.PowerPoint) && !File.Exists(it.FilePath))
                        it.DisplayName = it.Name + " (file mancante)";

                // The screen index is copied from the current settings, so the demo plays on the
                // output screen already configured.
                var proj = new PlaylistProject { Name = "DEMO LorveVex", Playlist = playlist, PlaylistLoop = true, OutputScreenIndex = s.OutputScreenIndex };
                // The caller's playlist folder may not exist yet.
                Directory.CreateDirectory(playlistFolder);
                string playlistPath = Path.Combine(playlistFolder, PlaylistName);
                File.WriteAllText(playlistPath, JsonSerializer.Serialize(proj, new JsonSerializerOptions { WriteIndented = true }));

                // The flags are set only after the playlist is written, so an exception earlier
                // leaves `DemoInstalled` false and the next call tries again. Files already copied
                // are not copied again, and Studio documents are overwritten.
                s.DemoInstalled = true;
                s.DemoMode = true;
                s.DefaultPlaylistPath = playlistPath;
                s.LoadDefaultPlaylistAtStartup = true;
                RegiaLogger.Event("DEMO", "Contenuti dimostrativi installati in " + MediaDir);
                return true;
            }
            catch (Exception ex) { RegiaLogger.Exception("DemoContent", ex); return false; }
        }

        /// <summary>
        /// Writes `doc` as indented-or-not JSON using the shared `StudioStore.Json` options and its
        /// runtime type, to the file name plus extension for that kind. An existing file with the
        /// same name is overwritten.
        /// </summary>
        private static string Save(string kind, string name, object doc)
        {
            string path = Path.Combine(StudioStore.Folder(kind), name + StudioStore.Extension(kind));
            File.WriteAllText(path, JsonSerializer.Serialize(doc, doc.GetType(), StudioStore.Json));
            return path;
        }
    }
}
