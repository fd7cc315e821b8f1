using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The project's counts. Three seams, each with a plain default: the count rows, the bill rows, and whether
    /// this PC's counts belong to the job.
    /// </summary>
    public static class JobCount
    {
        /// <summary>The count when one has been provided: the job's registered counts.</summary>
        public static System.Func<System.Collections.Generic.List<CountRow>> RowsProvider;
        /// <summary>The Count Totals card's bill rows when a provider gives them; null from the provider falls back to the register.</summary>
        public static System.Func<System.Collections.Generic.List<CountRow>> BillRowsProvider;
        /// <summary>The question every job write gate asks: whether this PC's counts belong to the job. Default: a project
        /// is open and it registers drawings.</summary>
        public static System.Func<bool> AuthorityProvider;

        /// <summary>The rows the Count Totals card bills: the provider's when it has any, else the registered counts,
        /// else Rows().</summary>
        public static List<CountRow> BillRows()
        {
            // A provider that throws or returns null falls through to the register; an empty list
            // from it is still used as is.
            try { if (BillRowsProvider != null) { List<CountRow> p = BillRowsProvider(); if (p != null) return p; } } catch { }
            List<CountRow> mine = RegisterRows();
            // When the register gives nothing, Rows() is tried next, and it may ask RowsProvider.
            return mine != null ? mine : Rows();
        }
        /// <summary>True when the counts this host computes from belong to the JOB - a project is open and it registers drawings.</summary>
        public static bool IsJobUniverse
        {
            get
            {
                try
                {
                    // A set AuthorityProvider decides alone, and the register is not consulted.
                    if (AuthorityProvider != null) return AuthorityProvider();
                    Project p = Db.GetCurrentProject();
                    // The open project must also have at least one registered drawing; any
                    // exception counts as not the job's.
                    return p != null && Db.GetProjectDrawings(p.Id).Count > 0;
                }
                catch { return false; }
            }
        }
        /// <summary>True when the project registers no drawings and the open drawing is foreign to it.
        /// Pure so the rule is tested.</summary>
        public static bool ForeignBlanksBill(int registeredDrawings, bool activeIsForeign)
        {
            // Both must hold: when the project registers even one drawing, a foreign open drawing
            // does not blank the bill.
            return registeredDrawings == 0 && activeIsForeign;
        }
        /// <summary>True when the open drawing's seal names another project; without a seal, true when the register
        /// knows a project owning the drawing's path.</summary>
        public static bool ActiveDrawingIsForeign()
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                Project p = Db.GetCurrentProject();
                if (p == null) return false;
                string seal = null;
                try { seal = ProjectStamp.Read(doc.Database); } catch { }
                // A seal decides on its own, with an ordinal match against the project id; the
                // path is only looked at when there is no seal.
                if (!string.IsNullOrEmpty(seal)) return !string.Equals(seal, p.Id, StringComparison.Ordinal);
                string pathUp = "";
                try { pathUp = doc.Name ?? ""; } catch { }
                // An unnamed document cannot be matched against the register, so it is treated as
                // not foreign.
                if (pathUp.Length == 0) return false;
                try { return Db.ProjectOwningDrawing(pathUp, p.Id) != null; } catch { return false; }
            }
            catch { return false; }
        }
        /// <summary>The project's main totals for the count card: via the provider first, then every registered row.
        /// Null when no project or no registered drawing.</summary>
        public static System.Collections.Generic.List<CountRow> Rows()
        {
            // A provider that throws or returns null falls back to the register.
            try { if (RowsProvider != null) { System.Collections.Generic.List<CountRow> p = RowsProvider(); if (p != null) return p; } }
            catch { }
            return RegisterRows();
        }
        private static System.Collections.Generic.List<CountRow> RegisterRows()
        {
            try
            {
                Project p = Db.GetCurrentProject();
                if (p == null) return null;
                // No registered drawings gives null, not an empty list, so callers can tell "no
                // register" apart from "nothing placed".
                if (Db.GetProjectDrawings(p.Id).Count == 0) return null;
                System.Collections.Generic.List<BlockDef> blocks = Db.BlocksJobFirst();
                System.Collections.Generic.List<Category> cats = Db.GetCategoriesFlat();
                DrawingScanner.RescanResult rr;
                // The rescan result is thrown away; only the totals are returned.
                return DrawingScanner.ProjectTotals(p.Id, blocks, cats, out rr, false);
            }
            catch { return null; }
        }
        // The schedule's columns: every drawing a name appears in, with its quantity there. variantMatch answers
        // whether a variant key is one the row carries; a null variantMatch counts every version. The current
        // drawing is named Open and read live.
        public class PlacedFile
        {
            public string Path, File;
            public double Qty;
            public bool IsOpen;
        }

        public static List<PlacedFile> WherePlaced(string name, Func<string, bool> variantMatch)
        {
            // Without a key, rows are matched by name.
            return WherePlaced(name, null, variantMatch);
        }

        public static List<PlacedFile> WherePlaced(string name, string key, Func<string, bool> variantMatch)
        {
            List<PlacedFile> outFiles = new List<PlacedFile>();
            // With neither a name nor a key there is nothing to match, so an empty list comes
            // back.
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(key)) return outFiles;
            string cur = null;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // An unsaved drawing gets "", not null, so it is still left out below only when
                // its path matches exactly.
                if (doc != null) cur = DrawingPath.Saved(doc.Name) ?? "";
            }
            catch { }

            // The current drawing, live, so the schedule never shows this drawing behind after a delete.
            try
            {
                double openQty = 0.0;
                bool seen = false;
                foreach (CountRow r in LiveCount.Rows())
                {
                    if (r != null)
                    {
                        // With a key set, the live rows are matched by key only, and the name is
                        // ignored.
                        if (string.IsNullOrEmpty(key) ? string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase) : string.Equals(r.Key ?? "", key, StringComparison.OrdinalIgnoreCase))
                        {
                            if (variantMatch != null) { if (!variantMatch(CountEngine.VariantKey(r.Variant) ?? "")) continue; }
                            seen = true;
                            openQty += r.QtyValue;
                        }
                    }
                }
                // The open drawing is listed only when it has a matching row, so a zero quantity
                // can still appear when a row was seen.
                if (seen) outFiles.Add(new PlacedFile { Path = cur, IsOpen = true, Qty = openQty, File = cur == null ? "the open drawing" : Path.GetFileName(cur) });
            }
            catch (Exception e) { Fault.Note("JobCount.WherePlaced - the open drawing could not be asked", e); throw; }

            try
            {
                Dictionary<string, PlacedFile> byPath = new Dictionary<string, PlacedFile>(StringComparer.OrdinalIgnoreCase);
                foreach (DrawingCountRow d in Db.GetDrawingCounts(null))
                {
                    if (d == null || d.Path == null) continue;
                    // A stored row with no ItemId falls back to matching by name, even when a key
                    // was given.
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(d.ItemId)) { if (!string.Equals(d.ItemId, key, StringComparison.Ordinal)) continue; }
                    else if (!string.Equals(d.Name ?? "", name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (variantMatch != null) { if (!variantMatch(d.VariantKey ?? "")) continue; }
                    string full;
                    try { full = Path.GetFullPath(d.Path); } catch { full = d.Path; }
                    // The stored rows for the open drawing are skipped, because its live figure
                    // above replaces them.
                    if (cur != null && string.Equals(full, cur, StringComparison.OrdinalIgnoreCase)) continue;
                    PlacedFile pf;
                    // Rows are merged per full path, ignoring case, and the list keeps the order
                    // in which each drawing was first seen.
                    if (!byPath.TryGetValue(full, out pf)) { pf = new PlacedFile { Path = full, File = Path.GetFileName(full) }; byPath[full] = pf; outFiles.Add(pf); }
                    // A positive count is used first, then area to 2 places, then length to 1
                    // place, each in the drawing's own units.
                    pf.Qty += d.Qty > 0 ? d.Qty : (d.AreaM2 > 0.0 ? BillUnits.ToRead(d.AreaM2, BillUnits.UnitOfPath(d.Path), 2) : BillUnits.ToRead(d.LenM, BillUnits.UnitOfPath(d.Path), 1));
                }
            }
            catch (Exception e) { Fault.Note("JobCount.WherePlaced - the stored counts could not be read", e); throw; }
            return outFiles;
        }

        // Every item key the project carries: the register's rows and what the open model holds.
        public static HashSet<string> KeysInJob()
        {
            HashSet<string> outKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (Perf.Scope scope = Perf.Watch("project placed-names"))
            {
                Stopwatch sw = Stopwatch.StartNew();
                List<CountRow> r = Rows();
                long lRows = sw.ElapsedMilliseconds;
                if (r != null)
                {
                    foreach (CountRow x in r) if (x != null && !string.IsNullOrEmpty(x.Key)) outKeys.Add(x.Key);
                }
                sw.Restart();
                try
                {
                    // A model walk that fails leaves just the register's keys.
                    foreach (string k in CountEngine.KeysInModel()) outKeys.Add(k);
                }
                catch { }
                scope.Items = outKeys.Count;
                // The two timings are measured separately, because sw is restarted between the
                // steps.
                scope.Note = "register rows " + lRows + " ms · model walk " + sw.ElapsedMilliseconds + " ms";
            }
            return outKeys;
        }
    }
}
