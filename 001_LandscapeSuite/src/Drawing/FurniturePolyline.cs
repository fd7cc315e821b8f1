using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Drawing
{
    // LSSIZEPOLY — an Irregular size's points straight from a drawn polyline, read
    // into the CARD; the size's plan writes back through LSSIZE's Enter.
    // FurnitureSizeCommand calls only its Read.
    internal static class FurniturePolyline
    {
        // Select a polyline, read its vertices, hand them to FurnitureShapes'
        // FromPolyline (the single screen) and leave the result in
        // FurnitureShapes.PickedPoints for the card to read. PickedFrom names where
        // they came from, for the card's Use word. A read only — no write.
        // Returns the command-line line both commands speak.
        internal static string Read(Document doc)
        {
            var ed = doc.Editor;
            var peo = new PromptEntityOptions("\nSelect a closed polyline to make an Irregular size from: ");
            peo.SetRejectMessage("\nA polyline, please (a closed one).");
            peo.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult per = ed.GetEntity(peo);
            // Any status other than OK, including a cancel, reads nothing and leaves the earlier
            // PickedPoints as they were.
            if (per.Status != PromptStatus.OK) return "LSSIZEPOLY cancelled — nothing read.";

            // The polyline's stored vertices and bulges, mirrored when its normal
            // points down.
            var verts = new List<ShapePt>();
            bool closed;
            string handle;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var pl = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                if (pl == null) { tr.Commit(); return "That is not a polyline — nothing read."; }
                closed = pl.Closed;
                handle = pl.Handle.ToString();
                // A polyline with a downward normal has its X and bulge signs flipped, so the
                // shape and the turn of its arcs come out as seen from above.
                bool flipped = pl.Normal.Z < 0;
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point2d v = pl.GetPoint2dAt(i);
                    double bulge = pl.GetBulgeAt(i);
                    verts.Add(flipped ? new ShapePt(-v.X, v.Y, -bulge)
                                      : new ShapePt(v.X, v.Y, bulge));
                }
                tr.Commit();
            }
            // A polyline not flagged Closed is still accepted when its last vertex sits on its
            // first within 1e-6 drawing units.
            if (!closed && verts.Count > 1)
            {
                ShapePt f0 = verts[0], fl = verts[verts.Count - 1];
                if (Math.Abs(f0.X - fl.X) > 1e-6 || Math.Abs(f0.Y - fl.Y) > 1e-6)
                    return "That polyline is open — close it (PEDIT, Close) and pick it again. Nothing read.";
            }

            // The scale in millimetres per unit goes to FromPolyline with the vertices, which are
            // still in drawing units.
            double mpu = ThumbnailService.MmPerUnitOf(doc.Database);
            string problem;
            List<ShapePt> picked = FurnitureShapes.FromPolyline(verts, mpu, out problem);
            if (picked == null) return "That polyline cannot be a size: " + problem + " Nothing read.";
            // Set only after FromPolyline succeeds, so a polyline it rejects never replaces the
            // points already picked.
            FurnitureShapes.PickedPoints = picked;
            string drawing; try { drawing = Path.GetFileName(doc.Name); } catch { drawing = "this drawing"; }
            FurnitureShapes.PickedFrom = "the polyline " + handle + " in " + drawing;
            // The size reported on the line is measured from the picked points, so it matches what
            // the card will use.
            ShapeGeom shape = FurnitureShapes.Geometry(new ShapeSpec { Kind = "irr", Points = picked });
            return "Read " + picked.Count + " corners, "
                + MadeUnits.PlainSet(new[] { shape.W, shape.H }) + (MadeUnits.Imperial() ? "" : " " + MadeUnits.Unit())
                + ". On a size's card pick Irregular, then Use the Polyline Read.";
        }
    }
}
