using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Sheet files and the work files their xrefs point at: what each sheet
    /// shows, which work files it waits for, and the health report's rows
    /// about them. A file's facts are read by the drawing reader and kept
    /// against its size and write time, so a file that has not changed since
    /// is not read again.
    /// </summary>
    public static class SheetFiles
    {
        public const string Producer = "sheetfiles";
        public const string KeyMissing = "sheetfiles:missing:";
        public const string KeyOpen = "sheetfiles:open:";
        public const string KeyFull = "sheetfiles:full:";
        public const string KeyNoSheet = "sheetfiles:nosheet:";
        public const string KeyEnlarge = "sheetfiles:enlarge:";
        public const string DoorRelative = "sheetfiles:relative:";
        public const string DoorFind = "sheetfiles:find:";
        public const string DoorOpen = "watch:";
        public const string OffListWord = "Take It Off the List";
        public const string DoorOffList = "sheetfiles:offlist:";

        // One cached facts per file, keyed by the thing that changes when the
        // file does: size and write time. A file open here is always read
        // again and never cached.
        static readonly Dictionary<string, System.Collections.Generic.KeyValuePair<string, DrawingFacts>> _cache
            = new Dictionary<string, System.Collections.Generic.KeyValuePair<string, DrawingFacts>>(StringComparer.OrdinalIgnoreCase);
        static readonly object Gate = new object();

        public static DrawingFacts FactsOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string version = null;
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return null;
                // The version string joins size and write ticks, e.g. 20480 bytes at ticks
                // 638000000000000000 gives "20480|638000000000000000"; a change to either makes
                // the cached entry miss.
                version = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch { return null; }
            bool open = false;
            // A failure asking whether the file is open counts as not open, so the cache is still
            // consulted.
            try { open = DrawingFactsReader.OpenDocFor(path) != null; } catch { open = false; }
            if (!open)
            {
                lock (Gate)
                {
                    System.Collections.Generic.KeyValuePair<string, DrawingFacts> hit;
                    // A hit counts only when the stored version equals the current one; an entry
                    // under an older version is ignored and overwritten after the next read.
                    if (_cache.TryGetValue(path, out hit) && hit.Key == version) return hit.Value;
                }
            }
            DrawingFacts f;
            try { f = DrawingFactsReader.Read(path); }
            catch (Exception ex) { Fault.Note("SheetFiles.FactsOf — " + Path.GetFileName(path), ex); return null; }
            // Kept only when the file was not open here at the time — the copy
            // of a file that is open here is the edit-in-progress.
            if (!open && f != null && f.Error == null) lock (Gate) _cache[path] = new System.Collections.Generic.KeyValuePair<string, DrawingFacts>(version, f);
            return f;
        }

        /// <summary>
        /// Drops the cached facts of a path whose file just changed, so the
        /// next read goes to the file itself.
        /// </summary>
        public static void Forget(string path)
        {
            if (path == null) return;
            lock (Gate) _cache.Remove(path);
        }

        /// <summary>Each xref paired with the work file the sheet lists for it — or
        /// none: a found file the list has no line for, or one it could have none
        /// for.</summary>
        public static List<Shown> ShownBy(DrawingFacts facts, IEnumerable<string> listed)
        {
            var outs = new List<Shown>();
            if (facts == null || facts.Xrefs == null) return outs;
            var paths = listed == null ? new List<string>() : listed.Where(s => !string.IsNullOrEmpty(s)).ToList();
            foreach (XrefFact x in facts.Xrefs)
            {
                if (x == null) continue;
                string l = null;
                // A found xref is matched by its resolved path first; only when no listed path is
                // the same file does the name match below run.
                if (x.Found) l = paths.FirstOrDefault(p => XrefPaths.SamePath(p, x.FoundPath));
                if (l == null)
                {
                    // Not found at its path, or found elsewhere: the listed
                    // file of the same name is still the one it means.
                    string nm = Path.GetFileNameWithoutExtension(x.SavedPath ?? "") ?? "";
                    // The name match tries the saved path's file name, then the xref's own name,
                    // taking the first listed path either matches.
                    l = paths.FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), nm, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileNameWithoutExtension(p), x.Name ?? "", StringComparison.OrdinalIgnoreCase));
                }
                outs.Add(new Shown { Xref = x, Listed = l });
            }
            return outs;
        }

        /// <summary>The path of a sheet's first listed work file that is not
        /// itself a sheet.</summary>
        public static string FirstWorkFile(string sheetPath, IEnumerable<string> listed)
        {
            DrawingFacts f = FactsOf(sheetPath);
            foreach (Shown s in ShownBy(f, listed))
                if (!s.Theirs && !DrawingRole.IsSheet(s.Listed)) return s.Listed;
            return null;
        }

        static string Nm(string p) { return Path.GetFileNameWithoutExtension(p ?? "") ?? ""; }

        /// <summary>
        /// The sheet-file problems of this project as the health report's
        /// rows: missing xrefs, work files a sheet waits for, xrefs attached by
        /// a full path, enlargements, and listed drawings no sheet shows.
        /// </summary>
        public static List<Problem> Rows(IList<SheetIn> sheets, IList<WorkIn> works)
        {
            var rows = new List<Problem>();
            if (sheets == null || sheets.Count == 0) return rows;
            var byPath = new Dictionary<string, WorkIn>(StringComparer.OrdinalIgnoreCase);
            if (works != null) foreach (WorkIn w in works) if (w != null && w.Path != null) byPath[w.Path] = w;

            // The waiting sheets are gathered per work file first, so that one
            // row can list every sheet that waits for it.
            var waitersFor = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            // Every listed work file some sheet shows — known only once every
            // sheet's shows are gathered.
            var onSheet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SheetIn s in sheets)
            {
                if (s == null || s.Path == null) continue;
                string sheetName = Nm(s.Path);
                // Gathered before any row is written, since the no-sheet row below needs the shows
                // of every sheet.
                foreach (Shown x in s.Shows) if (!x.Theirs) onSheet.Add(x.Listed);
                var missing = s.Shows.Where(x => x.Xref != null && !x.Xref.Found).ToList();
                if (missing.Count > 0)
                {
                    XrefFact first = missing[0].Xref;
                    var r = Row(KeyMissing + s.Path.ToLowerInvariant(), "Find the Missing Xref", sheetName, s.Path);
                    r.BlocksIssue = true; r.Sev = Severity.Blocks; r.Rank = 5;
                    // One missing xref names its file and saved path; several give only the count,
                    // with each one in the lines.
                    r.Text = (missing.Count == 1 ? Path.GetFileName(first.SavedPath ?? first.Name) + " is"
                              : missing.Count.ToString() + " xrefs are")
                        + " not found where " + sheetName + " looks"
                        + (missing.Count == 1 ? " (" + first.SavedPath + ")" : "")
                        + ". The sheet would print with an empty viewport.";
                    r.Fix = r.FixWord = "Open & Find It…"; r.FixDoor = DoorFind + s.Path;
                    r.Lines = missing.Select(x => new ProblemLine { Text = x.Xref.Name, Detail = "not found · " + x.Xref.SavedPath }).ToList();
                    rows.Add(r);
                }
                foreach (Shown sh in s.Shows)
                {
                    // An unmatched path is the title block and a border, and
                    // nobody's work file to be waiting on.
                    if (sh.Theirs || !byPath.ContainsKey(sh.Listed)) continue;
                    WorkIn w = byPath[sh.Listed];
                    // A work file is waited on only when it has unsaved changes here or someone
                    // else holds it.
                    if (!w.OpenHereChanged && string.IsNullOrEmpty(w.HeldBy)) continue;
                    List<string> lst;
                    // Order keeps the first sheet's encounter order so the rows come out stable
                    // rather than in dictionary order.
                    if (!waitersFor.TryGetValue(w.Path, out lst)) { lst = new List<string>(); waitersFor[w.Path] = lst; order.Add(w.Path); }
                    // Each sheet appears once per work file even if it shows that file through
                    // several xrefs.
                    if (!lst.Exists(p => string.Equals(p, s.Path, StringComparison.OrdinalIgnoreCase))) lst.Add(s.Path);
                }
                var fullPath = s.Shows.Where(x => x.Xref != null && x.Xref.Found && x.Xref.FullPath).ToList();
                if (fullPath.Count > 0)
                {
                    var r = Row(KeyFull + s.Path.ToLowerInvariant(), "Make the Paths Relative", sheetName, s.Path);
                    r.Sev = Severity.Decide; r.Rank = 40;
                    r.Text = (fullPath.Count == 1 ? fullPath[0].Xref.Name + " is" : fullPath.Count.ToString() + " xrefs are")
                        + " attached by a full path (" + fullPath[0].Xref.SavedPath + "); on a PC where"
                        + " the server has another letter the sheet finds nothing.";
                    r.Fix = r.FixWord = "Open & Make Relative"; r.FixDoor = DoorRelative + s.Path;
                    r.Lines = fullPath.Select(x => new ProblemLine { Text = x.Xref.Name, Detail = x.Xref.SavedPath }).ToList();
                    rows.Add(r);
                }
                // A work file plotted at another drawing scale than the
                // viewport showing it — its tags and symbols are sized for one,
                // and an enlargement wants its own file. Quiet unless the
                // viewports and the work file can both say a scale.
                foreach (Shown sh in s.Shows)
                {
                    if (sh.Theirs || !byPath.ContainsKey(sh.Listed)) continue;
                    WorkIn w = byPath[sh.Listed];
                    if (w.PlotDen <= 0) continue;
                    foreach (double den in s.ViewportDens)
                    {
                        if (den <= 0) continue;
                        // Scales within 2% relative count as equal, e.g. a 1:98 viewport against a
                        // 1:100 file differs by 0.02 and is still reported, while 1:99 is not.
                        if (Math.Abs(den - w.PlotDen) / w.PlotDen < 0.02) continue;
                        var r = Row(KeyEnlarge + s.Path.ToLowerInvariant() + "|" + sh.Listed.ToLowerInvariant(),
                            "An Enlargement", sheetName, s.Path);
                        r.Sev = Severity.Know; r.Rank = 90;
                        // The text's 2.5 mm tag height scales by file scale over viewport scale: a
                        // 1:100 file in a 1:50 viewport prints at 2.5 × 100 / 50 = 5 mm.
                        double at = 2.5 * w.PlotDen / den;
                        r.Text = "shows " + Nm(sh.Listed) + " at 1:" + den.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                            + "; its tags are sized for 1:" + w.PlotDen.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                            + " and print at " + at.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm here. An enlargement"
                            + " wants its own work file, or its own words on this sheet's paper.";
                        rows.Add(r);
                        // One row per sheet and work file, even when several viewports disagree;
                        // the key carries both paths to keep it unique.
                        break;
                    }
                }
            }

            foreach (string wp in order)
            {
                WorkIn w = byPath[wp];
                List<string> waiting = waitersFor[wp];
                string title = WaitWords(waiting.Count);
                var r = Row(KeyOpen + wp.ToLowerInvariant(), SaveSubject(wp), title, wp);
                r.BlocksIssue = true; r.Sev = Severity.Blocks; r.Rank = 6;
                r.Text = (w.OpenHereChanged ? "open here with unsaved changes"
                          : w.HeldBy.Length > 0 && w.HeldBy != "?" ? w.HeldBy + " has it open"
                          : "another seat has it open")
                    + "; the issue records saved files only";
                // Bringing it forward is offered only when it is open here; otherwise the row has
                // no fix.
                if (w.OpenHere) { r.Fix = r.FixWord = "Bring It to the Front"; r.FixDoor = DoorOpen + w.Path; }
                r.Lines = waiting.Select(x => new ProblemLine { Text = Nm(x), Path = x, Detail = "waits for " + Nm(wp) }).ToList();
                rows.Add(r);
            }

            // Work files on the drawing list that no sheet shows: one row for
            // all of them, each line offering to show it or take it off the list.
            if (works != null)
            {
                // Work files marked OwnSheet are never reported, whether or not a sheet shows
                // them.
                var orphans = works.Where(w => w != null && w.Path != null && !w.OwnSheet && !onSheet.Contains(w.Path)).ToList();
                if (orphans.Count > 0)
                {
                    // All orphans share one fixed key, so the report holds at most one such row;
                    // its path is the first orphan's.
                    var r = Row(KeyNoSheet + "list", NoSheetSubject(orphans.Count), "", orphans[0].Path);
                    r.Sev = Severity.Know; r.Rank = 60;
                    r.Text = "nothing plots " + (orphans.Count == 1 ? "it" : "them")
                        + " · Make the Sheet Files, attach " + (orphans.Count == 1 ? "it" : "them")
                        + " to a sheet, or take " + (orphans.Count == 1 ? "it" : "them") + " off the list";
                    r.Go = "Show"; r.Door = DoorOpen + orphans[0].Path;
                    r.Lines = orphans.Select(w => new ProblemLine { Text = Nm(w.Path), Path = w.Path, Detail = w.Path, Word = "Show", Door = DoorOpen + w.Path,
                        Word2 = OffListWord, Door2 = DoorOffList + w.Path,
                        Tip2 = "Asks first · the project's drawing list forgets it; the file itself is not touched" }).ToList();
                    rows.Add(r);
                }
            }
            return rows;
        }

        /// <summary>The subject of the row for a work file sheets wait for:
        /// "Save" and the drawing's name in words.</summary>
        public static string SaveSubject(string workPath)
        {
            return "Save " + DrawingWords(Nm(workPath));
        }

        public static string WaitWords(int n)
        {
            return n == 1 ? "1 sheet waits for it" : n.ToString() + " sheets wait for it";
        }

        public static string NoSheetSubject(int n)
        {
            return n == 1 ? "1 Drawing on the List That No Sheet Shows" : n.ToString() + " Drawings on the List That No Sheet Shows";
        }

        /// <summary>A file's name as words: a hyphen after a short prefix
        /// holding a digit becomes a space ('400-02' becomes '400 02'), so
        /// 'Sheet-Line' is untouched; the result is title-cased.</summary>
        public static string DrawingWords(string name)
        {
            string n = (name ?? "").Trim();
            int d = n.IndexOf('-');
            // Only a hyphen in positions 1 to 6, with a digit before it and a non-space after it,
            // is replaced; "Sheet-Line" has no digit before its hyphen and is kept.
            if (d > 0 && d <= 6 && n.Substring(0, d).Any(char.IsDigit) && d + 1 < n.Length && n[d + 1] != ' ')
                n = n.Substring(0, d) + " " + n.Substring(d + 1);
            return SheetsHome.TitleCase(n);
        }

        /// <summary>
        /// The counts of the work files a sheet shows, each cut to the
        /// viewports of the given layout (or of every layout for none or
        /// 'Model'), merged by item and variant. The note says how many files
        /// were read, how many viewports cut them, and how many rows without
        /// a kept position were left out.
        /// </summary>
        public static List<LandscapeSuite.Data.DrawingCountRow> ThisSheetRows(DrawingFacts sheet, string layout,
            IEnumerable<string> listed, Func<string, List<LandscapeSuite.Data.DrawingCountRow>> countsOf, out string note)
        {
            note = "";
            var merged = new Dictionary<string, LandscapeSuite.Data.DrawingCountRow>(StringComparer.Ordinal);
            var order = new List<string>();
            if (sheet == null) { note = "the sheet file could not be read"; return new List<LandscapeSuite.Data.DrawingCountRow>(); }
            var frames = new List<ViewFrame>();
            // A named layout other than 'Model' takes only its own frames; an unknown layout name
            // yields none and the empty-frames note.
            if (!string.IsNullOrEmpty(layout) && !string.Equals(layout, "Model", StringComparison.OrdinalIgnoreCase))
            {
                List<ViewFrame> f;
                if (sheet.LayoutFrames.TryGetValue(layout, out f)) frames.AddRange(f);
            }
            else foreach (var kv in sheet.LayoutFrames) frames.AddRange(kv.Value);
            if (frames.Count == 0)
            {
                note = "no viewport on " + (string.IsNullOrEmpty(layout) ? "its layouts" : layout) + " shows the model";
                return new List<LandscapeSuite.Data.DrawingCountRow>();
            }
            int files = 0, droppedTotal = 0;
            foreach (Shown it in ShownBy(sheet, listed))
            {
                if (it.Theirs || it.Xref == null || countsOf == null) continue;
                List<LandscapeSuite.Data.DrawingCountRow> theirs;
                // A count source that throws or returns null counts as no rows, and the file still
                // counts as read.
                try { theirs = countsOf(it.Listed) ?? new List<LandscapeSuite.Data.DrawingCountRow>(); } catch { theirs = new List<LandscapeSuite.Data.DrawingCountRow>(); }
                int dropped; var cut = XrefPaths.CutRows(theirs, frames, it.Xref, out dropped);
                droppedTotal += dropped;
                files++;
                foreach (LandscapeSuite.Data.DrawingCountRow r in cut)
                {
                    // Rows merge on ItemId when set, else ItemKey, else Name, joined with
                    // VariantKey; an empty variant still keeps the separator.
                    string key = (!string.IsNullOrEmpty(r.ItemId) ? r.ItemId : r.ItemKey ?? r.Name ?? "") + "|" + r.VariantKey;
                    LandscapeSuite.Data.DrawingCountRow acc;
                    // The first row of a key is stored as is and later ones are added into it, so
                    // that row object from the count source is changed in place.
                    if (!merged.TryGetValue(key, out acc)) { merged[key] = r; order.Add(key); }
                    else { acc.Qty += r.Qty; acc.AreaM2 += r.AreaM2; acc.LenM += r.LenM; acc.Handles = (acc.Handles + " " + r.Handles).Trim(); }
                }
            }
            note = files.ToString() + " work file" + (files == 1 ? "" : "s") + " read, cut to "
                + frames.Count.ToString() + " viewport" + (frames.Count == 1 ? "" : "s")
                + (droppedTotal > 0 ? " · " + droppedTotal.ToString() + " without a kept position left out" : "");
            // Rows come back in the order their keys were first met.
            return order.Select(k => merged[k]).ToList();
        }

        static Problem Row(string key, string subject, string what, string path)
        {
            return new Problem { Producer = Producer, Family = "paper", Key = key,
                Sev = Severity.Decide, Rank = 50, Icon = "▭",
                Subject = subject, What = what, Path = path, Locates = Locates.File };
        }

        /// <summary>One sheet's xref as the sheet listed against it.</summary>
        public sealed class Shown
        {
            public XrefFact Xref;
            public string Listed;           // null — no work-file line: found but not listed, or a kind with no path
            public bool Theirs { get { return Listed == null; } }
            public string Name { get { return Listed == null ? (Xref == null ? "" : Xref.Name) : Path.GetFileNameWithoutExtension(Listed); } }
        }

        /// <summary>What is known of one sheet file.</summary>
        public sealed class SheetIn
        {
            public string Path;
            public List<Shown> Shows = new List<Shown>();
            public List<double> ViewportDens = new List<double>();
        }

        /// <summary>What is known of one work file.</summary>
        public sealed class WorkIn
        {
            public string Path;
            /// <summary>Open in this AutoCAD with unsaved changes.</summary>
            public bool OpenHereChanged;
            /// <summary>Open in this AutoCAD.</summary>
            public bool OpenHere;
            /// <summary>Whoever holds it, when it is open elsewhere.</summary>
            public string HeldBy;
            /// <summary>The file's own plot scale denominator; 0 when unknown.</summary>
            public double PlotDen;
            public bool OwnSheet;
        }
    }

    /// <summary>
    /// What a new sheet's layouts should become, when the ones it has already
    /// are not the set. A layout with a wanted name is kept; a wanted name it
    /// does not have is given to a layout not among those wanted by a rename
    /// rather than destroyed and remade; what still has no name is created or
    /// copied, and unwanted leftovers are erased.
    /// </summary>
    public static class SheetLayoutPlan
    {
        public enum Do { Keep, Rename, Create, CopyOf, Erase }

        public sealed class Step
        {
            public Do Act;
            public string From;        // the layout acted on
            public string Name;        // where it ends up
            public override string ToString()
            {
                return Act + (From != null ? " " + From : "") + (Name != null ? " → " + Name : "");
            }
        }

        /// <param name="existing">The new file's layouts, in tab order, 'Model' excluded.</param>
        /// <param name="want">The wanted sheets, in order.</param>
        /// <param name="fromTemplate">Additions copying the layout already there.</param>
        public static List<Step> For(IList<string> existing, IList<string> want, bool fromTemplate)
        {
            var plan = new List<Step>();
            var have = (existing ?? new List<string>()).Where(n => !string.IsNullOrEmpty(n)).ToList();
            var wanted = new List<string>();
            foreach (string w in want ?? new List<string>())
                if (!string.IsNullOrEmpty(w) && !wanted.Contains(w, StringComparer.OrdinalIgnoreCase)) wanted.Add(w);
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var remaining = new HashSet<string>(have, StringComparer.OrdinalIgnoreCase);
            string basis = null, basisIsTemplate = null;

            for (int i = 0; i < wanted.Count; i++)
            {
                string w = wanted[i];
                // A kept layout keeps its own spelling even when the wanted name differs in case.
                string same = have.FirstOrDefault(h => string.Equals(h, w, StringComparison.OrdinalIgnoreCase) && !taken.Contains(h));
                if (same != null)
                {
                    taken.Add(same);
                    plan.Add(new Step { Act = Do.Keep, From = same, Name = same });
                    // The first layout kept or named becomes the basis; with a template it is also
                    // what later additions copy.
                    if (basis == null) { basis = same; if (fromTemplate) basisIsTemplate = same; }
                    continue;
                }
                // From a template only its first layout is renamed, and only
                // into the first wanted sheet; the other additions copy it.
                string free = null;
                // Outside a template any unused layout that is not itself wanted can be renamed;
                // with a template only the first layout, and only for the first wanted name.
                if (!fromTemplate || (i == 0 && basis == null))
                    free = (fromTemplate ? (IEnumerable<string>)have.Take(1) : have)
                        .FirstOrDefault(h => !taken.Contains(h) && !wanted.Contains(h, StringComparer.OrdinalIgnoreCase));
                if (free != null)
                {
                    taken.Add(free); remaining.Remove(free); remaining.Add(w);
                    plan.Add(new Step { Act = Do.Rename, From = free, Name = w });
                    // The renamed template layout, under its new name, is what the copies below
                    // are made from.
                    if (fromTemplate && basis == null) basisIsTemplate = w;
                }
                else if (basisIsTemplate != null)
                {
                    remaining.Add(w);
                    plan.Add(new Step { Act = Do.CopyOf, From = basisIsTemplate, Name = w });
                }
                else
                {
                    remaining.Add(w);
                    plan.Add(new Step { Act = Do.Create, Name = w });
                }
                if (basis == null) basis = w;
            }

            // Layouts left over and not wanted are erased, outside a template,
            // as long as at least one layout remains.
            if (!fromTemplate)
            {
                // Erasing stops once one layout would be left, because a drawing must keep at
                // least one paper layout.
                int left = remaining.Count;
                foreach (string h in have)
                {
                    if (taken.Contains(h) || wanted.Contains(h, StringComparer.OrdinalIgnoreCase)) continue;
                    if (left <= 1) break;
                    plan.Add(new Step { Act = Do.Erase, From = h });
                    left--;
                }
            }
            return plan;
        }

        /// <summary>
        /// A paper space block name that is not taken: the first free one of
        /// *Paper_Space0, *Paper_Space1 and on, or a random suffix as a last resort.
        /// </summary>
        public static string FreePaperSpaceName(Func<string, bool> taken)
        {
            // Names are tried in order, e.g. *Paper_Space0 and *Paper_Space1 taken gives
            // *Paper_Space2; a null check treats every name as free.
            for (int i = 0; i < 100000; i++)
            {
                string name = "*Paper_Space" + i.ToString();
                if (taken == null || !taken(name)) return name;
            }
            // The suffix is the first 8 hex digits of a new GUID.
            return "*Paper_Space" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
