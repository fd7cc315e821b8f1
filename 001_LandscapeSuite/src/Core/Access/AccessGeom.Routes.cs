using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access {
    /// <summary>
    /// Geometry for access routes — rectangles along the path, the arrow at each flight,
    /// and whether anything drawn sits in the way.
    /// Pure geometry: no drawing API.
    /// </summary>
    public static class AccessGeom {
        // ---- pieces: flat rectangles, counter-clockwise in plan ----

        public static List<LayPt> Rect(AccessFrame f, double a0, double a1, double c0, double c1) {
            var pts = new List<LayPt>{
                f.At(a0, c0), f.At(a1, c0), f.At(a1, c1), f.At(a0, c1)
            };
            // normalise to counter-clockwise (region sign convention) so the outline union holds
            if (CarParkGeom.SignedArea(pts) < 0) pts.Reverse();
            return pts;
        }

        /// <summary>A flight: a rectangle plus the corners at its ends. <paramref name="upAlong"/> — the walker's exit
        /// is at the far end (slope rises along <paramref name="a1"/>); else the low end is the far end.</summary>
        public static AccessPiece Flight(AccessFrame f, double a0, double a1, double c0, double c1,
                                         double z0, double z1, double slopeN, bool upAlong) {
            var p = new AccessPiece { Role = "flight", Pts = Rect(f, a0, a1, c0, c1), Z0 = z0, Z1 = z1, SlopeN = slopeN };
            // With upAlong the entry is at a0. Otherwise it is at a1. Low and High name the
            // walker's ends, not the smaller or larger along value.
            double low = upAlong ? a0 : a1, high = upAlong ? a1 : a0;
            p.LowA = f.At(low, c0);  p.LowB = f.At(low, c1);     // the walker's entry end
            p.HighA = f.At(high, c0); p.HighB = f.At(high, c1);  // the exit end
            return p;
        }

        /// <summary>A landing (or stair walk): a flat rectangle at a constant height.</summary>
        public static AccessPiece Landing(AccessFrame f, double a0, double a1, double c0, double c1, double z, string role = "landing")
            => new AccessPiece { Role = role, Pts = Rect(f, a0, a1, c0, c1), Z0 = z, Z1 = z };

        /// <summary>The outline of all the pieces together — runs that meet merge, a gap stays open.
        /// The result is clean (collinear runs merged) so a finished path does not carry a node into every run.
        /// If the union fails, the pieces are returned apart.</summary>
        public static List<List<LayPt>> Outline(IEnumerable<AccessPiece> pieces) {
            var op = new List<List<LayPt>>();
            // Loops of fewer than three points have no area and are left out of the union and of
            // the fallback.
            var loops = pieces.Where(p => p != null && p.Pts.Count >= 3).Select(p => (IList<LayPt>)p.Pts).ToList();
            if (loops.Count == 0) return op;
            try {
                foreach (var a in CarParkClip.Union(loops, 1.0)) {
                    if (a.Outer.Count < 3) continue;
                    // A 0.5 tolerance drops only nearly straight nodes, so the shared edge between
                    // a flight and a landing leaves no stray vertex.
                    var cleaned = CarParkGeom.Clean(a.Outer, 0.5);      // 0.5 mm — collinear only; corners keep their plan shape
                    if (cleaned.Count >= 3) op.Add(cleaned);
                }
            } catch (System.Exception ex) { Fault.Note("AccessGeom.Outline — the pieces are kept apart", ex); }
            // The fallback also covers a union that ran but left nothing of three or more points.
            // Input is never lost, only left unmerged.
            if (op.Count == 0)
                foreach (var loop in loops) op.Add(new List<LayPt>(loop));   // geometry failed — keep them apart, never drop them
            return op;
        }

        /// <summary>The obstacles the pieces sit over, biggest overlap first, each named once. <paramref name="overlapMm2"/> is the
        /// total area where the pieces sit over them. Only obstacles whose box meets the pieces' box are tested, and an
        /// overlap of 10000 or less is ignored.</summary>
        public static List<string> Hits(IEnumerable<AccessPiece> pieces, IEnumerable<AccessObstacle> obstacles,
                                        out double overlapMm2) {
            overlapMm2 = 0;
            var found = new List<KeyValuePair<string, double>>();
            if (obstacles == null) return new List<string>();
            var near = pieces.Where(p => p != null && p.Pts.Count >= 3).Select(p => (IList<LayPt>)p.Pts).ToList();
            if (near.Count == 0) return new List<string>();
            // The box starts inverted so the first point sets it. near holds at least one loop of
            // three points here, so the box is always valid.
            double nx0 = double.MaxValue, ny0 = double.MaxValue, nx1 = double.MinValue, ny1 = double.MinValue;
            foreach (var loop in near)
                foreach (var p in loop) { nx0 = System.Math.Min(nx0, p.X); ny0 = System.Math.Min(ny0, p.Y);
                                          nx1 = System.Math.Max(nx1, p.X); ny1 = System.Math.Max(ny1, p.Y); }
            foreach (var o in obstacles) {
                if (o == null || o.Loop == null || o.Loop.Count < 3) continue;
                CarParkGeom.Box(o.Loop, out double bx0, out double by0, out double bx1, out double by1);
                // Boxes that only touch at an edge are not skipped, so the clip still runs for
                // them. Only a clear gap on one axis skips it.
                if (bx1 < nx0 || bx0 > nx1 || by1 < ny0 || by0 > ny1) continue;     // not even near
                double ov = 0;
                try { foreach (var a in CarParkClip.Intersect(near, new[] { o.Loop })) ov += CarParkClip.Area(a); }
                catch { ov = 0; }
                if (ov > 10000) { found.Add(new KeyValuePair<string, double>(string.IsNullOrEmpty(o.Name) ? "something drawn" : o.Name, ov)); overlapMm2 += ov; }
            }
            // Sorting comes before Distinct, so a name shared by several obstacles keeps the place
            // of its largest single overlap. overlapMm2 still counts every one of them.
            return found.OrderByDescending(k => k.Value).Select(k => k.Key).Distinct().ToList();   // biggest overlap first, named once
        }

        /// <summary>"east", "north-east", "north", "north-west", "west", "south-west", "south", "south-east" — the way the
        /// arrow points, for the note. "" for a nil or degenerate vector.</summary>
        public static string Compass(LayPt d) {
            if (d.Length < 1e-9) return "";
            double deg = System.Math.Atan2(d.Y, d.X) * 180.0 / System.Math.PI;   // east = 0, north = 90
            if (deg < 0) deg += 360;
            string[] pts = { "east", "north-east", "north", "north-west", "west", "south-west", "south", "south-east" };
            // Rounding snaps to the nearest 45° sector, so each name covers ±22.5° about its axis.
            // The modulo folds 360 back to east: 350° rounds to 8, and 8 % 8 = 0.
            return pts[(int)System.Math.Round(deg / 45.0) % 8];
        }
        /// <summary>A mark across a flight: from one low corner to the middle of the high end and on to the other
        /// low corner.</summary>
        public static AccessLine RampMark(AccessPiece p) {
            // mid is the centre of the exit edge, so the mark's chevron points the way the walker
            // leaves.
            var mid = (p.HighA + p.HighB) * 0.5;
            return new AccessLine { Role = "mark", Pts = new List<LayPt> { p.LowA, mid, p.LowB } };
        }

        /// <summary>An arrow head along a→b — the way the walker walks. Open line.
        /// Head clamped to a third of the shaft so the barbs never cross the start of a short edge.</summary>
        public static AccessLine Arrow(LayPt a, LayPt b, double head) {
            var d = b - a;
            double len = d.Length;
            var line = new AccessLine { Role = "arrow" };
            // A zero-length shaft has no direction, so the arrow comes back with no points.
            if (len < 1e-6) return line;
            var u = d * (1.0 / len);
            // n is u turned a quarter to the left. The two barbs sit at ±n, each half the head's
            // length off the shaft.
            var n = new LayPt(-u.Y, u.X);
            // With a 300 head on a 600 shaft, the head becomes 200, so the barbs end a third of
            // the way back from the tip.
            head = System.Math.Min(head, len / 3.0);
            // The pen goes a→b, out to one barb, back to the tip, then out to the other, so the
            // open polyline draws both barbs.
            line.Pts.Add(a); line.Pts.Add(b);
            line.Pts.Add(b - u * head + n * (head * 0.5));
            line.Pts.Add(b);
            line.Pts.Add(b - u * head - n * (head * 0.5));
            return line;
        }

        /// <summary>Total length of a line (open) or of a ring (closed, returns to its first vertex).</summary>
        public static double Length(IList<LayPt> pts, bool closed) {
            if (pts == null || pts.Count < 2) return 0;
            double L = 0;
            for (int i = 1; i < pts.Count; i++) L += (pts[i] - pts[i - 1]).Length;
            // The closing edge is added only for a ring. A ring that already repeats its first
            // vertex adds a zero-length edge.
            if (closed) L += (pts[0] - pts[pts.Count - 1]).Length;
            return L;
        }

        /// <summary>Any extra line in plan space: from (a0,c0) to (a1,c1), input units.</summary>
        public static AccessLine Line(AccessFrame f, string role, double a0, double c0, double a1, double c1)
            => new AccessLine { Role = role, Pts = new List<LayPt> { f.At(a0, c0), f.At(a1, c1) } };
    }
}
