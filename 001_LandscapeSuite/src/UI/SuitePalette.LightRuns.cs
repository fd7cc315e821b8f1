using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        // One global query for every chain view — the idioms must never drift apart.
        private bool IsSoftscape(string categoryId, string softId)
        {
            // A null soft id never matches, so a category with no parent and a null id is not
            // counted as softscape.
            if (softId == null) return false;
            // Only the category itself or a direct child counts; grandchildren of the soft root
            // are not matched here.
            if (categoryId == softId) return true;
            var c = _cats.FirstOrDefault(x => x.Id == categoryId);
            return c != null && c.ParentId == softId;
        }

        /// <summary>Where a category sits on the shared page.</summary>
        private string RootIdOfCategory(string categoryId)
        {
            var c = _cats.FirstOrDefault(x => x.Id == categoryId);
            if (c == null) return null;
            // The hop cap bounds the walk at 64 parents, so a parent cycle ends the loop instead
            // of hanging the palette.
            int hops = 0;
            while (c.ParentId != null && hops++ < 64)
            {
                var up = _cats.FirstOrDefault(x => x.Id == c.ParentId);
                // A parent id that names no loaded category stops the climb there, and that
                // category is returned as the root.
                if (up == null) break;
                c = up;
            }
            // The post-increment in the loop test leaves hops at 65 only when the cap was hit, so
            // this notes a cycle (or a chain deeper than 64) and still returns the category the
            // walk stopped on.
            if (hops > 64) Core.Fault.Note("SuitePalette.RootIdOfCategory", new InvalidOperationException("parent cycle in the category tree at " + (c.Name ?? c.Id)));
            return c.Id;
        }

        /// <summary>Its root is one the suite has a page for.</summary>
        private bool HasDedicatedTab(string categoryId)
        {
            var c = _cats.FirstOrDefault(x => x.Id == categoryId);
            if (c == null) return false;
            // Only one level is climbed: a grandchild resolves to its parent, not to the true
            // root, so it has a dedicated tab only when that parent's name is in the dedicated
            // set.
            var root = c.ParentId == null ? c : _cats.FirstOrDefault(x => x.Id == c.ParentId);
            // The match is by root name, not id, so renaming a root category moves it off its
            // page.
            return root != null && _dedicatedRoots.Contains(root.Name);
        }

        // Id → Category for every loaded category — built once, queried per cell.
        private System.Collections.Generic.Dictionary<string, Data.Category> _catById
        {
            get
            {
                // The map is built lazily and never rebuilt here; whatever reloads _cats has to
                // clear _catByIdCache or lookups read the old list.
                if (_catByIdCache == null)
                {
                    _catByIdCache = new System.Collections.Generic.Dictionary<string, Data.Category>();
                    // Indexer assignment lets a duplicate id keep the last category instead of
                    // throwing.
                    foreach (Data.Category x in _cats) _catByIdCache[x.Id] = x;
                }
                return _catByIdCache;
            }
        }

        // Kept for any remaining caller; it reads no counts any more.
        private System.Collections.Generic.Dictionary<string, int> SafeSymbolCounts()
        {
            // Always empty, so Cnt reads 0 for every id.
            return new System.Collections.Generic.Dictionary<string, int>();
        }
        private static int Cnt(System.Collections.Generic.Dictionary<string, int> d, string id)
        { int n; return d.TryGetValue(id, out n) ? n : 0; }

        // Asked once, the next time the palette is about to be seen. Idle priority so the drawing
        // is up and this is not shouting at a cold start; a dialog that pops the moment a project
        // loads is the one thing a damage-repair offer must not be.
        private void OfferLibraryTidySoon()
        {
            // A failure to queue is swallowed; the offer is then simply not made this session.
            try { Dispatcher.BeginInvoke(new Action(OfferLibraryTidy), System.Windows.Threading.DispatcherPriority.ApplicationIdle); } catch { }
        }

        private void OfferLibraryTidy()
        {
            try
            {
                // The flag is set before anything else, so even a failing check or a thrown tidy
                // is never re-offered in this session.
                if (_tidyAsked) return;
                _tidyAsked = true;
                if (!Core.LibraryMove.ShouldOfferNow()) return;
                // Marked as offered before the window opens, so declining or a failure inside the
                // tidy still counts as the offer having been made.
                Core.LibraryMove.MarkOffered();
                TidyLibrary();
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.OfferLibraryTidy", ex); }
        }

        // The button, and the place the library-tidy is run from. PER PROJECT, and the
        // user is told so before a folder moves: the library has no opinion on which project the
        // drawing is mid-way through. The open job is closed first — its folder and its open files
        // are the thing that has to move — and then reopened as itself (a job is its own library).
        // Only the project in hand moves; the rest follow the next time each one
        // is opened, which is where this is offered again.
        internal void TidyLibrary()
        {
            try
            {
                string oldRoot = Data.Db.LibraryRoot;
                if (!Core.LibraryMove.NeedsMove(oldRoot))
                {
                    Log("library › already in the new layout · " + oldRoot);
                    return;
                }

                // The job is captured before the move because closing it for the move drops the
                // current project.
                Data.Project was = Data.Db.GetCurrentProject();
                string wasId   = was == null ? null : was.Id;
                // The code is preferred over the name as the label used when the job is reopened.
                string wasName = was == null ? null : (string.IsNullOrEmpty(was.Code) ? was.Name : was.Code);

                TidyLibraryWindow ownerWin;
                // The close runs only from inside the window, at the point it moves folders, and
                // only when a job was open.
                bool moved = TidyLibraryWindow.Offer(oldRoot, () => { if (wasId != null) CloseCurrentJob(); }, out ownerWin);

                // Reload comes before the reopen so the job is opened against the new library
                // root, not the old one.
                if (moved) ReloadAfterLibrarySwitch();

                // The reopen depends on whether the window actually closed the job, not on whether
                // the move succeeded, so a failed move still gets the job back.
                if (ownerWin.Closed && wasId != null)
                {
                    // the job was closed for the move: open it again
                    try { SwitchProject(wasId, wasName); }
                    catch (Exception ex) { Core.Fault.Note("SuitePalette.TidyLibrary — the project was not opened again", ex); }
                }

                // Nothing is logged or shown for a move that did not happen, but the job has
                // already been reopened above.
                if (!moved) return;
                Log("library › tidied into " + ownerWin.NewRoot + " · " + ownerWin.Said + " · the old folder is kept until you remove it");
                LeftoversWindow.Show(ownerWin.OldRoot, ownerWin.NewRoot);
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.TidyLibrary", ex); Log("library › " + ex.Message); }
        }

        /// <summary>
        /// The old library of this machine and what still sits in it, if it still exists — the
        /// tidy no longer strands it without a door back, so there has to be one.
        /// </summary>
        internal void ShowLibraryLeftovers()
        {
            try
            {
                string to   = Data.Db.LibraryRoot;
                string from = Core.LibraryHome.MovedFrom(to);
                // Both a missing record and a record whose folder has since been deleted mean
                // there is nothing to show.
                if (string.IsNullOrEmpty(from) || !System.IO.Directory.Exists(from))
                    { Log("library › no old library is left"); return; }
                LeftoversWindow.Show(from, to);
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.ShowLibraryLeftovers", ex); }
        }

        /// <summary>
        /// Everything that reads the library, after the library has been pointed at another folder.
        /// </summary>
        internal void ReloadAfterLibrarySwitch()
        {
            // the Page/badge caches were built off the OLD library and must be thrown away BEFORE
            // anything redraws off them.
            try { InvalidateJobCaches(); } catch { }
            // Closing them forces a fresh open, since they would otherwise keep showing the old
            // library.
            try { CloseLibraryWindows(); } catch { }     // their constructor caches are read at OPEN, not by 'Changed'
            // Only the library reload is noted as a fault; the other steps are best-effort and
            // fail silently.
            try { ReloadLibrary(); } catch (Exception ex) { Core.Fault.Note("SuitePalette — the library did not reload", ex); }
            try { ProjectItemsRefresh(); } catch { } // the total/mapped/unassigned split is off another job's codes
            try { RefreshSchedulesNow(); } catch { } // sheets already open read another job's pages
            // the health ribbon names where the library points — on a tidy it must name the NEW one
            try { LoadHealth(); } catch { }
        }

        /// <summary>
        /// Said once, and then only when it changes. The palette ribbon is the one
        /// surface shown after every open/new/switch, so the fact is said there.
        /// </summary>
        private void PaintLibraryLine()
        {
            try
            {
                // A null root becomes empty so Short shows "?" instead of throwing.
                string root = Data.Db.RootDir ?? "";
                int items = Data.Db.ItemCount();
                string notFound = Data.Db.LibraryNotFound;

                string line;
                if (!string.IsNullOrEmpty(notFound))
                    line = "⛔ library NOT FOUND at " + notFound + " — running on an empty one at "
                           + (Data.Db.LibraryStandIn ?? root) + ". Nothing is lost; point the suite at the real folder in Settings.";
                else if (items == 0)
                    line = "⚠ library EMPTY · " + Short(root) + " — point the suite at the right folder in Settings if that is wrong.";
                else if (items < 0)
                    line = "library unreadable · " + Short(root);
                else
                    line = "library: " + items.ToString("N0") + " items · " + Short(root);

                // Ordinal comparison of the whole text means any change to path, count or state is
                // said again, and the same line is never repeated.
                if (string.Equals(line, _libLineSaid, StringComparison.Ordinal)) return;
                _libLineSaid = line;
                Flash(line);                      // nothing to record, and not worth a log line
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette — the library line was not said", ex); }
        }

        /// <summary>Tail of the library path, for the palette ribbon.</summary>
        private static string Short(string path)
        {
            if (string.IsNullOrEmpty(path)) return "?";
            try
            {
                // Keeps only the last two segments, e.g. "D:\work\Suite\Library" shows as
                // "Suite\Library".
                string parent = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
                string leaf   = Path.GetFileName(path);
                return string.IsNullOrEmpty(parent) ? leaf : parent + "\\" + leaf;
            }
            catch { return path; }
        }

        // A light with a variant chosen still places under the GENERIC item — the picked
        // article rides along on the placement.
        private void PlaceLightPrepared(Data.BlockDef def, Data.LightVariant pick)
        {
            PlaceLightPrepared(def, pick, false);
        }

        private void PlaceLightPrepared(Data.BlockDef def, Data.LightVariant pick, bool alongPath)
        {
            // The lock check comes before the scale question so a locked drawing is never asked
            // anything.
            if (LockedDoor("place light")) return;
            if (def == null) return;
            // Nothing is changed on the definition until the plot scale is settled, so declining
            // leaves def untouched.
            if (!LightScaleQuestion.Ask(Resources))
            {
                Log("place › nothing placed: the drawing's plot scale comes first.");
                return;
            }
            // the item keeps its generic code and bill identity; the picked article rides along
            if (pick != null)
            {
                // These placement fields are written on the shared def and stay set for later
                // placements of the same def until the next call overwrites them.
                def.PlacementLightVariantId = pick.Id;
                def.PlacementSize = pick.Code;
                def.PlacementApp = pick.Label ?? "";
                def.PlacementPattern = "";
                def.PlacementFinish = "";
            }
            else def.PlacementLightVariantId = null;
            try
            {
                // reads ITEM with its category's cascade — mapped layer wins, Symbols when unmapped
                string layer = "L-LITE";
                // "L-LITE" stays the layer if the mapping lookup throws.
                try { layer = Core.LayerState.MappedLayerOr(def, _cats, "Symbols", "L-LITE"); } catch { }

                string catName = "";
                try { Data.Category c1 = _cats == null ? null : _cats.FirstOrDefault(x => x.Id == def.CategoryId); if (c1 != null) catName = c1.Name ?? ""; } catch { }
                // Any category whose name contains "linear", in any case, goes down the run path
                // and skips marks and cones entirely.
                if (catName.IndexOf("linear", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    PlaceLightLinear(def, pick, layer, _adoptLightRuns);
                    return;
                }
                // the variant's OWN mark is asked once, like an item
                List<Data.CategorySymbol> markPool =
                    Data.Db.GetCategorySymbols(def.CategoryId).Where(s => s != null && !s.IsHatch && !s.IsLinear).ToList();
                Data.CategorySymbol markPick = null;
                if (pick != null)
                {
                    string varMark = Data.Db.LightMarkOf(pick.Id);
                    if (!string.IsNullOrEmpty(varMark))
                    {
                        Data.CategorySymbol wantV = Data.Db.LightMarkSymbol(varMark);
                        // A recorded mark that is now a hatch or a linear style is treated as
                        // missing, and the user is asked again.
                        if (wantV != null && !wantV.IsHatch && !wantV.IsLinear) { markPick = wantV; Log("symbol › " + pick.Code + " places as \"" + wantV.Name + "\" — its own mark."); }
                        else Log("symbol › " + pick.Code + "'s recorded mark no longer exists — asking again.");
                    }
                }
                // the item's own mark — not the Symbols preview's pick
                string wantId = def.SymbolId;
                try
                {
                    // The job's own record wins over the library def's symbol, so a project can
                    // mark an item differently from the library.
                    var def2 = Data.Db.BlockJobFirst(def.Id);
                    if (def2 != null && !string.IsNullOrEmpty(def2.SymbolId)) wantId = def2.SymbolId;
                }
                catch { }
                // The item's recorded mark is used only without a variant; a variant with no mark
                // is asked fresh rather than inheriting the item's.
                if (markPick == null && pick == null && !string.IsNullOrEmpty(wantId))
                {
                    markPick = Data.Db.LightMarkSymbol(wantId);
                    if (markPick != null && (markPick.IsHatch || markPick.IsLinear)) markPick = null;
                    if (markPick != null)
                    {
                        def.SymbolId = wantId;
                        Log("symbol › " + def.Name + " places as \"" + markPick.Name + "\" (recorded).");
                    }
                }
                if (markPick == null)
                    Log("symbol › " + (pick != null ? pick.Code : def.Name) + " has no mark recorded yet — asking once"
                        + ((pick == null && !string.IsNullOrEmpty(wantId)) ? ", preselected on the item's seed" : "") + ".");
                // With no variant the item's seed is preselected; with one the choice is recorded
                // against the variant. Cancelling places nothing.
                if (markPick == null) { markPick = PickLightSymbol(def, false, /*preselectId=*/(pick == null ? wantId : null), /*recordOnVariantId=*/(pick == null ? null : pick.Id)); if (markPick == null) return;
                    // record it against the ARTICLE — every later place starts from it.
                    // A miss must not kill the placement.
                    if (pick != null)
                    {
                        // A failed record is only noted, so the placement still goes ahead and the
                        // code is asked again next time.
                        try { Data.Db.SetVariantMark(pick.Id, markPick.Id); }
                        catch (Exception ex) { Core.Fault.Note("light mark record — the code is asked again next time", ex); }
                        Log("symbol › " + pick.Code + " marks as \"" + markPick.Name + "\".");
                    }
                }
                // A fresh def is built so the mark's source and units are used for drawing while
                // the item id and bill fields stay the generic item's.
                var d = new Data.BlockDef { Id = def.Id, CategoryId = def.CategoryId, Name = "LS_P_*",
                    SourceRelPath = markPick.SourceRelPath, Units = markPick.Units, IsDynamic = markPick.IsDynamic, Attrs = def.Attrs,
                    PlacementSize = def.PlacementSize, PlacementApp = def.PlacementApp, PlacementPattern = "", PlacementFinish = "",
                    PlacementLightVariantId = def.PlacementLightVariantId,
                    SymbolId = markPick.Id };   // the picked mark leads
                string beamLayer = Core.BeamLayers.NameFor(catName);
                double coneDeg = 0d, coneM = 0d;
                bool coneIsEffect = false;
                bool beamsOn = Core.BeamLayers.DrawOn;
                if (pick == null) Log("beam › no article chosen — nothing to read a beam angle from.");
                else if (!beamsOn) Log("beam › Draw Cones is off for this project — no cone drawn. Presentation Settings turns it back on.");
                else
                {
                    // this project's cone if one was chosen, else the published one
                    double pub = BeamAngleOf(pick);      // the manufacturer's own
                    double eff = Data.Db.GetBeamAngle(pick.Id);   // this project's call, if any
                    bool chosen = Data.Db.BeamAngleAsked(pick.Id);
                    // Any positive project angle overrides the published one; zero or less falls
                    // back to the published angle.
                    coneIsEffect = (eff > 0);
                    coneDeg = eff > 0 ? eff : pub;
                    coneM = Data.Db.GetBeamThrow(pick.Id);
                    if (coneDeg > 0 && coneM > 0)
                    {
                        Log("beam › " + pick.Code + " · " + coneDeg.ToString("0.#") + "° at " + coneM.ToString("0.##")
                            + (coneIsEffect ? " (your effect, not published)" : " (published)") + " — cone goes in the block, on " + beamLayer + ".");
                    }
                    else
                    {
                        Log("beam › no cone for " + pick.Code + " on this project"
                            + (chosen ? " — you chose none." : " — its card draws one, and the ones you place now follow it.")
                            + " The Code card's cone cells set it.");
                    }
                }
                // A zero angle forces the throw to zero, so no cone is drawn even when a throw is
                // recorded.
                if (coneDeg <= 0) { coneM = 0d; }

                Log("place › " + def.Name + (pick != null ? " as " + pick.Code : "") + " (" + markPick.Name + ")"
                    + (coneM > 0 ? " · beam " + coneDeg.ToString("0.#") + "° @ " + coneM.ToString("0.##") : "")
                    + " — switching to the drawing…");
                int n = alongPath
                    ? Drawing.BlockPlacer.PlaceAlongPath(d, layer, "unitless", 0, def.Name + (pick != null ? " " + pick.Code : ""))
                    : Drawing.LightPlacer.PlaceLoop(d, layer, def.Name, coneDeg, coneM, true, beamLayer);
                // Along-path placement draws no cones itself, so cones are added afterwards for
                // the variant's inserts.
                if (alongPath && n > 0 && pick != null && coneDeg > 0 && coneM > 0)
                    Drawing.LightPlacer.RetrofitBeams(pick.Id, coneDeg, coneM, beamLayer, null);
                // Only a generic placement records the mark on the item; a variant's mark was
                // already recorded on the variant.
                if (n > 0 && pick == null)
                {
                    // record the mark this placement drew, so the next one does not ask again
                    try { Data.Db.SetBlockSymbol(def.Id, markPick.Id); } catch { /* advisory — still placed */ }
                    def.SymbolId = markPick.Id;
                }
                Log(n > 0 ? "place › " + n + " × " + def.Name + (pick != null ? " (" + pick.Code + ")" : "") + " on " + layer + "." : "place › nothing placed.");
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.PlaceLightPrepared", ex); Log("place › failed — " + ex.Message); }
        }

        // Same as placing, but a linear light adopts picked lines as its runs instead of drawing new ones.
        internal void AdoptLightRuns(Data.BlockDef def, Data.LightVariant pick)
        {
            _adoptLightRuns = true;
            // The flag is reset in finally so a thrown placement cannot leave later placements
            // adopting lines.
            try { PlaceLightPrepared(def, pick, false); } finally { _adoptLightRuns = false; }
        }

        private void PlaceLightLinear(Data.BlockDef def, Data.LightVariant pick, string layer, bool adopt = false)
        {
            try
            {
                string catName = CatNameOf(def);
                bool mm = DrawingIsMm();
                // A recorded line style skips the dialog; the style is only chosen the first time.
                Data.CategorySymbol sym = RecordedRunStyle(def);
                if (sym == null)
                {
                    var win = new LightLinearWindow(def.Name, null, mm, null, 1d, false);
                    OwnByAutoCad(win);
                    if (win.ShowDialog() != true) return;
                    sym = EnsureRunStyle(def, win.ChosenLinetype, win.ChosenDesc, win.ChosenScale);
                    if (sym == null) { Log("LED run › could not register the line style — nothing placed."); return; }
                    // The record is best-effort; def.SymbolId is still set so this session reuses
                    // the style.
                    try { Data.Db.SetBlockSymbol(def.Id, sym.Id); } catch { }
                    def.SymbolId = sym.Id;
                }
                if (adopt)
                {
                    Log("LED run › pick the lines to adopt as " + def.Name + (pick != null ? " (" + pick.Code + ")" : "") + " · " + sym.LinearLinetype + "…");
                    // The callback is marshalled back to the dispatcher, since the placer may
                    // report off the palette's thread.
                    Drawing.LinearPlacer.AdoptSelected(def, sym, layer, new Action<int, double>((made, metres) =>
                        Dispatcher.BeginInvoke(new Action(() => AfterLightLinear(def, pick, sym, catName, made, metres)))));
                    return;
                }
                Log("LED run › " + def.Name + (pick != null ? " as " + pick.Code : "") + " · " + sym.LinearLinetype + " — draw the runs…");
                Drawing.LinearPlacer.DrawLoop(def, sym, layer, new Action<int, double>((made, metres) =>
                    Dispatcher.BeginInvoke(new Action(() => AfterLightLinear(def, pick, sym, catName, made, metres)))));
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.PlaceLightLinear", ex); Log("LED run › failed — " + ex.Message); }
        }

        // Millimetre and centimetre drawings both count as metric here.
        private static bool DrawingIsMm()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                UnitsValue units = doc.Database.Insunits;
                // Metres, inches and unitless drawings all count as not metric.
                return units == UnitsValue.Millimeters || units == UnitsValue.Centimeters;
            }
            catch { return false; }
        }

        // Linear runs of this item already counted in the project.
        internal static int ProjectRunsOf(Data.BlockDef def)
        {
            try
            {
                if (def == null) return 0;
                // The bill rows are used when present, otherwise the live count.
                List<Core.CountRow> rows = Core.JobCount.BillRows() ?? Core.LiveCount.Rows();
                int runs = 0;
                if (rows != null)
                {
                    foreach (Core.CountRow r in rows)
                        if (r != null && r.IsLinear && Core.CountEngine.RowIs(r, def)) runs += r.Qty;
                }
                return runs;
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.ProjectRunsOf — the button says Use Style", ex); return 0; }
        }

        // The line style already recorded for this item, if it is a linear one.
        private Data.CategorySymbol RecordedRunStyle(Data.BlockDef def)
        {
            try
            {
                Data.BlockDef job = Data.Db.BlockJobFirst(def.Id);
                // The job's symbol wins over the library def's, matching how marks are read.
                string symId = job != null && !string.IsNullOrEmpty(job.SymbolId) ? job.SymbolId : def.SymbolId;
                if (string.IsNullOrEmpty(symId)) return null;
                Data.CategorySymbol s = Data.Db.GetCategorySymbol(symId);
                // A recorded non-linear symbol, such as a point mark, is treated as no run style.
                return s != null && s.IsLinear ? s : null;
            }
            catch { return null; }
        }

        // Finds the category's line style with this linetype, or registers one; a new scale is written back.
        private Data.CategorySymbol EnsureRunStyle(Data.BlockDef def, string lt, string desc, double scale)
        {
            Data.CategorySymbol sym = null;
            try
            {
                // A linetype match ignores case, so "DASHED" and "dashed" share one style.
                sym = Data.Db.GetCategorySymbols(def.CategoryId)
                    .FirstOrDefault(s => s != null && s.IsLinear && string.Equals(s.LinearLinetype, lt, StringComparison.OrdinalIgnoreCase));
            }
            catch { }
            if (sym == null)
            {
                // An empty description falls back to the linetype name, and a non-positive scale
                // is stored as 1.
                sym = Data.Db.GetCategorySymbol(Data.Db.AddCategoryLinear(def.CategoryId, string.IsNullOrEmpty(desc) ? lt : desc, lt, 0d, null, scale > 0 ? scale : 1d, null));
                Data.Db.LibraryChanged();
            }
            else if (scale > 0 && Math.Abs(sym.LinearLtScale - scale) > 0.0005)
            {
                try
                {
                    Data.Db.SetCategoryLinear(sym.Id, sym.Name, sym.LinearLinetype, sym.LinearWidth, sym.LinearColor, scale);
                    sym.LinearLtScale = scale;
                    Data.Db.LibraryChanged();
                }
                catch (Exception ex) { Core.Fault.Note("light run scale — the runs keep the old scale", ex); }
            }
            return sym;
        }

        internal string ChangeLightRunStyle(Data.BlockDef def)
        {
            // Reset first so a cancel or failure reports zero runs restyled.
            LastRunsRestyled = 0;
            try
            {
                Data.CategorySymbol current = RecordedRunStyle(def);
                var win = new LightLinearWindow(def.Name, null, DrawingIsMm(), current == null ? null : current.LinearLinetype, current == null ? 1d : current.LinearLtScale, true);
                win.RunsPlaced = ProjectRunsOf(def);
                OwnByAutoCad(win);
                if (win.ShowDialog() != true) return null;
                Data.CategorySymbol sym = EnsureRunStyle(def, win.ChosenLinetype, win.ChosenDesc, win.ChosenScale);
                if (sym == null) return null;
                try { Data.Db.SetBlockSymbol(def.Id, sym.Id); } catch { }
                def.SymbolId = sym.Id;
                // Placed runs are restyled only after the new style is recorded, so later
                // placements and existing runs agree.
                int restyled = Drawing.LinearPlacer.RestyleRuns(def.Id, sym);
                LastRunsRestyled = restyled;
                Log("LED run › " + def.Name + " → " + sym.LinearLinetype + " scale " + sym.LinearLtScale.ToString("0.###")
                    + (restyled > 0 ? " — " + restyled + " placed run(s) restyled." : "."));
                return sym.Name;
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.ChangeLightRunStyle", ex); return null; }
        }

        private void AfterLightLinear(Data.BlockDef def, Data.LightVariant pick, Data.CategorySymbol sym, string catName, int made, double metres)
        {
            try
            {
                // Zero runs records nothing, so a cancelled draw does not set the item's style.
                if (made <= 0) { Log("LED run › nothing placed."); return; }
                try { Data.Db.SetBlockSymbol(def.Id, sym.Id); } catch { }
                def.SymbolId = sym.Id;
                if (pick != null)
                {
                    double pub = BeamAngleOf(pick);
                    double eff = Data.Db.GetBeamAngle(pick.Id);
                    // Same rule as point lights: a positive project angle wins over the published
                    // one.
                    double coneDeg = eff > 0 ? eff : pub;
                    double coneM = Data.Db.GetBeamThrow(pick.Id);
                    if (coneDeg > 0 && coneM > 0)
                        Drawing.LightPlacer.RetrofitBeams(pick.Id, coneDeg, coneM, Core.BeamLayers.NameFor(catName), null);
                }
                Log("LED run › " + made + " run(s) of " + def.Name + " — "
                    + Core.BillUnits.Said(Core.BillUnits.Len(metres), "0.##", Core.BillUnits.LenWord()) + ".");
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.AfterLightLinear", ex); }
        }

        // The mark an insert wears: the "Y:" string in its LS_PLANT data.
        private static string WornMarkOf(DBObject o)
        {
            try
            {
                ResultBuffer rb = o.GetXDataForApplication("LS_PLANT");
                if (rb == null) return null;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != (short)DxfCode.ExtendedDataAsciiString) continue;
                    string s = tv.Value as string;
                    // Needs at least one character after "Y:"; an empty "Y:" is not a mark.
                    if (s != null && s.Length > 2 && s[0] == 'Y' && s[1] == ':') return s.Substring(2);
                }
            }
            catch { }
            return null;
        }

        // The item id: the first string in the insert's LS_PLANT data.
        private static string ItemIdOf(DBObject o)
        {
            try
            {
                ResultBuffer rb = o.GetXDataForApplication("LS_PLANT");
                if (rb == null) return null;
                foreach (TypedValue tv in rb)
                {
                    // Only the first ASCII string is taken, so the item id must come before any
                    // "Y:" entry.
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString) return tv.Value as string;
                }
            }
            catch { }
            return null;
        }

        internal int RedrawLightMarks(Data.BlockDef def, string variantId)
        {
            return RedrawLightMarks(def, variantId, (Core.ActPulse)null);
        }
    }
}
