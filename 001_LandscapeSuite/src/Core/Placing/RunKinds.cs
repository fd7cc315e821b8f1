using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core.Placing
{
    // The closed set of things a recorded run can be — ONE set, so the picker, Re-Lay, Show,
    // Let Go and the saved XData dress a run the same way.
    //
    // Empty text is a path.
    /// <summary>
    /// Run kinds.
    /// </summary>
    public static class RunKinds
    {
        // The kind word as stored. "path" is never written; this is how a reader names it.
        public const string Path = "";
        /// <summary>
        /// Only these words and "kerb" are read as kinds; anything unknown reads as a path.
        /// </summary>
        public const string Piece = "piece";
        public const string Edge = "edge";
        public const string Fill = "fill";

        public const string ClumpStays =
            "a clump stays as placed: it has no Re-Lay. Move or change its plants by hand, or erase it and place a new clump.";

        // A run that was laid ALONG lines says so: one place, so every notice, row and problem
        // says it the same.
        public const string LinesMoved = "the lines round it moved";
        public const string LinesGone = "a line round it is gone";
        /// <summary>
        /// Returns the subject.
        /// </summary>
        public static string Subject(string kind, string name, int n)
        {
            return Subject(kind, name, n, null);
        }

        // The RECORD's own subject — and for a KERB run the noun comes off the kerb's own rule.
        /// <summary>
        /// Returns the subject.
        /// </summary>
        /// <param name="rec">Rec.</param>
        /// <param name="n">N.</param>
        public static string Subject(RunRecord rec, int n)
        {
            if (rec == null)
            {
                return "";
            }

            string noun = null;
            // A kerb run is named from its rule; if the rule cannot be read the noun stays null
            // and the run is said to be a kerb run.
            if (rec.Kind == "kerb")
            {
                try
                {
                    var rule = LandscapeSuite.Core.Kerbs.KerbRule.Parse(rec.Extra ?? "");
                    if (rule != null)
                    {
                        noun = HardKind.RunNoun(rule.ItemId, rule.PickedKey);
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("RunKinds.Subject — the run's rule was not read; it is said a kerb run", ex);
                }
            }

            return Subject(rec.Kind, rec.Name, n, noun);
        }

        private static string Subject(string kind, string name, int n, string runNoun)
        {
            if (kind == "kerb")
            {
                // A kerb run's subject carries no count.
                return name + ", a " + (string.IsNullOrEmpty(runNoun) ? "kerb" : runNoun) + " run";
            }

            // Any kind not edge or fill, including the empty path, reads "along a path".
            var what = kind == Edge ? " round an edge" : kind == Fill ? " in a fill" : " along a path";
            return name + ", " + n.ToString(CultureInfo.InvariantCulture) + what;
        }

        // Said of a run that was laid ALONG a line. The one place these two sentences live.
        /// <summary>
        /// Returns what moved.
        /// </summary>
        /// <param name="kind">Kind.</param>
        public static string Moved(string kind)
        {
            return kind == Edge || kind == Fill ? "its outline moved" : "its path moved";
        }

        /// <summary>
        /// Returns what is gone.
        /// </summary>
        /// <param name="kind">Kind.</param>
        public static string Gone(string kind)
        {
            return kind == Edge || kind == Fill ? "its outline is gone" : "its path is gone";
        }

        // A run with source lines says the lines moved or went; any other says it by its kind.
        /// <summary>
        /// Returns what moved.
        /// </summary>
        /// <param name="rec">Rec.</param>
        public static string Moved(RunRecord rec)
        {
            // Source lines win over the kind, so a fill laid from lines says its lines moved, not
            // its outline.
            return rec != null && rec.Sources != null && rec.Sources.Count > 0 ? LinesMoved : Moved(rec == null ? "" : rec.Kind);
        }

        /// <summary>
        /// Returns what is gone.
        /// </summary>
        /// <param name="rec">Rec.</param>
        public static string Gone(RunRecord rec)
        {
            return rec != null && rec.Sources != null && rec.Sources.Count > 0 ? LinesGone : Gone(rec == null ? "" : rec.Kind);
        }

        // "On its path"/"in its outline" for a kind.
        /// <summary>
        /// Returns the on words.
        /// </summary>
        /// <param name="kind">Kind.</param>
        public static string On(string kind)
        {
            return kind == Fill ? "in its outline" : kind == Edge ? "round its outline" : "on its path";
        }

        /// <summary>
        /// Returns the noun.
        /// </summary>
        /// <param name="kind">Kind.</param>
        public static string Noun(string kind)
        {
            // Only a fill counts plants; every other kind counts pieces.
            return kind == Fill ? "plant" : Piece;
        }

        // The run's own words and numbers, keyed and invariant — one place knows the format.
        /// <summary>
        /// Returns the words.
        /// </summary>
        /// <param name="text">Text.</param>
        internal static Dictionary<string, string> Words(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in (text ?? "").Split(';'))
            {
                var eq = part.IndexOf('=');
                // A part with no "=" or one that starts with "=" is skipped. A repeated key keeps
                // its last value, and a value may itself hold "=".
                if (eq > 0)
                {
                    d[part.Substring(0, eq)] = part.Substring(eq + 1);
                }
            }

            return d;
        }

        /// <summary>
        /// Returns the num.
        /// </summary>
        /// <param name="d">D.</param>
        /// <param name="k">K.</param>
        /// <param name="fallback">Fallback.</param>
        internal static double Num(Dictionary<string, string> d, string k, double fallback)
        {
            string s;
            double v;
            // A missing or unreadable number gives the fallback, read in invariant culture so
            // "1.5" means the same on every machine.
            return d.TryGetValue(k, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        /// <summary>
        /// Returns the n.
        /// </summary>
        /// <param name="v">The v.</param>
        internal static string N(double v)
        {
            // "R" writes the double so it reads back to the same value.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the text.
        /// </summary>
        /// <param name="d">D.</param>
        /// <param name="k">K.</param>
        internal static string Text(Dictionary<string, string> d, string k)
        {
            string s;
            return d.TryGetValue(k, out s) ? s ?? "" : "";
        }

        // The UCS a placement was marked with, as a word; empty when it has no name.
        /// <summary>
        /// Returns the ucs name words.
        /// </summary>
        /// <param name="name">Name.</param>
        public static string UcsNameWords(string name)
        {
            // ";" and "=" are stripped because they separate the stored words; an empty name
            // writes nothing, so it never stores an empty "un=".
            var n = (name ?? "").Replace(";", "").Replace("=", "").Trim();
            return n.Length == 0 ? "" : ";un=" + n;
        }

    }
}
