/*
 * Gathers the project's sheets into a list of entries and takes sheet pictures when a drawing is
 * saved. SheetCatalog.Entries caches the list that Build makes. It rebuilds when asked, when the
 * store's version or the current project changes, or after ten seconds. Build takes stored results
 * first, then the project's drawings not yet covered, from a kept result or else from the file's
 * facts, then filters the list through the sheet set and names the entries. SheetPicTake.Soon
 * queues Take at background priority, so pictures are drawn and stored after the caller returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Laying
{
    internal static class SheetCatalog
    {
        /// <summary>
        /// While _cache is null the first call always builds, whatever the other fields hold.
        /// </summary>
        static List<SheetEntry> _cache;
        static DateTime _at;
        static int _ver = -1;
        static string _pj = "";

        public static List<SheetEntry> Entries(bool fresh = false)
        {
            string pj = "";
            // A failing project lookup counts as no project (empty id), so the cache comparison
            // still works.
            try { pj = Db.CurrentProjectId() ?? ""; } catch { }
            int v = SheetStore.Version;
            // Example: a second call 4 seconds later with the same store version and project
            // returns the very same list object, not a copy.
            if (!fresh && _cache != null && v == _ver && pj == _pj && (DateTime.Now - _at).TotalSeconds < 10) return _cache;
            List<SheetEntry> list;
            try { list = Build(); }
            catch (System.Exception ex) { Fault.Note("SheetCatalog — the sheets were not gathered", ex); list = new List<SheetEntry>(); }
            _cache = list; _ver = v; _pj = pj; _at = DateTime.Now;
            return list;
        }

        public static List<string> ListedNow()
        {
            try {
                string pid = Db.CurrentProjectId();
                // Null means no project or an unreachable list, unlike an empty list for a project
                // without drawings; ListedSheetFile treats null as keeping the reading.
                if (string.IsNullOrEmpty(pid)) return null;
                var got = new List<string>();
                var all = Db.GetProjectDrawings(pid) ?? new List<ProjectDrawing>();
                foreach (var d in all) if (d != null && !string.IsNullOrEmpty(d.Path)) got.Add(d.Path);
                return got;
            }
            catch (System.Exception ex) { Fault.Note("SheetCatalog.ListedNow — the drawing list", ex); return null; }
        }

        public static bool ListedSheetFile(string path, ICollection<string> listed)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (listed == null) return true;                          // the register unreachable — the kept reading stands
            if (!DrawingPath.AnySame(listed, path)) return false;     // not in a set at all — the drawing is not a sheet
            // An error in the role lookup counts as not a sheet.
            try { return DrawingRole.IsSheet(path); }
            catch { return false; }
        }

        public static string ProjectName()
        {
            try { var pj = Db.GetCurrentProject(); return pj != null ? (pj.Name ?? "") : ""; }
            catch { return ""; }
        }

        static List<SheetEntry> Build()
        {
            var list = new List<SheetEntry>();
            var seen = new List<string>();

            // Every stored result is marked seen, even those skipped just below, so the second
            // pass never rereads those paths from their files.
            foreach (var kv in SheetStore.All())
            {
                if (kv.Value == null) continue;
                seen.Add(kv.Key);
                if (!SheetSet.HoldsSheets(kv.Key) || !kv.Value.HasInfo) continue;
                list.AddRange(SheetIndex.FromResult(kv.Key, kv.Value, SheetStore.AsOf(kv.Key), true));
            }

            var pj = Db.GetCurrentProject();
            // Without a current project only the stored results are returned, neither filtered by
            // the set nor named.
            if (pj == null) return list;
            var drawings = Db.GetProjectDrawings(pj.Id) ?? new List<ProjectDrawing>();
            var paths = new List<string>();
            foreach (var d in drawings) if (d != null && !string.IsNullOrEmpty(d.Path)) paths.Add(d.Path);
            string officeTitle = null;
            foreach (var d in drawings)
            {
                if (d == null || string.IsNullOrEmpty(d.Path) || DrawingPath.AnySame(seen, d.Path)) continue;
                if (!DrawingRole.IsSheet(d.Path)) continue;
                DateTime pictAt;
                // A kept result with info is used as it is, with its picture time; without one, a
                // drawing marked Missing is dropped.
                var kept = SheetStore.Kept(d.Path, out pictAt);
                if (kept != null && kept.HasInfo)
                {
                    list.AddRange(SheetIndex.FromResult(d.Path, kept, pictAt, false));
                    continue;
                }
                if (d.Missing) continue;
                var fx = SheetFiles.FactsOf(d.Path);
                if (fx == null || fx.Error != null) continue;
                // The office title-block name is looked up once, only when the first drawing needs
                // its file facts; null becomes empty so it is not asked again.
                if (officeTitle == null) officeTitle = SheetSet.OfficeTitleBlockName() ?? "";
                var sheetLays = new List<string>();
                foreach (var ln in (fx.Layouts ?? new List<string>()))
                    if (SheetSet.CarriesTitleBlock(ln, fx, officeTitle) != null) sheetLays.Add(ln);
                if (sheetLays.Count == 0) continue;
                var pdfHere = SheetFiles.ShownBy(fx, paths);
                var show = new List<string>();
                // Of the listed paths that show this file, only those not marked Theirs are kept.
                foreach (var sh in pdfHere) if (!sh.Theirs) show.Add(sh.Listed);
                // A layout missing from LayoutScales gets a null scale.
                list.AddRange(SheetIndex.FromFacts(d.Path, sheetLays, lay => fx.LayoutScales.TryGetValue(lay, out var sc) ? sc : null, show, kept, pictAt));
            }
            list = SheetIndex.InTheSet(list, Db.GetSheets(pj.Id) ?? new List<ProjectSheet>(), paths, DrawingRole.IsSheet);
            Name(pj, list);
            return list;
        }

        static void Name(Project pj, List<SheetEntry> o)
        {
            try
            {
                // The sheet set is read again here, and an empty set leaves the entries unnamed.
                var set = Db.GetSheets(pj.Id) ?? new List<ProjectSheet>();
                if (set.Count == 0) return;
                SheetSet.Ctx ctx = null;
                // Without a context, the number and the title fall back to the sheet's stored
                // fields.
                try { ctx = SheetSet.CtxFor(pj, set, null); } catch { }
                SheetIndex.Name(o, (file, lay) =>
                {
                    // Matches a sheet by the same file and a layout name compared trimmed and
                    // ignoring case; the first match wins, and no match returns null.
                    var s = set.FirstOrDefault(x => x != null && DrawingPath.Same(x.Path, file) && string.Equals((x.Layout ?? "").Trim(), (lay ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                    if (s == null) return null;
                    string n = "", ti = "";
                    try { n = ctx != null ? SheetSet.NumberFor(s, ctx) : ""; } catch { n = ""; }
                    // A blank or failed computed number falls back to the stored Number, then to
                    // empty; the title follows the same rule.
                    if (string.IsNullOrWhiteSpace(n)) n = s.Number ?? "";
                    try { ti = ctx != null ? SheetSet.TitleFor(s, ctx) : ""; } catch { ti = ""; }
                    if (string.IsNullOrWhiteSpace(ti)) ti = s.Title ?? "";
                    return new[] { n, ti };
                });
            }
            catch (System.Exception ex) { Fault.Note("SheetCatalog — the sheets' numbers were not read", ex); }
        }

        public static bool IsWork(string path, SheetRead read)
        {
            if (read == null || string.IsNullOrEmpty(path)) return false;
            bool dbAlive = false;
            try { dbAlive = !string.IsNullOrEmpty(Db.CurrentProjectId()); } catch { dbAlive = false; }
            // With a project open, the role register decides. Otherwise the drawing is work when
            // no layout in the read is flagged as a sheet, so an empty layout list counts as work.
            if (dbAlive) return !DrawingRole.IsSheet(path);
            return !System.Linq.Enumerable.Any(read.Layouts, l => l != null && l.IsSheet);
        }
    }

    internal static class SheetPicTake
    {
        public static void Soon(SheetRead read, string path)
        {
            if (read == null || string.IsNullOrEmpty(path)) return;
            try
            {
                // Take runs later at background priority on the calling thread's dispatcher, and
                // its count is discarded.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (System.Action)(() => Take(read, path)));
            }
            catch (System.Exception ex) { Fault.Note("SheetPicTake.Soon", ex); }
        }

        public static int Take(SheetRead read, string path)
        {
            int n = 0;
            try
            {
                var pj = LandscapeSuite.Data.Db.GetCurrentProject();
                if (pj == null || read == null) return 0;
                var sheets = SheetPictures.SheetsOf(read, path, LandscapeSuite.Data.Db.GetSheets(pj.Id));
                if (sheets.Count == 0) return 0;
                // The model index is built once and reused for every sheet; Plan also returns the
                // picture's width and height.
                var ix = SheetPictures.ModelIndex(read);
                foreach (var sk in sheets)
                {
                    int pw, ph;
                    var pic = SheetPictures.Plan(sk.Value, ix, 1280, out pw, out ph);
                    if (pic == null) continue;
                    var png = LandscapeSuite.UI.SheetPicImage.Png(pic, pw, ph);
                    // Only a successful Put counts toward n and is reported through Said; a null
                    // plan is skipped.
                    if (SheetPictures.Put(pj.Id, sk.Key.Id, png)) { n++; SheetPictures.Said(sk.Key.Id); }
                }
                // Example: three stored pictures log "3 sheet pictures", and one uses the
                // singular.
                if (n > 0) HatchTagLog.Line("sheets › " + n + " sheet picture" + (n == 1 ? "" : "s") + " taken at the save of " + System.IO.Path.GetFileName(path));
            }
            catch (System.Exception ex) { Fault.Note("SheetPicTake — the sheets' pictures were not taken at the save", ex); }
            // The count lives outside the try, so a failure partway through still returns the
            // pictures stored before it.
            return n;
        }
    }
}
