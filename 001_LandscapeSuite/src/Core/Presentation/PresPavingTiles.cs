using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Presentation
{
    /// <summary>The Paving hatch's tile render: spread factor, per-tile shade,
    /// tile kinds, tile pieces and the parity walk over nested outlines.</summary>
    public static class PresPavingTiles
    {
        public const int TileCap = 20000;

        public const int DrawingBudget = 100000;

        public const int LoopsPerHatch = 2000;

        public const int LineCap = 60000;

        /// <summary>A shade family's spread at a plan scale: the finish's own
        /// spread (0.022 without a finish), thinned to 60% at scales coarser
        /// than 1:100.</summary>
        public static double Spread(PaveFinish f, double scaleDen)
        {
            // Above 1:100, for example at 1:200, the spread becomes 0.6 times the finish's, so
            // shades sit closer to the base.
            return (f != null ? f.Spread : 0.022) * (scaleDen > 100.0 ? 0.6 : 1.0);
        }

        /// <summary>A tile's named shade (0..4, 2 the base): 0 and 1
        /// progressively darker, 3 and 4 toward white; 2 returns base
        /// unchanged.</summary>
        public static string Shade(string baseHex, int k, PaveFinish f, double scaleDen)
        {
            // k outside 0..4 is clamped, so 7 acts as 4 and -1 as 0.
            int off = Math.Max(0, Math.Min(4, k)) - 2;
            if (off == 0)
            {
                return baseHex;
            }
            double sp = Spread(f, scaleDen);
            int[] b = PresPalette.Rgb(baseHex);
            // Lightening moves each channel toward 255 by off*sp of the gap; darkening scales it
            // by 1 + off*sp*1.6. With sp 0.022 and k 0, off is -2 and a channel of 200 becomes 200
            // * (1 - 0.0704) = 185.9.
            Func<int, double> c = v => off > 0 ? v + (255 - v) * off * sp : v * (1 + (off * sp * 1.6));
            return PresPalette.Hex(c(b[0]), c(b[1]), c(b[2]));
        }

        /// <summary>Per-face shade indices 0-4 from the clumping mix -
        /// LayMix.Assign with weights 20/20/20/20/20 and the "noclump"
        /// spread.</summary>
        public static int[] ShadesOf(IList<LayPt> centres, double tileL, double tileW, int seed)
        {
            return LayMix.Assign(
                centres,
                new[] { 20, 20, 20, 20, 20 },
                "noclump",
                "lr",
                3,
                seed,
                tileL,
                tileW);
        }

        /// <summary>The whole-area shade of a ground from its own hatch key
        /// (32-bit FNV-1a of the key, mod 5).</summary>
        public static int AreaShade(string key)
        {
            uint h = 2166136261u;
            string s = key ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                // The unchecked uint multiply wraps, which the FNV-1a hash relies on; a null key
                // hashes like an empty one.
                h = (h ^ s[i]) * 16777619u;
            }
            return (int)(h % 5u);
        }

        /// <summary>Whether a tile would draw under a millimetre at print scale
        /// (ground units / scale denominator).</summary>
        public static bool UnderAMillimetre(double tileMinMm, double scaleDen)
        {
            // A zero or negative scale or size never reports as under a millimetre.
            return scaleDen > 0 && tileMinMm > 0 && tileMinMm / scaleDen < 1.0;
        }

        /// <summary>Parity sign per loop: positive inside an even number of the
        /// others (an island), negative inside an odd number (a hole), from the
        /// loop's first vertex alone.</summary>
        public static int[] Signs(IList<IList<LayPt>> loops)
        {
            var s = new int[loops.Count];
            for (int i = 0; i < loops.Count; i++)
            {
                int inside = 0;
                for (int j = 0; j < loops.Count; j++)
                {
                    // Testing only the first vertex assumes loops do not cross one another; a loop
                    // that crosses another can get the wrong sign.
                    if (j != i && loops[j].Count >= 3 && loops[i].Count > 0 && LayMath.Inside(loops[j], loops[i][0]))
                    {
                        inside++;
                    }
                }
                // Depth 0 or 2 gives +1, depth 1 or 3 gives -1, so an island inside a hole inside
                // the outline counts as positive again.
                s[i] = (inside & 1) == 0 ? 1 : -1;
            }

            return s;
        }

        /// <summary>One face clipped to the single positive loop whose bounds
        /// meet it. Null when no loop meets it, when a negative loop or more
        /// than one loop meets it, when the piece is degenerate, or when the
        /// piece is not Plain.</summary>
        public static List<LayPt> CutPiece(IList<IList<LayPt>> loops, int[] sign, IList<LayPt> face)
        {
            LayMath.Bounds(face, out double x0, out double y0, out double x1, out double y1);
            bool any = false;
            var c = new List<LayPt>();
            for (int i = 0; i < loops.Count; i++)
            {
                IList<LayPt> ring = loops[i];
                if (ring.Count < 3)
                {
                    continue;
                }

                LayMath.Bounds(ring, out double rx0, out double ry0, out double rx1, out double ry1);
                if (rx1 < x0 || rx0 > x1 || ry1 < y0 || ry0 > y1)
                {
                    continue;
                }

                // A face whose bounds meet any negative loop is never cut here; it returns null
                // and is counted in left by Pieces.
                if (sign[i] < 0)
                {
                    return null;
                }

                // Only one positive loop may meet the face; a second one means the piece could
                // straddle loops, which a single convex clip cannot express.
                if (any)
                {
                    return null;
                }

                any = true;
                c = LayMath.ClipConvex(ring, face);
            }

            // The degeneracy test is relative: with a face area of 4, a piece under 4e-9 is
            // dropped; faces smaller than 1 use an absolute floor of 1e-9.
            if (!any || c.Count < 3 || Math.Abs(LayMath.Area(c)) < (1e-9 * Math.Max(1.0, Math.Abs(LayMath.Area(face)))))
            {
                return null;
            }

            return Plain(c, face) ? c : null;
        }

        /// <summary>True when no edge of the face carries more than one
        /// (non-degenerate) edge of the piece.</summary>
        public static bool Plain(IList<LayPt> piece, IList<LayPt> face)
        {
            double me = 0.0;
            for (int i = 0; i < face.Count; i++)
            {
                me = Math.Max(me, (face[(i + 1) % face.Count] - face[i]).Length);
            }

            double tol = Math.Max(1e-9, me * 1e-07);
            for (int e = 0; e < face.Count; e++)
            {
                LayPt a0 = face[e];
                LayPt d = face[(e + 1) % face.Count] - a0;
                double len = d.Length;
                if (len <= tol)
                {
                    continue;
                }

                int on = 0;
                for (int p = 0; p < piece.Count; p++)
                {
                    LayPt a = piece[p];
                    LayPt b = piece[(p + 1) % piece.Count];
                    if ((b - a).Length <= tol)
                    {
                        continue;
                    }

                    // A piece edge counts as lying on this face edge only when both its ends sit
                    // within tol of the edge's line; two such edges on one face edge mean the clip
                    // folded back along it, so the piece is rejected.
                    if (Math.Abs(d.Cross(a - a0)) / len > tol)
                    {
                        continue;
                    }

                    if (Math.Abs(d.Cross(b - a0)) / len > tol)
                    {
                        continue;
                    }

                    if (++on > 1)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>Every face's kind against the boundary loops, by bounding-
        /// box-screened, sign-weighted intersection areas: 0 outside, 1 wholly
        /// inside, 2 partly inside.</summary>
        public static int[] Kinds(IList<IList<LayPt>> loops, int[] sign, IList<IList<LayPt>> faces)
        {
            var kind = new int[faces.Count];
            double[][] box = new double[loops.Count][];
            for (int l = 0; l < loops.Count; l++)
            {
                LayMath.Bounds(loops[l], out double x0, out double y0, out double x1, out double y1);
                box[l] = new[] { x0, y0, x1, y1 };
            }

            for (int t = 0; t < faces.Count; t++)
            {
                IList<LayPt> f = faces[t];
                LayMath.Bounds(f, out double kx0, out double ky0, out double kx1, out double ky1);
                double sum = 0.0;
                for (int l = 0; l < loops.Count; l++)
                {
                    IList<LayPt> b = loops[l];
                    if (b.Count < 3 || kx1 < box[l][0] || kx0 > box[l][2] || ky1 < box[l][1] || ky0 > box[l][3])
                    {
                        continue;
                    }

                    List<LayPt> cut = LayMath.ClipConvex(b, f);
                    if (cut.Count < 3)
                    {
                        continue;
                    }

                    // Holes subtract their overlap, so a face sitting fully in a hole inside the
                    // outline sums to 1 - 1 = 0 and is classed outside.
                    sum += sign[l] * Math.Abs(LayMath.Area(cut));
                }

                double ar = Math.Abs(LayMath.Area(f));
                // A zero-area face keeps kind 0 and is never drawn.
                if (ar <= 0.0)
                {
                    continue;
                }

                double r = sum / ar;
                // The 0.4% margins absorb clipping round-off: a ratio of 0.998 still counts as
                // whole, 0.003 as outside.
                kind[t] = r < 0.004 ? 0 : r > 0.996 ? 1 : 2;
            }

            return kind;
        }

        /// <summary>The tile pieces of a hatch over its ground: every wholly
        /// inside face a tile, every partly inside face its cut piece, a face
        /// with no piece counted in left. kinds and colour/shade are parallel
        /// to faces; colour null is one ground.</summary>
        public static List<PaveTile> Pieces(
            IList<IList<LayPt>> loops,
            IList<IList<LayPt>> faces,
            int[] kinds,
            int[] colour,
            int[] shade,
            out int left)
        {
            var pieces = new List<PaveTile>();
            left = 0;
            int[] sign = Signs(loops);
            for (int t = 0; t < faces.Count; t++)
            {
                // Missing or short colour and shade arrays fall back to colour 0 and the base
                // shade 2 for the faces beyond their ends.
                int c = colour != null && t < colour.Length ? colour[t] : 0;
                int shd = shade != null && t < shade.Length ? shade[t] : 2;
                if (kinds[t] == 1)
                {
                    pieces.Add(new PaveTile { Loop = faces[t], Colour = c, Shade = shd });
                }
                else if (kinds[t] == 2)
                {
                    List<LayPt> pc = CutPiece(loops, sign, faces[t]);
                    if (pc == null)
                    {
                        left++;
                    }
                    else
                    {
                        pieces.Add(new PaveTile { Loop = pc, Colour = c, Shade = shd });
                    }
                }
            }

            return pieces;
        }

        /// <summary>Every cell of a mosaic of open strokes, counter-clockwise
        /// from lower-left. Strokes are binned by direction in half-degree
        /// steps; the direction with the greatest total length gives the grid
        /// lines, the other strokes are met with them between each pair of
        /// neighbouring grid lines and each cell is closed by two neighbouring
        /// strokes' crossings with those grid lines. Nothing for line work of a
        /// single direction.</summary>
        public static List<LayPt[]> CellsFromLines(IList<LayPt[]> segs, double tol)
        {
            var cells = new List<LayPt[]>();
            if (segs == null || segs.Count < 2)
            {
                return cells;
            }

            tol = Math.Max(1e-9, tol);
            var strokes = new Dictionary<int, List<LayPt[]>>();
            var len = new Dictionary<int, double>();
            foreach (LayPt[] s in segs)
            {
                LayPt d = s[1] - s[0];
                double L = d.Length;
                if (L <= tol)
                {
                    continue;
                }

                // Directions fold into [0, 180) so a stroke and its reverse share a bin; values
                // from 179.75 wrap to near 0 so they round into bin 0 rather than bin 360.
                double deg = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
                if (deg < 0.0)
                {
                    deg += 180.0;
                }

                if (deg >= 179.75)
                {
                    deg -= 180.0;
                }

                // Bins are half-degree steps: 45.2 degrees gives bin 90, and the grid direction
                // below is bin / 2 degrees.
                int bin = (int)Math.Round(deg * 2.0);
                if (!strokes.TryGetValue(bin, out List<LayPt[]> bucket))
                {
                    bucket = new List<LayPt[]>();
                    strokes[bin] = bucket;
                    len[bin] = 0.0;
                }

                bucket.Add(s);
                len[bin] += L;
            }

            if (strokes.Count < 2)
            {
                return cells;
            }

            // On equal total lengths the first key in dictionary order wins, so the grid direction
            // can depend on stroke order.
            int top = len.OrderByDescending(kv => kv.Value).First().Key;
            double theta = ((top / 2.0) * Math.PI / 180.0);
            var u = new LayPt(Math.Cos(theta), Math.Sin(theta));
            var n = new LayPt(-u.Y, u.X);
            List<double> star = strokes[top].Select(s => s[0].Dot(n)).OrderBy(v => v).ToList();
            var dedup = new List<double>();
            foreach (double v in star)
            {
                // Grid lines closer than tol merge into the first of them, so stacked duplicate
                // strokes make one line.
                if (dedup.Count == 0 || (v - dedup[dedup.Count - 1]) > tol)
                {
                    dedup.Add(v);
                }
            }

            if (dedup.Count < 2)
            {
                return cells;
            }

            var cellGap = new List<double>();
            for (int i = 0; i + 1 < dedup.Count; i++)
            {
                cellGap.Add(dedup[i + 1] - dedup[i]);
            }

            List<double> gapS = cellGap.OrderBy(g => g).ToList();
            // The 75th-percentile gap, not the true median: with 8 gaps it is the sixth smallest;
            // strips under a quarter of it are skipped as slivers.
            double gMed = gapS[Math.Min(gapS.Count - 1, (gapS.Count * 3) / 4)];
            var bucketsL = new List<KeyValuePair<double, LayPt[]>>[dedup.Count - 1];
            for (int e = 0; e < bucketsL.Length; e++)
            {
                bucketsL[e] = new List<KeyValuePair<double, LayPt[]>>();
            }

            foreach (KeyValuePair<int, List<LayPt[]>> kvp in strokes)
            {
                if (kvp.Key == top)
                {
                    continue;
                }

                foreach (LayPt[] s in kvp.Value)
                {
                    double p0 = s[0].Dot(n);
                    double p1 = s[1].Dot(n);
                    double lo = Math.Min(p0, p1);
                    double hi = Math.Max(p0, p1);
                    if (hi - lo <= tol)
                    {
                        continue;
                    }

                    // Lower returns the last line at or below lo - tol, or 0 when none is, so the
                    // scan starts at the strip holding the stroke's low end.
                    int i0 = Lower(dedup, lo - tol);
                    for (int e = Math.Max(0, i0); e < bucketsL.Length && dedup[e] <= hi + tol; e++)
                    {
                        double midC = (dedup[e] + dedup[e + 1]) / 2.0;
                        // A stroke is recorded in a strip only if it spans the strip's mid-line,
                        // so stubs that end inside a strip make no walls there.
                        if (midC < lo - tol || midC > hi + tol)
                        {
                            continue;
                        }

                        // hi - lo exceeds tol here, so p1 - p0 is never zero.
                        double t = (midC - p0) / (p1 - p0);
                        LayPt x = s[0] + ((s[1] - s[0]) * t);
                        bucketsL[e].Add(new KeyValuePair<double, LayPt[]>(x.Dot(u), s));
                    }
                }
            }

            for (int b = 0; b < bucketsL.Length; b++)
            {
                if (dedup[b + 1] - dedup[b] < gMed * 0.25)
                {
                    continue;
                }

                List<KeyValuePair<double, LayPt[]>> along =
                    bucketsL[b].OrderBy(kv => kv.Key).ToList();

                // Coincident stackings would fold a cell's own closing chord
                // in as its right wall: at most one stroke records per
                // offset.
                var acc = new List<KeyValuePair<double, LayPt[]>>();
                foreach (KeyValuePair<double, LayPt[]> t in along)
                {
                    if (acc.Count > 0 && (t.Key - acc[acc.Count - 1].Key) <= tol)
                    {
                        continue;
                    }

                    acc.Add(t);
                }

                // Each pair of neighbouring walls in a strip makes one quad; the corners are
                // re-met with the strip's own grid lines so cells close exactly on them.
                for (int k = 0; k + 1 < acc.Count; k++)
                {
                    LayPt? bl = Meet(acc[k].Value, n, dedup[b]);
                    LayPt? br = Meet(acc[k + 1].Value, n, dedup[b]);
                    LayPt? tr = Meet(acc[k + 1].Value, n, dedup[b + 1]);
                    LayPt? tl = Meet(acc[k].Value, n, dedup[b + 1]);
                    // Meet returns null for a stroke parallel to the grid lines, and that cell is
                    // skipped.
                    if (bl.HasValue && br.HasValue && tr.HasValue && tl.HasValue)
                    {
                        var cell = new[] { bl.Value, br.Value, tr.Value, tl.Value };
                        if (Math.Abs(LayMath.Area(cell)) > (tol * tol))
                        {
                            cells.Add(cell);
                        }
                    }
                }
            }

            return cells;
        }

        private static int Lower(List<double> lines, double v)
        {
            int lo = 0;
            int hi = lines.Count - 1;
            while (lo < hi)
            {
                // Rounding mid up keeps the loop moving when lo and hi differ by one; the search
                // finds the last index whose value is at most v.
                int mid = (lo + hi + 1) / 2;
                if (lines[mid] <= v)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            return lo;
        }

        private static LayPt? Meet(LayPt[] s, LayPt n, double c)
        {
            double a = s[0].Dot(n);
            double b = s[1].Dot(n);
            if (Math.Abs(b - a) < 1e-12)
            {
                return null;
            }

            double t = (c - a) / (b - a);
            return s[0] + ((s[1] - s[0]) * t);
        }

        /// <summary>The face centroids.</summary>
        public static List<LayPt> Centres(IList<IList<LayPt>> faces)
        {
            var centres = new List<LayPt>(faces.Count);
            foreach (IList<LayPt> f in faces)
            {
                centres.Add(LayMix.Centre(f));
            }

            return centres;
        }

        /// <summary>A face's shortest side - the screen-check measure.</summary>
        public static double MinSide(IList<LayPt> f)
        {
            double m = double.MaxValue;
            for (int i = 0; i < f.Count; i++)
            {
                m = Math.Min(m, (f[(i + 1) % f.Count] - f[i]).Length);
            }

            // An empty face gives 0, which UnderAMillimetre treats as not under a millimetre.
            return m == double.MaxValue ? 0.0 : m;
        }

        /// <summary>A face centroid's stable key at a tenth of a ground unit,
        /// written in the invariant culture.</summary>
        public static string Key(LayPt c)
        {
            // Rounding to tenths makes centroids that differ by float noise share a key; the
            // invariant culture keeps the key free of locale separators.
            return Math.Round(c.X * 10.0).ToString("0", CultureInfo.InvariantCulture) +
                   "," +
                   Math.Round(c.Y * 10.0).ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
