using System;
using System.IO;
using System.Text;

namespace LandscapeSuite.Annotation
{
    /* The run log. Every command appends, so a session can be traced across
       commands — and an interruption leaves the evidence on disk instead of
       nothing. */
    public static class AnnoLog
    {
        private static string Path_
        {
            // The file name is read from the settings each time, so a change to the setting
            // affects the next line written.
            get { return Core.ThisPc.Log(AnnoSettings.Text("anno.LogFile", "anno.log")); }
        }

        public static void Line(string msg)
        {
            try
            {
                // The folder is created on every call, so a deleted log folder is recreated
                // instead of failing.
                Directory.CreateDirectory(Core.ThisPc.Logs);
                File.AppendAllText(Path_, DateTime.Now.ToString("HH:mm:ss")
                    + "  " + msg + Environment.NewLine);
            }
            catch { /* the log is telemetry; it must never be the thing that fails */ }
        }

        public static void Banner(string what)
        {
            Line("");
            // The date appears only in the banner. Ordinary lines carry time of day alone.
            Line("=== " + what + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
        }

        // Record the "anno." settings in force, so a log can be read later
        // together with the configuration that produced it.
        public static void Config()
        {
            try
            {
                StringBuilder b = new StringBuilder("config:");
                foreach (System.Collections.Generic.KeyValuePair<string, string> kv
                         in AnnoSettings.Dump())
                    if (kv.Key.StartsWith("anno.")) b.Append(' ').Append(kv.Key.Substring(5))
                        .Append('=').Append(kv.Value);
                Line(b.ToString());
            }
            catch { }
        }

        public static void Scoreboard(string command, int placed, int r1, int r2, int r3,
                                      int negotiated, int queued, long ms)
        {
            // The invariant culture keeps the numbers free of locale digit grouping, so scoreboard
            // lines stay parseable across machines.
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            Line("SCOREBOARD [" + command + "] placed=" + placed.ToString(inv)
                + " round1="    + r1.ToString(inv)
                + " round2="    + r2.ToString(inv)
                + " round3="    + r3.ToString(inv)
                + " negotiated=" + negotiated.ToString(inv)
                + " queued="    + queued.ToString(inv)
                + " time="      + ms.ToString(inv) + "ms");
        }
    }
}
