/*
 * Builds plan-view plant symbols (PresForm) for a landscape drawing and caches them by form name,
 * wobble and scallop setting. FormOf turns free-text category, plant-form and canopy-shape
 * descriptions (plus an optional botanical name) into a form key by ordered keyword tests. Get
 * normalises that key, clamps the wobble, looks in a shared dictionary guarded by locks on itself,
 * and otherwise dispatches to one builder per form. Most builders lay out circles with Ring and
 * Circles and trace them into one jittered closed outline with Envelope. They then add detail
 * geometry such as branches, strands, fronds, leaves or lily pads. Pad derives its shade polygons
 * through Intersect, a Greiner–Hormann style clipper that retries with tiny offsets when edges
 * only touch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Presentation
{
    /// <summary>
    /// Form library (round, spreading, columnar, palm, shrub, hedge,
    /// groundcover, climber, weeping, rosette, clump, floating).
    /// </summary>
    public static class PresForms
    {
        /// <summary>
        /// Half the angular width, in radians, of the gap cut into every lily pad outline in Pad.
        /// The same constant is also used as a plain circle or cluster radius in Round, Spreading,
        /// Columnar and Climber, so changing it alters those shapes too.
        /// </summary>
        public const double PadNotch = 0.16;

        // ---- The library ------------------------------------------------
        // Circles are generated in closed form from named ring/spiral helpers;
        // the envelope is computed from them once per form and cached.

        public static readonly string[] Keys = new[] {
            "round","spreading","columnar","palm","shrub","hedge","gc",
            "climber","weeping","rosette","clump","floating" };

        // Clumping-bamboo genera draw with the clump form.
        public static readonly string[] BambooGenera = new[] {
            "bambusa", "phyllostachys", "dendrocalamus", "fargesia",
            "gigantochloa", "thyrsostachys", "pseudosasa", "otatea",
            "chusquea" };

        // Aquatic genera: floating-leaved plants draw the floating form,
        // reeds the clump form; any other water plant falls through to the
        // shrub form.
        public static readonly string[] FloatingGenera = new[] {
            "nymphaea", "nelumbo", "victoria", "pistia", "eichhornia", "elodea",
            "nuphar", "nymphoides", "lemna", "salvinia", "azolla", "hydrocleys",
            "trapa", "limnobium", "hydrocharis", "euryale" };

        /// <summary>
        /// Only consulted inside the aquatic branch of FormOf, where the lower-cased first word of
        /// the botanical name must equal an entry exactly.
        /// </summary>
        public static readonly string[] ReedGenera = new[] {
            "cyperus", "iris", "thalia", "typha", "juncus", "scirpus",
            "schoenoplectus", "phragmites", "equisetum", "acorus", "carex" };

        /// <summary>
        /// Holds built forms under keys such as "round|0.02|1", or the same key plus "|circle" for
        /// the circle variant. Comparison ignores case, and every read and write goes through
        /// lock(_cache).
        /// </summary>
        private static readonly Dictionary<string, PresForm> _cache =
            new Dictionary<string, PresForm>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One row per lily pad, read by Floating as [centre x, centre y, radius, notch angle in
        /// radians, seed]. The seed is cast to int before it reaches Pad, and six rows give six
        /// pads.
        /// </summary>
        private static readonly double[][] PadSpec = new[] {
            new[] { -0.58, 0.38, 0.30, -0.60, 7.0 }, new[] { 0.56, -0.20, 0.30, 2.30, 5.0 },
            new[] { -0.34, -0.36, 0.34, 1.10, 3.0 }, new[] { 0.30, 0.30, 0.44, -2.50, 9.0 },
            new[] { -0.18, 0.08, 0.52, -0.95, 11.0 }, new[] { 0.20, -0.42, 0.40, 2.70, 13.0 }
        };

        /// <summary>
        /// Map category / canopy / plant-form text to a library key,
        /// keyword-matched ('verge tree' catches 'tree'; unmatched /
        /// omitted falls back to 'round').
        /// </summary>
        public static string FormOf(string canopyShape, string plantForm, string categoryName)
            => FormOf(canopyShape, plantForm, categoryName, null);

        // Overload taking botanicalName, so the aquatic and bamboo branches can
        // match on the genus. Order: aquatic (category) -> lawn/turf ->
        // groundcover/seasonal -> climber/vine -> hedge -> cactus/succulent ->
        // palm -> grass/bamboo/bamboo genus -> shrub ->
        // weeping/spreading/columnar -> default.
        public static string FormOf(string canopyShape, string plantForm, string categoryName, string botanicalName)
        {
            // Null inputs become empty strings, so every later Contains test simply fails instead
            // of throwing.
            string cat = (categoryName ?? "").ToLowerInvariant(), fm = (plantForm ?? "").ToLowerInvariant();
            string sh = (canopyShape ?? "").ToLowerInvariant();
            // The genus is the first word of the trimmed, lower-cased botanical name, e.g.
            // "Nymphaea alba" gives "nymphaea". A name without a space is used whole.
            string genus = (botanicalName ?? "").Trim().ToLowerInvariant();
            int sp = genus.IndexOf(' ');
            if (sp > 0) genus = genus.Substring(0, sp);
            // Tested before every other rule, so a water plant never reaches the lawn, palm or
            // canopy tests. For example, category "Aquatic", genus "typha" gives "clump", and any
            // unlisted genus that is not a grass or sedge form gives "shrub".
            if (cat.Contains("aquatic") || cat.Contains("water plant")) {
                if (Array.IndexOf(PresForms.FloatingGenera, genus) >= 0) return "floating";
                if (Array.IndexOf(PresForms.ReedGenera, genus) >= 0 || fm.Contains("grass") || fm.Contains("sedge")) return "clump";
                return "shrub";
            }
            // "lawn" is not one of Keys; Get redirects it to the groundcover form.
            if (cat.Contains("lawn") || cat.Contains("turf")) return "lawn";
            if (cat.Contains("groundcover") || cat.Contains("ground cover") || cat.Contains("seasonal")) return "gc";
            if (cat.Contains("climber") || cat.Contains("vine") || fm.Contains("vine")) return "climber";
            // Only the category can select a hedge; plant form and canopy shape are not checked
            // for it.
            if (cat.Contains("hedge")) return "hedge";
            if (cat.Contains("cact") || cat.Contains("succul") || fm.Contains("cactus") || fm.Contains("succulent")) return "rosette";
            if (cat.Contains("palm") || fm.Contains("palm") || sh.Contains("palm")) return "palm";
            // Reached only after the palm test, so a palm category wins over a grass plant form. A
            // bamboo genus alone, with no matching category, is enough to give "clump".
            if (fm.Contains("grass") || cat.Contains("bamboo") || cat.Contains("grass")
                || Array.IndexOf(PresForms.BambooGenera, genus) >= 0) return "clump";
            // A "shrub" plant form counts only when the category does not mention a tree. For
            // example, category "Small tree" with form "shrub" falls through to the canopy-shape
            // tests.
            if (cat.Contains("shrub") || (fm.Contains("shrub") && !cat.Contains("tree"))) return "shrub";
            // Canopy-shape tests run in a fixed order and the first match wins, so "weeping,
            // spreading" gives "weeping".
            if (sh.Contains("weep")) return "weeping";
            if (sh.Contains("spread") || sh.Contains("vase")) return "spreading";
            if (sh.Contains("column") || sh.Contains("upright") || sh.Contains("pyramid")) return "columnar";
            // Anything unmatched, including all-empty input, draws as the round form.
            return "round";
        }

        /// <summary>
        /// Defaults: wobble 0.02 with scalloping on and no circle outline.
        /// </summary>
        public static PresForm Get(string key) => Get(key, 0.02, true);
        public static PresForm Get(string key, double wobble, bool scallop)
            => Get(key, wobble, scallop, false);
        public static PresForm Get(string key, double wobble, bool scallop, bool circle)
        {
            // A null key means "round". Lower-casing here keeps the switch below, which compares
            // exact strings, consistent with the cache's case-insensitive keys.
            key = (key ?? "round").ToLowerInvariant();
            if (key == "lawn") key = "gc";                 // a lawn patch draws the groundcover form
            // `circle`: the form's outline redrawn as a plain circle of the
            // same glyph radius (hedge at full radius, others at 0.97); the
            // rest of the form is untouched.
            if (circle && key != "gc" && !key.StartsWith("palm", StringComparison.Ordinal)
                && key != "rosette" && key != "floating") {
                // The circle variant first builds (or fetches) the ordinary form, then measures
                // it. Groundcover, lawn, any key starting with "palm", rosette and floating skip
                // this branch and return their ordinary form even when circle is true.
                var afc = Get(key, wobble, scallop, false);
                // The "|circle" suffix keeps this entry apart from the ordinary form cached under
                // the same key, wobble and scallop.
                var ckc = key + "|" + wobble.ToString("0.####", CultureInfo.InvariantCulture) + "|" + (scallop ? 1 : 0) + "|circle";
                // The lock covers only this lookup. Building happens outside it, and the store
                // below replaces any entry written meanwhile.
                lock (_cache) if (_cache.TryGetValue(ckc, out var hit)) return hit;
                double rC = 0;
                // rC is the farthest distance of any outline point from the origin, jitter
                // included.
                foreach (var p in afc.Outline) rC = Math.Max(rC, Math.Sqrt(p.X * p.X + p.Y * p.Y));
                // Hedges keep the full reach while other forms shrink by 3%, e.g. an outline
                // reaching 1.0 becomes a circle of radius 0.97.
                var rcC = key == "hedge" ? rC : rC * 0.97;
                // The new outline keeps the original point count. An inner outline, when the form
                // has one, is replaced by an 80-point circle at 66% of rC. Fixed seeds 17 and 19
                // make the jitter repeatable.
                var fc = afc.WithOutline(
                    PresForms.Envelope(new[] { new[] { 0.0, 0.0, rcC } }, afc.Outline.Length,
                        Math.Max(0, Math.Min(0.1, wobble)), 17),
                    afc.Inner == null ? null : PresForms.Envelope(new[] { new[] { 0.0, 0.0, rcC * 0.66 } }, 80,
                        Math.Max(0, Math.Min(0.1, wobble)), 19));
                lock (_cache) _cache[ckc] = fc;
                return fc;
            }
            // Wobble is clamped to [0, 0.1], so -0.3 becomes 0 and 0.25 becomes 0.1.
            double w = Math.Max(0, Math.Min(0.1, wobble));
            // The wobble is formatted to at most four decimals in invariant culture. So 0.02 and
            // 0.020001 share an entry, and the first one built is returned for both.
            var k = key + "|" + w.ToString("0.####", CultureInfo.InvariantCulture) + "|" + (scallop ? 1 : 0);
            lock (_cache) if (_cache.TryGetValue(k, out var cached)) return cached;

            PresForm f;
            // Palm, groundcover and rosette ignore wobble and scallop, so their entries for
            // different wobbles hold identical geometry. Weeping, clump and floating ignore
            // scallop only.
            switch (key) {
                case "round":     f = Round(w, scallop); break;
                case "spreading": f = Spreading(w, scallop); break;
                case "columnar":  f = Columnar(w, scallop); break;
                case "palm":      f = Palm(); break;
                case "shrub":     f = Shrub(w, scallop); break;
                case "hedge":     f = Hedge(w, scallop); break;
                case "gc":        f = Groundcover(); break;
                case "climber":   f = Climber(w, scallop); break;
                case "weeping":   f = Weeping(w); break;
                case "rosette":   f = Rosette(); break;
                case "clump":     f = Clump(w); break;
                case "floating":  f = Floating(w); break;
                // Reached only by asking for "palm-flaps" directly; FormOf never returns it.
                case "palm-flaps": f = PalmFlaps(); break;   // alternative palm variant
                // An unknown key builds the round form and records Key as "round", but the cache
                // entry is still stored under the unknown key's string.
                default:          f = Round(w, scallop); key = "round"; break;
            }
            // Builders never set Key, so it is stamped here before the form is cached.
            f.Key = key;
            lock (_cache) _cache[k] = f;
            return f;
        }

        // Scallopedness: push the child circles outward and shrink them, so
        // the outline breaks into deeper scallops.
        private static double[][] Deepen(double[][] cs, bool scallop)
            => scallop
               ? cs.Select((c, i) => i == 0 ? c : new[] { c[0] * 1.08, c[1] * 1.08, c[2] * 0.8 }).ToArray()
               : cs;

        // ---- Fractal envelope --------------------------------------------
        // One closed curve covering every circle: for each ray θ the farthest
        // intersection with any circle, scaled by a smooth seeded jitter —
        // eleven random control values blended with a cosine smoothstep
        // around the curve.

        public static Pt[] Envelope(double[][] circles, int n, double wob, int seed)
        {
            // Produces n points at evenly spaced angles around the origin, one per ray, so the
            // curve is star-shaped about (0, 0) and circles should be given relative to that
            // point.
            var pts = new Pt[n];
            // Seeds of zero or below become 7. The state then follows the Park–Miller recurrence
            // (multiply by 16807 modulo 2^31 − 1).
            var st = (long)(seed <= 0 ? 7 : seed) % 2147483647L;
            // Only a seed equal to the modulus itself reduces to zero here, which would otherwise
            // lock the generator at zero.
            if (st <= 0) st += 2147483646L;
            Func<double> rnd = () => (st = st * 16807L % 2147483647L) / 2147483647.0;
            const int nc = 11;
            // Eleven control values spread uniformly over [-wob, wob), so wob 0.1 moves each point
            // by at most about ±10% of its radius.
            var ctrl = new double[nc]; for (int i = 0; i < nc; i++) ctrl[i] = (rnd() - 0.5) * 2 * wob;
            var per = new double[n];
            for (int i = 0; i < n; i++) {
                // Each point sits between two control values. For n = 140 and i = 70, t2 = 5.5, so
                // ix = 5 and u = 0.5, and su = 0.5 gives the average of ctrl[5] and ctrl[6]. The
                // last span blends ctrl[10] back into ctrl[0], so the jitter meets itself around
                // the curve.
                var t2 = (double)i / n * nc;
                var ix = (int)Math.Floor(t2) % nc;
                var u = t2 - Math.Floor(t2);
                var su = (1 - Math.Cos(u * Math.PI)) / 2;           // smoothstep
                per[i] = ctrl[ix] * (1 - su) + ctrl[(ix + 1) % nc] * su;
            }
            for (int i = 0; i < n; i++) {
                var a = (double)i / n * Math.PI * 2;
                var c2 = Math.Cos(a); var si = Math.Sin(a);
                double r = 0;
                foreach (var circ in circles) {
                    // A ray from the origin along (cos a, sin a) meets a circle at distances b ±
                    // sqrt(disc); only the far root is kept. For a circle of radius 0.62 at the
                    // origin, b = 0 and disc = 0.3844, so r = 0.62.
                    var b = c2 * circ[0] + si * circ[1];
                    var disc = b * b - (circ[0] * circ[0] + circ[1] * circ[1]) + circ[2] * circ[2];
                    // Circles the ray misses have a negative disc and are skipped. A ray that
                    // meets no circle keeps r = 0 and puts its point on the origin.
                    if (disc >= 0) { var rr = b + Math.Sqrt(disc); if (rr > r) r = rr; }
                }
                // Jitter scales the radius, not the angle, so points stay on their rays.
                var jit = 1 + per[i];
                pts[i] = new Pt(c2 * r * jit, si * r * jit);
            }
            return pts;
        }

        // ---- Small builders ----------------------------------------------

        private static List<double[]> Ring(int n, double rad, double[] sizes, double ph)
        {
            // Places n circles on a circle of radius rad, starting at phase ph radians. Sizes are
            // taken in turn and cycle when there are fewer sizes than circles.
            var l = new List<double[]>();
            for (int i = 0; i < n; i++) {
                var a = ph + (double)i / n * Math.PI * 2;
                l.Add(new[] { rad * Math.Cos(a), rad * Math.Sin(a), sizes[i % sizes.Length] });
            }
            return l;
        }

        /// <summary>
        /// Concatenates the parts in order. Order matters because Deepen leaves element 0, the core
        /// circle, untouched.
        /// </summary>
        private static double[][] Circles(params IEnumerable<double[]>[] parts)
        {
            var l = new List<double[]>();
            foreach (var p in parts) l.AddRange(p);
            return l.ToArray();
        }

        // A spiral whose radius grows linearly from r0 to r1, sampled n + 1 times.
        private static Pt[] Spiral(double turns, double r0, double r1, int n)
        {
            // n must be positive: u divides by n. The result runs from radius r0 at angle 0 to
            // radius r1 after the given number of turns.
            var pts = new Pt[n + 1];
            for (int i = 0; i <= n; i++) {
                var u = (double)i / n;
                var a = u * turns * Math.PI * 2;
                var r = r0 + (r1 - r0) * u;
                pts[i] = new Pt(r * Math.Cos(a), r * Math.Sin(a));
            }
            return pts;
        }

        // ---- The forms -----------------------------------------------------

        private static PresForm Round(double wob, bool scallop)
        {
            // Three layers: a core of radius 0.62, nine large lobes on radius 0.56, and five small
            // rim lobes on radius 0.80 that roughen the edge.
            var cs = Circles(new[] { new[] { 0.0, 0.0, 0.62 } },
                Ring(9, 0.56, new[] { 0.44, 0.37, 0.46, 0.4, 0.43, 0.35, 0.45, 0.39, 0.42 }, 0.30),
                Ring(5, 0.80, new[] { 0.20, 0.17, 0.22, PadNotch, 0.19 }, 1.10));
            // The inner outline uses its own smaller circle set and seed, so its jitter is
            // independent of the outer curve.
            var is_ = Circles(new[] { new[] { 0.0, 0.0, 0.50 } },
                Ring(7, 0.38, new[] { 0.33, 0.28, 0.35, 0.30, 0.31, 0.27, 0.34 }, 1.4));
            return new PresForm {
                Outline = Envelope(cs, 140, wob, 11),
                Inner = Envelope(is_, 100, wob, 5),
                Clusters = new[] { new[] { -0.35, 0.20, 0.20 }, new[] { 0.30, 0.35, 0.18 }, new[] { 0.12, -0.40, 0.22 },
                    new[] { -0.50, -0.25, PadNotch }, new[] { 0.48, -0.10, 0.17 }, new[] { -0.05, 0.05, 0.15 }, new[] { 0.55, 0.40, 0.13 } },
                Dense = true
            };
        }

        // Deterministic seeded generator (Park–Miller minimal standard), so
        // the same seed always produces the identical form.
        private static Func<double> Rng(int seed)
        {
            // This is the same generator as Envelope's inline one, except that seed 0 or below is
            // mapped to 2147483646 rather than 7. Each call returns a value in (0, 1).
            var s = (long)seed % int.MaxValue;
            if (s <= 0) s += 2147483646L;
            return () => (double)(s = s * 16807L % 2147483647L) / 2147483647.0;
        }

        private static PresForm Spreading(double wob, bool scallop)
        {
            // The 14 small circles on radius 0.86 give the spreading crown its many shallow rim
            // notches.
            var cs = Circles(new[] { new[] { 0.0, 0.0, 0.55 } },
                Ring(7, 0.55, new[] { 0.42, 0.36, 0.44, 0.38, 0.40, 0.35, 0.43 }, 0.20),
                Ring(14, 0.86, new[] { PadNotch, 0.13, 0.17, 0.12, 0.15, 0.14, PadNotch, 0.12, 0.17, 0.13, 0.15, 0.14, PadNotch, 0.13 }, 0.10));
            var innerCs = Circles(new[] { new[] { 0.0, 0.0, 0.42 } },
                Ring(6, 0.42, new[] { 0.30, 0.26, 0.32, 0.28, 0.30, 0.25 }, 0.15));
            // Six limbs, each with two twigs forking off it.
            var branches = new List<PresBranch>();
            // Six limbs start at 0.15 rad and are spaced 60° apart.
            for (int l = 0; l < 6; l++) {
                var a = 0.15 + l / 6.0 * Math.PI * 2;
                const double reach = 0.82;
                // Each limb bends slightly on its way out. It runs from the centre through a point
                // 0.18 rad ahead at 45% of its reach, to the tip at radius 0.82.
                branches.Add(new PresBranch {
                    Path = new[] { new Pt(0, 0), new Pt(0.45 * reach * Math.Cos(a + 0.18), 0.45 * reach * Math.Sin(a + 0.18)), new Pt(reach * Math.Cos(a), reach * Math.Sin(a)) },
                    Weight = 0.8
                });
                // The first twig leaves the limb halfway out and ends at radius 0.774, turned 0.55
                // rad ahead of the limb.
                var ta = a + 0.55;
                branches.Add(new PresBranch { Path = new[] { new Pt(0.5 * reach * Math.Cos(a), 0.5 * reach * Math.Sin(a)), new Pt(0.68 * reach * Math.Cos(a + 0.28), 0.68 * reach * Math.Sin(a + 0.28)), new Pt(0.774 * Math.Cos(ta), 0.774 * Math.Sin(ta)) }, Weight = 0.48 });
                // The second twig leaves at 62% of the reach and ends at radius 0.81, turned 0.50
                // rad behind the limb. Weights fall from 0.8 for the limb to 0.48 and 0.40 for the
                // twigs.
                var tb = a - 0.50;
                branches.Add(new PresBranch { Path = new[] { new Pt(0.62 * reach * Math.Cos(a), 0.62 * reach * Math.Sin(a)), new Pt(0.78 * reach * Math.Cos(a - 0.22), 0.78 * reach * Math.Sin(a - 0.22)), new Pt(0.81 * Math.Cos(tb), 0.81 * Math.Sin(tb)) }, Weight = 0.40 });
            }
            // The clusters are the ring's own [x, y, r] arrays.
            var outer = Ring(6, 0.62, new[] { 0.20, 0.17, 0.21, 0.18, 0.19, PadNotch }, 0.15);
            return new PresForm {
                Outline = Envelope(cs, 220, wob, 3), Inner = Envelope(innerCs, 100, wob, 9),
                Clusters = outer.ToArray(),
                Branches = branches, Dense = false, HalfHatch = false,
                // Gaps taken out of the outline; [cx, cy, radius, seed].
                Gaps = new[] { new[] { 0.45, 0.28, 0.065, 3.0 }, new[] { -0.52, 0.20, 0.055, 5.0 },
                               new[] { -0.18, -0.58, 0.070, 7.0 }, new[] { 0.58, -0.36, 0.050, 9.0 },
                               new[] { 0.02, 0.64, 0.055, 11.0 } }
            };
        }

        /// <summary>
        /// c is [x, y, r]. The phase of the three satellites depends on the cluster's x, so
        /// clusters at different places get differently oriented blobs.
        /// </summary>
        public static Pt[] ClusterOutline(double[] c)
        {
            // A core circle plus three satellites, read as one round blob.
            // Outline only.
            var ring = Ring(3, c[2] * 0.55, new[] { c[2] * 0.70, c[2] * 0.60, c[2] * 0.66 }, c[0] * 7);
            // The satellites are moved to absolute coordinates and then turned back into offsets
            // from the cluster centre below. Envelope casts its rays from the origin, so it must
            // see the circles relative to that centre.
            foreach (var s in ring) { s[0] += c[0]; s[1] += c[1]; }
            var circles = Circles(new[] { new[] { c[0], c[1], c[2] } }, ring);
            var rel = new double[circles.Length][];
            for (int i = 0; i < circles.Length; i++)
                rel[i] = new[] { circles[i][0] - c[0], circles[i][1] - c[1], circles[i][2] };
            // The seed is |round(100x + 37y)| + 1, so it is always at least 1. For a cluster at
            // (-0.35, 0.20), -35 + 7.4 = -27.6 rounds to -28, giving seed 29.
            var env = Envelope(rel, 40, 0.02, (int)Math.Abs(Math.Round(c[0] * 100 + c[1] * 37)) + 1);
            // Envelope's points are moved back to the cluster's position.
            for (int i = 0; i < env.Length; i++) env[i] = new Pt(env[i].X + c[0], env[i].Y + c[1]);
            return env;
        }

        private static PresForm Weeping(double wob)
        {
            // Draws happen in a fixed order: 26 lobe sizes first, then three per strand. Inserting
            // a draw anywhere changes every later lobe and strand.
            var rnd = Rng(29);
            var s = new double[26];
            // Lobe radii fall in [0.065, 0.135) and sit on radius 0.86 around a core of 0.72.
            for (int i = 0; i < 26; i++) s[i] = 0.065 + rnd() * 0.070;
            var cs = Circles(new[] { new[] { 0.0, 0.0, 0.72 } },
                Ring(26, 0.86, s, 0.05));
            var strands = new List<Pt[]>();
            for (int i = 0; i < 30; i++) {
                // Thirty strands are spread evenly, each with up to ±0.09 rad of angular jitter.
                var a0 = i / 30.0 * Math.PI * 2 + (rnd() - 0.5) * 0.18;
                var sag = (rnd() - 0.5) * 0.55;
                var tip = 0.78 + rnd() * 0.20;
                var pl = new Pt[11];
                for (int j = 0; j <= 10; j++) {
                    var u = j / 10.0;
                    var r = 0.10 + (tip - 0.10) * u;
                    // The angular drift grows with u², so a strand is nearly radial near the hub
                    // and bends most toward its tip, by at most about ±0.275 rad.
                    var a = a0 + sag * u * u;
                    pl[j] = new Pt(r * Math.Cos(a), r * Math.Sin(a));
                }
                strands.Add(pl);
            }
            return new PresForm {
                Outline = Envelope(cs, 260, wob, 23), Strands = strands,
                Branches = new List<PresBranch>(),   // strands ARE the figure
                HalfHatch = false, Dense = false
            };
        }

        private static PresForm Columnar(double wob, bool scallop)
        {
            // Many tiny lobes on a large core keep the column's outline almost circular. Wobble is
            // halved here as well.
            var cs = Circles(new[] { new[] { 0.0, 0.0, 0.90 } },
                Ring(16, 0.86, new[] { 0.12, 0.10, 0.13, 0.11 }, 0.20));
            return new PresForm {
                Outline = Envelope(cs, 180, wob * 0.5, 2),
                Spiral = Spiral(2.6, 0.06, 0.80, 160),   // the central leader curls to the tip
                SpiralIsSkeleton = true,
                Branches = new List<PresBranch>(),       // a columnar crown carries no twigs
                HalfHatch = false, DotCentre = true,
                Clusters = new[] { new[] { 0.20, 0.25, 0.20 }, new[] { -0.30, -0.10, 0.18 }, new[] { 0.05, -0.35, PadNotch } },
                Dense = true
            };
        }

        // The 12-frond palm: straight spines, tapered blades and paired
        // leaflets along each frond.
        private static PresForm Palm()
        {
            // Each frond has 22 segments, giving 23 points on the spine.
            const int nFronds = 12, segs = 22;
            var rnd = Rng(5);
            var fronds = new List<PresFrond>();
            for (int f = 0; f < nFronds; f++) {
                // Frond angles are evenly spaced with up to ±0.06 rad of jitter, and reaches fall
                // in [0.84, 1.0).
                var a0 = f / (double)nFronds * Math.PI * 2 + (rnd() - 0.5) * 0.12;
                var reach = 0.84 + rnd() * 0.16;
                rnd();                              // kept so the random sequence stays the same
                // Mid-line: a straight spine radiating to the frond's reach.
                var mid = new Pt[segs + 1];
                for (int j = 0; j <= segs; j++) {
                    var p = j / (double)segs;
                    var r = p * reach;
                    var a = a0 + 0.0 * p * p;   // spine fully straight
                    mid[j] = new Pt(r * Math.Cos(a), r * Math.Sin(a));
                }
                var left = new List<Pt>(); var right = new List<Pt>(); var hw = new double[segs + 1];
                for (int j = 0; j <= segs; j++) {
                    var p = j / (double)segs;
                    // A sine bell raised to the power 0.7 and tapered toward the tip. At p = 0.5,
                    // sin(π·0.545)^0.7 ≈ 0.99, so d ≈ 0.085·0.99·0.825 ≈ 0.070. At p = 1 the sine
                    // argument caps at π, so the blade closes to nearly zero width.
                    var d = 0.085 * Math.Pow(Math.Sin(Math.PI * Math.Min(1, p * 1.05 + 0.02)), 0.7) * (1 - 0.35 * p);     // blade half-width
                    // Below p = 0.12 the width ramps linearly from zero, so at p = 0 the blade
                    // starts at the spine itself.
                    if (p < 0.12) d *= p / 0.12;        // rounded base, flared out of the hub
                    hw[j] = d;
                    // The tangent is a central difference, one-sided at the two ends of the spine.
                    var pr = mid[Math.Max(0, j - 1)]; var nx = mid[Math.Min(segs, j + 1)];
                    var rdx = nx.X - pr.X; var rdy = nx.Y - pr.Y;
                    // Guards against a zero-length tangent so the normal never divides by zero.
                    var tlen = Math.Sqrt(rdx * rdx + rdy * rdy); if (tlen <= 0) tlen = 1;
                    var ldx = -rdy / tlen; var ldy = rdx / tlen;    // tangent rotated +90°: the LEFT point's outward push
                    left.Add(new Pt(mid[j].X + ldx * d, mid[j].Y + ldy * d));
                    right.Add(new Pt(mid[j].X - ldx * d, mid[j].Y - ldy * d));
                }
                // The body polygon runs up the left edge from base to tip, then back down the
                // right edge: 46 points in one closed loop.
                right.Reverse();
                left.AddRange(right);
                var fr = new PresFrond { Mid = mid, Body = left.ToArray() };
                // Leaflets on both sides of the spine, sized by the local blade width.
                for (int j = 4; j < segs; j++) {
                    var pv = mid[j - 1]; var nv = mid[j + 1];
                    var tan = Math.Atan2(nv.Y - pv.Y, nv.X - pv.X);
                    // Leaflet length is 1.7 times the local half-width, so leaflets shrink toward
                    // both the base and the tip.
                    var len = hw[j] * 1.7;
                    for (int side = -1; side <= 1; side += 2) {
                        // Two leaflets per spine point, turned one radian either side of the
                        // tangent.
                        var a = tan + side * 1.0;
                        fr.Leaflets.Add(new[] { mid[j], new Pt(mid[j].X + len * Math.Cos(a), mid[j].Y + len * Math.Sin(a)) });
                    }
                }
                fronds.Add(fr);
            }
            return new PresForm {
                Fronds = fronds,
                PalmCentre = 0.075,
                Dense = false, HalfHatch = false,
                Outline = Envelope(new[] { new[] { 0.0, 0.0, 0.95 } }, 48, 0, 1) // circular extent
            };
        }

        // Alternative palm: 13 gently curved fronds with paired leaflets.
        public static PresForm PalmFlaps()
        {
            var fronds = new List<PresFrond>();
            for (int f = 0; f < 13; f++) {
                // Odd fronds turn 0.05 rad ahead and even fronds 0.04 rad behind, breaking the
                // even spacing.
                var a0 = f / 13.0 * Math.PI * 2 + (f % 2 == 1 ? 0.05 : -0.04);
                // Reach cycles through 0.90, 0.94 and 0.98 as f runs through its remainders mod 3.
                var reach = 0.9 + f % 3 * 0.04;
                var fr = new PresFrond { Mid = new Pt[13] };
                for (int j = 0; j <= 12; j++) {
                    var u = j / 12.0;
                    // The spine's angle drifts by 0.072·u², so it bends gently toward the tip.
                    var bend = 0.12 * u * u;
                    fr.Mid[j] = new Pt(u * reach * Math.Cos(a0 + bend * 0.6), u * reach * Math.Sin(a0 + bend * 0.6));
                }
                // Leaflets start at spine point 3. Their length falls from about 0.097 there to
                // 0.0715 at the tip. They are angled ±0.95 rad from the spine point's polar angle
                // rather than from the spine's tangent.
                for (int j = 3; j <= 12; j++) {
                    var u = j / 12.0;
                    var len = 0.13 * (1 - u * 0.45);
                    var x = fr.Mid[j].X; var y = fr.Mid[j].Y;
                    var a = a0 + 0.12 * u * u * 0.6;
                    fr.Leaflets.Add(new[] { new Pt(x, y), new Pt(x + len * Math.Cos(a + 0.95), y + len * Math.Sin(a + 0.95)) });
                    fr.Leaflets.Add(new[] { new Pt(x, y), new Pt(x + len * Math.Cos(a - 0.95), y + len * Math.Sin(a - 0.95)) });
                }
                fronds.Add(fr);
            }
            return new PresForm {
                Fronds = fronds,
                PalmCentre = 0.09,
                Dense = false,
                Outline = Envelope(new[] { new[] { 0.0, 0.0, 0.95 } }, 48, 0, 1)
            };
        }

        private static PresForm Shrub(double wob, bool scallop)
        {
            // A shrub is built from a core, five heavy lobes on radius 0.50 and four small rim
            // lobes on radius 0.78.
            var cs = Circles(new[] { new[] { 0.0, 0.0, 0.50 } },
                Ring(5, 0.50, new[] { 0.50, 0.42, 0.52, 0.40, 0.46 }, 0.60),
                Ring(4, 0.78, new[] { 0.17, 0.14, 0.18, 0.15 }, 1.30));
            var is_ = Circles(new[] { new[] { 0.0, 0.0, 0.40 } },
                Ring(4, 0.35, new[] { 0.30, 0.26, 0.31, 0.27 }, 0.9));
            // Only the outer circles are deepened. For example, a lobe of radius 0.50 centred 0.50
            // out becomes radius 0.40 centred 0.54 out; the core stays as it is.
            cs = Deepen(cs, scallop);
            return new PresForm {
                Outline = Envelope(cs, 110, wob, 21),
                Inner = Envelope(is_, 80, wob, 23),
                Clusters = new[] { new[] { -0.30, 0.25, 0.19 }, new[] { 0.35, 0.20, 0.17 }, new[] { 0.05, -0.38, 0.20 }, new[] { 0.40, -0.30, 0.14 } },
                Dense = true,
                // A shrub draws branch-free, with a centre dot.
                Branches = new List<PresBranch>(),
                HalfHatch = false,
                DotCentre = true
            };
        }

        private static PresForm Rosette()
        {
            var leaves = new List<PresLeaf>();
            // Three whorls: 11 leaves of length 1.0, 9 of 0.74 and 7 of 0.46, each narrower than
            // the last.
            var w = new[] { new[] { 11.0, 1.0, 0.19, 0.0 }, new[] { 9.0, 0.74, 0.17, 0.28559933214452665 }, new[] { 7.0, 0.46, 0.14, 0.6487989505128275 } }; // count, length, width, phase per whorl
            for (int whorl = 0; whorl < 3; whorl++) {
                int count = (int)w[whorl][0]; var len = w[whorl][1]; var wid = w[whorl][2]; var ph = w[whorl][3];
                for (int i = 0; i < count; i++) {
                    var th = ph + i / (double)count * Math.PI * 2;
                    var ct = Math.Cos(th); var st = Math.Sin(th);
                    var left = new List<Pt>(); var right = new List<Pt>();
                    for (int j = 0; j <= 14; j++) {
                        var s = j / 14.0;
                        // Leaves start 0.04 from the centre so their bases do not all meet in one
                        // point.
                        var rr = 0.04 + s * (len - 0.04);
                        // Half-width widens from the base to 28% of the leaf,
                        // then tapers linearly to the tip.
                        var half = wid / 2 * (s < 0.28 ? 0.55 + 1.6 * s : (1 - s) / 0.72);
                        // The edge points are offset along the leaf's normal (−sin, cos) by half
                        // either way.
                        left.Add(new Pt(rr * ct - st * half, rr * st + ct * half));
                        right.Add(new Pt(rr * ct + st * half, rr * st - ct * half));
                    }
                    // The blade polygon runs out along one edge and back along the other, 30
                    // points in all.
                    right.Reverse(); left.AddRange(right);
                    leaves.Add(new PresLeaf {
                        Blade = left.ToArray(), Whorl = whorl,
                        // A vein running the leaf's length.
                        Mid = new[] { new Pt(0.06 * ct, 0.06 * st), new Pt(len * 0.96 * ct, len * 0.96 * st) },
                        // The spine tipping each leaf (a dash past the tip).
                        Spine = new[] { new Pt(len * ct, len * st), new Pt((len + 0.05) * ct, (len + 0.05) * st) }
                    });
                }
            }
            // The spine of a full-length leaf reaches radius 1.05, just beyond this unit-circle
            // outline.
            return new PresForm { Leaves = leaves, HalfHatch = false, Dense = false, DotCentre = true,
                Outline = Envelope(new[] { new[] { 0.0, 0.0, 1.0 } }, 48, 0, 1) };
        }

        private static PresForm Clump(double wob)
        {
            // The draw order matters here too: 64 strands take four draws each before the 17 culm
            // sizes are drawn.
            var rnd = Rng(41);
            var cs = Circles(new[] { new[] { 0.0, 0.0, 0.62 } },
                Ring(22, 0.80, new[] { 0.14, 0.12, 0.15, 0.11 }, 0.10));
            var strands = new List<Pt[]>();
            for (int i = 0; i < 64; i++) {
                var a0 = i / 64.0 * Math.PI * 2 + (rnd() - 0.5) * 0.20;
                // Strands start on a ring between 0.45 and 0.60 and end between 0.82 and 0.96.
                // Each turns linearly by up to ±0.125 rad.
                var start = 0.45 + rnd() * 0.15;
                var tip = 0.82 + rnd() * 0.14;
                var vob = (rnd() - 0.5) * 0.25;
                var pl = new Pt[7];
                for (int j = 0; j <= 6; j++) {
                    var u = j / 6.0;
                    var r = start + (tip - start) * u;
                    var a = a0 + vob * u;
                    pl[j] = new Pt(r * Math.Cos(a), r * Math.Sin(a));
                }
                strands.Add(pl);
            }
            // 17 small culm dots placed on the golden angle, so the set sits
            // identical every draw.
            const int nC = 17;
            var cl = new double[nC][];
            for (int i = 0; i < nC; i++) {
                // The square-root radius spaces the dots evenly by area: i = 0 sits at
                // 0.4·sqrt(0.5/17) ≈ 0.069 and i = 16 at about 0.389.
                var r = 0.4 * Math.Sqrt((i + 0.5) / nC);
                var a = i * 2.39996;
                // Dot radii fall in [0.045, 0.063). Positions are fixed, but the sizes depend on
                // the generator's state after the strands.
                var rr = 0.045 + rnd() * 0.018;
                cl[i] = new[] { r * Math.Cos(a), r * Math.Sin(a), rr };
            }
            return new PresForm {
                Outline = Envelope(cs, 220, wob, 37), Strands = strands,
                Culms = cl,
                Branches = new List<PresBranch>(),       // strands ARE the figure
                HalfHatch = false, NoCentre = true, Dense = false
            };
        }

        // The waterlily: six notched pads from PadSpec and one flower.
        private static PresForm Floating(double wob)
        {
            // Pad wobble is 1.5 times the clamped form wobble, so at most 0.15.
            var padWob = wob * 1.5;
            double sc = 1.0;
            var pads = new List<PresPad>();
            foreach (var s in PadSpec)
                pads.Add(Pad(s[0], s[1], s[2], s[3], (int)s[4], padWob));
            // Shrink the pads so their whole outline stays within radius 1.
            double ext = 0;
            foreach (var pad in pads)
                foreach (var p in pad.Outline) ext = Math.Max(ext, Math.Sqrt(p.X * p.X + p.Y * p.Y));
            // Every pad is rebuilt with position and radius scaled by 1/ext, keeping the notch
            // angle and seed. The jitter is proportional to R, so the rebuilt pads reach exactly
            // radius 1.
            if (ext > 1) {
                sc = 1 / ext;
                pads.Clear();
                foreach (var sp in PadSpec)
                    pads.Add(Pad(sp[0] * sc, sp[1] * sc, sp[2] * sc, sp[3], (int)sp[4], padWob));
            }
            // The form's outline is traced from plain pad circles without jitter, so pad wobble
            // and notches do not show in it.
            var extent = new double[pads.Count][];
            for (int i = 0; i < pads.Count; i++)
                extent[i] = new[] { pads[i].X, pads[i].Y, pads[i].R };
            return new PresForm {
                Pads = pads,
                Flower = new[] { 0.44 * sc, 0.3 * sc, 0.16 * sc },
                Outline = Envelope(extent, 120, 0, 1),
                Branches = new List<PresBranch>(),
                HalfHatch = false,
                NoCentre = true,
                Dense = false
            };
        }

        // One lily pad: a wobbly circle with a notch at angle `na`, five veins
        // and a shade crescent from a shifted copy of the outline.
        private static PresPad Pad(double x, double y, double R, double na, int seed, double wob)
        {
            // Each pad has its own seed, so its wobble is repeatable and independent of the other
            // pads.
            var rnd = Rng(seed);
            var ctrl = new double[7];
            // Seven control values for six spans along the arc. The first and last need not match,
            // because the notch separates the arc's two ends.
            for (int i = 0; i <= 6; i++) ctrl[i] = (rnd() - 0.5) * 2 * wob;
            // 65 points along the arc plus the pad centre as the 66th, so the closed polygon has a
            // wedge cut out at the notch.
            var outline = new Pt[66];
            for (int j = 0; j <= 64; j++) {
                var u = j / 64.0;
                // The arc runs from na + PadNotch to na + 2π − PadNotch, leaving a 0.32 rad gap
                // centred on na.
                var a = na + PadNotch + u * (Math.PI * 2 - 2 * PadNotch);
                var t = u * 6;
                // ix is capped at 5, so the last point (t = 6) still blends ctrl[5] into ctrl[6]
                // with fr = 1 instead of indexing past the array.
                var ix = Math.Min(5, (int)Math.Floor(t));
                var fr = t - ix;
                var su = (1 - Math.Cos(fr * Math.PI)) / 2;
                var r = R * (1 + ctrl[ix] * (1 - su) + ctrl[ix + 1] * su);
                outline[j] = new Pt(x + r * Math.Cos(a), y + r * Math.Sin(a));
            }
            outline[65] = new Pt(x, y);
            var pad = new PresPad { X = x, Y = y, R = R, Notch = na, Outline = outline };
            for (int v = 0; v < 5; v++) {
                // Five veins sit at the centres of five equal slices of the arc and reach 74% of
                // the radius.
                var a = na + PadNotch + (v + 0.5) / 5.0 * (Math.PI * 2 - 2 * PadNotch);
                pad.Veins.Add(new[] { new Pt(x, y), new Pt(x + 0.74 * R * Math.Cos(a), y + 0.74 * R * Math.Sin(a)) });
            }
            // The shadow angle from PresLayers is used as radians by Cos and Sin.
            var dir = PresLayers.ShadowDir("PM");
            var dx = 0.32 * R * Math.Cos(dir);
            var dy = 0.32 * R * Math.Sin(dir);
            // The shifted copy is the outline shrunk to 96% about the pad centre and moved 0.32R
            // along the shadow direction.
            var shifted = new Pt[outline.Length];
            for (int i = 0; i < outline.Length; i++)
                shifted[i] = new Pt(x + (outline[i].X - x) * 0.96 + dx, y + (outline[i].Y - y) * 0.96 + dy);
            // Shade holds the polygons Intersect returns, which is an empty list when every
            // attempt fails.
            pad.Shade = Intersect(outline, shifted);
            return pad;
        }

        public static Pt[] GapOutline(double[] g)
        {
            // A ball plus three satellites around it, offset to the gap's
            // centre: an irregular gap in the outline.
            double gx = g[0], gy = g[1], R = g[2];
            // g[3] serves both as the satellites' phase in radians and as Envelope's seed; a value
            // of zero or below makes Envelope use seed 7.
            var hm = (int)g[3];
            const int gn = 3; double sd = 0.5;
            var sc = Circles(new[] { new[] { 0.0, 0.0, R } }, Ring(gn, R * sd, new[] { R * 0.6, R * 0.5, R * 0.55 }, hm));
            var env = Envelope(sc, 36, 0.03, hm);
            for (int i = 0; i < env.Length; i++) env[i] = new Pt(env[i].X + gx, env[i].Y + gy);
            return env;
        }

        // Intersection of two closed polygons; on a degenerate (tangent)
        // contact the second polygon is nudged slightly and retried.
        public static List<Pt[]> Intersect(Pt[] a, Pt[] b)
        {
            // Null arguments or polygons with fewer than three points yield an empty list rather
            // than an exception.
            if (a == null || b == null || a.Length < 3 || b.Length < 3)
                return new List<Pt[]>();

            // Attempt 0 uses b as given. Attempts 1 to 3 shift every vertex of b by (1.3e-7·k,
            // 0.7e-7·k) to move crossings off vertices. An empty list after all four can mean
            // either no overlap or no usable result.
            for (int attempt = 0; attempt <= 3; attempt++) {
                Pt[] b2 = b;
                if (attempt > 0) {
                    double j = 1e-7 * attempt;
                    b2 = new Pt[b.Length];
                    for (int i = 0; i < b.Length; i++)
                        b2[i] = new Pt(b[i].X + j * 1.3, b[i].Y + j * 0.7);
                }
                if (TryIntersect(a, b2, out var res))
                    return res;
            }
            return new List<Pt[]>();
        }

        /// <summary>
        /// Alpha is the crossing's parameter along its own polygon's edge. Neighbour links the twin
        /// vertex on the other polygon's chain. Entry is set by MarkEntries, and Visited is set
        /// during the walk.
        /// </summary>
        private sealed class GhVertex {
            public double X, Y, Alpha;
            public GhVertex Next, Prev, Neighbour;
            public bool Inter, Entry, Visited;
        }

        // Single attempt of a Greiner–Hormann style intersection.
        private static bool TryIntersect(Pt[] a, Pt[] b, out List<Pt[]> result)
        {
            result = new List<Pt[]>();

            // 1) Find every proper edge/edge crossing. A tangent contact (a
            //    crossing at a segment endpoint) makes the caller retry.
            var crossings = new List<GhVertex>[a.Length];
            var bCrossings = new List<GhVertex>[b.Length];
            for (int i = 0; i < a.Length; i++)
                crossings[i] = new List<GhVertex>();
            for (int j = 0; j < b.Length; j++)
                bCrossings[j] = new List<GhVertex>();

            int crossCount = 0;
            for (int i = 0; i < a.Length; i++) {
                var a1 = a[i];
                var a2 = a[(i + 1) % a.Length];
                double rX = a2.X - a1.X;
                double rY = a2.Y - a1.Y;
                for (int j = 0; j < b.Length; j++) {
                    var b1 = b[j];
                    var b2 = b[(j + 1) % b.Length];
                    double sX = b2.X - b1.X;
                    double sY = b2.Y - b1.Y;
                    // The parallel test is relative to the product of both edge lengths, so it
                    // behaves the same at any scale.
                    double cross = rX * sY - rY * sX;
                    if (Math.Abs(cross) <= 1e-12 * Math.Sqrt((rX * rX + rY * rY) * (sX * sX + sY * sY)))
                        continue; // parallel / collinear / degenerate — ignore
                    double qpX = b1.X - a1.X;
                    double qpY = b1.Y - a1.Y;
                    // alpha is the fraction along a's edge and beta the fraction along b's edge.
                    // For a = (0,0)–(2,0) and b = (1,−1)–(1,1), cross = 4 and qp = (1, −1), giving
                    // alpha = beta = 0.5 at (1, 0).
                    double alpha = (qpX * sY - qpY * sX) / cross;
                    double beta = (qpX * rY - qpY * rX) / cross;
                    const double segEps = 1e-10;
                    if (alpha < -segEps || alpha > 1 + segEps
                        || beta < -segEps || beta > 1 + segEps)
                        continue; // outside one of the two segments
                    // A crossing within 1e-10 of either segment's end would be counted on two
                    // edges or touch a vertex. The whole attempt is dropped so that Intersect can
                    // retry with a nudge.
                    bool aTan = alpha < segEps || alpha > 1 - segEps;
                    bool bTan = beta < segEps || beta > 1 - segEps;
                    if (aTan || bTan)
                        return false; // tangent contact — let the caller fall back
                    // Each crossing becomes two linked vertices, one for each polygon's chain, at
                    // the same point.
                    var v = new GhVertex {
                        X = a1.X + alpha * rX,
                        Y = a1.Y + alpha * rY,
                        Alpha = alpha,
                        Inter = true
                    };
                    var other = new GhVertex {
                        X = v.X, Y = v.Y, Alpha = beta, Inter = true
                    };
                    v.Neighbour = other;
                    other.Neighbour = v;
                    crossings[i].Add(v);
                    bCrossings[j].Add(other);
                    crossCount++;
                }
            }

            // Closed polygons that truly cross do so an even number of times, so an odd count
            // fails the attempt.
            if ((crossCount & 1) == 1)
                return false; // odd crossing count — degenerate/ambiguous, bail

            // 2) No crossings at all: the polygons are nested or disjoint.
            if (crossCount == 0) {
                // Without crossings, the one whose first vertex lies inside the other is the
                // overlap. If neither does, the polygons are disjoint and the attempt succeeds
                // with an empty result.
                if (InPoly(a[0], b))
                    result.Add((Pt[])a.Clone());
                else if (InPoly(b[0], a))
                    result.Add((Pt[])b.Clone());
                return true;
            }

            // 3) Build both augmented vertex chains and mark entry/exit.
            var aChain = Chain(a, crossings);
            var bChain = Chain(b, bCrossings);

            // Entry flags for a's crossings are judged against b, and those for b's crossings
            // against a.
            MarkEntries(aChain, b);
            MarkEntries(bChain, a);

            // 4) Walk the two interleaved chains from each unvisited crossing,
            //    switching chains at every crossing, with a step budget.
            var graphicsOps = result;
            // The budget grows with the input size. Running out returns false, so Intersect
            // retries instead of reporting a partial shape.
            int budget = 4 * (a.Length + b.Length + 2 * crossCount) + 16;
            var head = aChain;
            // Every crossing on a's chain can start a new output polygon. Crossings already
            // visited from an earlier walk are skipped.
            do {
                if (head.Inter && !head.Visited) {
                    var poly = new List<Pt> { new Pt(head.X, head.Y) };
                    var cur = head;
                    do {
                        cur.Visited = true;
                        cur.Neighbour.Visited = true;
                        bool entry = cur.Entry;
                        do {
                            // After an entry crossing the walk goes forward; after an exit it goes
                            // backward. It stops at the next crossing.
                            cur = entry ? cur.Next : cur.Prev;
                            poly.Add(new Pt(cur.X, cur.Y));
                            if (--budget < 0)
                                return false; // runaway — treat as intractable, not "no overlap"
                        } while (!cur.Inter);
                        // At each crossing the walk jumps to the twin on the other chain. The
                        // polygon closes when it reaches a crossing already visited.
                        cur = cur.Neighbour;
                    } while (!cur.Visited);

                    // Drop repeated vertices along the walk and a closing
                    // point equal to the first.
                    const double dedupEps = 1e-9;
                    // Consecutive points within 1e-9 of each other in summed X and Y distance are
                    // merged.
                    var deduped = new List<Pt>();
                    foreach (var v in poly) {
                        if (deduped.Count == 0
                            || Math.Abs(v.X - deduped[deduped.Count - 1].X)
                               + Math.Abs(v.Y - deduped[deduped.Count - 1].Y) > dedupEps)
                            deduped.Add(v);
                    }
                    // The walk ends on its starting crossing, so trailing copies of the first
                    // point are removed.
                    while (deduped.Count > 1
                           && Math.Abs(deduped[0].X - deduped[deduped.Count - 1].X)
                              + Math.Abs(deduped[0].Y - deduped[deduped.Count - 1].Y) <= dedupEps)
                        deduped.RemoveAt(deduped.Count - 1);
                    // Fragments with fewer than three distinct points are discarded.
                    if (deduped.Count >= 3)
                        graphicsOps.Add(deduped.ToArray());
                }
                head = head.Next;
            } while (head != aChain);

            return true;
        }

        // A polygon's own vertices with its crossings interleaved by Alpha,
        // linked into a closed ring.
        private static GhVertex Chain(Pt[] p, List<GhVertex>[] crossings)
        {
            // The chain is built as a doubly linked ring: Append links each vertex after the last
            // one, and the ring is closed afterwards.
            GhVertex first = null, last = null;
            void Append(GhVertex v)
            {
                if (first == null) first = v;
                else { last.Next = v; v.Prev = last; }
                last = v;
            }
            for (int i = 0; i < p.Length; i++) {
                Append(new GhVertex { X = p[i].X, Y = p[i].Y });
                // Sorting by Alpha puts an edge's crossings in order from its start to its end. It
                // also reorders the caller's list in place.
                crossings[i].Sort((m, n) => m.Alpha.CompareTo(n.Alpha));
                foreach (var v in crossings[i])
                    Append(v);
            }
            // p always has at least three points here, so first and last are both set before the
            // ring is closed.
            last.Next = first;
            first.Prev = last;
            return first;
        }

        private static void MarkEntries(GhVertex head, Pt[] other)
        {
            // The chain's head is always an original polygon vertex, so its inside state is well
            // defined. Each crossing then toggles that state: a crossing reached from outside is
            // an entry.
            bool inside = InPoly(new Pt(head.X, head.Y), other);
            var cur = head;
            do {
                if (cur.Inter) {
                    cur.Entry = !inside;
                    inside = !inside;
                }
                cur = cur.Next;
            } while (cur != head);
        }

        public static bool InPoly(Pt p, Pt[] poly)
        {
            bool c = false;
            // An even-odd ray cast toward +X. The crossing test only divides when the edge's
            // endpoints lie on opposite sides of p.Y, so the denominator is never zero. Points
            // exactly on an edge may be counted either way.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++) {
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    c = !c;
            }
            return c;
        }

        public static double Area(Pt[] poly)
        {
            // Shoelace formula, absolute value.
            if (poly == null || poly.Length < 3) return 0;
            double area = 0;
            // For the unit square (0,0), (1,0), (1,1), (0,1) the terms sum to −2, giving an area
            // of 1.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                area += (poly[j].X + poly[i].X) * (poly[j].Y - poly[i].Y);
            return Math.Abs(area) / 2;
        }

        // A continuous row: two staggered lines of overlapping circles along
        // the length, hatched.
        private static PresForm Hedge(double wob, bool scallop)
        {
            // The hedge is elongated rather than unit-sized: its circles span roughly x = −1.75 to
            // 1.9.
            var cs = new List<double[]> { new[] { 0.0, 0.0, 0.5 } };
            // The 1e-9 slack keeps the last position, 1.35, despite rounding drift from repeated
            // addition, giving ten columns.
            for (double x = -1.35; x <= 1.35 + 1e-9; x += 0.3) {
                // The column index is recomputed from x by rounding, which is immune to that
                // drift, to pick the cycling radii.
                var i = (int)Math.Round((x + 1.35) / 0.3);
                cs.Add(new[] { x, 0.18, new[] { 0.40, 0.34, 0.42, 0.36 }[i % 4] });
                // The lower row is shifted half a step right, so the two rows interlock.
                cs.Add(new[] { x + 0.15, -0.18, new[] { 0.36, 0.42, 0.35, 0.40 }[i % 4] });
            }
            return new PresForm {
                Outline = Envelope(Deepen(cs.ToArray(), scallop), 220, wob, 31),
                Hatch = true,
                Clusters = new[] { new[] { -1.0, 0.1, 0.2 }, new[] { -0.35, -0.15, 0.22 }, new[] { 0.3, 0.12, 0.2 }, new[] { 0.95, -0.1, 0.21 } },
                Dense = true
            };
        }

        // A rectangular patch of staggered leaflet circles.
        private static PresForm Groundcover()
        {
            var leaflets = new List<double[]>();
            int row = 0;
            // Five rows, at y = −0.55, −0.29, −0.03, 0.23 and 0.49; the 1e-9 slack guards against
            // rounding drift.
            for (double y = -0.55; y <= 0.55 + 1e-9; y += 0.26, row++) {
                // Odd rows start 0.15 further right, giving seven staggered leaflets per row.
                for (double x = -1.0 + (row % 2 == 1 ? 0.15 : 0.0); x <= 1.0 + 1e-9; x += 0.3) {
                    // The radius is 0.11, 0.13 or 0.15. Adding 3 and taking mod 3 again turns C#'s
                    // negative remainders positive: row 0 at x = −1.0 gives −10 % 3 = −1, then 2,
                    // so the radius is 0.15.
                    var r = 0.11 + ((row * 7 + (int)Math.Round(x * 10)) % 3 + 3) % 3 * 0.02;
                    leaflets.Add(new[] { x, y, r });
                }
            }
            // The outline is the same rectangle as Patch, so wobble has no effect on groundcover.
            return new PresForm {
                Leaflets = leaflets.ToArray(),
                Patch = new[] { -1.15, -0.7, 1.15, 0.7 },
                Dense = true,
                Outline = new[] { new Pt(-1.15, -0.7), new Pt(1.15, -0.7), new Pt(1.15, 0.7), new Pt(-1.15, 0.7) }
            };
        }

        // A loose crown with three curling tendrils reaching out past the rim.
        private static PresForm Climber(double wob, bool scallop)
        {
            var cs = Circles(new[] { new[] { 0.0, 0.0, 0.42 } },
                Ring(5, 0.55, new[] { 0.42, 0.34, 0.46, 0.30, 0.40 }, 0.20),
                Ring(3, 0.82, new[] { 0.14, 0.12, 0.15 }, 1.20));
            var tendrils = new List<Pt[]>();
            foreach (var a in new[] { 0.5141592653589793, 2.838937829015426, 4.723893421169302 }) {
                // Each tendril runs straight from radius 0.6 to radius 0.88, then curls.
                var tx = 0.88 * Math.Cos(a);
                var ty = 0.88 * Math.Sin(a);
                // The curl has 1.4 turns growing from radius 0.02 to 0.14. It is sampled 41 times
                // and rotated to the tendril's angle, so its tip can reach past radius 1.
                var curl = Spiral(1.4, 0.02, 0.14, 40);
                var pts = new List<Pt> { new Pt(0.6 * Math.Cos(a), 0.6 * Math.Sin(a)), new Pt(tx, ty) };
                foreach (var p in curl)
                    pts.Add(new Pt(tx + p.X * Math.Cos(a) - p.Y * Math.Sin(a), ty + p.X * Math.Sin(a) + p.Y * Math.Cos(a)));
                tendrils.Add(pts.ToArray());
            }
            var is_ = Circles(new[] { new[] { 0.0, 0.0, 0.30 } },
                Ring(4, 0.30, new[] { 0.24, 0.20, 0.26, 0.22 }, 0.5));
            return new PresForm {
                Outline = Envelope(cs, 120, wob, 41),
                Inner = Envelope(is_, 80, wob, 43),
                Clusters = new[] { new[] { -0.25, 0.30, 0.18 }, new[] { 0.38, 0.05, PadNotch }, new[] { -0.10, -0.35, 0.17 } },
                Tendrils = tendrils,
                Dense = false
            };
        }
    }
}
