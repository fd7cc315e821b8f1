using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>
    /// ROLE: travel round a seat outline for part placement.
    /// BOUNDARY: Core may not reference AutoCAD; this is planning only.
    /// DEPENDS: FurnitureShapes.ArcOf, ShapeLoop, ShapePt, RunCorner.
    ///
    /// Stations run from one end of the run to the other, 0 at the START (the
    /// outline's first point). A closed run goes round from its first point, and
    /// which way round it goes is read from the sign of its area. Along (s) is the
    /// tangent; across is Side × the tangent turned a quarter left.
    /// </summary>
    public sealed class RunPath
    {
        /// <summary>Turns of at most this many degrees are ignored when finding corners.</summary>
        public const double CornerTurn = 25.0;

        public bool Closed { get; private set; }
        public double Length { get; private set; }
        public List<RunCorner> Corners { get; private set; }

        /// <summary>
        /// ±1: the seat side is Side × that edge's left normal. ONE sign decides
        /// this run, and produces both the corner mitre and the offset frame.
        /// Open run: from the inside point, tested at the middle of the run.
        /// Closed run: the polygon's winding, from the sign of its area.
        /// </summary>
        public int Side { get; private set; }

        /// <summary>One travel path: straight edges and true arcs.</summary>
        private sealed class Seg
        {
            public double X0, Y0, X1, Y1;   // endpoints (arcs: the two on-circle points)
            public double S0;               // station of the start
            public double Len;
            // ── present only on arcs ──
            public bool Arc;
            public double Cx, Cy, R, A0;    // centre, radius, start angle
            public double Sweep;            // signed, radians
        }

        private readonly List<Seg> _segs = new List<Seg>();

        public RunPath(ShapeLoop loop, double insideX, double insideY)
        {
            Corners = new List<RunCorner>();
            Side = 1;
            // Fewer than two points leaves no segments, Length 0 and Side +1, so At answers the
            // origin with tangent (1, 0).
            if (loop == null || loop.Pts.Count < 2) return;
            Closed = loop.Closed;
            int n = loop.Pts.Count;
            // A closed loop adds the closing edge from the last point back to the first; an open
            // one has n − 1 edges.
            int segCount = Closed ? n : n - 1;

            double acc = 0.0;
            for (int i = 0; i < segCount; i++)
            {
                ShapePt p0 = loop.Pts[i];
                ShapePt p1 = loop.Pts[(i + 1) % n];
                var g = new Seg { X0 = p0.X, Y0 = p0.Y, X1 = p1.X, Y1 = p1.Y, S0 = acc };
                //    An arc keeps its true centre and radius; its length is the arc's.
                double cx, cy, rr, a0, sw;
                // ArcOf decides from the two points alone whether this edge is an arc; when it is,
                // the length is |sweep| × R, not the chord.
                if (FurnitureShapes.ArcOf(p0, p1, out cx, out cy, out rr, out a0, out sw))
                {
                    g.Arc = true; g.Cx = cx; g.Cy = cy; g.R = rr; g.A0 = a0; g.Sweep = sw;
                    g.Len = Math.Abs(sw) * rr;
                }
                else
                    g.Len = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
                // Zero-length edges are dropped, so _segs can be shorter than segCount and indices
                // into it no longer match point indices.
                if (g.Len < 1e-9) continue;
                _segs.Add(g);
                acc += g.Len;
            }
            Length = acc;
            // With no length the tangent at the middle is undefined, so Side stays +1 and no
            // corners are found.
            if (Length < 1e-9) return;

            // ── THE SIGN: GEOMETRY, NOT WORDS ──
            double x, y, tx, ty; At(Length / 2.0, out x, out y, out tx, out ty);
            double nx = -ty, ny = tx;                 // this piece's left normal
            // A point exactly on the middle tangent line counts as the left side (+1).
            int sideTest = ((insideX - x) * nx + (insideY - y) * ny) >= 0 ? 1 : -1;
            //   An open run: the side the inside point lies on, tested at the middle.
            if (Closed)
            {
                //   A closed shape: the winding, from the sign of its area.
                double area2 = 0.0;
                // Shoelace sum over the raw points, so it includes the short edges that were
                // dropped above; twice the signed area, positive when the points run
                // anticlockwise.
                for (int i = 0; i < n; i++)
                {
                    ShapePt a = loop.Pts[i], b = loop.Pts[(i + 1) % n];
                    area2 += a.X * b.Y - b.X * a.Y;
                }
                // For a closed run the inside point is not used; the winding alone decides Side,
                // so an anticlockwise loop gets +1, with the seat on the left.
                sideTest = area2 >= 0 ? 1 : -1;
            }
            //   The corner rule takes its norm and its frame from this ONE sign.
            Side = sideTest;

            FindCorners();
        }

        private void FindCorners()
        {
            int segCount = _segs.Count;
            // An open run has no corner at its two ends; a closed run also checks the join from
            // the last edge back to the first.
            int pairs = Closed ? segCount : segCount - 1;
            int index = 0;
            for (int i = 0; i < pairs; i++)
            {
                Seg p = _segs[i], g = _segs[(i + 1) % segCount];
                double tx0, ty0, tx1, ty1;
                EndTangent(p, true, out tx0, out ty0);
                EndTangent(g, false, out tx1, out ty1);
                double cross = tx0 * ty1 - ty0 * tx1;
                double dot = tx0 * tx1 + ty0 * ty1;
                // Unsigned turn in degrees, 0 to 180; e.g. a square corner gives 90 and a 20° bend
                // is ignored.
                double turnDeg = Math.Abs(Math.Atan2(cross, dot)) * 180.0 / Math.PI;
                if (turnDeg <= CornerTurn) continue;

                // The sum of the two left normals, times Side, bisects the corner on the seat
                // side.
                double nx = -ty0 * Side + -ty1 * Side, ny = tx0 * Side + tx1 * Side;
                double mag = Math.Sqrt(nx * nx + ny * ny);
                // The normals cancel when the path doubles back (a 180° turn); then the incoming
                // normal alone is used.
                if (mag < 1e-9) { nx = -ty0 * Side; ny = tx0 * Side; mag = 1.0; }
                Corners.Add(new RunCorner
                {
                    S = p.S0 + p.Len,
                    Turn = turnDeg,
                    Bx = nx / mag,   // the mitre, on the seat side
                    By = ny / mag,
                    Number = ++index,
                });
            }
        }

        /// <summary>THE TANGENT AT AN END, along the direction of travel.
        ///  atEnd: the tangent where the travel leaves the piece, else where it
        ///  enters — so the turn reads the same on an arc whichever way its sweep
        ///  points.</summary>
        private static void EndTangent(Seg g, bool atEnd, out double tx, out double ty)
        {
            if (!g.Arc) { tx = (g.X1 - g.X0) / g.Len; ty = (g.Y1 - g.Y0) / g.Len; return; }
            // The angle on the circle where travel leaves the arc (A0 + Sweep) or enters it (A0).
            double ang = g.A0 + (atEnd ? g.Sweep : 0);
            double sgn = Math.Sign(g.Sweep);
            // The derivative of (cos, sin), flipped by the sweep's sign, so the tangent follows
            // travel on clockwise arcs too.
            tx = -Math.Sin(ang) * sgn; ty = Math.Cos(ang) * sgn;
        }

        /// <summary>Position and tangent at station s, on the ring.</summary>
        public void At(double s, out double x, out double y, out double tx, out double ty)
        {
            x = 0; y = 0; tx = 1; ty = 0;
            if (_segs.Count == 0) return;
            if (Closed)
            {
                // Closed stations wrap, so −100 on a 1000 ring reads as 900; an open run clamps to
                // 0…Length.
                s %= Length; if (s < 0) s += Length;
            }
            else s = Math.Max(0.0, Math.Min(Length, s));
            // The last segment is the fallback, for a station past the end once rounding is
            // allowed for.
            Seg g = _segs[_segs.Count - 1];
            foreach (Seg q in _segs)
                if (s <= q.S0 + q.Len + 1e-9) { g = q; break; }
            double sl = Math.Max(0.0, Math.Min(g.Len, s - g.S0));
            if (!g.Arc) { tx = (g.X1 - g.X0) / g.Len; ty = (g.Y1 - g.Y0) / g.Len; x = g.X0 + tx * sl; y = g.Y0 + ty * sl; return; }
            // On the ARC itself: x = Cx + R·cos, y = Cy + R·sin along the sweep,
            // and the tangent is the circle's, not a chord's.
            double sg = Math.Sign(g.Sweep), ang = g.A0 + sg * sl / g.R;
            x = g.Cx + g.R * Math.Cos(ang); y = g.Cy + g.R * Math.Sin(ang);
            tx = -Math.Sin(ang) * sg; ty = Math.Cos(ang) * sg;
        }

        /// <summary>The offset direction is Side × (−ty, tx), on an arc and a wall alike.</summary>
        public void Offset(double s, double depth, out double x, out double y)
        {
            double bx, by, tx, ty; At(s, out bx, out by, out tx, out ty);
            // Side flips the left normal onto the seat side; a negative depth offsets away from
            // it.
            x = bx + (-ty) * Side * depth;
            y = by + tx * Side * depth;
        }

        /// <summary>The radius there, and whether its centre is on the seat side.</summary>
        public double RadiusAt(double s, out bool centreInside)
        {
            centreInside = false;
            if (_segs.Count == 0) return double.PositiveInfinity;
            // Only a closed run wraps here; an open station outside 0…Length falls on the first or
            // last segment.
            if (Closed) { s %= Length; if (s < 0) s += Length; }
            Seg g = _segs.FirstOrDefault(q => s <= q.S0 + q.Len + 1e-9) ?? _segs[_segs.Count - 1];
            if (g.Arc)
            {
                int sg = g.Sweep > 0 ? 1 : -1;
                // The centre is on the seat side when the arc turns the same way as Side.
                centreInside = sg == Side;
                return g.R;
            }
            // A straight piece: the radius of the arc its neighbours' turn would make.
            int i = _segs.IndexOf(g);
            // The two end pieces of an open run have only one neighbour, so they count as
            // straight.
            if (_segs.Count < 3 || (!Closed && (i == 0 || i == _segs.Count - 1))) return double.PositiveInfinity;
            Seg prev = _segs[(i - 1 + _segs.Count) % _segs.Count];
            Seg next = _segs[(i + 1) % _segs.Count];
            double tx0, ty0, tx1, ty1;
            EndTangent(prev, true, out tx0, out ty0);
            EndTangent(next, false, out tx1, out ty1);
            double turn = Math.Atan2(tx0 * ty1 - ty0 * tx1, tx0 * tx1 + ty0 * ty1);   // signed
            if (Math.Abs(turn) < 1e-6) return double.PositiveInfinity;              // collinear
            // The path from the middle of prev to the middle of next, divided by the turn; e.g.
            // 200/2 + 400 + 200/2 over 0.5 rad gives 1200.
            double rr = (prev.Len / 2.0 + g.Len + next.Len / 2.0) / Math.Abs(turn);
            // A turn past the corner threshold is a corner, not a curve.
            if (Math.Abs(turn) * 180.0 / Math.PI > CornerTurn) return double.PositiveInfinity;
            centreInside = (turn > 0 ? 1 : -1) == Side;
            return rr;
        }

        /// <summary>No arc and no turn — the outline has nothing curved to gather.</summary>
        public bool IsStraight
        {
            get
            {
                if (_segs.Any(g => g.Arc)) return false;
                // Only neighbouring pairs are checked, so a closed run's closing joint is not;
                // parallel tangents, same way or reversed, count as straight.
                for (int i = 0; i + 1 < _segs.Count; i++)
                {
                    double ax, ay, bx, by;
                    EndTangent(_segs[i], true, out ax, out ay);
                    EndTangent(_segs[i + 1], false, out bx, out by);
                    if (Math.Abs(ax * by - ay * bx) > 1e-6) return false;
                }
                return true;
            }
        }

        /// <summary>A band between two offsets and two stations, as a sub-outline.</summary>
        public List<ShapePt> Band(double s0, double s1, double y0, double y1)
        {
            var outline = new List<ShapePt>();
            if (s1 < s0) { double ts = s0; s0 = s1; s1 = ts; }
            // One step per up to 150 units of station, capped at 64; e.g. a 900 band on a long run
            // takes 6 steps.
            int steps = Math.Max(1, Math.Min(64, (int)Math.Ceiling((s1 - s0) /
                (Math.Max(1.0, Math.Min(Length, 150.0))))));
            // A straight run needs just its two end stations on each offset.
            if (IsStraight) steps = 1;
            for (int i = 0; i <= steps; i++)
            {
                double s = s0 + (s1 - s0) * i / steps;
                double x, y; Offset(s, y0, out x, out y);
                outline.Add(new ShapePt(x, y));
            }
            // The far offset is walked backwards, so the points go round the band as one loop.
            for (int i = steps; i >= 0; i--)
            {
                double s = s0 + (s1 - s0) * i / steps;
                double x, y; Offset(s, y1, out x, out y);
                outline.Add(new ShapePt(x, y));
            }
            return outline;
        }
    }
}
