using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Turns messy CAD linework into a closed boundary polyline.
    /// </summary>
    /// <remarks>
    /// <para>
    /// You select all the linework that is supposed to enclose an area, pick a point inside it, and it runs
    /// AutoCAD's own <c>-BOUNDARY</c> against it, with the gap tolerance set up.
    /// </para>
    /// <para>
    /// Once a boundary was built, the selected source linework is erased.
    /// </para>
    /// </remarks>
    public static class BoundaryBuilder
    {
        /// <summary>
        /// True from the start of the command-context callback until the report is written. It is
        /// cleared on both the "nothing built" return and the normal end.
        /// </summary>
        public static bool IsBusy { get; private set; }

        public static void Run()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                AcadApp.ShowAlertDialog("Open a drawing first.");
                return;
            }
            Editor ed = doc.Editor;

            // --- The linework that is supposed to enclose the area ---
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { /* ignore */ }
            PromptSelectionOptions selOpts = new PromptSelectionOptions
            {
                MessageForAdding = "\n" + Brand.LinePrefix + " Select the messy linework to close up (lines / arcs / part-polylines): ",
            };
            PromptSelectionResult sel = ed.GetSelection(selOpts);
            if (sel.Status != PromptStatus.OK) return;
            // The source ids are copied now, before -BOUNDARY runs, so the erase step only ever
            // touches what the user selected.
            List<ObjectId> garbage = new List<ObjectId>(sel.Value.GetObjectIds());

            // --- The point inside it ---
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { /* ignore */ }
            PromptPointResult pr = ed.GetPoint("\n" + Brand.LinePrefix + " Pick a point INSIDE the area to close: ");
            if (pr.Status != PromptStatus.OK) return;
            // The point is in the current UCS as returned by GetPoint and is passed straight to
            // -BOUNDARY as its pick point.
            Point3d inside = pr.Value;

            // --- The gap tolerance: how far apart two ends can be and still count as closed ---
            // Default is about 10 mm' worth, because a real site plan drawn by two firms is never exact.
            double gap = GapDefault(doc.Database);
            PromptDistanceOptions dopts = new PromptDistanceOptions("\n" + Brand.LinePrefix + " Gap tolerance to bridge (bigger = forgives bigger gaps)")
            {
                DefaultValue = gap,
                UseDefaultValue = true,
                AllowNegative = false,
            };
            PromptDoubleResult gr = ed.GetDistance(dopts);
            // Enter without typing, or any other status such as cancel, keeps the default instead
            // of aborting. Only the selection and point prompts end the command.
            if (gr.Status == PromptStatus.OK) gap = gr.Value;
            // The prompt disallows negatives, but the clamp also covers the computed default. The
            // final tolerance therefore always lies between 0 and 5000 drawing units.
            if (gap < 0) gap = 0;
            // A gap this wide would bridge genuinely separate spaces; cap it so a stray keystroke
            // can't merge two unrelated blocks into one boundary.
            if (gap > 5000) gap = 5000;

            // Run -BOUNDARY in the command context, inside an undo mark.
            AcadApp.DocumentManager.ExecuteInCommandContextAsync(async (o) =>
            {
                IsBusy = true;
                Database db = doc.Database;
                bool undo = await UndoGroup.Open(ed);

                // Null means the variable could not be read. The finally then leaves that variable
                // as it is, rather than writing back a value it never had.
                object? savedGap = null, savedBound = null, savedIsland = null;
                try { savedGap = AcadApp.GetSystemVariable("HPGAPTOL"); } catch { /* ignore */ }
                try { savedBound = AcadApp.GetSystemVariable("HPBOUND"); } catch { /* ignore */ }
                try { savedIsland = AcadApp.GetSystemVariable("HPISLANDDETECTION"); } catch { /* ignore */ }

                List<ObjectId> newIds = new List<ObjectId>();
                // Collects every polyline appended to the database while -BOUNDARY runs. This
                // list, not the command's result, is what decides whether anything was built and
                // what may be erased.
                ObjectEventHandler added = new ObjectEventHandler((s, e) =>
                {
                    try { if (e.DBObject is Polyline) newIds.Add(e.DBObject.ObjectId); } catch { /* ignore */ }
                });
                try
                {
                    try { AcadApp.SetSystemVariable("HPGAPTOL", gap); } catch { /* ignore */ }
                    // HPBOUND 1: the boundary comes back as a polyline, not a region.
                    try { AcadApp.SetSystemVariable("HPBOUND", 1); } catch { /* ignore */ }
                    // Honour islands (the hole inside a courtyard) — a boundary that swallowed its own island
                    // would measure an area the owner does not have.
                    try { AcadApp.SetSystemVariable("HPISLANDDETECTION", 1); } catch { /* ignore */ }

                    // Subscribed only after the system variables are set, and unsubscribed in the
                    // finally, so only objects appended during the command itself are counted.
                    db.ObjectAppended += added;
                    try
                    {
                        // Passing a POINT (not an entity) makes -BOUNDARY boundary the area around it.
                        // The boundary set is limited to the selected linework, so other visible geometry is not used.
                        await ed.CommandAsync("_-BOUNDARY", "_A", "_B", "_N", SelectionSet.FromObjectIds(garbage.ToArray()), "", "", inside, "");
                    }
                    catch { /* the command prompts differ between versions; the added-objects handler is enough */ }
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Close-area failed: {0}\n", ex.Message);
                }
                finally
                {
                    db.ObjectAppended -= added;
                    // The restores run whether -BOUNDARY succeeded, threw or built nothing, so the
                    // user's hatch settings survive the command.
                    if (savedGap != null)
                        try { AcadApp.SetSystemVariable("HPGAPTOL", savedGap); } catch (System.Exception e) { Fault.Note("BoundaryBuilder — HPGAPTOL not restored", e); }
                    if (savedBound != null)
                        try { AcadApp.SetSystemVariable("HPBOUND", savedBound); } catch (System.Exception e) { Fault.Note("BoundaryBuilder — HPBOUND not restored", e); }
                    if (savedIsland != null)
                        try { AcadApp.SetSystemVariable("HPISLANDDETECTION", savedIsland); } catch (System.Exception e) { Fault.Note("BoundaryBuilder — HPISLANDDETECTION not restored", e); }
                }

                // An empty list means no loop was formed. Returning here leaves the selection
                // untouched, but the undo mark is still closed and IsBusy is still cleared on this
                // path.
                if (newIds.Count == 0)
                {
                    // Nothing was closed. Say so before touching anything — BOUNDARY can fail to form a loop
                    // (a gap bigger than the tolerance, or the point outside every enclosed area), and in that
                    // case there IS no replacement and the selection must survive.
                    ed.WriteMessage("\n" + Brand.LinePrefix + " No closed boundary found around that point. "
                        + "Make sure the point is inside an enclosed area, and raise the gap tolerance "
                        + "if the linework has bigger gaps.\n");
                    await UndoGroup.Close(ed, undo);
                    IsBusy = false;
                    return;
                }

                // Erase the SELECTED source linework — but only now that we know a boundary was built.
                // BOUNDARY does not remove it, and left in place it sits stacked on the same lines, where a
                // double-click (which finds the SMALLEST thing under the cursor) edits it instead of the new
                // boundary. All erasures go through one transaction.
                int removed = 0, failed = 0;
                System.Exception? anyFailure = null;
                bool erased = false;
                System.Exception? eraseFault = null;
                try
                {
                    // All erasures share one transaction. A failure that escapes the per-object
                    // catch discards every erase made in it.
                    using (Transaction t = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in garbage)
                        {
                            // A picked source polyline could share an id with a new boundary only
                            // if it were also in newIds; skipping it keeps the result from being
                            // erased with its own source.
                            if (newIds.Contains(id)) continue;   // never erase the boundary we just built
                            try
                            {
                                Entity? e = t.GetObject(id, OpenMode.ForWrite) as Entity;
                                // Objects already erased are skipped without being counted. An id
                                // that does not open as an Entity is neither removed nor failed.
                                if (e != null && !e.IsErased) { e.Erase(); removed++; }
                            }
                            catch (System.Exception ex)
                            {
                                failed++;
                                // Only the first exception is kept for the log. The rest are
                                // reflected in the count alone.
                                if (anyFailure == null) anyFailure = ex;
                            }
                        }
                        t.Commit();
                    }
                    // Set only after Commit. It is still true when some single objects failed,
                    // because those failures are counted in failed and do not abort the loop.
                    erased = true;
                }
                catch (System.Exception ex)
                {
                    // The whole transaction failed — the selection is still in the drawing.
                    eraseFault = ex;
                    Fault.Note("BoundaryBuilder — the source linework was NOT removed", ex);
                    // The transaction never committed, so any Erase calls already counted were
                    // rolled back. Reporting them would overstate the result.
                    removed = 0;   // nothing was erased, so nothing was removed
                }

                // The summary is kept out of the transaction above, but a count that silently hides failures
                // would let a locked object go unnoticed while the user thinks the linework is gone.
                if (failed > 0 && anyFailure != null)
                    Fault.Note("BoundaryBuilder — " + failed + " selected object(s) could not be erased and are still in the drawing", anyFailure);

                // Close the undo mark before the screen update and the report.
                await UndoGroup.Close(ed, undo);
                try { doc.Editor.Regen(); } catch { /* ignore */ }
                AcadApp.UpdateScreen();

                // The counts reported are the polylines captured by the handler and the objects
                // actually erased in the committed transaction.
                if (erased)
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Built {0} closed polyline(s); removed {1} source object(s).\n",
                        newIds.Count, removed);
                else
                    // The boundaries WERE built, so this must not read like a failure of the command — it is a
                    // careful note that the linework is still there underneath, and what to do about it.
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Built {0} closed polyline(s) — BUT THE SOURCE LINEWORK WAS NOT REMOVED"
                        + "{1}. It is still there, underneath the new boundary. Delete it by hand, or that area is measured twice.\n",
                        newIds.Count, eraseFault == null ? "" : " (" + eraseFault.Message + ")");

                // Shown only after a committed transaction. When the whole transaction failed, the
                // message above already says that everything is still there.
                if (erased && failed > 0)
                    ed.WriteMessage(Brand.LinePrefix + " {0} of the selected object(s) could NOT be erased and are still there under the new boundary — delete them by hand.\n", failed);

                IsBusy = false;
            }, null);
        }

        /// <summary>About 10 mm, expressed in the drawing's own units, as a "gap tolerance" default.</summary>
        /// <remarks>
        /// BOUNDARY's gap tolerance is an absolute drawing distance, so the default must be in the drawing's units.
        ///
        /// Going through <see cref="ThumbnailService.MmPerUnitOf"/> means this value and every metric label in the
        /// add-in come from the one conversion table, instead of this file keeping its own.
        ///
        /// A drawing with no unit set, or whose unit cannot be resolved, gets <c>0</c> (no gap bridging).
        /// </remarks>
        private static double GapDefault(Database db)
        {
            try
            {
                // No resolved unit at all → no default gap.
                if (ThumbnailService.UnitShortOf(db) == null) return 0.0;

                // One millimetre through the one conversion table, so this default and every label in the add-in
                // can never disagree about what a drawing unit is worth.
                double mmPerUnit = ThumbnailService.MmPerUnitOf(db);
                // For example, if a unit is worth 1000 mm this gives 0.01 units, and if a unit is
                // worth 1 mm it gives 10.
                return 10.0 / mmPerUnit;   // ≈ 10 mm expressed in the drawing's own units
            }
            catch
            {
                // Any failure in the unit lookup falls back to 0, which is no gap bridging. The
                // user can still type a value at the prompt.
                return 0.0;
            }
        }
    }
}
