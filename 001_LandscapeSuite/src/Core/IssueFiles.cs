using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The files a set of records covered, written beside it.
    ///
    /// "Rev C issued" is a single number on a title block. What cannot be reconstructed
    /// afterwards is which file was behind it — sheets move, regenerate, and a superseded
    /// one may be gone. So an issue records the file it read, by hash: a way to verify
    /// what a number speaks to.
    ///
    /// Files live in the project database as settings.
    /// A record is written once, when the issue is made, describing what was read at that moment.
    /// </summary>
    public static class IssueFiles
    {
        public const string FilesKey = "pj_issue_files_";
        public const string CutKey = "pj_issue_cut_"; // per sheet: what its own cut contained

        // The drawings the project can see. A failure here is still reported.
        private static List<string> Listed()
        {
            var list = new List<string>();
            try
            {
                foreach (var d in Db.GetProjectDrawings(Db.CurrentProjectId()))
                    if (d != null && !string.IsNullOrEmpty(d.Path)) list.Add(d.Path);
            }
            catch (Exception ex) { Fault.Note("IssueFiles.Listed", ex); }
            return list;
        }

        /// <summary>The sheet files on a tab's sheets, each once. The picker stores one path
        /// per set: three sheets in a file give that file three times.</summary>
        private static IEnumerable<string> SheetFilesOf(IEnumerable<ProjectSheet> picked)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The check on the path is made after seen.Add, so a non-sheet path is also remembered
            // and skipped if it comes again.
            foreach (var s in picked ?? new List<ProjectSheet>())
                if (s != null && !string.IsNullOrEmpty(s.Path) && seen.Add(s.Path) && DrawingRole.IsSheet(s.Path)) yield return s.Path;
        }

        // --- What an issue showed -------------------------------------------

        /// <summary>
        /// The drawings each of a tab's sheets showed through its xrefs, added to the paths
        /// (also by full path). Returns the files it added.
        /// </summary>
        public static int AddShown(HashSet<string> paths, IEnumerable<ProjectSheet> picked)
        {
            if (paths == null) return 0;
            int n = 0;
            var listed = Listed();
            foreach (var path in SheetFilesOf(picked))
            {
                foreach (var v in SheetFiles.ShownBy(SheetFiles.FactsOf(path), listed))
                {
                    // Files from outside the project are not added, since only listed paths count
                    // here.
                    if (v.Theirs) continue;
                    // Only files that were new to the set count towards the returned total.
                    if (paths.Add(v.Listed))
                    {
                        n++;
                        // The full path is added as well so callers that look up either form find
                        // the file. A path that cannot be normalised is left as listed.
                        try { paths.Add(Path.GetFullPath(v.Listed)); } catch { }
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// What a sheet's cut needs that is not on disk: xrefs the current file names but
        /// cannot find. The viewport then has nothing to show.
        /// </summary>
        public static List<string> Blockers(IEnumerable<ProjectSheet> picked)
        {
            var list = new List<string>();
            foreach (var path in SheetFilesOf(picked))
            {
                var f = SheetFiles.FactsOf(path);
                if (f == null) continue;
                foreach (var x in f.Xrefs)
                    if (x != null && !x.Found)
                        list.Add(Path.GetFileNameWithoutExtension(path) + " cannot find " + Path.GetFileName(x.SavedPath ?? x.Name) + " — the sheet would print an empty viewport");
            }
            return list;
        }

        // --- A drawing's own version, by hash -------------------------------

        /// <summary>A file as an issue read it: its path, size, save time and hash.</summary>
        public sealed class Version
        {
            public string Path;
            public bool Theirs;
            public string Saved;
            public long   Bytes;
            public string Sha;
        }

        public static Version VersionOf(string path, bool theirs)
        {
            var v = new Version { Path = path, Theirs = theirs };
            try
            {
                var fi = new FileInfo(path);
                if (fi.Exists)
                {
                    v.Bytes = fi.Length;
                    // The invariant culture and a fixed pattern keep the stored text the same on
                    // every machine. A file that does not exist keeps Bytes 0 and a null Saved.
                    v.Saved = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                }
            }
            catch { }
            // A missing hash is stored as "", which sets it apart from null in the record.
            v.Sha = Snapshots.Fingerprint(path) ?? "";
            return v;
        }

        /// <summary>
        /// What one tab's issue showed: its sheet files and every file their xrefs reached,
        /// and for each picked sheet or drawing the cut it contained. Returns the number of
        /// files kept.
        /// </summary>
        public static int Record(string revisionId, string rev, IEnumerable<ProjectSheet> picked)
        {
            if (string.IsNullOrEmpty(revisionId)) return 0;
            var listed = Listed();
            var sb = new StringBuilder();
            sb.Append("{\"rev\":"); Json.Str(sb, rev ?? ""); sb.Append(",\"files\":[");
            int n = 0;
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<Version, string> add = (v, of) =>
            {
                // The key is path plus the sheet that reached it, so the same xref reached from
                // two sheets is kept twice, once per sheet, but a file seen twice through one
                // sheet is kept once.
                if (!done.Add(v.Path + "|" + of)) return; // a file an issue read once, not once per tab
                // n counts entries already written, so the comma goes before every entry except
                // the first and the array stays valid.
                if (n > 0) sb.Append(',');
                sb.Append('{');
                Json.Prop(sb, "path", v.Path, true);
                Json.Prop(sb, "of", of ?? "", true);
                Json.Prop(sb, "theirs", v.Theirs ? "1" : "0", true);
                Json.Prop(sb, "saved", v.Saved ?? "", true);
                Json.PropNum(sb, "bytes", v.Bytes, true);
                Json.Prop(sb, "sha256", v.Sha ?? "", false);
                sb.Append('}'); n++;
            };
            var pick = (picked ?? new List<ProjectSheet>()).Where(x => x != null).ToList();
            using (var en = SheetFilesOf(pick).GetEnumerator())
                while (en.MoveNext())
                {
                    string sf = en.Current;
                    // The sheet file itself is recorded with an empty "of", which marks it as read
                    // directly and not through an xref.
                    add(VersionOf(sf, false), "");
                    var fa = SheetFiles.FactsOf(sf);
                    var seen = SheetFiles.ShownBy(fa, listed);
                    foreach (var seenRef in seen)
                    {
                        // A drawing from outside the project is recorded at the path its xref
                        // resolved to. A project drawing is recorded at its listed path.
                        string path = seenRef.Theirs ? seenRef.Xref.FoundPath : seenRef.Listed;
                        if (string.IsNullOrEmpty(path)) continue;
                        add(VersionOf(path, seenRef.Theirs), sf);
                    }
                    // Each sheet on this file gets its own cut, because sheets that share a file
                    // differ by layout and id.
                    foreach (var s in pick.FindAll(x => XrefPaths.SamePath(x.Path, sf)))
                        try { Db.SetSetting(CutKey + s.Id, CutJson(rev, fa, s.Layout, seen)); }
                        catch (Exception ex) { Fault.Note("IssueFiles.Record — the cut of " + s.Layout + " was not kept", ex); }
                }

            // Drawings picked directly, not as sheets: the cut of their own layout, kept the same way.
            foreach (var s in pick.FindAll(x => !string.IsNullOrEmpty(x.Path) && !DrawingRole.IsSheet(x.Path)))
                try
                {
                    var fa = SheetFiles.FactsOf(s.Path);
                    List<ViewFrame> fr;
                    // A drawing without that layout or without viewport frames has no cut, so it
                    // is skipped and no empty record is left in its place.
                    if (fa == null || string.IsNullOrEmpty(s.Layout) || !fa.LayoutFrames.TryGetValue(s.Layout, out fr) || fr.Count == 0) continue;
                    Db.SetSetting(CutKey + s.Id, ItemsJson(rev, OwnCutItems(fa, s.Path, s.Layout,
                        p => Db.GetDrawingCounts(p))));
                }
                catch (Exception ex) { Fault.Note("IssueFiles.Record — the own cut of " + s.Layout + " was not kept", ex); }

            sb.Append("]}");
            // No record is written when nothing was read, so Showed returns an empty list for that
            // revision and nothing older is overwritten with an empty one.
            if (n > 0)
                try { Db.SetSetting(FilesKey + revisionId, sb.ToString()); }
                catch (Exception ex) { Fault.Note("IssueFiles.Record — what the issue showed was not kept", ex); }
            return n;
        }

        /// <summary>
        /// The cut a sheet had, kept with its issue record: the name of every item cut to
        /// it, with its handles, as they were when the set went out.
        /// </summary>
        private static string CutJson(string rev, DrawingFacts facts, string layout, List<SheetFiles.Shown> shown)
        {
            return ItemsJson(rev, InCutItems(facts, layout, shown, p => Db.GetDrawingCounts(p)));
        }

        /// <summary>Written by hand.</summary>
        public static string ItemsJson(string rev, Dictionary<string, List<string[]>> items)
        {
            var sb = new StringBuilder();
            sb.Append("{\"rev\":"); Json.Str(sb, rev ?? ""); sb.Append(",\"cut\":[");
            int n = 0;
            foreach (var kv in items ?? new Dictionary<string, List<string[]>>())
            {
                if (n++ > 0) sb.Append(',');
                sb.Append('{'); Json.Prop(sb, "path", kv.Key, true);
                Json.Prop(sb, "handles", Joined(kv.Value), true);
                Json.Str(sb, "items"); sb.Append(":[");
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('{');
                    Json.Prop(sb, "name", kv.Value[i][0], true);
                    Json.Prop(sb, "handles", kv.Value[i][1], false);
                    sb.Append('}');
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static string Joined(List<string[]> items)
        {
            var l = new List<string>();
            // Handles are space separated and sorted without regard to case, so two cuts with the
            // same handles join to the same string whatever order their items came in.
            foreach (var it in items) l.AddRange((it[1] ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            l.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(" ", l.ToArray());
        }

        /// <summary>
        /// The cut of each drawing placed on a sheet, as {name, handles}: the xref's rows
        /// inside the layout's viewport frames.
        /// </summary>
        public static Dictionary<string, List<string[]>> InCutItems(DrawingFacts facts, string layout, List<SheetFiles.Shown> shown,
            Func<string, List<DrawingCountRow>> countsOf)
        {
            var result = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
            if (facts == null || shown == null) return result;
            List<ViewFrame> frames;
            if (string.IsNullOrEmpty(layout) || !facts.LayoutFrames.TryGetValue(layout, out frames) || frames.Count == 0) return result;
            foreach (var v in shown)
            {
                // Drawings from outside the project have no counts in the database, so they are
                // left out of the cut, and so is a shown drawing without an xref to place it.
                if (v.Theirs || v.Xref == null) continue;
                List<DrawingCountRow> rows;
                // Counts that fail to load or come back null are treated as no rows. The drawing
                // is then kept with an empty item list rather than dropped.
                try { rows = countsOf(v.Listed) ?? new List<DrawingCountRow>(); }
                catch { rows = new List<DrawingCountRow>(); }
                int gone;
                var cut = XrefPaths.CutRows(rows, frames, v.Xref, out gone);
                var items = new List<string[]>();
                foreach (var r in cut) items.Add(new[] { r.Name ?? r.ItemKey ?? "", r.Handles ?? "" });
                result[v.Listed] = items;
            }
            return result;
        }

        /// <summary>The same cut, handles only, joined per drawing.</summary>
        public static Dictionary<string, string> InCut(DrawingFacts facts, string layout, List<SheetFiles.Shown> shown,
            Func<string, List<DrawingCountRow>> countsOf)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in InCutItems(facts, layout, shown, countsOf))
                result[kv.Key] = Joined(kv.Value);
            return result;
        }

        /// <summary>
        /// What a drawing's own layout cut contained: its rows inside that layout's
        /// viewport frames, kept under the drawing's path.
        /// </summary>
        public static Dictionary<string, List<string[]>> OwnCutItems(DrawingFacts facts, string path, string layout,
            Func<string, List<DrawingCountRow>> countsOf)
        {
            var result = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
            if (facts == null || string.IsNullOrEmpty(path) || countsOf == null) return result;
            List<ViewFrame> frames;
            if (string.IsNullOrEmpty(layout) || !facts.LayoutFrames.TryGetValue(layout, out frames) || frames.Count == 0) return result;
            List<DrawingCountRow> rows;
            try { rows = countsOf(path) ?? new List<DrawingCountRow>(); }
            catch { rows = new List<DrawingCountRow>(); }
            int gone;
            // A null xref means the rows are cut in the drawing's own coordinates and no xref
            // placement is applied.
            var cut = XrefPaths.CutRows(rows, frames, null, out gone);
            var items = new List<string[]>();
            foreach (var r in cut) items.Add(new[] { r.Name ?? r.ItemKey ?? "", r.Handles ?? "" });
            result[path] = items;
            return result;
        }

        /// <summary>A line that says what changed inside a cut between two records — per item
        /// name, handles added or gone, and a count of handles that moved — or "" when nothing
        /// inside it changed.</summary>
        public static string ChangeLine(List<string[]> then, List<string[]> now, string file, string savedBy, DateTime? saved, string sheet)
        {
            var thenItems = new Dictionary<string, Dictionary<string, double[]>>(StringComparer.OrdinalIgnoreCase);
            var nowItems = new Dictionary<string, Dictionary<string, double[]>>(StringComparer.OrdinalIgnoreCase);
            Action<List<string[]>, Dictionary<string, Dictionary<string, double[]>>> fill = (l, d) =>
            {
                foreach (var it in l ?? new List<string[]>())
                {
                    string key = it[0] ?? "";
                    Dictionary<string, double[]> per;
                    if (!d.TryGetValue(key, out per)) d[key] = per = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in XrefPaths.Positions(it[1]))
                        per[h.Key] = h.Value;
                }
            };
            fill(then, thenItems);
            fill(now, nowItems);
            // A handle moved inside the cut: same name and handle, new position. Tolerance is
            // a small fraction of the recorded size, never less than 0.001.
            var names = new List<string>();
            int moved = 0;
            var all = new List<string>(thenItems.Keys);
            foreach (var f in nowItems.Keys) if (!thenItems.ContainsKey(f)) all.Add(f);
            foreach (var f in all)
            {
                Dictionary<string, double[]> th, no;
                thenItems.TryGetValue(f, out th);
                nowItems.TryGetValue(f, out no);
                th = th ?? new Dictionary<string, double[]>();
                no = no ?? new Dictionary<string, double[]>();
                int added = no.Keys.Count(h => !th.ContainsKey(h));
                int gone = th.Keys.Count(h => !no.ContainsKey(h));
                if (added > 0) names.Add("+" + added + " " + f);
                if (gone > 0) names.Add("−" + gone + " " + f);
                foreach (var kv in th)
                {
                    double[] p;
                    // A handle on only one side was already counted as added or gone above, so
                    // only handles present in both records are checked for movement here.
                    if (kv.Value == null || !no.TryGetValue(kv.Key, out p) || p == null) continue;
                    // Index 2 is the recorded size of the handle; the tolerance is 1% of it with a
                    // floor of 0.001. For example a size of 5.0 gives 0.05, and a size of 0.02
                    // gives 0.0002, which is raised to 0.001.
                    double tol = Math.Max(0.001, kv.Value[2] * 0.01);
                    if (Math.Abs(kv.Value[0] - p[0]) > tol || Math.Abs(kv.Value[1] - p[1]) > tol) moved++;
                }
            }
            if (moved > 0) names.Add(moved + " moved");
            // "" tells the caller that nothing inside the cut changed.
            if (names.Count == 0) return "";
            string b1 = (savedBy ?? "").Trim();
            return (file ?? "a work file") + " saved" + (b1.Length > 0 ? " by " + b1 : "")
                + (saved.HasValue ? " " + saved.Value.ToString(saved.Value.Date == DateTime.Today ? "HH:mm" : "d MMM HH:mm", CultureInfo.InvariantCulture) : "")
                + " · " + string.Join(" · ", names.Take(4).ToArray()) + (names.Count > 4 ? " · +" + (names.Count - 4) + " more" : "")
                + " inside " + (string.IsNullOrEmpty(sheet) ? "the sheet" : sheet) + "'s cut";
        }

        /// <summary>What a sheet's issue showed that its cut no longer shows — a human line for
        /// "what's changed since the set went out", comparing the stored cut with the one the
        /// drawings give now. Null when nothing was recorded, "" when nothing changed.</summary>
        public static string ChangedInCut(ProjectSheet s)
        {
            // Null means nothing can be compared, which the callers tell apart from "" for no
            // change.
            if (s == null || string.IsNullOrEmpty(s.Id) || string.IsNullOrEmpty(s.Path)) return null;
            string json;
            try { json = Db.GetSetting(CutKey + s.Id); }
            catch { return null; }
            if (string.IsNullOrEmpty(json)) return null;
            var then = ReadCut(json);
            var thenItems = ReadCutItems(json);
            var facts = SheetFiles.FactsOf(s.Path);
            // Without current facts for the sheet no comparison can be made, so this is treated as
            // nothing recorded.
            if (facts == null) return null;
            var nowItems = DrawingRole.IsSheet(s.Path)
                ? InCutItems(facts, s.Layout, SheetFiles.ShownBy(facts, Listed()), p => Db.GetDrawingCounts(p))
                : OwnCutItems(facts, s.Path, s.Layout, p => Db.GetDrawingCounts(p));
            var now = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in nowItems) now[kv.Key] = Joined(kv.Value);
            string file = Differs(then, now);
            if (string.IsNullOrEmpty(file)) return file;
            string path = null;
            // The file name alone is matched back to a full path. Matches from the current cut are
            // taken last, so they win over the stored ones, and if two paths share a file name the
            // last one seen is used.
            foreach (var k in then.Keys) if (Path.GetFileNameWithoutExtension(k) == file) path = k;
            foreach (var k in now.Keys) if (Path.GetFileNameWithoutExtension(k) == file) path = k;
            string savedBy = null;
            DateTime? saved = null;
            try
            {
                if (path != null)
                {
                    var f = SheetFiles.FactsOf(path);
                    if (f != null) savedBy = f.SavedBy;
                    saved = File.GetLastWriteTime(path);
                }
            }
            catch { }
            List<string[]> was, isNow;
            thenItems.TryGetValue(path ?? "", out was);
            nowItems.TryGetValue(path ?? "", out isNow);
            string sheet = string.IsNullOrWhiteSpace(s.Number) ? s.Layout : s.Number;
            // No stored items for this drawing means an older record kept only joined handles, so
            // no per-name detail can be given.
            string line = was != null ? ChangeLine(was, isNow, file, savedBy, saved, sheet) : "";
            // Differs found a change that ChangeLine did not report, for instance a record with no
            // items, so a generic line is returned. A change in the files means this never returns
            // "".
            if (line.Length <= 0)
                return file + " saved" + (string.IsNullOrEmpty(savedBy) ? "" : " by " + savedBy) + " · a change inside " + sheet + "'s cut";
            return line;
        }

        /// <summary>A kept cut's items per drawing, as {name, handles}.</summary>
        public static Dictionary<string, List<string[]>> ReadCutItems(string json)
        {
            var result = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var root = Json.Parse(json);
                var cut = root == null ? null : root["cut"];
                if (cut != null && cut.Items != null)
                    foreach (var e in cut.Items)
                    {
                        string path = e["path"] == null ? null : e["path"].AsString;
                        var items = e["items"];
                        // Entries with no path or no items array are skipped instead of failing
                        // the whole read.
                        if (string.IsNullOrEmpty(path) || items == null || items.Items == null) continue;
                        var list = new List<string[]>();
                        foreach (var it in items.Items)
                            list.Add(new[] { it["name"] == null ? "" : it["name"].AsString, it["handles"] == null ? "" : it["handles"].AsString });
                        result[path] = list;
                    }
            }
            catch { }
            return result;
        }

        public static string ForSince(ProjectSheet s)
        {
            if (s == null) return null;
            return ChangedInCut(s);
        }

        /// <summary>The first drawing (by file name) whose handles differ between two cuts —
        /// added, gone or moved — or "" when they agree.</summary>
        public static string Differs(Dictionary<string, string> then, Dictionary<string, string> now)
        {
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in then.Keys) all.Add(k);
            foreach (var k in now.Keys) all.Add(k);
            foreach (var f in all)
            {
                string th, no;
                then.TryGetValue(f, out th);
                now.TryGetValue(f, out no);
                var a = XrefPaths.Positions(th);
                var b = XrefPaths.Positions(no);
                // A differing handle count is enough to name the drawing without comparing
                // positions. Because the drawings are a hash set, which drawing counts as first is
                // not fixed when several differ.
                if (a.Count != b.Count) return Path.GetFileNameWithoutExtension(f);
                foreach (var kv in a)
                {
                    double[] p;
                    if (!b.TryGetValue(kv.Key, out p)) return Path.GetFileNameWithoutExtension(f);
                    if (kv.Value == null || p == null) continue;
                    double tol = Math.Max(0.001, kv.Value[2] * 0.01);
                    if (Math.Abs(kv.Value[0] - p[0]) > tol || Math.Abs(kv.Value[1] - p[1]) > tol)
                        return Path.GetFileNameWithoutExtension(f);
                }
            }
            return "";
        }

        /// <summary>A kept cut's handles per drawing.</summary>
        public static Dictionary<string, string> ReadCut(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var root = Json.Parse(json);
                var cut = root == null ? null : root["cut"];
                if (cut != null && cut.Items != null)
                    foreach (var e in cut.Items)
                    {
                        string path = e["path"] == null ? null : e["path"].AsString;
                        if (string.IsNullOrEmpty(path)) continue;
                        // A missing handles value reads as "", so that drawing compares as having
                        // no handles.
                        result[path] = e["handles"] != null ? e["handles"].AsString ?? "" : "";
                    }
            }
            catch { }
            return result;
        }

        /// <summary>The files a revision's record holds.</summary>
        public static List<Version> Showed(string revisionId)
        {
            var list = new List<Version>();
            try
            {
                // A missing setting is parsed as "", which the catch turns into an empty list.
                var root = Json.Parse(Db.GetSetting(FilesKey + revisionId) ?? "");
                var files = root == null ? null : root["files"];
                if (files != null && files.Items != null)
                    foreach (var e in files.Items)
                        list.Add(new Version
                        {
                            Path = e["path"] == null ? "" : e["path"].AsString,
                            Theirs = e["theirs"] != null && e["theirs"].AsString == "1",
                            Saved = e["saved"] == null ? "" : e["saved"].AsString,
                            Bytes = e["bytes"] == null ? 0L : e["bytes"].AsLong,
                            Sha = e["sha256"] == null ? "" : e["sha256"].AsString
                        });
            }
            catch { }
            return list;
        }
    }
}
