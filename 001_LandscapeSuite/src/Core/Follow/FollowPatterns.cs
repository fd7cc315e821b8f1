using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using Clipper2Lib;

namespace LandscapeSuite.Core.Follow
{
    // The shaped roads — rings, segmental arcs, scallops — and the clipping that keeps every
    // one of them inside the merged area.
    public static class FollowPatterns
    {
        public const string Circular = "circular";
        public const string Arcs = "arcs";
        public const string Scallops = "scallops";
        public const string Curve = "curve";

        public const double DefaultSpan = 1500;        // the road's span across the area, in mm
        public const double ArcRise = 0.15;            // segmental: rise as a fraction of the span

        // Past this many pieces the lay stops and says so.
        public const int PieceCap = 60000;

        private const int Prec = 2;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool Is(string pattern)
        {
            return pattern == Circular || pattern == Arcs || pattern == Scallops || pattern == Curve;
        }

        // Every pattern the area supports.
        public static FollowLay Lay(FollowInput inp)
        {
            switch (inp.Pattern)
            {
                case Circular: return LayCircular(inp);
                case Arcs: return LayArcs(inp);
                case Scallops: return LayScallops(inp);
                // Curve lays nothing here.
                default: return null;
            }
        }
        
        // The centre the rings turn about, plus whether the loop the person drew is a circle:
        // when it is, the rings follow IT — round ends kept round, which is the point of
        // drawing a circle instead of taking the area's centre.
        public static LayPt CentreOf(IList<IList<LayPt>> loops, LayPt? clicked, out bool round)
        {
            round = false;
            IList<LayPt> outer = Outer(loops);
            // With no usable loop the result falls back to the clicked point, or the origin.
            if (outer == null) return clicked ?? new LayPt(0, 0);
            LayPt c; double r;
            // Only a single loop can count as a drawn circle. An area with holes always uses the
            // centroid.
            if (loops.Count == 1 && OnCircle(outer, out c, out r))
            {
                round = true;
                return clicked ?? c;
            }
            return clicked ?? Centroid(outer);
        }
        
        private static FollowLay LayCircular(FollowInput inp)
        {
            var res = new FollowLay { Mode = FollowMode.Disc };
            FollowUnit u = inp.Unit;
            if (u == null || u.L <= 0 || u.W <= 0 || inp.Loops == null || inp.Loops.Count == 0)
            { res.Notes.Add("nothing to lay: the area or its unit could not be read"); return res; }

            bool round;
            LayPt cen = CentreOf(inp.Loops, inp.Centre, out round);
            // The radius reaches the farthest corner of the area; one more unless the rings
            // follow a drawn circle about its own centre.
            double rad = 0;
            foreach (var l in inp.Loops)
                foreach (var p in l) rad = Math.Max(rad, (p - cen).Length);
            bool autoRad = round && !inp.Centre.HasValue;
            // One extra millimetre of radius keeps the outermost corner strictly inside the last
            // ring. A drawn circle about its own centre gets none, so its rim stays exact.
            if (!autoRad) rad += 1;                              // one ring past the corner of the area

            // Rings × rows: (2π·rad/pitch) × (rad/depth), checked before a single ring is laid.
            if (2 * Math.PI * rad / u.P * (rad / u.D) > 120000.0)
            {
                res.Notes.Add("too many rings to lay: past " + PieceCap.ToString("N0", Inv)
                                 + " pieces — a bigger unit, or the area in parts");
                return res;
            }

            // At least 72 chords are used so that small discs still read as round.
            int seg = Math.Max(72, DrawnTile.ChordCount(rad, 2 * Math.PI));
            List<LayPt> disc = FollowGeom.Disc(cen, rad, seg);
            var observed = new FollowInput
            {
                Loops = new List<IList<LayPt>> { disc }, Unit = u,
                Curves = inp.Curves, AllEdges = true, NoGraph = true
            };
            FollowLay inner = FollowEngine.Lay(observed);
            FollowStop.Check();
            if (inner.Pieces.Count == 0) { res.Notes.AddRange(inner.Notes); return res; }

            res.Open = inner.Open;
            res.PastLimit = inner.PastLimit;
            res.Families = inner.Families;
            // The run is passed through only when the pieces are not clipped, because clipping
            // changes them.
            res.Run = autoRad ? inner.Run : 0;
            // The ring centre is set before clipping so that cut parts inherit it.
            foreach (FollowPiece p in inner.Pieces) p.Ring = cen;
            // The rings of a drawn circle about its own centre already fill the loop exactly and
            // skip the clipping. Every other case is clipped to the area.
            if (autoRad) res.Pieces.AddRange(inner.Pieces); else ClipInto(res, inp.Loops, inner.Pieces);
            res.Notes.Add("rings round " + (inp.Centre.HasValue ? "the point clicked" : (round ? "the circle's centre" : "the area's middle"))
                          + " · " + inner.Notes.FirstOrDefault());
            return res;
        }
        
        // Segmental roads: a line of identical arc stones, every course laid to the same curve.
        // The stones are cut by their length ALONG the curve, not by chord.
        private static FollowLay LayArcs(FollowInput inp)
        {
            var res = new FollowLay { Mode = FollowMode.Sides };
            FollowUnit u = inp.Unit;
            if (!Ready(inp, res)) return res;
            double span = inp.Span > 0 ? inp.Span : DefaultSpan;
            double proj = span * ArcRise;
            // This is the radius of the circle through both chord ends and the crown, from the
            // sagitta relation R = (c²/4 + s²) / 2s. A zero rise would divide by zero, but ArcRise
            // is fixed above zero.
            double R = (span * span / 4 + proj * proj) / (2 * proj);
            double half = Math.Asin(span / 2 / R);
            double alen = 2 * R * half;

            LayPlace f = Frame(inp);
            double x0, y0, x1, y1; Box(inp.Loops, f, out x0, out y0, out x1, out y1);
            LayPt cc = inp.Centre.HasValue ? f.ToLocal(inp.Centre.Value) : new LayPt(x0, y0);
            // Courses are anchored on the centre's own lines, so every row is shifted from it by
            // whole spans and whole course depths only.
            double sx = cc.X - Math.Ceiling((cc.X - x0) / span + 1) * span;
            double sy = cc.Y - Math.Ceiling((cc.Y - y0) / u.D + 1) * u.D;
            int perArc = (int)Math.Floor((alen + u.Gap) / u.P);    // whole stones to an arc, +gaps
            // This remainder is never negative while the gap is no larger than the pitch. It is
            // split so both ends get the same cut.
            double dyStart = alen - perArc * u.P;                  // what is left over, split between the ends
            var pieces = new List<FollowPiece>();
            // The rows run a rise and a course depth past the top edge, so arcs whose crowns rise
            // into the area from below it are still laid.
            for (double cy = sy; cy < y1 + span * ArcRise + u.D; cy += u.D)
                for (double cx = sx; cx < x1 + span; cx += span)
            {
                FollowStop.Check();
                // O is the arc's centre, R below the crown, so the crown sits one rise above the
                // course line. With the default span of 1500 and rise 0.15: rise 225, R = (562500
                // + 50625) / 450 = 1362.5, half ≈ 0.583 rad, and the arc is about 1588 long
                // against a 1500 chord.
                LayPt O = new LayPt(cx + span / 2, cy + span * ArcRise - R);
                // The arc cut into runs of stone: half the remainder, whole stones, then what
                // is left at the far end.
                var cuts = new List<double> { 0 };
                // When the arc divides exactly there is no half-remainder, and no zero-length run
                // is added.
                double h = dyStart / 2;
                if (h > 1e-6) cuts.Add(h);
                // Runs are capped at the arc length so the last whole stone cannot run past the
                // arc's end.
                for (int i = 0; i < perArc; i++) { h += u.P; cuts.Add(Math.Min(alen, h)); }
                if (cuts[cuts.Count - 1] < alen - 1e-6) cuts.Add(alen);
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    // angles measured from the arc's start; the gap comes off every stone but
                    // the last
                    double t1 = (Math.PI / 2 + half) - cuts[i] / R;
                    // Only the far end is pulled back by the gap, and the last run keeps its full
                    // end so the arc closes. Angles fall from the start at π/2 + half, so t1 is
                    // always the larger.
                    double t0 = (Math.PI / 2 + half) - (cuts[i + 1] - u.Gap * (i + 2 < cuts.Count ? 1 : 0)) / R;
                    if (t1 - t0 <= 1e-9) continue;
                    var poly = new List<LayPt>();
                    // Segments are about 50 mm along the curve, with at least one per stone.
                    int steps = Math.Max(1, (int)Math.Ceiling((t1 - t0) * R / 50.0));
                    for (int a = 0; a <= steps; a++)     // outer edge
                    {
                        double t = t1 - (t1 - t0) * a / steps;
                        poly.Add(f.ToWorld(new LayPt(O.X + R * Math.Cos(t), O.Y + R * Math.Sin(t))));
                    }
                    for (int a = steps; a >= 0; a--)     // then back along it, one width up
                    {
                        double t = t1 - (t1 - t0) * a / steps;
                        poly.Add(f.ToWorld(new LayPt(O.X + R * Math.Cos(t), O.Y + R * Math.Sin(t) + u.W)));
                    }
                    // A run counts as whole when it spans a full pitch, or when the last run
                    // happens to equal a stone's length.
                    bool whole = Math.Abs(cuts[i + 1] - cuts[i] - u.P) < 1e-6
                                 || (i + 2 == cuts.Count && Math.Abs(cuts[i + 1] - cuts[i] - u.L) < 1e-6);
                    pieces.Add(new FollowPiece
                    { Poly = poly, Kind = whole ? FollowKind.Full : FollowKind.Cut, Course = (int)Math.Round((cy - sy) / u.D) });
                    if (pieces.Count > PieceCap)
                    { res.Notes.Add("past " + PieceCap.ToString("N0", Inv) + " pieces: a bigger unit, or the area in parts"); return res; }
                }
            }
            ClipInto(res, inp.Loops, pieces);
            res.Notes.Add("segmental arcs · span " + span.ToString("0", Inv) + " · rise " + proj.ToString("0", Inv)
                          + " · " + perArc + " whole setts to an arc");
            return res;
        }
        
        // Scallops: one fan per grid cell, the rows offset by half a span so the fans
        // dovetail. A fan is a disc with the three neighbouring discs above it cut away, and
        // its stones are laid ring by ring outward and clipped to that shape.
        private static FollowLay LayScallops(FollowInput inp)
        {
            var res = new FollowLay { Mode = FollowMode.Ring };
            FollowUnit u = inp.Unit;
            if (!Ready(inp, res)) return res;
            double span = inp.Span > 0 ? inp.Span : DefaultSpan;
            double rad = span / 2;                               // radius
            LayPlace f = Frame(inp);
            double x0, y0, x1, y1; Box(inp.Loops, f, out x0, out y0, out x1, out y1);
            LayPt c = inp.Centre.HasValue ? f.ToLocal(inp.Centre.Value) : new LayPt(x0, y0);
            // Two extra cells on each side are kept because a fan reaches into its neighbours'
            // cells and must still be laid where it overlaps the area.
            int i0 = (int)Math.Floor((x0 - c.X) / span) - 2, i1 = (int)Math.Ceiling((x1 - c.X) / span) + 2;
            int j0 = (int)Math.Floor((y0 - c.Y) / rad) - 2, j1 = (int)Math.Ceiling((y1 - c.Y) / rad) + 2;
            double width = u.W;                                   // the ring's width
            var pieces = new List<FollowPiece>();
            int seg = Math.Max(48, DrawnTile.ChordCount(rad, 2 * Math.PI));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
            {
                FollowStop.Check();
                // ((j % 2) + 2) % 2 is 0 or 1 even for negative j, because C#'s % keeps the sign.
                // That means every odd row is shifted half a span whatever its sign.
                LayPt org = new LayPt(c.X + i * span + (((j % 2) + 2) % 2) * rad, c.Y + j * rad);
                var circ = new PathsD { Path(FollowGeom.Disc(org, rad, seg)) };
                // The fan: the disc less the discs of its neighbours up-left, up-right and
                // straight above.
                var hole = new PathsD();
                foreach (LayPt v in new[] { new LayPt(-rad, rad), new LayPt(rad, rad), new LayPt(0, 2 * rad) })
                    hole.Add(Path(FollowGeom.Disc(org + v, rad, seg)));
                PathsD cap = Clipper.Difference(circ, hole, FillRule.NonZero, Prec);
                // A fan whose neighbours cover its whole disc is skipped.
                if (cap.Count == 0) continue;                    // nothing left of the fan
                // Laid ring by ring outward, each cut to its length ALONG the curve.
                double r0 = 0;
                while (r0 < rad - 1e-6)
                {
                    // At r0 = 0 the first ring is one whole disc, the centre stone, rather than a
                    // sector with a zero inner radius.
                    double ra = r0 == 0 ? 0 : r0;
                    double rb = Math.Min(rad, r0 + width);
                    double rm = (ra + rb) / 2;
                    // The stone count comes from the mid radius of the ring. Example: rm = 500 and
                    // pitch 100 give round(31.4) = 31 stones.
                    int n = ra <= 0 ? 1 : Math.Max(1, (int)Math.Round(2 * Math.PI * rm / u.P));
                    for (int a = 0; a < n; a++)
                    {
                        double a0 = 2 * Math.PI * a / n;
                        // The gap is turned into an angle at the mid radius. The floor of 1 keeps
                        // a tiny radius from blowing up the angle.
                        double a1 = 2 * Math.PI * (a + 1) / n - (n > 1 ? u.Gap / Math.Max(rm, 1) : 0);
                        // the whole sector, clipped back to the fan itself
                        List<LayPt> band = ra <= 0 ? FollowGeom.Disc(org, rb, 24) : Sector(org, ra, rb, a0, a1);
                        var stone = new PathsD { Path(band) };
                        PathsD keep = Clipper.Intersect(stone, cap, FillRule.NonZero, Prec);
                        double before = Math.Abs(Clipper.Area(new PathsD { Path(band) }));
                        double after = keep.Sum(p => Math.Abs(Clipper.Area(p)));
                        // Stones with under 0.4% of their area left in the fan are dropped. Those
                        // with over 99.6% left count as whole sectors.
                        if (after < 0.004 * before) continue;            // nothing of it left
                        // The largest piece becomes the polygon and any other pieces go to Extra.
                        List<List<LayPt>> kept = keep
                            .Where(p => p.Count >= 3).OrderByDescending(p => Math.Abs(Clipper.Area(p)))
                            .Select(p => p.Select(v => f.ToWorld(new LayPt(v.x, v.y))).ToList()).ToList();
                        pieces.Add(new FollowPiece
                        { Poly = kept[0], Extra = kept.Count > 1 ? kept.Skip(1).ToList() : null,
                            Kind = ra <= 0 ? FollowKind.Full : (after > 0.996 * before ? FollowKind.Full : FollowKind.Cut),
                            Centre = ra <= 0, Course = (int)Math.Round(r0 / u.D),
                            Ring = f.ToWorld(org) });
                        if (pieces.Count > PieceCap)
                        { res.Notes.Add("past " + PieceCap.ToString("N0", Inv) + " pieces: a bigger unit, or the area in parts"); return res; }
                    }
                    r0 += u.D;
                }
            }
            ClipInto(res, inp.Loops, pieces);
            res.Notes.Add("scallops · span " + span.ToString("0", Inv) + " · rows " + rad.ToString("0", Inv)
                          + " apart, each half a fan along");
            return res;
        }
        
        // An annulus sector between two radii and two angles.
        private static List<LayPt> Sector(LayPt c, double r0, double r1, double a0, double a1)
        {
            var l = new List<LayPt>();
            // Chords are about 40 mm along the outer radius, so the inner edge gets the same
            // angles.
            int n = Math.Max(1, (int)Math.Ceiling((a1 - a0) * r1 / 40.0));
            for (int i = 0; i <= n; i++)
            { double a = a0 + (a1 - a0) * i / n; l.Add(new LayPt(c.X + r1 * Math.Cos(a), c.Y + r1 * Math.Sin(a))); }
            for (int i = n; i >= 0; i--)
            { double a = a0 + (a1 - a0) * i / n; l.Add(new LayPt(c.X + r0 * Math.Cos(a), c.Y + r0 * Math.Sin(a))); }
            return l;
        }
        
        private static bool Ready(FollowInput inp, FollowLay res)
        {
            FollowUnit u = inp.Unit;
            if (u == null || u.L <= 0 || u.W <= 0 || inp.Loops == null || inp.Loops.Count == 0)
            { res.Notes.Add("nothing to lay: the area or its unit could not be read"); return false; }
            return true;
        }

        private static LayPlace Frame(FollowInput inp)
        {
            // A NaN angle means no angle was given and is treated as 0.
            return new LayPlace(new LayPt(0, 0), double.IsNaN(inp.Angle) ? 0 : inp.Angle);
        }

        private static void Box(IList<IList<LayPt>> loops, LayPlace f,
                                out double x0, out double y0, out double x1, out double y1)
        {
            // With no points the box stays inverted, at MaxValue and MinValue.
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            foreach (var l in loops) foreach (var p in l)
            {
                LayPt v = f.ToLocal(p);
                x0 = Math.Min(x0, v.X); y0 = Math.Min(y0, v.Y); x1 = Math.Max(x1, v.X); y1 = Math.Max(y1, v.Y);
            }
        }

        // Clip every shaped stone back inside the area: nothing is laid outside it, and a
        // stone that loses part of itself is kept as a cut part.
        public static void ClipInto(FollowLay res, IList<IList<LayPt>> loops, IList<FollowPiece> raw)
        {
            var use = loops.Where(l => l != null && l.Count >= 3).ToList();
            // EvenOdd makes nested loops into holes, which matches the point test in InsideEO.
            PathsD zone = Clipper.Union(new PathsD(use.Select(Path)), null, FillRule.EvenOdd, Prec);
            var within = use.SelectMany(l => l).ToList();
            int taken = 0;
            foreach (FollowPiece p in raw)
            {
                // The stop request is polled once every 64 pieces, which keeps the check cheap on
                // large lays.
                if ((++taken & 63) == 0) FollowStop.Check();
                if (p.Poly == null || p.Poly.Count < 3) continue;
                var pts = new List<LayPt>(p.Poly);
                if (p.Extra != null) foreach (List<LayPt> e in p.Extra) pts.AddRange(e);
                double bx0 = pts.Min(q => q.X), by0 = pts.Min(q => q.Y), bx1 = pts.Max(q => q.X), by1 = pts.Max(q => q.Y);
                int inside = pts.Count(q => InsideEO(use, q));
                // If any area vertex falls within a millimetre of the stone's box, the stone is
                // clipped exactly. Testing the stone's own vertices alone would miss an area
                // corner poking into it.
                bool corner = within.Any(v => v.X >= bx0 - 1 && v.X <= bx1 + 1 && v.Y >= by0 - 1 && v.Y <= by1 + 1);
                if (!corner && inside == pts.Count) { res.Pieces.Add(p); continue; }      // wholly inside: kept as drawn
                if (!corner && inside == 0) continue;                                     // wholly outside: dropped
                var shape = new PathsD { Path(p.Poly) };
                if (p.Extra != null) foreach (List<LayPt> e in p.Extra) shape.Add(Path(e));
                double before = shape.Sum(q => Math.Abs(Clipper.Area(q)));
                PathsD kept = Clipper.Intersect(shape, zone, FillRule.NonZero, Prec);
                double after = Math.Abs(kept.Sum(q => Clipper.Area(q)));
                // A piece with no area, or under 0.4% left, is dropped. One over 99.6% is kept as
                // drawn and is not marked as a part.
                if (before <= 0 || after < 0.004 * before) continue;                      // under 0.4% left: dropped
                if (after > 0.996 * before) { res.Pieces.Add(p); continue; }              // near enough whole
                List<List<LayPt>> parts = kept.Where(q => q.Count >= 3).OrderByDescending(q => Math.Abs(Clipper.Area(q)))
                                               .Select(q => q.Select(v => new LayPt(v.x, v.y)).ToList()).ToList();
                if (parts.Count == 0) continue;
                // The kept piece carries the original's course, centre and ring; `Part` marks
                // it as cut.
                res.Pieces.Add(new FollowPiece { Poly = parts[0],
                    Extra = parts.Count > 1 ? parts.Skip(1).ToList() : null, Course = p.Course, Centre = p.Centre,
                    Ring = p.Ring, Kind = after < before / 9 ? FollowKind.Sliver : FollowKind.Cut, Part = true });
            }
        }

        // Even-odd: inside when the point lies in an odd number of the loops.
        private static bool InsideEO(IList<IList<LayPt>> loops, LayPt p)
        {
            int c = 0; foreach (var l in loops) if (LayMath.Inside(l, p)) c++; return (c & 1) == 1;
        }

        private static IList<LayPt> Outer(IList<IList<LayPt>> loops)
        {
            if (loops == null) return null;
            // The outer loop is taken to be the one with the largest absolute area, whatever its
            // winding.
            return loops.Where(l => l != null && l.Count >= 3).OrderByDescending(l => Math.Abs(LayMath.Area(l))).FirstOrDefault();
        }

        // The loop's area centroid; the vertex average when it has no area.
        private static LayPt Centroid(IList<LayPt> l)
        {
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < l.Count; i++)
            {
                LayPt p = l[i], q = l[(i + 1) % l.Count];
                // This is the shoelace sum: a is twice the signed area, so dividing by 3a equals
                // dividing by 6 × area, whatever the winding.
                double cross = p.X * q.Y - q.X * p.Y; a += cross; cx += (p.X + q.X) * cross; cy += (p.Y + q.Y) * cross;
            }
            // A degenerate loop, such as collinear points, falls back to the vertex average.
            if (Math.Abs(a) < 1e-9) return new LayPt(l.Average(p => p.X), l.Average(p => p.Y));
            return new LayPt(cx / (3 * a), cy / (3 * a));
        }

        // Round when the loop has at least 8 vertices and every one lies the same radius
        // about the centroid, to a small tolerance.
        public static bool OnCircle(IList<LayPt> l, out LayPt c, out double r)
        {
            c = Centroid(l);
            LayPt cc = c;
            r = l.Average(p => (p - cc).Length);
            double rr = r;
            // Fewer than 8 vertices never counts as a circle, so a square is not mistaken for one.
            if (l.Count < 8 || !(r > 0)) return false;
            // The tolerance is 0.6 mm or 0.1% of the radius, whichever is larger. A radius of 1000
            // gives 1 mm.
            double tol = Math.Max(0.6, r * 0.001);
            return l.All(p => Math.Abs((p - cc).Length - rr) <= tol);
        }

        private static PathD Path(IEnumerable<LayPt> l)
        {
            var p = new PathD(); foreach (LayPt v in l) p.Add(new PointD(v.X, v.Y)); return p;
        }
    }
}
