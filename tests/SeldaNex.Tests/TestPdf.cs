using System.Text;

namespace SeldaNex.Tests;

// Writes a minimal valid PDF (blank pages of the given size, correct xref) for the PDF tests.
internal static class TestPdf
{
    public static string Write(string path, int pages, int width = 200, int height = 100)
    {
        // Object 1 is the catalog, 2 the page tree, and pages start at 3: two pages give Kids [3 0
        // R 4 0 R].
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{3 + i} 0 R"))}] /Count {pages} >>" };
        for (int i = 0; i < pages; i++) objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] >>");
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // StringBuilder length equals the byte offset only because the text is pure ASCII.
        for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        return path;
    }
}
