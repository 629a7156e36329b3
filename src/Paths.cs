using System;
using System.IO;
using System.Windows.Forms;

namespace Fenlator
{
    /// <summary>Where settings, history and the glossary live: %LOCALAPPDATA%\Fenlator unless overridden.</summary>
    internal static class Paths
    {
        static string overrideDir;

        /// <summary>Force a specific data directory.</summary>
        public static void Override(string dir) { overrideDir = dir; }

        /// <summary>The real %LOCALAPPDATA%\Fenlator folder.</summary>
        public static string RealDataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenlator"); } }
        /// <summary>The old %LOCALAPPDATA%\DichNhanh folder a pre-rename build used — never moved.</summary>
        public static string OldDataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DichNhanh"); } }

        /// <summary>One-time: carries settings, history and glossary over from the DichNhanh folder
        /// — but only when no Fenlator settings file exists yet.</summary>
        public static void MoveFromOldName()
        {
            // With an override in force no migration happens, so an overridden folder never
            // receives the old files.
            if (overrideDir != null) return;
            // Any failure is only logged. A partly finished copy can remain, and the next start
            // skips migration once settings.json exists.
            try
            {
                string oldDir = OldDataDir;
                // This runs only if Fenlator has no settings yet and the old folder has a
                // settings.json.
                if (File.Exists(SettingsFile) || !File.Exists(Path.Combine(oldDir, "settings.json"))) return;
                foreach (string name in new[] { "settings.json", "history.json", "glossary.json" })
                {
                    string from = Path.Combine(oldDir, name), to = Path.Combine(DataDir, name);
                    // Files are copied, never moved, and an existing file is never overwritten.
                    if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
                }
                Log.Write("Đã chép cài đặt, lịch sử và từ điển từ " + oldDir);
            }
            catch (Exception ex) { Log.Write("Chép dữ liệu từ DichNhanh: " + ex.Message); }
        }

        public static string DataDir
        {
            get
            {
                string d = overrideDir ?? RealDataDir;
                // The folder is created on every access, so callers can write into it directly.
                Directory.CreateDirectory(d);
                return d;
            }
        }
        public static string SettingsFile { get { return Path.Combine(DataDir, "settings.json"); } }
        public static string HistoryFile { get { return Path.Combine(DataDir, "history.json"); } }
        public static string GlossaryFile { get { return Path.Combine(DataDir, "glossary.json"); } }
        public static string LogFile { get { return Path.Combine(DataDir, "error.log"); } }
        public static string ExeDir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }
    }

    /// <summary>Tiny append-only error log (UTF-8, readable in Notepad).</summary>
    internal static class Log
    {
        static readonly object gate = new object();

        /// <summary>When set, every Write is also handed here.</summary>
        public static Action<string> Mirror;

        public static void Write(string s)
        {
            try
            {
                // The lock serializes appends from threads in this process. Any I/O failure is
                // swallowed so logging never throws.
                lock (gate) File.AppendAllText(Paths.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n", System.Text.Encoding.UTF8);
            }
            catch { }
            // The local copy keeps Mirror from becoming null between the check and the call.
            // Errors from the mirror are swallowed too.
            Action<string> m = Mirror;
            if (m != null) { try { m("[log] " + s); } catch { } }
        }
    }
}
