using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LandscapeSuite.Core
{
    // Names for a project's snapshot folders, kept free of every AutoCAD and GUI
    // reference so the rules can be tested directly.
    //
    // A named save is stored under the date followed by the reason the person gave.
    public static class SnapshotNames
    {
        public static readonly string[] DateForms = new[] { "yyyyMMdd", "yyyy.MM.dd", "yyyy-MM-dd" };
        /// <summary>
        /// Sample labels in the same order as DateForms; the two arrays are indexed together.
        /// </summary>
        public static readonly string[] DateFormLabels = new[] { "20250115", "2025.01.15", "2025-01-15" };

        public const string DateFormKey = "snap_date_form";
        public const string RecentKey = "snap_recent_reasons";
        public const int AutomaticKept = 10;
        public const int RecentKept = 5;

        /// <summary>
        /// An unknown or missing stored form falls back to the first one, so DatePart never indexes
        /// out of range.
        /// </summary>
        public static int FormIndex(string stored)
        {
            for (int i = 0; i < DateForms.Length; i++)
                if (string.Equals(stored ?? "", DateForms[i], StringComparison.Ordinal)) return i;
            return 0;
        }

        public static string DatePart(DateTime when, string form)
            => when.ToString(DateForms[FormIndex(form)], CultureInfo.InvariantCulture);

        // A folder-name-safe reason: the characters a folder name cannot carry go, and a
        // reason that is nothing but those — or nothing — has no folder of its own.
        public static string CleanReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return "";
            char[] bad = Path.GetInvalidFileNameChars();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool space = false;
            foreach (char raw in reason.Trim())
            {
                // Characters that cannot be in a file name become spaces, so "Site/Plan" turns
                // into "Site Plan" rather than "SitePlan".
                char c = Array.IndexOf(bad, raw) >= 0 ? ' ' : raw;
                // Runs of whitespace collapse to one space and leading ones are dropped.
                if (char.IsWhiteSpace(c)) { if (!space && sb.Length > 0) sb.Append(' '); space = true; continue; }
                space = false;
                sb.Append(c);
            }
            // Trailing dots go because Windows strips them from folder names.
            string name = sb.ToString().Trim().TrimEnd('.');
            // Capped at 80 characters; trimmed again in case the cut ends on a space.
            if (name.Length > 80) name = name.Substring(0, 80).Trim();
            return name;
        }

        // "20260712 Reason" for a named save; null when there is no reason.
        public static string FolderName(DateTime when, string form, string reason)
        {
            string clean = CleanReason(reason);
            // Without a reason there is no named folder; the caller receives null, not a bare
            // date.
            return clean.Length == 0 ? null : DatePart(when, form) + " " + clean;
        }

        // The first free folder name — a name already taken gets " (2)", " (3)" and so on.
        public static string FreeFolder(string root, string name)
        {
            string path = Path.Combine(root, name);
            // Checks files as well, since a file of the same name would also block the folder;
            // "Plan" taken gives "Plan (2)".
            for (int n = 2; Directory.Exists(path) || File.Exists(path); n++)
                path = Path.Combine(root, name + " (" + n + ")");
            return path;
        }

        // The reason a Scene Snapshot is taken under: "Before " and the act's name. An act
        // already worded as "Before …" is kept as it is.
        public static string ActReason(string act)
        {
            string a = (act ?? "").Trim();
            if (a.Length == 0) a = "a Suite Write";
            // The "Before " check ignores case, so "before survey" is left as it is.
            return a.StartsWith("Before ", StringComparison.OrdinalIgnoreCase) ? a : "Before " + a;
        }

        // Most recent first, no empties, no repeats (by how a folder would be named),
        // and no more than RecentKept.
        public static List<string> Remember(IEnumerable<string> recent, string reason)
        {
            List<string> out_ = new List<string>();
            string clean = CleanReason(reason);
            // The new reason goes first so it is always kept, even when it repeats an older entry.
            if (clean.Length > 0) out_.Add(clean);
            if (recent != null)
                foreach (string r in recent)
                {
                    string c = CleanReason(r);
                    if (c.Length == 0) continue;
                    bool dup = false;
                    // Duplicates are compared after cleaning and without regard to case, as folder
                    // names on Windows are.
                    foreach (string o in out_) if (string.Equals(o, c, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    if (!dup) out_.Add(c);
                    // The loop stops once RecentKept entries are collected.
                    if (out_.Count >= RecentKept) break;
                }
            if (out_.Count > RecentKept) out_.RemoveRange(RecentKept, out_.Count - RecentKept);
            return out_;
        }

        // The stored recent reasons, one per line, cleaned and no more than RecentKept.
        public static List<string> SplitRecent(string stored)
        {
            List<string> out_ = new List<string>();
            foreach (string r in (stored ?? "").Split('\n'))
            {
                string c = CleanReason(r);
                if (c.Length > 0) out_.Add(c);
            }
            if (out_.Count > RecentKept) out_.RemoveRange(RecentKept, out_.Count - RecentKept);
            return out_;
        }

        public static string JoinRecent(List<string> recent)
            => string.Join("\n", (recent ?? new List<string>()).ToArray());

        // A drawing's place in the project folder as a path relative to it, because two
        // drawings can share a name and the restore has to know which one it means.
        // Outside the project folder, the bare name is all there is.
        public static string RelativeIn(string projectFolder, string drawing, HashSet<string> taken)
        {
            string rel = null;
            try
            {
                if (!string.IsNullOrEmpty(projectFolder))
                {
                    // A separator is added so "C:\Proj" does not match "C:\Project2\x.dwg".
                    string head = Path.GetFullPath(projectFolder).TrimEnd('\\', '/') + "\\";
                    string full = Path.GetFullPath(drawing);
                    if (full.StartsWith(head, StringComparison.OrdinalIgnoreCase)) rel = full.Substring(head.Length);
                }
            }
            catch { rel = null; }
            // Nothing relative, or a path inside our own snapshot area: the bare name.
            if (string.IsNullOrEmpty(rel) || (rel.IndexOf('\\') > 0 && ProjectHomes.IsSnapshotsFolderName(rel.Substring(0, rel.IndexOf('\\')))))
                rel = Path.GetFileName(drawing) ?? "drawing.dwg";

            // Dedupe within one restore: "Plan.dwg" twice gives "Plan (2).dwg". The taken set is
            // changed in place.
            if (taken != null)
            {
                string dir = Path.GetDirectoryName(rel) ?? "";
                string baseName = Path.GetFileNameWithoutExtension(rel);
                string ext = Path.GetExtension(rel);
                string candidate = rel;
                for (int n = 2; taken.Contains(candidate); n++)
                    candidate = Path.Combine(dir, baseName + " (" + n + ")" + ext);
                rel = candidate;
                taken.Add(rel);
            }
            return rel;
        }

        // A kept snapshot folder as Prune sees it: its path, whether it is automatic,
        // when it was taken and which drawings it holds.
        public sealed class Kept
        {
            public string Folder;
            public bool Automatic;
            public DateTime TakenUtc;
            public List<string> Drawings = new List<string>();
        }

        // A folder's size for a person — "48 KB" or "121 MB". Megabytes from one upward,
        // without a decimal from a hundred upward.
        public static string Size(long bytes)
        {
            if (bytes <= 0) return "0 KB";
            // 1048576 bytes is one MB; 50 MB reads "50.0 MB" and 150.4 MB reads "150 MB".
            double mb = bytes / 1048576.0;
            if (mb >= 100) return Math.Round(mb).ToString("0", CultureInfo.InvariantCulture) + " MB";
            if (mb >= 1) return mb.ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            // Anything above zero shows at least "1 KB".
            return Math.Max(1, (int)Math.Round(bytes / 1024.0)).ToString(CultureInfo.InvariantCulture) + " KB";
        }

        // Which snapshots go. Automatic ones only: a named save is the person's. Newest
        // first, an automatic one is kept while any drawing it holds has fewer than
        // AutomaticKept newer snapshots kept, or when it holds no drawings.
        public static List<Kept> Prune(IEnumerable<Kept> all)
        {
            List<Kept> auto = new List<Kept>();
            if (all != null)
                foreach (Kept k in all)
                    if (k != null && k.Automatic) auto.Add(k);
            // Newest first, so the counts below hold the newer snapshots when an older one is
            // judged.
            auto.Sort((a, b) => b.TakenUtc.CompareTo(a.TakenUtc));
            Dictionary<string, int> keptPerDrawing = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<Kept> go = new List<Kept>();
            foreach (Kept k in auto)
            {
                // A snapshot holding no drawings is always kept.
                bool keep = k.Drawings.Count == 0;
                foreach (string d in k.Drawings)
                {
                    int n; keptPerDrawing.TryGetValue(d ?? "", out n);
                    // One drawing still short of AutomaticKept is enough to keep the whole
                    // snapshot, even when its other drawings are full.
                    if (n < AutomaticKept) keep = true;
                }
                // Counted after the keep decision, and also for snapshots that go, so every newer
                // automatic snapshot counts toward the limit.
                foreach (string d in k.Drawings)
                {
                    int n; keptPerDrawing.TryGetValue(d ?? "", out n);
                    keptPerDrawing[d ?? ""] = n + 1;
                }
                if (!keep) go.Add(k);
            }
            return go;
        }
    }
}
