using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.Kerbs;

namespace LandscapeSuite.Core.Lighting
{
    // The light's plan line, PURE: every mm is DRAWING mm.
    public enum InkKind { Line, Circle, Arc, Poly, Text, Detail, Dot }
    /// <summary>
    /// Anchor and Mark parts are kept apart from Body so a caller can paint the mark in the
    /// drawing's pen and the rest by part.
    /// </summary>
    public enum InkPart { Body, Beam, Tick, Text, Anchor, Mark }

    public sealed class InkPrim
    {
        public InkKind Kind;
        public InkPart Part;
        public double[] Pts = new double[0];
        public bool Closed;
        public double Cx, Cy, R, A0, A1;

        public static InkPrim Line(InkPart p, double x0, double y0, double x1, double y1)
            { var k = new InkPrim { Kind = InkKind.Line, Part = p };
              k.Pts = new[] { x0, y0, x1, y1 }; return k; }
        public static InkPrim Circle(InkPart p, double cx, double cy, double r)
            { return new InkPrim { Kind = InkKind.Circle, Part = p, Cx = cx, Cy = cy, R = r }; }
        public static InkPrim Dot(InkPart p, double cx, double cy, double r)
            { return new InkPrim { Kind = InkKind.Dot, Part = p, Cx = cx, Cy = cy, R = r }; }

        /// <summary>
        /// Scales every coordinate and the radius but not A0 or A1, since arc angles do not change
        /// with size; Pts is copied so the original is left as it was.
        /// </summary>
        public InkPrim Scaled(double k)
        {
            var q = (InkPrim)MemberwiseClone();
            q.Pts = new double[Pts.Length];
            for (int i = 0; i < Pts.Length; i++) q.Pts[i] = Pts[i] * k;
            q.Cx = Cx * k; q.Cy = Cy * k; q.R = R * k;
            return q;
        }

        /// <summary>
        /// The farthest distance any point of the prim reaches from the origin; a circle, arc or
        /// dot counts its centre distance plus its radius.
        /// </summary>
        public double Reach()
        {
            double m = 0;
            for (int i = 0; i + 1 < Pts.Length; i += 2)
                m = Math.Max(m, Math.Sqrt(Pts[i] * Pts[i] + Pts[i + 1] * Pts[i + 1]));
            if (Kind == InkKind.Circle || Kind == InkKind.Arc || Kind == InkKind.Dot)
                m = Math.Max(m, Math.Sqrt(Cx * Cx + Cy * Cy) + R);
            return m;
        }
    }

    public sealed class LightFitting
    {
        public double BodyWmm, BodyDmm, BeamDeg, ThrowMm;
        /// <summary>
        /// Zero or less is read as 3.5 by Of and BeamOutFrom.
        /// </summary>
        public double MarkMm = 3.5;       // the mark's own size by its shelf: pole 5, block 3.5, step 2.5
        public bool RingMark = true;      // a ringed mark shows as its anchor on a Coarse drawing
    }

    public sealed class LightPlan
    {
        public bool Body, Anchor, Beam, AimTick;
        public double Den = 1, MarkMm = 3.5;     // the scale and the mark's own mm
        public string Level = "medium";
        public double BodyW, BodyD, BeamR;
        public double FittingR;           // the circle the beam must clear by 1 mm
        public bool Aimed, HasCone, HasBody, BodyRound = true;
        /// <summary>
        /// True only when neither the true-size body nor the anchor draws, so the mark's strokes
        /// never stack on either.
        /// </summary>
        public bool MarkShown { get { return !Body && !Anchor; } }   // else it would draw twice
    }

    public static class LightInk
    {
        /// <summary>
        /// The same ladder Ink uses, so plan and card never disagree on which scales exist.
        /// </summary>
        public static double[] Ladder { get { return Ink.IsoSizes; } }   // the one scale ladder
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public const double BeamClearMm = 1.0;    // the beam draws only where it clears the fitting by this
        public const double AimTickMm = 2.4;
        public const double StripMinMm = 0.5;     // the shortest strip the plan draws, in paper mm
        public const double StripTickMm = 2.0;
        public const double CrossMm = 2.2;        // the body's cross, end to end
        public const double AimArrowMm = 1.8;
        public const double DotFrac = 0.10;       // the dot at the heart of an anchor
        /// <summary>
        /// A beam of 355 degrees or more draws as a full circle and counts as not aimed, so no aim
        /// tick or arrow is drawn.
        /// </summary>
        public const double AllRoundDeg = 355.0;  // above this the cone is the light itself
        public const string GlowLayer = "LS-PRES-LITE-GLOW";

        // One tile of the scale card: what a light draws at one scale.
        public sealed class CardTile
        {
            public double Den;
            public bool Ringed;
            public LightPlan Plan;
            public string Caption;
            public List<InkPrim> Prims = new List<InkPrim>();
            public List<MarkMerge> Blur = new List<MarkMerge>();
        }
        public static readonly double[] CardScales = { 20, 50, 100, 200, 500, 1000 };

        // The mark's own mm for a shelf: a step is small (2.5mm), a pole large (5mm),
        // the rest between (3.5).
        public static double ShelfMarkMm(string shelfName)
        {
            // Matching is by substring on the lower-cased name, so "Step Pole" gets 5 because the
            // pole test runs first; null reads as empty and gets 3.5.
            var n = (shelfName ?? "").ToLowerInvariant();
            if (n.Contains("pole") || n.Contains("street") || n.Contains("column") ||
                n.Contains("flood")) return 5.0;
            if (n.Contains("step")) return 2.5;
            return 3.5;
        }
        public static string MarkKey(string categoryId) { return "pj_lite_markmm_" + categoryId; }

        // A typed mark size in mm; 0 when it doesn't read or lies outside (0, 20].
        public static double ReadMm(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return 0;
            double v;
            // "4 mm" and "4mm" both read as 4; the invariant culture means a comma decimal never
            // parses.
            if (!double.TryParse(raw.Trim().Replace("mm", "").Trim(), NumberStyles.Float, Inv, out v))
                return 0;
            return v > 0 && v <= 20 ? v : 0;
        }

        // A mark drawn to about a unit span keeps its size; any other span is brought to one.
        public static double MasterScale(double span)
        {
            // Zero, negative and NaN spans all give 1, so an empty mark is never divided by zero.
            if (!(span > 1e-9)) return 1;
            // A span from 0.5 to 1.05 is taken as already unit-sized; a span of 20 gives 1/20 so
            // the mark is brought to one unit.
            return (span >= 0.5 && span <= 1.05) ? 1.0 : 1.0 / span;
        }
        public static double MarkFactor(double markMm, double den, double mmPerUnit, double masterScale)
        {
            // Example: a 3.5 mm mark with a master scale of 0.05 gives 0.175 times Ink's factor
            // for this scale and unit; a master scale of zero or less counts as 1.
            return markMm * Ink.FactorFor(den, mmPerUnit) * (masterScale > 0 ? masterScale : 1);
        }

        /// <summary>
        /// A missing depth, or one within 1 mm of the width, counts as round: 100 by 100.8 is
        /// round, 100 by 102 is not.
        /// </summary>
        public static bool RoundBody(double w, double d) { return !(d > 0) || Math.Abs(d - w) <= 1.0; }

        // Which parts draw at the drawing's scale.
        public static LightPlan Of(LightFitting f, double den)
        {
            if (f == null) f = new LightFitting();
            // Zero, negative or NaN scale counts as 1:1 so the divisions below stay finite.
            if (!(den > 0)) den = 1;
            var p = new LightPlan { Den = den, Level = KerbLevel.Of(den) };
            // The mark keeps its own size; the body and the beam draw only where they read.
            p.MarkMm = f.MarkMm > 0 ? f.MarkMm : 3.5;

            p.HasCone = f.BeamDeg > 0 && f.ThrowMm > 0;
            p.Aimed = p.HasCone && f.BeamDeg < AllRoundDeg;
            p.HasBody = f.BodyWmm > 0;
            p.BodyRound = RoundBody(f.BodyWmm, f.BodyDmm);
            p.BodyW = f.BodyWmm / den;
            // A round body uses its width for both sides so a slightly uneven depth never shows.
            p.BodyD = (p.BodyRound ? f.BodyWmm : f.BodyDmm) / den;

            // The body draws true only once its larger paper side reaches the mark's size: a 200
            // mm body at 1:50 is 4 mm and draws against a 3.5 mm mark; at 1:100 it is 2 mm and
            // falls back to the mark.
            p.Body = p.HasBody && Math.Max(p.BodyW, p.BodyD) >= p.MarkMm - 1e-9;
            // On a Coarse drawing a ringed mark shows as its anchor: a ring and a dot.
            p.Anchor = !p.Body && p.Level == "coarse" && f.RingMark;

            if (p.Body)
                p.FittingR = p.BodyRound ? p.BodyW / 2.0 : Math.Max(p.Aimed ? p.BodyD : p.BodyD / 2.0, p.BodyW / 2.0);
            else p.FittingR = p.MarkMm / 2.0;   // the disc or the anchor: the mark itself

            p.BeamR = p.HasCone ? f.ThrowMm / den : 0;
            // Example: a 5000 mm throw at 1:500 is 10 mm, which clears a 3.5 mm mark (1.75 + 1 =
            // 2.75) and draws; at 1:2000 it is 2.5 mm and is left out.
            p.Beam = p.HasCone && p.BeamR >= p.FittingR + BeamClearMm - 1e-9;
            // An aimed light whose beam is left out still shows its direction by a short tick from
            // the fitting's edge.
            p.AimTick = p.Aimed && !p.Beam;
            return p;
        }

        // The mark's vector strokes in drawing mm at the mark's size. Every prim is
        // Part.Mark - the caller paints them in the drawing's pen.
        public static List<InkPrim> MarkPrims(MarkShape m, double markMm)
        {
            var o = new List<InkPrim>();
            if (m == null) return o;
            // The stroke coordinates are first brought to a unit span, then scaled to the mark's
            // mm.
            double markMm2 = markMm * MasterScale(m.Span);
            foreach (var s in m.Strokes)
            {
                // A stroke with fewer than two points is skipped, even a circle, since a circle
                // built by MarkStroke.Circle always carries its points.
                if (s == null || s.Pts.Count < 2) continue;
                if (s.IsCircle)
                    o.Add(InkPrim.Circle(InkPart.Mark, s.Cx * markMm2, s.Cy * markMm2, s.R * markMm2));
                else
                {
                    var pts = new double[s.Pts.Count * 2];
                    for (int i = 0; i < s.Pts.Count; i++)
                        { pts[2 * i] = s.Pts[i][0] * markMm2; pts[2 * i + 1] = s.Pts[i][1] * markMm2; }
                    o.Add(new InkPrim { Kind = InkKind.Poly, Part = InkPart.Mark, Pts = pts,
                                        Closed = s.Closed });
                }
            }
            return o;
        }

        public static List<InkPrim> Prims(LightPlan p, double beamDeg)
        {
            var o = new List<InkPrim>();
            if (p == null) return o;
            if (p.Body)
            {
                // The body at its true size: a round light a circle with its cross, any
                // other a rectangle along the aim.
                const double lw = LightInk.CrossMm / 2.0;
                if (p.BodyRound)
                {
                    o.Add(InkPrim.Circle(InkPart.Body, 0, 0, p.BodyW / 2));
                    o.Add(InkPrim.Line(InkPart.Body, -lw, 0, lw, 0));
                    o.Add(InkPrim.Line(InkPart.Body, 0, -lw, 0, lw));
                }
                else
                {
                    // An aimed body sits in front of the point along +X, with the arrow beyond it;
                    // an unaimed one is centred on the point.
                    double x0 = p.Aimed ? 0 : -p.BodyD / 2, x1 = x0 + p.BodyD;
                    double hw = p.BodyW / 2;
                    o.Add(new InkPrim { Kind = InkKind.Poly, Part = InkPart.Body, Closed = true,
                        Pts = new[] { x0, -hw, x1, -hw, x1, hw, x0, hw } });
                    if (p.Aimed)
                    {
                        // The arrow starts 0.3 mm past the body; its head runs back 0.72 mm and
                        // opens 0.36 mm to each side.
                        double s = x1 + 0.3, tip = s + LightInk.AimArrowMm, bk = LightInk.AimArrowMm * 0.4;
                        o.Add(InkPrim.Line(InkPart.Body, s, 0, tip, 0));
                        o.Add(InkPrim.Line(InkPart.Body, tip, 0, tip - bk, bk * 0.5));
                        o.Add(InkPrim.Line(InkPart.Body, tip, 0, tip - bk, -bk * 0.5));
                    }
                    else
                    {
                        o.Add(InkPrim.Line(InkPart.Body, -lw, 0, lw, 0));
                        o.Add(InkPrim.Line(InkPart.Body, 0, -lw, 0, lw));
                    }
                }
            }
            else if (p.Anchor)
            {
                o.Add(InkPrim.Circle(InkPart.Anchor, 0, 0, p.MarkMm / 2));
                o.Add(InkPrim.Dot(InkPart.Anchor, 0, 0, p.MarkMm * DotFrac));
            }

            // The beam and the aim tick exclude each other: Of sets AimTick only when Beam is
            // false.
            if (p.Beam) o.Add(BeamPrim(beamDeg, p.BeamR));
            else if (p.AimTick) o.Add(InkPrim.Line(InkPart.Tick, p.FittingR, 0, p.FittingR + AimTickMm, 0));
            return o;
        }

        // The beam at its true size: the wedge of its degree, a circle when it lights all round.
        public static InkPrim BeamPrim(double deg, double r)
        {
            if (deg >= AllRoundDeg) return InkPrim.Circle(InkPart.Beam, 0, 0, r);
            // h is half the beam angle in radians, so the wedge is centred on +X and spans deg.
            double h = deg * Math.PI / 360.0;
            var pts = new List<double> { 0, 0 };
            // Seventeen points along the arc from -h to +h plus the apex give a closed 16-segment
            // wedge.
            for (int i = 0; i <= 16; i++)
            {
                double a = -h + 2 * h * i / 16;
                pts.Add(r * Math.Cos(a)); pts.Add(r * Math.Sin(a));
            }
            return new InkPrim { Kind = InkKind.Poly, Part = InkPart.Beam, Closed = true, Pts = pts.ToArray() };
        }

        // A figure for the cue line: whole from 10 up, else one or two decimals.
        public static string Mm(double v)
        {
            // 9.95 and up shows whole so it never rounds to "10.0"; 0.95 to 9.95 shows one
            // decimal, smaller values two.
            if (v >= 9.95) return v.ToString("0", Inv);
            return v.ToString(v >= 0.95 ? "0.0" : "0.00", Inv);
        }
        private static string Den(double d) { return "1:" + Math.Round(d).ToString("0", Inv); }
        public static string Size(double v) { return v.ToString("0.##", Inv); }

        // The Light pane's cue line: what the light draws at the drawing's true scale,
        // in the fitting's own numbers.
        public static string Words(LightFitting f, double den)
        {
            var p = Of(f, den);
            var s = "At " + Den(den) + ": ";
            if (p.Body) s += p.BodyRound ? "body Ø " + Mm(p.BodyW) + " mm" : "body " + Mm(p.BodyW) + " mm wide";
            else if (p.Anchor) s += "mark " + Mm(p.MarkMm) + " mm, its ring and dot (Coarse)";
            else s += "mark " + Mm(p.MarkMm) + " mm";
            if (p.Beam) s += " · beam r " + Mm(p.BeamR) + " mm";
            else if (p.HasCone) s += p.AimTick ? " · beam left out, an aim tick" : " · beam left out";
            if (!p.HasBody) s += " · no width on this code: its mark at every scale";
            else if (!p.Body) s += " · the body " + BodyWords(f) + " shows from " + Den(Math.Floor(BodyDownTo(f))) + " and larger";
            return s;
        }
        private static string BodyWords(LightFitting f)
        {
            return RoundBody(f.BodyWmm, f.BodyDmm)
                ? "Ø " + Math.Round(f.BodyWmm).ToString("0", Inv)
                : Math.Round(f.BodyWmm).ToString("0", Inv) + " × " + Math.Round(f.BodyDmm).ToString("0", Inv);
        }

        // The scale card's tiles: what a light draws at each card scale, the drawing's
        // own scale ringed. Drawing mm.
        public static List<CardTile> Card(LightFitting f, MarkShape mark, double denNow)
        {
            var tiles = new List<CardTile>();
            if (f == null) f = new LightFitting();
            // This writes RingMark on the fitting passed in, so the caller's fitting keeps the
            // mark's ring after the call.
            if (mark != null) f.RingMark = mark.HasRing;   // the mark's own ring, from its shape
            var merges = mark == null ? new List<MarkMerge>() : MarkShrink.Merges(mark, f.MarkMm, 0.3);
            foreach (var den in CardScales)
            {
                var p = Of(f, den);
                // The drawing's own scale is ringed only when it is one of the card scales, within
                // 1e-6.
                var t = new CardTile { Den = den, Plan = p, Ringed = Math.Abs(den - denNow) < 1e-6,
                                       Caption = "1:" + den.ToString("0", Inv) };
                // Merge places are attached only to tiles where the mark itself draws.
                if (p.MarkShown) { foreach (var pr in MarkPrims(mark, p.MarkMm)) t.Prims.Add(pr); t.Blur.AddRange(merges); }
                foreach (var pr in Prims(p, f.BeamDeg)) t.Prims.Add(pr);
                tiles.Add(t);
            }
            return tiles;
        }

        // A strip's ground length: its real length, never under the shortest piece at this scale.
        public static double StripGroundMm(double realMm, double den)
        {
            if (!(den > 0)) den = 1;
            // A strip shorter than 0.5 mm on paper is lengthened to that: at 1:200 any strip under
            // 100 mm becomes 100 mm.
            return Math.Max(realMm > 0 ? realMm : 0, StripMinMm * den);
        }

        // A strip's paper length; real is false when it is shorter than the shortest
        // piece the plan draws, which is then drawn instead.
        public static double StripPaperMm(double realMm, double den, out bool real)
        {
            if (!(den > 0)) den = 1;
            double d = (realMm > 0 ? realMm : 0) / den;
            // The 1e-9 slack keeps a strip exactly 0.5 mm on paper counted as real despite
            // rounding.
            real = d >= StripMinMm - 1e-9;
            return real ? d : StripMinMm;
        }
        public static double StripTickGroundMm(double den) { return StripTickMm * (den > 0 ? den : 1); }

        // The glow colour [r,g,b] for a colour temperature, 3000K when none reads.
        public static int[] GlowRgb(string cct)
        {
            double k = 3000;
            if (!string.IsNullOrWhiteSpace(cct))
            {
                // The first four-digit run is taken, so "2700K" reads 2700; "27000" would read
                // 2700 too.
                var m = Regex.Match(cct, @"(\d{4})");
                double v; if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, Inv, out v)) k = v;
            }
            if (k < 3300) return new[] { 242, 178, 92 };
            if (k < 4500) return new[] { 244, 238, 216 };
            return new[] { 169, 200, 242 };   // 4500K and up: cool
        }

        /// <summary>
        /// The largest scale denominator at which the body still draws true: body size divided by
        /// the mark's mm, matching the test in Of. Returns 0 when there is no width or mark.
        /// </summary>
        public static double BodyDownTo(LightFitting f)
        {
            if (f == null || !(f.BodyWmm > 0) || !(f.MarkMm > 0)) return 0;
            double w = RoundBody(f.BodyWmm, f.BodyDmm) ? f.BodyWmm : Math.Max(f.BodyWmm, f.BodyDmm);
            return w / f.MarkMm;
        }

        public static double BeamOutFrom(LightFitting f)
        {
            if (f == null || !(f.BeamDeg > 0) || !(f.ThrowMm > 0)) return 0;
            double mark = f.MarkMm > 0 ? f.MarkMm : 3.5;
            // The largest scale denominator at which the beam clears the mark: throw over half the
            // mark plus 1 mm. A 5000 mm throw with a 3.5 mm mark gives about 1818; it ignores a
            // body drawn true.
            return f.ThrowMm / (mark / 2.0 + LightInk.BeamClearMm);
        }
    }
}
