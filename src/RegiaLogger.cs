/*
 * Appends timestamped, level-tagged lines to a daily log file in a Logs folder beside the
 * application, creating the folder and writing a session header on first use. Each public logging
 * call goes through Write, which initializes lazily and then serializes appends under one lock.
 * WriteInternal moves to a new file when the calendar day changes and prunes old files, swallowing
 * file errors rather than passing them to callers.
 */
using System;
using System.IO;
using System.Text;

namespace SeldaNex
{
    public static class RegiaLogger
    {
        /// <summary>
        /// Guards initialization and every append, so lines from concurrent threads are not
        /// interleaved and the day rollover in WriteInternal runs once.
        /// </summary>
        private static readonly object Sync = new object();
        private static string _filePath;
        private static bool _initialized;
        private static string _logDir;
        /// <summary>
        /// Date of the file currently in _filePath; compared with today's date on every write to
        /// detect rollover.
        /// </summary>
        private static DateTime _day;

        public const int KeepDays = 7;

        /// <summary>
        /// Reading this triggers initialization, so it can create the Logs folder and write the
        /// header; the value changes after a day rollover.
        /// </summary>
        public static string FilePath
        {
            get
            {
                EnsureInitialized();
                return _filePath;
            }
        }

        public static void Initialize()
        {
            lock (Sync)
            {
                // Checked again under the lock because EnsureInitialized tests the flag without
                // it, so two racing first calls set up only once.
                if (_initialized)
                {
                    return;
                }

                string baseDir;
                try
                {
                    baseDir = AppContext.BaseDirectory;
                }
                catch
                {
                    baseDir = Environment.CurrentDirectory;
                }

                string logDir = Path.Combine(baseDir, "Logs");
                // Not inside a try: if creating the folder fails, the exception reaches the caller
                // and _initialized stays false, so the next call retries.
                Directory.CreateDirectory(logDir);
                _logDir = logDir;
                _day = DateTime.Now.Date;
                _filePath = Path.Combine(logDir, "Regia_" + _day.ToString("yyyyMMdd") + ".log");
                // Set before the cleanup and header writes below, which need _logDir and _filePath
                // already in place.
                _initialized = true;

                CleanOldLogs();

                // Header lines go straight to WriteInternal, so they carry no timestamp or level
                // prefix.
                WriteInternal("============================================================");
                WriteInternal("SELDANEX - LOG REGIA");
                WriteInternal("Sessione avviata: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                WriteInternal("Versione app: " + typeof(RegiaLogger).Assembly.GetName().Version);
                WriteInternal("OS: " + Environment.OSVersion);
                WriteInternal("Machine: " + Environment.MachineName);
                WriteInternal("64 bit OS: " + Environment.Is64BitOperatingSystem + " | 64 bit processo: " + Environment.Is64BitProcess);
                WriteInternal("============================================================");
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        /// <summary>
        /// Example: an AggregateException flattening to five exceptions logs the outer one, the
        /// first three inner ones, then an omitted marker. For any other exception only the direct
        /// InnerException is logged, not deeper levels.
        /// </summary>
        public static void Exception(string context, Exception ex)
        {
            Write("EXCEPTION", context + " | " + ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
            var agg = ex as AggregateException;
            if (agg != null)
            {
                int n = 0;
                foreach (var inner in agg.Flatten().InnerExceptions)
                {
                    if (++n > 3)
                    {
                        Write("EXCEPTION", "INNER | ... altre eccezioni omesse");
                        break;
                    }
                    Write("EXCEPTION", "INNER | " + inner.GetType().FullName + ": " + inner.Message + Environment.NewLine + inner.StackTrace);
                }
                return;
            }
            if (ex.InnerException != null)
            {
                Write("EXCEPTION", "INNER | " + ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message + Environment.NewLine + ex.InnerException.StackTrace);
            }
        }

        public static void Event(string category, string message)
        {
            Write("EVENT", "[" + category + "] " + message);
        }

        private static void EnsureInitialized()
        {
            if (!_initialized)
            {
                Initialize();
            }
        }

        private static void Write(string level, string message)
        {
            EnsureInitialized();
            lock (Sync)
            {
                var ts = DateTime.Now.ToString("HH:mm:ss.fff");
                WriteInternal(ts + " [" + level + "] " + message);
            }
        }

        private static void CleanOldLogs()
        {
            try
            {
                if (string.IsNullOrEmpty(_logDir))
                {
                    return;
                }

                var cutoff = DateTime.Now.AddDays(-KeepDays);
                foreach (var f in Directory.GetFiles(_logDir, "Regia_*.log"))
                {
                    try
                    {
                        // Compares last write time, not the date in the name: with KeepDays at 7,
                        // a file written 8 days ago is deleted and one written 6 days ago kept; a
                        // failing file is skipped without stopping the loop.
                        if (File.GetLastWriteTime(f) < cutoff)
                        {
                            File.Delete(f);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static void WriteInternal(string line)
        {
            try
            {
                // Se cambia il giorno, ruota su un nuovo file e pulisci quelli vecchi
                if (_logDir != null && DateTime.Now.Date != _day)
                {
                    _day = DateTime.Now.Date;
                    _filePath = Path.Combine(_logDir, "Regia_" + _day.ToString("yyyyMMdd") + ".log");
                    CleanOldLogs();
                    // The new file starts with a day marker line before the line being written.
                    File.AppendAllText(_filePath, "=== Nuovo giorno: " + _day.ToString("yyyy-MM-dd") + " ===" + Environment.NewLine, Encoding.UTF8);
                }
                if (string.IsNullOrWhiteSpace(_filePath))
                {
                    return;
                }
                File.AppendAllText(_filePath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
