using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>The on-screen detail of a kerb run by its detail level: "coarse" draws one offset
    /// line; otherwise each laid piece's outline, plus a near offset line at "fine". The level comes
    /// from the plot scale unless the rule holds a manual one (marked "!").</summary>
    internal static class KerbDetail
    {
        /// <summary>The captured level, honouring a "!" the Variant Card wrote (manual).</summary>
        internal static string LevelNow(Database db, KerbRule rule)
        {
            // A "!" prefix marks a level set by hand on the Variant Card; it is returned without
            // the mark and wins over the plot scale.
            if (rule != null && !string.IsNullOrEmpty(rule.Level) && rule.Level[0] == '!')
                return rule.Level.Substring(1);
            string basis;
            double den = 0;
            // An unreadable plot scale becomes 0, and the level is then whatever KerbLevel gives
            // for 0.
            try { den = Core.Ink.PlotDenominatorOf(db, out basis); } catch { den = 0; }
            return KerbLevel.Of(den);
        }

        /// <summary>One on-screen write of the level. coarse: an offset of the face by the rule's
        /// offset plus the width; otherwise the pieces' closed outlines, and at fine an offset of
        /// the rule's offset plus 25 mm. A non-manual level is written back into the rule.</summary>
        internal static void Draw(Database db, Transaction tr, BlockTableRecord btr, KerbLaid laid,
            Curve face, KerbRule rule, double widthMm, double mmPerU, double z)
        {
            string lvl = LevelNow(db, rule);
            // A manual level is left alone; any other level is overwritten with the current one,
            // so the next draw still follows the plot scale.
            if (rule != null && (string.IsNullOrEmpty(rule.Level) || rule.Level[0] != '!'))
                rule.Level = lvl;
            if (lvl == "coarse")
            {
                // At coarse only the offset line is drawn; with no rule there is no offset to
                // draw.
                Curve c = rule == null ? null : Offset(face, (rule.OffsetMm + widthMm) / mmPerU, rule.Side);
                if (c != null) Add(tr, btr, c);
                return;
            }
            foreach (KerbPiece p in laid.Pieces)
            {
                // Fewer than three points cannot close into an outline, so such pieces are
                // skipped.
                if (p.Poly == null || p.Poly.Count < 3) continue;
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                for (int i = 0; i < p.Poly.Count; i++)
                    pl.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(
                        (double)p.Poly[i].X / mmPerU, (double)p.Poly[i].Y / mmPerU), 0, 0, 0);
                pl.Closed = true;
                pl.Elevation = z;
                Add(tr, btr, pl);
            }
            if (lvl == "fine")
            {
                // The fine line sits a fixed 25 mm past the rule's offset, whatever the kerb's
                // width.
                Curve c = rule == null ? null : Offset(face, (rule.OffsetMm + 25) / mmPerU, rule.Side);
                if (c != null) Add(tr, btr, c);
            }
        }

        /// <summary>A fresh copy of a polyline (with its bulges), line or arc; null for any other
        /// curve.</summary>
        private static Curve Bare(Curve c)
        {
            var pl = c as Polyline;
            if (pl != null)
            {
                var copy = new Polyline();
                for (int i = 0; i < pl.NumberOfVertices; i++)
                    copy.AddVertexAt(i, pl.GetPoint2dAt(i), pl.GetBulgeAt(i), 0, 0);
                copy.Closed = pl.Closed;
                copy.Elevation = pl.Elevation;
                copy.Normal = pl.Normal;
                return copy;
            }
            var ln = c as Line;
            if (ln != null) return new Line(ln.StartPoint, ln.EndPoint);
            var ar = c as Arc;
            if (ar != null) return new Arc(ar.Center, ar.Normal, ar.Radius, ar.StartAngle, ar.EndAngle);
            return null;
        }

        private static void Add(Transaction tr, BlockTableRecord btr, Entity e)
        {
            // Layer 0 and ByBlock colour let the detail take its look from the block it is
            // inserted in.
            e.Layer = "0";
            e.ColorIndex = 0; // ByBlock
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        /// <summary>The offset curve on the given side; null when offsetting fails either way or
        /// the offset lands on the wrong side of the face.</summary>
        internal static Curve Offset(Curve face, double offU, int side)
        {
            // A zero or negative offset gives no line; the side is chosen by the sign tried below,
            // not by the caller.
            if (offU <= 0) return null;
            // The sign that puts an offset on a given side depends on the curve's direction, so
            // both signs are tried and the side is checked.
            foreach (double d in new[] { offU, -offU })
            {
                DBObjectCollection col = null;
                try { col = face.GetOffsetCurves(d); } catch { col = null; }
                if (col == null) continue;
                Curve best = null;
                foreach (DBObject o in col)
                {
                    var c = o as Curve;
                    // Only the first curve of the result is kept; every other object is disposed
                    // so none is left unowned.
                    if (best == null && c != null) best = c; else o.Dispose();
                }
                if (best != null)
                    try
                    {
                        // The midpoint is tested because the ends can lie on or close to the face.
                        var probe = best.GetPointAtDist(LinearPlacer.CurveLength(best) / 2);
                        if (PlacingHedge.SideOf(face, probe) == side)
                        {
                            // A plain copy is returned and the offset result is disposed.
                            Curve own = Bare(best);
                            best.Dispose();
                            return own;
                        }
                    }
                    catch { }
                // An offset on the wrong side, or one whose probe threw, is disposed before the
                // other sign is tried.
                if (best != null) best.Dispose();
            }
            return null;
        }
    }
}
