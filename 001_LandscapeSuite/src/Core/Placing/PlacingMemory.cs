using LandscapeSuite.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    // What the project remembers about placing:
    //
    //  1. every type drawn, MOST RECENT FIRST, one per line, in the project's
    //     settings: the palette's recent strip.
    //  2. the spacings a type was run at before, most recent first, so the
    //     last spacing is there to be repeated.
    //
    // A settings read or write that throws is reported through Fault.Note and
    // the caller goes on with nothing remembered.
    public static class PlacingMemory
    {
        /// <summary>
        /// Types are stored one per line, so a type key holding a newline would split into two
        /// entries when read back.
        /// </summary>
        public const string RecentKey = "pj_place_recent";
        public const string RunsPrefix = "pj_place_runs_";
        public const int KeepRecent = 40;
        public const int KeepRuns = 12;

        // ---- a list of items, most recent first -----------------------------

        // the list with this item first (added if it was not there), at most
        // 'keep' kept, empties dropped
        public static string Push(string list, string item, char sep, int keep)
        {
            // Split trims and drops empties, so a stored list with blank lines or stray spaces
            // comes back tidy; a null list is empty.
            List<string> all = Split(list, sep);
            if(!string.IsNullOrEmpty(item))
            {
                // An item already listed is moved, not duplicated: "b" pushed onto "a,b,c" gives
                // "b,a,c".
                all.RemoveAll(x => string.Equals(x, item, StringComparison.Ordinal));
                all.Insert(0, item);
            }
            // The oldest entries fall off the end; a keep of 0 empties the list, and a negative
            // keep would throw in RemoveRange.
            if(all.Count > keep) all.RemoveRange(keep, all.Count - keep);
            return string.Join(sep.ToString(), all);
        }

        // a log with this item first EVEN WHEN ALREADY THERE: a past spacing
        // is a fact, and two runs may well be one value
        public static string Log(string list, string item, char sep, int keep)
        {
            List<string> all = Split(list, sep);
            // No duplicate removal here, so logging 500 onto "500;300" gives "500;500;300".
            if(!string.IsNullOrEmpty(item)) all.Insert(0, item);
            if(all.Count > keep) all.RemoveRange(keep, all.Count - keep);
            return string.Join(sep.ToString(), all);
        }

        public static List<string> Split(string list, char sep)
        {
            // Entries come back trimmed, so " a " and "a" are the same item to Push.
            return (list ?? "").Split(sep).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        public static List<double> Numbers(string list)
        {
            var all = new List<double>();
            foreach(string s in Split(list, ';') )
            {
                double v;
                // Only positive numbers read in the invariant culture survive; zero, negatives and
                // unreadable entries are skipped, not turned into 0.
                if(double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0)
                    all.Add(v);
            }
            return all;
        }
        /// <summary>
        /// Rounded to three places with no trailing zeros: 1250.5004 is written as "1250.5" and
        /// 600.0 as "600".
        /// </summary>
        public static string Num(double mm) { return Math.Round(mm, 3).ToString("0.###", CultureInfo.InvariantCulture); }

        // ---- what the project knows -----------------------------------------

        public static List<string> Recent()
        {
            try { return Split(Db.GetSetting(RecentKey), '\n'); }
            catch (Exception ex) { Fault.Note("PlacingMemory.Recent — the types drawn are not known", ex); return new List<string>(); }
        }

        // the type just drawn, to the front
        public static void Drawn(string typeKey)
        {
            if(string.IsNullOrEmpty(typeKey)) return;
            // Written only when the list differs, so drawing the type already at the front leaves
            // the setting untouched.
            try { Db.SetSettingIfChanged(RecentKey, Push(Db.GetSetting(RecentKey), typeKey, '\n', KeepRecent)); }
            catch (Exception ex) { Fault.Note("PlacingMemory.Drawn — the type was not remembered", ex); }
        }

        // the past spacings of a type, most recent first
        public static List<double> Runs(string typeKey)
        {
            if(string.IsNullOrEmpty(typeKey)) return new List<double>();
            try { return Numbers(Db.GetSetting(RunsPrefix + typeKey)); }
            catch (Exception ex) { Fault.Note("PlacingMemory.Runs — the past spacings are not known", ex); return new List<double>(); }
        }
        public static void Ran(string typeKey, double mm)
        {
            // The negated test also refuses NaN, which "mm <= 0" would let through.
            if(string.IsNullOrEmpty(typeKey) || !(mm > 0)) return;
            // Every run is written, even an unchanged one, because Log always adds an entry.
            try { Db.SetSetting(RunsPrefix + typeKey, Log(Db.GetSetting(RunsPrefix + typeKey), Num(mm), ';', KeepRuns)); }
            catch (Exception ex) { Fault.Note("PlacingMemory.Ran — the spacing was not remembered", ex); }
        }

        // ---- for this session -----------------------------------------------

        public static PathValues LastPath(string typeKey)
        {
            // A copy is handed out so the caller's edits never change what is kept for the
            // session.
            PathValues v; return (typeKey != null && _path.TryGetValue(typeKey, out v)) ? v.Copy() : null;
        }
        public static void KeepPath(string typeKey, PathValues v)
        {
            // Kept as a copy, so later edits to v by the caller do not reach the session's memory.
            if(typeKey != null && v != null) _path[typeKey] = v.Copy();
        }
        public static FillValues LastFill(string typeKey)
        {
            FillValues v; return (typeKey != null && _fill.TryGetValue(typeKey, out v)) ? v.Copy() : null;
        }
        public static void KeepFill(string typeKey, FillValues v)
        {
            if(typeKey != null && v != null) _fill[typeKey] = v.Copy();
        }

        public static PlacingType Last { get; set; }

        /// <summary>
        /// Held in static fields for the process, so it is lost when AutoCAD closes and is never
        /// written to the project; keys are compared case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, PathValues> _path = new Dictionary<string, PathValues>(StringComparer.Ordinal);
        private static readonly Dictionary<string, FillValues> _fill = new Dictionary<string, FillValues>(StringComparer.Ordinal);
    }
}
