using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex
{
    // ===================================================================
    // TIMER / CRONOMETRO - modello, controller e suono (niente WPF UI qui)
    // ===================================================================

    /// <summary>Modello dell'orologio di Studio (digitale o analogico).</summary>
    public sealed class StudioClockDoc : IStudioDoc
    {
        public string Name { get; set; } = "Orologio";
        public string Style { get; set; } = "Digitale";  // "Digitale" o "Analogico"
        public double Size { get; set; } = 90;
        public string Font { get; set; } = "Segoe UI";
        public bool Bold { get; set; } = true;
        public string TextColor { get; set; } = "#FFFFFF";
        public bool Format24 { get; set; } = true;
        public bool ShowSeconds { get; set; } = true;
        public bool ShowDate { get; set; }
        public string BackMode { get; set; } = "Rettangolo"; // "Nessuno" / "Rettangolo" / "Arrotondato"
        public string BackColor { get; set; } = "#000000";
        public double BackOpacity { get; set; } = 0.6;
        public double Padding { get; set; } = 20;
        public string BorderColor { get; set; } = "#FFFFFF";
        public double BorderThickness { get; set; } = 0;
        public string FaceColor { get; set; } = "#101820";
        public string HandColor { get; set; } = "#FFFFFF";
        public bool ShowSecondHand { get; set; } = true;
        public string SecondHandColor { get; set; } = "#FF3B30";
        public bool ShowNumbers { get; set; } = true;
        public double X { get; set; } = 0.9;
        public double Y { get; set; } = 0.08;
        public string AnimIn { get; set; } = "Dissolvenza";
        public string AnimOut { get; set; } = "Dissolvenza";
        public int AnimMs { get; set; } = 500;
    }

    /// <summary>Modello dell'elemento Timer/Cronometro. Property API-friendly.</summary>
    public sealed class StudioTimerDoc : IStudioDoc
    {
        public string Kind { get; set; } = "Timer";     // render dispatch: IStudioDoc

        public string Name { get; set; } = "Timer";
        public string Mode { get; set; } = "Conto alla rovescia"; // "Conto alla rovescia" o "Cronometro"
        public int Minutes { get; set; } = 5;
        public int Seconds { get; set; } = 0;
        public bool AutoStart { get; set; } = false;

        // Aspetto
        public string Style { get; set; } = "Digitale";  // "Digitale" o "Analogico"
        public string Font { get; set; } = "Segoe UI";
        public double Size { get; set; } = 220;
        public bool Bold { get; set; } = true;
        public string TextColor { get; set; } = "#FFFFFF";
        public int WarnSeconds { get; set; } = 10;    // countdown: scatta questa colorazione a questi secondi
        public string WarnColor { get; set; } = "#FF3B30";

        // Sfondo
        public string BackMode { get; set; } = "Arrotondato"; // "Senza" / "Rettangolo" / "Arrotondato"
        public string BackColor { get; set; } = "#000000";
        public double BackOpacity { get; set; } = 0.6;        // 0..1
        public double Padding { get; set; } = 30;

        // Bordo (riusa il motore condiviso di rettangoli/cerchi)
        public double BorderThickness { get; set; } = 0;
        public string BorderColor { get; set; } = "#FFFFFF";

        // Cronometro analogico
        public string FaceColor { get; set; } = "#101820";
        public string HandColor { get; set; } = "#FFFFFF";
        public string SecondHandColor { get; set; } = "#FF3B30";
        public string RingColor { get; set; } = "#2D7FF9";
        public bool ShowNumbers { get; set; } = true;
        public bool ShowRing { get; set; } = true;
        public bool ShowReadout { get; set; } = true;
        public bool ShowTenths { get; set; } = false;

        // Fine (solo countdown)
        public string EndSound { get; set; } = "Campanello"; // vedi StudioSound.Choices
        public string SoundFile { get; set; } = ""; // percorso file audio (modalita' "File audio")
        public int SoundRepeat { get; set; } = 1;   // quante volte riprodurre (1..10)
        public double SoundVolume { get; set; } = 1.0; // volume 0..1
        public string EndBehavior { get; set; } = "Lampeggia a zero"; // "Nessuna" / "Lampeggia" / "Lampeggia a zero"

        // Animazione entrata/uscita (stesso meccanismo delle altre anime)
        public double X { get; set; } = 0.5;    // default: centro, in alto
        public double Y { get; set; } = 0.12;
        public string AnimIn { get; set; } = "Dissolvenza";
        public string AnimOut { get; set; } = "Dissolvenza";
        public int AnimMs { get; set; } = 500;
    }

    /// <summary>Logica del timer: conto alla rovescia o cronometro, pausa, reset.
    /// Esposta come oggetto vivo per la scriptabilita' (controller root.timer).</summary>
    public sealed class StudioTimerController
    {
        public StudioTimerDoc Doc { get; }

        /// <summary>Scatta una volta sola, quando un countdown arriva a zero.</summary>
        public event Action Finished;

        /// <summary>Vero dopo che un countdown e' arrivato a zero (resta bloccato a 0
        /// finche' non si premono di nuovo Start o Reset).</summary>
        public bool Ended { get; private set; }

        private readonly Stopwatch _sw = new Stopwatch();

        public StudioTimerController(StudioTimerDoc doc) { Doc = doc; }

        /// <summary>
        /// Any Mode other than "Cronometro", including an unknown value, behaves as a countdown.
        /// </summary>
        public bool Countdown => Doc.Mode != "Cronometro";
        /// <summary>
        /// Negative minutes or seconds are clamped, so Total is never below 0.
        /// </summary>
        public double Total => Math.Max(0, Doc.Minutes * 60.0 + Doc.Seconds);
        public bool Running => _sw.IsRunning;
        public double Elapsed => _sw.Elapsed.TotalSeconds;
        public double Remaining => Math.Max(0, Total - Elapsed);
        public double Shown => Countdown ? Remaining : Elapsed;

        public void Start()
        {
            // Starting an ended countdown restarts it from the full time instead of staying stuck
            // at zero.
            if (Countdown && Ended) Reset();
            // A countdown of 0:00 never starts, so Tick can never see it finish.
            if (Countdown && Total <= 0) return; // niente di utile da contare alla rovescia
            _sw.Start();
        }

        public void Pause() => _sw.Stop();

        public void Toggle()
        {
            if (Running) Pause();
            else Start();
        }

        public void Reset()
        {
            _sw.Reset();
            Ended = false;
        }

        /// <summary>Da chiamare periodicamente (tick del timer UI) mentre gira.
        /// Se e' un countdown che ha raggiunto zero, scatta <see cref="Finished"/>.</summary>
        public void Tick()
        {
            // Ended lets Finished fire only once per run. With a zero Total there is nothing to
            // reach, so it never fires; a stopwatch just keeps counting past Total.
            if (Ended || Total <= 0 || !Countdown) return;
            if (Elapsed >= Total)
            {
                Ended = true;
                if (Countdown) _sw.Stop(); // un countdown non si riavvia da 0 da solo
                // A handler that throws must not break the UI tick that called Tick.
                try { Finished?.Invoke(); } catch { }
            }
        }

        /// <summary>Testo mostrato ora. <paramref name="tenths"/>: se vero, decimi del valore corrente.</summary>
        public string Text(bool tenths)
        {
            double sec = Math.Max(0, Shown);
            // Once the countdown has ended the readout is pinned to zero, even though the
            // stopwatch can stop a tick past Total.
            if (Countdown && Ended) sec = 0;
            // Rounding goes toward the start value: a countdown takes the ceiling, so 4.2 s left
            // shows 00:05 and reads 00:00 only once it has really ended. The stopwatch takes the
            // floor, so 4.8 s elapsed shows 00:04. The result is kept in tenths of a second, e.g.
            // 65.3 s becomes totalTenths = 653.
            long totalTenths = (long)Math.Round((Countdown ? (tenths ? Math.Ceiling(sec * 10) / 10.0 : Math.Ceiling(sec)) :
                                                   (tenths ? Math.Floor(sec * 10) / 10.0 : Math.Floor(sec))) * 10);
            // With totalTenths = 653, total = 65 s, so tsec = 5, tmin = 1 and frac = 3, giving "01:05.3".
            // Hours appear only from 3600 s on, e.g. 3725 s gives "1:02:05".
            long total = totalTenths / 10;
            long tsec = total % 60;
            long tmin = (total / 60) % 60;
            long thr = total / 3600;
            string baseText = thr > 0 ? $"{thr}:{tmin:00}:{tsec:00}" : $"{tmin:00}:{tsec:00}";
            if (!tenths) return baseText;
            int frac = (int)(totalTenths % 10);
            return baseText + "." + frac.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Suono di fine countdown - suoni di sistema e beep (<c>Console.Beep</c>/<c>SystemSounds</c>),
    /// oppure un file audio scelto.</summary>
    public static class StudioSound
    {
        public static readonly string[] Choices = { "Nessuno", "Campanello", "Avviso", "Errore", "Domanda", "Beep", "Beep triplo", "Sirena", "Gong", "File audio" };

        /// <summary>Riproduce la modalita' scelta, <paramref name="d"/>.SoundRepeat volte (1..10).
        /// Per "File audio" usa il file scelto (<paramref name="d"/>.SoundFile), a quel volume.</summary>
        public static void Play(StudioTimerDoc d)
        {
            string m = d.EndSound ?? "Nessuno";
            // The repeat count is clamped to 1..10, so 0 or a negative value still plays once.
            int rep = Math.Max(1, Math.Min(10, d.SoundRepeat));
            if (m == "Nessuno") return;
            if (m == "File audio") { PlayFile(d.SoundFile, rep, d.SoundVolume); return; }
            // The sounds run on a pool thread because Console.Beep and Thread.Sleep block, and
            // they must not freeze the UI.
            Task.Run(async () =>
            {
                for (int i = 0; i < rep; i++)
                {
                    // A failed beep is skipped without ending the rest of the repeats.
                    try { PlayOnce(m); } catch { }
                    // Attesa a seconda della durata del suono, prima di ripetere.
                    await Task.Delay(m == "Gong" ? 1500 : m == "Sirena" ? 1200 : 700);
                }
            });
        }

        // Usa il mixer/dispositivo di uscita di sistema (System.Windows.Media.MediaPlayer).
        private static readonly List<System.Windows.Media.MediaPlayer> Keep = new List<System.Windows.Media.MediaPlayer>();
        private static void PlayFile(string path, int repeat, double volume)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            if (!System.IO.File.Exists(path)) return;
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d == null) return;
            // MediaPlayer must be created and used on the WPF dispatcher thread. Without a running
            // Application nothing is played.
            d.BeginInvoke(new Action(() =>
            {
                try
                {
                    var mp = new System.Windows.Media.MediaPlayer();
                    int left = repeat;
                    // Each MediaEnded event uses up one repeat and rewinds the file for the next
                    // one. After the last repeat the player is closed and released.
                    mp.MediaEnded += (_, _) =>
                    {
                        left--;
                        if (left > 0) { mp.Position = TimeSpan.Zero; mp.Play(); }
                        else { try { mp.Close(); } catch { } Keep.Remove(mp); }
                    };
                    mp.MediaFailed += (_, _) => { try { mp.Close(); } catch { } Keep.Remove(mp); };
                    // The path must be absolute, or the Uri constructor throws; the catch below
                    // then only logs the error.
                    mp.Open(new Uri(path, UriKind.Absolute));
                    // The volume is clamped to 0..1 before it is applied.
                    mp.Volume = Math.Max(0, Math.Min(1, volume));
                    Keep.Add(mp); mp.Play();
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("timer sound file: " + ex); }
            }));
        }

        /// <summary>
        /// An unknown mode plays nothing.
        /// </summary>
        private static void PlayOnce(string m)
        {
            switch (m)
            {
                case "Campanello": System.Media.SystemSounds.Asterisk.Play(); break;
                case "Avviso": System.Media.SystemSounds.Exclamation.Play(); break;
                case "Errore": System.Media.SystemSounds.Hand.Play(); break;
                case "Domanda": System.Media.SystemSounds.Question.Play(); break;
                case "Beep": Console.Beep(1000, 450); break;
                case "Beep triplo": for (int i = 0; i < 3; i++) { Console.Beep(1200, 180); System.Threading.Thread.Sleep(110); } break;
                case "Sirena": for (int i = 0; i < 2; i++) { Console.Beep(900, 250); Console.Beep(1250, 250); } break;
                case "Gong": Console.Beep(196, 1100); break;
            }
        }
    }
}
