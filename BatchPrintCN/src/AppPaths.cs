using System;
using System.IO;

namespace BatchPrintCN
{
    /// <summary>
    /// Single source of truth for where the app puts logs / temp / history on disk.
    ///
    /// Mode detection:
    ///   - If a "logs" folder can be created NEXT TO the running exe, the app runs in
    ///     portable mode: logs, tmp, data and settings all live in the app folder.
    ///   - Otherwise fall back to %LOCALAPPDATA%\BatchPrintCN.
    ///     Diagnostics (Describe) tells you which mode you ended up in.
    ///
    /// These paths are computed once at startup so changing them later is
    /// unsupported.
    /// </summary>
    public static class AppPaths
    {
        public static string Root { get; private set; }
        public static string LogsDir { get; private set; }
        public static string TmpDir { get; private set; }
        public static string DataDir { get; private set; }
        public static string PrintoutDir { get; private set; }
        public static string SettingsPath { get; private set; }

        public static bool Portable { get; private set; } = true;

        /// <summary>The LocalAppData fallback root. MigrateFromAppData reads it for
        /// one-shot migration.</summary>
        private static string AppDataRoot =>
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                         "BatchPrintCN");

        /// <summary>
        /// Call once at start-up. Computes Root + all sub-paths and creates
        /// the directories (best-effort; failures are non-fatal).
        ///
        /// Root priority:
        ///   1. Portable: the application directory, if its "logs" folder can be created
        ///   2. LocalAppData fallback
        /// </summary>
        public static void Init()
        {
            string appDir = System.AppContext.BaseDirectory;

            try
            {
                // Creating logs here doubles as the writability probe; any exception (read-only
                // folder, access denied) selects the LocalAppData fallback.
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(appDir, "logs"));
                Portable = true;
            }
            catch
            {
                // Not writable - fall back to LocalAppData.
                Portable = false;
            }

            if (Portable)
            {
                Root = appDir;
                // Migration needs Root already set to the app folder, since it copies into Root;
                // it only runs in portable mode.
                MigrateFromAppData();
            }
            else
            {
                Root = AppDataRoot;
            }

            // All sub-paths derive from Root, so they must be computed after the portable/fallback
            // decision.
            LogsDir = Path.Combine(Root, "logs");
            TmpDir = Path.Combine(Root, "tmp");
            DataDir = Path.Combine(Root, "data");
            PrintoutDir = Path.Combine(Root, "printout");
            SettingsPath = Path.Combine(Root, "settings.json");

            // Each directory is created separately so one failure does not stop the others; later
            // writers must tolerate a missing folder.
            try { Directory.CreateDirectory(LogsDir); } catch { }
            try { Directory.CreateDirectory(TmpDir); } catch { }
            try { Directory.CreateDirectory(DataDir); } catch { }
            try { Directory.CreateDirectory(PrintoutDir); } catch { }
        }

        /// <summary>
        /// One-shot migration. If the chosen root is the app folder (portable)
        /// and the previous-version AppData folder still has settings.json
        /// or data/history.db, copy them across on first launch. Logs and temp
        /// files are deliberately NOT migrated.
        /// Migration only fires once per app folder: if the destination
        /// already has the file, we leave it alone.
        /// </summary>
        private static void MigrateFromAppData()
        {
            try
            {
                var old = AppDataRoot;
                // No old AppData folder means nothing to migrate; this is the normal case on a
                // fresh install.
                if (!Directory.Exists(old)) return;

                var oldSettings = Path.Combine(old, "settings.json");
                var newSettings = Path.Combine(Root, "settings.json");
                // An existing destination file always wins, so a second launch never overwrites
                // settings made in the app folder.
                if (!File.Exists(newSettings) && File.Exists(oldSettings))
                {
                    try { File.Copy(oldSettings, newSettings); } catch { }
                }

                var oldDb = Path.Combine(old, "data", "history.db");
                var newDb = Path.Combine(Root, "data", "history.db");
                if (!File.Exists(newDb) && File.Exists(oldDb))
                {
                    try
                    {
                        // The data folder is created here because Init only creates DataDir after
                        // migration has run.
                        Directory.CreateDirectory(Path.Combine(Root, "data"));
                        File.Copy(oldDb, newDb);
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static string Describe()
        {
            // Portable is false only when creating the logs folder next to the exe threw.
            if (!Portable) return "回退目录（程序目录不可写）：" + Root;
            return "便携目录：" + Root;
        }
    }
}
