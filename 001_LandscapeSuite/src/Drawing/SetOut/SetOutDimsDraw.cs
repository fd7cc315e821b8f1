using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Core.Tables;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>
    /// Draws the dimensions and the label of a setting-out mark from its <see cref="DimPlan"/>:
    /// rotated linear dimensions in one shared style and an MText label. Each piece is tagged
    /// with the item it belongs to, so it can be found again.
    /// </summary>
    public static class SetOutDimsDraw
    {
        public const string Style = "LS-DIM";     // one named dimension style, made idempotently
        public const double TextMm = 2.5;         // text height in mm before scale
        public const double ArrowMm = 2.0;        // arrow size in mm before scale

        /// <summary>Make the one <b>LS-DIM</b> style if it's missing and keep it current: text at
        /// 2.5mm and arrows at 2mm over the drawing scale, a fixed gap and extension, decimal
        /// places from the drawing's unit, no zero suppression, text above the line and aligned
        /// with it.</summary>
        internal static ObjectId EnsureStyle(Database db, Transaction tr)
        {
            var st = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            DimStyleTableRecord rec;
            if (st.Has(Style))
            {
                rec = (DimStyleTableRecord)tr.GetObject(st[Style], OpenMode.ForWrite);
            }
            else
            {
                // The table is opened for read above, so it must be upgraded before a new record
                // can be added to it.
                st.UpgradeOpen();
                rec = new DimStyleTableRecord { Name = Style };
                st.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }

            // the drawing scale; unreadable or non-positive falls back to 1
            double dimScale = 1.0;
            // Unreadable and non-positive scales both fall back to 1, so Dimscale is never zero or
            // negative; NaN fails the test below as well.
            try { dimScale = Ink.FactorOf(db); } catch { dimScale = 1.0; }
            if (!(dimScale > 0.0)) dimScale = 1.0;

            // decimal places follow the drawing's unit: metres 3, mm 0, cm 1, otherwise 2
            double mmPerU = 1000.0;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1000.0; }
            // Metres compare against 1000 with a looser tolerance than mm and cm; a failed unit
            // lookup counts as metres, giving 3 places.
            int decs = Math.Abs(mmPerU - 1000.0) < 1e-6 ? 3
                : Math.Abs(mmPerU - 1.0) < 1e-9 ? 0
                : Math.Abs(mmPerU - 10.0) < 1e-9 ? 1 : 2;

            // Each setting is written only when it differs, so a style that is already current
            // gets no new values on every draw.
            if (Math.Abs(rec.Dimscale - dimScale) > 1e-12) rec.Dimscale = dimScale;
            if (Math.Abs(rec.Dimtxt - TextMm) > 1e-12) rec.Dimtxt = TextMm;
            if (Math.Abs(rec.Dimasz - ArrowMm) > 1e-12) rec.Dimasz = ArrowMm;
            if (Math.Abs(rec.Dimexo - 1.0) > 1e-12) rec.Dimexo = 1.0;       // offset from the line
            if (Math.Abs(rec.Dimexe - 1.25) > 1e-12) rec.Dimexe = 1.25;     // extension past it
            if (Math.Abs(rec.Dimgap - 0.8) > 1e-12) rec.Dimgap = 0.8;       // text gap off the line
            if (rec.Dimdec != decs) rec.Dimdec = decs;
            if (rec.Dimzin != 0) rec.Dimzin = 0;                            // no zero suppression
            if (Math.Abs(rec.Dimlfac - 1.0) > 1e-12) rec.Dimlfac = 1.0;
            if (rec.Dimtad != 1) rec.Dimtad = 1;                            // text above the line
            if (rec.Dimtih) rec.Dimtih = false;                             // aligned to the line, always
            if (rec.Dimtoh) rec.Dimtoh = false;
            return rec.ObjectId;
        }

        /// <summary>The tags a drawn piece carries: its kind (D dimension / L label), the name of
        /// the item it belongs to, its line where it has one, and the dimension's own kind where
        /// it has one.</summary>
        private static List<string> Words(char kind, string of, string line, string what)
        {
            var w = new List<string> { "K:" + kind, "OF:" + of };
            if (!string.IsNullOrEmpty(line)) w.Add("LINE:" + line);
            if (!string.IsNullOrEmpty(what)) w.Add("DK:" + what);
            return w;
        }

        /// <summary>Draw the mark's dimensions (in Full mode) and its label into model space on
        /// the coordinate layer, tagging each piece. A straight line gets its dimensions only.</summary>
        internal static void Draw(Database db, Transaction tr, DimPlan p, string thing, string line,
                                  DimMode mode, double turn, out int dims, out int labels)
        {
            dims = 0; labels = 0;
            // A missing plan, an unlocated point or PointOnly mode draws nothing and leaves both
            // counts at zero.
            if (p == null || !p.At.Found || mode == DimMode.PointOnly) return;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            ObjectId layer = LayerState.Ensure(db, tr, CoordFormat.Layer, 0);

            if (mode == DimMode.Dimensions)
            {
                // The style is made or refreshed only when dimensions are drawn, so Labels mode
                // leaves it untouched.
                var style = EnsureStyle(db, tr);
                foreach (var dl in p.Dims)
                {
                    var d = new RotatedDimension(dl.Angle, new Point3d(dl.X1, dl.Y1, 0), new Point3d(dl.X2, dl.Y2, 0),
                                                 new Point3d(dl.LX, dl.LY, 0), "", style);
                    // Database defaults reset the style, so it is set again after them.
                    d.SetDatabaseDefaults(db);
                    d.DimensionStyle = style;
                    d.LayerId = layer;
                    ms.AppendEntity(d);
                    tr.AddNewlyCreatedDBObject(d, true);
                    SetOutStore.SetWords(db, tr, d, "LS_SETOUT", Words('D', thing, line, dl.Kind),
                                         "a setting-out dimension");
                    dims++;
                }
                // a straight line gets its dimensions only, no label
                if (p.Straight) return;
            }

            if (string.IsNullOrEmpty(p.Label)) return;   // no label text, nothing more to draw

            // the label's height follows the drawing scale
            double factor = 1.0;
            try { factor = Ink.FactorOf(db); } catch { factor = 1.0; }

            var t = new MText();
            t.SetDatabaseDefaults(db);
            t.Contents = TableRules.ToMText(p.Label);
            // For example, a factor of 100 gives a height of 250 drawing units; zero or a negative
            // factor falls back to 2.5.
            t.TextHeight = TextMm * (factor > 0 ? factor : 1.0);   // mm, over the drawing scale
            t.Location = new Point3d(p.LabelX, p.LabelY, 0);       // the plan's label point
            t.Attachment = AttachmentPoint.BottomLeft;   // anchored at its bottom-left corner
            // Labels mode turns to the plan's label angle, otherwise to the live turn; kept upright
            t.Rotation = UcsPlaceMath.UprightHalf(mode == DimMode.Labels ? p.LabelAngle : turn, turn);
            t.LayerId = layer;
            ms.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
            SetOutStore.SetWords(db, tr, t, "LS_SETOUT", Words('L', thing, line, null),
                                 "a setting-out label");
            labels++;
        }

        /// <summary>A bearing in radians folded to about (-90, 90] degrees so text reads upright;
        /// a hair of tolerance keeps a vertical bearing from flipping.</summary>
        internal static double Upright(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a <= -Math.PI) a += 2 * Math.PI;
            // Only bearings more than 1e-9 past +90 degrees are folded back, so exactly +90 stays
            // and exactly -90 turns into +90.
            if (a > Math.PI / 2 + 1e-9) a -= Math.PI;
            else if (a <= -(Math.PI / 2 + 1e-9)) a += Math.PI;
            return a;
        }

        /// <summary>The drawn marks (D and L) walking back to a thing by its SAVED name;
        /// untagged pieces match nothing.</summary>
        internal static List<ObjectId> MarksOf(Database db, Transaction tr, string thing)
        {
            var res = new List<ObjectId>();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                         SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                string cls;
                // An id whose class can't be read is skipped rather than stopping the walk.
                try { cls = id.ObjectClass.DxfName; }
                catch { continue; }
                if (cls != "DIMENSION" && cls != "MTEXT") continue;
                var words = SetOutStore.Words(tr.GetObject(id, OpenMode.ForRead), "LS_SETOUT");
                if (words.Count == 0
                    || !words.Contains("OF:" + thing, StringComparer.OrdinalIgnoreCase)) continue;
                if (words.Contains("K:D") || words.Contains("K:L")) res.Add(id);
            }
            return res;
        }

        /// <summary>An entity's path in model space for hit tests: a polyline's open path, a
        /// line's two ends, an arc flattened finely, or a hatch's largest loop (closed).
        /// Anything else gives an empty path.</summary>
        internal static List<LayPt> PathOf(Entity e, double mmPerU, out bool closed)
        {
            closed = false;
            // The step is 0.25mm in drawing units, for example 0.00025 in a metre drawing; a
            // non-positive unit counts as metres.
            double step = 0.25 / (mmPerU > 0 ? mmPerU : 1000.0);
            var pl = e as Polyline;
            if (pl != null) { closed = pl.Closed; return SetOutRead.OpenPath(pl, step); }
            var line = e as Line;
            if (line != null) return new List<LayPt>
                { new LayPt(line.StartPoint.X, line.StartPoint.Y), new LayPt(line.EndPoint.X, line.EndPoint.Y) };
            var arc = e as Arc;
            if (arc != null)
            {
                var path = new List<LayPt>();
                // A zero sweep counts as a full circle.
                double sweep = arc.EndAngle - arc.StartAngle; if (sweep <= 0) sweep += 2 * Math.PI;
                // The step of angle keeps the chord within one step of the arc; an arc no larger
                // than the step gets pi/8 instead.
                double tol = arc.Radius > step ? 2 * Math.Acos(1 - step / arc.Radius) : Math.PI / 8;
                // The count stays between 2 and 720 segments, so a tiny tolerance can't make a
                // huge path; the path has n+1 points with both ends included.
                int n = Math.Max(2, Math.Min(720, (int)Math.Ceiling(sweep / Math.Max(tol, 1e-6))));
                for (int k = 0; k <= n; k++) { double at = arc.StartAngle + sweep * k / n;
                    path.Add(new LayPt(arc.Center.X + arc.Radius * Math.Cos(at),
                                       arc.Center.Y + arc.Radius * Math.Sin(at))); }
                return path;
            }
            var hat = e as Hatch;
            if (hat != null)
            {
                // the hatch's largest loop by area
                var loops = Drawing.SiteUse.SiteLoops.OfHatch(hat, step);
                if (loops.Count > 0)
                {
                    closed = true;
                    // Loops are compared by absolute area, so their winding direction doesn't
                    // matter.
                    return loops.OrderByDescending(l => Math.Abs(LayMath.Area(l))).First();
                }
            }
            return new List<LayPt>();
        }
    }
}
