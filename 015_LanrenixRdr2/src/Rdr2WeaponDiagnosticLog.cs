/*
 * Writes a capped diagnostic log of weapon status lines into the folder of a checked module file.
 * Status turns a reply into a filtered single line. Trace accepts only lines with the weapon
 * prefix and first writes a one-time START line recorded by Start. Write opens the file lazily on
 * first use after checking the paths, skips a line equal to the last one written, and shuts the
 * log down for good on any error or when a limit is reached. A lock guards all file state, while
 * pendingStart is handed over without the lock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace Lanrenix.Rdr2
{
    internal sealed class Rdr2WeaponDiagnosticLog : IDisposable
    {
        internal const int MaximumBytes = 32768;
        internal const int MaximumEvents = 64;
        private const string Prefix = "weapon-status|";
        private readonly string moduleFile;
        private readonly string fileName;
        private readonly object gate = new object();
        private FileStream stream;
        private bool attempted;
        private bool stopped;
        private string previous;
        private string pendingStart;
        private int bytes, events;

        internal Rdr2WeaponDiagnosticLog(string verifiedModuleFile, string ownFixtureName = null)
        {
            moduleFile = verifiedModuleFile;
            // Without a fixture name, a random file name is used; any given name must still pass
            // the prefix and suffix checks in Write.
            fileName = ownFixtureName ?? "Lanrenix-weapon357-" + Guid.NewGuid().ToString("N") + ".log";
        }
        /// <summary>
        /// Only records the START line, which Trace writes before the first accepted message; any
        /// failure is ignored.
        /// </summary>
        internal void Start()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                    Volatile.Write(ref pendingStart, "START assembly=" +
                        typeof(Rdr2WeaponDiagnosticLog).Assembly.GetName().Version +
                        ";domain=" + AppDomain.CurrentDomain.Id.ToString(CultureInfo.InvariantCulture) +
                        ";pid=" + process.Id.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }
        /// <summary>
        /// Keeps only letters, digits and a few punctuation marks, up to maximum characters; "a
        /// b!c" with maximum 2 becomes "ab".
        /// </summary>
        private static string Token(string value, int maximum)
        {
            if (value == null) return "";
            var bounded = new StringBuilder();
            foreach (char c in value)
            {
                if (bounded.Length == maximum) break;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                    c == '_' || c == '-' || c == '=' || c == ';' || c == ',' || c == '.' || c == '?')
                    bounded.Append(c);
            }
            return bounded.ToString();
        }
        internal static string Status(Reply reply)
        {
            Rdr2WeaponStatus diagnostic = reply == null ? null : reply.Rdr2Weapon;
            if (diagnostic == null) return null;
            string detail = diagnostic.Detail ?? "";
            int annotation = detail.LastIndexOf(" [diag:", StringComparison.Ordinal);
            // Keeps the text after the last " [diag:" (seven characters) and trims trailing
            // brackets, so "failed [diag:x=1]" gives "x=1"; with no marker the detail is empty.
            detail = annotation < 0 ? "" : detail.Substring(annotation + 7).TrimEnd(']');
            string resume = reply.Rdr2Resume == null ? "resume=absent" : "epoch=" +
                reply.Rdr2Resume.StoryEpoch.ToString(CultureInfo.InvariantCulture) + ";episode=" +
                reply.Rdr2Resume.Episode.ToString(CultureInfo.InvariantCulture) + ";granted=" + reply.Rdr2Resume.ResumeGranted;
            return Prefix + "ok=" + reply.Ok + ";state=" + Token(diagnostic.State, 32) +
                ";selected=" + diagnostic.Selected + ";active=" + diagnostic.Active +
                ";code=" + Token(diagnostic.Code, 48) + ";detail=" + Token(detail, 650) + ";" + resume;
        }
        internal void Trace(string message)
        {
            if (message == null || !message.StartsWith(Prefix, StringComparison.Ordinal)) return;
            // Exchange hands the START line to exactly one caller, even if several trace at once.
            string start = Interlocked.Exchange(ref pendingStart, null);
            if (start != null) Write(start);
            Write(message);
        }
        private void Write(string message)
        {
            lock (gate)
            {
                if (stopped || message == previous) return;
                try
                {
                    // The file is opened only once, and a failed check stops the log permanently.
                    if (!attempted)
                    {
                        attempted = true;
                        if (moduleFile == null || !Path.IsPathRooted(moduleFile) ||
                            Path.GetFileName(moduleFile) != "Lanrenix.Rdr2.dll" || !File.Exists(moduleFile) ||
                            !new Rdr2PhysicalFiles().Safe(moduleFile)) { stopped = true; return; }
                        if (Path.GetFileName(fileName) != fileName ||
                            !fileName.StartsWith("Lanrenix-weapon357-", StringComparison.Ordinal) ||
                            !fileName.EndsWith(".log", StringComparison.Ordinal)) { stopped = true; return; }
                        string path = Path.Combine(Path.GetDirectoryName(moduleFile), fileName);
                        if (!new Rdr2PhysicalFiles().Safe(path)) { stopped = true; return; }
                        // CreateNew throws if the file exists, and the catch below then disables
                        // logging.
                        stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                    }
                    if (message.Length > 950) message = message.Substring(0, 950);
                    var line = new UTF8Encoding(false).GetBytes(
                        DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " " + message + "\n");
                    // Reaching 64 events or 32768 bytes closes the log for good instead of just
                    // skipping the line.
                    if (events >= MaximumEvents || bytes + line.Length > MaximumBytes) { Disable(); return; }
                    stream.Write(line, 0, line.Length);
                    stream.Flush();
                    bytes += line.Length;
                    events++;
                    previous = message;
                }
                catch { Disable(); }
            }
        }
        private void Disable()
        {
            // Write can call this while already holding the gate; Monitor locks are reentrant, so
            // this does not deadlock.
            lock (gate)
            {
                stopped = true;
                try { stream?.Dispose(); } catch { }
                stream = null;
            }
        }
        public void Dispose() { Disable(); }
    }
}
