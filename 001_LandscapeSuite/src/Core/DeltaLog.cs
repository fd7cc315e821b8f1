using System;
using System.Globalization;
using System.IO;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The record of one Δ recompute: every item compared, what the data and the drawing
    /// said and the verdict. A run is gathered in memory between <see cref="Begin"/> and
    /// <see cref="End"/>, then appended to "Delta Log.txt" in the Logs folder; a run
    /// that changed nothing is dropped unwritten.
    /// </summary>
    public static class DeltaLog
    {
        public const string FileName = "Delta Log.txt";
        /// <summary>The log is cut back to its newer half once it grows past this.</summary>
        public const long MaxBytes = 4L * 1024 * 1024;

        private static readonly object Gate = new object();
        private static StringBuilder _run;

        /// <summary>On unless the setting "delta_log" is "0"; on when it cannot be read.</summary>
        public static bool Enabled
        {
            get
            {
                try { return (Db.GetSetting("delta_log") ?? "1") != "0"; }
                catch { return true; }
            }
        }

        public static void Begin(string head)
        {
            lock (Gate)
            {
                _run = new StringBuilder();
                _run.AppendLine("══ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " · " + head);
            }
        }

        /// <summary>One item compared.</summary>
        public static void Item(string text) { Add("• " + text); }

        /// <summary>One thing read about the current item.</summary>
        public static void Fact(string text) { Add("    " + text); }

        /// <summary>The verdict on the current item.</summary>
        public static void Verdict(string text) { Add("    → " + text); }

        /// <summary>A line about the run as a whole.</summary>
        public static void Line(string text) { Add(text); }

        static void Add(string line)
        {
            lock (Gate) { if (_run != null) _run.AppendLine(line); }
        }

        /// <summary>Close the run with its summary and append it to the log.</summary>
        public static void End(string summary)
        {
            string text;
            lock (Gate)
            {
                if (_run == null) return;
                _run.AppendLine("══ " + summary);
                _run.AppendLine();
                text = _run.ToString();
                _run = null;
            }
            try
            {
                string dir = ThisPc.Logs;
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, FileName);
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    string old = File.ReadAllText(path, Encoding.UTF8);
                    File.WriteAllText(path, old.Substring(old.Length / 2), Encoding.UTF8);
                }
                File.AppendAllText(path, text, Encoding.UTF8);
            }
            catch (Exception ex) { Fault.Note("DeltaLog.End — the log was not written", ex); }
        }

        /// <summary>Forget the run without writing it.</summary>
        public static void Drop()
        {
            lock (Gate) { _run = null; }
        }

        /// <summary>How long ago a UTC time (ISO text) was, in words; "never" when none.</summary>
        public static string Age(string utc)
        {
            DateTime t;
            if (string.IsNullOrWhiteSpace(utc)
                || !DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t))
                return "never";
            TimeSpan d = DateTime.UtcNow - t;
            if (d.TotalMinutes < 1) return "just now";
            if (d.TotalHours < 1) return (int)d.TotalMinutes + " min ago";
            if (d.TotalDays < 1) return (int)d.TotalHours + " h ago";
            if (d.TotalDays < 60) return (int)d.TotalDays + " day" + ((int)d.TotalDays == 1 ? "" : "s") + " ago";
            return t.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
