/*
 * Builds a vertical editor panel one labelled row at a time. Each Add method creates a WPF
 * control, fills it from the given value, and on user edits passes the new value to the caller's
 * setter and then calls Fire. Rows appear in the order the Add methods are called, because each
 * one appends to Panel through Row. Initial values are set before the handlers are attached, so
 * building the form does not call the setters. Fire forwards to the owner's change callback only
 * while Suspend is false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldaNex;

/// <summary>
/// Pannello editor del documento: costruisce controlli per ogni tipo di campo (testo, password, colore,
/// numero, font, file, combo, checkbox) legati al modello via callback. Ogni modifica richiama
/// <c>_changed</c>, salvo quando <c>Suspend</c> è attivo.
/// </summary>
public sealed class StudioForm
{
    /// <summary>
    /// Invariant culture formats numbers with a dot whatever the user's locale. AddNumber also
    /// turns commas into dots before parsing, so "1,5" and "1.5" both read as 1.5.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Brush LabelBrush = new SolidColorBrush(Color.FromRgb(0xbf, 0xc7, 0xd5));
    private static readonly Brush HeaderBrush = new SolidColorBrush(Color.FromRgb(0x7e, 0xd7, 0xff));

    /// <summary>
    /// Owner's change callback, reached only through Fire.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// While true, edits still reach the setters but the change callback is skipped.
    /// </summary>
    public bool Suspend;

    /// <summary>Pannello da inserire  nel contenitore del form.</summary>
    public StackPanel Panel { get; } = new() { Margin = new Thickness(6) };

    public StudioForm(Action changed) => _changed = changed;

    private void Fire()
    {
        if (!Suspend) _changed();
    }

    /// <summary>
    /// Puts a fixed 112-pixel label column beside a control that takes the remaining width. Appends
    /// the row to Panel and returns the grid so the caller can adjust it further.
    /// </summary>
    internal Grid Row(string label, UIElement control)
    {
        var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Wrapping lets a long label grow taller instead of being cut off by the fixed column
        // width.
        var lb = new TextBlock { Text = label, Foreground = LabelBrush, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(lb, 0);
        Grid.SetColumn(control, 1);
        g.Children.Add(lb);
        g.Children.Add(control);
        Panel.Children.Add(g);
        return g;
    }

    public void AddHeader(string text)
    {
        Panel.Children.Add(new TextBlock
        {
            Text = text.ToUpperInvariant(),
            Foreground = HeaderBrush,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 12, 0, 4),
            FontSize = 12,
        });
    }

    /// <summary>
    /// Every keystroke calls the setter and Fire, so the model follows the text with no separate
    /// commit. With multi set, the box becomes an 80-pixel wrapping editor that accepts Enter.
    /// </summary>
    public TextBox AddText(string label, string value, Action<string> set, bool multi = false)
    {
        var tb = new TextBox { Text = value ?? "", MinHeight = 26, Padding = new Thickness(4, 3, 4, 3) };
        if (multi)
        {
            tb.AcceptsReturn = true;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.MinHeight = 80;
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        tb.TextChanged += (_, _) => { set(tb.Text); Fire(); };
        Row(label, tb);
        return tb;
    }

    /// <summary>
    /// Follows the same per-change pattern as AddText, reading the current Password on each change.
    /// </summary>
    public PasswordBox AddPassword(string label, string value, Action<string> set)
    {
        var pb = new PasswordBox { Password = value ?? "", MinHeight = 26, Padding = new Thickness(4, 3, 4, 3) };
        pb.PasswordChanged += (_, _) => { set(pb.Password); Fire(); };
        Row(label, pb);
        return pb;
    }

    /// <summary>
    /// Pairs a slider with a text box kept in sync both ways. Only the slider is clamped to [min,
    /// max]: typing 150 with max 100 moves the slider to 100 but passes 150 to the setter.
    /// </summary>
    public void AddNumber(string label, double min, double max, double value, Action<double> set)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        var sl = new Slider { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), VerticalAlignment = VerticalAlignment.Center };
        // Shows the unclamped starting value with at most two decimals, e.g. 3.14159 becomes
        // "3.14".
        var tb = new TextBox { Text = value.ToString("0.##", Inv), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(3), VerticalContentAlignment = VerticalAlignment.Center };
        Grid.SetColumn(sl, 0);
        Grid.SetColumn(tb, 1);
        g.Children.Add(sl);
        g.Children.Add(tb);
        // Shared re-entry guard: each handler updates the other control, and without the guard the
        // setter would run twice per edit.
        bool busy = false;
        sl.ValueChanged += (_, e) =>
        {
            if (busy) return;
            busy = true;
            // This assignment raises the text box's TextChanged, which returns early because busy
            // is true.
            tb.Text = e.NewValue.ToString("0.##", Inv);
            busy = false;
            set(e.NewValue);
            Fire();
        };
        tb.TextChanged += (_, _) =>
        {
            if (busy) return;
            // Unparsable text such as "abc" or an empty box is ignored, so model and slider keep
            // their last value until the text parses.
            if (double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Float, Inv, out var v))
            {
                busy = true;
                // busy stops the slider's ValueChanged from writing the text back while the user
                // is typing.
                sl.Value = Math.Max(min, Math.Min(max, v));
                busy = false;
                set(v);
                Fire();
            }
        };
        Row(label, g);
    }

    /// <summary>
    /// A value that is not among the items is appended, so the current selection can still be
    /// shown. Only string selections are forwarded.
    /// </summary>
    public void AddCombo(string label, IEnumerable<string> items, string value, Action<string> set)
    {
        var cb = new ComboBox { MinHeight = 26 };
        foreach (var it in items) cb.Items.Add(it);
        if (!((System.Collections.IList)cb.Items).Contains(value)) cb.Items.Add(value);
        cb.SelectedItem = value;
        cb.SelectionChanged += (_, _) =>
        {
            if (cb.SelectedItem is string s)
            {
                set(s);
                Fire();
            }
        };
        Row(label, cb);
    }

    public void AddCheck(string label, bool value, Action<bool> set)
    {
        var cb = new CheckBox { IsChecked = value, VerticalAlignment = VerticalAlignment.Center };
        // Uses Click rather than Checked, so only user clicks fire. An indeterminate (null) state
        // counts as false.
        cb.Click += (_, _) =>
        {
            set(cb.IsChecked == true);
            Fire();
        };
        Row(label, cb);
    }

    /// <summary>
    /// The button shows the hex code on a swatch of that colour. A click opens the Windows Forms
    /// colour dialog, seeded from the button's current content, and on OK stores "#RRGGBB".
    /// </summary>
    public void AddColor(string label, string value, Action<string> set)
    {
        var btn = new Button { Content = value, MinHeight = 26, HorizontalContentAlignment = HorizontalAlignment.Left };
        void Paint(string hex)
        {
            // Text that cannot be parsed is painted as white through ParseColor's fallback
            // argument.
            var c = StudioRenderer.ParseColor(hex, Colors.White);
            btn.Background = new SolidColorBrush(c);
            // Weighted brightness picks the text colour. For white (255,255,255) the sum is 255,
            // above 140, so the text is black. For (0,0,128) it is about 14, so the text is white.
            btn.Foreground = (c.R * 0.3 + c.G * 0.59 + c.B * 0.11) > 140 ? Brushes.Black : Brushes.White;
            btn.Content = hex;
        }
        Paint(value);
        btn.Click += (_, _) =>
        {
            // Content always holds the last hex painted, so it serves as the dialog's starting
            // colour.
            var cur = StudioRenderer.ParseColor(btn.Content as string, Colors.White);
            using var dialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                AllowFullOpen = true,
                Color = System.Drawing.Color.FromArgb(cur.R, cur.G, cur.B),
            };
            // Cancelling leaves both the button and the model unchanged.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            // Alpha is dropped, and X2 gives two uppercase digits per channel: R=255, G=128, B=0
            // gives "#FF8000".
            var hex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            Paint(hex);
            set(hex);
            Fire();
        };
        Row(label, btn);
    }

    /// <summary>
    /// Static cache shared by every form, filled on the first read of FontNames.
    /// </summary>
    private static List<string>? _fonts;

    /// <summary>Font installati nel sistema, ordinati.</summary>
    public static List<string> FontNames => _fonts ??= Fonts.SystemFontFamilies
        .Select(f => f.Source)
        .OrderBy(x => x)
        .ToList();

    public void AddFont(string label, string value, Action<string> set)
    {
        // Editable list of system fonts. Picking an item commits at once. Typed text commits when
        // the box loses focus, and blank text keeps the previous value.
        var cb = new ComboBox { IsEditable = true, MinHeight = 26 };
        foreach (var f in FontNames) cb.Items.Add(f);
        // Sets Text rather than SelectedItem so a name that is not in the list still shows.
        cb.Text = value;
        cb.SelectionChanged += (_, _) =>
        {
            if (cb.SelectedItem is string s)
            {
                set(s);
                Fire();
            }
        };
        cb.LostFocus += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(cb.Text))
            {
                set(cb.Text);
                Fire();
            }
        };
        Row(label, cb);
    }

    /// <summary>
    /// A text box plus a browse button. Browsing only sets the text box, whose TextChanged handler
    /// then calls the setter and Fire, so typed and browsed paths reach the model the same way.
    /// </summary>
    public void AddFile(string label, string value, Action<string> set, string filter)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tb = new TextBox { Text = value ?? "", MinHeight = 26, Padding = new Thickness(4, 3, 4, 3) };
        var bt = new Button { Content = "…", Width = 34, Margin = new Thickness(4, 0, 0, 0) };
        Grid.SetColumn(tb, 0);
        Grid.SetColumn(bt, 1);
        g.Children.Add(tb);
        g.Children.Add(bt);
        tb.TextChanged += (_, _) =>
        {
            set(tb.Text);
            Fire();
        };
        bt.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = filter };
            if (dlg.ShowDialog() == true)
            {
                tb.Text = dlg.FileName;
            }
        };
        Row(label, g);
    }

    /// <summary>
    /// Adds a wrapping row of action buttons. Their clicks only run the given action and do not
    /// call Fire.
    /// </summary>
    public void AddButtons(params (string Text, Action Run)[] buttons)
    {
        var wp = new WrapPanel { Margin = new Thickness(0, 6, 0, 2) };
        foreach (var (text, run) in buttons)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 4), Padding = new Thickness(10, 5, 10, 5) };
            b.Click += (_, _) => run();
            wp.Children.Add(b);
        }
        Panel.Children.Add(wp);
    }
}
