using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// A.4 RouteRules — the weights the accessible-route test is run under. Read from the
    /// project's Code Profile (`walk_*`, plus the three route keys), with A.4.9's defaults for
    /// a missing key; every default is LISTED so the panel can say which numbers were assumed.
    /// </summary>
    public sealed class RouteRules
    {
        /// <summary>A.4.7 / A.11.1: defaults for the keys a Code Profile may not carry.</summary>
        public static readonly string[] Keys = { "route_walk_max", "route_headroom", "route_thorny" };
        /// <summary>
        /// Any key other than the three route keys gets 0.
        /// </summary>
        public static double Default(string key) => key switch
        {
            "route_walk_max" => 50000,
            "route_headroom" => 2000,
            "route_thorny" => 600,
            _ => 0,
        };

        /// <summary>
        /// These defaults stay in force when there is no profile. From replaces them key by key.
        /// </summary>
        public double W = 1500, Least = 1200, PassW = 1800, PassEvery = 50000,
            WalkMax = 50000, Gentle = 20, Headroom = 2000, Thorny = 600, Lip = 15;
        public List<string> Defaulted = new List<string>();
        public string ProfileName = "";

        /// <summary>
        /// `setting` is the project-settings lookup. It sits between the Code Profile and
        /// A.4.9's defaults: a key the profile carries wins, a project setting fills a key the
        /// profile lacks, and only then is the default taken.
        /// </summary>
        public static RouteRules From(CarParks.CarParkProfile p, Func<string, string> setting = null)
        {
            var r = new RouteRules();
            // With no profile, every default is kept, and that is recorded as one entry rather
            // than key by key.
            if (p == null) { r.Defaulted.Add("no Code Profile"); return r; }
            r.ProfileName = p.Name ?? "";
            r.W = Get(p, r, setting, r.W, "walk_w");
            r.Least = Get(p, r, setting, r.Least, "walk_least");
            r.PassW = Get(p, r, setting, r.PassW, "walk_pass_w");
            r.PassEvery = Get(p, r, setting, r.PassEvery, "walk_pass_every");
            r.Gentle = Get(p, r, setting, r.Gentle, "walk_gentle");
            // The three route keys fall back to Default(), not to the field values, so the named
            // table is the one source for them.
            r.WalkMax = Get(p, r, setting, Default("route_walk_max"), "route_walk_max");
            r.Headroom = Get(p, r, setting, Default("route_headroom"), "route_headroom");
            r.Thorny = Get(p, r, setting, Default("route_thorny"), "route_thorny");
            double lip = p["kc_lip"];
            // Lip is not taken from project settings and is not listed in Defaulted. It changes
            // only when the profile gives a positive value.
            if (lip > 0) r.Lip = lip;
            // Least is held no wider than the normal width.
            if (r.Least > r.W) r.Least = r.W;
            return r;
        }
        /// <summary>Code Profile first, then the project setting, then A.4.9's default WITH IT
        /// NAMED.</summary>
        private static double Get(CarParks.CarParkProfile p, RouteRules r, Func<string, string> setting, double dflt, string key)
        {
            double v = p[key];
            // A profile value of zero or less counts as missing and falls through to the next
            // source.
            if (v > 0) return v;
            if (setting != null)
                try
                {
                    // Project settings are looked up under the key with a "pj_cp_ov_" prefix. They
                    // are parsed in the invariant culture and must be positive.
                    if (double.TryParse(setting("pj_cp_ov_" + key) ?? "", System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double o) && o > 0) return o;
                }
                catch { }
            r.Defaulted.Add(key);
            return dflt;
        }

        /// <summary>Stable across runs for the receipt: the same numbers, whatever order they
        /// were read in.</summary>
        public string Key()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // "R" round-trips each double, so equal rules always give an equal key. The order is
            // fixed by this array.
            return string.Join("|", new double[] { W, Least, PassW, PassEvery, WalkMax, Gentle, Headroom, Thorny, Lip }
                .Select(v => v.ToString("R", inv)));
        }
    }

    /// <summary>
    /// A.4.1 — the site as the route test reads it from the drawing: walkable area shapes,
    /// blocks, kerbs, plants, spot levels, bays and doors.
    /// </summary>
    public sealed class RouteSite
    {
        public const string Paving = "paving", Steps = "steps", Ramp = "ramp", Cut = "cut";

        public List<Area> Areas = new List<Area>();
        /// <summary>Shapes in the way of the walk.</summary>
        public List<Shape> Blocks = new List<Shape>(), Walls = new List<Shape>(), Cuts = new List<Shape>();
        public List<Kerb> Kerbs = new List<Kerb>();
        public List<Plant> Plants = new List<Plant>();
        public List<Level> Levels = new List<Level>();
        public List<End> Bays = new List<End>(), Doors = new List<End>();
        /// <summary>The standard's NAME for every parking area on the drawing. The name only —
        /// this build carries nothing of the figures.</summary>
        public Dictionary<string, string> ParksWithAcc = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>A.4.8 — which access shapes each PARK already has drawn, so the next draw
        /// does the next missing shape and says what is still absent.</summary>
        public Dictionary<string, HashSet<string>> AccessDrawn =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        public List<string> Said = new List<string>();

        public sealed class Area
        {
            public string Kind = Paving, Name = "", Id = "";
            public double SlopeN;
            /// <summary>FIRST loop OUTER; any further loops are HOLES.</summary>
            public List<List<LayPt>> Loops = new List<List<LayPt>>();
        }
        public sealed class Shape
        {
            public string Name = "", Id = "";
            public List<LayPt> Pts = new List<LayPt>();
            public bool Closed;
        }
        public sealed class Kerb
        {
            public string Name = "", Handle = "";
            public List<LayPt> Pts = new List<LayPt>();
            /// <summary>Filled by ReadKerbLevels: the difference between the levels either
            /// side; NaN unless both sides carry a level.</summary>
            public double UpstandMm = double.NaN;
            public string Words = "";
            public bool Known;
        }
        public sealed class Plant
        {
            public LayPt At;
            public string ItemId = "", Name = "";
            /// <summary>Canopy ø (AG), mm.</summary>
            public double CrownMm;
            /// <summary>Thorny/prickly — nil when no record or not stated.</summary>
            public bool? Thorny;
            /// <summary>Clear stem (AB) for low plants; nil when shrub/grass/no record.</summary>
            public double? ClearStemMm;
        }
        public sealed class Level
        {
            public LayPt At;
            public double Mm;
            /// <summary>Its text height; a level reaches three times this far.</summary>
            public double HeightMm;
            public string Text = "";
        }
        /// <summary>A parking bay or a building door — an access END (A.4.4.2).</summary>
        public sealed class End
        {
            public string Id = "", Name = "", Owner = "", OwnerName = "";
            public LayPt At;
            public List<LayPt> Poly;
        }

        /// <summary>For each kerb, finds the nearest level on each side within reach; with a
        /// level on both sides the upstand is their difference.</summary>
        public void ReadKerbLevels()
        {
            foreach (var k in Kerbs)
            {
                if (k.Pts.Count < 2) continue;
                double bestIn = double.MaxValue, bestOut = double.MaxValue;
                Level inL = null, outL = null;
                foreach (var l in Levels)
                {
                    // A level is searched for up to three times its text height, with the height
                    // taken as at least 1 mm. For example, 2.5 mm text reaches 7.5 mm.
                    double reach = Math.Max(l.HeightMm, 1) * 3;
                    double d = RouteGeom.DistToLine(l.At, k.Pts, false, out int seg);
                    if (d > reach) continue;
                    // The sign of seg decides which side a level counts for. Each side keeps its
                    // own nearest level.
                    if (seg >= 0 ? d < bestIn : d < bestOut)
                    {
                        if (seg >= 0) { bestIn = d; inL = l; }
                        else { bestOut = d; outL = l; }
                    }
                }
                var lv = inL ?? outL;
                // A kerb with no level in reach keeps Known false and UpstandMm NaN.
                if (lv == null) continue;
                k.Known = true;
                if (inL != null && outL != null)
                {
                    // The upstand is the absolute difference, so it never says which side is
                    // higher.
                    k.UpstandMm = Math.Abs(inL.Mm - outL.Mm);
                    k.Words = inL.Text.Trim() + " and " + outL.Text.Trim() + " either side";
                }
                else k.Words = lv.Text.Trim() + " beside it";
            }
        }
    }
}
