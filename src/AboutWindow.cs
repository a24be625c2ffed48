/*
 * Builds the About window entirely in code: a centred vertical stack with an optional logo, the
 * product name, a version line, the company details and a close button. The constructor fills the
 * stack from top to bottom, so the order of the `Add` calls is the on-screen order. `AddRow` adds
 * one "label: value" line per detail and turns phone, mail and web values into links that open
 * through the shell. The version is taken from the main window's title when it carries one,
 * otherwise from the assembly version.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SeldaNex
{
    /// <summary>Finestra Info: versione dell'app e dati dell'azienda (RENBEDOR SRL).</summary>
    public sealed class AboutWindow : Window
    {
        /// <summary>
        /// Uses a fixed 460 width with height sized to content and no resizing, so the window grows
        /// only as tall as the rows that `AddRow` actually adds.
        /// </summary>
        public AboutWindow()
        {
            Title = "INFO — SeldaNex";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 17, 32));
            Foreground = System.Windows.Media.Brushes.White;

            var stack = new StackPanel { Margin = new Thickness(28, 22, 28, 22) };
            // If the logo bitmap cannot be created, the exception is swallowed and the window
            // opens without the image.
            try
            {
                stack.Children.Add(new Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/logo.png")),
                    Width = 72, Height = 72, Margin = new Thickness(0, 0, 0, 10)
                });
            }
            catch { }
            stack.Children.Add(new TextBlock
            {
                Text = "SELDANEX", FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Regia video e playout", Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(95, 224, 255)),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
            });
            // The assembly version is only a fallback for the version line below.
            var version = typeof(AboutWindow).Assembly.GetName().Version;
            // Takes the text after the first " v" in the main window title up to the next space: a
            // title "App v2.3.1 Lite" gives "2.3.1". If there is no main window or no " v", it
            // uses the assembly version cut to two parts, such as "2.3".
            stack.Children.Add(new TextBlock
            {
                // La finestra principale mostra il titolo completo: la INFO riporta la stessa versione.
                Text = "Versione " + (Application.Current?.MainWindow?.Title is string t && t.Contains(" v") ? t[(t.IndexOf(" v") + 2)..].Split(' ')[0] : version?.ToString(2)),
                Foreground = System.Windows.Media.Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16)
            });
            stack.Children.Add(new Border { Height = 1, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 74, 138)), Margin = new Thickness(0, 0, 0, 14) });
            stack.Children.Add(new TextBlock
            {
                Text = "Progettato e sviluppato da", Foreground = System.Windows.Media.Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center
            });
            stack.Children.Add(new TextBlock
            {
                Text = "RENBEDOR SRL", FontSize = 24, FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(199, 181, 255)),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 12)
            });
            // Each detail goes through `AddRow`, so a blank value leaves its row out instead of
            // showing an empty label.
            AddRow(stack, "Sede", "Via Esempio 1, Città");
            AddRow(stack, "Partita IVA", "00000000000");
            AddRow(stack, "Telefono", "+39 000 0000001", tel: true);
            AddRow(stack, "Cellulare", "+39 000 0000002", tel: true);
            AddRow(stack, "Email", "info@azienda.example", mail: true);
            AddRow(stack, "PEC", "pec@azienda.example", mail: true);
            AddRow(stack, "Sito web", "https://www.azienda.example", web: true);
            AddRow(stack, "Orari", "dal lunedì al venerdì, 09:30 – 18:00");
            // The year comes from the clock each time the window is built.
            stack.Children.Add(new TextBlock
            {
                Text = $"© {DateTime.Now.Year} RENBEDOR SRL — tutti i diritti riservati", Foreground = System.Windows.Media.Brushes.Gray,
                FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 12)
            });
            // With both `IsDefault` and `IsCancel` set, Enter and Esc both trigger this button and
            // close the window.
            var close = new Button { Content = "CHIUDI", Padding = new Thickness(26, 7, 26, 7), HorizontalAlignment = HorizontalAlignment.Center, IsDefault = true, IsCancel = true };
            close.Click += (_, _) => Close();
            stack.Children.Add(close);
            Content = stack;
        }

        /// <summary>
        /// Adds one centred horizontal row to `parent`. When several link flags are set, `tel` wins
        /// over `mail`, and `mail` wins over `web`.
        /// </summary>
        private static void AddRow(StackPanel parent, string label, string value, bool tel = false, bool mail = false, bool web = false)
        {
            // A null, empty or whitespace value adds nothing.
            if (string.IsNullOrWhiteSpace(value)) return;
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
            panel.Children.Add(new TextBlock { Text = label + ":  ", Foreground = System.Windows.Media.Brushes.Gray });
            // Phone links drop spaces, so "+1 555 0100" becomes "tel:+15550100". Mail gets
            // "mailto:" in front, and a web value is used as it is.
            string? link = tel ? "tel:" + value.Replace(" ", "") : mail ? "mailto:" + value : web ? value : null;
            // `MaxWidth` 300 with wrapping keeps long values inside the fixed-width window.
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 300 };
            if (link != null)
            {
                var hl = new Hyperlink(new Run(value)) { Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(95, 224, 255)) };
                // `UseShellExecute` hands the link to the operating system's default handler. Any
                // failure to launch is ignored, so a missing handler does nothing.
                hl.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); } catch { } };
                tb.Inlines.Add(hl);
            }
            else tb.Text = value;
            panel.Children.Add(tb);
            parent.Children.Add(panel);
        }
    }
}
