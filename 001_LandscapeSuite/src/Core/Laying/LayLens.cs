using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// Article 33 article 1 — The Lens.
    ///
    /// A round sheet of glass the artist looks through. Three sizes: Small 116,
    /// Medium 160 and Large 220. It hangs on screen around ONE spot of the work —
    /// the next cut, or the shape being edited — and sits in a corner, the most
    /// open one it can find.
    ///
    /// Everything this sheet decides lives in this class: the corner it will
    /// take, whether there is room for it at that corner, the word on the face,
    /// the magnification for each level, and the dodge across the three corners
    /// when the one it stands on is covered.
    /// </summary>
    public static class LayLens
    {
    /// <summary>The three sizes, in screen pixels (article 33.8).</summary>
        public const double SmallPx = 116.0;
        public const double MediumPx = 160.0;
        public const double LargePx = 220.0;
        /// <summary>The margin the window sits off the screen's edge (article 33.8).</summary>
        public const double InsetPx = 16.0;
        /// <summary>The gap between the chip and the lens.</summary>
        public const double ChipGapPx = 6.0;
        public const double ChipHeightPx = 20.0;
        /// <summary>The dark ring drawn all round the lens (article 33.4).</summary>
        public const double RingPx = 7.0;
        /// <summary>The little white dot the ring carries.</summary>
        public const double DotPx = 1.6;
        /// <summary>The clear margin round the lens, where what is under the work
        /// must not be hidden.</summary>
        public const double ClearPx = 6.0;
        /// <summary>How far the lower corners keep off the bottom edge (article 33.6).</summary>
        public const double BottomPx = 42.0;            // keep off the bottom edge
        /// <summary>The size of the word on the as-it-prints face (article 33.3).</summary>
        public const double ChipTextPx = 12.0;
        /// <summary>The width it advances per letter, so the chip is the same width
        /// at every corner (article 33.3).</summary>
        public const double ChipLetterPx = 7.3;
        /// <summary>The side it adds, so the chip always fits its word (article 33.3).</summary>
        public const double ChipPadPx = 16.0;          // the side it adds

        // ----------------------------------------------------------------------
        // Levels (article 33.5). All in screen pixels except where named.
        /// <summary>Three pieces across the glass (article 33.5).</summary>
        public const double PiecesAcross = 3.0;           // a piece is three of these long
        /// <summary>One piece and its neighbours: the span shown across the glass
        /// (article 33.5).</summary>
        public const double NeighboursMm = 970.0;
        /// <summary>One piece and its neighbours: the magnification from which that
        /// view is used instead of the joint up close (article 33.5).</summary>
        public const double CloseFrom = 1.4;
        /// <summary>The hard ceiling,
        /// which no input grows past (article 33.5).</summary>
        public const double MaxMag = 2000.0;                 // the hard ceiling, which no input grows past either
        /// <summary>The joint up close: two lines, clearly two, and never thin
        /// (article 33.5).</summary>
        public const double GapLinesPx = 2.0;                 // two lines, clearly two, and never thin
        /// <summary>Each step from one level to the next (article 33.2).</summary>
        public const double StepPx = 18.0;

        /// <summary>The window's keys (article 33.2).</summary>
        public const string PrevKey = "lens:prev";
        /// <summary>The window's keys (article 33.2).</summary>
        public const string NextKey = "lens:next";
        /// <summary>The window's keys (article 33.2).</summary>
        public const string ChipKey = "lens:chip";
        /// <summary>The window's keys (article 33.2).</summary>
        public const string PrintKey = "lens:print";
        /// <summary>The word on the as-it-prints face (article 33.3).</summary>
        public const string PrintWords = "As It Prints ›";

        /// <summary>How far the lens may slide up into a corner to clear the
        /// furniture: a third of the screen (article 33.6).</summary>
        public const double SlideMost = 1.0 / 3.0;     // a third of the way, not the whole of it

        /// <summary>Between two dimension words (article 33.6.2).</summary>
        public const string Times = "×";
        /// <summary>Between two parts of a label (article 33.6.2).</summary>
        public const string Dot = " · ";               // between the two of them

        /// <summary>The most slivers of a sliced field the lens marks at all
        /// (article 33.6.2).</summary>
        public const int MaxSlivers = 40;

        /// <summary>A size's width and height on the screen.</summary>
        public static double PxOf(LensSize s)
        {
            return s == LensSize.S ? SmallPx : (s == LensSize.L ? LargePx : MediumPx);
        }

        /// <summary>Small → Medium → Large → Small (article 33.8).</summary>
        public static LensSize Next(LensSize s)
        {
            return s == LensSize.S ? LensSize.M : (s == LensSize.M ? LensSize.L : LensSize.S);
        }

        /// <summary>The words for the size, on its button (article 33.8).</summary>
        public static string SizeWord(LensSize s)
        {
            return s == LensSize.S ? "S" : (s == LensSize.L ? "L" : "M");
        }

        // ----------------------------------------------------------------------
        // The window's geometry -- measured from the screen's centre.

        public static LensSize Size = LensSize.M;  // the artist's; a fresh start is medium

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The size on the screen now.</summary>
        public static double SizePx
        {
            get { return PxOf(Size); }
        }

        /// <summary>Half the size on the screen now.</summary>
        public static double RadiusPx
        {
            get { return SizePx / 2.0; }
        }

        /// <summary>The window's centre when it sits in <paramref name="c"/> of the
        /// screen (article 33.6.1). Everything is in centre-origin, y-up screen
        /// pixels.</summary>
        public static LayPt DockPx(LensCorner c, double screenW, double screenH)
        {
            double rw = screenW / 2.0, rh = screenH / 2.0;
            double d = InsetPx + RadiusPx;                   // from the window's centre to the edge
            switch (c)
            {
                case LensCorner.UpperRight:
                    return new LayPt(rw - d, rh - d);
                case LensCorner.LowerLeft:
                    // The lower corners keep BottomPx off the bottom edge in place of the usual
                    // inset. The upper-right corner uses the inset on both of its sides.
                    return new LayPt(-rw + d, -rh + BottomPx + RadiusPx);
                // Every corner other than UpperRight and LowerLeft lands here, at the lower right.
                default:
                    return new LayPt(rw - d, -rh + BottomPx + RadiusPx);
            }
        }

        /// <summary>Whether any loop the field is drawn from comes within the
        /// window's own circle plus <see cref="ClearPx"/> of <paramref name="centrePx"/>,
        /// or the centre lies inside the first (outer) loop, all in centre-origin
        /// y-up screen pixels (Article 33.6).</summary>
        public static bool Covered(LayPt centrePx, IList<IList<LayPt>> loopsPx)
        {
            if (loopsPx == null) return false;
            double reach = RadiusPx + ClearPx;
            for (int l = 0; l < loopsPx.Count; l++)
            {
                IList<LayPt> loop = loopsPx[l];
                // A loop with fewer than two points has no edge to measure, so it is skipped. Its
                // closing edge wraps back to point 0.
                if (loop == null || loop.Count < 2) continue;
                // Only the first loop counts as the outer edge. A centre inside any later loop is
                // caught only by its edge distance, so a lens sitting inside a hole clear of the
                // hole's edges counts as not covered.
                if (l == 0 && loop.Count >= 3 && LayMath.Inside(loop, centrePx)) return true;
                for (int i = 0; i < loop.Count; i++)
                {
                    if (SegDist(centrePx, loop[i], loop[(i + 1) % loop.Count]) < reach) return true;
                }
            }
            return false;
        }

        /// <summary>The dodge (article 33.6.1): when the corner the window stands on
        /// is covered, try the next one, then the other; when all three are covered
        /// it stays where it is.</summary>
        public static LensCorner Dodge(LensCorner now, Func<LensCorner, bool> covered)
        {
            if (covered == null || !covered(now)) return now;
            for (int step = 1; step <= 2; step++)
            {
                // The corners are taken as the enum's first three values, in order. From any one,
                // steps of 1 and 2 reach the other two, each once.
                LensCorner next = (LensCorner)(((int)now + step) % 3);
                if (!covered(next)) return next;
            }
            return now;
        }

        /// <summary>The box the lens and its chip below it take up at window centre
        /// <paramref name="c"/>, in centre-origin y-up screen pixels (article 33.6.1).</summary>
        public static void LensBoxAt(LayPt c, out double x0, out double y0, out double x1, out double y1)
        {
            double ext = RadiusPx + ClearPx;
            x0 = c.X - ext;
            x1 = c.X + ext;
            y1 = c.Y + ext;
            // The chip hangs under the lens and the top holds only the ring's clear margin. For
            // Medium the box runs 86 px above the centre and 112 px below it.
            y0 = c.Y - RadiusPx - ClearPx - ChipHeightPx - ChipGapPx;
        }

        public static bool TryDock(LensCorner c, double screenW, double screenH,
            IList<LensBox> furniture, out LayPt at)
        {
            at = DockPx(c, screenW, screenH);
            // With no furniture the plain corner always fits, even on a screen too small for the
            // lens.
            if (furniture == null || furniture.Count == 0) return true;

            // Lower corners slide up off the bottom edge and the upper-right corner slides down,
            // so a slide always moves toward the screen's middle.
            bool up = c != LensCorner.UpperRight;
            double y0 = at.Y;
            double reach = screenH * SlideMost;

            // Each pass slides the window just past the one piece of furniture it hits, and a
            // slide can land it on another, so up to eight hits are tried before the corner counts
            // as taken.
            for (int pass = 0; pass < 8; pass++)
            {
                double bx0, by0, bx1, by1;
                LensBoxAt(at, out bx0, out by0, out bx1, out by1);
                // The box takes in the chip below the lens, so a slide can push either the chip
                // off the bottom or the ring off the top. Either way the corner cannot hold the
                // window.
                if (by0 < -screenH / 2 - 1e-6 || by1 > screenH / 2 + 1e-6) return false;

                LensBox hit = LensFurniture.Hit(furniture, bx0, by0, bx1, by1);
                if (hit == null) return true;

                // The extra pixel leaves the lens box clear of the hit box, so the next pass does
                // not find the same piece again at an exact touch.
                double ny = up ? at.Y + (hit.Y1 - by0) + 1.0 : at.Y - (by1 - hit.Y0) - 1.0;
                // A slide is measured from the plain corner, not from the last pass. On a 900 px
                // tall screen no total slide may pass 300 px, however many small steps add up to
                // it.
                if (Math.Abs(ny - y0) > reach) return false;
                at = new LayPt(at.X, ny);
            }
            return false;
        }

        /// <summary>A dock corner as a point, slid clear of the screen's furniture
        /// where it can be (article 33.6.1); where it cannot, the plain corner.</summary>
        public static LayPt DockPx(LensCorner c, LayViewNow v)
        {
            if (v == null) return new LayPt(0, 0);
            LayPt at;
            bool ok = TryDock(c, v.ScreenW, v.ScreenH, v.Furniture, out at);
            return ok ? at : DockPx(c, v.ScreenW, v.ScreenH);
        }

        /// <summary>Whether the window cannot sit in <paramref name="c"/> of the
        /// screen for its furniture (article 33.6.1).</summary>
        public static bool Blocked(LensCorner c, LayViewNow v)
        {
            if (v == null || v.Furniture == null || v.Furniture.Count == 0) return false;
            LayPt at;
            return !TryDock(c, v.ScreenW, v.ScreenH, v.Furniture, out at);
        }

        /// <summary>The dodge of <see cref="Dodge(LensCorner, Func{LensCorner, bool})"/>,
        /// also kept off corners the furniture blocks.</summary>
        public static LensCorner Dodge(LensCorner now,
            Func<LensCorner, bool> covered, Func<LensCorner, bool> blocked)
        {
            if (blocked == null) return Dodge(now, covered);
            Func<LensCorner, bool> free = delegate(LensCorner c)
            {
                return !blocked(c) && (covered == null || !covered(c));
            };
            // A corner with neither furniture nor art under it wins. Failing that, a corner that
            // is merely free of furniture wins, and the order of the corners is the same both
            // times.
            if (free(now)) return now;
            for (int step = 1; step <= 2; step++)
            {
                LensCorner next = (LensCorner)(((int)now + step) % 3);
                if (free(next)) return next;
            }
            // A corner that fits but has art under the window is still better
            // than one the window does not fit at all.
            if (!blocked(now)) return now;
            for (int step = 1; step <= 2; step++)
            {
                LensCorner next = (LensCorner)(((int)now + step) % 3);
                if (!blocked(next)) return next;
            }
            return now;
        }

        /// <summary>The dodge for a live screen, reading each corner where it sits: the
        /// furniture of that screen and the art the window covers there
        /// (<paramref name="coveredAt"/>) (article 33.6).</summary>
        public static LensCorner Dodge(LensCorner now, LayViewNow v, Func<LayPt, bool> coveredAt)
        {
            // Each corner is judged where the window would really sit after its slide, so the art
            // test and the furniture test look at the same point.
            return Dodge(now,
                delegate(LensCorner c) { return coveredAt != null && coveredAt(DockPx(c, v)); },
                delegate(LensCorner c) { return Blocked(c, v); });
        }

        // ----------------------------------------------------------------------
        // Magnification (Article 33.5).

        /// <summary>How big the magnification has to be to show the next job at
        /// this level, for the screen the work is drawn at:
        /// <paramref name="pxPerUnit"/> drawn pixels to one unit, and
        /// <paramref name="mmPerUnit"/> millimetres to one unit.</summary>
        public static double Mag(LaySpec s, double mmPerUnit, double pxPerUnit,
            GhostLevel level, out string why)
        {
            why = "none";
            if (s == null || mmPerUnit <= 0 || pxPerUnit <= 0) return 1.0;

            // At 2 drawn pixels per unit and 10 mm per unit, u is 0.2 px per mm.
            double u = pxPerUnit / mmPerUnit;                  // drawn pixels to one millimetre
            // The longer side plus one joint is a single step of the lay. At 300×300 with a 10 mm
            // joint and u = 0.2, tile is 62 px.
            double tile = (Math.Max(s.L, s.W) + s.EffGap) * u; // the cut's own length, at zoom 1
            if (tile <= 0) return 1.0;

            double want;
            if (level == GhostLevel.Tiles)
            {
                // One piece and its neighbours (article 33 article 3).
                double fit = SizePx / (NeighboursMm * u);
                if (fit >= CloseFrom)
                {
                    want = fit;
                    why = "one piece and its neighbours";
                }
                else
                {
                    double joint = SizePx / tile;               // close up to the joint
                    double gap = s.EffGap * u;
                    // Here the zoom makes the joint GapLinesPx wide, but it never zooms past one
                    // whole piece across the glass. A 10 mm joint at u = 0.2 is 2 px, which gives
                    // 1.0.
                    want = gap > 0 ? Math.Min(GapLinesPx / gap, joint) : joint;
                    why = "the joint up close";
                }
            }
            else
            {
                // Three pieces across the glass.
                want = SizePx / PiecesAcross / tile;
                why = "three pieces across";
            }
            // The lens never shrinks the work below its drawn size and never zooms past MaxMag.
            return Math.Max(1.0, Math.Min(MaxMag, want));
        }

        public static double Mag(LaySpec s, double mmPerUnit, double pxPerUnit,
            GhostLevel level)
        {
            string why;
            return Mag(s, mmPerUnit, pxPerUnit, level, out why);
        }

        /// <summary>"m", "cm", "in", "ft" or "mm", by the millimetres to one unit.</summary>
        public static string UnitOf(double mmPerUnit)
        {
            // Each unit is matched only at its exact value. Any other scale, a 1 mm unit included,
            // is said in mm.
            if (Math.Abs(mmPerUnit - 1000) < 1e-6) return "m";
            if (Math.Abs(mmPerUnit - 10) < 1e-9) return "cm";
            if (Math.Abs(mmPerUnit - 25.4) < 1e-9) return "in";
            if (Math.Abs(mmPerUnit - 304.8) < 1e-6) return "ft";
            return "mm";
        }

        /// <summary>A length said in the artist's unit, e.g. "5 cm" (article 33.6.2).</summary>
        public static string Len(double mm, double mmPerUnit)
        {
            return MadeUnits.Said(mm);
        }

        /// <summary>A piece's length in the artist's unit.</summary>
        public static string PieceMm(double mm)
        {
            return MadeUnits.Said(mm);
        }

        /// <summary>"3×3 · 2 mm" — the two dimensions and the spacing (article 33.6.2).</summary>
        public static string SizeWords(LaySpec s, double mmPerUnit = 1.0)
        {
            if (s == null) return "";
            return MadeUnits.Plain(s.L) + Times + MadeUnits.Plain(s.W) + Dot + (s.EffGap > 0 ? PieceMm(s.EffGap) : "One Line");
        }

        /// <summary>"2 of 47 · 3×3 · 2 mm", "2 of 3", "3×3 · 2 mm" when there is only
        /// the one; no words at all for nothing (article 33.6.2), passed through
        /// <see cref="Text"/>.</summary>
        public static string Stepped(int i, int n, string words)
        {
            string s = n <= 1 ? (words ?? "")
                : (i + 1).ToString(Inv) + " of " + n.ToString(Inv) +
                  (string.IsNullOrEmpty(words) ? "" : Dot + words);
            return Text(s);
        }

        /// <summary>Every word this sheet paints passes here (article 33.6.2): times,
        /// dot and arrow stay, other characters outside printable ASCII are turned to
        /// ASCII, runs of spaces become one, and the ends are trimmed.</summary>
        public static string Text(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // This test reads single characters: the times sign, the middle character of the
                // dot (the dot sign itself), and the last character of PrintWords (the arrow).
                if (ch == Times[0] || ch == Dot[1] || ch == PrintWords[PrintWords.Length - 1])
                {
                    b.Append(ch);
                    continue;
                }
                b.Append(ch >= ' ' && ch < 127 ? ch.ToString() : LayChips.Ascii(ch.ToString()));
            }
            // Ascii may return spaces or longer strings, so runs of spaces are collapsed only
            // after the whole string is built.
            return System.Text.RegularExpressions.Regex.Replace(b.ToString(), "  +", " ").Trim();
        }

        /// <summary>Every measured spot on the field, in its own units (Article
        /// 33.6.2): the start corner, the smallest cut, the slivers, and the bends
        /// of a followed shape; the field itself when there is nothing else.</summary>
        public static List<LensSpot> FieldSpots(LayCanvasArea a)
        {
            List<LensSpot> list = new List<LensSpot>();
            if (a == null || a.Spec == null) return list;
            // A missing or zero scale is read as one millimetre to a unit, so widths stay finite.
            double mm = a.MmPerUnit > 0 ? a.MmPerUnit : 1.0;

            // A start corner is marked only on a field that is not following a shape.
            if (a.Followed == null && a.HasStartCorner)
            {
                list.Add(new LensSpot { Kind = LensSpotKind.StartCorner,
                    At = a.StartCorner, Words = SizeWords(a.Spec, mm) });
            }

            // The field as cut, each cut's centre and its width across.
            List<KeyValuePair<LayPt, double>> cuts = new List<KeyValuePair<LayPt, double>>();
            List<KeyValuePair<LayPt, double>> slivers = new List<KeyValuePair<LayPt, double>>();
            // article 72 -- a strip's pieces: a sliver strip is a sliver, the rest are cuts
            if (a.Followed == null && a.Strips != null)
            {
                foreach (LayStripPiece p in a.Strips)
                {
                    if (p == null || p.Tile == null || p.Tile.Length < 3) continue;
                    bool scaled, gone;
                    List<LayPt> shape = LayPicturePlanner.StripShape(p.Tile, a.Field, a.Place,
                        0, out scaled, out gone);
                    if (shape == null || shape.Count < 3) continue;
                    double across = WidthAcross(shape, a.Place) * mm;
                    (p.Sliver ? slivers : cuts).Add(
                        new KeyValuePair<LayPt, double>(LayMath.Centroid(shape), across));
                }
            }
            else if (a.FollowedKinds != null)
            {
                foreach (KeyValuePair<LayPt[], int> kv in a.FollowedKinds)
                {
                    if (kv.Key == null || kv.Key.Length < 3) continue;
                    // A followed piece of kind 3 is never cut. Kind 2 is a sliver and any other
                    // kind is a cut.
                    if (kv.Value == 3) continue;               // only where the field will be cut
                    double across = Thickness(kv.Key) * mm;
                    (kv.Value == 2 ? slivers : cuts).Add(
                        new KeyValuePair<LayPt, double>(LayMath.Centroid(kv.Key), across));
                }
            }

            if (cuts.Count > 0)
            {
                // Only the one narrowest cut is marked. Slivers are all marked, narrowest first,
                // up to MaxSlivers.
                KeyValuePair<LayPt, double> s = cuts.OrderBy(x => x.Value).First();
                list.Add(new LensSpot { Kind = LensSpotKind.SmallestCut, At = s.Key, Mm = s.Value,
                    Words = "Smallest Cut " + PieceMm(Math.Round(s.Value)) });
            }
            foreach (KeyValuePair<LayPt, double> sl in slivers.OrderBy(x => x.Value).Take(MaxSlivers))
            {
                list.Add(new LensSpot { Kind = LensSpotKind.Sliver, At = sl.Key, Mm = sl.Value,
                    Words = "Sliver " + PieceMm(Math.Round(sl.Value)) });
            }

            // A shape it follows wants a Bend marked where it turns.
            if (a.Followed != null && a.FollowCorners != null)
            {
                foreach (LayPt c in a.FollowCorners)
                {
                    list.Add(new LensSpot { Kind = LensSpotKind.Bend, At = c, Words = "Bend" });
                }
            }

            // Nothing else to show: the field itself, at its centre.
            if (list.Count == 0)
            {
                // This is the last resort. A field with no loop of at least three points gives no
                // spots at all.
                IList<LayPt> first = a.Field.Count == 0 ? null : a.Field[0];
                if (first == null || first.Count < 3) return list;
                list.Add(new LensSpot { Kind = LensSpotKind.Field,
                    At = LayMath.Centroid(first), Words = SizeWords(a.Spec, mm) });
            }
            return list;
        }

        /// <summary>The width across a cut: the smaller side of its bounding box in
        /// the lay's own local frame.</summary>
        public static double WidthAcross(IList<LayPt> q, LayPlace place)
        {
            // An empty q leaves the extremes unset, so the differences go negative and the clamp
            // returns 0.
            double xa = double.MaxValue, ya = double.MaxValue, xb = double.MinValue, yb = double.MinValue;
            foreach (LayPt p in q)
            {
                LayPt l = place.ToLocal(p);
                xa = Math.Min(xa, l.X);
                ya = Math.Min(ya, l.Y);
                xb = Math.Max(xb, l.X);
                yb = Math.Max(yb, l.Y);
            }
            // The narrower side of the box is the width. A 600×35 cut gives 35.
            return Math.Max(0, Math.Min(xb - xa, yb - ya));
        }

        /// <summary>A shape's width across its longest edge, in its own units.</summary>
        public static double Thickness(IList<LayPt> q)
        {
            if (q == null || q.Count < 3) return 0;
            int k = 0;
            double best = -1;
            for (int i = 0; i < q.Count; i++)
            {
                // The longest edge is taken as the cut's length. The spread of all points across
                // its normal is the thickness.
                double e = (q[(i + 1) % q.Count] - q[i]).Length;
                if (e > best) { best = e; k = i; }
            }
            LayPt ex = q[(k + 1) % q.Count] - q[k];
            // When every edge is shorter than 1e-12 the shape is a point, and dividing by best
            // would blow up.
            if (best < 1e-12) return 0;
            LayPt nx = new LayPt(-ex.Y / best, ex.X / best);
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (LayPt p in q)
            {
                double d = (p - q[k]).Dot(nx);
                lo = Math.Min(lo, d);
                hi = Math.Max(hi, d);
            }
            return hi - lo;
        }

        // ----------------------------------------------------------------------
        // A band's corners.

        /// <summary>The places a band is named at (Article 33.6.2): every corner
        /// between two banded spans that turns enough and is not part of a tight
        /// fold, and the middle of each tight fold, in loop order.</summary>
        public static List<KeyValuePair<LayPt, string>> BandCorners(IList<LayPt> loop,
            IList<bool> banded, IList<string> arc, BorderCorner chosen, double depthMm)
        {
            List<KeyValuePair<LayPt, string>> raw = new List<KeyValuePair<LayPt, string>>();
            int n = loop == null ? 0 : loop.Count;
            if (n < 3 || banded == null || banded.Count < n) return raw;

            // The folds a tight radius is folded over (article 33.6.3).
            List<TightCurve> folds = new List<TightCurve>();
            // A failure while finding folds only drops the fold words. Plain corners are still
            // named.
            try
            {
                if (arc != null && arc.Count >= n && depthMm > 0)
                {
                    folds = BorderFillet.Find(loop, banded, arc, depthMm, false);
                }
            }
            catch
            {
                folds = new List<TightCurve>();
            }

            // A tight fold covers every vertex along it: the whole fold is one
            // word (Article 33.6.2), so its vertices get no corner word.
            HashSet<int> folded = new HashSet<int>();
            foreach (TightCurve tc in folds)
            {
                int k = tc.First;
                // A fold may wrap past vertex 0. The guard stops a bad First or Last from looping
                // forever, at most n + 1 steps.
                for (int guard = 0; guard <= n; guard++)
                {
                    folded.Add(k);
                    if (k == tc.Last) break;
                    k = (k + 1) % n;
                }
                // The vertex just after the fold's last span closes the fold, so it gets no corner
                // word either.
                folded.Add((tc.Last + 1) % n);
            }

            List<KeyValuePair<int, KeyValuePair<LayPt, string>>> seen =
                new List<KeyValuePair<int, KeyValuePair<LayPt, string>>>();

            // A corner between two banded spans of different arcs that turns at
            // least five degrees.
            for (int c = 0; c < n; c++)
            {
                int p = (c - 1 + n) % n;
                if (!banded[p] || !banded[c]) continue;
                if (folded.Contains(c)) continue;
                // Two banded spans on the same named arc are one curve, so no corner is named
                // between them.
                if (arc != null && arc.Count >= n && arc[p] != null && arc[p] == arc[c]) continue;
                LayPt a = loop[c] - loop[p];
                LayPt b = loop[(c + 1) % n] - loop[c];
                double la = a.Length, lb = b.Length;
                if (la < 1e-9 || lb < 1e-9) continue;
                // The cosine is clamped to [-1, 1] so rounding cannot make Acos return NaN on a
                // straight or reversed run.
                double turn = Math.Acos(Math.Max(-1.0, Math.Min(1.0, a.Dot(b) / (la * lb)))) * 180.0 / Math.PI;
                if (turn < 5.0) continue;
                seen.Add(new KeyValuePair<int, KeyValuePair<LayPt, string>>(c,
                    new KeyValuePair<LayPt, string>(loop[c], CornerWord(LayEdgePick.CornerAt(loop, c, chosen)))));
            }

            foreach (TightCurve tc in folds)
            {
                // A fold is keyed by its first vertex, so the sort below puts its word in loop
                // order among the corners.
                seen.Add(new KeyValuePair<int, KeyValuePair<LayPt, string>>(tc.First,
                    new KeyValuePair<LayPt, string>(tc.Mid, CornerWord(chosen) + " · Outer Cut to Curve")));
            }

            foreach (KeyValuePair<int, KeyValuePair<LayPt, string>> kv in seen.OrderBy(x => x.Key))
            {
                raw.Add(kv.Value);
            }
            return raw;
        }

        /// <summary>What a corner between two bands is said in.</summary>
        public static string CornerWord(BorderCorner c)
        {
            switch (c)
            {
                case BorderCorner.Butt: return "Butt";
                case BorderCorner.Mitre: return "Mitre";
                default: return "Corner Piece";
            }
        }

        /// <summary>For every shape on the field, the spot where the smallest kept
        /// piece is cut, with the share of a piece that is kept, in the canvas's
        /// units.</summary>
        public static List<LensSpot> ShapeSpots(LayCanvasArea a, IList<LayCanvasShape> shapes)
        {
            List<LensSpot> list = new List<LensSpot>();
            if (a == null || a.Spec == null || shapes == null || a.Field.Count == 0) return list;
            double mm = a.MmPerUnit > 0 ? a.MmPerUnit : 1.0;
            // The cut test works in millimetres, so the field, the shape and the lay origin are
            // all scaled by mm. The spot found is scaled back to canvas units.
            List<IList<LayPt>> bitOfField = a.Field.Select(l => (IList<LayPt>)l.Select(q => q * mm).ToList()).ToList();
            LayPlace bitPlace = new LayPlace(a.Place.O * mm, a.Place.AngleDeg);
            foreach (LayCanvasShape sh in shapes)
            {
                if (sh == null || sh.Going || sh.Loop == null || sh.Loop.Count < 3) continue;
                LayPt at;
                double fraction;
                try
                {
                    if (!ShapeCuts.SmallestKept(bitOfField, sh.Loop.Select(q => q * mm).ToList(), a.Spec, bitPlace, out at, out fraction)) continue;
                }
                catch { continue; }
                // A kept share is always shown between 1 and 99 percent, so a tiny or nearly whole
                // piece never reads 0 or 100.
                int percent = (int)Math.Max(1.0, Math.Min(99.0, Math.Round(fraction * 100.0)));
                // For these spots Mm holds the kept fraction, not a length.
                list.Add(new LensSpot { Kind = LensSpotKind.ShapeCut, At = at * (1.0 / mm), Shape = sh.Index, Mm = fraction,
                    Words = "Smallest Kept " + percent.ToString(Inv) + " % · " + (string.IsNullOrEmpty(sh.Name) ? "Shape" : sh.Name) });
            }
            return list;
        }

        /// <summary>The spots a lens is drawn from for the scene's part. The list is
        /// worked out once and kept in the scene (article 33.6.2); where the scene
        /// already holds a list, nothing is recomputed.</summary>
        public static List<LensSpot> SpotsFor(LayCanvasScene sc)
        {
            if (sc == null) return new List<LensSpot>();
            // A kept list is returned as it is, even when it is empty. The list has to be dropped
            // from the scene for it to be worked out again.
            if (sc.LensSpots != null) return sc.LensSpots;
            LayCanvasArea a = sc.CurrentArea;
            List<LensSpot> list;
            try
            {
                switch (sc.Part)
                {
                    case LayPart.Band:
                        list = sc.Band == null ? new List<LensSpot>() : new List<LensSpot>(sc.Band.Corners);
                        break;
                    case LayPart.Shape:
                        list = ShapeSpots(a, sc.Shapes);
                        break;
                    default:
                        list = FieldSpots(a);
                        break;
                }
                // Nothing on another part: show the field's own spots.
                if (list.Count == 0 && sc.Part != LayPart.Field) list = FieldSpots(a);
            }
            catch
            {
                list = new List<LensSpot>();
            }
            sc.LensSpots = list;
            return list;
        }

        /// <summary>An index that wraps round <paramref name="n"/>.</summary>
        public static int Wrap(int i, int n)
        {
            if (n <= 0) return 0;
            // This wraps negative indexes too, so Wrap(-1, 5) is 4. A count of zero gives 0.
            return ((i % n) + n) % n;
        }

        /// <summary>The distance from a point to a segment (article 33.6.1): the
        /// dodging test.</summary>
        private static double SegDist(LayPt p, LayPt a, LayPt b)
        {
            LayPt d = b - a;
            double ll = d.Dot(d);
            // A segment whose ends meet is measured as its first point.
            double t = ll <= 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(d) / ll));
            return (a + d * t - p).Length;
        }
    }
}
