using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing.Presentation;
using LandscapeSuite.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// LSBORDER — a border (a band round a hardscape area) placed, changed or removed after the lay, through the
    /// Border window. LSLAY's Lay window names the border already placed on its areas.
    /// </summary>
    public static class BorderPlacer
    {
        public static void Typed()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            if (DrawingLock.Refuse("LSBORDER")) return;
            // The sizes a border is laid with are in the drawing's unit, and the unit comes from this drawing or the
            // project, never assumed. No unit known → say so, lay nothing.
            if (ThumbnailService.UnitShortOf(db) == null)
            {
                Say(ed, "this drawing has no unit, and neither does the project — a border cannot be laid in an "
                    + "unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in "
                    + "Drawings ▸ this drawing ▸ Set Up Once ▸ Unit.");
                return;
            }
            var ids = LayPlacer.Pick(ed, "\nSelect the hardscape areas to border: ");
            // An empty list also covers a pick that found nothing, and both end without a message.
            if (ids.Count == 0) return;                       // pick cancelled, nothing to border: quiet
            if (RunOn(ed, db, ids))
            {
                // Only once the border is laid and the summary said: offer to follow the Lay.
                string follow = PresEngine.FollowLine();
                if (follow != null) Say(ed, follow);
            }
        }

        /// <summary>The whole business on an ALREADY-PICKED set of selection ids, against an active drawing. Shared by the
        /// typed command (pick → here) and the palette (its own pick → here): one path for both, so the palette does
        /// exactly what the command does.</summary>
        internal static bool RunOn(Editor ed, Database db, List<ObjectId> ids)
        {
            BorderScene.Result scene;
            var reasons = new List<string>();
            // The same mm-per-unit factor feeds both the read and the write, so sizes are
            // converted back by the factor they were converted with.
            double mmPerUnit = ThumbnailService.MmPerUnitOf(db);     // mm per drawing unit
            // The read runs in its own transaction, committed before the modal window opens, so no
            // transaction is held while the user works in the window.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                scene = BorderScene.Read(tr, db, ids, mmPerUnit, reasons);
                tr.Commit();
            }
            foreach (string r in reasons) Say(ed, r);
            if (scene.NotHardscape > 0)
                Say(ed, scene.NotHardscape + (scene.NotHardscape == 1 ? " area is" : " areas are")
                    + " not hardscape (planting): borders are for hardscape areas, and "
                    + (scene.NotHardscape == 1 ? "it was" : "they were") + " left out.");
            if (scene.Unreadable > 0)
                Say(ed, scene.Unreadable + (scene.Unreadable == 1 ? " area's" : " areas'")
                    + " boundary could not be read whole, and " + (scene.Unreadable == 1 ? "it was" : "they were")
                    + " left out.");
            // The counts above are said first, so an empty selection still tells which areas were
            // left out and why.
            if (scene.Selected.Count == 0)
            {
                Say(ed, "no placed hardscape area in the selection — nothing to border.");
                return false;
            }

            var items = BorderScene.Items();
            var draft = new BorderDraft(scene.Areas, scene.Info, items, scene.Placed, scene.Pairs, scene.Steps);
            // When exactly one placed border holds every selected area, that border reopens whole; otherwise the
            // selection opens as it is.
            var mine = scene.Placed.Where(b => scene.Selected.All(b.Areas.Contains)).ToList();
            if (mine.Count == 1) draft.OpenPlaced(mine[0].From);
            else draft.Open(scene.Selected);
            // Facing the +Z axis is the default when the first selected area's hatch can't be
            // read; the view basis is then built for a plan drawn flat in world XY.
            double[] normal = { 0.0, 0.0, 1.0 };
            // A failure reading the normal only costs the orientation, so it is swallowed and the
            // default normal stands rather than aborting the command.
            try
            {
                // Only the first selected area sets the orientation: its hatch normal is taken as
                // the plane every selected area lies in.
                if (scene.Ids.TryGetValue(scene.Selected[0], out ObjectId active))
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var h = tr.GetObject(active, OpenMode.ForRead) as Hatch;
                        if (h != null) { Vector3d n = h.Normal; normal = new[] { n.X, n.Y, n.Z }; }
                        tr.Commit();
                    }
            }
            catch { }
            LayPlacer.ViewBasis(ed, normal, out LayPt u, out LayPt v);
            Say(ed, draft.NAreas + (draft.NAreas == 1 ? " area" : " areas")
                + (draft.Lays.Count > 1 ? " in " + draft.Lays.Count + " borders" : "")
                + " — the Border window is open" + (items.Count == 0
                    ? " (the project has no hardscape variant with a size: nothing to border with yet)" : ""));
            var win = new BorderWindow(draft, scene.Looks, ThumbnailService.UnitShortOf(db), u, v);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(win);
            // A null result means the window was closed without choosing; the drawing is left
            // untouched and the follow-up line is not offered.
            if (win.Result == null) { Say(ed, "closed — nothing changed."); return false; }

            BorderDraw.Outcome o;
            // Changes are written in one transaction, so a whole commit or remove is a single undo
            // step, as the closing message promises.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Any result other than "remove" is taken as a commit.
                o = win.Result == "remove" ? BorderDraw.Remove(tr, db, draft, scene.Ids, mmPerUnit)
                    : BorderDraw.Commit(tr, db, draft, scene.Ids, mmPerUnit);
                tr.Commit();
            }
            Say(ed, win.Result == "remove"
                ? "border removed — " + o.Grown + (o.Grown == 1 ? " area" : " areas")
                    + " grown back to their outline. One Ctrl+Z brings it back."
                : (o.Borders == 1 ? "border" : o.Borders + " borders") + " placed — "
                    + o.BandObjects + " band " + (o.BandObjects == 1 ? "hatch" : "hatches") + ", "
                    + o.Shrunk + (o.Shrunk == 1 ? " field" : " fields") + " shrunk to the band's inner line"
                    + (o.Removed > 0 ? ", " + o.Removed + " taken away" : "")
                    + (o.Grown > 0 ? ", " + o.Grown + " grown back" : "") + ". One Ctrl+Z takes it back.");
            return true;
        }

        /// <summary>One line for the Lay window: the border already in this drawing for the picked areas (its name and
        /// how many rows), or null when there isn't one. Read only, so it can be called from inside the modal LSLAY
        /// window.</summary>
        internal static string Describe(Database db, List<ObjectId> ids)
        {
            try
            {
                BorderScene.Result scene;
                double mmPerUnit = ThumbnailService.MmPerUnitOf(db);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Reasons are collected into a throwaway list, because this path has no editor
                    // to say them in.
                    scene = BorderScene.Read(tr, db, ids, mmPerUnit, new List<string>());
                    tr.Commit();
                }
                if (scene.Selected.Count == 0) return null;
                // Unlike RunOn, one shared area is enough here, and when several borders touch the
                // pick the first one found is named.
                DraftLay mine = scene.Placed.FirstOrDefault(b => b.Areas.Any(scene.Selected.Contains));
                if (mine == null || string.IsNullOrEmpty(mine.Item)) return null;
                BorderItem item = BorderScene.Items().FirstOrDefault(i => i.Key == mine.Item);
                // A border whose item key no longer matches a project item is still described, as
                // "a border" with its row count.
                return (item != null ? item.Name : "a border") + " · " + mine.Rows + (mine.Rows == 1 ? " row" : " rows");
            }
            catch (System.Exception ex)
            {
                Fault.Note("BorderPlacer.Describe — the Lay window shows no border", ex);
                return null;                                                  // the window shows nothing; never a crash
            }
        }

        /// <summary>
        /// Any failure to write is swallowed, so a reporting error never interrupts the command.
        /// </summary>
        private static void Say(Editor ed, string s)
        {
            // How far the tool reached, said in the editor that called it.
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSBORDER › " + s); } catch { }
        }
    }
}
