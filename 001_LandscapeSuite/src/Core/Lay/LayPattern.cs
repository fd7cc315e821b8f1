using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.Lay
{
    // The pattern generator: a bond's tile and joint as .pat hatch families (each fall line a
    // constant angle, an origin, a step to the next line and a repeating dash sequence), the
    // repeating block those families are traced from, and a name that reads back into the bond.
    public static class LayPattern
    {
        public const int MaxPatLine = 80;          // the .pat format's line width
        public const double HpMaxLinesDefault = 1e+06;

        // The code a bond carries in a pattern name.
        public static string BondCode(LayBond b)
        {
            switch (b)
            {
                case LayBond.Stack:       return "STACK";
                case LayBond.Run2:        return "RUN2";
                case LayBond.Run3:        return "RUN3";
                case LayBond.Run4:        return "RUN4";
                case LayBond.Herring:     return "HERR";
                case LayBond.DHerring:    return "DHERR";
                case LayBond.Hopscotch:   return "HOP";
                case LayBond.Pinwheel:    return "PIN";
                case LayBond.Versailles:  return "VERS";
                case LayBond.RandomLength:return "RLEN";
                default:                  return "BASK";     // Basketweave
            }
        }

        public static string BondName(LayBond b)
        {
            switch (b)
            {
                case LayBond.Stack:       return "Stack Bond";
                case LayBond.Run2:        return "Running Bond ½";
                case LayBond.Run3:        return "Running Bond ⅓";
                case LayBond.Run4:        return "Running Bond ¼";
                case LayBond.Herring:     return "Herringbone";
                case LayBond.DHerring:    return "Double Herringbone";
                case LayBond.Hopscotch:   return "Hopscotch";
                case LayBond.Pinwheel:    return "Pinwheel";
                case LayBond.Versailles:  return "Versailles";
                case LayBond.RandomLength:return "Random Length";
                default:                  return "Basketweave";
            }
        }

        // The repeating block: the module lengths A, B, the unit `U` (the square of the
        // Herringbone/Basketweave module), `K` the tiles per unit along the repeat, and whether
        // the tile fits its unit.
        public static LayModule Module(LaySpec s)
        { double G = s.EffGap, A0 = s.L + G, B0 = s.W + G;
          if (s.IsSet)
          { var k = SizeSets.KindOf(s.Bond);
            var sizes = s.Sizes ?? SizeSets.SizesFromLead(k, s.L, s.W);
            var fit = SizeSets.Fit(k, sizes, G);
            LayPt a, b;
            var blk = SetRepeat(s, out a, out b);
            return new LayModule { A = a.Length, B = b.Length,
                U = blk.Count > 0 ? Math.Sqrt(Math.Abs(a.Cross(b)) / blk.Count) : A0,
                K = blk.Count, Fits = fit.Fits, WUsed = s.W };
          }
          if (s.Bond == LayBond.Herring || s.Bond == LayBond.Basket)
          { double L = A0, Wj = B0; int k = Wj > 0 ? (int)Math.Round(L / Wj) : 2; if (k < 2) k = 2;
            // The pitch divides the module length evenly into K, so 210 on K = 2 gives 105, and
            // the fall lines close the repeat exactly even when the tile does not.
            double ph = L / k;                   // the fall-line pitch
            // The tile fits when its joint-width lies within the fit tolerance of the pitch; a
            // Basketweave also needs K of two or three.
            bool sized = Math.Abs(Wj - ph) <= FitTolerance(G) && (s.Bond == LayBond.Herring || k <= 3);
            // WUsed is the width the pattern actually draws: the pitch less the joint, which may
            // differ from the width asked for.
            return new LayModule { A = L, B = ph, U = ph, K = k, Fits = sized, WUsed = ph - G } ; }
          if (s.Bond == LayBond.DHerring)
          { double L = A0, Wj = B0; int k = Wj > 0 ? (int)Math.Round(L / (2 * Wj)) : 2; if (k < 2) k = 2;
            double ph = L / k; return new LayModule { A = L, B = ph, U = ph, K = k,
                Fits = Math.Abs(2 * Wj - ph) <= FitTolerance(G), WUsed = ph / 2 - G }; }
          return new LayModule { A = A0, B = B0, WUsed = s.W };
        }

        // The tolerance a fit is measured at: a joint wide, at least 2 mm.
        public static double FitTolerance(double joint) => Math.Max(2.0, joint);

        // Traced from the block's line work rather than written as plain families: the sets, a
        // Double Herringbone, and a Herringbone or Basketweave whose unit is not two tiles.
        static bool Traced(LaySpec s, LayModule m)
        => s.IsSet || s.Bond == LayBond.DHerring ||
                 ((s.Bond == LayBond.Herring || s.Bond == LayBond.Basket) && m.K != 2);

        // The rule a bond's fit is measured against, in plain words.
        public static string FitRule(LayBond b)
        {
            switch (b)
            {
                case LayBond.Herring:     return "a tile whose length is a whole number of widths (2:1, 3:1, 4:1 …)";
                case LayBond.Basket:      return "a tile whose length is two or three widths";
                case LayBond.DHerring:    return "a tile whose length is a whole number of pairs of widths (4:1, 6:1 …) — its tiles go in pairs";
                case LayBond.Hopscotch:   return "two squares, the second smaller";
                case LayBond.Pinwheel:    return "a square of the rectangle's length less its width and the joint";
                case LayBond.Versailles:  return "four sizes on one unit (3u × 2u, 2u × 2u, 2u × u, u × u)";
                case LayBond.RandomLength:return "lengths of one width";
                default:                  return "any tile";
            }
        }

        // One family per fall line.
        public static List<PatFamily> Families(LaySpec s)
        {
            // A drawn tile and a size set each have their own generators and take precedence over
            // the bond.
            if (!string.IsNullOrEmpty(s.Drawn)) return DrawnTile.Families(s);
            if (s.IsSet) return SizeSets.Families(s);
            // A grout gap runs as two parallel lines: the faces of every tile, traced.
            if (s.EffGap > 0) return LayFamilies.FromSegments(Faces(s, out var fa, out var fb), fa, fb).Families;
            var m = Module(s); double L = m.A, W = m.B, U = m.U;
            // A unit other than two tiles cannot be written with the fixed families below, so it
            // is traced from the block's own rectangles instead.
            if (Traced(s, m))
            { var segs = Joints(s, out var ja, out var jb);
              return LayFamilies.FromSegments(segs, ja, jb).Families; }
            switch (s.Bond)
            {
                case LayBond.Stack:
                    // one line family across stepped W, one down stepped L
                    return new List<PatFamily>
                    { new PatFamily(0, 0, 0, 0, W, Array.Empty<double>()),
                      new PatFamily(90, 0, 0, 0, L, Array.Empty<double>()) };
                case LayBond.Run2:
                    // the long lines stepped W; the cross joints broken once per row, shifted L/2
                    return new List<PatFamily>
                    { new PatFamily(0, 0, 0, 0, W, Array.Empty<double>()),
                      new PatFamily(90, 0, 0, W, L / 2, new[] { W, -W }) };
                case LayBond.Run3:
                    return new List<PatFamily>
                    { new PatFamily(0, 0, 0, 0, W, Array.Empty<double>()),
                      new PatFamily(90, 0, 0, W, L / 3, new[] { W, -2 * W }) };
                case LayBond.Run4:
                    return new List<PatFamily>
                    { new PatFamily(0, 0, 0, 0, W, Array.Empty<double>()),
                      new PatFamily(90, 0, 0, W, L / 4, new[] { W, -3 * W }) };
                case LayBond.Herring:
                    // two families at right angles on the unit `U`, each dashed three on, one off
                    return new List<PatFamily>
                    { new PatFamily(0, 0, 0, U, U, new[] { 3 * U, -U }),
                      new PatFamily(90, U, 0, U, -U, new[] { 3 * U, -U }) };
                default:
                    // Basketweave: the module lines both ways, and the broken joints between
                    return new List<PatFamily>
                    { new PatFamily(0, 0, 0, 0, L, Array.Empty<double>()),
                      new PatFamily(90, 0, 0, 0, L, Array.Empty<double>()),
                      new PatFamily(0, 0, U, L, L, new[] { L, -L }),
                      new PatFamily(90, U, L, L, L, new[] { L, -L }) };
            }
        }

        // Faces — the four sides of every tile, shrunk by half the gap, from the repeating
        // rectangles `RepeatRects` gives.
        public static List<LayPt[]> Faces(LaySpec s, out LayPt A, out LayPt B)
        { double g = s.EffGap / 2; var outp = new List<LayPt[]>();
          foreach (var r in RepeatRects(s, out A, out B))
          { var p = new LayPt(r[0] + g, r[1] + g); var q = new LayPt(r[2] - g, r[1] + g)   // (left, bottom) and (right, bottom)
                 ; var R = new LayPt(r[2] - g, r[3] - g); var T = new LayPt(r[0] + g, r[3] - g);
            outp.Add(new[] { p, q }); outp.Add(new[] { q, R }); outp.Add(new[] { R, T }); outp.Add(new[] { T, p }); }
          return outp; }

        // Joints — the bottom and left side of every repeating rectangle.
        public static List<LayPt[]> Joints(LaySpec s, out LayPt A, out LayPt B)
        { var outp = new List<LayPt[]>();
          foreach (var r in RepeatRects(s, out A, out B))
          { outp.Add(new[] { new LayPt(r[0], r[1]), new LayPt(r[2], r[1]) });
            outp.Add(new[] { new LayPt(r[0], r[1]), new LayPt(r[0], r[3]) }); }
          return outp;
        }

        // The set form's block: its own pieces, stepped by its own repeat.
        static List<double[]> SetRepeat(LaySpec s, out LayPt A, out LayPt B)
        {
            var k = SizeSets.KindOf(s.Bond);
            // A Random Length set with no sizes has an empty block.
            if (k == SetKind.RandomLength)
            { var sz = s.Sizes;
              // Unit steps keep the repeat non-degenerate for callers that divide by it, even with
              // nothing to repeat.
              if (sz == null || sz.Length == 0) { A = new LayPt(1, 0); B = new LayPt(0, 1); return new List<double[]>(); }
              // The width is the shorter side of the first size and every length is the longer
              // side of its size, whichever way round they were given.
              return RandomLength.Block(Math.Min(sz[0][0], sz[0][1]),
                  sz.Select(z => Math.Max(z[0], z[1])).ToArray(), s.Shares, s.Seed, s.EffGap, out A, out B); }
            return SizeSets.Repeat(k, s.Sizes ?? SizeSets.SizesFromLead(k, s.L, s.W), s.EffGap, out A, out B);
        }

        public static List<double[]> RepeatRects(LaySpec s, out LayPt A, out LayPt B)
        {
            if (s.IsSet) return SetRepeat(s, out A, out B);
            var m = Module(s); double L = m.A, W = m.B, U = m.U; int k = m.K;
            var rects = new List<double[]>();   // [x0, y0, x1, y1]
            switch (s.Bond)
            {
                case LayBond.Stack:
                    A = new LayPt(L, 0); B = new LayPt(0, W);
                    rects.Add(new double[] { 0, 0, L, W }); break;
                case LayBond.Run2:
                    A = new LayPt(L, 0); B = new LayPt(L / 2, W);
                    rects.Add(new double[] { 0, 0, L, W }); break;
                case LayBond.Run3:
                    // The row step runs back by a third of a tile; with the cross joints every
                    // third course this gives the one-third stagger.
                    A = new LayPt(L, 0); B = new LayPt(-L / 3, W);
                    rects.Add(new double[] { 0, 0, L, W }); break;
                case LayBond.Run4:
                    A = new LayPt(L, 0); B = new LayPt(-L / 4, W);
                    rects.Add(new double[] { 0, 0, L, W }); break;
                case LayBond.Herring:
                    // one tile lying, one standing, repeated along (2kU, 0) and (U, U)
                    A = new LayPt(2 * k * U, 0); B = new LayPt(U, U);
                    rects.Add(new double[] { U, 0, (k + 1) * U, U }); rects.Add(new double[] { 0, 0, U, k * U });
                    break;
                case LayBond.DHerring:
                    // two tiles lying and two standing per unit
                    A = new LayPt(2 * k * U, 0); B = new LayPt(U, U);
                    // Each tile is half a unit wide, so two lie side by side in one unit height
                    // and two stand in one unit width.
                    rects.Add(new[] { U, 0, (k + 1) * U, U / 2 }); rects.Add(new[] { U, U / 2, (k + 1) * U, U });
                    rects.Add(new double[] { 0, 0, U / 2, k * U }); rects.Add(new double[] { U / 2, 0, U, k * U });
                    break;
                default:
                    // Basketweave: a stack of K tiles L x U, and beside it K tiles U x L side by
                    // side, repeated along (2L, 0) and (L, L).
                    A = new LayPt(2d * L, 0); B = new LayPt(L, L);
                    for (int i = 0; i < k; i++) rects.Add(new double[] { 0, i * U, L, (i + 1) * U });
                    for (int j = 0; j < k; j++) rects.Add(new double[] { L + j * U, 0, L + (j + 1) * U, L });
                    break;
            }
            return rects;
        }

        // ---- A number in a pattern name: "p" in place of the decimal point, "m" in place of a
        // minus sign.
        public static string NameNum(double v) => Math.Round(v, 3).ToString("0.###", Inv)
            .Replace('.', 'p').Replace('-', 'm');
        public static string PatName(LaySpec s)
        {
            // The joint field appears only when there is a gap, so a one-line pattern and a gapped
            // one never share a name.
            if (string.IsNullOrEmpty(s.Drawn)) return s.IsSet ? SetPatName(s) :
                "LS_" + BondCode(s.Bond) + "_" + NameNum(s.L) + "x" + NameNum(s.W) + (s.EffGap > 0 ? "_G" + NameNum(s.EffGap) : "");
            return DrawnTile.PatName(s);
        }

        public static string SetPatName(LaySpec s)
        {
            var k = SizeSets.KindOf(s.Bond);
            var sz = s.Sizes ?? SizeSets.SizesFromLead(k, s.L, s.W);
            // The lead is the longer side of the first size, and falls back to the spec's length
            // when there are no sizes.
            double lead = sz == null || sz.Length == 0 ? s.L : Math.Max(sz[0][0], sz[0][1]);
            // A Random Length set has no fixed second size, so its name carries the width and a
            // hash of the spec instead.
            if (k == SetKind.RandomLength) return "LS_RL_" + NameNum(s.W) + "_" + RandomLength.Hash(s) + (s.EffGap > 0 ? "_G" + NameNum(s.EffGap) : "");
            return "LS_" + BondCode(s.Bond) + "_" + NameNum(lead) + "x"
                + NameNum(SizeSets.NameSecond(k, sz)) + (s.EffGap > 0 ? "_G" + NameNum(s.EffGap) : "");
        }

        // A decimal rounded to `decimals`, printed cultureless (the .pat format wants a point).
        public static string Num(double v, int decimals = 6)
        {
            // Anything smaller than the last printed decimal is forced to zero so it cannot print
            // as a tiny negative.
            var r = Math.Round(v, decimals); if (Math.Abs(r) < Math.Pow(10, -decimals)) r = 0.0;
            var s = r.ToString("0." + new string('#', decimals), Inv);
            return s == "-0" ? "0" : s;               // never print a negative zero
        }

        // A `.pat` fall line, printed so the whole line fits the format's eighty — the most
        // decimals, from six down to two, that fit.  Null when the line cannot fit at all.
        public static string FamilyLine(PatFamily f)
        {
            // Fewer decimals shorten every field; the first count that fits eighty characters is
            // used, keeping as much precision as the line allows.
            for (int dec = 6; dec >= 2; dec--)
            { var ps = new List<string> { Num(f.Angle, dec), Num(f.X0, dec), Num(f.Y0, dec), Num(f.Dx, dec), Num(f.Dy, dec) };
              ps.AddRange(f.Dashes.Select(d => Num(d, dec)));
              var line = string.Join(",", ps);
              if (line.Length <= MaxPatLine) return line; }
            return null;
        }

        public static string PatText(LaySpec s) => PatText(PatName(s), Describe(s), Families(s));

        public static string Describe(LaySpec s)
        {   return string.IsNullOrEmpty(s.Drawn) ? BondName(s.Bond).Replace("½", "1/2").Replace("⅓", "1/3").Replace("¼", "1/4") + " " + NameNum(s.L).Replace('p', '.') + " x "
                    + NameNum(s.W).Replace('p', '.') + " " + (s.EffGap > 0 ? "two lines, gap " + Num(s.EffGap, 3) + " mm" : "one line") + " (Landscape Suite)" : DrawnTile.Describe(s); }

        public static string PatText(string name, string description, IList<PatFamily> fams)
        {
            var sb = new StringBuilder();
            var head = "*" + name + "," + description;
            // Only the header is cut, and the name comes first, so cutting can shorten only the
            // description.
            if (head.Length > MaxPatLine) head = head.Substring(0, MaxPatLine);   // the name, always
            sb.Append(head).Append("\r\n");
            foreach (var f in fams)
            {
                // A line too long for the format is refused outright rather than shortened:
                // the name is the tile, and two tiles must never share one.
                var line = FamilyLine(f);
                if (line == null)
                    throw new InvalidOperationException("A pattern line of " + name + " does not fit in "
                        + MaxPatLine + " characters.");
                sb.Append(line).Append("\r\n");
            }
            return sb.ToString();
        }

        // Reverse a name back into a bond — a `LS_HERR_120x79`, or a `LS_HERR_120x79_G5p5`
        // with a grout joint.  A name that is not a bond's parses to null.
        public static LaySpec ParseName(string name)
        {   if (string.IsNullOrEmpty(name) || !name.StartsWith("LS_", StringComparison.OrdinalIgnoreCase)) return null;
            if (name.StartsWith("LS_DT_", StringComparison.OrdinalIgnoreCase)) return DrawnTile.ParseName(name);
            var f = name.Substring(3).Split('_');
            // A name needs at least the bond code and the size field.
            if (f.Length < 2) return null;
            LayBond bond;
            // The first field is the bond code; an unknown one is refused rather than guessed.
            switch (f[0].ToUpperInvariant()) { case "STACK": bond = LayBond.Stack; break; case "RUN2": bond = LayBond.Run2; break;
                case "RUN3": bond = LayBond.Run3; break; case "RUN4": bond = LayBond.Run4; break; case "HERR": bond = LayBond.Herring; break;
                case "DHERR": bond = LayBond.DHerring; break; case "BASK": bond = LayBond.Basket; break; case "HOP": bond = LayBond.Hopscotch; break;
                case "PIN": bond = LayBond.Pinwheel; break; case "VERS": bond = LayBond.Versailles; break; default: return null; }
            var lw = f[1].ToLowerInvariant().Split('x');
            // Zero or negative sizes are refused, since the module and the line steps would
            // collapse.
            if (lw.Length != 2 || !TryNameNum(lw[0], out var tl) || !TryNameNum(lw[1], out var tw) || tl <= 0 || tw <= 0) return null;
            var s = new LaySpec(bond, tl, tw, LayJoint.OneLine, 0);   // the lead tile; the joint from the `_G` field below
            // For a set, the name's numbers are only a lead; the sizes are rebuilt from it and the
            // spec's length and width are taken back from the first size, with Hopscotch square.
            if (s.IsSet) { var k = SizeSets.KindOf(bond); s.Sizes = SizeSets.SizesFromLead(k, tl, tw); s.L = Math.Max(s.Sizes[0][0], s.Sizes[0][1]); s.W = k == SetKind.Hopscotch ? s.L : Math.Min(s.Sizes[0][0], s.Sizes[0][1]); }
            // A third field that is not a G is ignored, but a G field that does not read as a
            // positive gap refuses the whole name.
            if (f.Length >= 3 && f[2].Length > 1) { if (f[2][0] == 'G' || f[2][0] == 'g') { if (!TryNameNum(f[2].Substring(1), out var gap) || gap <= 0) return null; s.Joint = LayJoint.TwoLines; s.Gap = gap; } }
            return s;
        }
        static bool TryNameNum(string t, out double v)
        { return double.TryParse((t ?? "").ToLowerInvariant().Replace('p', '.').Replace('m', '-'), NumberStyles.Float, Inv, out v); }

        // An order-of-magnitude estimate of the lines one pattern of these `fams` draws over a
        // region of `areaMm2` inside a `boxW` x `boxH` box: each family's lines across the box
        // times the dashes along it, scaled by how much of the box the region covers.
        public static double EstimateLines(IList<PatFamily> fams, double areaMm2, double boxW, double boxH)
        {
            if (areaMm2 <= 0 || boxW <= 0 || boxH <= 0) return 0;
            // The cover is capped at one, so an area larger than its box never raises the
            // estimate.
            double cover = Math.Min(1, areaMm2 / (boxW * boxH));   // a landscape need not cover the whole box
            double lines = 0;
            foreach (var f in fams)
            { double a = f.Angle * Math.PI / 180, ca = Math.Abs(Math.Cos(a)), sa = Math.Abs(Math.Sin(a));
                double span = boxW * sa + boxH * ca;               // footprint of the box across the family's lines
                double length = boxW * ca + boxH * sa;             // and along them
                // A family with no step between lines would give infinitely many lines, so it is
                // left out.
                if (Math.Abs(f.Dy) < 1e-9) continue;
                double across = span / Math.Abs(f.Dy) + 1;
                double pattern = f.Dashes.Sum(d => Math.Abs(d)), toggles = f.Dashes.Count(d => d >= 0);
                // Each dash drawn counts once per repeat; a 3, -1 dash over a 400 length with a 4
                // repeat gives 100 dashes plus one.
                double along = f.Dashes.Length == 0 || pattern <= 0 ? 1 : length / pattern * Math.Max(1, toggles) + 1;
                lines += across * along;
            }
            return lines * cover;
        }
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    // The screen preview, straight off the pattern's families: each fall line laid over the
    // placed region, the gaps broken out of the dashes.  The host supplies the region as world
    // loops and gets back world-space segments; it owns drawing them.
    public static class LayRender
    {
        public static List<LayPt[]> Segments(IList<PatFamily> fams, double x0, double y0, double x1, double y1,
            LayPlace place, double scale, int cap, out bool capped)
        {
            capped = false;
            var outp = new List<LayPt[]>();
            double sc = scale <= 0 ? 1 : scale;
            // the box's corners in pattern units
            var box = new[] { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1) }
                .Select(c => { var l = place.ToLocal(c); return new LayPt(l.X / sc, l.Y / sc); }).ToArray();
            foreach (var f in fams)
            {
                double a = f.Angle * Math.PI / 180;
                var dir = new LayPt(Math.Cos(a), Math.Sin(a));
                var perp = new LayPt(-dir.Y, dir.X);
                var origin = new LayPt(f.X0, f.Y0);
                var step = dir * f.Dx + perp * f.Dy;
                double pattern = f.Dashes.Sum(d => Math.Abs(d));
                double off0 = origin.Dot(perp), offStep = step.Dot(perp);
                // Lines that do not advance across themselves cannot cover the box, so the family
                // is skipped.
                if (Math.Abs(offStep) < 1e-9) continue;
                double lo = box.Min(c => c.Dot(perp)), hi = box.Max(c => c.Dot(perp));
                double tMin = box.Min(c => c.Dot(dir)), tMax = box.Max(c => c.Dot(dir));
                long n0 = (long)Math.Floor((lo - off0) / offStep), n1 = (long)Math.Ceiling((hi - off0) / offStep);
                // One extra line each side covers rounding at the box edges, and min and max allow
                // a negative step.
                long first = Math.Min(n0, n1) - 1, last = Math.Max(n0, n1) + 1;
                for (long n = first; n <= last; n++)
                {
                    var P = origin + step * n;
                    double t0 = P.Dot(dir);
                    Func<double, LayPt> at = t => P + dir * (t - t0);
                    Action<double, double> add = (s0, s1) =>
                        outp.Add(new[] { place.ToWorld(at(s0) * sc), place.ToWorld(at(s1) * sc) });
                    if (f.Dashes.Length == 0 || pattern <= 0) add(tMin, tMax);
                    else
                    {
                        // The dash sequence starts at the whole repeat just before the box, so the
                        // dashes stay in phase with the line's origin.
                        double t = t0 + Math.Floor((tMin - t0) / pattern) * pattern;
                        int guard = 0;
                        // The guard stops the loop after a million repeats, in case a repeat is
                        // too small to advance past the box.
                        while (t < tMax && guard++ < 1000000)
                        {
                            foreach (var d in f.Dashes)
                            {
                                if (d > 0) { if (t + d > tMin) add(Math.Max(t, tMin), Math.Min(t + d, tMax)); t += d; }
                                else if (d < 0) t -= d;
                                if (t >= tMax) break;
                            }
                            // The cap is checked per repeat and again per line, so the output can
                            // run a little over the cap before it stops.
                            if (outp.Count > cap) break;
                        }
                    }
                    if (outp.Count > cap) { capped = true; return outp; }
                }
            }
            return outp;
        }

        // The segments over the loops' bounds, clipped to the loops (in and around the holes).
        public static List<LayPt[]> Clipped(IList<PatFamily> fams, IList<IList<LayPt>> loops, LayPlace place,
            double scale, int cap, out bool capped)
        {
            var all = new List<LayPt>();
            foreach (var l in loops) all.AddRange(l);
            // One box over every loop serves for all of them; the clipping then keeps the parts
            // inside the loops and outside the holes.
            LayMath.Bounds(all, out double x0, out double y0, out double x1, out double y1);
            var raw = Segments(fams, x0, y0, x1, y1, place, scale, cap, out capped);
            var outp = new List<LayPt[]>(raw.Count);
            foreach (var seg in raw) LayMath.ClipSegment(seg[0], seg[1], loops, outp);
            return outp;
        }
    }
}
