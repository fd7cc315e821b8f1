using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The thumbnail of a drawing: one paper layout drawn on page — the paper and whatever is
    /// drawn on the layout's own space — with its viewports softly outlined and the key plan's
    /// piece in the largest of them. One transaction, a bounded number of vectors.
    /// </summary>
    public static class SheetThumbnail
    {
        /// <summary>
        /// One drawing's sheet thumbnail: a bitmap of the named layout (or the first paper layout
        /// in tab order when none is named), also set as the drawing's native thumbnail. Null when
        /// no layout yields a picture.
        /// </summary>
        public static System.Drawing.Bitmap Give(Database db, string layoutName, SheetSet.KeyPlan kp, int cut)
        {
            if (db == null) return null;
            System.Drawing.Bitmap bmp = null;
            try
            {
                double minX, minY, w, h;
                // A null list means no paper layout gave anything to draw. No thumbnail is set.
                var segs = Collect(db, layoutName, kp, cut, out minX, out minY, out w, out h);
                if (segs == null) return null;
                bmp = SheetThumbPicture.Draw(minX, minY, w, h, segs);
                // The same bitmap is handed to the database and returned to the caller.
                db.ThumbnailBitmap = bmp;
                return bmp;
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetThumbnail — the sheet file's picture was not drawn (the file is written without one)", ex);
                if (bmp != null) { try { bmp.Dispose(); } catch { } }
                return null;
            }
        }

        /// <summary>
        /// Set the drawing's native thumbnail ONLY when the file carries none — a file that
        /// already has one keeps it. The picture when this call set it, else null.
        /// </summary>
        public static System.Drawing.Bitmap GiveIfNone(Database db, string layoutName, SheetSet.KeyPlan kp, int cut)
        {
            if (db == null) return null;
            // An existing thumbnail is only checked for, then disposed at once. A failure reading
            // it falls through to drawing a new one.
            try { var existing = db.ThumbnailBitmap; if (existing != null) { existing.Dispose(); return null; } } catch { }
            return Give(db, layoutName, kp, cut);
        }

        /// <summary>
        /// The layout's drawn output as one stretch of picture: segments — the paper, whatever is
        /// drawn on the layout's own space, softly the layout's viewport rectangles, and the key
        /// plan's piece in the largest viewport. Returns null when the layout yields nothing
        /// drawable (silent skip).
        /// </summary>
        private static List<SheetThumbPicture.Seg> Collect(Database db, string layoutName, SheetSet.KeyPlan kp, int cut,
            out double minX, out double minY, out double w, out double h)
        {
            minX = minY = 0; w = h = 0;
            var segs = new List<SheetThumbPicture.Seg>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // the paper layout — the named one when a name is given, else the first
                // paper layout in tab order.
                Layout lo = null;
                var lays = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                // With no name given, the lowest tab order wins. A named layout stops the search
                // at its first case-insensitive match.
                int bestTab = int.MaxValue;
                foreach (DBDictionaryEntry de in lays)
                {
                    var l = tr.GetObject(de.Value, OpenMode.ForRead) as Layout;
                    if (l == null || string.Equals(l.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrEmpty(layoutName))
                    { if (!string.Equals(l.LayoutName, layoutName, StringComparison.OrdinalIgnoreCase)) continue; lo = l; break; }
                    if (l.TabOrder < bestTab) { bestTab = l.TabOrder; lo = l; }
                }
                // The transaction is committed, not aborted, even on this early exit.
                if (lo == null) { tr.Commit(); return null; }
                // the paper size and plot area
                double pw = 0, ph = 0, ox = 0, oy = 0;
                try
                {
                    var psz = lo.PlotPaperSize;
                    // Paper size, margins and origin come in millimetres; an inch layout draws in inches.
                    double k = lo.PlotPaperUnits == PlotPaperUnit.Inches ? 1.0 / 25.4 : 1.0;
                    pw = psz.X * k; ph = psz.Y * k;
                    // At 90 or 270 degrees the page lies the other way, so width and height are
                    // swapped.
                    if (lo.PlotRotation == PlotRotation.Degrees090 || lo.PlotRotation == PlotRotation.Degrees270)
                    { var t = pw; pw = ph; ph = t; }
                    var pm = lo.PlotPaperMargins;
                    // The page's lower-left corner in layout units: the negated printable-margin
                    // minimum, less the plot origin.
                    ox = (-pm.MinPoint.X - lo.PlotOrigin.X) * k;
                    oy = (-pm.MinPoint.Y - lo.PlotOrigin.Y) * k;
                }
                catch { pw = ph = 0; }
                // one pass of the layout's own space
                var ltr = (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForRead);
                var vps = new List<Viewport>();
                foreach (ObjectId id in ltr)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    var vp = e as Viewport;
                    // Viewports are held back so they can be outlined softly instead of traced as
                    // geometry.
                    if (vp != null) { vps.Add(vp); continue; }
                    Add(tr, e, Matrix3d.Identity, segs, 0);
                }
                Viewport picked = null;
                double bestArea = 0.0;
                for (int i = 0; i < vps.Count; i++)
                {
                    var vp = vps[i];
                    double vw = vp.Width, vh = vp.Height;
                    if (vw <= 0 || vh <= 0) continue;
                    // the overall view and anything paper-filling (within 10 % of the paper)
                    // is the sheet itself, not an item of it
                    if (i == 0 && vps.Count > 1 || vp.Number == 1 || pw > 0 && vw >= pw * 0.9 && vh >= ph * 0.9) continue;
                    double cx = vp.CenterPoint.X, cy = vp.CenterPoint.Y;
                    Box(segs, cx - vw / 2, cy - vh / 2, cx + vw / 2, cy + vh / 2, SheetThumbPicture.SegInk.Frame);
                    // Only framed viewports compete for the key-plan piece. The largest by area
                    // wins, and the first wins a tie.
                    if (vw * vh > bestArea) { bestArea = vw * vh; picked = vp; }
                }
                // the key plan's piece, centred in the largest viewport
                if (picked != null && kp != null && cut > 0)
                    segs.AddRange(SheetThumbPicture.PieceIn(kp, cut, picked.CenterPoint.X, picked.CenterPoint.Y,
                        picked.Width, picked.Height));
                tr.Commit();
                // the drawn extent; the paper is always part of it, so a layout with nothing
                // drawn still earns a picture of the page
                double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
                foreach (var s in segs)
                {
                    minx = Math.Min(minx, Math.Min(s.X1, s.X2)); miny = Math.Min(miny, Math.Min(s.Y1, s.Y2));
                    maxx = Math.Max(maxx, Math.Max(s.X1, s.X2)); maxy = Math.Max(maxy, Math.Max(s.Y1, s.Y2));
                }
                if (pw > 0 && ph > 0)
                {
                    Box(segs, ox, oy, ox + pw, oy + ph, SheetThumbPicture.SegInk.Line);
                    // Exactly four segments means the page box is all there is. The extent is then
                    // the page alone.
                    if (segs.Count == 4 || minx > maxx) { minx = ox; miny = oy; maxx = ox + pw; maxy = oy + ph; }
                    else { minx = Math.Min(minx, ox); miny = Math.Min(miny, oy); maxx = Math.Max(maxx, ox + pw); maxy = Math.Max(maxy, oy + ph); }
                }
                // Nothing drawn and no page size leaves the extent inverted, so no picture is
                // made.
                if (minx > maxx || miny > maxy) return null;
                // A 2 % margin on the longer side. For example, 420 × 297 gives a pad of 8.4 on
                // every edge.
                double pad = Math.Max(maxx - minx, maxy - miny) * 0.02;
                minX = minx - pad; minY = miny - pad; w = maxx - minx + 2 * pad; h = maxy - miny + 2 * pad;
                return segs;
            }
        }

        private static void Box(List<SheetThumbPicture.Seg> segs, double x0, double y0, double x1, double y1, SheetThumbPicture.SegInk ink)
        {
            segs.Add(new SheetThumbPicture.Seg(x0, y0, x1, y0, ink));
            segs.Add(new SheetThumbPicture.Seg(x1, y0, x1, y1, ink));
            segs.Add(new SheetThumbPicture.Seg(x1, y1, x0, y1, ink));
            segs.Add(new SheetThumbPicture.Seg(x0, y1, x0, y0, ink));
        }

        /// <summary>Collect one entity's vector geometry under a transform, block inserts up to three levels deep.</summary>
        private static void Add(Transaction tr, Entity ent, Matrix3d m, List<SheetThumbPicture.Seg> segs, int depth)
        {
            // The cap keeps a dense drawing's picture bounded. Past about 40 000 segments, further
            // entities are dropped.
            if (segs.Count > 40000) return;
            try
            {
                var ln = ent as Line;
                if (ln != null) { Seg2(segs, ln.StartPoint.TransformBy(m), ln.EndPoint.TransformBy(m)); return; }
                var pl = ent as Polyline;
                if (pl != null)
                {
                    int n = pl.NumberOfVertices;
                    // Only vertex points are joined, so bulges are drawn as straight chords.
                    for (int i = 0; i + 1 < n; i++)
                        Seg2(segs, pl.GetPoint3dAt(i).TransformBy(m), pl.GetPoint3dAt(i + 1).TransformBy(m));
                    // The closing edge is added only when there are more than two vertices. This
                    // avoids retracing a two-point polyline.
                    if (pl.Closed && n > 2) Seg2(segs, pl.GetPoint3dAt(n - 1).TransformBy(m), pl.GetPoint3dAt(0).TransformBy(m));
                    return;
                }
                var ar = ent as Arc;
                if (ar != null) { Curve(segs, ar.Center, ar.Radius, ar.StartAngle, ar.EndAngle, ar.Normal, m); return; }
                var ci = ent as Circle;
                if (ci != null) { Curve(segs, ci.Center, ci.Radius, 0, Math.PI * 2, ci.Normal, m); return; }
                var bref = ent as BlockReference;
                // Nesting stops at depth 3, so deeper inserts are left out.
                if (bref != null && depth < 3)
                {
                    var bd = tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    // External references and layout blocks are not traced.
                    if (bd == null || bd.IsFromExternalReference || bd.IsLayout) return;
                    // The outer transform is applied after the insert's own, so nested geometry
                    // lands in layout space.
                    var m2 = m * bref.BlockTransform;
                    foreach (ObjectId id in bd)
                    {
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Attribute definitions are skipped.
                        if (e == null || e is AttributeDefinition) continue;
                        Add(tr, e, m2, segs, depth + 1);
                    }
                }
            }
            catch (Exception ex) { Fault.Note("SheetThumbnail — an entity left out of the picture", ex); }
        }

        private static void Seg2(List<SheetThumbPicture.Seg> segs, Point3d a, Point3d b)
        {
            segs.Add(new SheetThumbPicture.Seg(a.X, a.Y, b.X, b.Y, SheetThumbPicture.SegInk.Line));
        }

        private static void Curve(List<SheetThumbPicture.Seg> segs, Point3d c, double r, double a0, double a1, Vector3d normal, Matrix3d m)
        {
            if (!(r > 0)) return;
            // An arc crossing angle zero has an end below its start. A full turn is added so it
            // sweeps the short way round.
            if (a1 < a0) a1 += Math.PI * 2;
            var plane = new Plane(c, normal);
            var toWorld = Matrix3d.PlaneToWorld(plane);
            // About one chord per 15 degrees, with at least four. For example, a full circle gets
            // 24 chords and a 30-degree arc gets 4.
            int n = Math.Max(4, (int)Math.Ceiling((a1 - a0) / (Math.PI / 12)));
            var prev = Point3d.Origin;
            for (int i = 0; i <= n; i++)
            {
                double a = a0 + (a1 - a0) * i / n;
                var local = new Point3d(r * Math.Cos(a), r * Math.Sin(a), 0);
                // Points are built in the curve's own plane from its normal, then carried to world
                // and through the insert transform.
                var p = local.TransformBy(toWorld).TransformBy(m);
                if (i > 0) Seg2(segs, prev, p);
                prev = p;
            }
        }
    }
}
