using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace SeldaNex;

// Pagine PDF rese con Docnet (PDFium) per l'uscita: la cache tiene i pixel delle ultime pagine,
// cosi' la pagina successiva e' pronta quando va in onda.
public static class PdfRenderer
{
    // DocLib.Instance non e' thread-safe: ogni accesso a Docnet passa da questo lock.
    private static readonly object DocnetLock = new();
    private const int CachePages = 10;
    private static readonly Dictionary<(string, int), Task<PdfPagePixels?>> Cache = new();
    private static readonly Queue<(string, int)> Order = new();

    public static async Task<BitmapSource?> GetPageAsync(string path, int page)
    {
        try
        {
            var px = await Pixels(path, page).ConfigureAwait(false);
            if (px == null) return null;
            var bmp = BitmapSource.Create(px.Width, px.Height, 96, 96, PixelFormats.Bgr32, null, px.Bgra, px.Width * 4);
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex)
        {
            RegiaLogger.Exception("PdfRenderer.GetPageAsync", ex);
            return null;
        }
    }

    // Rende in anticipo al piu' count pagine da firstPage, non oltre l'ultima del documento.
    public static Task Prefetch(string path, int firstPage, int count = 1) => Task.Run(() =>
    {
        int last = Math.Min(firstPage + count, PageCount(path));
        return Task.WhenAll(Enumerable.Range(firstPage, Math.Max(0, last - firstPage)).Select(i => Pixels(path, i)));
    });

    // Le pagine del documento; 0 se il file non si legge.
    public static int PageCount(string path)
    {
        try
        {
            lock (DocnetLock)
            {
                using var doc = DocLib.Instance.GetDocReader(path, new PageDimensions(1, 1));
                return doc.GetPageCount();
            }
        }
        catch (Exception ex)
        {
            RegiaLogger.Warn($"PDF non leggibile \"{path}\": {ex.Message}");
            return 0;
        }
    }

    // Una pagina gia' chiesta riusa il suo rendering; una fallita si riprova alla richiesta successiva.
    private static Task<PdfPagePixels?> Pixels(string path, int page)
    {
        var key = (path, page);
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var task) && !(task.IsCompleted && task.Result == null)) return task;
            if (task == null) Order.Enqueue(key);
            task = Cache[key] = Task.Run(() => RenderPage(path, page));
            while (Cache.Count > CachePages) Cache.Remove(Order.Dequeue());
            return task;
        }
    }

    // Pixel BGRA della pagina (0 = prima) adattata a 1920x1080, su fondo bianco; null se il file non si legge.
    public static PdfPagePixels? RenderPage(string path, int page)
    {
        try
        {
            lock (DocnetLock)
            {
                using var doc = DocLib.Instance.GetDocReader(path, new PageDimensions(1080, 1920));
                using var reader = doc.GetPageReader(page);
                return new PdfPagePixels(reader.GetPageWidth(), reader.GetPageHeight(), reader.GetImage(new NaiveTransparencyRemover(255, 255, 255)));
            }
        }
        catch (Exception ex)
        {
            RegiaLogger.Error($"PDF: pagina {page + 1} di \"{path}\" non resa: {ex.Message}");
            return null;
        }
    }
}

public sealed record PdfPagePixels(int Width, int Height, byte[] Bgra);
