namespace LandscapeSuite.Core.Walkways;

using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;


/// <summary>
/// Gets you out of the rows, properly. A car park's rows are not a walk from the car to the shop: a
/// car door opens into the next bay's car, and a parked car leans over the kerb. So the walk runs
/// on the STRIP - the run of trees down the middle. The path comes down the middle of it and the
/// trees stay either side. Unlike the arterial network it is a set of STRAIGHT, DISCRETE, PARALLEL
/// paths: one per row of strips, not one per bay.
/// Kept out of SQL and UI on purpose.
/// </summary>
public static class WalkwayStrips
{

    static readonly System.Globalization.CultureInfo Inv
        = System.Globalization.CultureInfo.InvariantCulture;
    // How far past the first flush ground a walkway's end may still be carried along its line.
    public const double Reach = 15000;
    public const double InLine = 300;        // how far off a strip's line the next may sit, and still be on it
    public const double GapMax = 25000;      // between the two runs' ends, for them to be joined

    /// <summary>
    /// One run's walkway line. It is keyed on its two ends on a 500 grid, so a strip keeps
    /// its line when the layout beside it is edited.
    /// </summary>
    public sealed class StripPath
    {
        public double WidthMm;
        public int Strips;
        public string Key = "";
        public string TypeId = "wkt-strip";
        // "Paved" when the strip's fringes are paved, otherwise "Planted".
        public string Edges = "Planted";
        /// <summary>The walkway's own line - one per run, two points.</summary>
        public CarParkWalkPath Path = new CarParkWalkPath();
    }

    /// <summary>
    /// Each row's walkway - one line, down the middle of its strips, from the near end of the
    /// first strip to the far end of the last, carried out at both ends until it meets a walk.
    /// </summary>
    public static List<StripPath> Plan(CarParkLayout L, CarParkSpec spec, CarParkProfile p,
        CarParkType stripType, IList<WalkwayType> walkTypes, IList<LayPt> noPathAt,
        WalkwayGround g = null)
    {
        var done = new List<StripPath>();
        if (L == null || L.Strips == null || L.Strips.Count == 0) return done;
        // No walkway down the middle of a strip whose type asks for no path in it.
        if (!CarParkType.HasPath(stripType)) return done;

        var walkType = WalkwayTypes.Resolve(walkTypes
            ?? (IList<WalkwayType>)WalkwayTypes.Known, string.IsNullOrEmpty(stripType.PathType)
            ? "wkt-strip" : stripType.PathType);
        double wMain = walkType.WidthOf(p);
        double bumper = p != null && p["walk_bumper"] > 0 ? p["walk_bumper"] : 600;
        // A strip whose fringes are paved gets a walkway as wide as the strip itself.
        bool paved = stripType.PathEdges == "Paved";
        // Each usable strip becomes one Strip: its unit direction U, its length L along it, its width
        // W across it, and its two end midpoints A and B. Strips with fewer than four corners are
        // skipped, so q[0..3] can be read as a quadrilateral.
        var seg = new List<Strip>();
        foreach (var pts in L.Strips)
        {
            if (pts == null || pts.Count < 4) continue;
            var q = L.Frame.ToWorld(pts);
            // A strip holding any of the noPathAt points gets no walkway, and it cannot join a row
            // either.
            if (noPathAt != null && noPathAt.Any(pt => CarParkGeom.InPoly(pt, q))) continue;
            var ua = q[1] - q[0];
            var vb = q[2] - q[1];
            var st = new Strip { Q = q };
            // The longer side decides the run's direction. For example, a 12000 × 2000 strip runs
            // along its 12000 side, with L = 12000 and W = 2000.
            if (ua.Length >= vb.Length)
            {
                st.U = ua * (1.0 / ua.Length);
                st.L = ua.Length;   // the strip's LENGTH: the longer dimension
                st.W = vb.Length;   // its WIDTH: across it
                st.A = (q[0] + q[3]) * 0.5;   // the two ends, on the strip's own axis
                st.B = (q[1] + q[2]) * 0.5;
            }
            else
            {
                st.U = vb * (1.0 / vb.Length);
                st.L = vb.Length;
                st.W = ua.Length;
                st.A = (q[0] + q[1]) * 0.5;
                st.B = (q[3] + q[2]) * 0.5;
            }
            // One sense, so the inside of the walk is always the same side.
            if (st.U.X < -1e-9 || (Math.Abs(st.U.X) <= 1e-9 && st.U.Y < 0))
            {
                st.U = st.U * -1;
                var tmp = st.A; st.A = st.B; st.B = tmp;
            }
            // Too short or too narrow to carry a walk.
            if (st.L < 1000 || st.W < InLine) continue;
            seg.Add(st);
        }

        // A strip is placed in at most one row. The outer loop skips any strip that an earlier row
        // has already taken.
        var used = new HashSet<Strip>();
        // Rows are grown in a fixed order, so the same layout always gives the same walkways in
        // the same order.
        foreach (var s0 in seg.OrderBy(x => x.A.X).ThenBy(x => x.A.Y))
        {
            if (used.Contains(s0)) continue;
            // Grow the ROW out from this strip while the next strip is in line with it. A strip
            // alone still gets its own walkway.
            var chain = new List<Strip> { s0 };
            used.Add(s0);
            for (;;)
            {
                var cur = chain[chain.Count - 1];
                Strip best = null;
                double bestGap = double.MaxValue;
                foreach (var o in seg)
                {
                    if (used.Contains(o)) continue;   // a strip joins one row, once
                    // The cross product of two unit directions is the sine of the angle between
                    // them, so 0.02 allows roughly 1.1 degrees of skew.
                    if (Math.Abs(o.U.Cross(cur.U)) > 0.02) continue;      // not run the same way
                    var d = o.A - cur.B;
                    double gap = d.Dot(cur.U);        // along it, from the last of this row
                    double off = Math.Abs(d.Cross(cur.U));
                    // A small negative gap, down to -1, still counts as touching. Anything further
                    // back overlaps the current strip and is skipped.
                    if (gap < -1) continue;           // doubled on top of it
                    if (gap > GapMax || off > InLine) continue;
                    // The ground between the two must already be walk for the row to cross it.
                    var mid = cur.B + cur.U * (gap / 2);
                    // Only a real gap, over 1, is checked against the ground. Strips that butt end
                    // to end join without a check. With no ground given, any gap up to GapMax
                    // joins.
                    if (g != null && gap > 1 && g.At(mid) != WalkwayClass.Own) continue;
                    // The nearest strip ahead in line is taken, so a row steps through its strips
                    // in order along U.
                    if (gap < bestGap)
                    {
                        bestGap = gap;
                        best = o;
                    }
                }
                if (best == null) break;
                chain.Add(best);
                used.Add(best);
            }

            var first = chain[0];
            var last = chain[chain.Count - 1];

            // The line runs from the middle of the first strip's near end to the middle of the last's
            // far end.
            var a = first.A;
            var b = last.B;
            var u = first.U;
            var perp = new LayPt(-u.Y, u.X);   // perpendicular to the run, for the two faces
            // A paved strip's walk is as wide as the narrowest strip in the row. The width does
            // not change along the line.
            double wk = paved ? chain.Min(x => x.W) : wMain;
            if (stripType.PathInside == "OneSide" && !paved)
            {
                // The walk goes to one side of the strip, a bumper off its face: the side with
                // more bays along it.
                double off = first.W / 2 - bumper - wk / 2;
                if (off > 1)
                {
                    // A tie goes to the +perp side.
                    double on = BaysAlong(L, chain, perp, 1) >= BaysAlong(L, chain, perp, -1)
                        ? 1 : -1;
                    a = a + perp * (off * on);
                    b = b + perp * (off * on);
                }
            }

            // The key uses the unshifted ends, so moving to one side or carrying the ends does not
            // change the key. Two rows whose ends round to the same 500 cells get the same key.
            string key = "S:" + K(first.A) + ";" + K(last.B);

            // Each end is carried out along the line to the walk beyond, with room for a ramp and
            // a kerb cut where it has to cross planting to get there.
            double ramp = WalkwayRefuges.RampRunMm(p, 0)
                + KerbCutCells.FromProfile(p ?? new CarParkProfile()).Behind;
            // The near end is carried backwards, against u, and the far end forwards.
            a = Carry(g, a, u * -1, ramp);
            b = Carry(g, b, u, ramp);

            var path = new CarParkWalkPath { Width = wk };
            path.Pts.Add(a); path.Bulges.Add(0);
            path.Pts.Add(b); path.Bulges.Add(0);
            done.Add(new StripPath
            {
                Key = key,
                Path = path,
                WidthMm = wk,
                TypeId = walkType.Id,
                Strips = chain.Count,
                Edges = paved ? "Paved" : "Planted",
            });
        }
        return done;
    }

    // How much of the row's length has bays along one side, sampled every 250 just past the strip.
    static double BaysAlong(CarParkLayout L, List<Strip> chain, LayPt n, int side)
    {
        // The bays are collected again on every call, once for each side.
        var bays = L.Pieces.Where(x => CarParkTypes.IsBay(x.Role) && x.Q != null && x.Q.Count >= 3)
            .Select(x => x.Q).ToList();
        double along = 0;
        foreach (var s in chain)
        {
            int steps = Math.Max(1, (int)Math.Ceiling(s.L / 250));
            for (int i = 0; i < steps; i++)
            {
                // Each sample sits at the middle of one of the steps along the strip, InLine
                // beyond the strip's face on the given side.
                var at = s.A + s.U * (s.L * (i + 0.5) / steps) + n * (side * (s.W / 2 + InLine));
                if (bays.Any(q => CarParkGeom.InPoly(at, q))) along += s.L / steps;
            }
        }
        return along;
    }

    // Carries a walkway's end out along dir to the walk beyond it, stepping 100 at a time.
    static LayPt Carry(WalkwayGround g, LayPt end, LayPt dir, double room)
    {
        if (g == null) return end;
        double t = 100, last = 0;
        for (; t <= 8000; t += 100)
        {
            var c = g.At(end + dir * t);
            if (WalkwayGround.Flush(c)) break;
            if (c == WalkwayClass.Outside) return end + dir * last;
            last = t;
        }
        if (t > 8000) return end + dir * last;
        if (g.At(end + dir * t) != WalkwayClass.Own) return end + dir * last;
        for (double start = t; t <= start + Reach; t += 100)
        {
            var c = g.At(end + dir * t);
            if (c == WalkwayClass.Own) continue;
            if (WalkwayGround.Flush(c)) break;
            double over = 0;
            while (over + 100 <= room)
            {
                var next = g.At(end + dir * (t + over + 100));
                if (next == WalkwayClass.Outside || WalkwayGround.Flush(next)) break;
                over += 100;
            }
            if (over < 100) break;
            return end + dir * (t + over);
        }
        // If flush ground lay right at the first step, last is still 0, so the end is pulled back
        // 100 from where it started.
        return end + dir * (last > 0 ? last : -100);
    }

    // A point on a 500 grid, for the strip's key.
    static string K(LayPt p)
        => Math.Round(p.X / 500).ToString(Inv) + "," + Math.Round(p.Y / 500).ToString(Inv);

    /// <summary>
    /// Syncs the runs' walkway lines to the plan. A strip walkway whose key is no longer planned
    /// is removed and returned. Each planned one is created if missing and updated; its line is
    /// replaced only when it moved.
    /// </summary>
    public static List<Walkway> Sync(List<Walkway> walkways, IList<StripPath> plans)
    {
        var bin = new List<Walkway>();
        if (walkways == null) return bin;
        var keys = new HashSet<string>((plans ?? new List<StripPath>()).Select(x => x.Key));
        // Only strip walkways are ever removed here. Other walkways are left alone, even when
        // their StripKey matches nothing.
        foreach (var w in walkways.Where(x => x != null && x.IsStrip && !keys.Contains(x.StripKey)).ToList())
        { bin.Add(w); walkways.Remove(w); }
        foreach (var sp in plans ?? new List<StripPath>())
        {
            // If several walkways share a key, only the first one is updated.
            var w = walkways.FirstOrDefault(x => x != null && x.StripKey == sp.Key);
            if (w == null)
            {
                w = new Walkway { StripKey = sp.Key, Name = Walkway.NextName(walkways) };
                walkways.Add(w);
            }
            w.TypeId = sp.TypeId;
            w.WidthMm = sp.WidthMm;
            // Only a centre line that MOVED is replaced.
            if (!SameLine(w.Path, sp.Path)) w.Path = sp.Path.Copy();
        }
        return bin;
    }

    /// <summary>The same line - not just one that happens to end where another is.</summary>
    static bool SameLine(CarParkWalkPath a, CarParkWalkPath b)
    {
        if (a == null || b == null || a.Pts.Count != b.Pts.Count) return false;
        for (int i = 0; i < a.Pts.Count; i++)
            if (CarParkGeom.Dist(a.Pts[i], b.Pts[i]) > 1) return false;
        return true;
    }

    private sealed class Strip {
        public LayPt A, B, U;
        public double W, L;
        public List<LayPt> Q;
    }
}
