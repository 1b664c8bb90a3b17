using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BatchPrintCN
{
    /// <summary>
    /// Persistent daily-rolling log powered by Serilog: logs/app-YYYYMMDD.log.
    /// Only the most recent 30 files are kept to avoid unbounded growth.
    ///
    /// The intent of this file is post-mortem debugging: after a user reports
    /// a problem, they can attach the .log and we can see which
    /// file -> which option -> which engine -> which error happened.
    /// </summary>
    public static class FileLogger
    {
        private static Serilog.ILogger _logger;
        private static readonly object Sync = new object();

        private static Serilog.ILogger Logger
        {
            get
            {
                if (_logger == null)
                {
                    lock (Sync)
                    {
                        // Second null check inside the lock keeps two racing threads from building
                        // two loggers on the same files.
                        if (_logger == null)
                        {
                            // Configure on first access (after AppPaths.Init has set LogDirectory).
                            _logger = new Serilog.LoggerConfiguration()
                                .MinimumLevel.Information()
                                .WriteTo.File(
                                    path: Path.Combine(LogDirectory, "app-.log"),
                                    rollingInterval: Serilog.RollingInterval.Day,
                                    retainedFileCountLimit: 30,
                                    fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GB hard cap per file
                                    shared: true,
                                    rollOnFileSizeLimit: false,
                                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss}] {Message:lj}{NewLine}{Exception}",
                                    encoding: System.Text.Encoding.UTF8)
                                .CreateLogger();
                        }
                    }
                }
                return _logger;
            }
        }

        /// <summary>
        /// Log directory, as computed by <see cref="AppPaths.Init"/>.
        /// </summary>
        public static string LogDirectory => AppPaths.LogsDir;

        public static void Write(string line)
        {
            // The first call may throw while building the logger (e.g. a null path); that is
            // swallowed too.
            try { Logger.Information(line); }
            catch { /* logging must never throw out of the caller */ }
        }

        /// <summary>
        /// The last <paramref name="maxLines"/> lines of the most recently written log file.
        /// </summary>
        public static string RecentLines(int maxLines = 20)
        {
            try
            {
                var dir = LogDirectory;
                if (!Directory.Exists(dir)) return "(尚无日志文件)";
                var latest = new DirectoryInfo(dir).GetFiles("app-*.log")
                                                   .OrderByDescending(f => f.LastWriteTime)
                                                   .FirstOrDefault();
                if (latest == null) return "(尚无日志文件)";
                // Read the file with ReadWrite sharing, because the logger keeps
                // the current day's log file open.
                var lines = ReadShared(latest.FullName);
                // A trailing newline yields an empty last element, so the shown lines include one
                // blank line at the end.
                if (lines.Length <= maxLines) return string.Join(Environment.NewLine, lines);
                var sb = new StringBuilder();
                sb.AppendLine($"（仅显示最近 {maxLines} 行，完整日志见文件）");
                // For 100 lines and maxLines 20, the loop prints indexes 80 to 99.
                for (int i = lines.Length - maxLines; i < lines.Length; i++) sb.AppendLine(lines[i]);
                return sb.ToString();
            }
            catch (Exception ex) { return "(读取日志失败：" + ex.Message + ")"; }
        }

        private static string[] ReadShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
            {
                // The whole file is read into memory even though only the tail is shown; a file
                // near the 1 GB limit is read in full.
                var text = sr.ReadToEnd();
                // Normalize both Windows (\r\n) and old-Mac (\r) line endings.
                return text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            }
        }
    }
}
