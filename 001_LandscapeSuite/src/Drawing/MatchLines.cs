using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Match lines drawn on the sheets from the numbered key plan — the set reads as a set.
    ///
    /// Two things, because they are two ideas:
    ///   the seam — where cut N ends and the next begins, drawn once in model space so
    ///     every view of it shows the same line;
    ///   the match line — labelled ends of the same line that meet along a cut, drawn
    ///     in each sheet's own layout.
    ///
    /// They live on L-ANNO-MATCH and both stamp themselves as ours.
    /// </summary>
    public static class MatchLines
    {
        /// <summary>
        /// Fallback layer name. The layer actually drawn on comes from Layer.
        /// </summary>
        public const string LayerDefault = "L-ANNO-MATCH";
        public static string Layer { get { return ToolLayers.Of(ToolLayers.MatchLines); } }
        public const string App = "LS_MATCH";

        // -----------------------------------------------------------
        //  the seam — one line, one place, both layouts
        // -----------------------------------------------------------

        /// <summary>The drawing's own seams, in model space — one per cut boundary.</summary>
        public static int DrawSeams(Database db, Transaction tr, SheetSet.KeyPlan k, double mmPerUnit)
        {
            if (db == null || tr == null || k == null) return 0;
            // A scale of zero or below would divide by zero or flip the geometry, so it falls back
            // to 1.
            double mm = mmPerUnit > 0 ? mmPerUnit : 1;
            RegApp(db, tr);
            ObjectId lay = EnsureLayer(db, tr);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // Old seams are erased before redrawing, so calling this again replaces the seams
            // instead of stacking copies. Only entities stamped "seam" are touched.
            EraseOurs(tr, ms, "seam");

            int n = 0;
            foreach (SheetSet.Seam s in SheetSet.Seams(k))
            {
                Line ln = new Line(
                    new Point3d(s.X1 / mm, s.Y1 / mm, 0),
                    new Point3d(s.X2 / mm, s.Y2 / mm, 0));
                ln.SetDatabaseDefaults(db);
                ln.LayerId = lay;
                ln.LineWeight = LineWeight.LineWeight050;
                ms.AppendEntity(ln); tr.AddNewlyCreatedDBObject(ln, true);
                Mark(ln, "seam", s.A, s.B);
                n++;
            }
            return n;
        }

        // -----------------------------------------------------------
        //  match labels — on each sheet, in that sheet's own layout
        // -----------------------------------------------------------

        /// <summary>
        /// The match labels for one sheet's layout, placed through its viewport.
        /// <paramref name="vp"/> is the drawing's viewport on that layout; its window is
        /// what decides which ends are visible and which way is out, so it must exist
        /// before this is called.
        /// </summary>
        public static int LabelSheet(Database db, Transaction tr, Layout lay, Viewport vp,
            SheetSet.KeyPlan k, int cut, double mmPerUnit,
            Func<int, string> textFor, double textMm, bool outside, bool drawLine)
        {
            // Cuts are numbered from 1, so a cut below 1 draws nothing.
            if (db == null || tr == null || lay == null || vp == null || k == null
                || cut < 1 || textFor == null) return 0;
            double mm = mmPerUnit > 0 ? mmPerUnit : 1;
            // Text height falls back to 2.5 paper units when it is not positive.
            double h = textMm > 0 ? textMm : 2.5;
            RegApp(db, tr);
            ObjectId lineLay = EnsureLayer(db, tr);
            ObjectId textStyle = TitleBlockWriter.EnsureStyle(db, tr, "Arial");
            BlockTableRecord psBtr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);

            double cx = vp.CenterPoint.X, cy = vp.CenterPoint.Y;
            double halfW = vp.Width / 2.0, halfH = vp.Height / 2.0;
            List<SheetSet.Frame> frames = SheetSet.Frames(k);

            // Each match end is written twice across a pair of sheets — two ends of one
            // line, one per sheet — so draw only the end on this sheet, and let the
            // sheet beside it hold the other.
            int written = 0;
            foreach (SheetSet.Seam s in SheetSet.SeamsOf(k, cut))
            {
                double ax, ay, bx, by;
                Paper(vp, s.X1 / mm, s.Y1 / mm, out ax, out ay);
                Paper(vp, s.X2 / mm, s.Y2 / mm, out bx, out by);
                // Ends are clipped to the viewport window. A seam lying wholly outside the window
                // gets no label on this sheet.
                if (!SheetSet.Clip(ref ax, ref ay, ref bx, ref by,
                        cx - halfW, cy - halfH, cx + halfW, cy + halfH)) continue;
                // A visible piece shorter than twice the text height is too short to carry a label
                // and is skipped.
                if (Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)) < h * 2) continue;

                // s.B is a 1-based cut number that indexes the frame list. A value out of range
                // skips the seam.
                SheetSet.Frame fr = s.B >= 1 && s.B <= frames.Count ? frames[s.B - 1] : null;
                if (fr == null) continue;
                double tx, ty;
                // The neighbour frame's centre, mapped onto paper, tells LabelPlace which side
                // faces the other sheet.
                Paper(vp, fr.Cx / mm, fr.Cy / mm, out tx, out ty);

                if (drawLine)
                {
                    Line ln = new Line(new Point3d(ax, ay, 0), new Point3d(bx, by, 0));
                    ln.SetDatabaseDefaults(db);
                    ln.LayerId = lineLay;
                    ln.LineWeight = LineWeight.LineWeight050;
                    psBtr.AppendEntity(ln); tr.AddNewlyCreatedDBObject(ln, true);
                    Mark(ln, "line", cut, s.B);
                }

                // A null or empty label text skips the text and its outline, but the line may
                // already have been drawn.
                string text = textFor(s.B) ?? "";
                if (text.Length == 0) continue;
                double tlx, tly, ang;
                double[] quad;
                SheetSet.LabelPlace(ax, ay, bx, by, tx, ty, h, text.Length,
                    outside, out tlx, out tly, out ang, out quad);
                DBText t = new DBText();
                t.SetDatabaseDefaults(db);
                t.LayerId = lineLay; t.TextStyleId = textStyle; t.Height = h;
                t.TextString = text;
                t.Rotation = ang;
                t.HorizontalMode = TextHorizontalMode.TextCenter;
                Point3d at = new Point3d(tlx, tly, 0);
                // Position and AlignmentPoint are both set, because with TextCenter the alignment
                // point is what places the text.
                t.Position = at; t.AlignmentPoint = at;
                psBtr.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
                AlignIn(db, t);
                Mark(t, "label", cut, s.B);

                // the outline round the label — a closed polyline on the match layer.
                Polyline mask = new Polyline(3);
                // Only the first three corners of quad are used, so the outline is a closed
                // triangle.
                for (int i = 0; i < 3; i++)
                    mask.AddVertexAt(i, new Point2d(quad[2 * i], quad[2 * i + 1]), 0, 0, 0);
                mask.Closed = true;
                mask.SetDatabaseDefaults(db);
                mask.LayerId = lineLay;
                psBtr.AppendEntity(mask); tr.AddNewlyCreatedDBObject(mask, true);
                Mark(mask, "label", cut, s.B);
                written++;
            }
            return written;
        }

        // -----------------------------------------------------------
        //  the view, in paper terms
        //
        //  A viewport pictures the drawing through a view transform;
        //  this maps a model point onto the sheet through it.
        // -----------------------------------------------------------

        private static void Paper(Viewport vp,
            double wx, double wy, out double px, out double py)
        {
            SheetSet.ToPaper(wx, wy,
                vp.ViewTarget.X, vp.ViewTarget.Y, vp.TwistAngle,
                vp.ViewCenter.X, vp.ViewCenter.Y, vp.CustomScale,
                vp.CenterPoint.X, vp.CenterPoint.Y, out px, out py);
        }

        private static void AlignIn(Database db, DBText t)
        {
            // AdjustAlignment works against the working database, so it is switched to db for the
            // call and always restored afterwards.
            Database prev = HostApplicationServices.WorkingDatabase;
            try
            {
                if (!ReferenceEquals(prev, db)) HostApplicationServices.WorkingDatabase = db;
                t.AdjustAlignment(db);
            }
            catch { }
            finally { try { if (!ReferenceEquals(HostApplicationServices.WorkingDatabase, prev))
                            HostApplicationServices.WorkingDatabase = prev; } catch { } }
        }

        // -----------------------------------------------------------
        //  marks — stamp our own; erase only our own
        // -----------------------------------------------------------

        private static void EraseOurs(Transaction tr, BlockTableRecord space, string kind)
        {
            // IDs are copied first because erasing while iterating the record could disturb the
            // enumeration.
            List<ObjectId> ids = new List<ObjectId>();
            foreach (ObjectId id in space) ids.Add(id);
            foreach (ObjectId id in ids)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }   // erased by an earlier pass this transaction
                if (e == null || e.IsErased) continue;
                ResultBuffer rb = null;
                try { rb = e.GetXDataForApplication(App); } catch { rb = null; }
                if (rb == null) continue;
                bool ours;
                using (rb) { var v = rb.AsArray();
                    // v[0] is the app name and v[1] the kind, so entities are matched by kind
                    // alone, whatever their cut numbers.
                    ours = v.Length >= 2 && Convert.ToString(v[1].Value) == kind; }
                if (!ours) continue;
                e.UpgradeOpen(); e.Erase();
            }
        }

        /// <summary>
        /// Stamp an entity as drawn by us: the app's xdata carries the kind and the two
        /// cuts.
        /// </summary>
        private static void Mark(Entity e, string kind, int a, int b)
        {
            // Layout: 1001 holds the app name, 1000 the kind, and two 1071 integers hold cut a and
            // cut b. EraseOurs depends on the kind sitting second.
            using (ResultBuffer rb = new ResultBuffer(
                new TypedValue(1001, (object)App),
                new TypedValue(1000, (object)kind),
                new TypedValue(1071, (object)a),
                new TypedValue(1071, (object)b)))
            { e.XData = rb; }
        }

        private static void RegApp(Database db, Transaction tr)
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // Xdata can only be written under a registered app name, so the name is registered
            // before any Mark call.
            if (rat.Has(App)) return;
            rat.UpgradeOpen();
            RegAppTableRecord r = new RegAppTableRecord();
            r.Name = App; rat.Add(r); tr.AddNewlyCreatedDBObject(r, true);
        }

        private static ObjectId EnsureLayer(Database db, Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as it is, so a user's colour change on it is kept.
            if (lt.Has(Layer)) return lt[Layer];
            lt.UpgradeOpen();
            LayerTableRecord rec = new LayerTableRecord();
            rec.Name = Layer;
            rec.Color = Color.FromColorIndex(ColorMethod.ByAci, 1); // red — stands off the art
            ObjectId id = lt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }
    }
}
