using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>
    /// Turn the per-kerb rule (KerbCurveRule) into laid pieces along a drawn line.
    /// CAD-free geometry. Chainage along the line is the cumulative arc length.
    /// </summary>
    public static class KerbLayout
    {
        /// <summary>
        /// Tolerance in millimetres for lengths and chainages; below it a span or segment counts as
        /// empty.
        /// </summary>
        private const double Eps = 1e-6;
        /// <summary>
        /// Half a degree in radians; a turn smaller than this between two segments is taken as
        /// running straight on, so no corner is made.
        /// </summary>
        private const double TangentTurn = 0.5 * Math.PI / 180.0;

        // --- the laying of one line ----------------------------------------

        /// <summary>
        /// Lay one line of kerb. With no family, or no piece in it to lay, nothing
        /// is laid and a note says why.
        /// </summary>
        public static KerbLaid Lay(KerbLine face, KerbFamily fam, KerbLayOptions o)
        {
            var res  = new KerbLaid();
            o = o ?? new KerbLayOptions();
            // Any negative side lays the kerb to the right of travel, zero or positive to the
            // left; the sign multiplies every face-to-back offset.
            int side = o.Side >= 0 ? 1 : -1;
            var st   = fam == null ? null : fam.StraightOr(o.PickedKey);
            if (face == null || face.Pts.Count < 2 || st == null)
            {
                res.Notes.Add(st == null ? "the family has no piece to lay" : "the line is too short to lay");
                return res;
            }
            // The straight member's width is used for every segment, arcs included.
            double w = st.Spec.W.Value;             // the section is constant along a line
            var segs = Segments(face);
            if (segs.Count == 0) { res.Notes.Add("the line is too short to lay"); return res; }
            res.LengthMm = segs.Sum(s => s.Len);
            int n = segs.Count;
            bool closed = face.Closed;

            // --- a big-radius arc between two straights: one quadrant ----------

            var bands = new Dictionary<int, KerbMember>();
            for (int i = 0; i < n; i++)
            {
                var s = segs[i];
                if (!s.Arc || !KerbCurveRule.IsRoundCorner(s.R, fam, o.PickedKey)) continue;
                // On an open line the first and last segments have no neighbour on one side, so
                // they can never become a quadrant.
                bool atStart = closed || i > 0, atEnd = closed || i < n - 1;
                if (!atStart || !atEnd) continue;       // an end of an open line gets no quadrant
                var p = segs[(i - 1 + n) % n]; var q = segs[(i + 1) % n];
                // A quadrant needs straights both sides; an arc beside an arc is laid as an
                // ordinary curve.
                if (p.Arc || q.Arc) continue;
                bool back = BackToCentre(s, side);
                // The entry is kept even when Quadrant returns null: that null marks a round
                // corner the family cannot lay, and the straights are run on to meet instead.
                bands[i] = KerbCurveRule.Quadrant(s.R, back, fam);
            }

            // --- the cuts the junctions are made on ------------------------------

            var startCut = new Line2[n];
            var endCut   = new Line2[n];
            for (int i = 0; i < n; i++)
            {
                startCut[i] = Square(segs[i], true, side);
                endCut  [i] = Square(segs[i], false, side);
            }

            // --- the junction between two kerbs: square, mitre, or butt --------

            Action<int, int, int, bool> onJunction = (i, j, v, viaRound) =>
            {
                var sa = segs[i]; var sb = segs[j];
                // The corner is keyed by the index of the segment after it, so corner v lies at
                // the start of segment v.
                res.CornerSegs[v] = new[] { i, j };
                // Only a straight kerb meeting a straight kerb makes a junction; an
                // arc's end cuts square.
                if (sa.Arc || sb.Arc) { res.Corners[v] = "square"; return; }
                // A corner is mitred unless it is in Butts, and ButtAll flips the meaning of the
                // set: with ButtAll true, Butts lists the mitred corners instead.
                bool mitred = o.Butts.Contains(v) == o.ButtAll;
                if (mitred)
                {
                    var m = Mitre(sa, sb, side, w);
                    // Parallel back lines never meet, so the square cuts stand and no corner word
                    // is recorded.
                    if (!m.HasValue) return;        // parallel kerbs — no corner to make
                    endCut[i] = m.Value; startCut[j] = m.Value;
                    res.Corners[v] = viaRound ? "mitre (round corner, no quadrant)" : "mitre";
                    return;
                }
                // By default the longer kerb runs through at the front; listing the corner in
                // Swapped gives the other kerb that role. Equal lengths count as A the longer.
                bool aFrontHigher = !((sa.Len >= sb.Len) == o.Swapped.Contains(v));
                var daFront = new Line2(sa.A, sa.DirA);
                var daBack = new Line2(sa.A + Perp(sa.DirA) * (side * w), sa.DirA);
                var dbFront = new Line2(sb.A, sb.DirA);
                var dbBack = new Line2(sb.A + Perp(sb.DirA) * (side * w), sb.DirA);
                // Where each kerb meets the other's face and back, along its own course.
                double Ca = At(sa, dbFront, side, w), Cc = At(sa, dbBack, side, w);
                double Da = At(sb, daFront, side, w), Dc = At(sb, daBack, side, w);
                if (aFrontHigher)
                {
                    // The running-through kerb takes the farther of the two crossings, the other
                    // the nearer, so the two cuts interlock rather than overlap.
                    endCut[i]   = Ca >= Cc ? dbFront : dbBack;
                    startCut[j] = Da >= Dc ? daFront : daBack;
                }
                else
                {
                    endCut[i]   = Ca <= Cc ? dbFront : dbBack;
                    startCut[j] = Da <= Dc ? daFront : daBack;
                }
                res.Corners[v] = "butt";
            };

            // a quadrant rounds the corner between its two kerbs: no square or mitred
            // cut is to be made there
            for (int i = 0; i < n; i++)
            {
                if (i == n - 1 && !closed) break;
                int j = (i + 1) % n;
                // On a closed line j wraps to 0 for the last segment, so the corner at the start
                // of segment 0 is reached here.
                int v = j;                          // the corner between seg i and seg j
                bool aBand = bands.ContainsKey(j);  // seg j is a round corner
                bool bBand = bands.ContainsKey(i);  // seg i is one itself

                if (aBand)
                {
                    // a round corner with no quadrant to lay: the straights either side
                    // are run on to meet, and joined there
                    int k = (j + 1) % n;
                    // Only when the arc itself sits between two straights with no quadrant to lay;
                    // if segment i is also a round corner nothing is joined.
                    if (!bBand && bands[j] == null)
                    {
                        var m = Meet(segs[i], segs[k]);
                        if (m != null)
                        {
                            var t = segs[i]; var u = segs[k];
                            // Local copies of the straights are extended to the meeting point only
                            // to build square cuts; segs keep their drawn ends, so LayLeg still
                            // measures from the drawn start.
                            t.B = m.Value; t.Len = (t.B - t.A).Length;
                            u.A = m.Value; u.Len = (u.B - u.A).Length;
                            endCut[i] = Square(t, false, side);
                            startCut[k] = Square(u, true, side);
                            // The corner is recorded under j, the arc's index, though the junction
                            // joins segments i and k.
                            onJunction(i, k, v, true);
                        }
                    }
                }
                else if (!bBand && Turn(segs[i].DirB, segs[j].DirA) >= TangentTurn)
                    // two kerbs that run straight on through one another are one straight
                    // line to be laid whole, and no corner is made between them; only a
                    // real change of direction is one
                    onJunction(i, j, v, false);
            }

            // --- lay each stretch ----------------------------------------------

            for (int i = 0; i < n; i++)
            {
                var s = segs[i];
                int sIdx = res.Stretches.Count;
                res.StretchOfSeg[i] = sIdx;

                // A round corner with no quadrant adds no stretch or piece, but StretchOfSeg still
                // points at the index the next stretch will take.
                if (bands.ContainsKey(i))
                {
                    // a round corner is laid only where the family has a quadrant for it
                    if (bands[i] != null)
                    {
                        res.Stretches.Add(new KerbStretch
                        { From = s.Ch0, To = s.Ch0 + s.Len, Curve = true, RadiusMm = s.R,
                          Words = KerbUnits.Radius(s.R) + " → " + bands[i].Mark + " Quadrant" });
                        res.Pieces.Add(new KerbPiece { Member = bands[i], Kind = KerbPieceKind.Quadrant,
                            LengthMm = s.Len, Chainage = s.Ch0, Stretch = sIdx,
                            Poly = ArcBand(s, side, w, s.A0, s.Sweep) });
                        res.Corners[i] = "quadrant";
                    }
                }
                else if (!s.Arc)
                {
                    res.Stretches.Add(new KerbStretch
                    { From = s.Ch0, To = s.Ch0 + s.Len, Words = (s.Len / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m straight" });
                    LayLeg(res, s, startCut[i], endCut[i], side, w, st, fam, o, sIdx);
                }
                else
                {
                    bool back = BackToCentre(s, side);
                    var ch = KerbCurveRule.Choose(s.R, back, fam, o.Tapered, o.PickedKey, o.CurvesWhole);
                    res.Stretches.Add(new KerbStretch
                    { From = s.Ch0, To = s.Ch0 + s.Len, Curve = true, RadiusMm = s.R, Choice = ch, Words = ch.Words() });
                    LayCurve(res, s, side, w, ch, sIdx, fam, o);
                }
            }
            return res;
        }

        private static void LayLeg(KerbLaid res, Seg s, Line2 c0, Line2 c1, int side, double w,
                                   KerbMember st, KerbFamily fam, KerbLayOptions o, int sIdx)
        {
            // --- clip to the legal span ------------------------------------------

            var d   = s.DirA;
            var nrm = Perp(d) * (side * w);
            // Each end takes the cut's extreme crossing of face and back, so a slanted cut still
            // leaves room for the longer edge; Clip trims the rest.
            double a = Math.Min(Along(s, c0, false, side, w), Along(s, c0, true, side, w));
            double b = Math.Max(Along(s, c1, false, side, w), Along(s, c1, true, side, w));
            if (b - a <= Eps) return;

            // --- one list of pieces: those placed by hand, and the rule's units
            // --- in the gaps between them.

            double L = st.Spec.L.Value;
            double j = st.Spec.Joint.Value;

            // Pieces placed by hand first, each held within the span.
            var found = new List<Tuple<double, KerbMember>>();
            if (o.Hand != null && fam != null)
            {
                foreach (var h in o.Hand)
                {
                    // Chainage is measured from the drawn start of the segment, not from the
                    // clipped start a.
                    double want = h.Chainage - s.Ch0;
                    if (want < -1e-6 || want > s.Len + Eps) continue;       // not on this stretch
                    var m = fam.Members.FirstOrDefault(x => x.VariantKey == h.VariantKey);
                    if (m == null)
                    {
                        if (!KerbHandPiece.IsMark(h.VariantKey))
                            res.Notes.Add("a piece placed by hand is no longer of the family: it is left out");
                        continue;
                    }
                    // A hand piece is pulled back inside the span so it never runs past b; two
                    // hand pieces can still overlap here, as nothing separates them.
                    found.Add(Tuple.Create(Math.Max(a, Math.Min(b - m.Spec.L.Value, want)), m));
                }
            }
            found.Sort((x, y) => x.Item1.CompareTo(y.Item1));

            var spans = new List<double[]>();   // { from, to, fromHand ? 1 : 0, index }
            double cursor = a;
            for (int h = 0; h < found.Count; h++)
            {
                double p0 = found[h].Item1, p1 = p0 + found[h].Item2.Spec.L.Value;
                // the rule's units fill the gap before it, a joint short of it
                if (p0 - j > cursor + Eps) spans.Add(new double[] { cursor, p0 - j, 0, -1 });
                spans.Add(new double[] { p0, p1, 1, h });
                cursor = p1 + j;
            }
            if (b > cursor + Eps) spans.Add(new double[] { cursor, b, 0, -1 });

            foreach (var sp in spans)
            {
                if (sp[2] > 0)
                {
                    var mm = found[(int)sp[3]].Item2;
                    var np = Clip(Quad(s.A, d, nrm, sp[0], sp[1]), c0, c1, s, side, w);
                    res.Pieces.Add(new KerbPiece { Member = mm, Kind = KerbPieceKind.Hand,
                        LengthMm = sp[1] - sp[0], Chainage = s.Ch0 + sp[0], Stretch = sIdx, Poly = np });
                    continue;
                }
                foreach (var u in Units(sp[0], sp[1], L, j))
                {
                    var poly = Clip(Quad(s.A, d, nrm, u[0], u[1]), c0, c1, s, side, w);
                    // A unit cut away entirely by a mitre or butt cut leaves fewer than three
                    // points and is dropped.
                    if (poly.Count < 3) continue;
                    double rwidth = SpanOf(poly, s.A, d);
                    bool firstUnit = Math.Abs(u[0] - a) < Eps, lastUnit = Math.Abs(u[1] - b) < Eps;
                    // Only the first and last unit can carry the end cuts, so only they can be
                    // mitres; the steeper of the two ends wins.
                    double mit  = Math.Max(firstUnit ? OffSquare(c0, d) : 0, lastUnit ? OffSquare(c1, d) : 0);
                    // Half a degree and half a millimetre of slack keep rounding noise from
                    // turning a square full unit into a mitre or part.
                    var kind = mit > 0.5 ? KerbPieceKind.Mitre
                             : rwidth < L - 0.5 ? KerbPieceKind.Cut : KerbPieceKind.Whole;
                    res.Pieces.Add(new KerbPiece { Member = st, Kind = kind,
                        LengthMm = rwidth, MitreDeg = mit, Chainage = s.Ch0 + Math.Max(0, u[0]), Stretch = sIdx, Poly = poly });
                }
            }
        }

        /// <summary>
        /// Cut a span into units of <paramref name="L"/> with joints of <paramref name="j"/>.
        /// A remainder shorter than a third of a length is not laid on its own: it is
        /// shared with the last whole unit, the two laid as equal parts with a joint between.
        /// </summary>
        public static List<double[]> Units(double a, double b, double L, double j)
        {
            var u = new List<double[]>();
            if (L <= 0 || b - a <= 1e-6) return u;
            double x = a;
            // The 1e-6 slack lets a span that is an exact multiple of L plus joints end on a whole
            // unit rather than a hair's remainder.
            while (x + L <= b + 1e-6) { u.Add(new[] { x, x + L }); x += L + j; }
            double rem = b - x;
            // A remainder of half a millimetre or less is left unlaid.
            if (rem > 0.5)
            {
                if (rem < L / 3.0 && u.Count > 0)
                {                                     // shared with the last whole unit
                    var last = u[u.Count - 1]; u.RemoveAt(u.Count - 1);
                    // Example: a=0, b=2100, L=1000, j=10 gives units 0–1000 and 1010–2010,
                    // remainder 90; the last unit and remainder become 1010–1550 and 1560–2100.
                    double each = (b - last[0] - j) / 2.0;
                    u.Add(new[] { last[0], last[0] + each });
                    u.Add(new[] { last[0] + each + j, b });
                }
                else u.Add(new[] { x, b });
            }
            return u;
        }

        private static void LayCurve(KerbLaid res, Seg s, int side, double w, CurveChoice ch, int sIdx,
                                      KerbFamily fam = null, KerbLayOptions o = null)
        {
            double R = s.R, sweep = Math.Abs(s.Sweep), signSw = Math.Sign(s.Sweep);
            // Without a member a joint of 5 is used.
            double joint = ch.Member != null ? ch.Member.Spec.Joint.Value : 5.0;
            double piece = Math.Max(1, ch.PieceMm);
            bool alongArc = ch.Take == CurveTake.RadiusUnit || ch.Take == CurveTake.Tapered;
            // A piece laid along the arc spans len/R radians; a straight piece on a chord spans
            // 2·asin(len/2R), capped so a piece longer than the diameter gives a half turn.
            Func<double, double> spanOf = len => alongArc ? len / R : 2.0 * Math.Asin(Math.Min(1.0, len / (2.0 * R)));
            double aUnit = spanOf(piece);
            // The joint is turned into an angle as a chord, whatever the take.
            double chord = 2.0 * Math.Asin(Math.Min(1.0, joint / (2.0 * R)));

            // --- pieces placed by hand first, each held within the curve's sweep;
            // --- the rule's pieces fit round them.
            var fnd = new List<Tuple<double, double, KerbMember>>();  // from, to (radians of sweep), member
            if (o != null && o.Hand != null && fam != null)
                foreach (var h in o.Hand)
                {
                    double want = h.Chainage - s.Ch0;
                    if (want < -1e-6 || want > s.Len + Eps) continue;
                    var m = fam.Members.FirstOrDefault(x => x.VariantKey == h.VariantKey);
                    if (m == null)
                    {
                        if (!KerbHandPiece.IsMark(h.VariantKey))
                            res.Notes.Add("a piece placed by hand is no longer of the family: it is left out");
                        continue;
                    }
                    double la = Math.Max(1, m.Spec.L.Value);
                    double span = KerbVals.HasRadius(m.Spec.Piece) ? la / R : 2.0 * Math.Asin(Math.Min(1.0, la / (2.0 * R)));
                    if (span > sweep) { res.Notes.Add("a piece placed by hand is longer than its curve: it is left out"); continue; }
                    // A hand piece's chainage is turned to an angle on the centre line R and
                    // clamped so the whole piece stays within the sweep.
                    double at = Math.Max(0.0, Math.Min(sweep - span, want / R));
                    fnd.Add(Tuple.Create(at, at + span, m));
                }
            fnd.Sort((x, y) => x.Item1.CompareTo(y.Item1));

            // --- the rule's pieces: whole units of the chosen take, a joint
            // --- between each, filling the sweep between the hand-placed ones.
            var spans = new List<double[]>();   // { from, to (radians of sweep), kind, index }
            Action<double, double> fill = (from, to) =>
            {
                double cur = from;
                int save = spans.Count;
                // Each span is {from, to, kind, index}: kind 1 a whole unit, 0 a part, 2 a hand
                // piece.
                while (cur + aUnit <= to + 1e-9) { spans.Add(new[] { cur, cur + aUnit, 1, -1 }); cur += aUnit + chord; }
                double rem = to - cur;
                // rem is in radians; times R it is millimetres on the centre line, matching the
                // half-millimetre floor of Units.
                if (rem * R > 0.5)                      // a remainder worth laying
                {
                    if (rem < aUnit / 3.0 && spans.Count > save)
                    {                                   // a short remainder shared with the last whole unit
                        var last = spans[spans.Count - 1];
                        spans.RemoveAt(spans.Count - 1);
                        double each = (to - last[0] - chord) / 2.0;
                        spans.Add(new[] { last[0], last[0] + each, 0, -1 });
                        spans.Add(new[] { last[0] + each + chord, to, 0, -1 });
                    }
                    else spans.Add(new[] { cur, to, 0, -1 });
                }
            };
            double front = 0.0;
            for (int h = 0; h < fnd.Count; h++)
            {
                // A hand piece that overlaps the one before is pushed forward; only if that runs
                // it off the end is it dropped.
                double cFrom = Math.Max(front, fnd[h].Item1);
                double cTo = cFrom + (fnd[h].Item2 - fnd[h].Item1);
                if (cTo > sweep + 1e-9) { res.Notes.Add("two pieces placed by hand overlap on a curve: the second is left out"); continue; }
                if (cFrom - chord > front + 1e-9) fill(front, cFrom - chord);
                spans.Add(new[] { cFrom, cTo, 2, h });
                front = cTo + chord;
            }
            if (sweep > front + 1e-9) fill(front, sweep);

            // --- the back's radius.
            bool backToCentre = BackToCentre(s, side);
            double rBack = backToCentre ? R - w : R + w;
            // The back is still drawn: ArcBand clamps the back radius to zero.
            if (rBack <= 0) res.Notes.Add("a curve tighter than the kerb's width (" + KerbUnits.Radius(R) + ") — its back is drawn at the centre");

            foreach (var sp in spans)
            {
                if (sp[2] > 1)
                {
                    // a piece placed by hand: a radius piece is laid along the arc,
                    // a straight one on its chord
                    var mm = fnd[(int)sp[3]].Item3;
                    double x0 = s.A0 + signSw * sp[0], x1 = s.A0 + signSw * sp[1];
                    List<LayPt> poly;
                    double len;
                    if (KerbVals.HasRadius(mm.Spec.Piece))
                    {
                        poly = ArcBand(s, side, w, x0, x1 - x0); len = R * Math.Abs(x1 - x0);
                    }
                    else
                    {
                        LayPt z0 = OnArc(s.C, R, x0), z1 = OnArc(s.C, R, x1);
                        var n = Perp(Unit(z1 - z0)) * (side * w);
                        poly = new List<LayPt> { z0, z1, z1 + n, z0 + n };
                        len = (z1 - z0).Length;
                    }
                    res.Pieces.Add(new KerbPiece { Member = mm, Kind = KerbPieceKind.Hand,
                        LengthMm = len, Chainage = s.Ch0 + R * sp[0], Stretch = sIdx, Poly = poly });
                    continue;
                }
                double aa = s.A0 + signSw * sp[0], e = s.A0 + signSw * sp[1];
                // Under CutStraights even whole units are reported as parts.
                bool unit = sp[2] > 0 && ch.Take != CurveTake.CutStraights;
                double r0 = backToCentre ? R - w : R + w;
                List<LayPt> p;
                double rwidth, mbreadth;
                if (alongArc)                   // a parallel curve, by length
                {
                    p = ArcBand(s, side, w, aa, e - aa);
                    rwidth = R * Math.Abs(e - aa);
                    // The back's length of a taper uses the back radius clamped at zero.
                    mbreadth = Math.Max(0.0, r0) * Math.Abs(e - aa);
                }
                else
                {                               // a chordal piece, back straight
                    LayPt p0 = OnArc(s.C, R, aa), p1 = OnArc(s.C, R, e);
                    var n = Perp(Unit(p1 - p0)) * (side * w);
                    p = new List<LayPt> { p0, p1, p1 + n, p0 + n };
                    rwidth = (p1 - p0).Length; mbreadth = rwidth;
                }
                var kind = ch.Take == CurveTake.RadiusUnit
                    ? (unit ? KerbPieceKind.RadiusUnit : KerbPieceKind.Cut)
                    : ch.Take == CurveTake.Tapered ? KerbPieceKind.Taper
                    : (unit ? KerbPieceKind.Whole : KerbPieceKind.Cut);
                res.Pieces.Add(new KerbPiece { Member = ch.Member, Kind = kind,
                    LengthMm = rwidth, Chainage = s.Ch0 + R * sp[0], Stretch = sIdx, Poly = p,
                    TaperFace = kind == KerbPieceKind.Taper ? rwidth : 0,
                    TaperBack = kind == KerbPieceKind.Taper ? mbreadth : 0 });
            }
        }

        // --- a parallel band along an arc, as a polygon (arcs sampled) -----------

        private static bool BackToCentre(Seg s, int side) { return s.Arc && Math.Sign(s.Sweep) == side; }

        private static List<LayPt> ArcBand(Seg s, int side, double w, double a0, double sweep)
        {
            bool backToCentre = BackToCentre(s, side);
            double rb = Math.Max(0, backToCentre ? s.R - w : s.R + w);
            // One sample every 3 degrees, at least two intervals; 90 degrees gives 30 intervals.
            int n  = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) * 180.0 / Math.PI / 3.0));
            var poly = new List<LayPt>();
            for (int k = 0; k <= n; k++) poly.Add(OnArc(s.C, s.R, a0 + sweep * k / n));
            // The back is walked in reverse so the face and back form one closed ring.
            for (int k = n; k >= 0; k--) poly.Add(OnArc(s.C, rb, a0 + sweep * k / n));
            return poly;
        }

        private static LayPt OnArc(LayPt c, double r, double a) { return new LayPt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)); }

        // --- segments, corners, cuts ------------------------------------------------

        private sealed class Seg
        {
            public LayPt A, B;
            public double Bulge;
            public bool Arc;
            public LayPt C;
            public double R, A0, Sweep;
            public double Len, Ch0;
            public LayPt DirA, DirB;          // unit tangent at the start/end, in travel direction
        }

        /// <summary>An infinite line through p along unit direction d.</summary>
        private struct Line2 { public LayPt P, D; public Line2(LayPt p, LayPt d) { P = p; D = Unit(d); } }

        private static List<Seg> Segments(KerbLine face)
        {
            var S = new List<Seg>();
            int n = face.Pts.Count, count = face.Closed ? n : n - 1;
            double ch = 0;
            for (int i = 0; i < count; i++)
            {
                var p = face.Pts[i]; var q = face.Pts[(i + 1) % n];
                double b = i < face.Bulges.Count ? face.Bulges[i] : 0;
                // Zero-length segments are skipped and their bulge is lost, but chainage still
                // runs on unbroken.
                if ((q - p).Length < Eps) continue;
                var s = new Seg { A = p, B = q, Bulge = b, Ch0 = ch };
                ArcPiece arc;
                if (SetOutCurves.ArcOfBulge(p.X, p.Y, q.X, q.Y, b, out arc))
                {
                    s.Arc = true; s.C = new LayPt(arc.Cx, arc.Cy); s.R = arc.R; s.Sweep = arc.Sweep;
                    s.A0  = Math.Atan2(p.Y - arc.Cy, p.X - arc.Cx);
                    s.Len = Math.Abs(arc.Sweep) * arc.R;
                    double sgn = Math.Sign(arc.Sweep);
                    // travel direction = the tangent in the sweep's sense
                    s.DirA = Unit(Perp(p - s.C) * sgn);
                    s.DirB = Unit(Perp(q - s.C) * sgn);
                }
                else
                {
                    s.Len = (q - p).Length; s.DirB = s.DirA = Unit(q - p);
                }
                ch += s.Len; S.Add(s);
            }
            return S;
        }

        /// <summary>The unit vector along v; zero for a vector of no length.</summary>
        private static LayPt Unit(LayPt v) { double l = v.Length; return l < 1e-12 ? new LayPt(0, 0) : new LayPt(v.X / l, v.Y / l); }

        private static LayPt Perp(LayPt v) { return new LayPt(-v.Y, v.X); }

        /// <summary>The turn, 0..pi, from travel direction a to travel direction b.</summary>
        private static double Turn(LayPt a, LayPt b)
        {
            double d = Math.Max(-1, Math.Min(1, a.Dot(b)));
            return Math.Acos(d);
        }

        /// <summary>A square cut on the kerb's end at the corner; the reference line.</summary>
        private static Line2 Square(Seg s, bool start, int side) { return new Line2(start ? s.A : s.B, Perp(s.DirA)); }

        /// <summary>
        /// The mitre: the cut from the end of kerb A to where the two kerbs' back
        /// lines meet, the cut that both must make.
        /// </summary>
        private static Line2? Mitre(Seg a, Seg b, int side, double w)
        {
            LayPt nA = Perp(a.DirA) * (side * w), nB = Perp(b.DirA) * (side * w);
            LayPt x;
            if (!LineX(a.A + nA, a.DirA, b.A + nB, b.DirA, out x)) return null;
            var d = (x - a.B);
            if (d.Length < 1e-9) return null;
            return new Line2(a.B, d);
        }

        private static LayPt? Meet(Seg a, Seg b)
        {
            LayPt x;
            return LineX(a.A, a.DirA, b.A, b.DirA, out x) ? (LayPt?)x : null;
        }

        /// <summary>Intersection of two lines; false when parallel.</summary>
        private static bool LineX(LayPt p, LayPt d, LayPt q, LayPt e, out LayPt x)
        {
            double den = d.Cross(e);
            x = p;
            if (Math.Abs(den) < 1e-12) return false;
            double t = (q - p).Cross(e) / den;
            x = p + d * t; return true;
        }

        /// <summary>Distance along the kerb's middle line, from its start, to where
        /// line <paramref name="l"/> crosses it.</summary>
        private static double At(Seg s, Line2 l, int side, double w)
        {
            var m = s.A + Perp(s.DirA) * (side * w / 2.0);
            LayPt x;
            // When the lines are parallel, the projection of the line's point stands in for a
            // crossing.
            return LineX(m, s.DirA, l.P, l.D, out x) ? (x - m).Dot(s.DirA) : (l.P - m).Dot(s.DirA);
        }

        /// <summary>Distance along the kerb's face (or its back), from its start, to where
        /// cut line <paramref name="cut"/> crosses it.</summary>
        private static double Along(Seg s, Line2 cut, bool back, int side, double w)
        {
            LayPt ca = back ? s.A + Perp(s.DirA) * (side * w) : s.A;
            LayPt x;
            return LineX(ca, s.DirA, cut.P, cut.D, out x) ? (x - ca).Dot(s.DirA) : (cut.P - s.A).Dot(s.DirA);
        }

        /// <summary>The offset from a square end, in degrees, of a cut on a course: its angle from
        /// the reference to the cut's line. Zero when the cut is the reference itself.</summary>
        private static double OffSquare(Line2 cut, LayPt e)
        {
            double s = Math.Abs(cut.D.Dot(e));
            return Math.Asin(Math.Min(1.0, s)) * 180.0 / Math.PI;
        }

        /// <summary>A quadrilateral of one course's face plane between chainages a and b.</summary>
        private static List<LayPt> Quad(LayPt a, LayPt e, LayPt nrm, double s0, double s1)
        {
            var p = a + e * s0; var q = a + e * s1;
            return new List<LayPt> { p, q, q + nrm, p + nrm };
        }

        /// <summary>Clip a convex quad to two half-planes, each keeping the side of its cut line where the rest of that kerb runs.</summary>
        private static List<LayPt> Clip(List<LayPt> poly, Line2 c0, Line2 c1, Seg s, int side, double w)
        {
            // The keep point is the middle of the whole segment, so a cut is never judged on the
            // wrong side even for units near the ends.
            var keep = s.A + s.DirA * (s.Len / 2.0) + Perp(s.DirA) * (side * w / 2.0);
            poly = ClipHalf(poly, c0, keep);
            poly = ClipHalf(poly, c1, keep);
            return poly;
        }

        private static List<LayPt> ClipHalf(List<LayPt> poly, Line2 l, LayPt keep)
        {
            double sk = l.D.Cross(keep - l.P);
            // A keep point on the cut line gives no side to choose, so the polygon is returned
            // unclipped.
            if (Math.Abs(sk) < 1e-12) return poly;
            Func<LayPt, double> side = p => l.D.Cross(p - l.P) * Math.Sign(sk);
            var o = new List<LayPt>();
            for (int i = 0; i < poly.Count; i++)
            {
                var p = poly[i]; var q = poly[(i + 1) % poly.Count];
                double dp = side(p), dq = side(q);
                if (dp >= -1e-9) o.Add(p);
                if ((dp >= -1e-9) != (dq >= -1e-9))
                {
                    // dp and dq differ in sign here, so dp − dq is never zero.
                    double t = dp / (dp - dq);
                    o.Add(p + (q - p) * t);
                }
            }
            return o;
        }

        private static double SpanOf(List<LayPt> poly, LayPt a, LayPt e)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var p in poly) { double t = (p - a).Dot(e); if (t < lo) lo = t; if (t > hi) hi = t; }
            return hi - lo;
        }
    }
}
