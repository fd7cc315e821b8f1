/*
 * Works out and lays the border bands where two families of straight seams, the stem and the line,
 * meet. Resolve decides, for each seam, which side's border spec gives its band and where that
 * band sits across the seam. It then lines shared bands up with one-sided ones and applies
 * per-seam choices, which Align can derive from another seam's band side. Lay picks which family
 * goes first, stretches each band over the crossing, cuts later bands by earlier ones, lays pieces
 * into what remains and reports how far the line's bands stand out of line as Jog.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>
    /// A straight seam at cross coordinate C, running from S0 to S1 along x when AlongX and along y
    /// otherwise. Bands for the area keyed Neg sit at offsets below C and bands for Pos above it;
    /// Stem picks the seam's family.
    /// </summary>
    public sealed class JunctionSeam
    {
        public string Key;
        public bool Stem;
        public bool AlongX;
        public double C;
        public double S0;
        public double S1;
        public string Neg;
        public string Pos;
        public double Length { get { return S1 - S0; } }
    }

    public sealed class JunctionBand
    {
        public BorderSpec Rule;
        /// <summary>
        /// Q0 and Q1 are offsets across the seam measured from its C, negative toward the Neg side.
        /// </summary>
        public double Q0;
        public double Q1;
        public double Depth { get { return Q1 - Q0; } }
    }

    public sealed class JunctionSeamResult
    {
        public JunctionSeamKind Kind;
        public string Owner;       // the one area with a border on this seam
        public bool InLine;        // a shared band pulled in line with a one-sided band
        public bool Over;          // taken over, by the user's say-so
        public List<JunctionBand> Bands = new List<JunctionBand>();
    }

    public sealed class JunctionResult
    {
        public Dictionary<string, JunctionSeamResult> Seams;
        public JunctionFirst First;
        public JunctionWhy Why;
        public double Jog;
        public LayPlace Frame;
        public List<BorderPiece> Pieces = new List<BorderPiece>();
        public List<List<LayPt>> BandRects = new List<List<LayPt>>(); // world, both families
        /// <summary>
        /// Recomputed from Pieces on each read.
        /// </summary>
        public BorderTally Tally { get { return BorderTally.Of(Pieces); } }

        // The area as a field, with the laid bands that cut into it as holes.
        public BorderField Field(IList<LayPt> area)
        {
            var f = new BorderField { Outer = new List<LayPt>(area) };
            foreach (List<LayPt> b in BandRects)
            {
                // Each band rectangle is clipped to the area. A clip with under three points, or
                // whose frame-aligned bounds are 0.5 or less in either direction, is dropped as a
                // sliver; kept holes stay in world coordinates.
                List<LayPt> w = LayMath.ClipConvex(area, b);
                if (w.Count < 3) continue;
                var loc = w.ConvertAll(Frame.ToLocal);
                double x0, y0, x1, y1;
                LayMath.Bounds(loc, out x0, out y0, out x1, out y1);
                if (x1 - x0 > 0.5 && y1 - y0 > 0.5) f.Holes.Add(w);
            }
            return f;
        }
    }

    public sealed class NarrowResult
    {
        public List<List<LayPt>> Field = new List<List<LayPt>>();
        public int Filled;
        public double FilledArea;
    }

    public static class Junction
    {
        // Solve each seam of the junction for the bands the specs on either side give it.
        public static Dictionary<string, JunctionSeamResult> Resolve(
            IList<JunctionSeam> seams, Func<string, BorderSpec> ruleOf, string own,
            IDictionary<string, JunctionSits> sits)
        {
            var r = new Dictionary<string, JunctionSeamResult>();
            foreach (JunctionSeam s in seams)
            {
                // ruleOf returns null for an area without a border. A single border puts a band of
                // its course depth wholly on its own side, and matching borders (same unit and
                // lay) share one band centred on the seam. Differing borders each get a band on
                // their own side. E.g. a Neg-only depth of 203 gives [-203, 0], and a shared one
                // gives [-101.5, 101.5].
                BorderSpec neg = ruleOf(s.Neg), pos = ruleOf(s.Pos);
                var res = new JunctionSeamResult();
                if (neg == null && pos == null) res.Kind = JunctionSeamKind.None;
                else if (pos == null)
                { res.Kind = JunctionSeamKind.Own; res.Owner = s.Neg; res.Bands.Add(new JunctionBand { Rule = neg, Q0 = -neg.Course.D, Q1 = 0 }); }
                else if (neg == null)
                { res.Kind = JunctionSeamKind.Own; res.Owner = s.Pos; res.Bands.Add(new JunctionBand { Rule = pos, Q0 = 0, Q1 = pos.Course.D }); }
                else if (BorderSpec.SameBorder(neg, pos))
                { res.Kind = JunctionSeamKind.Same; res.Bands.Add(new JunctionBand { Rule = neg, Q0 = -neg.Course.D / 2.0, Q1 = neg.Course.D / 2.0 }); }
                else
                {
                    res.Kind = JunctionSeamKind.Two;
                    res.Bands.Add(new JunctionBand { Rule = neg, Q0 = -neg.Course.D, Q1 = 0 });
                    res.Bands.Add(new JunctionBand { Rule = pos, Q0 = 0, Q1 = pos.Course.D });
                }
                // A later seam with the same key replaces the earlier result.
                r[s.Key] = res;
            }

            // On the line, a shared band is pulled to the side of a one-sided
            // band of the same unit.
            var fam = Family(seams, false);
            // Only the line family is aligned. Each shared band takes the side of a one-sided band
            // of the same unit but keeps its depth, so [-101.5, 101.5] beside an own band at
            // [-203, 0] becomes [-203, 0]. With several matching one-sided seams, the last one
            // matched decides.
            foreach (JunctionSeam a in fam)
                foreach (JunctionSeam b in fam)
                {
                    if (ReferenceEquals(a, b)) continue;
                    JunctionSeamResult ra = r[a.Key], rb = r[b.Key];
                    if (ra.Kind != JunctionSeamKind.Same || rb.Kind != JunctionSeamKind.Own) continue;
                    if (!BorderUnit.Same(rb.Bands[0].Rule.Unit, ra.Bands[0].Rule.Unit)) continue;
                    double d = ra.Bands[0].Depth;
                    bool pullsMin = rb.Bands[0].Q0 < 0;
                    if (pullsMin) { ra.Bands[0].Q0 = -d; ra.Bands[0].Q1 = 0; }
                    else { ra.Bands[0].Q0 = 0; ra.Bands[0].Q1 = d; }
                    ra.InLine = true;
                }

            // Then the user's say-so, on the own area's seams that carry a
            // single band.
            if (sits != null)
                foreach (JunctionSeam s in seams)
                {
                    JunctionSits how;
                    // Seams with no entry, or set to ByTheRules, keep the result so far. Seams not
                    // touching own, and Two or None seams, are skipped, so only single-band seams
                    // move.
                    if (!sits.TryGetValue(s.Key, out how) || how == JunctionSits.ByTheRules) continue;
                    if (s.Neg != own && s.Pos != own) continue;
                    JunctionSeamResult res = r[s.Key];
                    if (res.Kind == JunctionSeamKind.Two || res.Kind == JunctionSeamKind.None) continue;
                    double d = res.Bands[0].Depth;
                    bool ownNeg = s.Neg == own;
                    // Centred splits the depth across the seam. InOwn puts the band on own's side
                    // and InOther on the far side, e.g. InOwn with own as Neg gives [-d, 0]. This
                    // pass runs after the line pull, so it overrides InLine on the same seam.
                    if (how == JunctionSits.Centred)
                    { res.Bands[0].Q0 = -d / 2.0; res.Bands[0].Q1 = d / 2.0; }
                    else if ((how == JunctionSits.InOwn) == ownNeg)
                    { res.Bands[0].Q0 = -d; res.Bands[0].Q1 = 0; }
                    else
                    { res.Bands[0].Q0 = 0; res.Bands[0].Q1 = d; }
                    res.Over = true;
                }
            return r;
        }

        /// <summary>
        /// Seams of one family, in their input order.
        /// </summary>
        static List<JunctionSeam> Family(IList<JunctionSeam> seams, bool stem)
        {
            var f = new List<JunctionSeam>();
            foreach (JunctionSeam s in seams) if (s.Stem == stem) f.Add(s);
            return f;
        }

        // Lay the two families of the junction as one piece.
        public static JunctionResult Lay(LayPlace frame, IList<JunctionSeam> seams,
            Dictionary<string, JunctionSeamResult> resolved, JunctionPick pick)
        {
            // resolved must hold an entry for every seam key.
            var out_ = new JunctionResult { Seams = resolved, Frame = frame };
            var stem = Family(seams, true);
            var lines = Family(seams, false);
            // Only the first seam's C is used as each family's crossing coordinate, and 0 when the
            // family is empty.
            double cStem = stem.Count > 0 ? stem[0].C : 0;
            double cLine = lines.Count > 0 ? lines[0].C : 0;

            // Each family's band extents and depth, and the lengths of the
            // seams that carry bands.
            var all = new List<KeyValuePair<JunctionSeam, JunctionBand>>();
            foreach (JunctionSeam s in seams)
                foreach (JunctionBand b in resolved[s.Key].Bands) all.Add(new KeyValuePair<JunctionSeam, JunctionBand>(s, b));
            // Stem bands set minCp, maxCp and dC, and line bands set minQp, maxQp and dP: the
            // extreme offsets across the family and its deepest band. nSt and nLn sum the lengths
            // of the seams that carry any band.
            double maxQp = 0, minQp = 0, maxCp = 0, minCp = 0, dP = 0, dC = 0;
            double nSt = 0, nLn = 0;
            foreach (var kv in all)
                if (kv.Key.Stem) { maxCp = Math.Max(maxCp, kv.Value.Q1); minCp = Math.Min(minCp, kv.Value.Q0); dC = Math.Max(dC, kv.Value.Depth); }
                else { maxQp = Math.Max(maxQp, kv.Value.Q1); minQp = Math.Min(minQp, kv.Value.Q0); dP = Math.Max(dP, kv.Value.Depth); }
            foreach (JunctionSeam s in seams)
            {
                if (resolved[s.Key].Bands.Count == 0) continue;
                if (s.Stem) nSt += s.Length; else nLn += s.Length;
            }

            // An explicit pick wins. Otherwise, if one family has no bands the other goes first
            // (Stem when neither has any), then the deeper family goes first, then the one with
            // the longer total seam length, and Stem on a full tie. E.g. a line depth of 203
            // against a stem depth of 103 puts the line first as Wider.
            if (pick == JunctionPick.AlongTheLine) { out_.First = JunctionFirst.Line; out_.Why = JunctionWhy.YourPick; }
            else if (pick == JunctionPick.AlongTheStem) { out_.First = JunctionFirst.Stem; out_.Why = JunctionWhy.YourPick; }
            else if (dP == 0 || dC == 0)
            {
                out_.First = dP > dC ? JunctionFirst.Line : JunctionFirst.Stem;
                out_.Why = JunctionWhy.OneLineOnly;
            }
            else if (dP != dC) { out_.First = dP > dC ? JunctionFirst.Line : JunctionFirst.Stem; out_.Why = JunctionWhy.Wider; }
            else if (nSt != nLn) { out_.First = nSt > nLn ? JunctionFirst.Stem : JunctionFirst.Line; out_.Why = JunctionWhy.Longer; }
            else { out_.First = JunctionFirst.Stem; out_.Why = JunctionWhy.Tie; }

            // Rectangle for each band, its span stretched over the crossing
            // family's bands at the end nearer the crossing.
            var rect = new Dictionary<JunctionBand, double[]>();
            var spans = new Dictionary<JunctionBand, double[]>();
            foreach (var kv in all)
            {
                JunctionSeam s = kv.Key; JunctionBand b = kv.Value;
                double s0 = s.S0, s1 = s.S1;
                // A seam is stretched at whichever end is nearer the crossing (s1 on a tie) by the
                // crossing family's band extent: forward by its largest Q1, or backward by its
                // smallest Q0. E.g. a line seam from 0 to 1000, with the stem at 1000 and stem
                // bands reaching 150, spans 0 to 1150.
                double cLoc = s.Stem ? cLine : cStem;
                double cp = s.Stem ? maxQp : maxCp, cm = s.Stem ? minQp : minCp;
                if (Math.Abs(s1 - cLoc) <= Math.Abs(s0 - cLoc)) s1 += cp; else s0 += cm;
                spans[b] = new[] { s0, s1 };
                // Rectangles are {x0, y0, x1, y1} in frame coordinates.
                rect[b] = s.AlongX
                    ? new[] { s0, s.C + b.Q0, s1, s.C + b.Q1 }
                    : new[] { s.C + b.Q0, s0, s.C + b.Q1, s1 };
            }

            // The first family is laid whole; each later band loses what the
            // bands before it took.
            var order = new List<KeyValuePair<JunctionSeam, JunctionBand>>();
            // Bands of the first family come first, and each family keeps seam order.
            foreach (var kv in all) if (kv.Key.Stem == (out_.First == JunctionFirst.Stem)) order.Add(kv);
            foreach (var kv in all) if (kv.Key.Stem != (out_.First == JunctionFirst.Stem)) order.Add(kv);
            var placed = new List<double[]>();
            foreach (var kv in order)
            {
                JunctionSeam s = kv.Key;
                var cover = new List<double[]> { rect[kv.Value] };
                // Each band is cut by the full rectangles of all bands laid before it, not by what
                // survived of them. A band that is wholly covered lays nothing and adds no
                // rectangle.
                foreach (double[] p in placed)
                {
                    var nx = new List<double[]>();
                    foreach (double[] r in cover) nx.AddRange(BorderGeom.RectDiff(r, p));
                    cover = nx;
                }
                placed.Add(rect[kv.Value]);
                BorderCourse cc = kv.Value.Rule.Course;
                double depth = kv.Value.Depth;
                // Every leftover piece of one band is laid from the same origin, the band's
                // stretched start at its low edge, so units in separate pieces are counted along
                // one run.
                LayPt org = s.AlongX
                    ? new LayPt(spans[kv.Value][0], s.C + kv.Value.Q0)
                    : new LayPt(s.C + kv.Value.Q0, spans[kv.Value][0]);
                LayPt run = s.AlongX ? new LayPt(1, 0) : new LayPt(0, 1);
                LayPt nor = s.AlongX ? new LayPt(0, 1) : new LayPt(1, 0);
                foreach (double[] r in cover)
                {
                    foreach (BorderPiece p in BorderLeg.Lay(org, run, nor, depth,
                        BorderGeom.RectPoly(r), cc.P, BorderRules.DefaultMakeUp(kv.Value.Rule.Unit), cc.P * depth))
                    {
                        // Pieces come back in frame coordinates; they are moved to world and
                        // tagged with their seam's key.
                        p.Poly = p.Poly.ConvertAll(frame.ToWorld);
                        p.Seam = s.Key;
                        out_.Pieces.Add(p);
                    }
                    out_.BandRects.Add(BorderGeom.RectPoly(r).ConvertAll(frame.ToWorld));
                }
            }

            // Jog: how far the bands on the line's seams stand out of line
            // with each other, edge against edge.
            var rows = new List<double[]>();
            // Each line seam with bands gives its outer edges [min Q0, max Q1]. Jog is the largest
            // edge difference over any pair, e.g. [-203, 0] against [-101.5, 101.5] gives 101.5,
            // and it stays 0 with fewer than two rows.
            foreach (JunctionSeam s in lines)
            {
                List<JunctionBand> bs = resolved[s.Key].Bands;
                if (bs.Count == 0) continue;
                double a = double.MaxValue, z = double.MinValue;
                foreach (JunctionBand b in bs) { a = Math.Min(a, b.Q0); z = Math.Max(z, b.Q1); }
                rows.Add(new[] { a, z });
            }
            for (int i = 0; i < rows.Count; i++)
                for (int j = i + 1; j < rows.Count; j++)
                    out_.Jog = Math.Max(out_.Jog, Math.Max(Math.Abs(rows[i][0] - rows[j][0]), Math.Abs(rows[i][1] - rows[j][1])));
            return out_;
        }

        // The side the other seam's band lies on, read as a say-so for this
        // seam of the own area.
        public static JunctionSits Align(IList<JunctionSeam> seams, Dictionary<string, JunctionSeamResult> resolved, string own, string seam, string other)
        {
            // other must be a key in resolved, and only its first band is read. Equal sides give
            // InOwn and opposite sides InOther; when seam is not found, own counts as the positive
            // side. Fed to Resolve, this puts seam's band on the same side as other's: e.g. other
            // at [-203, 0] with own as Pos gives InOther, which Resolve turns into [-d, 0].
            JunctionSeamResult r = resolved[other];
            if (r.Bands.Count == 0) return JunctionSits.ByTheRules;
            bool neg = r.Bands[0].Q0 < 0;
            JunctionSeam s = null;
            foreach (JunctionSeam q in seams) if (q.Key == seam) s = q;
            bool ownNeg = s != null && s.Neg == own;
            return neg != ownNeg ? JunctionSits.InOther : JunctionSits.InOwn;
        }
    }
}
