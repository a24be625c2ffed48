/*
 * Downloads a zipped FFmpeg build over HTTP into a uniquely named temp file, reporting megabytes
 * received no more than about every 400 ms. It then extracts the first archive entry whose path
 * ends in /bin/ffmpeg.exe into a fixed folder under the user's local application data. InstallDir
 * and ExePath define that location, and StreamingService.FindFfmpeg looks there too. The temp zip
 * is deleted whether installation succeeds or fails, and any download, HTTP-status or extraction
 * error propagates to the caller.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace SeldaNex;

/// <summary>
/// Installa FFmpeg da solo, senza pacchetti esterni: scarica l'eseguibile (build GPL
/// per Windows x64, repository BtbN/FFmpeg-Builds) nella cartella dei dati locali dell'utente e lo usa da lì.
/// </summary>
public static class FfmpegInstaller
{
    private const string Url = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    /// <summary>
    /// Recomputed on every access, so it always follows the current user's local application data
    /// folder.
    /// </summary>
    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SeldaNex", "ffmpeg");
    public static string ExePath => Path.Combine(InstallDir, "ffmpeg.exe");

    /// <summary>Scarica e installa FFmpeg; restituisce il percorso di ffmpeg.exe. Lancia eccezione se fallisce.</summary>
    public static async Task<string> InstallAsync(IProgress<string> progress, CancellationToken ct = default)
    {
        // Created up front so extraction has a target folder; this is a no-op when the folder
        // already exists.
        Directory.CreateDirectory(InstallDir);
        // A fresh GUID in the name keeps concurrent or leftover downloads from colliding on the
        // same temp file.
        string zip = Path.Combine(Path.GetTempPath(), "lorvevex_ffmpeg_" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // Uses an infinite timeout because the archive is large and a slow link would hit the
            // default limit; ct is the only way to abort.
            using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("SeldaNex");
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk in 64 KB chunks instead of being buffered in memory.
                using var resp = await http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                // This is 0 when the server sends no Content-Length, and the progress text then
                // shows only the amount received.
                long total = resp.Content.Headers.ContentLength ?? 0;
                using var src = await resp.Content.ReadAsStreamAsync(ct);
                using var dst = File.Create(zip);
                byte[] buf = new byte[64 * 1024];
                long done = 0;
                DateTime last = DateTime.MinValue;
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n, ct);
                    done += n;
                    // Throttles progress reports: last starts at MinValue, so the first chunk
                    // reports at once, and after that at most one message goes out per 400 ms.
                    if ((DateTime.Now - last).TotalMilliseconds > 400)
                    {
                        last = DateTime.Now;
                        // Integer division by 1048576 gives whole megabytes, e.g. 157,286,400 of
                        // 209,715,200 bytes reads 150 / 200 MB.
                        progress.Report(total > 0 ? $"Scarico FFmpeg… {done / 1048576} / {total / 1048576} MB"
                                                  : $"Scarico FFmpeg… {done / 1048576} MB");
                    }
                }
            }
            progress.Report("Installo FFmpeg…");
            // The download block has ended by now, so the file stream is closed and the zip can be
            // opened for reading.
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var e in archive.Entries)
                {
                    if (e.FullName.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // Extracts to a side file first, so an existing ffmpeg.exe is replaced
                        // only after the new copy has been fully written.
                        string tmp = ExePath + ".tmp";
                        e.ExtractToFile(tmp, overwrite: true);
                        if (File.Exists(ExePath)) File.Delete(ExePath);
                        File.Move(tmp, ExePath);
                        break;
                    }
                }
            }
            if (!File.Exists(ExePath)) throw new InvalidOperationException("ffmpeg.exe non trovato nel pacchetto scaricato.");
            RegiaLogger.Event("STREAM", "FFmpeg installato in " + ExePath);
            return ExePath;
        }
        finally
        {
            // Cleanup errors are swallowed so they never replace the returned path or the
            // exception already propagating.
            try { if (File.Exists(zip)) File.Delete(zip); } catch { }
        }
    }
}
