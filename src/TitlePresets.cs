/*
 * Defines the title, logo, CG and titling settings saved with the project and its preset files.
 * Text formatting exists in two forms. FormattedTextRun holds a WPF Color for drawing, while
 * TextRunPreset keeps the same fields with the colour as a hex string for saving. FromRun and
 * ToRun convert between the two field by field.
 */
using System.Windows.Media;

namespace SeldaNex;

// Un tratto di testo formattato del titolo (testo manuale o importato da Word).
public sealed class FormattedTextRun
{
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 42;
    public Color Foreground { get; set; } = Colors.White;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
}

// Lo stesso tratto nei file salvati, con il colore in esadecimale.
public sealed class TextRunPreset
{
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 42;
    public string Foreground { get; set; } = "#FFFFFF";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }

    /// <summary>
    /// Every field is copied unchanged except the colour, which MainWindow.ColorToHex turns into
    /// its hex form.
    /// </summary>
    public static TextRunPreset FromRun(FormattedTextRun r) => new()
    {
        Text = r.Text, FontFamily = r.FontFamily, FontSize = r.FontSize, Bold = r.Bold, Italic = r.Italic, Underline = r.Underline,
        Foreground = MainWindow.ColorToHex(r.Foreground)
    };

    public FormattedTextRun ToRun() => new()
    {
        Text = Text, FontFamily = FontFamily, FontSize = FontSize, Foreground = StudioRenderer.ParseColor(Foreground, Colors.White), Bold = Bold, Italic = Italic, Underline = Underline
    };
}

public sealed class TitlePreset
{
    public string Text { get; set; } = "";
    public string Font { get; set; } = "Arial";
    public string Mode { get; set; } = "Fisso";
    public string Repeat { get; set; } = "Ripetizione";
    public string BorderStyle { get; set; } = "Solo bordo";
    public string TextColor { get; set; } = "#FFFFFF";
    public string BorderColor { get; set; } = "#000000";
    public double Size { get; set; } = 42;
    public double Speed { get; set; } = 6;
    public bool Bold { get; set; }
    public bool Underline { get; set; }
    public bool ShadowEnabled { get; set; }
    public double ShadowSize { get; set; } = 8;
    public double ShadowDepth { get; set; } = 3;
    public double ShadowOpacity { get; set; } = 70;
    public bool UsesWordFormatting { get; set; }
    public int PositionHIndex { get; set; } = 1;
    public int PositionVIndex { get; set; } = 2;
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.82;
    public string Alignment { get; set; } = "Center";
    /// <summary>
    /// Holds formatted runs in their saved form; each one becomes a FormattedTextRun through ToRun.
    /// </summary>
    public List<TextRunPreset> Runs { get; set; } = [];
}

public sealed class LogoPreset
{
    public string Path { get; set; } = "";
    public bool Visible { get; set; }
    /// <summary>
    /// The logo starts hidden with KeyMode Nessuna. KeyColor, Tolerance and Softness keep their own
    /// defaults of pure green, 20 and 10 alongside it.
    /// </summary>
    public string KeyMode { get; set; } = "Nessuna";
    public string KeyColor { get; set; } = "#00FF00";
    public double Tolerance { get; set; } = 20;
    public double Softness { get; set; } = 10;
    public double Size { get; set; } = 180;
    public int PositionHIndex { get; set; } = 2;
    public int PositionVIndex { get; set; }
    public double X { get; set; } = 0.88;
    public double Y { get; set; } = 0.10;
}

// Titolazione salvata (.sctitle): titolo e logo.
public sealed class TitlingProfile
{
    /// <summary>
    /// Both parts are created with their defaults, so a new profile never has a null title or logo.
    /// CgDocument is different: there both are nullable.
    /// </summary>
    public TitlePreset Title { get; set; } = new();
    public LogoPreset Logo { get; set; } = new();
}

// Grafica CG (.cg): un titolo e, se incluso, un logo.
public sealed class CgDocument
{
    /// <summary>
    /// Every new CG document starts with this fixed Format value.
    /// </summary>
    public string Format { get; set; } = "LorveVexCG";
    public string Name { get; set; } = "";
    public TitlePreset? Title { get; set; }
    public LogoPreset? Logo { get; set; }
    public bool IncludeLogo { get; set; }
}

public sealed class CgListItem
{
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
}

// Le transizioni tra due soggetti, eseguite da OutputWindow.PrepareTransition ("" = taglio).
public static class TransitionNames
{
    /// <summary>
    /// Index 0 is the cut and index 1 the dissolve, in the order a list shows them.
    /// </summary>
    public static readonly string[] All = { "Taglio (nessuna)", "Dissolvenza" };
}
