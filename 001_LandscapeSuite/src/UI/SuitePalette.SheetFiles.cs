using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using SiteElements = LandscapeSuite.Core.SiteElements;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        /// <summary>
        /// Each refresh runs in its own try, so a failure in the schedules never keeps the Δ map or
        /// Health from being read again.
        /// </summary>
        private void AfterSharedHatch()
        {
            try { RefreshSchedulesNow(); }
            catch (Exception ex) { Fault.Note("SuitePalette — the schedules were not read again after Change Its Hatch", ex); }
            try { RefreshDeltaMap(true); }
            catch (Exception ex) { Fault.Note("SuitePalette — the Δ was not read again after Change Its Hatch", ex); }
            try { LoadHealth(); }
            catch (Exception ex) { Fault.Note("SuitePalette — Health was not read again after Change Its Hatch", ex); }
        }

        internal void ShowDrawings()
        {
            Project project = Db.GetCurrentProject();
            if (project == null) { Log("drawings › no project selected."); return; }
            try
            {
                DrawingsWindow win = DrawingsWindow.Open(project, AfterSheetChange, IssueCounts, CountBlocks, CountCats, null);
                // Open hands back the window already showing when there is one; a null or the same
                // window means it is already wired here, and wiring it again would run the close
                // work twice.
                if (win == null || ReferenceEquals(_drawingsWin, win)) return;   // already open
                _drawingsWin = win;
                win.Closed += (s, a) =>
                {
                    // Clear the field only when it still points at this window, so a newer window
                    // opened meanwhile is not forgotten.
                    if (ReferenceEquals(_drawingsWin, win)) _drawingsWin = null;
                    // The register may have changed while the window was open, so what reads it is
                    // refreshed once it closes.
                    AfterSheetWindow(win.TagsMustFollow);
                };
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the drawings window did not open", ex); Log("drawings › " + ex.Message); }
        }

        internal void ShowSheets()
        {
            Project project = Db.GetCurrentProject();
            if (project == null) { Log("sheets › no project selected."); return; }
            try { SheetsWindow.Open(project, AfterSheetChange, IssueCounts, CountBlocks, CountCats); }
            catch (Exception ex) { Fault.Note("SuitePalette — the sheets window did not open", ex); Log("sheets › " + ex.Message); }
        }

        /// The last count of the set, counting first when there is none yet.
        private List<CountRow> IssueCounts()
        {
            // An empty list counts as no count yet, so a set with nothing counted is counted again
            // on every call; after RunCount the field may still be null or empty.
            if (_lastCount == null || _lastCount.Count == 0) RunCount(false);
            return _lastCount;
        }

        private void AfterSheetChange()
        {
        }

        /// After a register window has closed: the register changed, so what read it reads again.
        /// <param name="tagsMustFollow">the register changed what a tag carries (the job); the codes follow</param>
        private void AfterSheetWindow(bool tagsMustFollow)
        {
            try
            {
                // The job is settled first, then its caches are dropped, then the wrong-job lock
                // reads the fresh state; tags follow last, so they are updated from the new codes.
                AfterJobChanged();
                InvalidateJobCaches();
                RefreshWrongJobLock();
                if (tagsMustFollow) UpdateTagsAfterCodeChange(null);
            }
            catch (Exception ex) { Fault.Note("SuitePalette — after a register window", ex); }
        }

        // ---------------------------------------- the sheet files

        /// The sheet-file problems of a job, as a list.
        internal List<Problem> SheetFileRows(Project p)
        {
            ProblemList list = new ProblemList(MuteKeys());
            try { SheetFileProblems(p, list); }
            catch (Exception ex) { Fault.Note("SuitePalette.SheetFileRows", ex); }
            // Null rows are dropped, so callers can walk the list without a check.
            return list.All().Where(r => r != null).ToList();
        }

        /// <summary>The sheet files' part of a job's problems: their records read from the sheet file itself,
        /// each linked work file read now from where it stands, here in the open drawing if it is open.</summary>
        internal void SheetFileProblems(Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            List<ProjectDrawing> regs = Db.GetProjectDrawings(p.Id);
            List<string> jobFiles = new List<string>();
            List<SheetFiles.SheetIn> sheets = new List<SheetFiles.SheetIn>();
            List<SheetFiles.WorkIn> work = new List<SheetFiles.WorkIn>();
            // Every registered path, sheet or work and missing or not, is the list that a sheet's
            // shown drawings are matched against.
            foreach (ProjectDrawing d in regs) if (d != null && !string.IsNullOrEmpty(d.Path)) jobFiles.Add(d.Path);

            // each sheet file's records, read from the file itself
            foreach (ProjectDrawing d in regs)
            {
                // Only sheet files that are registered and present are read; work files are
                // gathered in the second pass.
                if (d == null || string.IsNullOrEmpty(d.Path) || d.Missing || !DrawingRole.IsSheet(d.Path)) continue;
                DrawingFacts f = SheetFiles.FactsOf(d.Path);
                if (f == null) continue;
                SheetFiles.SheetIn si = new SheetFiles.SheetIn { Path = d.Path, Shows = SheetFiles.ShownBy(f, jobFiles) };
                // The viewport scale is a ratio of paper to model units, so mm per unit over the
                // scale gives the 1:n denominator. A drawing in metres (1000 mm per unit) with a
                // viewport scale of 2 gives 1000 / 2 = 500, so 1:500.
                double mmU = DrawingFactsReader.MmPerUnitOf(f.DeclaredUnit);    // the denominator arrives in the drawing's own unit
                foreach (KeyValuePair<string, List<ViewFrame>> lo in f.LayoutFrames)
                    foreach (ViewFrame vf in lo.Value)
                        if (mmU > 0 && vf.Scale > 0) si.ViewportDens.Add(Math.Round(mmU / vf.Scale));
                sheets.Add(si);
            }
            // With no sheet file there is nothing to compare against, so the work files are never
            // opened or probed for locks.
            if (sheets.Count == 0) return;                                       // no sheet files — nothing to check
            // Drawings open here with unsaved changes; a work file in this set is read as it
            // stands in memory, not as saved on disk.
            HashSet<string> dirtyHere = DirtyOpenPaths();

            // the drawings that carry work, each one's own wish and whether it stands where it is used
            HashSet<string> setSheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A failed read of the set leaves it empty, so every work file reads as having no
            // sheet of its own rather than the check failing.
            try
            {
                foreach (ProjectSheet s in Db.GetSheets(p.Id))
                    if (s != null && !string.IsNullOrEmpty(s.Path) && !SheetSet.IsOut(s))
                        setSheets.Add(DrawingPath.Normalize(s.Path) ?? s.Path);
            }
            catch (Exception ex) { Fault.Note("SuitePalette.SheetFileProblems — the set's sheets", ex); }
            foreach (ProjectDrawing d in regs)
            {
                if (d == null || string.IsNullOrEmpty(d.Path) || d.Missing || DrawingRole.IsSheet(d.Path)) continue;
                SheetFiles.WorkIn w = new SheetFiles.WorkIn { Path = d.Path, HeldBy = "" };
                // A failure while looking for the open drawing counts as not open here.
                try { w.OpenHere = DrawingFactsReader.OpenDocFor(d.Path) != null; }
                catch { w.OpenHere = false; }
                w.OpenHereChanged = w.OpenHere && dirtyHere.Contains(DrawingPath.Normalize(d.Path) ?? d.Path);
                // A lock held by someone else is only looked for when the drawing is not open in
                // this session; open here means this session holds it.
                if (!w.OpenHere)
                {
                    try
                    {
                        if (SafeDwg.HeldElsewhere(d.Path))
                            w.HeldBy = DrawingFactsReader.HolderFromDwlPublic(Path.ChangeExtension(d.Path, ".dwl")) ?? "?";
                    }
                    catch { w.HeldBy = "?"; }
                }
                w.PlotDen = Ink.TypedDenominator(d.Path);
                w.OwnSheet = setSheets.Contains(DrawingPath.Normalize(d.Path) ?? d.Path);
                work.Add(w);
            }
            foreach (Problem row in SheetFiles.Rows(sheets, work)) list.Add(row);
        }

        /// <summary>Asks whether the work file should be opened, after nothing was drawn in a sheet file.
        /// With no work file named, the line is only shown.</summary>
        internal bool AskOpenWork(string line, string work)
        {
            try
            {
                // With no work file to open there is nothing to ask, so the line is only shown and
                // the answer is always no.
                if (string.IsNullOrEmpty(work))
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(Brand.Product + "\n\n" + line);
                    return false;
                }
                AskWindow w = new AskWindow(Resources, "A Sheet File", "Nothing was drawn.", "Open " + work);
                w.Para(line);
                OwnByAutoCad(w);
                // A dialog closed without an answer counts as no.
                return w.ShowDialog() ?? false;
            }
            catch (Exception ex) { Fault.Note("SuitePalette.AskOpenWork", ex); return false; }
        }

        /// <summary>Asks, once the drawing is idle, whether a drawing of the job is a sheet file.</summary>
        private void AskRoleSoon(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Put off until the application is idle, so the question does not appear while the
            // drawing is still opening.
            try { Dispatcher.BeginInvoke((Action)(() => AskRoleIfDue(path)), System.Windows.Threading.DispatcherPriority.ApplicationIdle); }
            catch { }
        }

        private void AskRoleIfDue(string path)
        {
            try
            {
                if (ActCommands.Inside || _roleLater.Contains(path)) return;
                // A question during a Convert Units batch would stop the batch between drawings.
                if (_unitBatch != null) return;                     // never interleaved into a Convert Units batch
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // By the time the idle callback runs, another drawing may be in front; the
                // question is asked only of the drawing it was queued for.
                if (doc == null || !DrawingFactsReader.SamePath(DrawingPath.Saved(doc.Name), path)) return;
                // CMDACTIVE not zero means a command is running; an error reading it is handled
                // the same way, and the question is left for a later event.
                try { if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")) != 0) return; }
                catch { return; }                                   // not quiet yet — a later event asks

                Project project = Db.GetCurrentProject();
                // A drawing already answered, or already a sheet, is never asked again.
                if (project == null || DrawingRole.Asked(path) || DrawingRole.IsSheet(path)) return;
                bool onJobList = false;
                foreach (ProjectDrawing d in Db.GetProjectDrawings(project.Id))
                    if (d != null && DrawingFactsReader.SamePath(d.Path, path)) { onJobList = true; break; }
                if (!onJobList) return;                             // nothing off the job is our business

                DrawingFacts f = SheetFiles.FactsOf(path);
                int rows = 0;
                // Only rows with a quantity, or more than 0.005 m² or 0.005 m, count, so rounding
                // leftovers do not make a drawing look like a work file.
                try { foreach (DrawingCountRow r in Db.GetDrawingCounts(path)) if (r != null && (r.Qty > 0 || r.AreaM2 > 0.005 || r.LenM > 0.005)) rows++; }
                catch { return; }                                   // no table read — asking now would be a guess made in the dark
                // The question is asked only when the drawing looks like a sheet; a null from
                // LooksLikeSheet means it does not.
                if (DrawingRole.LooksLikeSheet(f, rows, SheetSet.OfficeTitleBlockName()) == null) return;

                AskWindow w = new AskWindow(Resources, "A Sheet File?",
                    "Asked once — the Drawings card keeps the answer, and its Role row changes it.", "Yes, a Sheet File");
                w.Para(DrawingRole.Question(path, f));
                w.Para("A Sheet file is never counted, tagged or drawn into; its xrefs are checked, and its tables read what its viewports show.");
                w.AddSecond("No, a Work File");
                w.Stay.Content = "Not Now";                         // put off, asked again
                OwnByAutoCad(w);
                // Not Now is kept only in memory for this session, so the drawing is asked again
                // next session.
                if (!(w.ShowDialog() ?? false)) { _roleLater.Add(path); Log("role › " + Path.GetFileNameWithoutExtension(path) + ": asked, put off — asked again next session"); return; }
                DrawingRole.Set(path, w.Second ? "Work" : "Sheet");
                Log("role › " + Path.GetFileNameWithoutExtension(path) + " is a " + (w.Second ? "Work" : "Sheet") + " file — kept on its Drawings card");
                try { ProjectItemsRefresh(); }
                catch { }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.AskRoleIfDue", ex); }
        }

        /// <summary>A Project Items cell that names a sheet file: brings that drawing to the front and runs its
        /// fix there once it is active. <paramref name="door"/> is what the cell carries.</summary>
        internal bool SheetFileDoor(string door)
        {
            if (string.IsNullOrEmpty(door)) return false;
            string sheetFile = null, show = null, verb = null;
            Action act = null;
            // The door carries a prefix, then the sheet file's path; any other prefix is not a
            // sheet-file door, and false lets another handler take it.
            if (door.StartsWith("sheetfiles:relative:", StringComparison.Ordinal))
            { sheetFile = door.Substring("sheetfiles:relative:".Length); show = "make the paths relative"; verb = "LSXREFRELATIVE"; act = () => SheetFileActs.MakeRelative(); }
            else if (door.StartsWith("sheetfiles:find:", StringComparison.Ordinal))
            { sheetFile = door.Substring("sheetfiles:find:".Length); show = "find the missing xref"; act = () =>
                {
                    // opens the External References palette
                    try { Document syncD = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        // The two cancel characters end any running command before the palette
                        // command is sent.
                        if (syncD != null && QueuedCommand.Marked()) syncD.SendStringToExecute("\x03\x03_.EXTERNALREFERENCES ", true, false, false); }
                    catch (Exception ex) { Fault.Note("SuitePalette.SheetFileDoor — the External References palette", ex); }
                }; }
            else return false;
            try
            {
                // When the drawing is not open, or is open but not in front, it is watched until
                // it comes forward; the fix runs only once it is active.
                if (DrawingFactsReader.OpenDocFor(sheetFile) == null || !IsActive(sheetFile)) WatchOpen(sheetFile);  // the drawing comes to the front where it stands
                RunWhenActive(sheetFile, show, verb, act);
            }
            catch (Exception ex) { Fault.Note("SuitePalette.SheetFileDoor — " + door, ex); }
            // True once the prefix matched, even when opening failed, so the click is not handed
            // on to another handler.
            return true;
        }

        /// Is this path the drawing in front of us right now.
        private static bool IsActive(string path)
        {
            try { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is Document d && DrawingFactsReader.SamePath(DrawingPath.Saved(d.Name), path); }
            catch { return false; }
        }

        /// <summary>The "This Sheet" view: when the drawing in front of us is a sheet file, its rows are
        /// read from the job's work files that its viewports show. Said once per state; null when the active
        /// drawing is not a sheet file.</summary>
        internal List<CountRow> SheetRowsHere()
        {
            string path;
            // Null, not empty, tells the caller the active drawing is not a sheet, so the normal
            // view is used.
            if (!DrawingRole.ActiveIsSheet(out path)) return null;
            try
            {
                string layoutName = null;
                try { layoutName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CTAB") as string; }
                catch { layoutName = null; }                    // no layout read — every viewport's views answer
                DrawingFacts f = SheetFiles.FactsOf(path);
                List<string> jobFiles = new List<string>();
                foreach (ProjectDrawing sd in Db.GetProjectDrawings(Db.CurrentProjectId())) if (sd != null) jobFiles.Add(sd.Path);
                string line;
                List<DrawingCountRow> gathered = SheetFiles.ThisSheetRows(f, layoutName, jobFiles,
                    (string wpath) => Db.GetDrawingCounts(wpath), out line);
                // said once per state
                string now = Path.GetFileNameWithoutExtension(path) + ", " + (layoutName ?? "?") + "): " + line;
                // The log line is written only when the file, layout or result changes, so this
                // view can be read again and again without filling the log.
                if (now != _sheetRowsSaid) { _sheetRowsSaid = now; Log("tables › This Sheet in a Sheet file (" + now); }
                // An empty list, not null, still means "this is a sheet", even when there are no
                // rows or a fault.
                return DrawingScanner.FromSnapshotRows(gathered, CountBlocks(), CountCats()) ?? new List<CountRow>();
            }
            catch (Exception ex) { Fault.Note("SuitePalette.SheetRowsHere", ex); return new List<CountRow>(); }
        }

        /// True when the type is a site item.
        internal bool IsSiteItem(BlockDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.CategoryId)) return false;
            try
            {
                List<Category> cats = _cats ?? Db.GetCategoriesFlat();
                // A cached list without this category was built before the categories loaded, so
                // the store is read again.
                if (cats == null || !cats.Any(c => c != null && c.Id == def.CategoryId))
                    cats = Db.GetCategoriesFlat();      // built before the categories loaded
                return Libraries.OfCategory(def.CategoryId, cats) == "site";
            }
            catch (Exception ex) { Fault.Note("SuitePalette.IsSiteItem", ex); return false; }
        }

        internal string SiteHeadOf(BlockDef def)
        {
            try
            {
                List<Category> cats = _cats ?? Db.GetCategoriesFlat();
                Category cat = cats == null ? null : cats.FirstOrDefault(c => c != null && c.Id == def.CategoryId);
                // The same fallback as IsSiteItem: a cached list missing the category is read past
                // to the store.
                if (cat == null) cat = Db.GetCategoriesFlat().FirstOrDefault(c => c != null && c.Id == def.CategoryId);
                return Libraries.SiteHeadOfShelf(cat);
            }
            catch (Exception ex) { Fault.Note("SuitePalette.SiteHeadOf", ex); return "Not Set Yet"; }
        }

        /// <summary>Route the worklist's click on a type's start-size cell to that type's card in Site Elements:
        /// a declared type's, or a fresh start size for "+ New Type". True when the click was routed —
        /// or explained — false when the type is not a site item at all, so its own door still opens.
        /// When <paramref name="changeFact"/> is given it is a choice a different control made (Change Size's
        /// "Add a type like this one"): the card opens for naming, said so, instead of as a fresh make.</summary>
        internal bool RoutedToSiteCard(BlockDef def, string variantKey, bool makeNew, string changeFact = null)
        {
            // A click on an existing type needs its variant key; without one and without makeNew
            // there is nothing to route.
            if (!makeNew && string.IsNullOrEmpty(variantKey)) return false;
            if (!IsSiteItem(def)) return false;
            string head = SiteHeadOf(def);
            string size = string.IsNullOrEmpty(variantKey) ? "" : TypePropertiesWindow.SiteCardOf(def, variantKey);
            // Add a type like this one makes a new type straight away and does not open the
            // existing card.
            if (changeFact == TypePropsLikeThis)
            {
                OpenNewSiteType(def, head, variantKey);     // asks straight away and carries its values over
                return true;
            }
            SiteElements.SiteDoors.Door door = changeFact != null
                ? SiteElements.SiteDoors.ForChange(true, size, head)
                : SiteElements.SiteDoors.For(true, makeNew, size, head);
            switch (door)
            {
                case SiteElements.SiteDoors.Door.SiteCard:
                    try
                    {
                        TypePropertiesWindow w = TypePropertiesWindow.Open(null, def, variantKey,
                            () => { try { RefreshSchedulesNow(); ProjectItemsRefresh(); } catch { } });
                        if (w != null && changeFact != null) w.RenameOnOpen(SiteElements.SiteDoors.ChangeLine(changeFact, size));
                        if (changeFact != null) Log("card › " + def.Name + " — " + SiteElements.SiteDoors.ChangeLine(changeFact, size));
                    }
                    catch (Exception ex) { Fault.Note("SuitePalette — the type's card did not open", ex); Log("card › " + ex.Message); }
                    // True even when the card failed to open, because the click was handled and
                    // explained in the log.
                    return true;
                case SiteElements.SiteDoors.Door.NewSiteType:
                    OpenNewSiteType(def, head, null);
                    return true;
                default:
                    // A site item with no card for its head is explained to the user, so the click
                    // still counts as routed.
                    TellProjectItems(def, SiteElements.SiteDoors.NoCardYetLine(def.Name));
                    return true;
            }
        }

        /// <summary>Declare a fresh start size on a site-item type and open its card
        /// for naming. Returns the opened card, null when nothing was made.
        /// <paramref name="likeKey"/> non-null is the Change Size family — that start size's own values are
        /// carried over, under whatever name the card takes.</summary>
        internal TypePropertiesWindow OpenNewSiteType(BlockDef def, string head = null, string likeKey = null)
        {
            if (def == null) return null;
            if (GuestBlocked(def, "make a type of")) return null;
            head = head ?? SiteHeadOf(def);
            string headShard = SiteElements.SiteDoors.CardOfHead(head);
            // An empty card shard means this head has no card yet, so nothing is declared.
            if (headShard.Length == 0) { TellProjectItems(def, SiteElements.SiteDoors.NoCardYetLine(def.Name)); return null; }
            string key, made;
            try
            {
                // Declared and allocated keys both count as taken, so a new start key never reuses
                // a key still in use by either.
                IEnumerable<string> taken = (Db.GetDeclaredVariants(def.Id) ?? new List<string>())
                    .Concat(Db.GetAllocatedVariants(def.Id) ?? new List<string>());
                key = SiteElements.SiteDoors.StartKey(head, taken);
                if (key == null) { TellProjectItems(def, "No new type was made: every start size of " + def.Name + " is taken."); return null; }
                // The key is declared before values are copied, because the copy needs the new
                // variant's id.
                Db.AddBlockVariant(def.Id, key);
                if (!string.IsNullOrEmpty(likeKey))
                {
                    // the family carry: named copy's values are the new key's too — under whatever name lands
                    string sourceName;
                    Dictionary<string, string> valsOf = Db.VariantValsOf(def.Id, likeKey, out sourceName);
                    string newId = Db.VariantIdFor(def.Id, key);
                    if (valsOf != null && !string.IsNullOrEmpty(newId))
                        foreach (KeyValuePair<string, string> kv in valsOf)
                            if (!string.IsNullOrEmpty(kv.Value) && SiteElements.SiteDoors.CopiedByLikeThis(kv.Key))
                                Db.SetVariantVal(newId, kv.Key, kv.Value);
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the new type was not declared", ex); TellProjectItems(def, "The new type was not made: " + ex.Message); return null; }
            made = SiteElements.SiteDoors.MadeLine(headShard, def.Name);
            // The schedules are refreshed before Project Items, so its new row reads the fresh
            // schedules.
            try { RefreshSchedulesNow(); } catch { }
            try
            {
                // An open Project Items window is told of the new row directly; otherwise it is
                // refreshed.
                if (_items != null && _items.IsLoaded) _items.VariantMade(def, key, made);   // its row appears in the open window
                else ProjectItemsRefresh();
            }
            catch (Exception ex) { Fault.Note("SuitePalette — Project Items did not hear of the new type", ex); }
            TypePropertiesWindow card = null;
            try
            {
                card = TypePropertiesWindow.Open(null, def, key,
                    () => { try { RefreshSchedulesNow(); ProjectItemsRefresh(); } catch { } });
                if (card != null)
                { card.MadeByTheButton(headShard); card.SayLine(made + " Save keeps it; Cancel takes it back."); }
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the new type's card did not open", ex); Log("card › " + ex.Message); }
            return card;
        }

        private void TellProjectItems(BlockDef def, string line)
        {
            Log("card › " + line);
            try { if (_items != null && _items.IsLoaded) _items.SayLine(line, true); } catch { }
        }

        /// Ask once per session, on a drawing of the job, which site frame it sits in.
        private void AskSiteSoon(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { Dispatcher.BeginInvoke((Action)(() => AskSiteIfDue(path)), System.Windows.Threading.DispatcherPriority.ApplicationIdle); }
            catch { }
        }

        private void AskSiteIfDue(string path)
        {
            try
            {
                if (ActCommands.Inside || _siteLater.Contains(path)) return;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null || !DrawingFactsReader.SamePath(DrawingPath.Saved(doc.Name), path)) return;
                try { if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")) != 0) return; }
                catch { return; }
                Project project = Db.GetCurrentProject();
                if (project == null || SiteFrame.Asked(path) || DrawingRole.IsSheet(path)) return;  // a Sheet file is never asked
                bool onJobList = false;
                foreach (ProjectDrawing d in Db.GetProjectDrawings(project.Id))
                    if (d != null && DrawingFactsReader.SamePath(d.Path, path)) { onJobList = true; break; }
                if (!onJobList) return;                             // nothing off the job is our business
                HatchSite.Frame offer = SiteFrame.Offer(doc);
                if (offer == null) return;                          // nothing to offer
                HatchSite.Frame picked;
                if (!SiteFrameAsk.Ask(path, offer, false, out picked))
                { _siteLater.Add(path); Log("site › " + Path.GetFileNameWithoutExtension(path) + ": asked, put off — asked again next session"); return; }
                SiteFrame.Set(path, picked);
                Log("site › " + Path.GetFileNameWithoutExtension(path) + ": " + HatchSite.CardWords(picked) + " — kept on its Drawings card");
            }
            catch (Exception ex) { Fault.Note("SuitePalette.AskSiteIfDue", ex); }
        }

        private void RestStatus(string text) { Flash(text); }

        /// <summary>Say a palette message where it cannot be lost while a command is running: the command line.
        /// Best effort — never throws here; when no drawing is open yet the message waits and is said on the
        /// first one.</summary>
        private void Flash(string message)
        {
            try
            {
                // Line breaks are flattened so the message stays on one command-line line.
                if (string.IsNullOrEmpty(message)) return;
                string line = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (line.Length == 0) return;
                // The same text twice in a row is said once; it is remembered even when it is only
                // queued.
                if (string.Equals(line, _lastSaid, StringComparison.Ordinal)) return;   // said twice in a row is said once
                _lastSaid = line;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no drawing open, only the last UnsaidMax messages are kept, and older ones
                // are dropped.
                if (doc == null) { _unsaid.Enqueue(line); while (_unsaid.Count > UnsaidMax) _unsaid.Dequeue(); try { Fault.Act(line + " (no drawing open — said on the first one)"); } catch { } return; }
                while (_unsaid.Count > 0) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + _unsaid.Dequeue() + "\n");
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n");
            }
            catch { }
        }

        private void EndFlash() { }

        /// <summary>The status sink of this palette, made on first use.</summary>
        private StatusSink PjOut
        {
            get { return _pjOut ?? (_pjOut = new StatusSink(this)); }
        }
    }
}
