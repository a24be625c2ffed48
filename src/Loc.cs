/*
 * Translates the Italian WPF interface into English or Spanish while the program runs, by
 * rewriting the text of elements that are already built. Init fixes the language, fills the
 * in-code dictionary and derives from it a longest-first list of prefix keys. It then hooks the
 * Loaded event of every Window and starts a timer that rescans each visible window, so text set
 * after loading is caught too. Both paths go through TranslateWindow, which translates the title
 * and hands the visual tree to Walk. Walk passes each string it finds to T and writes back only
 * the strings that came back changed. T tries an exact key first, then a prefix key with the rest
 * of the text kept, then each line of multi-line text; with Italian selected nothing is loaded or
 * hooked, and T returns its input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace SeldaNex
{
    /// <summary>
    /// Traduzione dell'interfaccia. Il programma nasce in italiano: il dizionario
    /// associa a ogni testo italiano la sua versione inglese e spagnola.
    /// Lo scambio avviene a TEMPO DI CARICAMENTO: quando una finestra viene aperta
    /// si leggono le sue etichette e, se la chiave è nota, la stessa etichetta
    /// viene aggiornata.
    /// Quando la lingua è l'italiano non si cambia nulla.
    /// </summary>
    public static class Loc
    {
        /// <summary>Dizionario incorporato nel codice: testo italiano → (inglese, spagnolo).</summary>
        private static readonly Dictionary<string, (string en, string es)> Table
            = new(StringComparer.Ordinal);
        /// <summary>
        /// Only Init sets this. It stays "it" until Init runs, so any call to T or TranslateWindow
        /// made before Init leaves the text as it is.
        /// </summary>
        public static string Lang { get; private set; } = "it";        // it | en | es
        /// <summary>
        /// True only for "en" and "es". Init, T and TranslateWindow each test it first, so an
        /// Italian session pays one string comparison per call and never touches a window.
        /// </summary>
        public static bool Active => Lang != "it";

        /// <summary>Codici e nomi delle lingue nell'ordine in cui si mostrano.</summary>
        public static readonly string[] Codes = { "it", "en", "es" };
        /// <summary>
        /// Parallel to Codes: the same index pairs a code with the name to display, for example
        /// index 2 gives "es" and "Español". These names are not dictionary keys, so T leaves them
        /// untranslated in every language.
        /// </summary>
        public static readonly string[] Names = { "Italiano", "English", "Español" };

        /// <summary>
        /// Must run on the UI thread before the windows to translate are loaded. The class handler
        /// registered below sees only Loaded events raised after registration, so a window loaded
        /// earlier is reached only by the timer, up to 1.5 seconds later. Each call that gets past
        /// the language check registers another handler and starts another timer.
        /// </summary>
        public static void Init(string lang)
        {
            // The comparison is ordinal and case-sensitive, so only exactly "en" or "es" is kept.
            // "EN", "es-ES", an empty string and null all fall back to "it".
            Lang = lang == "en" || lang == "es" ? lang : "it";
            // Returning here leaves Table and _prefixes empty and sets up no handler and no timer.
            // Switching away from Italian therefore takes effect only through a later call to
            // Init.
            if (!Active) return;

            // Il dizionario è incorporato nel codice: nessun file esterno.
            LoadTable(Table);

            // Liste per i testi che iniziano con una frase nota (es. "COUNTDOWN: 05:00").
            _prefixes = Table.Where(kv => kv.Key.Length > 4 &&
                                          (kv.Key.EndsWith(": ") || kv.Key.EndsWith(" ") || kv.Key.EndsWith("…")))
                             .OrderByDescending(kv => kv.Key.Length)
                             .Select(kv => (kv.Key, kv.Value))
                             .ToList();

            // Ogni finestra che si apre viene tradotta subito.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => { if (s is Window w) TranslateWindow(w); }));

            // Rete di sicurezza: un timer scorre le finestre aperte per catturare ciò
            // che viene creato dopo (etichette ComboBox, messaggi di stato, titoli).
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            // The tick runs on the dispatcher of the thread that created the timer, the same
            // thread that owns the windows. About every 1.5 seconds it catches labels that code
            // sets after loading, such as a status line that changes to "Pronto.".
            _timer.Tick += (_, _) =>
            {
                // The try also covers Application.Current being null and the window collection
                // changing while it is enumerated. Either case ends the tick quietly, and the next
                // tick starts the scan over.
                try
                {
                    // Hidden or not-yet-loaded windows are skipped. A second pass over an already
                    // translated window is harmless: English text such as "CLOSE" is not a key, so
                    // T returns it unchanged and no setter runs.
                    foreach (Window w in Application.Current.Windows)
                        if (w.IsLoaded && w.IsVisible) TranslateWindow(w);
                }
                catch { /* una finestra non si può leggere: si riprova al giro successivo */ }
            };
            // Once started, the timer keeps ticking for the rest of the process; nothing in this
            // class stops it or reads _timer again.
            _timer.Start();
        }

        /// <summary>Traduce un testo. Se non è nel dizionario (nomi propri, numeri,
        /// percorsi) lo restituisce com'è.</summary>
        public static string T(string s)
        {
            // T never returns null. Null becomes "", an empty string stays "", and when the
            // language is Italian any other text comes back as it is. Callers can therefore
            // compare the result with the input without a null check.
            if (string.IsNullOrEmpty(s) || !Active) return s ?? "";
            // The lookup is ordinal: case, spacing, punctuation and symbols must match exactly.
            // "Durata" and "DURATA" are two separate entries, and "Nessuna presentazione in onda"
            // with or without its final period are two separate keys as well.
            if (Table.TryGetValue(s, out var v)) return Pick(v);
            // This is reached only when there is no exact match. _prefixes is sorted longest
            // first, so the most specific key wins. With Lang "en", "ANTEPRIMA LIVE: connessione a
            // cam1" matches the 30-character key before the 16-character "ANTEPRIMA LIVE: " and
            // gives "LIVE PREVIEW: connecting to cam1". With Lang "es", "COUNTDOWN: 05:00" gives
            // "CUENTA ATRÁS: 05:00".
            foreach (var (key, v2) in _prefixes)
                if (s.StartsWith(key, StringComparison.Ordinal)) return Pick(v2) + s.Substring(key.Length);
            // Multi-line text is split only when neither the whole text nor any prefix matched.
            // Text that starts with a prefix key has already returned above, with its following
            // lines kept untranslated.
            if (s.Contains('\n'))     // testo su più righe: traduce riga per riga
            {
                // The split is on '\n' only. In text with "\r\n" breaks, every line except the
                // last keeps its trailing '\r' and is looked up with that character included.
                var righe = s.Split('\n');
                // This flag records whether any line changed. If none did, the method falls
                // through to return the original string instead of a rebuilt copy with the same
                // content.
                bool cambiato = false;
                // Each line goes back through T, so it gets the exact lookup and the prefix
                // lookup. A single line contains no '\n', so the recursion goes only one level
                // deep. For example, "PRONTO\nNessun file selezionato" becomes "READY\nNo file
                // selected" in English.
                for (int i = 0; i < righe.Length; i++)
                {
                    var t = T(righe[i]);
                    // Empty lines come back as "" and count as unchanged. Lines that are not keys,
                    // such as names or file paths, are kept as they are.
                    if (t != righe[i]) { righe[i] = t; cambiato = true; }
                }
                // Joining with "\n" puts back exactly the separators that the split removed, so
                // the number of lines and their order are preserved.
                if (cambiato) return string.Join("\n", righe);
            }
            // Text with no match of any kind comes back unchanged: proper names, numbers, paths
            // and text that is already translated. This is what lets the timer pass over the same
            // window again and again.
            return s;
        }

        /// <summary>
        /// Init lets Lang be only "it", "en" or "es", and T returns before reaching this method
        /// when Lang is "it". Here, then, anything other than "es" means English.
        /// </summary>
        private static string Pick((string en, string es) v) => Lang == "es" ? v.es : v.en;

        // ---------------------------------------------------------------------------

        /// <summary>Scorre l'albero visivo e sostituisce le etichette tradotte.
        /// TextBlock, Label, Button, CheckBox, GroupBox, Expander e intestazioni
        /// di colonna espongono il testo come PROPRIETÀ: basta aggiornarle.</summary>
        public static void TranslateWindow(Window w)
        {
            // TranslateWindow is public and can be called before Init or in an Italian session. In
            // both cases it does nothing.
            if (!Active) return;
            // An exception partway through leaves the window partly translated. The next timer
            // tick walks it again, and strings already done come back from T unchanged, so nothing
            // is translated twice.
            try
            {
                // The title is handled like any label: for example, the key "SeldaNex — Editor
                // RSS" becomes "SeldaNex — RSS Editor" in English. The setter runs only when the
                // text actually changed.
                var t = T(w.Title);
                if (t != w.Title) w.Title = t;
                // A Window is a Visual, so Walk goes on from here into its whole visual tree.
                Walk(w);
            }
            catch { /* mai bloccare il programma per la traduzione */ }
        }

        /// <summary>
        /// Recurses once per visual child, so the depth of the recursion follows the depth of the
        /// tree. The method reads and writes element properties, so it must run on the thread that
        /// owns the window; both callers in this class do.
        /// </summary>
        private static void Walk(DependencyObject d)
        {
            // ❶ I controlli che COSTRUISCONO internamente i propri elementi (ComboBox
            //   e ComboBoxItem, ListBox, ListView, DataGrid, TreeView, TextBox e
            //   PasswordBox) non si attraversano: se ne traduce solo il tooltip.
            if (d is ComboBox or ListBox or ListView or DataGrid or TreeView
                     or TextBox or PasswordBox)
            {
                // Only a plain string tooltip is translated for these controls.
                TranslateTip(d);
                // Returning here skips both the switch and the children. Rows, cells, list entries
                // and typed text inside these controls are never passed to T.
                return;
            }

            // The first matching case wins. An element that matches no case, such as a panel or a
            // TextBlock with several inlines, still gets its tooltip translated and its children
            // walked below.
            switch (d)
            {
                // Zero or one inline counts as plain text. Assigning Text replaces every inline
                // with a single run, so a block made of several runs, for example a bold part
                // followed by a plain part, is left as it is.
                case TextBlock tb when tb.Inlines.Count <= 1:     // testo semplice: traduci l'intero
                {
                    // Text gives the block's whole content as one string, so a multi-line label
                    // goes through T's line-by-line path.
                    var t = T(tb.Text);
                    // The write happens only when T changed the string. Assigning a local value to
                    // Text replaces a binding on that property, if the block has one.
                    if (t != tb.Text) tb.Text = t;
                    break;
                }
                // Only a string Header is translated. A header that is itself an element is
                // reached only if it appears in the visual tree.
                case TabItem ti:
                {
                    // Only a string header is changed here; the tab content is handled below.
                    if (ti.Header is string h)
                    {
                        var t = T(h);
                        // Writing the header only when T changed it avoids needless property
                        // writes on every timer pass.
                        if (t != h) ti.Header = t;
                    }
                    // An unselected tab's content is not part of the visual tree, so it is walked
                    // from here. The selected tab's content is reached through the tab control's
                    // visual children instead.
                    if (ti.Content is DependencyObject dc && ti.IsSelected == false) Walk(dc);
                    break;
                }
                // The case applies only when the header is a string. An Expander with an element
                // as its header matches no case and is covered by the child walk.
                case Expander ex when ex.Header is string h:
                {
                    // The header text goes through the same exact, prefix and line-by-line lookup
                    // as any other label.
                    var t = T(h);
                    if (t != h) ex.Header = t;
                    break;
                }
                // As with Expander, only a string header matches here. The group's content is
                // reached through the visual children walked after the switch.
                case GroupBox gb when gb.Header is string h:
                {
                    // The write below runs only when the translated header differs from the
                    // original.
                    var t = T(h);
                    if (t != h) gb.Header = t;
                    break;
                }
                // Only the listed types match. The Content of any other ContentControl is not read
                // here; whatever its template shows is reached only through the child walk.
                case ContentControl cc when d is Button or CheckBox or RadioButton or Label or MenuItem:
                {
                    // Only string content is translated. Content that is an element, such as an
                    // icon next to a text block, is reached through the visual children instead.
                    if (cc.Content is string s)
                    {
                        var t = T(s);
                        // Writing a new string replaces the content object, and the control
                        // redraws it through its template.
                        if (t != s) cc.Content = t;
                    }
                    break;
                }
            }
            // Runs for every element that gets this far, including all the cases above, so any
            // element can have a plain string tooltip translated.
            TranslateTip(d);
            // A menu item's label lives in its Header, so it is handled here for every MenuItem
            // the walk reaches. For example, "ELIMINA" becomes "DELETE" and "ELIMINAR".
            if (d is MenuItem mi && mi.Header is string h2)
            {
                // The lookup rules are the same as for any other label; a header that T leaves
                // unchanged is not written back.
                var t = T(h2);
                if (t != h2) mi.Header = t;
            }
            // I figli del sottoalbero visivo si scorrono tramite VisualTreeHelper.
            int n = 0;
            // GetChildrenCount throws for objects that are neither Visual nor Visual3D. Such
            // objects can arrive from tab items or tab content, and the try leaves n at 0 for
            // them.
            try { n = VisualTreeHelper.GetChildrenCount(d); } catch { }
            // This test repeats the condition that GetChildrenCount needs, so GetChild below is
            // asked only of objects that have visual children.
            if (d is Visual or Visual3D)
            {
                // Children are visited in index order from 0 to n-1. Each child goes through the
                // full Walk, including the early return for list and text controls.
                for (int i = 0; i < n; i++) Walk(VisualTreeHelper.GetChild(d, i));
            }
            // Le schede non selezionate di un TabControl non sono nell'albero visivo:
            // si scorrono dalla proprietà Items (quella selezionata è già coperta).
            if (d is TabControl tabs)
            {
                // Items holds the tab pages themselves. When the pages are generated from data
                // objects instead, those objects are not DependencyObjects and are skipped by the
                // next line.
                foreach (var it in tabs.Items)
                {
                    // Plain data items and strings in Items have no properties to translate, so
                    // they are skipped.
                    if (it is not DependencyObject di) continue;
                    // The selected page's header and content are already part of the visual tree
                    // walked above.
                    if (it is TabItem tabItem && tabItem.IsSelected) continue;   // già coperto col Content
                    // The walk lands in the TabItem case, which translates the header and walks
                    // the page content that is not in the visual tree.
                    Walk(di);
                }
            }
        }

        /// <summary>
        /// Called for every element Walk visits, including the list and text controls that Walk
        /// does not enter.
        /// </summary>
        private static void TranslateTip(DependencyObject d)
        {
            // Only a ToolTip that is a plain string on a FrameworkElement is handled. A ToolTip
            // object or rich tooltip content is left as it is.
            if (d is FrameworkElement fe && fe.ToolTip is string tip)
            {
                var t = T(tip);
                // The tooltip is written back only when T returned a different string.
                if (t != tip) fe.ToolTip = t;
            }
        }

        /// <summary>Riempie il dizionario incorporato nel codice:
        /// riga ITALIANO → traduzione INGLESE → SPAGNOLO.</summary>
        private static void LoadTable(Dictionary<string, (string en, string es)> t)
        {
            // Every entry is written through the indexer, so a key that appears twice keeps its
            // later pair instead of throwing. Keys must match the interface text character for
            // character, with the ordinal comparison used by Table.
            t["REGIA"] = ("DIRECTOR", "REALIZACIÓN");
            t["LIBRERIA URL"] = ("URL LIBRARY", "BIBLIOTECA DE URL");
            // The English value is the key itself, so T returns the same string and the caller
            // skips the write. The entry matters only for Spanish.
            t["PREVIEW / MARK / FADE"] = ("PREVIEW / MARK / FADE", "PREVIEW / MARCAS / FADE");
            // This matches only the exact text with zero. "3 elementi" fails both the exact and
            // the prefix lookup and stays in Italian.
            t["0 elementi"] = ("0 items", "0 elementos");
            t["0 sorgenti"] = ("0 sources", "0 fuentes");
            // Long help texts match only as a whole. Any change to the Italian wording in the
            // interface must be repeated here exactly, or the text stays untranslated.
            t["8 pulsanti: clic = IN ONDA / TOGLI (più blocchi insieme). Tasto destro su un pulsante = scegli o svuota il blocco assegnato; clic su un pulsante vuoto = scegli."] = ("8 buttons: click = ON AIR / REMOVE (several blocks together). Right-click a button = choose or clear its block; click an empty button = choose.", "8 botones: clic = EN EL AIRE / QUITAR (varios bloques a la vez). Clic derecho = elegir o vaciar el bloque; clic en un botón vacío = elegir.");
            t["ABILITA"] = ("ENABLE", "ACTIVAR");
            t["AGGIORNA"] = ("REFRESH", "ACTUALIZAR");
            t["AGGIORNA FEED"] = ("REFRESH FEED", "ACTUALIZAR FEED");
            t["AGGIUNGI"] = ("ADD", "AÑADIR");
            t["AGGIUNGI FILE"] = ("ADD FILE", "AÑADIR ARCHIVO");
            t["AGGIUNGI URL"] = ("ADD URL", "AÑADIR URL");
            t["ANTEPRIMA / CUE"] = ("PREVIEW / CUE", "PREVIEW / CUE");
            t["ANTEPRIMA LOGO"] = ("LOGO PREVIEW", "VISTA PREVIA DEL LOGO");
            t["ANTEPRIMA RSS"] = ("RSS PREVIEW", "VISTA PREVIA RSS");
            t["ANTEPRIMA TITOLO"] = ("TITLE PREVIEW", "VISTA PREVIA DEL TÍTULO");
            t["APPLICA"] = ("APPLY", "APLICAR");
            t["APPLICA A TUTTI"] = ("APPLY TO ALL", "APLICAR A TODOS");
            t["APPLICA A TUTTI I SOGGETTI"] = ("APPLY TO ALL ITEMS", "APLICAR A TODOS LOS ELEMENTOS");
            t["APPLICA AVANZAMENTO"] = ("APPLY ADVANCE MODE", "APLICAR AVANCE");
            t["APPLICA CG IN PREVIEW"] = ("APPLY CG IN PREVIEW", "APLICAR CG EN PREVIEW");
            t["APPLICA DURATA"] = ("APPLY DURATION", "APLICAR DURACIÓN");
            t["APPLICA FADE"] = ("APPLY FADE", "APLICAR FADE");
            t["APPLICA TRANSIZIONE"] = ("APPLY TRANSITION", "APLICAR TRANSICIÓN");
            t["APRI FILE PLAYLIST"] = ("OPEN PLAYLIST FILE", "ABRIR ARCHIVO DE LISTA");
            t["APRI OUTPUT"] = ("OPEN OUTPUT", "ABRIR SALIDA");
            t["AUDIO: DEFAULT WINDOWS"] = ("AUDIO: WINDOWS DEFAULT", "AUDIO: PREDETERMINADO DE WINDOWS");
            // No trailing space, so this key is not a prefix: only the exact label is translated,
            // not one with a number appended.
            t["AUTOMATICO ogni"] = ("AUTOMATIC every", "AUTOMÁTICO cada");
            // The key ends with ':' rather than ": ", so it is not a prefix key either.
            t["AUTOMATICO — secondi per slide:"] = ("AUTOMATIC — seconds per slide:", "AUTOMÁTICO — segundos por diapositiva:");
            t["Aggiunge una pagina internet alla playlist"] = ("Adds a web page to the playlist", "Añade una página web a la lista");
            t["Apre EDITOR LIVE: scegli una fonte esterna e la aggiungi alla playlist"] = ("Opens the LIVE EDITOR: pick an external source and add it to the playlist", "Abre el EDITOR LIVE: elige una fuente externa y añádela a la lista");
            t["Apre una playlist .vplay completa (titoli, loghi, loop) nella timeline"] = ("Opens a complete .vplay playlist (titles, logos, loop) in the timeline", "Abre una lista .vplay completa (títulos, logos, bucle) en la línea de tiempo");
            t["Apri una playlist salvata (resta modificabile)"] = ("Open a saved playlist (stays editable)", "Abre una lista guardada (sigue siendo editable)");
            t["Audio (scheda)"] = ("Audio (device)", "Audio (dispositivo)");
            t["Aumenta zoom"] = ("Zoom in", "Aumentar zoom");
            t["Avvia in automatico"] = ("Start automatically", "Iniciar automáticamente");
            t["Avvia l'anteprima della sorgente live (non parte da sola per non rallentare il programma)"] = ("Starts the live source preview (it never starts by itself, to keep the program fast)", "Inicia la vista previa de la fuente en directo (no arranca sola para no ralentizar el programa)");
            t["Blocchi STUDIO (titoli, CG, RSS, orologio) che compaiono con il soggetto selezionato"] = ("STUDIO blocks (titles, CG, RSS, clock) shown with the selected item", "Bloques STUDIO (títulos, CG, RSS, reloj) que aparecen con el elemento seleccionado");
            t["Blocchi STUDIO attivi per tutta la playlist"] = ("STUDIO blocks active for the whole playlist", "Bloques STUDIO activos en toda la lista");
            // The English value is identical to the key, so this entry affects only Spanish
            // output.
            t["Buffer (ms, 0 = auto)"] = ("Buffer (ms, 0 = auto)", "Búfer (ms, 0 = auto)");
            t["CARICA CG"] = ("LOAD CG", "CARGAR CG");
            t["CARICA DEFAULT ALL'AVVIO"] = ("LOAD DEFAULT AT STARTUP", "CARGAR PREDETERMINADA AL INICIAR");
            t["CARICA IN REGIA"] = ("LOAD IN CONTROL ROOM", "CARGAR EN REALIZACIÓN");
            t["CARICA LISTA URL"] = ("LOAD URL LIST", "CARGAR LISTA DE URL");
            t["CARICA LOGO"] = ("LOAD LOGO", "CARGAR LOGO");
            t["CARICA TITOLAZIONE"] = ("LOAD TITLING", "CARGAR TITULACIÓN");
            t["CARTELLE"] = ("FOLDERS", "CARPETAS");
            t["CG (vecchio)"] = ("CG (old)", "CG (antiguo)");
            // The English value is again identical to the key; only the Spanish value differs.
            t["CG — Character Generator (.cg)"] = ("CG — Character Generator (.cg)", "CG — Generador de caracteres (.cg)");
            t["CHIUDI"] = ("CLOSE", "CERRAR");
            t["COLORE BORDO"] = ("BORDER COLOR", "COLOR DEL BORDE");
            t["COLORE KEY"] = ("KEY COLOR", "COLOR KEY");
            t["COLORE ORA"] = ("TIME COLOR", "COLOR DE LA HORA");
            t["COLORE TESTO"] = ("TEXT COLOR", "COLOR DEL TEXTO");
            t["COME FUNZIONA"] = ("HOW IT WORKS", "CÓMO FUNCIONA");
            t["CONTENUTO IN ONDA"] = ("ON-AIR CONTENT", "CONTENIDO EN EL AIRE");
            t["CONTROL MACHINE — titoli, CG, RSS, orologio"] = ("CONTROL MACHINE — titles, CG, RSS, clock", "CONTROL MACHINE — títulos, CG, RSS, reloj");
            t["COPIA"] = ("COPY", "COPIAR");
            t["Cerca le schede Blackmagic installate in Windows e le seleziona"] = ("Looks for Blackmagic cards installed in Windows and selects them", "Busca las tarjetas Blackmagic instaladas en Windows y las selecciona");
            t["Clic = agisce sulla pagina web · doppio clic o tasto destro = ingrandisci"] = ("Click = acts on the web page · double-click or right-click = enlarge", "Clic = actúa sobre la página web · doble clic o clic derecho = ampliar");
            t["Clic e rotella sul riquadro agiscono sulla pagina in onda. Titoli, loghi e CG compaiono sopra la pagina come sugli altri soggetti."] = ("Click and wheel on the box act on the on-air page. Titles, logos and CG appear over the page like on any other item.", "El clic y la rueda sobre el recuadro actúan en la página en el aire. Títulos, logos y CG aparecen encima como en los demás elementos.");
            t["Come avanzano slide e pagine PDF. Vale per tutte le righe dello stesso file."] = ("How slides and PDF pages advance. Applies to all rows of the same file.", "Cómo avanzan las diapositivas y páginas PDF. Vale para todas las filas del mismo archivo.");
            t["Controlli grafici dell'RSS — modifica LIVE nel PREVIEW"] = ("RSS graphic controls — LIVE editing in PREVIEW", "Controles gráficos del RSS — edición EN VIVO en PREVIEW");
            t["DEMO — ATTIVA LICENZA"] = ("DEMO — ACTIVATE LICENSE", "DEMO — ACTIVAR LICENCIA");
            t["DIAGNOSTICA SCHEDE"] = ("CARD DIAGNOSTICS", "DIAGNÓSTICO DE TARJETAS");
            // "DIM" and "DIMENSIONE" both give "SIZE" in English; the keys stay separate because
            // lookup is exact.
            t["DIM"] = ("SIZE", "TAM");
            t["DIMENSIONE"] = ("SIZE", "TAMAÑO");
            // Upper-case "DURATA" and the "Durata" entry below are distinct keys under the ordinal
            // comparer, and both are needed.
            t["DURATA"] = ("DURATION", "DURACIÓN");
            t["DURATA IMMAGINE / PDF / LIVE / CG"] = ("IMAGE / PDF / LIVE / CG DURATION", "DURACIÓN IMAGEN / PDF / LIVE / CG");
            t["Destinazione"] = ("Destination", "Destino");
            t["Dimensione"] = ("Size", "Tamaño");
            t["Dopo blackout o riavvio: ricarica la playlist e rimanda in onda il soggetto (e il punto) dove si era rimasti"] = ("After a blackout or restart: reloads the playlist and puts back on air the item (and the point) where you left off", "Tras un apagón o reinicio: recarga la lista y devuelve al aire el elemento (y el punto) donde se quedó");
            t["Durata"] = ("Duration", "Duración");
            t["Durata (s)"] = ("Duration (s)", "Duración (s)");
            t["Durata della transizione in secondi"] = ("Transition length in seconds", "Duración de la transición en segundos");
            t["Durata di immagini, PDF e sorgenti live"] = ("Length of images, PDFs and live sources", "Duración de imágenes, PDF y fuentes en directo");
            t["EDITOR ELEMENTO"] = ("ITEM EDITOR", "EDITOR DE ELEMENTO");
            t["EDITOR PLAYLIST"] = ("PLAYLIST EDITOR", "EDITOR DE LISTA");
            t["EDITOR RSS"] = ("RSS EDITOR", "EDITOR RSS");
            t["ELIMINA"] = ("DELETE", "ELIMINAR");
            t["Elenco di pagine internet e finestre di programmi (Zoom, Teams…): scegli e aggiungi alla playlist"] = ("List of web pages and program windows (Zoom, Teams…): pick and add to the playlist", "Lista de páginas web y ventanas de programas (Zoom, Teams…): elige y añade a la lista");
            t["Esempio: https://sito.it/feed.xml"] = ("Example: https://site.com/feed.xml", "Ejemplo: https://sitio.es/feed.xml");
            t["FADE PER FILE"] = ("FADE PER FILE", "FADE POR ARCHIVO");
            // The key contains quoted words with apostrophes; the whole paragraph must match
            // exactly to be replaced.
            t["FFmpeg (il motore di streaming) si installa da solo al primo avvio dello streaming, oppure col pulsante INSTALLA FFMPEG. Si trasmette ciò che appare sul monitor di OUTPUT, quindi apri prima l'OUTPUT. Audio: scegli un dispositivo (es. 'Missaggio stereo' o un cavo audio virtuale) per trasmettere l'audio del programma; senza dispositivo la diretta parte muta."] = ("FFmpeg (the streaming engine) installs itself the first time you start streaming, or with the INSTALL FFMPEG button. What is broadcast is what appears on the OUTPUT monitor, so open OUTPUT first. Audio: choose a device (e.g. 'Stereo Mix' or a virtual audio cable) to broadcast the program audio; with no device the stream starts silent.", "FFmpeg (el motor de streaming) se instala solo la primera vez que inicias la transmisión, o con el botón INSTALAR FFMPEG. Se transmite lo que aparece en el monitor de SALIDA, así que abre antes la SALIDA. Audio: elige un dispositivo (p. ej. 'Mezcla estéreo' o un cable de audio virtual) para transmitir el audio del programa; sin dispositivo la emisión sale muda.");
            t["FONT"] = ("FONT", "FUENTE");
            t["FORMATO"] = ("FORMAT", "FORMATO");
            t["FORMATO DEL SOGGETTO SELEZIONATO"] = ("FORMAT OF THE SELECTED ITEM", "FORMATO DEL ELEMENTO SELECCIONADO");
            t["Formato"] = ("Format", "Formato");
            t["Formato video in uscita dalla scheda"] = ("Video format output by the card", "Formato de vídeo de salida de la tarjeta");
            t["Fotogrammi/s"] = ("Frames/s", "Fotogramas/s");
            t["GRASSETTO"] = ("BOLD", "NEGRITA");
            t["Grassetto"] = ("Bold", "Negrita");
            t["I file .cg LorveVex contengono una composizione titolo + logo."] = ("LorveVex .cg files contain a title + logo composition.", "Los archivos .cg de LorveVex contienen una composición de título + logo.");
            t["I pulsanti MARK copiano automaticamente il tempo del PREVIEW."] = ("The MARK buttons automatically copy the PREVIEW time.", "Los botones MARK copian automáticamente el tiempo de PREVIEW.");
            t["IMPORTA WORD (.DOCX)"] = ("IMPORT WORD (.DOCX)", "IMPORTAR WORD (.DOCX)");
            t["IMPOSTA AUDIO"] = ("SET AUDIO", "AJUSTAR AUDIO");
            t["IMPOSTA PLAYLIST DEFAULT"] = ("SET DEFAULT PLAYLIST", "FIJAR LISTA PREDETERMINADA");
            t["IMPOSTAZIONI"] = ("SETTINGS", "AJUSTES");
            t["IMPOSTAZIONI — uscite, ingressi, progetto"] = ("SETTINGS — outputs, inputs, project", "AJUSTES — salidas, entradas, proyecto");
            t["INCOLLA"] = ("PASTE", "PEGAR");
            t["INGRESSI VIDEO"] = ("VIDEO INPUTS", "ENTRADAS DE VÍDEO");
            t["INSTALLA FFMPEG"] = ("INSTALL FFMPEG", "INSTALAR FFMPEG");
            t["Il monitor extra (facoltativo) replica a tutto schermo l'anteprima della regia; deve essere diverso da quello di PROGRAM."] = ("The extra monitor (optional) mirrors the control-room preview full screen; it must be different from the PROGRAM monitor.", "El monitor extra (opcional) replica a pantalla completa la vista previa; debe ser distinto del de PROGRAM.");
            t["Imposta questa transizione su tutti i soggetti della timeline"] = ("Sets this transition on every item of the timeline", "Aplica esta transición a todos los elementos de la línea de tiempo");
            t["Indietro"] = ("Back", "Atrás");
            t["Indirizzo URL"] = ("URL address", "Dirección URL");
            t["Informazioni sul programma e contatti RENBEDOR SRL"] = ("About the program and RENBEDOR SRL contacts", "Información del programa y contactos de RENBEDOR SRL");
            t["Invia il contenuto PREVIEW all'uscita PROGRAM"] = ("Sends the PREVIEW content to the PROGRAM output", "Envía el contenido de PREVIEW a la salida PROGRAM");
            t["LOGO — editing LIVE nel PREVIEW"] = ("LOGO — LIVE editing in PREVIEW", "LOGO — edición EN VIVO en PREVIEW");
            // The English value is the key, while Spanish gives "BUCLE".
            t["LOOP"] = ("LOOP", "BUCLE");
            t["La gestione degli URL è esclusivamente nell'EDITOR RSS."] = ("URLs are managed only in the RSS EDITOR.", "Las URL se gestionan solo en el EDITOR RSS.");
            t["La libreria contiene gli indirizzi URL delle sorgenti RSS. Puoi creare più sorgenti, modificarle, eliminarle e salvarle in un unico file .scrss. Con CARICA IN REGIA la sorgente selezionata diventa attiva nella regia; il progetto .vplay salva automaticamente la libreria."] = ("The library holds the URLs of the RSS sources. You can create several sources, edit and delete them and save them in a single .scrss file. With LOAD IN CONTROL ROOM the selected source becomes active; the .vplay project saves the library automatically.", "La biblioteca contiene las URL de las fuentes RSS. Puedes crear varias, editarlas, eliminarlas y guardarlas en un único archivo .scrss. Con CARGAR EN REALIZACIÓN la fuente seleccionada pasa a estar activa; el proyecto .vplay guarda la biblioteca automáticamente.");
            t["Le notizie vengono gestite nell'Editor RSS."] = ("News items are managed in the RSS Editor.", "Las noticias se gestionan en el Editor RSS.");
            t["Le slide cambiano solo con i pulsanti SLIDE ◀ ▶"] = ("Slides change only with the SLIDE ◀ ▶ buttons", "Las diapositivas cambian solo con los botones SLIDE ◀ ▶");
            t["Lista delle fonti esterne (stream e schede di acquisizione) con i loro nomi"] = ("List of external sources (streams and capture cards) with their names", "Lista de fuentes externas (streams y tarjetas de captura) con sus nombres");
            t["MANUALE"] = ("MANUAL", "MANUAL");
            t["MANUALE (pulsanti SLIDE ◀ ▶)"] = ("MANUAL (SLIDE ◀ ▶ buttons)", "MANUAL (botones SLIDE ◀ ▶)");
            t["MARK IN = fotogramma iniziale. MARK OUT = fotogramma finale. Il JOG permette di scegliere con precisione il frame prima di premere MARK."] = ("MARK IN = first frame. MARK OUT = last frame. JOG lets you pick the exact frame before pressing MARK.", "MARK IN = fotograma inicial. MARK OUT = fotograma final. El JOG permite elegir con precisión el fotograma antes de pulsar MARK.");
            t["MODIFICA"] = ("EDIT", "EDITAR");
            t["MODIFICA LIVE"] = ("EDIT LIVE", "EDITAR LIVE");
            t["MODULI"] = ("MODULES", "MÓDULOS");
            t["MOVIMENTO"] = ("MOTION", "MOVIMIENTO");
            t["MUTO"] = ("MUTE", "SILENCIO");
            t["Manuale/automatico e secondi per slide si impostano nella timeline (blocco POWERPOINT) o nell'editor playlist."] = ("Manual/automatic and seconds per slide are set in the timeline (POWERPOINT block) or in the playlist editor.", "Manual/automático y segundos por diapositiva se ajustan en la línea de tiempo (bloque POWERPOINT) o en el editor de lista.");
            t["Modello"] = ("Model", "Modelo");
            t["Monitor extra"] = ("Extra monitor", "Monitor extra");
            t["Morbidezza"] = ("Softness", "Suavidad");
            t["NASCONDI"] = ("HIDE", "OCULTAR");
            t["NASCONDI LOGO"] = ("HIDE LOGO", "OCULTAR LOGO");
            t["NASCONDI RSS"] = ("HIDE RSS", "OCULTAR RSS");
            t["NASCONDI TITOLO"] = ("HIDE TITLE", "OCULTAR TÍTULO");
            t["NOME"] = ("NAME", "NOMBRE");
            t["NOTIZIE RSS"] = ("RSS NEWS", "NOTICIAS RSS");
            // "NUOVA" and "NUOVO" both give "NEW" in English, but each keeps its own gendered form
            // in Spanish.
            t["NUOVA"] = ("NEW", "NUEVA");
            t["NUOVO"] = ("NEW", "NUEVO");
            t["Nessun contenuto in onda"] = ("Nothing on air", "Nada en el aire");
            t["Nessun documento Word importato"] = ("No Word document imported", "Ningún documento Word importado");
            t["Nessun elemento selezionato"] = ("No item selected", "Ningún elemento seleccionado");
            t["Nessun file selezionato"] = ("No file selected", "Ningún archivo seleccionado");
            // Compare with the same phrase plus a period further down: both keys exist because the
            // ordinal lookup treats them as different strings.
            t["Nessuna presentazione in onda"] = ("No presentation on air", "Ninguna presentación en el aire");
            t["Nessuna sorgente caricata"] = ("No source loaded", "Ninguna fuente cargada");
            t["Nome"] = ("Name", "Nombre");
            t["Nome del dispositivo come appare in Windows"] = ("Device name as shown in Windows", "Nombre del dispositivo tal como aparece en Windows");
            t["Nome descrittivo"] = ("Descriptive name", "Nombre descriptivo");
            t["Numero della scheda (1 = la prima) se ne hai più di una"] = ("Card number (1 = the first) if you have more than one", "Número de tarjeta (1 = la primera) si tienes más de una");
            t["OMBRA"] = ("SHADOW", "SOMBRA");
            // Ending in ':' without a space keeps this key out of the prefix list, so "ORA IN
            // ONDA: 12:00" would not be translated.
            t["ORA IN ONDA:"] = ("ON-AIR TIME:", "HORA EN EL AIRE:");
            t["OUTPUT READY"] = ("OUTPUT READY", "SALIDA LISTA");
            t["OUTPUT: HDMI / DISPLAY"] = ("OUTPUT: HDMI / DISPLAY", "SALIDA: HDMI / DISPLAY");
            // "Ombra:" is an exact key separate from "Ombra" and "OMBRA"; all three are needed for
            // their labels.
            t["Ombra:"] = ("Shadow:", "Sombra:");
            t["Opacità"] = ("Opacity", "Opacidad");
            t["PAGINA WEB IN ONDA (clone)"] = ("WEB PAGE ON AIR (clone)", "PÁGINA WEB EN EL AIRE (clon)");
            t["PLAYLIST"] = ("PLAYLIST", "LISTA");
            t["PLAYLIST / TIMELINE"] = ("PLAYLIST / TIMELINE", "LISTA / LÍNEA DE TIEMPO");
            t["POSIZIONE"] = ("POSITION", "POSICIÓN");
            t["POWERPOINT / PDF A PAGINE: AVANZAMENTO"] = ("POWERPOINT / PAGED PDF: ADVANCE", "POWERPOINT / PDF PAGINADO: AVANCE");
            t["POWERPOINT / PDF IN ONDA"] = ("POWERPOINT / PDF ON AIR", "POWERPOINT / PDF EN EL AIRE");
            t["POWERPOINT / PDF — AVANZAMENTO SLIDE E PAGINE"] = ("POWERPOINT / PDF — SLIDE AND PAGE ADVANCE", "POWERPOINT / PDF — AVANCE DE DIAPOSITIVAS Y PÁGINAS");
            t["PRELEVA DAL LOGO"] = ("PICK FROM LOGO", "TOMAR DEL LOGO");
            t["PREVIEW (anteprima / cue)"] = ("PREVIEW (preview / cue)", "PREVIEW (vista previa / cue)");
            t["PREVIEW EDITOR"] = ("EDITOR PREVIEW", "PREVIEW DEL EDITOR");
            t["PREVIEW pronto • Output configurabile • Playlist attiva"] = ("PREVIEW ready • Configurable output • Playlist active", "PREVIEW listo • Salida configurable • Lista activa");
            // The Spanish value equals the key, so in Spanish T returns the string unchanged.
            t["PROF"] = ("DEPTH", "PROF");
            t["PROGETTO"] = ("PROJECT", "PROYECTO");
            t["PROGRAM (uscita in onda)"] = ("PROGRAM (on-air output)", "PROGRAM (salida en el aire)");
            t["PROGRAM TITOLO"] = ("PROGRAM TITLE", "PROGRAM TÍTULO");
            // "PRONTO" and "Pronto." further down are distinct keys for two different labels.
            t["PRONTO"] = ("READY", "LISTO");
            t["Pagina precedente (anteprima)"] = ("Previous page (preview)", "Página anterior (vista previa)");
            t["Pagina successiva (anteprima)"] = ("Next page (preview)", "Página siguiente (vista previa)");
            t["Passa al contenuto successivo"] = ("Go to the next content", "Pasa al contenido siguiente");
            t["Percorso di ffmpeg.exe (vuoto = cerca accanto al programma o nel PATH)"] = ("Path of ffmpeg.exe (empty = look next to the program or in PATH)", "Ruta de ffmpeg.exe (vacío = buscar junto al programa o en el PATH)");
            t["Più buffer = immagine più fluida ma con qualche secondo di ritardo. Il pre-caricamento parte in anticipo (almeno buffer + 3 s) così al turno la sorgente è già piena."] = ("More buffer = smoother picture but a few seconds of delay. Preloading starts early (at least buffer + 3 s) so the source is already full at its turn.", "Más búfer = imagen más fluida pero con unos segundos de retraso. La precarga empieza antes (al menos búfer + 3 s) para que la fuente esté llena a su turno.");
            t["Porta il pannello relatore di PowerPoint sopra la regia; premi di nuovo per rimetterlo sotto"] = ("Brings the PowerPoint presenter panel above the control room; press again to put it back", "Lleva el panel del presentador de PowerPoint sobre la realización; pulsa de nuevo para devolverlo");
            t["Posizione base:"] = ("Base position:", "Posición base:");
            t["Posizione libera: trascina l'ora nel PREVIEW."] = ("Free position: drag the time in PREVIEW.", "Posición libre: arrastra la hora en PREVIEW.");
            t["Posizione:"] = ("Position:", "Posición:");
            t["Pre-caricamento (s prima del turno)"] = ("Preload (s before its turn)", "Precarga (s antes del turno)");
            t["Prepara e salva i blocchi grafici. Poi usali dal vivo: IN ONDA li manda sul monitor di uscita (più blocchi insieme), TOGLI li ritira con l'animazione di uscita."] = ("Prepare and save graphic blocks. Then use them live: ON AIR sends them to the output monitor (several blocks together), REMOVE takes them off with the exit animation.", "Prepara y guarda los bloques gráficos. Luego úsalos en directo: EN EL AIRE los envía al monitor de salida (varios a la vez), QUITAR los retira con la animación de salida.");
            t["Profondità"] = ("Depth", "Profundidad");
            t["Pronto."] = ("Ready.", "Listo.");
            t["Qualità"] = ("Quality", "Calidad");
            t["Questi nomi compaiono nell'EDITOR LIVE quando scegli una scheda di acquisizione."] = ("These names appear in the LIVE EDITOR when you choose a capture card.", "Estos nombres aparecen en el EDITOR LIVE al elegir una tarjeta de captura.");
            t["RESET"] = ("RESET", "RESTABLECER");
            t["RILEVA"] = ("DETECT", "DETECTAR");
            t["RILEVA DISPOSITIVI"] = ("DETECT DEVICES", "DETECTAR DISPOSITIVOS");
            t["RILEVA SCHEDE"] = ("DETECT CARDS", "DETECTAR TARJETAS");
            t["RIMUOVI CG"] = ("REMOVE CG", "QUITAR CG");
            t["RIMUOVI SELEZIONATO"] = ("REMOVE SELECTED", "QUITAR SELECCIONADO");
            t["RIPRENDI DA DOV'ERO RIMASTO"] = ("RESUME WHERE I LEFT OFF", "REANUDAR DONDE ME QUEDÉ");
            t["RSS (vecchio)"] = ("RSS (old)", "RSS (antiguo)");
            t["Ricarica"] = ("Reload", "Recargar");
            t["Riduci zoom"] = ("Zoom out", "Reducir zoom");
            t["Rilegge i blocchi salvati in STUDIO"] = ("Re-reads the blocks saved in STUDIO", "Vuelve a leer los bloques guardados en STUDIO");
            t["Rilegge i video della slide in onda"] = ("Re-reads the videos of the on-air slide", "Vuelve a leer los vídeos de la diapositiva en el aire");
            t["Risoluzione"] = ("Resolution", "Resolución");
            t["SALVA CG DA TITOLAZIONE"] = ("SAVE CG FROM TITLING", "GUARDAR CG DESDE TITULACIÓN");
            t["SALVA DEFAULT"] = ("SAVE DEFAULT", "GUARDAR PREDETERMINADA");
            t["SALVA LISTA URL"] = ("SAVE URL LIST", "GUARDAR LISTA DE URL");
            t["SALVA MODIFICA"] = ("SAVE CHANGES", "GUARDAR CAMBIOS");
            t["SALVA TIMELINE SU FILE"] = ("SAVE TIMELINE TO FILE", "GUARDAR LÍNEA DE TIEMPO EN ARCHIVO");
            t["SALVA TIMELINE SU FILE PLAYLIST"] = ("SAVE TIMELINE TO PLAYLIST FILE", "GUARDAR LÍNEA DE TIEMPO EN ARCHIVO DE LISTA");
            t["SALVA TITOLAZIONE"] = ("SAVE TITLING", "GUARDAR TITULACIÓN");
            // Ending with "…" puts this key in the prefix list too, so text beginning with it
            // keeps whatever follows.
            t["SCEGLI TITOLI / LOGHI…"] = ("CHOOSE TITLES / LOGOS…", "ELEGIR TÍTULOS / LOGOS…");
            t["SCORRIMENTO AUTOMATICO"] = ("AUTO SCROLL", "DESPLAZAMIENTO AUTOMÁTICO");
            // Also a prefix key, because it is longer than four characters and ends with "…".
            t["SFOGLIA…"] = ("BROWSE…", "EXAMINAR…");
            t["SOGGETTO"] = ("ITEM", "ELEMENTO");
            t["SORGENTE RSS / ATOM"] = ("RSS / ATOM SOURCE", "FUENTE RSS / ATOM");
            t["SOTTOLINEATO"] = ("UNDERLINE", "SUBRAYADO");
            t["STATO"] = ("STATUS", "ESTADO");
            t["STILE"] = ("STYLE", "ESTILO");
            t["STREAMING FERMO"] = ("STREAMING STOPPED", "STREAMING DETENIDO");
            t["STUDIO — Preparazione blocchi"] = ("STUDIO — Block preparation", "STUDIO — Preparación de bloques");
            t["Salva la timeline corrente in un file playlist .vplay"] = ("Saves the current timeline to a .vplay playlist file", "Guarda la línea de tiempo actual en un archivo de lista .vplay");
            t["Scarica e installa FFmpeg automaticamente"] = ("Downloads and installs FFmpeg automatically", "Descarga e instala FFmpeg automáticamente");
            t["Scheda di acquisizione (Blackmagic / DeckLink)"] = ("Capture card (Blackmagic / DeckLink)", "Tarjeta de captura (Blackmagic / DeckLink)");
            t["Scheda play out"] = ("Playout card", "Tarjeta de salida");
            t["Schede di acquisizione e webcam da usare come sorgenti live"] = ("Capture cards and webcams to use as live sources", "Tarjetas de captura y webcams para usar como fuentes en directo");
            t["Scorri giù"] = ("Scroll down", "Desplazar abajo");
            t["Scorri su"] = ("Scroll up", "Desplazar arriba");
            t["Secondi per ogni slide"] = ("Seconds per slide", "Segundos por diapositiva");
            t["Seleziona un contenuto"] = ("Select a content item", "Selecciona un contenido");
            t["Seleziona un video nella playlist"] = ("Select a video in the playlist", "Selecciona un vídeo en la lista");
            t["Seleziona una notizia"] = ("Select a news item", "Selecciona una noticia");
            t["Sorgenti live in rete (stream / webcam)"] = ("Network live sources (streams / webcams)", "Fuentes en directo por red (streams / webcams)");
            t["Sorgenti live: stream e schede di acquisizione (lista dell'EDITOR LIVE)"] = ("Live sources: streams and capture cards (LIVE EDITOR list)", "Fuentes en directo: streams y tarjetas de captura (lista del EDITOR LIVE)");
            t["Sottolineato"] = ("Underline", "Subrayado");
            t["Sposta logo con il mouse nel PREVIEW."] = ("Move the logo with the mouse in PREVIEW.", "Mueve el logo con el ratón en PREVIEW.");
            // A window title equal to this key is replaced by TranslateWindow like any label.
            t["SeldaNex — Editor Playlist"] = ("SeldaNex — Playlist Editor", "SeldaNex — Editor de lista");
            t["SeldaNex — Editor RSS"] = ("SeldaNex — RSS Editor", "SeldaNex — Editor RSS");
            t["Stato licenza e attivazione"] = ("License status and activation", "Estado de la licencia y activación");
            t["TAGLIA"] = ("CUT", "CORTAR");
            t["TIPO"] = ("TYPE", "TIPO");
            t["TITOLAZIONE RSS"] = ("RSS TITLING", "TITULACIÓN RSS");
            t["TITOLI (vecchio)"] = ("TITLES (old)", "TÍTULOS (antiguo)");
            t["TITOLI / LOGHI"] = ("TITLES / LOGOS", "TÍTULOS / LOGOS");
            t["TITOLI / LOGHI DEL SOGGETTO"] = ("ITEM TITLES / LOGOS", "TÍTULOS / LOGOS DEL ELEMENTO");
            t["TITOLI / LOGHI PLAYLIST"] = ("PLAYLIST TITLES / LOGOS", "TÍTULOS / LOGOS DE LA LISTA");
            t["TITOLI — modifica LIVE nel PREVIEW"] = ("TITLES — LIVE editing in PREVIEW", "TÍTULOS — edición EN VIVO en PREVIEW");
            t["TITOLI/LOGHI PLAYLIST"] = ("PLAYLIST TITLES/LOGOS", "TÍTULOS/LOGOS DE LA LISTA");
            t["TOGLI TUTTO"] = ("REMOVE ALL", "QUITAR TODO");
            t["TOGLI TUTTO DALL'ONDA"] = ("TAKE EVERYTHING OFF AIR", "QUITAR TODO DEL AIRE");
            t["TRANSIZIONE IN ENTRATA"] = ("ENTRY TRANSITION", "TRANSICIÓN DE ENTRADA");
            t["TRANSIZIONE IN ENTRATA (soggetto selezionato)"] = ("ENTRY TRANSITION (selected item)", "TRANSICIÓN DE ENTRADA (elemento seleccionado)");
            t["Testo del titolo"] = ("Title text", "Texto del título");
            t["Tipo"] = ("Type", "Tipo");
            t["Titolo della riga RSS"] = ("RSS line title", "Título de la línea RSS");
            t["Tolleranza"] = ("Tolerance", "Tolerancia");
            t["Trascina il titolo con il mouse nel PREVIEW."] = ("Drag the title with the mouse in PREVIEW.", "Arrastra el título con el ratón en PREVIEW.");
            t["Trasmetti l'uscita PROGRAM in diretta (YouTube, Facebook, Twitch o server RTMP)"] = ("Broadcast the PROGRAM output live (YouTube, Facebook, Twitch, RTMP/RTSP/SRT servers)", "Transmite la salida PROGRAM en directo (YouTube, Facebook, Twitch, servidores RTMP/RTSP/SRT)");
            t["USA TITOLO MANUALE"] = ("USE MANUAL TITLE", "USAR TÍTULO MANUAL");
            t["USCITE"] = ("OUTPUTS", "SALIDAS");
            t["Uscita scheda"] = ("Card output", "Salida por tarjeta");
            t["Uscita scheda ferma. Serve il driver gratuito Blackmagic Desktop Video e un OUTPUT aperto su un monitor (anche fittizio)."] = ("Card output stopped. You need the free Blackmagic Desktop Video driver and an OUTPUT open on a monitor (a dummy one is fine).", "Salida por tarjeta detenida. Hace falta el driver gratuito Blackmagic Desktop Video y una SALIDA abierta en un monitor (vale uno ficticio).");
            t["VELOCITÀ"] = ("SPEED", "VELOCIDAD");
            t["VERSIONE DEMO"] = ("DEMO VERSION", "VERSIÓN DEMO");
            t["VERSIONE DEMO — RENBEDOR SRL"] = ("DEMO VERSION — RENBEDOR SRL", "VERSIÓN DEMO — RENBEDOR SRL");
            t["VIDEO NELLA SLIDE (monitor 2)"] = ("VIDEO IN THE SLIDE (monitor 2)", "VÍDEO EN LA DIAPOSITIVA (monitor 2)");
            t["Velocità"] = ("Speed", "Velocidad");
            t["s per slide/pagina"] = ("s per slide/page", "s por diapositiva/página");
            // Arrows and other symbols are part of the key and must match the label exactly.
            t["↑ SU"] = ("↑ UP", "↑ SUBIR");
            t["↓ GIÙ"] = ("↓ DOWN", "↓ BAJAR");
            t["↻ AGGIORNA"] = ("↻ REFRESH", "↻ ACTUALIZAR");
            t["■ FERMA"] = ("■ STOP", "■ DETENER");
            t["▲ PANNELLO RELATORE"] = ("▲ PRESENTER PANEL", "▲ PANEL DEL PRESENTADOR");
            // The key has two spaces after the symbol; a label with one space does not match.
            t["▶  MOSTRA ANTEPRIMA"] = ("▶  SHOW PREVIEW", "▶  MOSTRAR VISTA PREVIA");
            t["▶ AVVIA STREAMING"] = ("▶ START STREAMING", "▶ INICIAR STREAMING");
            t["▶ PROVA / AVVIA USCITA SCHEDA"] = ("▶ TEST / START CARD OUTPUT", "▶ PROBAR / INICIAR SALIDA DE TARJETA");
            t["● ON AIR"] = ("● ON AIR", "● EN EL AIRE");
            t["✎ EDITOR CG"] = ("✎ CG EDITOR", "✎ EDITOR CG");
            t["✎ EDITOR LIVE"] = ("✎ LIVE EDITOR", "✎ EDITOR LIVE");
            t["✎ EDITOR OROLOGIO"] = ("✎ CLOCK EDITOR", "✎ EDITOR DE RELOJ");
            t["✎ EDITOR PLAYLIST"] = ("✎ PLAYLIST EDITOR", "✎ EDITOR DE LISTA");
            t["✎ EDITOR RSS"] = ("✎ RSS EDITOR", "✎ EDITOR RSS");
            t["✎ EDITOR TIMER"] = ("✎ TIMER EDITOR", "✎ EDITOR DE TEMPORIZADOR");
            t["✎ EDITOR TITOLI"] = ("✎ TITLES EDITOR", "✎ EDITOR DE TÍTULOS");
            t["❚❚ PAUSA"] = ("❚❚ PAUSE", "❚❚ PAUSA");
            t["＋ FILE"] = ("＋ FILE", "＋ ARCHIVO");
            t["＋ WEB / FINESTRA"] = ("＋ WEB / WINDOW", "＋ WEB / VENTANA");
            // This exact key covers the countdown before a value is set. Running values such as
            // "COUNTDOWN: 05:00" are handled by the "COUNTDOWN: " prefix further down.
            t["COUNTDOWN: --:--"] = ("COUNTDOWN: --:--", "CUENTA ATRÁS: --:--");
            t["Titolo manuale: modifica Word disattivata"] = ("Manual title: Word editing disabled", "Título manual: edición de Word desactivada");
            t["OUTPUT NON DISPONIBILE — collega il monitor 2"] = ("OUTPUT NOT AVAILABLE — connect monitor 2", "SALIDA NO DISPONIBLE — conecta el monitor 2");
            // The trailing period makes this key differ from the one without it.
            t["Nessuna presentazione in onda."] = ("No presentation on air.", "Ninguna presentación en el aire.");
            t["Pannello relatore sotto la regia."] = ("Presenter panel below the control room.", "Panel del presentador bajo la realización.");
            t["▼ NASCONDI RELATORE"] = ("▼ HIDE PRESENTER", "▼ OCULTAR PRESENTADOR");
            t["Pannello relatore sopra la timeline."] = ("Presenter panel above the timeline.", "Panel del presentador sobre la línea de tiempo.");
            t["Pannello relatore non trovato (vedi Log)."] = ("Presenter panel not found (see Log).", "Panel del presentador no encontrado (ver Log).");
            t["Indirizzo non valido"] = ("Invalid address", "Dirección no válida");
            t["Caricamento anteprima webcam…"] = ("Loading webcam preview…", "Cargando vista previa de la webcam…");
            // Ends with ": ", so this is a prefix key: the rest of the text is kept as it is.
            t["ANTEPRIMA WEB: "] = ("WEB PREVIEW: ", "VISTA PREVIA WEB: ");
            // Shorter than the key on the next line, which starts with the same text, so the
            // sorting in _prefixes checks this one second.
            t["ANTEPRIMA LIVE: "] = ("LIVE PREVIEW: ", "VISTA PREVIA LIVE: ");
            // At 30 characters, this key is tried before "ANTEPRIMA LIVE: " and gives "LIVE
            // PREVIEW: connecting to " plus the original tail.
            t["ANTEPRIMA LIVE: connessione a "] = ("LIVE PREVIEW: connecting to ", "VISTA PREVIA LIVE: conectando con ");
            // "non" instead of ':' after "LIVE" keeps this key from overlapping the two above.
            t["ANTEPRIMA LIVE non riuscita: "] = ("LIVE PREVIEW failed: ", "VISTA PREVIA LIVE fallida: ");
            t["Caricamento video…"] = ("Loading video…", "Cargando vídeo…");
            t["Caricamento stream…"] = ("Loading stream…", "Cargando stream…");
            t["Errore apertura file: "] = ("Error opening file: ", "Error al abrir el archivo: ");
            t["Seleziona un soggetto nella timeline."] = ("Select an item in the timeline.", "Selecciona un elemento en la línea de tiempo.");
            t["Durata non valida."] = ("Invalid duration.", "Duración no válida.");
            t["La durata deve essere maggiore di zero (solo le sorgenti live possono avere 0 = fino a NEXT)."] = ("Duration must be greater than zero (only live sources may use 0 = until NEXT).", "La duración debe ser mayor que cero (solo las fuentes en directo pueden usar 0 = hasta NEXT).");
            // A prefix key: "FINESTRA: " plus a window title becomes "WINDOW: " plus the same
            // title.
            t["FINESTRA: "] = ("WINDOW: ", "VENTANA: ");
            t["PAGINA WEB: "] = ("WEB PAGE: ", "PÁGINA WEB: ");
            t["Webcam mostrata come PAGINA WEB (il sito non offre un flusso diretto)."] = ("Webcam shown as a WEB PAGE (the site offers no direct stream).", "Webcam mostrada como PÁGINA WEB (el sitio no ofrece un flujo directo).");
            // The source name after the prefix is kept as it is.
            t["SORGENTE LIVE: "] = ("LIVE SOURCE: ", "FUENTE LIVE: ");
            t["Nessun video/audio in questa slide"] = ("No video/audio in this slide", "Sin vídeo/audio en esta diapositiva");
            t["POWERPOINT IN ONDA"] = ("POWERPOINT ON AIR", "POWERPOINT EN EL AIRE");
            t["Playlist terminata"] = ("Playlist finished", "Lista terminada");
            // A prefix key, so "COUNTDOWN: 05:00" becomes "CUENTA ATRÁS: 05:00" in Spanish.
            t["COUNTDOWN: "] = ("COUNTDOWN: ", "CUENTA ATRÁS: ");
            t["Nessuna sorgente RSS"] = ("No RSS source", "Ninguna fuente RSS");
            t["PLAY VIDEO POWERPOINT"] = ("PLAY POWERPOINT VIDEO", "REPRODUCIR VÍDEO DE POWERPOINT");
            t["Apri EDITOR RSS e usa CARICA IN REGIA per scegliere una sorgente."] = ("Open the RSS EDITOR and use LOAD IN CONTROL ROOM to choose a source.", "Abre el EDITOR RSS y usa CARGAR EN REALIZACIÓN para elegir una fuente.");
            t["Errore RSS: "] = ("RSS error: ", "Error RSS: ");
            // The file path after the prefix is kept untranslated.
            t["Playlist salvata: "] = ("Playlist saved: ", "Lista guardada: ");
            t["Titolazione caricata con formattazione avanzata"] = ("Titling loaded with advanced formatting", "Titulación cargada con formato avanzado");
            t["Titolazione manuale caricata"] = ("Manual titling loaded", "Titulación manual cargada");
            t["Titolazione caricata: "] = ("Titling loaded: ", "Titulación cargada: ");
            t["CG applicato: "] = ("CG applied: ", "CG aplicado: ");
            t["CG selezionato: "] = ("CG selected: ", "CG seleccionado: ");
            t["CG salvato: "] = ("CG saved: ", "CG guardado: ");
            t["CG rimosso dalla lista (il file resta sul disco)."] = ("CG removed from the list (the file stays on disk).", "CG quitado de la lista (el archivo permanece en el disco).");
            t["Sorgente caricata in regia: "] = ("Source loaded in control room: ", "Fuente cargada en realización: ");
            t["Lista URL salvata: "] = ("URL list saved: ", "Lista de URL guardada: ");
            t["Lista URL caricata: "] = ("URL list loaded: ", "Lista de URL cargada: ");
            t["ATTIVA"] = ("ACTIVATE", "ACTIVAR");
            t["LICENZA — SeldaNex"] = ("LICENSE — SeldaNex", "LICENCIA — SeldaNex");
            t["Codice PC (da comunicare all'assistenza se serve):"] = ("PC code (give it to support if needed):", "Código del PC (comunícalo a soporte si hace falta):");
            t["Codice di attivazione:"] = ("Activation code:", "Código de activación:");
            // The key ends with ": ", so it is also a prefix: text appended after it is kept as it
            // is.
            t["Una licenza vale per un solo PC. Il cambio PC è possibile al massimo 3 volte in 30 giorni. Per acquistare o per assistenza: "] = ("One license is valid for one PC only. PC changes are allowed at most 3 times in 30 days. To buy or for support: ", "Una licencia vale para un solo PC. El cambio de PC se permite como máximo 3 veces en 30 días. Para comprar o asistencia: ");
            t["✔ LICENZA ATTIVA su questo PC (senza scadenza)"] = ("✔ LICENSE ACTIVE on this PC (no expiry)", "✔ LICENCIA ACTIVA en este PC (sin caducidad)");
            t["VERSIONE DEMO — tutte le funzioni attive, in onda compare la scritta DEMO"] = ("DEMO VERSION — all functions active, the word DEMO appears on air", "VERSIÓN DEMO — todas las funciones activas, en el aire aparece la palabra DEMO");
            t["Inserisci il codice di attivazione."] = ("Enter the activation code.", "Introduce el código de activación.");
            // This key ends with "…" and is a prefix key; it does not overlap "Connessione a "
            // further down, because "al" differs from "a ".
            t["Connessione al server licenze…"] = ("Connecting to the license server…", "Conectando con el servidor de licencias…");
            t["Cambio PC annullato."] = ("PC change cancelled.", "Cambio de PC cancelado.");
            t["EDITOR LIVE — fonti esterne"] = ("LIVE EDITOR — external sources", "EDITOR LIVE — fuentes externas");
            t["Le tue fonti esterne: dai un nome a ogni stream o scheda di acquisizione, poi aggiungile alla playlist (doppio clic)."] = ("Your external sources: name each stream or capture card, then add them to the playlist (double-click).", "Tus fuentes externas: da un nombre a cada stream o tarjeta de captura y añádelas a la lista (doble clic).");
            t["Seleziona una fonte."] = ("Select a source.", "Selecciona una fuente.");
            t["Seleziona una fonte da aggiungere."] = ("Select a source to add.", "Selecciona una fuente para añadir.");
            t["Aggiunta alla playlist: "] = ("Added to the playlist: ", "Añadido a la lista: ");
            t["Pagina internet"] = ("Web page", "Página web");
            t["Indirizzo (URL)"] = ("Address (URL)", "Dirección (URL)");
            t["Durata in onda (s, 0 = fino a NEXT)"] = ("On-air duration (s, 0 = until NEXT)", "Duración en el aire (s, 0 = hasta NEXT)");
            t["Ricarica la pagina ogni (s, 0 = mai)"] = ("Reload the page every (s, 0 = never)", "Recargar la página cada (s, 0 = nunca)");
            t["Mostra SOLO il video della pagina (webcam)"] = ("Show ONLY the page video (webcam)", "Mostrar SOLO el vídeo de la página (webcam)");
            t["Annulla"] = ("Cancel", "Cancelar");
            t["Destinazione streaming"] = ("Streaming destination", "Destino de streaming");
            t["Piattaforma"] = ("Platform", "Plataforma");
            t["Server (URL)"] = ("Server (URL)", "Servidor (URL)");
            t["Chiave stream"] = ("Stream key", "Clave de stream");
            t["Scegli blocco per questo pulsante…"] = ("Choose a block for this button…", "Elegir bloque para este botón…");
            t["Svuota pulsante"] = ("Clear button", "Vaciar botón");
            t["Togli dall'onda"] = ("Take off air", "Quitar del aire");
            t["Azzera"] = ("Reset", "Poner a cero");
            t["▶ AVVIA"] = ("▶ START", "▶ INICIAR");
            t["OUTPUT non disponibile (serve un secondo monitor)."] = ("OUTPUT not available (a second monitor is needed).", "SALIDA no disponible (hace falta un segundo monitor).");
            t["Blocco per questo pulsante"] = ("Block for this button", "Bloque para este botón");
            t["ASSEGNA"] = ("ASSIGN", "ASIGNAR");
            t["SVUOTA"] = ("CLEAR", "VACIAR");
            t["Seleziona un soggetto nella playlist."] = ("Select an item in the playlist.", "Selecciona un elemento en la lista.");
            t["Nessun blocco salvato. Preparali in STUDIO."] = ("No saved blocks. Prepare them in STUDIO.", "Ningún bloque guardado. Prepáralos en STUDIO.");
            t["DEMO: playlist dimostrativa in onda. Crea o apri la tua playlist per sostituirla."] = ("DEMO: demonstration playlist on air. Create or open your own playlist to replace it.", "DEMO: lista de demostración en el aire. Crea o abre tu lista para sustituirla.");
            t["Seleziona una destinazione."] = ("Select a destination.", "Selecciona un destino.");
            t["FFmpeg non installato: premi INSTALLA FFMPEG."] = ("FFmpeg not installed: press INSTALL FFMPEG.", "FFmpeg no instalado: pulsa INSTALAR FFMPEG.");
            t["FFmpeg installato. Ora puoi avviare lo streaming."] = ("FFmpeg installed. You can now start streaming.", "FFmpeg instalado. Ya puedes iniciar el streaming.");
            t["Installazione FFmpeg non riuscita: "] = ("FFmpeg installation failed: ", "Falló la instalación de FFmpeg: ");
            t["Crea o seleziona una destinazione di streaming."] = ("Create or select a streaming destination.", "Crea o selecciona un destino de streaming.");
            t["Apri prima l'OUTPUT sul monitor di PROGRAM: lo streaming trasmette quel monitor."] = ("Open OUTPUT on the PROGRAM monitor first: streaming broadcasts that monitor.", "Abre antes la SALIDA en el monitor de PROGRAM: el streaming transmite ese monitor.");
            t["Streaming non avviato: "] = ("Streaming not started: ", "Streaming no iniciado: ");
            t["Sorgente live aggiunta alla playlist: "] = ("Live source added to the playlist: ", "Fuente en directo añadida a la lista: ");
            t["Pagina web aggiunta alla playlist: "] = ("Web page added to the playlist: ", "Página web añadida a la lista: ");
            t["Seleziona nella playlist una SORGENTE LIVE o PAGINA WEB da modificare."] = ("Select a LIVE SOURCE or WEB PAGE in the playlist to edit.", "Selecciona en la lista una FUENTE LIVE o PÁGINA WEB para editar.");
            // The Italian and Spanish texts use a decimal comma, the English text a decimal point.
            t["Fade non valido: scrivi i secondi (es. 1 oppure 0,5)."] = ("Invalid fade: type seconds (e.g. 1 or 0.5).", "Fade no válido: escribe los segundos (p. ej. 1 o 0,5).");
            t["Sorgente live"] = ("Live source", "Fuente en directo");
            t["Tipo di sorgente"] = ("Source type", "Tipo de fuente");
            t["Stream di rete"] = ("Network stream", "Stream de red");
            t["Indirizzo"] = ("Address", "Dirección");
            t["Utente (facoltativo)"] = ("User (optional)", "Usuario (opcional)");
            t["Password (facoltativa)"] = ("Password (optional)", "Contraseña (opcional)");
            t["Scheda di acquisizione (DirectShow)"] = ("Capture card (DirectShow)", "Tarjeta de captura (DirectShow)");
            t["Dispositivo video"] = ("Video device", "Dispositivo de vídeo");
            t["Dispositivo audio"] = ("Audio device", "Dispositivo de audio");
            t["Comune"] = ("Common", "Común");
            t["Buffer di rete (ms, 0 = auto)"] = ("Network buffer (ms, 0 = auto)", "Búfer de red (ms, 0 = auto)");
            t["Durata automatica (s)"] = ("Automatic duration (s)", "Duración automática (s)");
            // The whole note must match exactly; the line breaks of the original label, if any,
            // would make T fall back to translating line by line.
            t["0 = resta in onda finché non premi NEXT. Se la rete cade, la sorgente prova a riagganciarsi da sola ogni 3 secondi. Utente e password sono salvati in chiaro nel file playlist."] = ("0 = stays on air until you press NEXT. If the network drops, the source retries by itself every 3 seconds. User and password are saved in plain text in the playlist file.", "0 = permanece en el aire hasta pulsar NEXT. Si la red se cae, la fuente reintenta sola cada 3 segundos. Usuario y contraseña se guardan en texto plano en el archivo de lista.");
            t["▶ PROVA ANTEPRIMA"] = ("▶ TEST PREVIEW", "▶ PROBAR VISTA PREVIA");
            t["ANTEPRIMA / PROVA FONTE"] = ("PREVIEW / SOURCE TEST", "VISTA PREVIA / PRUEBA DE FUENTE");
            t["Compila il modulo a sinistra e premi PROVA ANTEPRIMA: vedi subito se l'indirizzo, l'utente e la password funzionano (senza audio). Una scheda di acquisizione già in onda non può essere provata."] = ("Fill in the form on the left and press TEST PREVIEW: you immediately see whether the address, user and password work (no audio). A capture card already on air cannot be tested.", "Rellena el formulario de la izquierda y pulsa PROBAR VISTA PREVIA: verás al instante si la dirección, el usuario y la contraseña funcionan (sin audio). Una tarjeta de captura que ya está en el aire no se puede probar.");
            t["Caricamento pagina webcam… (solo video)"] = ("Loading webcam page… (video only)", "Cargando página de la webcam… (solo vídeo)");
            t["Anteprima non riuscita: "] = ("Preview failed: ", "Vista previa fallida: ");
            // A prefix key: the address that follows is kept.
            t["Connessione a "] = ("Connecting to ", "Conectando con ");
            t["Regia video e playout"] = ("Video control room and playout", "Realización de vídeo y playout");
            // The trailing space makes this a prefix key, so any number that follows is kept
            // unchanged.
            t["Versione "] = ("Version ", "Versión ");
            t["Progettato e sviluppato da"] = ("Designed and developed by", "Diseñado y desarrollado por");
            // A prefix key; the item name after the dash is kept.
            t["INGRANDITO — "] = ("ENLARGED — ", "AMPLIADO — ");
            t["Finestra di un programma"] = ("Program window", "Ventana de un programa");
            t["Titolo della finestra (anche solo una parte)"] = ("Window title (even just part of it)", "Título de la ventana (basta una parte)");
            t["ELENCA LE FINESTRE APERTE"] = ("LIST OPEN WINDOWS", "LISTAR VENTANAS ABIERTAS");
            t["Licenza in uso su un altro PC: limite di 3 cambi mensili raggiunto. Contatta RENBEDOR SRL."] = ("License in use on another PC: limit of 3 changes per month reached. Contact RENBEDOR SRL.", "Licencia en uso en otro PC: límite de 3 cambios al mes alcanzado. Contacta con RENBEDOR SRL.");
            // The key ends with ". ", which ends in a space, so it is a prefix key too.
            t["Abbonamento scaduto: rinnova dal pulsante LICENZA. "] = ("Subscription expired: renew from the LICENSE button. ", "Suscripción caducada: renueva desde el botón LICENCIA. ");
            t["Licenza disattivata: contatta RENBEDOR SRL."] = ("License deactivated: contact RENBEDOR SRL.", "Licencia desactivada: contacta con RENBEDOR SRL.");
            t["PAGINE WEB E FINESTRE — elenco salvato"] = ("WEB PAGES AND WINDOWS — saved list", "PÁGINAS WEB Y VENTANAS — lista guardada");
            t["Pagine internet e finestre di altri programmi (Zoom, Teams…): salvale una volta con nome e durata, poi aggiungile alla playlist con un doppio clic."] = ("Web pages and windows of other programs (Zoom, Teams…): save them once with a name and duration, then add them to the playlist with a double-click.", "Páginas web y ventanas de otros programas (Zoom, Teams…): guárdalas una vez con nombre y duración y añádelas a la lista con doble clic.");
            t["Seleziona una voce."] = ("Select an entry.", "Selecciona una entrada.");
            t["Seleziona una pagina."] = ("Select a page.", "Selecciona una página.");
            t["Seleziona una pagina da aggiungere."] = ("Select a page to add.", "Selecciona una página para añadir.");
            t["Schede salvate nelle impostazioni."] = ("Cards saved in the settings.", "Tarjetas guardadas en los ajustes.");
            t["PREVIEW: il monitor scelto è lo stesso di PROGRAM, scegline un altro."] = ("PREVIEW: the chosen monitor is the same as PROGRAM, choose another one.", "PREVIEW: el monitor elegido es el mismo que PROGRAM, elige otro.");
            t["Nessun dispositivo di acquisizione rilevato: aggiungi il nome a mano."] = ("No capture device detected: add the name by hand.", "Ningún dispositivo de captura detectado: añade el nombre a mano.");
            // In the C# literal, "\\" is a single backslash in the stored key.
            t["Cartelle di lavoro (vuoto = predefinita in Documenti\\SeldaNex)"] = ("Working folders (empty = default in Documents\\SeldaNex)", "Carpetas de trabajo (vacío = predeterminada en Documentos\\SeldaNex)");
            t["Blocchi STUDIO (titoli, orologi, RSS, timer, CG, fonti live)"] = ("STUDIO blocks (titles, clocks, RSS, timers, CG, live sources)", "Bloques STUDIO (títulos, relojes, RSS, temporizadores, CG, fuentes en directo)");
            t["Playlist (.vplay)"] = ("Playlists (.vplay)", "Listas (.vplay)");
            t["File multimediali (cartella iniziale di + FILE)"] = ("Media files (start folder of + FILE)", "Archivos multimedia (carpeta inicial de + ARCHIVO)");
            t["SCEGLI…"] = ("CHOOSE…", "ELEGIR…");
            t["PREDEFINITA"] = ("DEFAULT", "PREDETERMINADA");
            t["APRI"] = ("OPEN", "ABRIR");
            // The range uses a decimal comma in Italian and Spanish and a decimal point in
            // English.
            t["Durata transizione non valida (0,1 - 10 s)."] = ("Invalid transition length (0.1 - 10 s).", "Duración de transición no válida (0,1 - 10 s).");
            t["Transizione impostata: "] = ("Transition set: ", "Transición fijada: ");
            t["Transizione applicata a tutta la timeline: "] = ("Transition applied to the whole timeline: ", "Transición aplicada a toda la línea de tiempo: ");
            t["Apri prima l'OUTPUT: l'uscita scheda riprende il monitor di PROGRAM (anche un monitor fittizio/dummy HDMI va bene)."] = ("Open OUTPUT first: the card output captures the PROGRAM monitor (a dummy HDMI monitor is fine).", "Abre antes la SALIDA: la salida por tarjeta toma el monitor de PROGRAM (vale un monitor ficticio/dummy HDMI).");
            t["Uscita scheda non avviata: "] = ("Card output not started: ", "Salida por tarjeta no iniciada: ");
            t["Diagnostica schede Blackmagic"] = ("Blackmagic card diagnostics", "Diagnóstico de tarjetas Blackmagic");
            t["OROLOGIO"] = ("CLOCK", "RELOJ");
            t["TITOLI"] = ("TITLES", "TÍTULOS");
            // The English value is identical to the key; only Spanish changes.
            t["TIMER"] = ("TIMER", "TEMPORIZADOR");
            t["Stile"] = ("Style", "Estilo");
            t["Aspetto"] = ("Appearance", "Aspecto");
            t["Carattere"] = ("Font", "Fuente");
            t["Colore testo"] = ("Text color", "Color del texto");
            t["Formato 24 ore"] = ("24-hour format", "Formato 24 horas");
            t["Mostra secondi"] = ("Show seconds", "Mostrar segundos");
            t["Mostra data"] = ("Show date", "Mostrar fecha");
            t["Sfondo"] = ("Background", "Fondo");
            t["Colore sfondo"] = ("Background color", "Color de fondo");
            t["Opacità sfondo"] = ("Background opacity", "Opacidad del fondo");
            t["Margine interno"] = ("Padding", "Margen interno");
            t["Colore bordo"] = ("Border color", "Color del borde");
            t["Spessore bordo"] = ("Border thickness", "Grosor del borde");
            t["Colore quadrante"] = ("Face color", "Color de la esfera");
            t["Colore lancette"] = ("Hand color", "Color de las agujas");
            t["Lancetta secondi"] = ("Second hand", "Aguja de segundos");
            t["Colore secondi"] = ("Seconds color", "Color de segundos");
            t["Numeri 1-12"] = ("Numbers 1-12", "Números 1-12");
            t["Posizione e animazione"] = ("Position and animation", "Posición y animación");
            t["Posizione X"] = ("Position X", "Posición X");
            t["Posizione Y"] = ("Position Y", "Posición Y");
            // "Entrata" and "Uscita" give "In" and "Out", while "Uscita scheda" is a separate key
            // with its own wording.
            t["Entrata"] = ("In", "Entrada");
            t["Uscita"] = ("Out", "Salida");
            t["Durata (ms)"] = ("Duration (ms)", "Duración (ms)");
            t["Funzione"] = ("Function", "Función");
            t["Tempo"] = ("Time", "Tiempo");
            t["Minuti (durata, oppure segnale a…)"] = ("Minutes (duration, or signal at…)", "Minutos (duración, o señal a…)");
            t["Secondi"] = ("Seconds", "Segundos");
            t["Parte appena va in onda"] = ("Starts as soon as it goes on air", "Arranca en cuanto sale al aire");
            t["Mostra decimi di secondo"] = ("Show tenths of a second", "Mostrar décimas de segundo");
            t["Ultimi secondi in colore di allarme"] = ("Last seconds in alarm color", "Últimos segundos en color de alarma");
            t["Colore di allarme"] = ("Alarm color", "Color de alarma");
            t["Colore lancette e tacche"] = ("Hand and tick color", "Color de agujas y marcas");
            t["Colore lancetta secondi"] = ("Second hand color", "Color de la aguja de segundos");
            t["Anello di avanzamento"] = ("Progress ring", "Anillo de avance");
            t["Colore anello"] = ("Ring color", "Color del anillo");
            t["Numeri sul quadrante"] = ("Numbers on the dial", "Números en la esfera");
            t["Tempo scritto sotto"] = ("Time written below", "Tiempo escrito debajo");
            t["Alla fine"] = ("At the end", "Al final");
            t["Suono"] = ("Sound", "Sonido");
            // The escaped quotes are part of the key text.
            t["File audio (per \"File audio\")"] = ("Audio file (for \"Audio file\")", "Archivo de audio (para \"Archivo de audio\")");
            t["Ripetizioni del suono"] = ("Sound repeats", "Repeticiones del sonido");
            t["Volume (solo file audio)"] = ("Volume (audio file only)", "Volumen (solo archivo de audio)");
            t["Dopo la fine"] = ("After the end", "Tras el final");
            t["Testo"] = ("Text", "Texto");
            t["Corsivo"] = ("Italic", "Cursiva");
            t["Allineamento"] = ("Alignment", "Alineación");
            t["Ombra"] = ("Shadow", "Sombra");
            t["Movimento"] = ("Motion", "Movimiento");
            t["Modo"] = ("Mode", "Modo");
            t["Velocità (px/s)"] = ("Speed (px/s)", "Velocidad (px/s)");
            t["Ripeti"] = ("Repeat", "Repetir");
            t["Nome lista"] = ("List name", "Nombre de la lista");
            t["Fonti della lista"] = ("List sources", "Fuentes de la lista");
            t["Nome fonte"] = ("Source name", "Nombre de la fuente");
            t["Indirizzo RSS"] = ("RSS address", "Dirección RSS");
            t["Etichetta"] = ("Label", "Etiqueta");
            t["Colore etichetta"] = ("Label color", "Color de la etiqueta");
            t["Separatore"] = ("Separator", "Separador");
            t["Notizie per fonte"] = ("News per source", "Noticias por fuente");
            t["Aggiorna ogni (s)"] = ("Refresh every (s)", "Actualizar cada (s)");
            t["Barra"] = ("Bar", "Barra");
            t["Colore barra"] = ("Bar color", "Color de la barra");
            t["Opacità barra"] = ("Bar opacity", "Opacidad de la barra");
            t["Nome CG"] = ("CG name", "Nombre del CG");
            t["Colore 1"] = ("Color 1", "Color 1");
            t["Colore 2 (gradiente)"] = ("Color 2 (gradient)", "Color 2 (degradado)");
            t["Immagine sfondo"] = ("Background image", "Imagen de fondo");
            t["Sparisce dopo (s, 0 = no)"] = ("Disappears after (s, 0 = no)", "Desaparece tras (s, 0 = no)");
            t["Livelli (dal basso verso l'alto)"] = ("Layers (bottom to top)", "Capas (de abajo arriba)");
            t["Nuovo testo"] = ("New text", "Nuevo texto");
            // A prefix key: the layer name after it is kept.
            t["Livello selezionato: "] = ("Selected layer: ", "Capa seleccionada: ");
            t["Nome livello"] = ("Layer name", "Nombre de la capa");
            t["Colore contorno/ombra"] = ("Outline/shadow color", "Color de contorno/sombra");
            t["Spessore ombra"] = ("Shadow thickness", "Grosor de la sombra");
            t["File immagine"] = ("Image file", "Archivo de imagen");
            t["Riempimento"] = ("Fill", "Relleno");
            t["Angoli arrotondati"] = ("Rounded corners", "Esquinas redondeadas");
            t["Posizione"] = ("Position", "Posición");
            t["Larghezza"] = ("Width", "Anchura");
            t["Altezza"] = ("Height", "Altura");
            t["Rotazione"] = ("Rotation", "Rotación");
            t["Animazione del livello"] = ("Layer animation", "Animación de la capa");
            t["Effetto continuo"] = ("Continuous effect", "Efecto continuo");
            t["Ritardo (ms)"] = ("Delay (ms)", "Retardo (ms)");
            t["LIBRERIA SALVATA"] = ("LIBRARY SAVED", "BIBLIOTECA GUARDADA");
            t["Errore anteprima: "] = ("Preview error: ", "Error de vista previa: ");
            t["Errore apertura video: "] = ("Error opening video: ", "Error al abrir el vídeo: ");
            t["Seleziona una SORGENTE LIVE o PAGINA WEB da modificare."] = ("Select a LIVE SOURCE or WEB PAGE to edit.", "Selecciona una FUENTE LIVE o PÁGINA WEB para editar.");
            t["Transizione: "] = ("Transition: ", "Transición: ");
            t["Transizione applicata a tutti i soggetti: "] = ("Transition applied to all items: ", "Transición aplicada a todos los elementos: ");
            t["Il soggetto selezionato non è un PowerPoint né un PDF a più pagine."] = ("The selected item is neither a PowerPoint nor a multi-page PDF.", "El elemento seleccionado no es un PowerPoint ni un PDF de varias páginas.");
            t["Inserisci i secondi per slide (almeno 1)."] = ("Enter the seconds per slide (at least 1).", "Introduce los segundos por diapositiva (mínimo 1).");
            // A short prefix key. It overlaps none of the longer "Errore …" keys, because those
            // differ before any colon.
            t["Errore: "] = ("Error: ", "Error: ");
            t["Errore logo: "] = ("Logo error: ", "Error del logo: ");
            t["Errore riproduzione: "] = ("Playback error: ", "Error de reproducción: ");
            t["RIPRESA AUTOMATICA SALTATA (la ripresa precedente si era chiusa subito). Avvia a mano."] = ("AUTOMATIC RESUME SKIPPED (the previous resume closed at once). Start manually.", "REANUDACIÓN AUTOMÁTICA OMITIDA (la anterior se cerró enseguida). Inicia a mano.");
            t["Seleziona prima un contenuto in PREVIEW."] = ("Select a content item in PREVIEW first.", "Selecciona antes un contenido en PREVIEW.");
            t["Carica prima un logo."] = ("Load a logo first.", "Carga antes un logo.");
            t["Errore lettura Word: "] = ("Word reading error: ", "Error al leer Word: ");
            // The last entry is a prefix key, because it ends with "…".
            t["CLICCA SUL LOGO…"] = ("CLICK ON THE LOGO…", "HAZ CLIC EN EL LOGO…");
        }

        /// <summary>
        /// Empty until Init fills it, so T can iterate it safely at any time. Init builds it from
        /// every key longer than four characters that ends in a space (which includes ": ") or in
        /// "…". The list is sorted by key length, longest first, so the more specific of two
        /// overlapping keys wins.
        /// </summary>
        private static List<(string key, (string en, string es) v)> _prefixes = new();
        /// <summary>
        /// Holds the rescan timer started by Init. It stays null in an Italian session, and nothing
        /// in this class reads it after the timer starts.
        /// </summary>
        private static DispatcherTimer? _timer;
    }
}
