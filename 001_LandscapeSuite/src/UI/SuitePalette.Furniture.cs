using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite;
using LandscapeSuite.Data;
using LandscapeSuite.Core;
using WinForms = System.Windows.Forms;
using System.Windows.Media;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        // Furniture piece → the ONE size it stands for: the size whose key is the
        // ticked pick, else its only size. Null when that does not work out to
        // exactly one size.
        private static BlockSize FurnitureSizeFor(BlockDef d, string vk)
        {
            if (d == null) return null;
            try
            {
                var list = Db.GetBlockSizes(d.Id) ?? new List<BlockSize>();
                BlockSize sz = null;
                // The key is matched ignoring case. With no key, or no match, a piece with exactly
                // one size still resolves to it.
                if (!string.IsNullOrEmpty(vk))
                    sz = list.FirstOrDefault(x => string.Equals(FurnitureSizes.KeyOf(x), vk, StringComparison.OrdinalIgnoreCase));
                if (sz == null && list.Count == 1) sz = list[0];
                return sz;
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.FurnitureSizeFor — the sizes were not read", ex);
                return null;
            }
        }

        // The piece a replace run swaps IN: a copy of it carrying the symbol on
        // record, or none when that symbol is not a block. The light variant is
        // cleared: it is a different piece.
        private BlockDef FurnitureForReplace(BlockDef def)
        {
            if (def == null) return null;
            var match = def.ShallowCopy();
            // The library's own symbol first, else the piece's.
            string symId = def.SymbolId;
            try
            {
                // A symbol recorded by the library wins over the piece's own SymbolId. A failed
                // read keeps the piece's own.
                var jf = Db.BlockJobFirst(def.Id);
                if (jf != null && !string.IsNullOrEmpty(jf.SymbolId)) symId = jf.SymbolId;
            }
            catch (Exception ex) { Fault.Note("SuitePalette.FurnitureForReplace — the recorded symbol was not read", ex); }
            CategorySymbol sym = null;
            try { sym = string.IsNullOrEmpty(symId) ? null : Db.GetCategorySymbol(symId); }
            catch (Exception ex) { Fault.Note("SuitePalette.FurnitureForReplace — the symbol was not read", ex); }
            // Keep only a block symbol.
            match.SymbolId = FurnitureSizes.IsBlockSymbol(sym) ? sym.Id : null;
            match.PlacementLightVariantId = null;
            return match;
        }

        // The one size key THIS piece resolves to: its sizes LESS the ones taken
        // off (FurnitureList.Offered), read from the database. Null when the
        // resolution still has to ask for a pick.
        private string FurnitureKeyOrNone(BlockDef def)
        {
            List<BlockSize> sizes;
            try { sizes = Db.GetBlockSizes(def.Id) ?? new List<BlockSize>(); }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.FurnitureKeyOrNone — the sizes were not read; the piece as itself", ex);
                sizes = new List<BlockSize>();
            }
            // If the taken-off list cannot be read, every size stays offered.
            try { sizes = FurnitureList.Offered(sizes, Db.FurnitureSizesOff(def.Id)); }
            catch (Exception ex) { Fault.Note("SuitePalette.FurnitureKeyOrNone — the sizes taken off were not read", ex); }
            var choice = FurnitureSizes.Resolve(sizes, null, null);
            // Anything short of a pick request returns the key of the resolved size.
            return choice.Ask == FurnitureSizes.Ask.Pick ? null : FurnitureSizes.KeyOf(choice.Size);
        }

        // The interim span a placement is drawn at. The size is read from the
        // PIECE by key when it is the one that was opened, else its only size.
        // No key or no single size gives 0.
        private static double FurnitureSpanFor(BlockDef opened, string vk, BlockDef now)
        {
            if (now == null) return 0;
            // A variant without a symbol of its own is drawn as it is.
            if (string.IsNullOrEmpty(now.SymbolId) && now.MadeBlock != null) return 0;
            try
            {
                var list = Db.GetBlockSizes(now.Id) ?? new List<BlockSize>();
                BlockSize sz = null;
                // The key applies only when the piece now placed is the same one that was opened.
                // A swapped-in piece falls back to its only size.
                if (opened != null && now.Id == opened.Id && !string.IsNullOrEmpty(vk))
                    sz = list.FirstOrDefault(x => string.Equals(FurnitureSizes.KeyOf(x), vk, StringComparison.OrdinalIgnoreCase));
                if (sz == null && list.Count == 1) sz = list[0];
                return FurnitureSizes.InterimSpanMeters(sz);
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.FurnitureSpanFor — the sizes were not read; the block is drawn as it is", ex);
                return 0;
            }
        }

        // A planting callout's plant id and name, read back from the entity's own
        // LS_PLANT xdata, or false when it carries none. `name` falls back to the id
        // where the plant had no name on record.
        private static bool ReadPlantId(Autodesk.AutoCAD.DatabaseServices.Entity ent, out string id, out string name)
        {
            id = null; name = null;
            try
            {
                var raw = ent.GetXDataForApplication("LS_PLANT");
                if (raw == null) return false;
                var strs = new List<string>();
                var rbe = raw.GetEnumerator();
                while (rbe.MoveNext())
                {
                    var tv = rbe.Current;
                    // Only ASCII string values are collected. The first is the id and the second
                    // is the name, whatever other xdata sits between them.
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString) strs.Add(tv.Value as string);
                }
                if (strs.Count >= 1) id = strs[0];
                if (strs.Count >= 2) name = strs[1];
                if (string.IsNullOrEmpty(name)) name = id;
                return !string.IsNullOrEmpty(id);
            }
            catch { return false; }
        }

        // Metres per drawing unit, read from the drawing's units.
        private static double MetersPerUnit(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Example: a drawing in millimetres gives 1 mm per unit, so 0.001 m per unit.
            return ThumbnailService.MmPerUnitOf(db) / 1000.0;
        }

        // "Copy along path": place copies of a picked block along a second picked
        // guide path, both in the drawing.
        internal void CopyAlongPath_Click(object sender, RoutedEventArgs e)
        {
            if (LockedDoor("copy along path")) return;
            Log("copy along path › pick a block (first in chain), then the guide path…");
            int copies = LandscapeSuite.Drawing.BlockPlacer.CopyBlocksAlongPath();
            Log(copies > 0 ? "copy along path › " + copies + " copy(ies) placed." : "copy along path › nothing placed.");
        }

        // Hand the keyboard to the AutoCAD drawing, so the user does not have to
        // click the drawing after a palette click before keys do anything. Queued at
        // idle priority so the focus move runs AFTER the click's own handling.
        private void FocusDrawing()
        {
            // The drawing is focused first through the main window and then through its view. Each
            // step fails silently, so focus is only ever attempted.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { Autodesk.AutoCAD.Windows.Window mw = AcApp.MainWindow; if (mw != null) mw.Focus(); } catch { }
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[0]);
        }

        // Where else an item is already placed: "qty × in Drawing" for every open
        // or recorded drawing of the current project other than the one in front.
        // Returns null when the item is placed nowhere else.
        private string WhereElseIsItPlaced(string itemName)
        {
            return WhereElseIsItPlaced(new List<string> { itemName }, null);
        }
        private string WhereElseIsItPlaced(List<string> itemNames, string variantKey)
        {
            try
            {
                if (itemNames == null || itemNames.Count == 0) return null;
                // Blank names are dropped. If nothing is left to match, the answer is null.
                var keys = new HashSet<string>(itemNames.Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);
                if (keys.Count == 0) return null;
                var project = Db.GetCurrentProject();
                if (project == null) return null;
                // Open drawings' saved paths (their counts are live-scanned below),
                // so a drawing that is both open and recorded is never double counted.
                var openPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Document od in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    // An unsaved drawing has no saved path and adds nothing here.
                    try { var sv = Core.DrawingPath.Saved(od.Name); if (sv != null) openPaths.Add(sv); } catch { }
                }
                string subject = null;
                // subject stays null when there is no active document, and then no drawing is
                // skipped as the one in front.
                try { var md = AcApp.DocumentManager.MdiActiveDocument; if (md != null) subject = DrawingPath.Saved(md.Name) ?? ""; } catch { }
                var pathSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only drawings recorded for the current project are candidates among the stored
                // counts.
                foreach (var pd in Db.GetProjectDrawings(project.Id)) if (!string.IsNullOrEmpty(pd.Path)) pathSet.Add(pd.Path);
                var byPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Open drawings: live-scan each one under a read lock.
                foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    var pathOf = Core.DrawingPath.Saved(d.Name);
                    if (pathOf == null) continue;                                     // untitled
                    // The drawing in front is skipped, since the answer is about where ELSE the
                    // item sits. subject becomes "" when the front drawing has no saved path, and
                    // then no saved path equals it.
                    if (subject != null && string.Equals(pathOf, subject, StringComparison.OrdinalIgnoreCase)) continue;
                    int sum = 0;
                    try
                    {
                        using (Core.UndoGroup.ReadLock(d))
                        {
                            foreach (var r in CountEngine.ScanDatabase(d.Database, CountBlocks(), CountCats(), null, null))
                            {
                                bool match = keys.Contains(r.Key ?? "") || keys.Contains(r.Name ?? "");
                                if (!match) continue;
                                // The variant filter compares ordinally and case-sensitively,
                                // while item keys match ignoring case. A null variantKey means
                                // every variant counts.
                                if (variantKey != null && !string.Equals(CountEngine.VariantKey(r.Variant) ?? "", variantKey, StringComparison.Ordinal)) continue;
                                // A row with no positive quantity still counts as one placement,
                                // so an item that is present never sums to zero. The recorded rows
                                // below follow the same rule.
                                sum += r.Qty > 0 ? r.Qty : 1;
                            }
                        }
                    }
                    catch { }
                    if (sum > 0)
                    {
                        // The key is the document's name, falling back to its saved path.
                        byPath[d.Name ?? pathOf] = sum;
                    }
                }
                // Saved drawings: the project's own recorded counts, filtered to the
                // same item, skipping any path that is also open (live-scanned above).
                foreach (var row in Db.GetDrawingCounts(null))
                {
                    if (!pathSet.Contains(row.Path)) continue;
                    if (string.IsNullOrEmpty(row.ItemId) || !keys.Contains(row.ItemId))
                    {
                        if (!keys.Contains(row.Name ?? "")) continue;
                    }
                    if (variantKey != null && !string.Equals(row.VariantKey ?? "", variantKey, StringComparison.Ordinal)) continue;
                    // Recorded paths are normalised before the open and front-drawing checks,
                    // since openPaths and subject hold saved full paths and a relative or
                    // differently written path would otherwise slip through and be counted twice.
                    string norm; try { norm = Path.GetFullPath(row.Path); } catch { norm = row.Path; }
                    if (subject != null && string.Equals(norm, subject, StringComparison.OrdinalIgnoreCase)) continue;
                    if (openPaths.Contains(norm)) continue; // live-scanned above
                    // byPath is keyed by the raw recorded path here but by the document name for
                    // open drawings, so one drawing reached both ways gets two lines. The open
                    // check above is what keeps that from happening.
                    int cur; byPath.TryGetValue(row.Path, out cur);
                    byPath[row.Path] = cur + (row.Qty > 0 ? row.Qty : 1);
                }
                if (byPath.Count == 0) return null;
                var lines = new List<string>();
                foreach (var kv in byPath)
                {
                    string norm; try { norm = Path.GetFullPath(kv.Key); } catch { norm = kv.Key; }
                    // Each line is marked open or not open by checking its path against the open
                    // drawings' saved paths.
                    lines.Add("· " + kv.Value + " × in " + Path.GetFileName(kv.Key) + (openPaths.Contains(norm) ? "   (open — switch to it)" : "   (not open)"));
                }
                return string.Join("\n", lines.ToArray());
            }
            catch { return null; }
        }

        // Import plants from an xlsx workbook, then tell the user what happened.
        internal void ImportPlants_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", Title = "Pick the planting list workbook" };
            DialogStart.At(dlg, DialogStart.ProjectFolder() ?? DialogStart.LibraryRoot());
            if (ShowOwned(dlg) != true) { Log("import › cancelled."); return; }
            try
            {
                Log("import › reading " + Path.GetFileName(dlg.FileName) + "…");
                var res = PlantImporter.Run(dlg.FileName, m => Log(m));
                ReloadLibrary();
                Log("import › " + res.Plants + " plants across " + res.Sheets + " sheets (" + res.Added + " new, " + res.Updated + " updated) · " + res.Photos + " photos" +
                    (res.Flagged > 0 ? " · ⚠ " + res.Flagged + " flagged for review" : "") +
                    (res.ReportPath != null ? " · report: " + res.ReportPath : ""));
                // The report is opened only when something was flagged.
                if (res.Flagged > 0 && res.ReportPath != null) TryOpen(res.ReportPath);
            }
            catch (Exception ex) { Log("import › " + ex.Message); }
        }

        // Library refresh: registrations whose source file is gone, missing
        // thumbnails, duplicate registrations and orphan thumbnail files.
        internal void Refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // (1) Registered items whose source file is no longer where the library
                // expects it: ask whether to unregister them.
                var goneSrc = new List<KeyValuePair<BlockDef, string>>();
                foreach (var d in Db.BlocksJobFirst())
                {
                    string file = string.IsNullOrEmpty(d.SourceRelPath)
                        ? null
                        : Path.Combine(Db.LibraryRoot, d.SourceRelPath.Replace('/', '\\'));
                    if (file != null && !File.Exists(file)) goneSrc.Add(new KeyValuePair<BlockDef, string>(d, file));
                }
                int removed = 0, kept = 0;
                if (goneSrc.Count > 0)
                {
                    var lines = new List<string>();
                    // Only 12 items are listed, but Yes removes every entry in goneSrc.
                    foreach (var p in goneSrc.Take(12))
                        lines.Add("    " + p.Key.Name + "\n        " + p.Value);
                    if (goneSrc.Count > 12) lines.Add("    …and " + (goneSrc.Count - 12) + " more — all of them go if you answer Yes.");
                    bool many = goneSrc.Count > 1;
                    var ask = MessageBox.Show(
                        goneSrc.Count + " registered item" + (many ? "s' source files are" : "'s source file is") +
                        " not where the library expects " + (many ? "them" : "it") + ":\n\n" + string.Join("\n", lines.ToArray()) +
                        "\n\nYes = unregister " + (many ? "them" : "it") + " — the card, its data and its thumbnail go. Anything already placed in a drawing stays, but counts as unregistered.\n" +
                        "No  = keep " + (many ? "them" : "it") + " registered and carry on with the rest of the refresh\n" +
                        "Cancel = do nothing at all\n\nA file MOVED or renamed in Explorer is the usual cause. Put it back, or re-file it from inside the suite with ✎ Edit / properties…",
                        Brand.Product, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                    // Cancel returns before any thumbnail, duplicate or orphan work is done.
                    if (ask == MessageBoxResult.Cancel) { Log("refresh › cancelled — nothing was changed."); return; }
                    if (ask == MessageBoxResult.Yes)
                    {
                        foreach (var pr in goneSrc)
                        {
                            // The thumbnail is deleted before the registration goes. A failed file
                            // delete does not stop the unregister.
                            if (!string.IsNullOrEmpty(pr.Key.ThumbPath))
                                try { File.Delete(pr.Key.ThumbPath); } catch { }
                            Db.DeleteBlock(pr.Key.Id);
                            removed++;
                        }
                    }
                    else kept = goneSrc.Count;
                }

                // Thumbnail policy. Missing thumbnails (or missing HD snapshots) are
                // rendered; the whole library is re-rendered once while the keyed flag
                // is absent and the library has not been moved.
                var keyedFlag = Path.Combine(ThumbnailService.ThumbsDir, "thumbs-keyed.v1");
                // A library that has been moved never triggers the full re-render. The flag file
                // only marks that a pass has run, and its text is a timestamp.
                bool regenAll = string.IsNullOrEmpty(Db.LibraryMoved) && !File.Exists(keyedFlag);
                int rendered = 0;
                var methodCounts = new Dictionary<string, int>();
                foreach (var d in Db.BlocksJobFirst())
                {
                    bool hasThumb = !string.IsNullOrEmpty(d.ThumbPath) && File.Exists(d.ThumbPath);
                    // Without regenAll, an existing thumbnail is left as it is. With regenAll, a
                    // thumbnail that also has its HD snapshot is still skipped below, so only
                    // thumbnails missing an HD snapshot are re-rendered.
                    if (hasThumb && !regenAll) continue;
                    if (string.IsNullOrEmpty(d.SourceRelPath)) continue;
                    // An existing thumbnail without its HD snapshot comes through here too.
                    if (hasThumb && File.Exists(HdSnapshot.CachePath(d.Id))) continue;
                    string file = Path.Combine(Db.LibraryRoot, d.SourceRelPath.Replace('/', '\\'));
                    if (!File.Exists(file)) continue;
                    var best = ThumbnailService.GetBest(file, d.Id);
                    if (best == null) continue;
                    Db.SetBlockThumb(d.Id, best);
                    rendered++;
                    string m = ThumbnailService.LastMethod ?? "?";
                    int n0; methodCounts.TryGetValue(m, out n0); methodCounts[m] = n0 + 1;
                }
                // The flag is written after every pass, so a skipped file stays skipped
                // instead of re-rendering the whole library each time.
                try { Directory.CreateDirectory(ThumbnailService.ThumbsDir); File.WriteAllText(keyedFlag, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); } catch { }

                // The same source file registered twice: offer to delete the later
                // cards through the suite's one deletion path.
                var bySrc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var dupes = new List<BlockDef>();
                foreach (var d in Db.BlocksJobFirst())
                {
                    if (string.IsNullOrEmpty(d.SourceRelPath)) continue;
                    // The first card seen for a source path (job-first order) is kept, and every
                    // later one is a duplicate. Paths match ignoring case but are not normalised,
                    // so "/" and "\\" forms count as different.
                    if (bySrc.ContainsKey(d.SourceRelPath)) dupes.Add(d);
                    else bySrc[d.SourceRelPath] = d.Id;
                }
                int removedDupes = 0;
                if (dupes.Count > 0)
                {
                    var lines = new List<string>();
                    foreach (var d in dupes)
                    {
                        // The list is capped at 12 names plus a "more" line, so the dialog stays a
                        // readable size.
                        if (lines.Count == 12) { lines.Add("…and " + (dupes.Count - 12) + " more"); break; }
                        lines.Add("· " + (d.Name ?? "(unnamed)"));
                    }
                    if (Ask.Act(Resources, "Duplicate Registrations", "Delete " + dupes.Count + (dupes.Count == 1 ? " card that points" : " cards that point") + " at a source file another card already uses?",
                        string.Join("\n", lines.ToArray()) + "\n\n" +
                        "Each takes its spec fields, photos, sizes, hatch allocation and article codes with it, and every project's variants, build-ups and symbol choices for it.",
                        "Delete " + (dupes.Count == 1 ? "It" : "Them"), "Leave " + (dupes.Count == 1 ? "It" : "Them"),
                        "This cannot be undone."))
                    {
                        foreach (var d in dupes)
                        {
                            if (!string.IsNullOrEmpty(d.ThumbPath)) try { File.Delete(d.ThumbPath); } catch { }
                            Db.DeleteBlock(d.Id);
                            removedDupes++;
                        }
                    }
                    else Log("refresh › " + dupes.Count + " duplicate registration(s) left alone.");
                }
                if (removedDupes > 0) Log("refresh › removed " + removedDupes + " duplicate registration(s).");

                // (4) Orphan thumbnails: any png in the thumbs folder that no block,
                // symbol, callout block, laying pattern or finish points at. The overlay
                // files ovl*.png are never candidates.
                int cleaned = 0;
                try
                {
                    // Paths are stored as full paths ignoring case, so they can be compared with
                    // the files found on disk. A path that cannot be normalised is simply not
                    // protected.
                    var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Each block's thumbnail, HD snapshot and preview cache.
                    foreach (var d in Db.BlocksJobFirst())
                    {
                        if (!string.IsNullOrEmpty(d.ThumbPath)) { try { live.Add(Path.GetFullPath(d.ThumbPath)); } catch { } }
                        try
                        {
                            live.Add(Path.GetFullPath(HdSnapshot.CachePath(d.Id)));
                            // The HD snapshot and preview cache are kept for every block, whether
                            // or not those files exist.
                            live.Add(Path.GetFullPath(ThumbnailService.PreviewCachePath(d.Id)));
                        }
                        catch { }
                    }
                    foreach (var p in Db.GetAllSymbolThumbPaths()) { try { live.Add(Path.GetFullPath(p)); } catch { } }
                    foreach (var cb in Db.GetCalloutBlocks())
                        if (!string.IsNullOrEmpty(cb.ThumbPath)) { try { live.Add(Path.GetFullPath(cb.ThumbPath)); } catch { } }
                    foreach (var pth in Db.GetAllLayingPatternThumbPaths()) { try { live.Add(Path.GetFullPath(pth)); } catch { } }
                    foreach (var pth in Db.GetAllFinishThumbPaths()) { try { live.Add(Path.GetFullPath(pth)); } catch { } }
                    string thumbsDir = ThumbnailService.ThumbsDir;
                    if (Directory.Exists(thumbsDir))
                        foreach (var f in Directory.GetFiles(thumbsDir, "*.png"))
                        {
                            string nm = Path.GetFileName(f);
                            // Overlay files have no owner on record, so they are excluded by name
                            // rather than by lookup.
                            if (nm.StartsWith("ovl", StringComparison.OrdinalIgnoreCase)) continue;
                            if (!live.Contains(Path.GetFullPath(f)))
                                try { File.Delete(f); cleaned++; } catch { }
                        }
                }
                catch { }
                // Drop the unregistered placement previews and the remembered
                // thumbnail failures, so the next pass reads afresh.
                try { LandscapeSuite.Core.ScheduleBuilder.ClearUnregisteredPreviews(); } catch { }
                try { LandscapeSuite.Core.ThumbQueue.ForgetFailures(); } catch { }
                ReloadLibrary();
                Log("refresh › " +
                    (cleaned > 0 ? cleaned + " orphan thumb(s) cleaned · " : "") +
                    (removed > 0 ? "removed " + removed + " orphan(s)" : kept > 0 ? "" : "in sync") +
                    (kept > 0 ? "kept " + kept + " registration(s) whose file is missing" : "") +
                    (rendered > 0 ? " · rendered " + rendered + " thumbnail(s) [" + string.Join(" ", methodCounts.Select(kv => kv.Key + ":" + kv.Value)) + "]" : "") + ".");
            }
            catch (Exception ex) { Log("refresh › " + ex.Message); }
        }

        // A lens over the drawing's kind: the category list, the tag-kind reader
        // and the blocks counted. When the kind cannot be read the reader is null.
        internal KindLens NewKindLens()
        {
            Func<string, string> pairOf = null;
            List<Category> cats = null;
            try { cats = Db.GetCategoriesFlat(); pairOf = TagKind.Reader(); }
            catch (Exception ex) { Fault.Note("SuitePalette.NewKindLens — the drawing's kind; every drawing counts everything", ex); pairOf = null; }
            // The blocks the count works with; none when they cannot be read.
            List<BlockDef> thisSet = null;
            // A failed block read gives an empty list, not null, so the lens always has a set.
            try { thisSet = CountBlocks(); } catch { thisSet = null; }
            return new KindLens(pairOf, cats, thisSet ?? new List<BlockDef>());
        }

        private static void AddOffShapes(Dictionary<string, int> by, string domain, int missed, int[] shape)
        {
            Action<string, int> add = (key, n) =>
            {
                // Zero and negative counts are dropped, so no key is created with a zero entry.
                if (n <= 0) return;
                int cur; by.TryGetValue(key, out cur); by[key] = cur + n;
            };
            // shape is {blocks, areas[, runs]}. It is only trusted when its parts add up to
            // missed, e.g. {3,1,2} against 6 splits into 3 block, 1 area and 2 run. {3,1} against
            // 6 instead books all 6 under the domain's plain key.
            int runs = shape != null && shape.Length > 2 ? shape[2] : 0;
            if (shape != null && shape.Length >= 2 && shape[0] + shape[1] + runs == missed)
            {
                add(TagKind.Key(domain, "block"), shape[0]);
                add(TagKind.Key(domain, "area"), shape[1]);
                add(TagKind.Key(domain, "run"), runs);
            }
            else
            {
                add(TagKind.Key(domain, ""), missed);
            }
        }

        // A drawing's spacing once it has settled: read it, and judge it again only
        // when its signature changed since the last read held for that drawing.
        private void SpacingOnSettle(Document doc, string name)
        {
            try
            {
                if (doc == null) return;
                // An unnamed drawing caches under the empty key, so all unnamed drawings share one
                // slot.
                string key = name ?? "";
                var read = LandscapeSuite.Drawing.CalloutPlacer.ReadSpacing(doc, false);
                LandscapeSuite.Drawing.CalloutPlacer.SpacingRead held;
                // The held read is reused when the signature is unchanged, so its Verdict stays as
                // judged before and the cost of judging is skipped. The current signature is still
                // recorded either way.
                if (_spacingByDoc.TryGetValue(key, out held) && held != null && held.Sig == read.Sig)
                {
                    _spacingSig = key + "|" + read.Sig;
                    return;
                }
                read.Verdict = TagSpacing.Judge(read.Tags, read.Rules, null);
                _spacingByDoc[key] = read;
                _spacingSig = key + "|" + read.Sig;
            }
            catch (Exception ex) { Fault.Note("SuitePalette.SpacingOnSettle", ex); }
        }
    }
}
