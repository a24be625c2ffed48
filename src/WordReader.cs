using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Xml.Linq;

namespace SeldaNex;

// Testo di un documento Word con la sua formattazione, per il titolo.
public sealed class WordDocumentContent
{
    public List<FormattedTextRun> Runs { get; } = [];
    public string PlainText { get; set; } = "";
    public TextAlignment Alignment { get; set; } = TextAlignment.Left;
}

public static class WordReader
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    // Legge word/document.xml del .docx: un run per ogni w:r, paragrafi separati da "\n".
    // L'allineamento e' quello del primo paragrafo che ne indica uno. Un file illeggibile solleva un'eccezione.
    public static WordDocumentContent ReadDocx(string path)
    {
        XDocument xml;
        using (var zip = ZipFile.OpenRead(path))
        using (var stream = (zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("Il file non contiene un documento Word.")).Open())
            xml = XDocument.Load(stream);
        var content = new WordDocumentContent();
        bool aligned = false;
        foreach (var p in xml.Descendants(W + "p"))
        {
            if (content.Runs.Count > 0) content.Runs[^1].Text += "\n";
            string? jc = p.Element(W + "pPr")?.Element(W + "jc")?.Attribute(W + "val")?.Value;
            if (!aligned && jc != null)
            {
                aligned = true;
                content.Alignment = jc switch { "center" => TextAlignment.Center, "right" or "end" => TextAlignment.Right, "both" or "distribute" => TextAlignment.Justify, _ => TextAlignment.Left };
            }
            foreach (var r in p.Descendants(W + "r").Where(r => r.Ancestors(W + "p").First() == p))
            {
                string text = string.Concat(r.Elements().Select(e => e.Name.LocalName switch { "t" => e.Value, "tab" => "\t", "br" or "cr" => "\n", _ => "" }));
                if (text.Length == 0) continue;
                var rPr = r.Element(W + "rPr");
                var run = new FormattedTextRun { Text = text, Bold = IsOn(rPr?.Element(W + "b")), Italic = IsOn(rPr?.Element(W + "i")), Underline = rPr?.Element(W + "u")?.Attribute(W + "val")?.Value is { } u && u != "none" };
                // Font, dimensione e colore mancanti (o "auto") restano quelli del titolo (Arial, 42, bianco).
                if (rPr?.Element(W + "rFonts")?.Attribute(W + "ascii")?.Value is { Length: > 0 } font) run.FontFamily = font;
                // w:sz e' in mezzi punti; FontSize di WPF e' in 1/96 di pollice (1 pt = 96/72).
                if (double.TryParse(rPr?.Element(W + "sz")?.Attribute(W + "val")?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out double half)) run.FontSize = half / 2 * 96 / 72;
                if (rPr?.Element(W + "color")?.Attribute(W + "val")?.Value is { Length: 6 } color) run.Foreground = StudioRenderer.ParseColor("#" + color, run.Foreground);
                content.Runs.Add(run);
            }
        }
        if (content.Runs.Count > 0) content.Runs[^1].Text = content.Runs[^1].Text.TrimEnd('\n');
        content.PlainText = string.Concat(content.Runs.Select(r => r.Text));
        return content;
    }

    // <w:b/> e' attivo; w:val="0"/"false" lo spegne.
    private static bool IsOn(XElement? e) => e != null && e.Attribute(W + "val")?.Value is not ("0" or "false" or "off");
}
