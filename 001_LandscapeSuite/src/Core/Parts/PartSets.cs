using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>Sets: a construction may list CHILD ITEMS — real catalog items with their own sizes —
    /// placed into the parent's picture geometry. Each occurrence is stored in the construction text
    /// ("|kids=ID.SZ[*N][@x,y,deg]").</summary>
    public static class PartSets
    {
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // ---- engine: a construction's |kids= parts laid onto its picture geometry ----

        /// <summary>Gap between successive copies of a child laid along its own width (inches).</summary>
        public const double CopyGap = 50.0;

        /// <summary>The construction's kid occurrences placed into the same 2D picture geometry as the
        /// framework. Every kid's geometry comes from FurnitureShapes, placed at its spec rotation then
        /// at [x,y] (inches, picture coords, Y up). A kid whose size is not found is tagged with "?";
        /// one without a shape spec or geometry is skipped. "" when there are no kids.
        /// </summary>
        public static string AddChildren(ShapeGeom g, string construction, Func<string, List<BlockSize>> sizesOf)
        {
            // Returns "" for a null geometry, an empty construction or no size lookup, so callers
            // can append the result to a tag string unchecked.
            if (g == null || string.IsNullOrEmpty(construction) || sizesOf == null) return "";
            var ct = Construction.Parse(construction);
            if (ct.Kids.Count == 0) return "";
            var tags = new List<string>();
            foreach (var kid in ct.Kids)
            {
                // A lookup that throws is treated like a missing item, so one broken child cannot
                // stop the rest being laid out.
                List<BlockSize> sizes; try { sizes = sizesOf(kid.ItemId); } catch { sizes = null; }
                var size = sizes == null ? null
                    : sizes.FirstOrDefault(s => s != null && string.Equals(s.Id, kid.SizeId, System.StringComparison.OrdinalIgnoreCase));
                // A missing size still leaves a "?" tag in the text, so it stays visible, but adds
                // no geometry.
                if (size == null) { tags.Add(kid.SizeId + "?"); continue; }
                var spec = FurnitureShapes.ReadSpec(size);
                if (spec == null) continue;                       // an out-of-shape child part contributes nothing
                var kg = FurnitureShapes.Geometry(spec);
                if (kg.Empty) continue;
                // N identical copies run end to end along the child's own width, centred on its
                // placement point, so N=2 lands one copy either side.
                int n = Math.Max(1, kid.Count);
                double step = kg.W + CopyGap;
                // Worked example: W=30 and N=3 give step 80 and start -80, so copies sit at -80, 0
                // and 80 around the placement point.
                double start = -(n - 1) * step / 2.0;
                for (int c = 0; c < n; c++)
                {
                    // The offset runs along the child's local X before rotation, so copies follow
                    // the child's own width and not the picture X axis.
                    g.Kids.Add(Place(kg.Outline, start + c * step, 0, kid.X, kid.Y, kid.Rot));
                    foreach (var sl in kg.Seat)                   // any seat loops ride the copy
                        g.Kids.Add(Place(sl, start + c * step, 0, kid.X, kid.Y, kid.Rot));
                }
                // Position and rotation are rounded and written with the invariant culture, so the
                // tag text is the same under any system locale.
                tags.Add(kid.SizeId + "*" + n.ToString()
                    + "@" + Math.Round(kid.X).ToString(Inv) + "," + Math.Round(kid.Y).ToString(Inv)
                    + "," + Math.Round(kid.Rot, 2).ToString(Inv)
                    + "#" + FurnitureShapes.GeometryKey(spec));   // geometry key of the kid's shape spec
            }
            // Tags are joined with ";", so a size id containing ";" would split its tag in two.
            return tags.Count == 0 ? "" : "|kids=" + string.Join(";", tags.ToArray());
        }

        /// <summary>Spec-local loop → picture coords: rotate (spec angle), then place at [x,y].</summary>
        public static ShapeLoop Place(ShapeLoop l, double dx, double dy, double x, double y, double rot)
        {
            // Degrees are counterclockwise with Y up, as a standard 2D rotation about the
            // placement point.
            double r = rot * System.Math.PI / 180.0, c = System.Math.Cos(r), s = System.Math.Sin(r);
            var o = new ShapeLoop { Closed = l.Closed };
            foreach (var p in l.Pts)
            {
                double px = p.X + dx, py = p.Y + dy;          // copy offset before rotation
                // The bulge B is copied unchanged; a rotation keeps arc bulges valid, while a
                // mirror would not.
                o.Pts.Add(new ShapePt(x + px * c - py * s, y + px * s + py * c, p.B));
            }
            return o;
        }
    }
}
