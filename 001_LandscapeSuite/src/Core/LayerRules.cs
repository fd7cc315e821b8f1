using System;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>Whether a project keeps layer rules of its own, and the
    /// sweep finding where it keeps none while the Office keeps some;
    /// with the suite's own default for a kind no rule names.</summary>
    public static class LayerRules
    {
        public const string Producer = "layerrules";
        public const string Key = "layerrules:none";
        public const string DoorHead = "layerrules:";
        public const string DoorTake = "layerrules:take";
        public const string DoorShow = "layerrules:show";
        public const string TakeWord = "Take the Office's";
        public const string ShowWord = "Show What Lands on 0";

        /// <summary>The item kinds whose rules decide where placed
        /// things land.</summary>
        public static readonly string[] ItemKinds = { LayerKinds.Symbols, LayerKinds.Areas, LayerKinds.Runs };

        /// <summary>One kept read of the project's item rules, good for a
        /// second while the project, the library stamp and the setting
        /// writes stay the same.</summary>
        private static readonly object KeptLock = new object();
        /// <summary>
        /// Writes is compared with Db.SettingWrites, so any settings write since the read makes the
        /// kept answer stale.
        /// </summary>
        private sealed class Kept
        {
            public bool Missing;
            public int At;
            public int Stamp;
            public int Writes;
            public string Pid;
        }
        private static Kept _kept;

        /// <summary>Whether a kind is one whose rule a document
        /// with no rules of its own will not know.</summary>
        public static bool IsItemKind(string kind)
        {
            string k = (kind ?? "").Trim();
            return ItemKinds.Any(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsItemKey(string key)
        {
            // Only ordinary "layerkind_domain|kind|context" keys count; the TagLayers key for plan
            // Tags is not in this form and Tags is not an item kind anyway.
            if (string.IsNullOrEmpty(key) || !key.StartsWith(LayerKinds.JobPrefix, StringComparison.Ordinal)) return false;
            string[] parts = key.Substring(LayerKinds.JobPrefix.Length).Split('|');
            // Sheet rows are excluded: a sheet kind is never an item rule even if named like one.
            return parts.Length == 3
                && LayerKinds.Canon(parts[0]).Length > 0
                && LayerKinds.Canon(parts[0]) != LayerKinds.Sheet
                && IsItemKind(parts[1]);
        }

        /// <summary>Whether an open project holds no item rules of its
        /// own while the Office holds some.</summary>
        public static bool Missing(bool projectOpen, int projectItemRows, int officeItemRows)
        {
            // An office with no item rules never makes a project count as missing, however empty
            // the project is.
            return projectOpen && projectItemRows == 0 && officeItemRows > 0;
        }

        /// <summary>The suite's own disposition for a kind no Office row
        /// names — a default of last resort, not a standard, so where a
        /// standard is set it never stands; null where the suite has no
        /// word for the domain or an unfamiliar kind.</summary>
        public static string SuiteDefault(string domain, string kind)
        {
            string d = LayerKinds.Canon(domain);
            string prefix;
            // Domains outside these four, including Sheet and unknown names, have no suite
            // default.
            if (d == "Softscape") prefix = "LS-SOFT-";
            else if (d == "Hardscape") prefix = "LS-HARD-";
            else if (d == "Lighting") prefix = "LS-L-";
            else if (d == "Furniture") prefix = "LS-SF-";
            else return null;
            string k = (kind ?? "").Trim();
            bool soft = d == "Softscape";
            if (string.Equals(k, LayerKinds.Symbols, StringComparison.OrdinalIgnoreCase))
                return prefix + (soft ? "TREE" : d == "Lighting" ? "FIXTURE" : d == "Furniture" ? "FURN" : "SYMB");
            if (string.Equals(k, LayerKinds.Areas, StringComparison.OrdinalIgnoreCase))
                return prefix + (soft ? "PTTRN-SHRUB" : d == "Hardscape" ? "PATT" : "AREA");
            if (string.Equals(k, LayerKinds.Runs, StringComparison.OrdinalIgnoreCase))
                return prefix + (soft ? "HEDGE" : d == "Hardscape" ? "EDGE" : d == "Lighting" ? "STRIP" : "RUN");
            // Tags has a default here though it is not in ItemKinds, so Fallback can still use it.
            if (string.Equals(k, LayerKinds.Tags, StringComparison.OrdinalIgnoreCase)) return prefix + "LABEL";
            return null;
        }

        /// <summary>Where what is to be placed would land: the resolved layer,
        /// or — where nothing resolved, the project keeps no rules of its own,
        /// and the suite has a word for the kind — its own default.</summary>
        public static string Fallback(string resolved, bool missing, string domain, string kind)
        {
            string r = string.IsNullOrWhiteSpace(resolved) ? "0" : resolved.Trim();
            // The suite default replaces only a result of 0, and only while the project is missing
            // rules; any other resolved layer always stands.
            return r != "0" || !missing ? r : (SuiteDefault(domain, kind) ?? r);
        }

        /// <summary>The sweep finding, built once here so every producer
        /// and the panel speak it identically.</summary>
        public static Problem Row(string project, int officeRules)
        {
            string name = string.IsNullOrWhiteSpace(project) ? "This Project" : project.Trim();
            // A negative count is shown as 0 so the text never reads "-1 layer rules".
            int n = Math.Max(0, officeRules);
            return new Problem
            {
                Producer = Producer, Family = "setup", Key = Key,
                Sev = Severity.Decide, Rank = 54, Icon = "◐",
                Subject = name + " Has No Layer Rules",
                What = "trees and palms land on 0",
                Text = "The office standard has " + n + (n == 1 ? " layer rule" : " layer rules")
                    + "; " + name + " was made before it existed and copied none. "
                    + "Until you press, new trees go on the suite's own "
                    + SuiteDefault("Softscape", LayerKinds.Symbols)
                    + ", never on 0.",
                Fix = TakeWord, FixWord = TakeWord, FixDoor = DoorTake,
                Consequence = "Copies the office's layer rules into " + name
                    + " once — nothing in any drawing moves; what is placed "
                    + "from now on lands as they say.",
                Fix2Word = ShowWord, Fix2Door = DoorShow,
                Fix2Tip = "Lights the suite's things on layer 0 in the drawing "
                    + "in front — nothing changes.",
                Locates = Locates.Nowhere
            };
        }

        /// <summary>How many item rules the project holds of its own.</summary>
        public static int ProjectItemRows()
        {
            int n = 0;
            foreach (string key in Db.SettingKeysWithPrefix(LayerKinds.JobPrefix))
                if (IsItemKey(key) && !string.IsNullOrWhiteSpace(Db.GetSetting(key))) n++;
            return n;
        }

        public static void OfficeRows(out int all, out int items)
        {
            all = items = 0;
            foreach (LayerKindRow row in Db.GetLayerKinds())
            {
                // Null rows and rows without a layer are not counted in either total.
                if (row == null || string.IsNullOrWhiteSpace(row.Layer)) continue;
                all++;
                if (IsItemKind(row.Kind) && LayerKinds.Canon(row.Domain).Length > 0
                    && LayerKinds.Canon(row.Domain) != LayerKinds.Sheet) items++;
            }
        }

        /// <summary>Forgets the kept answer — the cycle start, so a new project's rules are asked for.</summary>
        public static void Forget()
        {
            lock (KeptLock) { _kept = null; }
        }

        /// <summary>Whether the open project holds none of its own while the Office does,
        /// read once and kept across the callers asking in the same cycle. Downgrades to false where the library
        /// or the project is not open, so a caller gets an answer and never a blow-up.</summary>
        public static bool MissingNow()
        {
            try
            {
                if (!Db.IsReady) return false;
                string pid = Db.CurrentProjectId() ?? "";
                if (pid.Length == 0) return false;
                // TickCount is read before the lock and is the time stored, so the kept answer's
                // age is measured from this call's start.
                int now = Environment.TickCount, stamp = Db.LibraryStamp, writes = Db.SettingWrites;
                lock (KeptLock)
                {
                    Kept k = _kept;
                    // The unchecked difference stays correct across TickCount wrapping; a negative
                    // age is treated as stale. The answer is kept for under 1000 ms.
                    if (k != null && k.Pid == pid && k.Stamp == stamp && k.Writes == writes
                        && unchecked(now - k.At) >= 0 && unchecked(now - k.At) < 1000)
                        return k.Missing;
                }
                // The project's keys are only counted when the office has item rules, since
                // otherwise the answer is false anyway.
                int office, items; OfficeRows(out office, out items);
                bool missing = Missing(true, items > 0 ? ProjectItemRows() : 0, items);
                // Two callers may both miss and both read; the last write wins, and both hold the
                // same answer.
                lock (KeptLock) { _kept = new Kept { Missing = missing, At = now, Stamp = stamp, Writes = writes, Pid = pid }; }
                return missing;
            }
            catch (Exception e)
            {
                Fault.Note("LayerRules — the project's layer rules were not read", e);
                return false;
            }
        }

        /// <summary>One sweep finding where the project keeps no rules
        /// of its own while the Office keeps some.</summary>
        public static void Problems(ProblemList list)
        {
            if (list == null) return;
            Project project = Db.GetCurrentProject();
            if (project == null) return;
            int office, items; OfficeRows(out office, out items);
            // This recomputes directly rather than through MissingNow, so the sweep never sees a
            // kept answer.
            if (!Missing(true, items > 0 ? ProjectItemRows() : 0, items)) return;
            // The project's code is preferred over its name for the finding's title.
            string name = !string.IsNullOrWhiteSpace(project.Code) ? project.Code : project.Name;
            list.Add(Row(name, office));
        }
    }
}
