using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    // Picking helpers for the Suite test window. A pick is read on the document's own
    // thread, in its own transaction.
    internal static class SpecTest
    {
        // Ask for a block reference. Returns its BlockTableRecord and a few facts about
        // it (its scale, layer, XData, width), or null if nothing was picked.
        public static SpecSample PickSample(string what)
        {
            SpecSample s = null;
            // The delegate runs through CommandBridge, so s is only set if the pick completes
            // there; every early return leaves it null.
            CommandBridge.RunInDocument(delegate (Document doc, Transaction tr)
            {
                Editor ed = doc.Editor;
                // Focus moves to the drawing so the prompt takes input at once; a failure here is
                // ignored and the pick still goes ahead.
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                PromptEntityOptions opt = new PromptEntityOptions("\n[Suite test] Pick the " + what + " (a placed block): ");
                opt.SetRejectMessage("\nThat is not a block reference.");
                opt.AddAllowedClass(typeof(BlockReference), false);
                PromptEntityResult r = ed.GetEntity(opt);
                if (r.Status != PromptStatus.OK) { return; }
                BlockReference br = tr.GetObject(r.ObjectId, OpenMode.ForRead) as BlockReference;
                if (br == null) { return; }
                // A dynamic block's own record may be an anonymous copy, so the dynamic definition
                // is kept and clones come from the named block.
                s = new SpecSample { BtrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord,
                                     Scale = br.ScaleFactors, Layer = br.Layer };
                try
                {
                    // The XData is copied out as an array so each clone can build its own
                    // ResultBuffer from it later.
                    ResultBuffer xd = br.XData;           // null unless this block carries XData
                    if (xd != null) { s.XData = xd.AsArray(); }
                }
                catch { }
                double width = 0;
                // Width stays 0 when the extents cannot be had, and the label then leaves the
                // width off.
                try { Extents3d ext; if (SafeExtents.TryGet(br, out ext)) { width = ext.MaxPoint.X - ext.MinPoint.X; } }
                catch { }
                s.WidthUnits = width;
                string name = "block";
                try { name = ((BlockTableRecord)tr.GetObject(s.BtrId, OpenMode.ForRead)).Name; } catch { }
                // The width is formatted with the invariant culture, so the decimal mark never
                // follows the user's locale.
                s.Say = name + (width > 0 ? "  ·  width " + width.ToString("0.##", CultureInfo.InvariantCulture) + " units" : "");
            });
            return s;
        }

        // Ask for a curve. With mustBeClosed an open curve is refused. Returns its id,
        // or ObjectId.Null if nothing usable was picked.
        public static ObjectId PickCurve(string what, bool mustBeClosed)
        {
            ObjectId id = ObjectId.Null;
            CommandBridge.RunInDocument(delegate (Document doc, Transaction tr)
            {
                Editor ed = doc.Editor;
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                PromptEntityOptions opt = new PromptEntityOptions("\n[Suite test] Pick the " + what + ": ");
                opt.SetRejectMessage("\nThat is not a curve.");
                opt.AddAllowedClass(typeof(Curve), false);
                PromptEntityResult r = ed.GetEntity(opt);
                if (r.Status != PromptStatus.OK) { return; }
                // Only a boundary pick opens the curve to test Closed; an open pick is returned
                // without being read.
                if (mustBeClosed)
                {
                    Curve c = tr.GetObject(r.ObjectId, OpenMode.ForRead) as Curve;
                    if (c == null || !c.Closed) { ed.WriteMessage("\n[Suite test] That boundary is not closed.\n"); return; }
                }
                id = r.ObjectId;
            });
            return id;
        }

        // Ask for a single point. Null if it was cancelled.
        public static Point3d? PickPoint(string what)
        {
            Point3d? p = null;
            CommandBridge.RunInDocument(delegate (Document doc, Transaction tr)
            {
                Editor ed = doc.Editor;
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                PromptPointResult r = ed.GetPoint("\n[Suite test] Pick the " + what + ": ");
                if (r.Status == PromptStatus.OK) { p = r.Value; }
            });
            return p;
        }

        // Distances along a curve, measured from its start, at which stations fall. A curve
        // shorter than one spacing gets a single station at its middle. fitExactly divides the
        // length into whole equal spaces with a station at each end (the start only, on a closed
        // curve); otherwise the given spacing is kept and the leftover is split between the two
        // ends of an open curve.
        public static List<double> Stations(Curve c, double spacing, bool fitExactly)
        {
            List<double> outL = new List<double>();
            if (c == null || spacing <= 0) { return outL; }
            double len;
            // Length is taken as the distance between start and end parameters, so curves whose
            // start distance is not zero are measured correctly.
            try { len = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam); }
            catch { return outL; }
            if (len <= 0) { return outL; }
            bool closed = false;
            try { closed = c.Closed; } catch { }
            // A curve shorter than one spacing, say 3 units with spacing 5, gets one station at
            // 1.5.
            if (len < spacing) { outL.Add(len / 2.0); return outL; }
            if (fitExactly)
            {
                // Round, not floor, so a length of 10.4 with spacing 3 gives 3 spaces of about
                // 3.47 rather than being squeezed to 2.
                int n = Math.Max(1, (int)Math.Round(len / spacing));
                double sp = len / n;
                // A closed curve's end meets its start, so the last station is dropped to avoid
                // two on the same spot.
                int cnt = closed ? n : n + 1;
                // Min clamps rounding error so no station passes the curve's length.
                for (int i = 0; i < cnt; i++) { outL.Add(Math.Min(len, i * sp)); }
            }
            else
            {
                // Example: length 10, spacing 3 gives n = 3, 9 used, and 0.5 left at each end on
                // an open curve: stations 0.5, 3.5, 6.5, 9.5.
                int n = (int)Math.Floor(len / spacing);
                double used = n * (double)spacing;
                // A closed curve has no ends to centre on, so stations start at zero and the
                // leftover falls into the last gap.
                double off = closed ? 0 : (len - used) / 2.0;
                int cnt = closed ? n : n + 1;
                for (int i = 0; i < cnt; i++) { outL.Add(Math.Min(len, off + i * (double)spacing)); }
            }
            return outL;
        }

        // Where a station lies on the curve: the point itself and the angle the curve
        // runs there. False where the curve cannot say.
        public static bool AtDistance(Curve c, double dist, out Point3d pt, out double ang)
        {
            pt = Point3d.Origin; ang = 0;
            try
            {
                // The station distance is measured from the start, so the start's own distance is
                // added back before asking for the point.
                double start = c.GetDistanceAtParameter(c.StartParam);
                pt = c.GetPointAtDist(start + dist);
                double p = c.GetParameterAtDistance(start + dist);
                Vector3d d = c.GetFirstDerivative(p);
                // The angle is in radians in the XY plane, from the first derivative, and is used
                // directly as a block rotation.
                ang = Math.Atan2(d.Y, d.X);
                return true;
            }
            catch { return false; }
        }

        // A curve as 2-D points, sampled at equal distances along it (at least 32 of them).
        public static List<Point2d> Flatten(Curve c, int segments)
        {
            var outL = new List<Point2d>();
            try
            {
                double s = c.GetDistanceAtParameter(c.StartParam);
                double len = c.GetDistanceAtParameter(c.EndParam) - s;
                if (len <= 0) { return outL; }
                // At least 32 samples are taken so even a short or coarsely asked-for outline
                // still bends around arcs.
                int n = Math.Max(32, segments);
                // The end point is not added; the polygon closes implicitly from the last sample
                // back to the first.
                for (int i = 0; i < n; i++)
                {
                    Point3d p = c.GetPointAtDist(s + len * i / n);
                    outL.Add(new Point2d(p.X, p.Y));
                }
            }
            catch { }
            return outL;
        }

        // Whether a point lies inside a polygon (even-odd ray test).
        public static bool InPoly(List<Point2d> poly, double x, double y)
        {
            bool inside = false;
            // j trails i by one, so each pass tests the edge from poly[j] to poly[i], the first
            // pass being the closing edge.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                // The first test excludes horizontal edges, so the division below never has a zero
                // denominator.
                if ((poly[i].Y > y) != (poly[j].Y > y) &&
                    x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                { inside = !inside; }
            }
            return inside;
        }

        // Poisson-disc sampling inside a polygon: no two points closer than minDist, at most
        // cap of them. Seeded, so the same settings give the same points every time.
        public static List<Point2d> Poisson(List<Point2d> poly, double minDist, int seed, int cap)
        {
            var outp = new List<Point2d>();
            // Fewer than three points make no area, and a non-positive distance would never stop
            // filling.
            if (poly.Count < 3 || minDist <= 0) { return outp; }
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in poly)
            {
                if (p.X < minX) { minX = p.X; } if (p.X > maxX) { maxX = p.X; }
                if (p.Y < minY) { minY = p.Y; } if (p.Y > maxY) { maxY = p.Y; }
            }
            var rng = new Random(seed);
            // The cell side is minDist / sqrt 2, so a cell's diagonal equals minDist and a cell
            // holds at most one point.
            double cell = minDist / 1.41421356;
            int gw = Math.Max(1, (int)((maxX - minX) / cell) + 1), gh = Math.Max(1, (int)((maxY - minY) / cell) + 1);
            var grid = new int[gw, gh];
            for (int i = 0; i < gw; i++) { for (int j = 0; j < gh; j++) { grid[i, j] = -1; } }
            var active = new List<int>();

            Func<double, double, bool> farEnough = delegate (double x, double y)
            {
                // Two cells each way is enough: with cells of minDist / sqrt 2, any point closer
                // than minDist lies within two cells.
                int gi = (int)((x - minX) / cell), gj = (int)((y - minY) / cell);
                for (int i = Math.Max(0, gi - 2); i <= Math.Min(gw - 1, gi + 2); i++)
                {
                    for (int j = Math.Max(0, gj - 2); j <= Math.Min(gh - 1, gj + 2); j++)
                    {
                        int idx = grid[i, j]; if (idx < 0) { continue; }
                        double dx = outp[idx].X - x, dy = outp[idx].Y - y;
                        if (dx * dx + dy * dy < minDist * minDist) { return false; }
                    }
                }
                return true;
            };
            Action<double, double> add = delegate (double x, double y)
            {
                outp.Add(new Point2d(x, y));
                grid[(int)((x - minX) / cell), (int)((y - minY) / cell)] = outp.Count - 1;
                active.Add(outp.Count - 1);
            };
            // The first point is found by up to 400 random tries in the bounding box; a thin
            // polygon can miss every time and then the result is empty.
            for (int tries = 0; tries < 400 && outp.Count == 0; tries++)
            {
                double x = minX + rng.NextDouble() * (maxX - minX), y = minY + rng.NextDouble() * (maxY - minY);
                if (InPoly(poly, x, y)) { add(x, y); }
            }
            // The same seed and settings replay the same random sequence, so the same scatter
            // comes out every time.
            while (active.Count > 0 && outp.Count < cap)
            {
                int ai = rng.Next(active.Count);
                var o = outp[active[ai]];
                bool found = false;
                for (int tri = 0; tri < 30; tri++)
                {
                    // Candidates fall in the ring between minDist and 2 minDist around an active
                    // point, the usual 30 tries before it is retired.
                    double ang = rng.NextDouble() * Math.PI * 2.0, rad = minDist * (1.0 + rng.NextDouble());
                    double x = o.X + Math.Cos(ang) * rad, y = o.Y + Math.Sin(ang) * rad;
                    if (x < minX || x > maxX || y < minY || y > maxY) { continue; }
                    if (!InPoly(poly, x, y)) { continue; }
                    if (!farEnough(x, y)) { continue; }
                    add(x, y); found = true; break;
                }
                // A point that yields nothing in 30 tries can no longer grow and leaves the active
                // list.
                if (!found) { active.RemoveAt(ai); }
            }
            return outp;
        }

        // Place real clones of a sample at points: a BlockReference is built from the sample's
        // BlockTableRecord and carries the sample's own scale, layer and XData. These are genuine
        // entities in the drawing, removed by Undo. Returns how many were placed.
        public static int PlaceClones(SpecSample s, List<Point3d> pts, List<double> rots)
        {
            if (s == null || pts == null || pts.Count == 0) { return 0; }
            int made = 0;
            CommandBridge.RunInDocument(delegate (Document doc, Transaction tr)
            {
                Database db = doc.Database;
                // Clones go into the current space, so they land in whichever paper or model space
                // is active.
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                for (int i = 0; i < pts.Count; i++)
                {
                    try
                    {
                        var br = new BlockReference(pts[i], s.BtrId);
                        br.ScaleFactors = s.Scale;
                        // Rotations are optional and matched by index; points beyond the list keep
                        // rotation 0.
                        if (rots != null && i < rots.Count) { br.Rotation = rots[i]; }
                        // A layer that cannot be set leaves the clone on the current layer instead
                        // of losing it.
                        try { br.Layer = s.Layer; } catch { }
                        ms.AppendEntity(br);
                        tr.AddNewlyCreatedDBObject(br, true);
                        // XData is set only after the entity is in the database, since it needs
                        // its application names registered there.
                        if (s.XData != null) { try { br.XData = new ResultBuffer(s.XData); } catch { } }
                        made++;
                    }
                    catch { }
                }
                doc.Editor.WriteMessage("\n[Suite test] placed " + made + " clone(s).\n");
            });
            return made;
        }
    }

    // A transient preview: shows the spacing without altering the drawing.
    internal class SpecPreview
    {
        private readonly List<Live> _live = new List<Live>();

        // A transient on screen, with the document it was shown in.
        private class Live { public Drawable D; public Document Doc; }

        // Kept, with its document.
        private void Keep(Drawable d)
        {
            if (d == null) { return; }
            Live l = new Live { D = d };
            // The document is recorded so Clear can tell later whether the transient's drawing is
            // still open and current.
            try { l.Doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
            catch { }
            _live.Add(l);
        }

        // The spacing preview: a circle on every station.
        public void Show(List<Point3d> centers, List<double> radii, short colorIndex)
        {
            CommandBridge.RunInDocument(delegate (Document doc, Transaction tr)
            {
                TransientManager tm = TransientManager.CurrentTransientManager;
                var ic = new IntegerCollection();
                for (int i = 0; i < centers.Count; i++)
                {
                    try
                    {
                        // A missing radius defaults to 0.5 units; zero or negative radii draw
                        // nothing.
                        double r = radii != null && i < radii.Count ? radii[i] : 0.5;
                        if (r <= 0) { continue; }
                        var c = new Circle(centers[i], Vector3d.ZAxis, r);
                        c.ColorIndex = colorIndex;
                        // DirectShortTerm draws on top without entering the drawing, so nothing
                        // here is undoable or saved.
                        tm.AddTransient(c, TransientDrawingMode.DirectShortTerm, 128, ic);
                        Keep(c);
                    }
                    catch { }
                }
            });
        }

        // One already-built entity, previewed the same way; disposed if it cannot be shown.
        public void ShowEntity(Entity e)
        {
            if (e == null) { return; }
            CommandBridge.RunInDocument(delegate (Document doc, Transaction tr)
            {
                // On failure the entity is disposed because nothing else holds it, while once
                // shown it is kept until Clear.
                try { TransientManager.CurrentTransientManager.AddTransient(e, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection()); Keep(e); }
                catch { try { e.Dispose(); } catch { } }
            });
        }

        /// <summary>
        /// Erase the transients on screen. Ones of another open drawing stay kept for a later
        /// Clear; the rest go to TransientGraveyard, according to AuditRules.
        /// </summary>
        public void Clear()
        {
            if (_live.Count == 0) { return; }
            try
            {
                TransientManager tm = TransientManager.CurrentTransientManager;
                var ic = new IntegerCollection();
                var afterwards = new List<Live>();
                Autodesk.AutoCAD.ApplicationServices.Document active = null;
                try { active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
                catch { }
                foreach (Live l in _live)
                {
                    if (l == null || l.D == null) { continue; }
                    bool stillOpen = false;
                    try
                    {
                        // The open-document scan shows whether the transient's drawing has been
                        // closed since it was shown.
                        foreach (object open in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                        { if (open == l.Doc) { stillOpen = true; break; } }
                    }
                    catch { stillOpen = false; }
                    bool current = stillOpen && l.Doc == active;
                    bool erased = false;
                    // Only a transient of the current document is erased from the screen here.
                    if (current)
                    {
                        try { erased = tm.EraseTransient(l.D, ic); }
                        catch { erased = false; }
                    }
                    AuditRules.Transient route = AuditRules.MayFreeTransient(stillOpen, current, erased);
                    if (route == AuditRules.Transient.Keep) { afterwards.Add(l); continue; }
                    TransientGraveyard.Bury(l.D, route == AuditRules.Transient.Drop);
                }
                // Only kept entries survive the rebuild; everything else has been handed on.
                _live.Clear();
                _live.AddRange(afterwards);
                return;
            }
            catch { }
            // After a failure the list is emptied anyway, so Clear never retries the same entries.
            _live.Clear();
        }
    }
}
