using System;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// How a kerb-cut crossing is built — one place names it, so the site sheet, the Table
    /// Design's kerb-cut page and the profile agree.
    /// </summary>
    public static class KerbCutKinds
    {
        /// <summary>In the Table Design's order.</summary>
        public static readonly KerbCutKind[] All = {
            KerbCutKind.OneWay, KerbCutKind.TwoFlares, KerbCutKind.ThreeSides, KerbCutKind.Lowered,
        };

        /// <summary>
        /// Indexed by the enum's value, so this array must stay in the enum's declared order. Word
        /// relies on that.
        /// </summary>
        public static readonly string[] Words = { "One-Way", "Two Flares", "Three Sides", "Lowered" };

        public static string Code(KerbCutKind k)
        {
            switch (k)
            {
                case KerbCutKind.OneWay: return "oneway";
                case KerbCutKind.ThreeSides: return "three";
                case KerbCutKind.Lowered: return "lowered";
                // TwoFlares, and any unlisted kind, are written as "flares".
                default: return "flares";
            }
        }

        public static string Word(KerbCutKind k) { return Words[(int)k]; }

        public static bool TryParse(string s, out KerbCutKind k)
        {
            k = KerbCutKind.TwoFlares;
            // Case, spaces and hyphens are ignored, so "Two Flares", "two-flares" and "TWOFLARES"
            // all parse as TwoFlares.
            switch ((s ?? "").Trim().ToLowerInvariant().Replace("-", "").Replace(" ", ""))
            {
                case "oneway": case "one": case "sidewalls": case "a": k = KerbCutKind.OneWay; return true;
                case "flares": case "two": case "twoflares": case "b": k = KerbCutKind.TwoFlares; return true;
                case "three": case "threesides": case "c": k = KerbCutKind.ThreeSides; return true;
                case "low": case "lower": case "lowered": k = KerbCutKind.Lowered; return true;
                // On failure k is still set to TwoFlares; callers should read the return value,
                // not k.
                default: return false;
            }
        }

        public static KerbCutKind Parse(string s, KerbCutKind fallback = KerbCutKind.TwoFlares)
        {
            KerbCutKind k; return TryParse(s, out k) ? k : fallback;
        }
    }

    /// <summary>
    /// The kerb cut's own dimensions — the knobs a crossing carries once it is a cut through
    /// the kerb rather than one laid whole. Kept apart from <see cref="CrossingCells"/>.
    /// </summary>
    public sealed class KerbCutCells
    {
        public KerbCutKind Kind = KerbCutKind.TwoFlares;

        /// <summary>The ramp's width.</summary>
        public double RampW = 1200.0;
        public double RampSlope = 12.0;      // 1 in n, the way a flush kerb cut ramps down
        public double FlareSlope = 12.0;     // the kerb returns either side of a two-flares ramp
        public double LipMm = 15.0;          // the gap at the road surface
        public double TactileD = 600.0;      // the warning strip's depth
        public double LoweredSlope = 12.0;   // 1 in n, the slope a Lowered cut is taken at

        /// <summary>The narrowest a cut is worked to.</summary>
        public double WMin = 900.0;

        public double Behind = 900.0;

        /// <summary>
        /// A shallow copy, which is enough because every field is a value type.
        /// </summary>
        public KerbCutCells Copy() { return (KerbCutCells)MemberwiseClone(); }

        public static KerbCutCells FromProfile(CarParks.CarParkProfile p)
        {
            var c = new KerbCutCells();
            if (p == null) return c;
            c.Kind = KerbCutKinds.Parse(p.Text("kc_kind"));
            c.RampW = Pos(p["kc_w"], c.RampW);
            c.WMin = Pos(p["kc_w_min"], c.WMin);
            c.RampSlope = Pos(p["kc_slope"], c.RampSlope);
            c.FlareSlope = Pos(p["kc_flare_slope"], c.FlareSlope);
            // The lip keeps a value of 0, unlike the other fields, where Pos turns a zero into the
            // default.
            c.LipMm = p["kc_lip"] >= 0.0 ? p["kc_lip"] : c.LipMm;   // a lip may be flush to the road
            c.TactileD = Pos(p["kc_tactile"], c.TactileD);
            c.Behind = Pos(p["kc_behind"], c.Behind);
            c.LoweredSlope = Pos(p["kc_low_slope"], c.LoweredSlope);
            return c;
        }

        /// <summary>
        /// Zero, negative or NaN values fall back to the default.
        /// </summary>
        private static double Pos(double v, double dflt) { return v > 0.0 ? v : dflt; }

        /// <summary>Whether two dimensions agree to within 0.01.</summary>
        private static bool Same(double a, double b) { return Math.Abs(a - b) < 0.01; }

        /// <summary>What of this cut differs from <paramref name="profile"/> — the same check
        /// <see cref="CrossingCells.OffProfile"/> makes, for the cut's own dimensions.</summary>
        public System.Collections.Generic.HashSet<string> OffProfile(KerbCutCells profile)
        {
            var off = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            if (profile == null) return off;
            // WMin and Behind are not compared, so a change to either of them never shows as off
            // the profile.
            if (Kind != profile.Kind) off.Add("Kind");
            // Width and slope are grouped under one "Ramp" heading, and both flare and lowered
            // slopes under "Flares".
            if (!Same(RampW, profile.RampW) || !Same(RampSlope, profile.RampSlope)) off.Add("Ramp");
            if (!Same(FlareSlope, profile.FlareSlope) || !Same(LoweredSlope, profile.LoweredSlope)) off.Add("Flares");
            if (!Same(LipMm, profile.LipMm)) off.Add("At the Road");
            if (!Same(TactileD, profile.TactileD)) off.Add("Tactile");
            return off;
        }

        /// <summary>
        /// What of this cut differs from the profile's — the same kind of lines
        /// <see cref="CrossingCells.Changes(CrossingCells, Func{double, string})"/> gives, so a
        /// difference reads alike whether it is in the crossing or in its cut.
        /// </summary>
        public System.Collections.Generic.List<string> Changes(KerbCutCells profile, Func<double, string> len)
        {
            var ch = new System.Collections.Generic.List<string>();
            if (profile == null) return ch;
            // With no len given, lengths print as whole numbers with no unit.
            if (len == null) len = v => v.ToString("0", CultureInfo.InvariantCulture);
            if (Kind != profile.Kind) ch.Add("Kind " + KerbCutKinds.Word(profile.Kind) + " → " + KerbCutKinds.Word(Kind));
            if (!Same(RampW, profile.RampW)) ch.Add("Ramp width " + len(profile.RampW) + " → " + len(RampW) + " (the profile's " + len(profile.RampW) + ")");
            if (!Same(RampSlope, profile.RampSlope)) ch.Add("Ramp slope " + Slope(profile.RampSlope) + " → " + Slope(RampSlope));
            if (!Same(FlareSlope, profile.FlareSlope)) ch.Add("Flare slope " + Slope(profile.FlareSlope) + " → " + Slope(FlareSlope));
            if (!Same(LoweredSlope, profile.LoweredSlope)) ch.Add("Lowered slope " + Slope(profile.LoweredSlope) + " → " + Slope(LoweredSlope));
            if (!Same(LipMm, profile.LipMm)) ch.Add("Lip " + Mm(profile.LipMm) + " → " + Mm(LipMm));
            if (!Same(TactileD, profile.TactileD)) ch.Add("Tactile depth " + len(profile.TactileD) + " → " + len(TactileD));
            return ch;
        }

        public static string Slope(double n) { return "1:" + n.ToString("0.#", CultureInfo.InvariantCulture); }
        public static string Mm(double mm) { return mm.ToString("0.#", CultureInfo.InvariantCulture) + " mm"; }
    }

    /// <summary>
    /// Where a kerb cut sits and which way it opens — the mouth at the aisle edge, the way
    /// along it, and the footway behind. The defaults are straight.
    /// <para>
    /// The site may be <b>bent</b> — a cut laid where the kerb curves keeps the kerb's arc
    /// (BendMm), and every kerb segment along the road is drawn with that arc
    /// (<see cref="ToWorld"/> and its inverse work one point at a time). A straight site's
    /// arithmetic does not change at all.
    /// </para>
    /// </summary>
    public sealed class KerbCutSite
    {
        /// <summary>The mouth's far edge, at the aisle edge.</summary>
        public LayPt At;

        /// <summary>Which way along the aisle edge the kerb opens — the aisle's own way.</summary>
        public LayPt Dir = new LayPt(1, 0);

        public int Side = 1;

        /// <summary>Mouth to Behind, in mm — the footway behind the kerb.</summary>
        public double FootwayMm = 3000.0;

        /// <summary>The road's kerb, in mm.</summary>
        public double KerbMm = 150.0;

        /// <summary>A signed radius, in mm — 0 (or below the tolerance) for a straight site.</summary>
        public double BendMm;

        public KerbCutSite Copy() { return (KerbCutSite)MemberwiseClone(); }

        /// <summary>The mouth's own way, unit and across — <see cref="LayPt.Dot"/> projects a
        /// point on and off it.</summary>
        private LayPt U
        {
            get
            {
                double len = Dir.Length;
                // A zero-length Dir falls back to the +X direction.
                return len > 1e-12 ? new LayPt(Dir.X / len, Dir.Y / len) : new LayPt(1, 0);
            }
        }

        private LayPt V
        {
            // V is U turned 90°, to the left for Side +1 and mirrored for Side -1.
            get { LayPt u = U; return new LayPt(-u.Y * (Side < 0 ? -1 : 1), u.X * (Side < 0 ? -1 : 1)); }
        }

        /// <summary>Whether the site bends — the one test every segment builder below reads.</summary>
        public bool Bent { get { return Math.Abs(BendMm) > 1.0 && Math.Abs(BendMm) < 1e6; } }

        /// <summary>BendMm, carrying the mouth's side — so a bulge's side decides which way the
        /// concentric offsets swing.</summary>
        private double Rv { get { return BendMm * (Side < 0 ? -1 : 1); } }

        /// <summary>A mouth-plane point (u along the aisle, v the footway-ward way), bent with the
        /// site when it bends, in world space.</summary>
        public LayPt ToWorld(double u, double v)
        {
            if (Bent)
            {
                double rv = Rv;
                // The distance u along the arc is turned into an angle. For example, rv 10000 and
                // u 1000 give th 0.1 rad, a point at about (998.3, 50.0) when v is 0.
                double th = u / rv;
                double cx = (rv - v) * Math.Sin(th);
                double cy = rv - (rv - v) * Math.Cos(th);
                u = cx; v = cy;
            }
            LayPt uu = U, vv = V;
            return new LayPt(At.X + uu.X * u + vv.X * v, At.Y + uu.Y * u + vv.Y * v);
        }

        /// <summary>Where a mouth-plane point sits once the site's bend is applied, still relative
        /// to the mouth. Straight sites are plain.</summary>
        public LayPt Flat(double u, double v)
        {
            if (!Bent) return new LayPt(u, v);
            double rv = Rv;
            double th = u / rv;
            // Same arc mapping as ToWorld, only without the move into world space. The two must
            // stay in step.
            return new LayPt((rv - v) * Math.Sin(th), rv - (rv - v) * Math.Cos(th));
        }

        /// <summary>The bent path of a local shape: every edge along the road is subdivided
        /// every <paramref name="stepMm"/> so it follows the arc. Straight sites just walk the
        /// shape — no subdivision.</summary>
        public System.Collections.Generic.List<LayPt> FlatPath(
            System.Collections.Generic.IList<LayPt> local, bool closed, double stepMm = 50.0)
        {
            var pts = new System.Collections.Generic.List<LayPt>();
            int n = local == null ? 0 : local.Count;
            int segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                LayPt a = local[i], b = local[(i + 1) % n];
                pts.Add(Flat(a.X, a.Y));
                // Only edges running along the road (equal v) are split; edges across the kerb
                // stay straight lines even on a bent site.
                if (Bent && Math.Abs(a.Y - b.Y) < 1e-6)
                {
                    // Steps are never shorter than 1 mm. A 1000 mm edge with the 50 mm default
                    // adds 19 points between its ends.
                    int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(b.X - a.X) / Math.Max(1.0, stepMm)));
                    for (int k = 1; k < steps; k++)
                        pts.Add(Flat(a.X + (b.X - a.X) * k / steps, a.Y));
                }
            }
            // An open path adds its last point by hand, because the loop only adds each segment's
            // start.
            if (!closed && n > 0) pts.Add(Flat(local[n - 1].X, local[n - 1].Y));
            return pts;
        }

        /// <summary>The inverse of <see cref="ToWorld"/> for one world point.</summary>
        public LayPt ToLocal(LayPt w)
        {
            LayPt d = w - At;
            double lu = d.Dot(U), lv = d.Dot(V);
            if (!Bent) return new LayPt(lu, lv);
            double rv = Rv;
            double sign = Math.Sign(rv);
            // Multiplying by sign keeps atan2 on the correct branch when the bend is negative.
            double th = Math.Atan2(lu * sign, (rv - lv) * sign);
            double rr = sign * Math.Sqrt(lu * lu + (rv - lv) * (rv - lv));
            return new LayPt(th * rv, rv - rr);
        }

        /// <summary>The bulge (tan of a quarter of the included angle) for one mouth-plane segment
        /// a→b; 0 when the site is straight or the segment is not along the road — zero bulges
        /// draw exactly the straight lines a cut always drew.</summary>
        public double BulgeOf(LayPt a, LayPt b)
        {
            if (!Bent || Math.Abs(a.Y - b.Y) > 1e-6 || Math.Abs(b.X - a.X) < 1e-9) return 0.0;
            double rv = Rv;
            // If the point lies on or past the centre, no arc fits, and the edge is drawn
            // straight.
            if ((rv - a.Y) * rv <= 0.0) return 0.0;   // a point lies on the centre line — no arc fits
            // The bulge is tan(θ/4), where θ is the angle the edge subtends, Δu/rv. It is flipped
            // by Side so the arc bows the same way Flat bends.
            return Math.Tan((b.X - a.X) / rv / 4.0) * (Side < 0 ? -1 : 1);
        }

        /// <summary>The bulge of every edge i → i + 1 of a local path.</summary>
        public System.Collections.Generic.List<double> Bulges(System.Collections.Generic.IList<LayPt> local)
        {
            var b = new System.Collections.Generic.List<double>(local.Count);
            // Wraps round, so the last entry is the closing edge back to the first point. Open
            // paths get that extra bulge too.
            for (int i = 0; i < local.Count; i++) b.Add(BulgeOf(local[i], local[(i + 1) % local.Count]));
            return b;
        }
    }
}
