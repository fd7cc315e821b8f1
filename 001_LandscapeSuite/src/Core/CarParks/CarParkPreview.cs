using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Builds the car park preview geometry from the sketch: island outlines snapped to the bays
    /// and filleted, the pavement cut along them, and a drawable shape for every piece.
    /// </summary>
    public static class CarParkPreview
    {
        /// <summary>How far an island corner is neatened to the nearest bay corner (mm).</summary>
        public const double SnapMm = 200.0;

        /// <summary>An island's shape and its radius list (mm, index-parallel to its points).
        /// True when the sketch gives an island shape.</summary>
        public static bool Island(
            IList<LayPt> q, IEnumerable<IList<LayPt>> bays, double fillet,
            out CarParkIslandBlock.Shape shape, out double[] radii)
        { return Island(q, bays, fillet, null, out shape, out radii); }

        /// <summary>As above, with the site polygon as a point test.</summary>
        public static bool Island(
            IList<LayPt> q, IEnumerable<IList<LayPt>> bays, double fillet,
            Func<LayPt, bool> inSite,
            out CarParkIslandBlock.Shape shape, out double[] radii)
        { return Island(q, bays, fillet, inSite, null, out shape, out radii); }

        /// <summary>
        /// As above, with the deployed pieces too, so an island next to another piece keeps
        /// its outline clear of it.
        /// </summary>
        public static bool Island(
            IList<LayPt> q, IEnumerable<IList<LayPt>> bays, double fillet,
            Func<LayPt, bool> inSite, IEnumerable<IList<LayPt>> others,
            out CarParkIslandBlock.Shape shape, out double[] radii)
        {
            // This box is taken from the outline after snapping and smoothing, sampled every 5 mm
            // so arc sides count.
            double bx0, bx1, by0, by1;
            radii = null;

            // Wavy outlines are rebuilt as tangent shoulders first, so the bay snap and the
            // fillet below run on the smoothed outline.
            var work = CarParkIslandBlock.Simple(q);
            if (work != null && work.Count >= 4)
            {
                double waveX0, waveY0, waveX1, waveY1;
                CarParkGeom.Box(work, out waveX0, out waveY0, out waveX1, out waveY1);
                // Bays and pieces within 2 m of the island's box keep the smoothed outline out.
                var conc = new List<LayPt> {
                    new LayPt(waveX0 - 2000, waveY0 - 2000), new LayPt(waveX1 + 2000, waveY0 - 2000),
                    new LayPt(waveX1 + 2000, waveY1 + 2000), new LayPt(waveX0 - 2000, waveY1 + 2000) };
                var block = new List<IList<LayPt>>();
                foreach (var set in new[] { bays, others })
                    if (set != null)
                        foreach (var b in set)
                            if (b != null && b.Count >= 3 && !ReferenceEquals(b, q)
                                && CarParkGeom.BoxesMeet(conc, b, 1.0))
                                block.Add(b);
                // A smoothed point must stay inside the site, when there is one, and outside every
                // nearby bay and piece.
                Func<LayPt, bool> inW = pt => (inSite == null || inSite(pt))
                    && !block.Any(b => CarParkGeom.InPoly(pt, b));
                work = CarParkArcs.SmoothWaves(work, inW, 750.0, 30000.0, 8.0);
            }
            // CanonArcs returns null when no island shape comes from the sketch; then radii stay
            // null.
            shape = CarParkIslandBlock.CanonArcs(work);
            if (shape == null) return false;
            // Island corners and sides neaten onto the designed bay edges before the radii
            // are worked out.
            SnapToBays(shape, bays);
            radii = CarParkArcFillet.Radii(CarParkIslandBlock.World(shape.Pts, shape.Origin, shape.Rot),
                shape.Bulges, bays, fillet, inSite, others);
            // Bay corners near the island cap the radii of the straight corners they sit beside.
            var w = CarParkIslandBlock.World(shape.Pts, shape.Origin, shape.Rot);
            CarParkGeom.Box(CarParkIslandBlock.Sample(
                new CarParkIslandBlock.Rounded { Pts = w, Bulges = shape.Bulges }, 5.0),
                out bx0, out by0, out bx1, out by1);
            // Bay corners are kept only when they fall within 1 mm of the island's box, since only
            // those can sit on its sides.
            var at = bays == null ? new List<LayPt>() : bays.Where(b => b != null)
                .SelectMany(b => b).Where(c => c.X > bx0 - 1.0 && c.X < bx1 + 1.0
                    && c.Y > by0 - 1.0 && c.Y < by1 + 1.0).ToList();
            KeepBayCorners(w, shape.Bulges, radii, at);
            return true;
        }

        /// <summary>
        /// Shrinks the radius of each corner between two straight sides so that its tangent
        /// points stop at the nearest bay corner lying on either side.
        /// </summary>
        private static void KeepBayCorners(IList<LayPt> w, IList<double> bulges, double[] radii, IList<LayPt> at)
        {
            int n = w.Count;
            if (radii == null || radii.Length != n || at == null || at.Count == 0) return;
            // The double modulo keeps k = -1 in range for the side before the first point. A bulge
            // list of the wrong length counts every side as straight.
            Func<int, bool> isArc = k => bulges != null && bulges.Count == n && Math.Abs(bulges[(k % n + n) % n]) > 1e-9;
            for (int i = 0; i < n; i++)
            {
                // Only corners between two straight sides are capped; a corner touching an arc
                // side keeps the radius it was given.
                if (radii[i] <= 0 || isArc(i) || isArc(i - 1)) continue;
                var v = w[i];
                var e = w[(i - 1 + n) % n] - v;
                var f = w[(i + 1) % n] - v;
                double le = e.Length;
                double lf = f.Length;
                if (le < 1e-6 || lf < 1e-6) continue;
                e = e * (1.0 / le);
                f = f * (1.0 / lf);
                double a = Math.Acos(Math.Max(-1.0, Math.Min(1.0, e.Dot(f)))) / 2.0;
                // Near-flat and near-reversing corners are skipped, because tan(a) there goes
                // towards zero or infinity.
                if (a < 0.001 || a > Math.PI / 2 - 0.001) continue;
                // The tangent points sit r/tan(a) from the corner along each side, where a is half
                // the corner angle. Example: a 90° corner with a 1000 mm radius puts them 1000 mm
                // away.
                double request = radii[i] / Math.Tan(a);
                double m = request;
                foreach (var c in at)
                    foreach (var axis in new[] { e, f })
                    {
                        double dist = (c - v).Dot(axis);
                        if (dist <= 0.1 || dist >= m) continue;
                        // Only bay corners lying on the side's line count, to within 0.1 mm; a
                        // corner beside the side does not limit the radius.
                        if (Math.Abs(axis.Cross(c - v)) > 0.1) continue;
                        m = dist;
                    }
                // The radius is scaled back so the tangent points land on the nearest bay corner
                // found. Example: a bay corner 600 mm along a side of a right-angled corner caps
                // the radius at 600 mm.
                if (m < request) radii[i] = m * Math.Tan(a);
            }
        }

        /// <summary>
        /// Designed edges win: an island corner within <see cref="SnapMm"/> of a designed bay
        /// corner snaps onto it, and a bay corner lying near an island side is inserted into
        /// that side. An arc side's bulge is kept, its run split at the inserted points.
        /// Returns which points were inserted on a bay edge, or null if nothing snapped.
        /// </summary>
        public static bool[] SnapToBays(CarParkIslandBlock.Shape shape, IEnumerable<IList<LayPt>> bays)
        {
            if (shape == null || bays == null || shape.Pts.Count < 3) return null;
            var a = CarParkIslandBlock.World(shape.Pts, shape.Origin, shape.Rot);
            double bx0, by0, bx1, by1;
            // The box is sampled from the arcs only when the bulges are index-parallel to the
            // points; otherwise the raw points are used.
            CarParkGeom.Box(shape.Bulges.Count == a.Count
                ? CarParkIslandBlock.Sample(
                    new CarParkIslandBlock.Rounded { Pts = a, Bulges = shape.Bulges }, 5.0)
                : a, out bx0, out by0, out bx1, out by1);
            var corners = new List<LayPt>();
            foreach (var b in bays)
                if (b != null && b.Count >= 3)
                    foreach (var c in b)
                        if (c.X > bx0 - SnapMm && c.X < bx1 + SnapMm && c.Y > by0 - SnapMm && c.Y < by1 + SnapMm)
                            corners.Add(c);
            if (corners.Count == 0) return null;
            int n = a.Count;
            int moved = 0;
            // A missing or mismatched bulge list is treated as all straight sides.
            var bulges = new List<double>(shape.Bulges.Count == n ? shape.Bulges : Enumerable.Repeat(0.0, n));
            var snapped = new List<bool>(Enumerable.Repeat(false, n));
            // Corners first: the nearest designed corner within reach, unless another island
            // point already sits on it.
            for (int i = 0; i < n; i++)
            {
                // Starting at SnapMm means only corners strictly nearer than 200 mm can be picked.
                double best = SnapMm;
                int pick = -1;
                for (int j = 0; j < corners.Count; j++)
                {
                    double d = CarParkGeom.Dist(a[i], corners[j]);
                    if (d < best) { best = d; pick = j; }
                }
                if (pick < 0) continue;
                var c = corners[pick];
                // A corner already on a bay corner is left in place and not counted as moved.
                if (best <= 1e-6) continue;
                // A snap is refused when the target is already held by another island point, so
                // the snap never makes two points coincide or a side collapse to nothing.
                bool ok = CarParkGeom.Dist(a[(i + 1) % n], c) >= 1.0 && CarParkGeom.Dist(a[(i - 1 + n) % n], c) >= 1.0;
                for (int j = 0; j < n && ok; j++)
                    if (j != i && CarParkGeom.Dist(a[j], c) < 1.0) ok = false;
                if (!ok) continue;
                a[i] = c;
                moved++;
            }
            // Sides next: a bay corner near an island side is recorded with its place along
            // that side; one lying on an arc side already is kept as a preference.
            var rides = new List<KeyValuePair<int, KeyValuePair<double, LayPt>>>();
            var prefer = new List<KeyValuePair<int, KeyValuePair<double, LayPt>>>();
            foreach (var c in corners)
            {
                // Bay corners that an island point already sits on are not inserted again.
                if (a.Any(v => CarParkGeom.Dist(v, c) < 1.0)) continue;
                int pick = -1;
                double pd = SnapMm;
                double pt = 0;
                for (int i = 0; i < n; i++)
                {
                    var v0 = a[i];
                    var v1 = a[(i + 1) % n];
                    double len = CarParkGeom.Dist(v0, v1);
                    // Sides under 2 mm are skipped; they are too short to take an inserted point.
                    if (len < 2.0) continue;
                    if (Math.Abs(bulges[i]) > 1e-9)
                    {
                        // Arc side: the distance to its circle, where the corner falls within
                        // the arc's sweep.
                        double rad, a0, sweep;
                        Arc(v0, v1, bulges[i], out var ctr, out rad, out a0, out sweep);
                        double t = ArcFraction(c, ctr, a0, sweep);
                        if (t <= 0 || t >= 1 || CarParkGeom.Dist(c, v0) < 1.0 || CarParkGeom.Dist(c, v1) < 1.0) continue;
                        double off = Math.Abs(CarParkGeom.Dist(c, ctr) - rad);
                        if (off < pd) { pd = off; pick = i; pt = t; }
                        continue;
                    }
                    var d = (v1 - v0) * (1.0 / len);
                    var p = c - v0;
                    double proj = p.Dot(d);
                    // The projection must fall at least 1 mm inside the side, so a new point never
                    // lands on the side's own ends.
                    if (proj < 1.0 || proj > len - 1.0) continue;
                    double dist = Math.Abs(d.Cross(c - v0));
                    if (dist < pd) { pd = dist; pick = i; pt = proj / len; }
                }
                if (pick < 0) continue;
                // A bay corner already within 0.01 mm of a straight side adds nothing. On an arc
                // side it is kept as a preference only.
                if (pd <= 0.01)
                {
                    // Already on the side: only an arc side remembers it, as a preference.
                    if (Math.Abs(bulges[pick]) > 1e-9)
                        prefer.Add(new KeyValuePair<int, KeyValuePair<double, LayPt>>(pick,
                            new KeyValuePair<double, LayPt>(pt, c)));
                    continue;
                }
                if (!rides.Any(x => CarParkGeom.Dist(x.Value.Value, c) < 1.0))
                    rides.Add(new KeyValuePair<int, KeyValuePair<double, LayPt>>(pick,
                        new KeyValuePair<double, LayPt>(pt, c)));
            }
            // A preferred point is added only when that arc side is being split anyway, so it
            // splits the arc at the same run and the bay corner stays a vertex.
            foreach (var x in prefer)
                if (rides.Any(z => z.Key == x.Key) && !rides.Any(z => CarParkGeom.Dist(z.Value.Value, x.Value.Value) < 1.0))
                    rides.Add(x);
            // Null tells the caller that nothing moved, and the shape is left unchanged.
            if (moved == 0 && rides.Count == 0) return null;
            if (rides.Count > 0)
            {
                var na = new List<LayPt>();
                var nb = new List<double>();
                var ns = new List<bool>();
                for (int i = 0; i < n; i++)
                {
                    var cuts = rides.Where(z => z.Key == i).OrderBy(z => z.Value.Key).ToList();
                    // Straight sides take their inserted points in order with zero bulge. Arc
                    // sides are split below so the bulge is kept.
                    if (cuts.Count == 0 || Math.Abs(bulges[i]) < 1e-9)
                    {
                        na.Add(a[i]);
                        nb.Add(bulges[i]);
                        ns.Add(snapped[i]);
                        foreach (var z in cuts)
                        {
                            na.Add(z.Value.Value);
                            nb.Add(0.0);
                            ns.Add(true);
                        }
                        continue;
                    }
                    LayPt ctr;
                    double rad, a0, sweep;
                    Arc(a[i], a[(i + 1) % n], bulges[i], out ctr, out rad, out a0, out sweep);
                    var ts = new List<double> { 0 };
                    ts.AddRange(cuts.Select(x => x.Value.Key));
                    ts.Add(1);
                    for (int k = 0; k + 1 < ts.Count; k++)
                    {
                        na.Add(k == 0 ? a[i] : cuts[k - 1].Value.Value);
                        // Inserted points are marked as riding a bay edge; the side's first point
                        // keeps its own mark.
                        ns.Add(k == 0 ? snapped[i] : true);
                        // Each span's sweep is exactly bulge-representable, whatever the parameters.
                        nb.Add(Math.Tan((ts[k + 1] - ts[k]) * sweep / 4));
                    }
                }
                a = na;
                bulges = nb;
                snapped = ns;
                n = a.Count;
            }
            // The shape's own frame (origin is the first point, rot the first chord's bearing):
            // a moved first point changes the origin.
            var d0 = a[1] - a[0];
            // A first chord under 1 mm gives no usable bearing for the frame, so the snap is
            // dropped.
            if (d0.Length < 1.0) return null;
            shape.Origin = a[0];
            shape.Rot = Math.Atan2(d0.Y, d0.X);
            double cs = Math.Cos(shape.Rot);
            double sn = Math.Sin(shape.Rot);
            shape.Pts.Clear();
            for (int k = 0; k < n; k++)
            {
                var pk = a[k] - shape.Origin;
                // Points are rotated back into the shape frame by -rot and rounded to 0.01 mm.
                shape.Pts.Add(new LayPt(R2(pk.X * cs + pk.Y * sn), R2(-pk.X * sn + pk.Y * cs)));
            }
            shape.Bulges = bulges;
            return snapped.ToArray();
        }

        /// <summary>
        /// The -0.0 that rounding can give is turned into 0.0.
        /// </summary>
        private static double R2(double v) { double r = Math.Round(v, 2); return r == 0.0 ? 0.0 : r; }

        /// <summary>
        /// An arc edge's geometry from its bulge: the centre and radius of its circle, and the
        /// angle the edge runs over — a parameter t in [0,1] is the point at angle a0 + t*sweep
        /// (the sweep signed like the bulge).
        /// </summary>
        internal static void Arc(LayPt a, LayPt b, double bu, out LayPt ctr, out double rad, out double a0, out double sweep)
        {
            double ch = CarParkGeom.Dist(a, b);
            // A bulge is tan(sweep/4), so the sweep is 4·atan(bulge) and carries the bulge's sign.
            // Example: bulge 0.5 gives about 106°.
            sweep = 4.0 * Math.Atan(bu);
            // Radius from chord and sweep: chord/(2·sin(sweep/2)). Example: a 1000 mm chord with
            // bulge 1 sweeps 180°, so the radius is 500 mm and the centre lies on the chord's
            // midpoint.
            rad = Math.Abs(ch / (2.0 * Math.Sin(sweep / 2.0)));
            // Signed distance from the chord midpoint to the centre along the chord's left normal;
            // its sign follows the bulge, which puts the centre on the side the arc bulges away
            // from.
            double sag = ch / 2.0 / Math.Tan(sweep / 2.0);
            var w = (b - a) * (1.0 / ch);
            var n = new LayPt(-w.Y, w.X);
            ctr = (a + b) * 0.5 + n * sag;
            a0 = Math.Atan2(a.Y - ctr.Y, a.X - ctr.X);
        }

        /// <summary>Where along an arc edge (as <see cref="Arc"/> defines it) a point sits:
        /// its angle from the start, wrapped in the sweep's direction, over the sweep.</summary>
        internal static double ArcFraction(LayPt p, LayPt ctr, double a0, double sweep)
        {
            double aw = Math.Atan2(p.Y - ctr.Y, p.X - ctr.X) - a0;
            // The raw angle is wrapped into one turn in the sweep's own direction, so a point just
            // past the start reads near 0 rather than near a full turn.
            if (sweep > 0) { while (aw < 0) aw += Math.PI * 2; while (aw >= Math.PI * 2) aw -= Math.PI * 2; }
            else { while (aw > 0) aw -= Math.PI * 2; while (aw <= -Math.PI * 2) aw += Math.PI * 2; }
            // The result is below 0 or above 1 when the point lies off the arc's sweep, and
            // callers treat that as not on the side.
            return aw / sweep;
        }

        /// <summary>The footprints islands keep clear of: zones and island blocks.</summary>
        public static List<IList<LayPt>> Others(IEnumerable<CarParkPiece> pieces) =>
            pieces == null ? new List<IList<LayPt>>()
                : pieces.Where(x => x.Q != null && x.Q.Count >= 3 &&
                    (x.Role == "zone" || CarParkTypes.IsIsland(x.Role))).Select(x => (IList<LayPt>)x.Q).ToList();

        /// <summary>The layout's site as a model-frame point test; null when there is no site.</summary>
        public static Func<LayPt, bool> InSite(CarParkLayout L)
        {
            if (L == null || L.SiteF == null) return null;
            // The 5 mm edge allowance counts points on or just outside the site boundary as
            // inside.
            return p => { var q = L.Frame.ToFrame(p); return L.SiteF.Contains(q) || L.SiteF.DistToEdge(q) < 5.0; };
        }

        /// <summary>
        /// The island's world-coord filleted outline, ready to draw. Null when no island shape
        /// comes from <paramref name="q"/>.
        /// </summary>
        public static CarParkIslandBlock.Rounded IslandOutline(
            IList<LayPt> q, IEnumerable<IList<LayPt>> bays, double fillet,
            Func<LayPt, bool> inSite = null, IEnumerable<IList<LayPt>> others = null)
        {
            CarParkIslandBlock.Shape shape;
            double[] radii;
            if (!Island(q, bays, fillet, inSite, others, out shape, out radii)) return null;
            return CarParkArcs.World(CarParkArcFillet.Fillet(shape.Pts, radii, shape.Bulges), shape.Origin, shape.Rot);
        }

        /// <summary>The whole pavement at a fillet radius, in world coords: first the pavement
        /// cut along the islands' live outlines with <see cref="CarParkClip.Follow"/>, then every
        /// deployed piece's shape.</summary>
        public static List<CarParkShape> Shapes(CarParkLayout L, double filletMm)
        {
            var shapes = new List<CarParkShape>();
            if (L == null) return shapes;
            var bays = L.Pieces.Where(x => Bayish.Contains(x.Role) && x.Q != null && x.Q.Count >= 3)
                .Select(x => x.Q).ToList();
            var area = L.PavingOutline();
            var others = Others(L.Pieces);
            // A zero fillet leaves the pavement uncut; islands are still drawn below.
            if (filletMm > 0)
            {
                var cutL = new List<IList<LayPt>>();
                var cutO = new List<IList<LayPt>>();
                foreach (var x in L.Pieces.Where(x => CarParkTypes.IsIsland(x.Role) && x.Q != null && x.Q.Count >= 3))
                {
                    var o = IslandOutline(x.Q, bays, filletMm, InSite(L), others);
                    if (o == null) continue;
                    cutL.Add(x.Q);
                    // The cut follows the filleted outline sampled every 0.5 mm, paired with the
                    // island sketch it came from.
                    cutO.Add(CarParkIslandBlock.SampleFine(o, 0.5));
                }
                if (cutL.Count > 0) area = CarParkClip.Follow(area, cutL, cutO);
            }
            foreach (var a in area)
            {
                var outline = new CarParkShape { Role = "pave", Outline = CarParkArcs.Fit(a.Outer, true, 2.0) };
                foreach (var h in a.Holes) outline.Holes.Add(CarParkArcs.Fit(h, true, 2.0));
                shapes.Add(outline);
            }
            foreach (var x in L.Pieces)
            {
                if (x.Q == null || x.Q.Count < 2) continue;
                switch (x.Role)
                {
                    case "aisle": continue;
                    case "entry": continue;
                    case "bend": continue;
                    case "ring": continue;
                    case "walkway": continue; // drawn last, below
                    case "island": case "end": case "strip": case "offer":
                        var outline = IslandOutline(x.Q, bays, filletMm, InSite(L), others);
                        if (outline == null) continue;
                        shapes.Add(new CarParkShape {
                            Role = x.Role == "offer" ? "offer" : "island", Id = x.Id, Outline = outline });
                        continue;
                    default:
                        shapes.Add(new CarParkShape { Role = x.Role, Id = x.Id,
                            Outline = Plain(x.Q), Closed = !x.Open || x.Role != "midline" });
                        continue;
                }
            }
            // The zone line pattern, drawn from the zone quads.
            if (L.ZoneMark == "Stripes")
            {
                foreach (var q in CarParkCount.ZoneQuads(L.Pieces))
                    foreach (var sg in CarParkZone.Stripes(q, L.StripeEvery, L.StripeDeg))
                        shapes.Add(new CarParkShape { Role = "stripe", Outline = Plain(sg), Closed = false });
            }
            // Walkways — last, so they draw over the bays.
            foreach (var x in L.Pieces.Where(x => x.Role == "walkway" && x.Q != null && x.Q.Count >= 2))
                shapes.Add(new CarParkShape { Role = "walkway", Outline = Plain(x.Q) });
            return shapes;
        }

        /// <summary>A role whose world points pass straight to the drawing.</summary>
        private static CarParkIslandBlock.Rounded Plain(IList<LayPt> q)
        {
            var r = new CarParkIslandBlock.Rounded();
            r.Pts.AddRange(q);
            foreach (var p in q) r.Bulges.Add(0.0);
            return r;
        }

        /// <summary>The bay-like roles whose outlines the islands snap to.</summary>
        private static readonly HashSet<string> Bayish = new HashSet<string> { "bay", "acc", "ev", "fam" };
    }
}
