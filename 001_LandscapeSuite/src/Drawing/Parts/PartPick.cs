/*
 * Asks the person to pick lines, arcs, circles and polylines and then a base point, and turns each
 * readable object into a run of points in millimetres from that base. PickView does the picking
 * and reading. DrawPart calls it for a front and an optional section, asks how the part stretches
 * and what it is called, and keeps it on a shelf. KeepView calls it for one view kept under a
 * given file id. Both save the part through DrawnParts and then write the picked objects as a DWG
 * through WriteDwg, which uses the Picked ids and base point.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.TitleBlocks;

namespace LandscapeSuite.Drawing.Parts
{
    /// <summary>
    /// Picks a view of a part FROM THE DRAWING — the lines the person
    /// drew become true-size millimetres, measured from the
    /// point they say is the part's base, and kept in the part library.
    /// Reads lines, arcs, circles and polylines;
    /// anything else on the pick is left out and said so.
    /// </summary>
    internal static class PartPick
    {
        /// <summary>What a pick gathered: each object as a run of points.</summary>
        internal sealed class Picked
        {
            /// <summary>
            /// The base point in world coordinates; WriteDwg uses it as the base of the written
            /// drawing.
            /// </summary>
            public Point3d BaseWcs;          // where it stood, in WCS
            /// <summary>
            /// Counts non-entities and unread object types only; runs dropped for having fewer than
            /// two points are not counted.
            /// </summary>
            public int Skipped;              // objects the reader leaves out
            /// <summary>
            /// Each run holds one object's points; a third value on a point carries the bulge of
            /// the segment that starts there, as polyline bulges do.
            /// </summary>
            public List<List<ShapePt>> Runs = new List<List<ShapePt>>();
            /// <summary>
            /// Filled in step with Runs, so the nth id is the object behind the nth run.
            /// </summary>
            public ObjectIdCollection Ids = new ObjectIdCollection();
        }

        /// <summary>Pick a view's lines and its base point, in millimetres from that point.</summary>
        internal static Picked PickView(Autodesk.AutoCAD.ApplicationServices.Document doc, string what, out string said)
        {
            said = "";
            Editor ed = doc.Editor;
            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\n" + Brand.LinePrefix + " Select the lines of " + what
                    + " (lines, arcs, circles, polylines): "
            };
            var pick = ed.GetSelection(opts);
            if (pick.Status != PromptStatus.OK) { said = "Nothing picked for " + what + "."; return null; }
            var pt = ed.GetPoint("\n" + Brand.LinePrefix + " Its base point (where it stands on the ground, at its middle): ");
            if (pt.Status != PromptStatus.OK) { said = "No base point for " + what + "."; return null; }

            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            Matrix3d toUcs = ucs.Inverse();
            Vector3d wcsZ = Vector3d.ZAxis.TransformBy(ucs);
            double mmPer = ThumbnailService.MmPerUnitOf(doc.Database);

            // GetPoint answers in UCS coordinates, so the point is moved into world coordinates
            // for the written drawing.
            var done = new Picked { BaseWcs = pt.Value.TransformBy(ucs) };
            // Kept in UCS coordinates, because map subtracts it only after a point has been
            // brought into the UCS.
            Point3d baseW = pt.Value;
            // a flat view with its UCS looking up reads through DrawnParts.FromUcs;
            // any other view is taken into the UCS and measured there.
            var cs = ucs.CoordinateSystem3d;
            // Flat means the UCS Z axis lies within a hair of world Z, up or down.
            bool flat = Math.Abs(cs.Zaxis.Z) > 0.999999;
            // The UCS X axis rotation in degrees, e.g. an X axis along world Y gives 90; the sign
            // flips when the UCS looks down.
            double ang = Math.Atan2(cs.Xaxis.Y, cs.Xaxis.X) * 180.0 / Math.PI
                * (cs.Zaxis.Z < 0 ? -1 : 1);
            Func<Point3d, ShapePt> map = w =>
            {
                // Only a flat, upward UCS goes through FromUcs; one looking down falls through to
                // the matrix path.
                if (flat && cs.Zaxis.Z > 0)
                    return DrawnParts.FromUcs(w.X, w.Y, cs.Origin.X, cs.Origin.Y,
                        ang, baseW.X, baseW.Y, mmPer);
                Point3d u = w.TransformBy(toUcs);
                // With 1000 mm per unit, a base at (100,50) and a point at (110,50) give
                // (10000,0).
                return new ShapePt((u.X - baseW.X) * mmPer, (u.Y - baseW.Y) * mmPer);
            };

            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in pick.Value.GetObjectIds())
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) { done.Skipped++; continue; }
                    var run = new List<ShapePt>();
                    if (ent is Polyline pl)
                    {
                        // Bulges turn about the polyline's own normal, so one facing against the
                        // UCS Z has its bulges negated to keep the arcs bending the same way.
                        double dir = pl.Normal.DotProduct(wcsZ) < 0 ? -1 : 1;
                        for (int k = 0; k < pl.NumberOfVertices; k++)
                        {
                            ShapePt vv = map(pl.GetPoint3dAt(k));
                            // An open polyline's last vertex starts no segment, so its bulge is
                            // set to 0.
                            bool last = (k == pl.NumberOfVertices - 1) && !pl.Closed;
                            run.Add(new ShapePt(vv.X, vv.Y, last ? 0 : pl.GetBulgeAt(k) * dir));
                        }
                        // A closed polyline repeats its first point, giving the closing segment
                        // (whose bulge sits on the last vertex) a point to end on.
                        if (pl.Closed && run.Count > 1) run.Add(new ShapePt(run[0].X, run[0].Y));
                    }
                    else if (ent is Line ln)
                    {
                        run.Add(map(ln.StartPoint));
                        run.Add(map(ln.EndPoint));
                    }
                    else if (ent is Arc arc)
                    {
                        // The sweep is brought into (0, 2π]: a start of 350° and an end of 10°
                        // give -340°, then 20°.
                        double sweep = arc.EndAngle - arc.StartAngle;
                        while (sweep <= 0) sweep += 2 * Math.PI;
                        double dir = arc.Normal.DotProduct(wcsZ) < 0 ? -1 : 1;
                        ShapePt s = map(arc.StartPoint);
                        // A bulge is the tangent of a quarter of the sweep: 180° gives 1, 90°
                        // gives about 0.414.
                        run.Add(new ShapePt(s.X, s.Y, Math.Tan(sweep / 4) * dir));
                        run.Add(map(arc.EndPoint));
                    }
                    else if (ent is Circle cir)
                    {
                        // a circle becomes its two bulged halves
                        Vector3d off = cir.Normal.GetPerpendicularVector() * cir.Radius;
                        // Two opposite points on the circle; a bulge of 1 on each makes two half
                        // circles.
                        ShapePt a1 = map(cir.Center + off), a2 = map(cir.Center - off);
                        run.Add(new ShapePt(a1.X, a1.Y, 1));
                        run.Add(new ShapePt(a2.X, a2.Y, 1));
                        // The first point is repeated so the second half circle has an end.
                        run.Add(new ShapePt(a1.X, a1.Y));
                    }
                    else { done.Skipped++; continue; }
                    // A run with fewer than two points, such as a single-vertex polyline, is
                    // dropped without a count or a message.
                    if (run.Count < 2) continue;
                    done.Runs.Add(run);
                    done.Ids.Add(id);
                }
                tr.Commit();
            }
            if (done.Runs.Count == 0)
            { said = "Nothing readable in what was picked for " + what + " (lines, arcs, circles and polylines are read)."; return null; }
            // Gives, e.g., "1 object left out" or "3 objects left out"; this is returned alongside
            // the pick, not as a failure.
            if (done.Skipped > 0)
                said = done.Skipped + (done.Skipped == 1 ? " object" : " objects")
                    + " left out (only lines, arcs, circles and polylines are read).";
            return done;
        }

        /// <summary>The picked lines kept as a true-size DWG beside the part it belongs to.</summary>
        internal static string WriteDwg(Autodesk.AutoCAD.ApplicationServices.Document doc, Picked p, string path)
        {
            // Returns an empty string on success and a reason otherwise; callers test for length
            // 0.
            if (p == null || p.Ids.Count == 0) return "nothing to write";
            try
            {
                // the document's read lock is held while the block is written;
                // nothing is changed.
                using (UndoGroup.ReadLock(doc))
                using (var wb = doc.Database.Wblock(p.Ids, p.BaseWcs))
                {
                    // Wblock copies the picked objects into a new database based on BaseWcs; a
                    // failed save returns SaveNew's reason, or "not written" if it gives none.
                    if (!SafeDwg.SaveNew(wb, path, out string savedAs)) return savedAs ?? "not written";
                }
                return "";
            }
            catch (Exception e) { Fault.Note("PartPick.WriteDwg", e); return e.Message; }
        }

        /// <summary>Draw a part of our own: its front pick, then its section, named and kept.</summary>
        internal static DrawnPart DrawPart(Autodesk.AutoCAD.ApplicationServices.Document doc, string shelf, string slot, out string said)
        {
            said = "";
            Editor ed = doc.Editor;
            var sh = PartCatalog.Find(shelf);
            // An unknown shelf or slot leaves word as the raw slot text.
            PartSlot pslot = sh == null ? null : sh.Slot(slot);
            string word = pslot == null ? slot : pslot.Name;
            string why;
            // why is kept so a note about left-out objects ends up in the final message.
            var front = PickView(doc, "the part's front elevation", out why);
            if (front == null) { said = why; return null; }

            var dp = new DrawnPart { Shelf = shelf, Slot = slot };
            dp.Views["front"] = front.Runs;

            var secOpts = new PromptKeywordOptions(
                "\n" + Brand.LinePrefix + " Pick its section too? [Yes/No] <Yes>: ")
            { AppendKeywordsToMessage = false, AllowNone = true };
            secOpts.Keywords.Add("Yes");
            secOpts.Keywords.Add("No");
            var sec = ed.GetKeywords(secOpts);
            string saidSec;
            // Anything but an explicit No picks the section, so Enter takes the Yes default;
            // Cancel stops the whole draw. A failed section pick just leaves the part without a
            // section.
            if (sec.Status != PromptStatus.OK || sec.StringResult != "No")
            {
                if (sec.Status == PromptStatus.Cancel)
                { said = "Draw a Part cancelled — nothing kept."; return null; }
                var sc = PickView(doc, "the part's section", out saidSec);
                if (sc != null) dp.Views["section"] = sc.Runs;
            }

            // what stretches with the size
            var mode = new PromptKeywordOptions(
                "\n" + Brand.LinePrefix + " What stretches with the size? [Both/Along/Up/None] <Both>: ")
            { AppendKeywordsToMessage = false, AllowNone = true };
            foreach (string k in new[] { "Both", "Along", "Up", "None" }) mode.Keywords.Add(k);
            var how = ed.GetKeywords(mode);
            if (how.Status == PromptStatus.Cancel)
            { said = "Draw a Part cancelled — nothing kept."; return null; }
            // Enter gives "both"; a chosen keyword is lowercased, e.g. "Along" becomes "along".
            dp.Stretch = how.Status == PromptStatus.OK && !string.IsNullOrEmpty(how.StringResult)
                ? how.StringResult.ToLowerInvariant() : "both";

            var nameIn = ed.GetString(new PromptStringOptions(
                "\n" + Brand.LinePrefix + " Name the " + word.ToLowerInvariant()
                + " (it joins the shelf for every project): ") { AllowSpaces = true });
            if (nameIn.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(nameIn.StringResult))
            { said = "No name — nothing kept."; return null; }
            // The trimmed name is title-cased, and FreeName then gives an id drawn from shelf,
            // slot and that name.
            dp.Name = TbImport.TitleCase(nameIn.StringResult.Trim());
            dp.Id = DrawnParts.FreeName(shelf, slot, dp.Name);

            string dir = DrawnParts.PartsDir(shelf, slot);
            // Checked before anything is saved, so a part without a folder is never kept half-way.
            if (dir == null) { said = "No library folder is set, so a drawn part has nowhere to live."; return null; }
            string err;
            // A null from SavePart means the part was not kept, with err as the reason.
            if (DrawnParts.SavePart(dp, out err) == null) { said = err; return null; }
            // The DWG is written from the front pick only and named after the part's id; failing
            // to write it still returns the part.
            string saved = WriteDwg(doc, front, System.IO.Path.Combine(dir, dp.Id + ".dwg"));
            said = "Drew " + dp.Name + " for " + word + (saved.Length == 0
                ? "; its drawing kept in the library folder."
                : "; its drawing was not written (" + saved + "), the part works from its lines.")
                + (why.Length > 0 ? " " + why : "");
            return dp;
        }

        /// <summary>Keep a view the person drew as a part of its own, on the size it was drawn at.</summary>
        internal static DrawnPart KeepView(Autodesk.AutoCAD.ApplicationServices.Document doc, string view, string fileId, string sizeKey, out string said)
        {
            said = "";
            string why;
            // Any view other than front or section is worded as the plan.
            string word = view == "front" ? "the front elevation" : view == "section" ? "the section" : "the plan";
            var p = PickView(doc, word + " you drew", out why);
            if (p == null) { said = why; return null; }
            // The file id serves as both id and name; sizeKey ties the view to the size it was
            // drawn at.
            var dp = new DrawnPart { Id = fileId, Name = fileId, SizeKey = sizeKey };
            dp.Views[view] = p.Runs;
            string err;
            if (DrawnParts.SaveView(dp, fileId, out err) == null) { said = err; return null; }
            string vdir = DrawnParts.ViewsDir();
            // With no views folder, no DWG is written, but the saved view is still returned.
            string saved = vdir == null ? "no library folder"
                : WriteDwg(doc, p, System.IO.Path.Combine(vdir, fileId + ".dwg"));
            said = "Kept " + word + " on the size" + (saved.Length == 0 ? "." : " (its drawing was not written: " + saved + ").")
                + (why.Length > 0 ? " " + why : "");
            return dp;
        }
    }
}
