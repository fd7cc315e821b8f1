using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// Pure geometry behind the grading lens plot: colours a CTB pen would print,
    /// overprint screens, line weights, dash patterns, MTEXT codes, alignment.
    ///
    /// Nothing here references AutoCAD.
    /// </summary>
    public static class LensPrint
    {
        // Fixed greys for ACI 8 and 9 when no CTB is given, and white paper.
        public const int Grey50 = 0x808080, Grey30 = 0xB3B3B3, Paper = 0xFFFFFF;

        /// <summary>Darkest a transparent area may go.</summary>
        const int TransparentMaxPercent = 90;

        /// <summary>Percent transparency → the colour screened to what remains visible, capped at 90%.</summary>
        public static int Transparent(int rgb, int percent)
        {
            if (percent <= 0) return rgb;
            // Percent is clamped to 0..90 and inverted into ink coverage: 75% transparency → 25%
            // screen; 95% → capped at 90 → 10% screen.
            return Screened(rgb, 100 - Math.Max(0, Math.Min(TransparentMaxPercent, percent)));
        }

        /// <summary>
        /// The single pen colour an ACI prints with under a CTB: the pen's colour (or the drawn
        /// colour when the pen uses the object's colour), converted to greyscale when the pen's
        /// policy says so, screened when its screen is below 100.
        ///
        /// With no CTB this is an approximation of a typical monochrome plot: everything black,
        /// 50% grey for 8, 30% grey for 9 and 250..254.
        /// </summary>
        public static int PaperRgb(PlotStyleFile ctb, int aci, int drawnRgb)
        {
            // Drawn colours with all channels above 240 would vanish on white paper, so they print
            // black.
            if (aci < 1 || aci > 255) // 0 = ByLayer/ByBlock: the object's own colour, white prints black
                return Whiteish(drawnRgb) ? 0 : drawnRgb;

            if (ctb == null)
                return aci == 8 ? Grey50 : (aci == 9 || (aci >= 250 && aci <= 254)) ? Grey30 : 0;

            PlotStyleFile.Pen pen;
            if (!ctb.Pens.TryGetValue(aci, out pen))
                // The file does not say: the colour itself, with 7 printing black.
                return aci == 7 ? 0 : drawnRgb;

            // ACI 7 prints black even when the pen follows the object's colour, matching the
            // no-pen case above.
            int c = pen.AsDrawn ? (aci == 7 ? 0 : drawnRgb)
                                : ((pen.R << 16) | (pen.G << 8) | pen.Bl);

            if ((pen.Policy & 2) != 0) // greyscale
            {
                // Weights 0.30/0.59/0.11 form a luminance from R, G and B; e.g. pure red 0xFF0000
                // → 77 grey.
                int l = (int)Math.Round(0.30 * ((c >> 16) & 255) + 0.59 * ((c >> 8) & 255) + 0.11 * (c & 255));
                c = (l << 16) | (l << 8) | l;
            }
            if (pen.Screen < 100) c = Screened(c, pen.Screen);
            return c;
        }

        static bool Whiteish(int rgb) => ((rgb >> 16) & 255) > 240 && ((rgb >> 8) & 255) > 240 && (rgb & 255) > 240;

        /// <summary>
        /// What remains of an ink of <paramref name="rgb"/> printed at <paramref name="s"/>% of
        /// its colour: the white paper showing through. Linear in the ink coverage.
        /// </summary>
        public static int Screened(int rgb, int s)
        {
            double k = Math.Max(0, Math.Min(100, s)) / 100.0;
            // Each channel moves toward 255 in proportion to missing coverage: channel 0 at 30% →
            // round(255 − 255·0.3) = 179 (0xB3).
            Func<int, int> ch = v => (int)Math.Round(255 - (255 - v) * k);
            return (ch((rgb >> 16) & 255) << 16) | (ch((rgb >> 8) & 255) << 8) | ch(rgb & 255);
        }

        /// <summary>Line weight in millimetres; negative (ByLayer/Default) → <paramref name="lwDefault"/> when positive, else 0.25.</summary>
        public static double WeightMm(int hundredths, int lwDefault)
        {
            if (hundredths < 0) hundredths = lwDefault > 0 ? lwDefault : 25;
            return hundredths / 100.0;
        }

        /// <summary>
        /// Line-type scale: LTSCALE (1 when not positive), divided by the annotation scale when
        /// MSLTSCALE is on.
        /// </summary>
        public static double LtFactor(double ltscale, bool msltscale, double cannoscaleValue)
        {
            double f = ltscale > 0 ? ltscale : 1.0;
            // Guards against division by a zero or negative annotation scale; LTSCALE alone
            // applies then.
            if (msltscale && cannoscaleValue > 1e-12) f /= cannoscaleValue;
            return f;
        }

        /// <summary>
        /// Walks an OCS polyline (<paramref name="pts"/>, z dropped already) along its dash
        /// pattern and returns only the drawn segments, each (p0, p1) in the same OCS.
        ///
        /// <paramref name="dashes"/> is the AutoCAD convention: positive = a stroke of that
        /// length, negative = a gap, 0 = a dot. The pattern starts at the first vertex; a closed
        /// polyline carries it across the seam. Segments entirely outside
        /// <paramref name="x0"/>,<paramref name="y0"/>..<paramref name="x1"/>,<paramref name="y1"/>
        /// only advance the pattern; at most <paramref name="cap"/> pieces are returned.
        /// </summary>
        public static List<LayPt[]> Dash(IList<LayPt> pts, bool closed, double[] dashes,
            double x0, double y0, double x1, double y1, int cap = 3000)
        {
            var res = new List<LayPt[]>();
            int n = pts == null ? 0 : pts.Count;
            if (n < 2 || dashes == null || dashes.Length == 0) return res;
            double pattern = dashes.Sum(d => Math.Abs(d));
            if (pattern <= 1e-12) return res;

            int di = 0;
            double rem = Math.Abs(dashes[0]);
            int segs = closed ? n : n - 1;

            for (int i = 0; i < segs && res.Count < cap; i++)
            {
                // The modulo lets a closed polyline's last segment run from the final vertex back
                // to the first.
                var a = pts[i]; var b = pts[(i + 1) % n];
                var d = b - a; double len = d.Length;
                if (len < 1e-15) continue;
                var u = d * (1 / len);

                // Bounding-box test only: a segment crossing the page diagonally while its box
                // overlaps it is still walked in full.
                if (Math.Max(a.X, b.X) < x0 || Math.Min(a.X, b.X) > x1 || Math.Max(a.Y, b.Y) < y0 || Math.Min(a.Y, b.Y) > y1)
                {
                    // Off-page: keep the dash phase without drawing, jumping whole cycles.
                    double left = len;
                    // The segment ends inside the current entry: only its remaining length shrinks
                    // and the same entry carries on into the next segment.
                    if (left < rem) { rem -= left; continue; }
                    left -= rem; di = (di + 1) % dashes.Length; rem = Math.Abs(dashes[di]);
                    // Whole cycles are removed in one step, so a segment many pattern lengths long
                    // costs no more than a short one.
                    left -= Math.Floor(left / pattern) * pattern;
                    int g0 = 0;
                    // Bounded to two passes round the pattern; after the whole-cycle floor the
                    // remainder is under one pattern, so this only guards against rounding.
                    while (left > rem && g0++ < dashes.Length * 2) { left -= rem; di = (di + 1) % dashes.Length; rem = Math.Abs(dashes[di]); }
                    rem -= left;
                    continue;
                }

                double t = 0; int zero = 0;
                while (t < len - 1e-12 && res.Count < cap)
                {
                    double dash = dashes[di];
                    if (dash == 0)
                    {
                        // A dot: one mark where the pattern stands, then carry on.
                        res.Add(new[] { a + u * t, a + u * t });
                        di = (di + 1) % dashes.Length; rem = Math.Abs(dashes[di]);
                        // Guards a pattern made only of zeros from looping forever on one spot;
                        // the pattern-sum check above does not catch a mix whose nonzero entries
                        // are all tiny.
                        if (++zero > dashes.Length) break;
                        continue;
                    }
                    zero = 0;
                    double take = Math.Min(rem, len - t);
                    if (dash > 0) res.Add(new[] { a + u * t, a + u * (t + take) });
                    t += take; rem -= take;
                    // Advancing only once the entry is used up lets a stroke or gap that runs over
                    // a vertex continue on the next segment with its leftover length.
                    if (rem <= 1e-12) { di = (di + 1) % dashes.Length; rem = Math.Abs(dashes[di]); }
                }
            }
            return res;
        }

        /// <summary>
        /// The positions where a pattern entry flagged in <paramref name="marked"/> ends while
        /// walking the polyline's dash pattern (a dot marks its own position), each with the
        /// segment's direction. Only on-page segments are marked; stroke ends must also lie inside
        /// <paramref name="x0"/>,<paramref name="y0"/>..<paramref name="x1"/>,<paramref name="y1"/>.
        /// At most <paramref name="cap"/> marks are returned.
        /// </summary>
        public static List<LtMark> Ends(IList<LayPt> pts, bool closed, double[] dashes, ICollection<int> marked,
            double x0, double y0, double x1, double y1, int cap = 2000)
        {
            var res = new List<LtMark>();
            int n = pts == null ? 0 : pts.Count;
            if (n < 2 || dashes == null || dashes.Length == 0 || marked == null || marked.Count == 0) return res;
            double pattern = dashes.Sum(d => Math.Abs(d));
            if (pattern <= 1e-12) return res;

            int di = 0;
            double rem = Math.Abs(dashes[0]);
            int segs = closed ? n : n - 1;

            for (int i = 0; i < segs && res.Count < cap; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                var d = b - a; double len = d.Length;
                if (len < 1e-15) continue;
                var u = d * (1 / len);
                bool off = Math.Max(a.X, b.X) < x0 || Math.Min(a.X, b.X) > x1 || Math.Max(a.Y, b.Y) < y0 || Math.Min(a.Y, b.Y) > y1;

                // Off-page and much longer than the pattern: jump whole patterns, nothing is
                // marked here anyway.
                double t = 0; int zero = 0;
                if (off && len > pattern * 4)
                {
                    // Example: len 100, pattern 10, rem 3 → whole = floor(97/10)·10 = 90, so t
                    // jumps to 93 at the start of the next entry and walking resumes from there.
                    double whole = Math.Floor((len - rem) / pattern) * pattern;
                    // Only jumps when the current entry ends inside the segment; otherwise the
                    // plain walk below consumes it.
                    if (whole > 0 && rem < len)
                    {
                        t = rem; di = (di + 1) % dashes.Length; rem = Math.Abs(dashes[di]);
                        t += whole;
                    }
                }

                while (t < len - 1e-12 && res.Count < cap)
                {
                    // An entry with no length left (a dot, or an entry consumed exactly) is marked
                    // at the current position without advancing t.
                    if (rem <= 1e-15)
                    {
                        if (!off && marked.Contains(di)) res.Add(new LtMark { Index = di, At = a + u * t, Dir = u });
                        di = (di + 1) % dashes.Length; rem = Math.Abs(dashes[di]);
                        // Stops a run of zero-length entries from cycling forever at one point.
                        if (++zero > dashes.Length + 2) break;
                        continue;
                    }
                    zero = 0;
                    double take = Math.Min(rem, len - t);
                    t += take; rem -= take;
                    if (rem <= 1e-12)
                    {
                        if (!off && marked.Contains(di))
                        {
                            var p = a + u * t;
                            // Stroke ends are checked against the page too, since an on-page
                            // segment can still end an entry outside it.
                            if (p.X >= x0 && p.X <= x1 && p.Y >= y0 && p.Y <= y1)
                                res.Add(new LtMark { Index = di, At = p, Dir = u });
                        }
                        di = (di + 1) % dashes.Length; rem = Math.Abs(dashes[di]);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Maps a text's horizontal/vertical justification modes to <paramref name="h"/>
        /// (0 left, 1 centre, 2 right) and <paramref name="v"/> (0 baseline .. 3 top). False for
        /// align/fit, which have no single point, and for plain left/baseline.
        /// </summary>
        public static bool TextAlign(int horizontalMode, int verticalMode, out int h, out int v)
        {
            h = 0; v = 0;
            // Modes 3 and 5 stretch text between two points, so no single anchor exists.
            if (horizontalMode == 3 || horizontalMode == 5) return false; // align/fit: no free point
            // Mode 4 is centred both ways, whatever the vertical mode says.
            if (horizontalMode == 4) { h = 1; v = 2; return true; }       // middle of text
            h = horizontalMode == 2 ? 2 : (horizontalMode == 1 ? 1 : 0);
            v = verticalMode >= 1 && verticalMode <= 3 ? verticalMode : 0;
            // Left/baseline gives false because the insertion point is already the anchor.
            return h != 0 || v != 0;
        }

        /// <summary>
        /// How far above the insertion point the text box extends, as a fraction of the line
        /// height.
        /// </summary>
        public static double UpShare(int vAlign)
        {
            switch (vAlign)
            {
                case 3: return 1.0;  // top
                case 2: return 0.5;  // middle
                // Negative: with bottom alignment the baseline sits above the insertion point to
                // make room for descenders.
                case 1: return -0.3; // bottom: descenders below
                default: return 0.0; // baseline, being the insertion point itself
            }
        }

        /// <summary>
        /// The smallest text height set by any <c>\H</c> override in an MTEXT's contents —
        /// absolute (<c>\H2.26;</c>) and relative (<c>\H0.6x;</c>) both, starting from
        /// <paramref name="baseH"/>. 0 when no override goes below <paramref name="baseH"/>, or
        /// when the contents are empty or <paramref name="baseH"/> is not positive.
        /// </summary>
        public static double SmallestRun(string contents, double baseH)
        {
            if (string.IsNullOrEmpty(contents) || !(baseH > 0)) return 0;
            double cur = baseH, min = baseH;
            // Overrides are applied in order, so a relative one scales whichever height came
            // before it: base 2.5, \H0.5x; then \H0.5x; → 1.25, then 0.625.
            foreach (Match m in Regex.Matches(contents, @"\\H(\d*\.?\d+)(x?);", RegexOptions.IgnoreCase))
            {
                double v;
                // Parsed with the invariant culture so a decimal point reads the same under any
                // locale; zero or unparseable heights are skipped.
                if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, Inv, out v) || v <= 0) continue;
                cur = m.Groups[2].Value.Length > 0 ? cur * v : v;
                if (cur < min) min = cur;
            }
            // 0 signals that nothing was smaller, not that the text has zero height.
            return min < baseH - 1e-12 ? min : 0;
        }

        /// <summary>
        /// Which loops of a hatch boundary are kept, by index in boundary order. Loops flagged 256
        /// are always dropped. For hatch style 2, when any kept loop is flagged external (1) or
        /// outermost (16), only such loops are kept; every other style keeps all remaining loops.
        /// </summary>
        public static List<int> KeptLoops(IList<int> loopTypes, int hatchStyle)
        {
            var keep = new List<int>();
            if (loopTypes == null) return keep;
            // Mask 17 tests external (1) and outermost (16) together; loops flagged 256 never
            // count as external.
            bool hasExternal = loopTypes.Any(t => (t & 17) != 0 && (t & 256) == 0);
            for (int i = 0; i < loopTypes.Count; i++)
            {
                int t = loopTypes[i];
                if ((t & 256) != 0) continue;
                if (hatchStyle == 2 && hasExternal && (t & 17) == 0) continue;
                keep.Add(i);
            }
            return keep;
        }

        /// <summary>
        /// A pattern family for a hatch whose frame is mirrored in X: the direction becomes
        /// <c>PI - angle</c>, and the base's and the offset's X are negated.
        /// </summary>
        public static PatFamily FamilyOcs(double angleRad, double baseX, double baseY,
            double offX, double offY, double[] dashes, bool flipX)
        {
            if (!flipX) return Family(angleRad, baseX, baseY, offX, offY, dashes);
            // Mirroring in X maps direction θ to π − θ, and flips X of both base point and offset
            // to match.
            return Family(Math.PI - angleRad, -baseX, baseY, -offX, offY, dashes);
        }

        /// <summary>
        /// The fraction of the given segments (those at least 4 × <paramref name="tol"/> long)
        /// that lie on a drawn stroke of one of the given hatch families: same angle, on a ruling
        /// row within <paramref name="tol"/>, and inside a dash of the family's pattern.
        /// </summary>
        public static double OnFamilies(IList<LayPt[]> segs, IList<PatFamily> fams, double tol)
        {
            if (segs == null || segs.Count == 0 || fams == null || fams.Count == 0) return 0;
            int on = 0, total = 0;
            foreach (var sg in segs)
            {
                if (sg == null || sg.Length < 2) continue;
                var d = sg[1] - sg[0]; double len = d.Length;
                if (len < tol * 4) continue; // too short to judge
                total++;

                var m = new LayPt((sg[0].X + sg[1].X) / 2, (sg[0].Y + sg[1].Y) / 2);
                var dir = d * (1.0 / len);
                foreach (var f in fams)
                {
                    double a = f.Angle * Math.PI / 180.0;
                    var u = new LayPt(Math.Cos(a), Math.Sin(a));
                    var w = new LayPt(-u.Y, u.X);
                    // Cross product of unit vectors is the sine of the angle between them; 1e-3
                    // accepts about 0.06° of difference. Opposite directions also pass.
                    if (Math.Abs(dir.Cross(u)) > 1e-3) continue; // different angle
                    var f0 = new LayPt(f.X0, f.Y0);
                    var step = u * f.Dx + w * f.Dy;
                    double across = step.Dot(w);
                    // A family whose offset has no component across its direction puts every row
                    // on one line, so it gives no row test.
                    if (Math.Abs(across) < 1e-12) continue;
                    // Distance across the ruling, in steps of the row spacing; a whole number
                    // means the midpoint lies on a row.
                    double rows = (m.Dot(w) - f0.Dot(w)) / across;
                    double nr = Math.Round(rows);
                    if (Math.Abs((rows - nr) * across) > tol) continue; // between rows
                    double cyc = f.Dashes == null ? 0 : f.Dashes.Sum(x => Math.Abs(x));
                    if (cyc <= 1e-12) { on++; break; } // continuous ruling: an angle hit is through it
                    var pt = f0 + step * nr;
                    double o = m.Dot(u) - pt.Dot(u);
                    // Reduces the along-row offset into 0..cyc so it can be matched against the
                    // dash entries in order.
                    o -= Math.Floor(o / cyc) * cyc;
                    double acc = 0;
                    bool hit = false;
                    foreach (double dash in f.Dashes)
                    {
                        double s = Math.Abs(dash);
                        if (dash > 0 && o >= acc - tol && o <= acc + s + tol) { hit = true; break; }
                        acc += s;
                    }
                    // The phase may have rolled past the last gap a hair before the cycle's
                    // end, which is the first dash's visible start spelled differently.
                    if (!hit && f.Dashes[0] > 0 && o >= cyc - tol) hit = true;
                    if (hit) { on++; break; }
                }
            }
            return total == 0 ? 0 : (double)on / total;
        }

        /// <summary>
        /// A copy of <paramref name="fams"/> with every base point offset by (<paramref name="dx"/>,
        /// <paramref name="dy"/>).
        /// </summary>
        public static List<PatFamily> Shifted(IList<PatFamily> fams, double dx, double dy)
        {
            if (fams == null) return new List<PatFamily>();
            return fams.Select(f => new PatFamily(f.Angle, f.X0 + dx, f.Y0 + dy, f.Dx, f.Dy, f.Dashes)).ToList();
        }

        /// <summary>
        /// A pattern family with its angle in degrees and its offset expressed along and across
        /// its own direction.
        /// </summary>
        public static LandscapeSuite.Core.Lay.PatFamily Family(double angleRad, double baseX, double baseY,
            double offX, double offY, double[] dashes)
        {
            double c = Math.Cos(angleRad), s = Math.Sin(angleRad);
            // Rotates the offset into the family's frame: dx along the lines, dy the spacing
            // across them.
            double dx = offX * c + offY * s, dy = -offX * s + offY * c;
            return new LandscapeSuite.Core.Lay.PatFamily(angleRad * 180.0 / Math.PI, baseX, baseY, dx, dy, dashes ?? new double[0]);
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
