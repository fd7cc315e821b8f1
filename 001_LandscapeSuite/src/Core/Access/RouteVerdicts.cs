using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// The verdicts of one walk of one group of routes. Every rule here reads the path the walk already found, so nothing walks the geometry again.
    /// </summary>
    public static class RouteVerdicts
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The slope as the site and the rows write it: 1 in 20, and 1 in 10 and up as a whole number.</summary>
        public static string Slope(double n)
        {
            // Ratios of 10 and up are rounded to whole numbers and those under 10 keep one
            // decimal: 20.4 gives "1:20", 8.25 gives "1:8.3".
            return "1:" + n.ToString(n >= 10 ? "0" : "0.#", Inv);
        }

        /// <summary>
        /// Judge one walk's path against the site, the rules and the cached widths. Adds its verdicts to rt.Points and fills the walk's least width.
        /// </summary>
        public static void Judge(AccessRoute rt, RouteGraph g, RouteRules r, Func<double, string> len, Dictionary<long, double> widths, Dictionary<string, PlantGap> unknown)
        {
            // A walk with no path found or an empty path gets no verdicts and its least width
            // stays NaN.
            if (rt == null || !rt.Found || rt.Path.Count == 0) return;
            var s = g.Site;
            var path = rt.Path;

            if (rt.LengthMm > r.WalkMax)
                rt.Points.Add(new RoutePoint
                {
                    Kind = RoutePoint.Length,
                    Sev = 1,
                    Act = "move",
                    At = path[0],
                    HasAt = true,
                    Text = "the walk is " + len(rt.LengthMm) + ", longer than the profile's longest walk " + len(r.WalkMax) + " — an accessible bay nearer " + rt.DoorName + " shortens it",
                });

            // Widths runs first, before the later checks, and fills the least width on the route.
            Widths(rt, g, r, len, widths);
            Kerbs(rt, g, r, len);
            Steps(rt, g);
            Slopes(rt, g, r, len);
            Plants(rt, g, r, len, unknown);
        }

        /// <summary>
        /// The least clear width along the walk, measured perpendicular to the walk to each side, stepped one grid cell of chainage at a time and
        /// cached by cell and direction. Under the least clear width it is a fail, under the path width an alert, and a narrow stretch longer than the
        /// profile's passing interval is an alert too.
        /// </summary>
        static void Widths(AccessRoute rt, RouteGraph g, RouteRules r, Func<double, string> len, Dictionary<long, double> cache)
        {
            double total = rt.LengthMm, step = g.Cell, minSeen = double.MaxValue;
            var minAt = default(LayPt);
            double gap = 0, gapMax = 0;
            var gapStart = default(LayPt);
            var gapAt = default(LayPt);
            // Rays look only as far as the wider of the passing width and the path width, so a
            // width beyond that reads as that limit and never as an open field.
            double look = Math.Max(r.PassW, r.W);
            // Starts and stops half a path width in from each end (or at mid-walk on a walk
            // shorter than one path width), so the bay and door ends are not read as narrow.
            double from = Math.Min(r.W / 2, total / 2), to = total - from;
            for (double ch = from; ch <= to + 1e-6; ch += step)
            {
                LayPt dir;
                LayPt at = RouteGeom.At(rt.Path, Math.Min(ch, total), out dir);
                // A sample on a blocked cell breaks any narrow stretch being counted, so a gap
                // never spans it.
                if (!g.Free(at)) { gap = 0; continue; }
                int cell = g.CellOf(at);
                // Quantises the walk's heading into four direction buckets of 45°, folding
                // opposite headings together; e.g. a heading of 0 and one of π give (π/(π/4)) = 4
                // → 0 and (2π/(π/4)) = 8 → 0, so both share a cached width.
                int bucket = (int)Math.Round((Math.Atan2(dir.Y, dir.X) + Math.PI) / (Math.PI / 4)) % 4;
                // Four buckets per cell, so cell 10 heading bucket 3 keys as 43; each cell and
                // direction is measured only once across every walk that shares this cache.
                long key = (long)cell * 4 + bucket;
                double w;
                if (!cache.TryGetValue(key, out w))
                {
                    var n = new LayPt(-dir.Y, dir.X);
                    w = g.Ray(at, n, look) + g.Ray(at, n * -1, look);
                    cache[key] = w;
                }
                if (w < minSeen) { minSeen = w; minAt = at; }
                // Half a millimetre of tolerance keeps a width equal to the passing width from
                // counting as narrow through rounding.
                if (w < r.PassW - 0.5)
                {
                    if (gap == 0) gapStart = at;
                    // A narrow stretch grows by one cell of chainage per sample, so its length is
                    // a whole number of cells.
                    gap += step;
                    if (gap > gapMax) { gapMax = gap; gapAt = gapStart; }
                }
                else gap = 0;
            }
            // No sample landed on a free cell, so the least width stays NaN and no width verdict
            // is given.
            if (minSeen == double.MaxValue) return;
            rt.MinWidthMm = minSeen;
            rt.MinWidthAt = minAt;
            if (minSeen < r.Least - 0.5)
                rt.Points.Add(new RoutePoint { Kind = RoutePoint.Width, Sev = 0, At = minAt, HasAt = true, Text = "the walk narrows to " + len(minSeen) + ", under the least clear width " + len(r.Least) });
            else if (minSeen < r.W - 0.5)
                rt.Points.Add(new RoutePoint { Kind = RoutePoint.Width, Sev = 1, At = minAt, HasAt = true, Text = "the walk narrows to " + len(minSeen) + ", under the path width " + len(r.W) });
            if (gapMax > r.PassEvery)
                rt.Points.Add(new RoutePoint { Kind = RoutePoint.Passing, Sev = 1, At = gapAt, HasAt = true, Text = len(gapMax) + " of the walk is under " + len(r.PassW) + " wide with no passing place (the profile asks one every " + len(r.PassEvery) + ")" });
        }

        /// <summary>
        /// Kerbs the walk crosses with no cut: a known upstand above the lip is a fail, a kerb with no level reading is an info note. The same kerb
        /// crossed again within a path width of an earlier crossing is said once.
        /// </summary>
        static void Kerbs(AccessRoute rt, RouteGraph g, RouteRules r, Func<double, string> len)
        {
            var vee = g.LineCells();
            var done = new List<KeyValuePair<int, LayPt>>();
            for (int i = 0; i + 1 < rt.Cells.Count; i++)
            {
                int a = rt.Cells[i], b = rt.Cells[i + 1];
                // Only cell pairs that touch a line cell can cross a kerb, which skips the kerb
                // test for most of the walk.
                if (!vee[a] && !vee[b]) continue;
                foreach (var hit in g.KerbsCrossed(g.Centre(a), g.Centre(b)))
                {
                    if (hit.InCut) continue;
                    var k = g.Site.Kerbs[hit.Kerb];
                    // A kerb with a known upstand at or under the lip height is passable and gives
                    // no verdict.
                    if (k.Known && k.UpstandMm <= r.Lip) continue;
                    // A kerb crossed again closer than a path width to an earlier crossing of the
                    // same kerb is the same crossing seen from a neighbouring cell pair.
                    if (done.Any(x => x.Key == hit.Kerb && (x.Value - hit.At).Length < r.W)) continue;
                    done.Add(new KeyValuePair<int, LayPt>(hit.Kerb, hit.At));
                    string name = string.IsNullOrEmpty(k.Name) ? "a kerb" : k.Name;
                    if (k.Known)
                        rt.Points.Add(new RoutePoint { Kind = RoutePoint.Kerb, Sev = 0, Act = "kerbcut", At = hit.At, HasAt = true, Text = "it crosses " + name + " with no kerb cut (" + k.Words + (double.IsNaN(k.UpstandMm) ? "" : ": " + len(k.UpstandMm) + " up") + ")" });
                    else
                        rt.Points.Add(new RoutePoint { Kind = RoutePoint.Kerb, Sev = 2, Act = "show", At = hit.At, HasAt = true, Text = "it crosses " + name + " where no level is known (no level label beside it): not judged" });
                }
            }
        }

        /// <summary>A walk over step cells is a fail at the first step it meets, naming the step areas it goes over.</summary>
        static void Steps(AccessRoute rt, RouteGraph g)
        {
            var said = new List<string>();
            var at = default(LayPt);
            bool first = false;
            foreach (int c in rt.Cells)
            {
                if (!g.IsSteps(c)) continue;
                var p = g.Centre(c);
                // The verdict is placed at the first step cell the walk meets, in walk order.
                if (!first) { at = p; first = true; }
                foreach (var a in g.Site.Areas)
                    if (a.Kind == "steps" && !said.Contains(a.Name) && a.Loops.Any(l => RouteGeom.Inside(p, l)))
                        said.Add(a.Name);
            }
            if (!first) return;
            // Step areas with empty names are dropped from the list; if none are left, the text
            // falls back to "steps".
            rt.Points.Add(new RoutePoint { Kind = RoutePoint.Steps, Sev = 0, At = at, HasAt = true, Text = "no step-free way: it goes over " + (said.Count == 0 ? "steps" : string.Join(", ", said.Where(n => n.Length > 0).DefaultIfEmpty("steps"))) });
        }

        /// <summary>
        /// Slope along the walk, from the level labels beside it: every consecutive pair of labels along the walk is a segment, and a fall steeper than
        /// the profile's gentle path is a fail. Ramps the walk goes up are noted once and left to their own rows.
        /// </summary>
        static void Slopes(AccessRoute rt, RouteGraph g, RouteRules r, Func<double, string> len)
        {
            var icons = new List<OnRoute>();
            foreach (var l in g.Site.Levels)
            {
                double across;
                double ch = RouteGeom.Chainage(l.At, rt.Path, out across);
                // A label counts as beside the walk within half a path width plus three times its
                // text height (at least 3 mm), so larger labels may sit further off.
                if (across <= r.W / 2 + 3 * Math.Max(l.HeightMm, 1))
                    icons.Add(new OnRoute { Ch = ch, L = l });
            }
            icons = icons.OrderBy(x => x.Ch).ToList();
            var ramps = g.Site.Areas.Where(a => a.Kind == "ramp").ToList();
            var said = new HashSet<string>(StringComparer.Ordinal);
            foreach (var ramp in ramps)
            {
                bool on = false;
                foreach (var s in Samples(rt.Path, g.Cell))
                    if (ramp.Loops.Any(l => RouteGeom.Inside(s, l))) { on = true; break; }
                if (on && said.Add(ramp.Name))
                    rt.Points.Add(new RoutePoint { Kind = RoutePoint.Info, Sev = 2, Text = "it goes up " + (string.IsNullOrEmpty(ramp.Name) ? "a ramp" : ramp.Name) + (ramp.SlopeN > 0 ? " at " + Slope(ramp.SlopeN) : "") + " (the ramp's own rows judge it)" });
            }
            // Ramp notes are added before this check, so a route with fewer than two labels still
            // names the ramps it goes up.
            if (icons.Count < 2)
            {
                rt.Points.Add(new RoutePoint { Kind = RoutePoint.Info, Sev = 2, Text = "slope not known on this route (" + (icons.Count == 0 ? "no level label" : "one level label") + " along it)" });
                return;
            }
            for (int i = 0; i + 1 < icons.Count; i++)
            {
                var a = icons[i];
                var b = icons[i + 1];
                double run = b.Ch - a.Ch;                                 // chainage, so a bend between two labels counts as its full length
                double drop = Math.Abs(b.L.Mm - a.L.Mm);
                // Pairs closer than one cell apart or with less than half a millimetre of fall are
                // skipped, since their ratio would come from noise.
                if (run < g.Cell || drop < 0.5) continue;
                LayPt dir;
                var mid = RouteGeom.At(rt.Path, (a.Ch + b.Ch) / 2, out dir);
                // A fall whose midpoint is in a kerb cut is left out.
                if (g.InCut(mid)) continue;
                if (ramps.Any(x => x.Loops.Any(l => RouteGeom.Inside(mid, l)))) continue;   // a ramp's own rows judge its slope
                // Run over drop, so 6000 mm over 300 mm gives 20, written 1:20; a smaller number
                // is steeper.
                double ratio = run / drop;
                if (ratio >= r.Gentle - 1e-6) continue;                   // at or gentler than the profile's gentle path
                rt.Points.Add(new RoutePoint { Kind = RoutePoint.Slope, Sev = 0, At = mid, HasAt = true, Text = "it falls " + Slope(ratio) + " between " + a.L.Text.Trim() + " and " + b.L.Text.Trim() + " over " + len(run) + ", steeper than the profile's gentle path " + Slope(r.Gentle) + " (a ramp lays it)" });
            }
        }

        /// <summary>Points along the walk every step of chainage, both ends included.</summary>
        static IEnumerable<LayPt> Samples(List<LayPt> path, double step)
        {
            double total = RouteGeom.Length(path);
            for (double ch = 0; ch <= total + 1e-6; ch += step)
            {
                LayPt dir;
                yield return RouteGeom.At(path, Math.Min(ch, total), out dir);
            }
        }

        /// <summary>
        /// Thorny and low-crowned plants against the walk, measured to the crown's edge: a thorny plant closer than the profile's distance is an alert,
        /// a crown over the walk with too little clear stem is a fail. Each plant is said once per walk; plants whose thorn or clear-stem data is missing
        /// are collected in unknown.
        /// </summary>
        static void Plants(AccessRoute rt, RouteGraph g, RouteRules r, Func<double, string> len, Dictionary<string, PlantGap> unknown)
        {
            var path = rt.Path;
            // The path's bounding box, widened per plant, rules out far plants before the costlier
            // distance to the path.
            double minX = path.Min(p => p.X), maxX = path.Max(p => p.X), minY = path.Min(p => p.Y), maxY = path.Max(p => p.Y);
            double half = r.W / 2;
            var thornyOn = new HashSet<string>(StringComparer.Ordinal);
            var headOn = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in g.Site.Plants)
            {
                double crown = Math.Max(0, p.CrownMm / 2);
                if (p.At.X < minX - (crown + half + r.Thorny) || p.At.X > maxX + (crown + half + r.Thorny) ||
                    p.At.Y < minY - (crown + half + r.Thorny) || p.At.Y > maxY + (crown + half + r.Thorny)) continue;
                double dist = RouteGeom.DistToLine(p.At, path);
                // E.g. a plant 1500 mm from the centre line with a 1200 mm crown and a 1000 mm
                // path gives 1500 − 600 − 500 = 400 mm.
                double gap = dist - crown - half;                         // negative when the crown reaches onto the path
                // Only plants within the thorn distance are read at all, so the headroom test also
                // only sees plants that close.
                if (gap >= r.Thorny) continue;
                string name = string.IsNullOrEmpty(p.Name) ? "a plant" : p.Name;
                if (!p.Thorny.HasValue || !p.ClearStemMm.HasValue)
                {
                    // Plants with no item id are keyed by name, so unnamed plants share the single
                    // key "a plant".
                    var pk = string.IsNullOrEmpty(p.ItemId) ? name : p.ItemId;
                    PlantGap gg;
                    if (!unknown.TryGetValue(pk, out gg)) unknown[pk] = gg = new PlantGap { ItemId = p.ItemId, Name = name, At = p.At };
                    gg.Routes.Add(rt.Key);
                    // Seen holds place strings, so the same plant reached by several walks is
                    // counted once per place.
                    gg.Seen.Add(p.At.ToString());                          // one place on the plan, counted once
                    if (!p.Thorny.HasValue) gg.NoThorny = true;
                    if (!p.ClearStemMm.HasValue) gg.NoClearStem = true;
                }
                // Keyed by item id and name, so two plants of the same item and name are said once
                // per walk.
                if (p.Thorny == true && thornyOn.Add(p.ItemId + "|" + name))
                    rt.Points.Add(new RoutePoint { Kind = RoutePoint.Thorny, Sev = 1, Act = "show", At = p.At, HasAt = true, ItemId = p.ItemId, Text = name + " is thorny and " + (gap <= 0 ? "its crown reaches over the walk" : "its crown is " + len(gap) + " from the walk's edge") + " (the profile keeps thorny plants " + len(r.Thorny) + " away)" });
                // Headroom fails only when the path's centre line lies under the crown, not merely
                // its edge.
                if (p.ClearStemMm.HasValue && p.ClearStemMm.Value < r.Headroom && dist < crown && headOn.Add(p.ItemId + "|" + name))
                    rt.Points.Add(new RoutePoint { Kind = RoutePoint.Headroom, Sev = 0, Act = "card", At = p.At, HasAt = true, ItemId = p.ItemId, Text = name + "'s crown is over the walk with " + len(p.ClearStemMm.Value) + " of clear stem, under the profile's headroom " + len(r.Headroom) });
            }
        }

        sealed class OnRoute
        {
            public double Ch;
            public RouteSite.Level L;
        }
    }

    /// <summary>
    /// One verdict in a walk's list, with its place: Act names what a click does ("move", "card", "kerbcut", "show").
    /// </summary>
    public sealed class RoutePoint
    {
        public const string NoWay = "noway";
        public const string Width = "width";
        public const string Passing = "passing";
        public const string Length = "length";
        public const string Kerb = "kerb";
        public const string Steps = "steps";
        public const string Slope = "slope";
        public const string Thorny = "thorny";
        public const string Headroom = "headroom";
        public const string Info = "info";

        public string Kind = Info;
        public string Text = "";
        public string Act = "show";
        public string ItemId = "";    // the plant a thorny or headroom verdict was read from
        public int Sev = 2;           // 0 fail / 1 alert / 2 info
        public LayPt At;
        public bool HasAt;
    }

    /// <summary>One route from a bay to a door and the way it is judged.</summary>
    public sealed class AccessRoute
    {
        public string BayId = "", BayName = "";
        public string CarParkId = "", CarParkName = "";
        public string DoorId = "", DoorName = "";
        public bool Found;
        public double LengthMm;
        public List<LayPt> Path = new List<LayPt>();
        public double MinWidthMm = double.NaN;                                 // the least clear width along the walk; NaN until the walk has been measured
        public LayPt MinWidthAt;
        public List<RoutePoint> Points = new List<RoutePoint>();

        // the grid cells the walk runs through
        internal List<int> Cells = new List<int>();

        public string Name { get { return BayName + " → " + DoorName; } }
        /// <summary>
        /// Colons and tildes in the ids become underscores, so the tilde only ever separates the
        /// three parts.
        /// </summary>
        public string Key { get { return Safe(CarParkId) + "~" + Safe(BayId) + "~" + Safe(DoorId); } }
        static string Safe(string s) { return (s ?? "").Replace(":", "_").Replace("~", "_"); }
        /// <summary>
        /// With no verdicts Worst is 3, one above info, so an empty route ranks after any route
        /// with notes.
        /// </summary>
        public int Worst { get { return Points.Count == 0 ? 3 : Points.Min(p => p.Sev); } }
        /// <summary>
        /// Fails covers alerts as well as fails, since it takes a worst severity of 0 or 1.
        /// </summary>
        public bool Fails { get { return Worst <= 1; } }
    }

    /// <summary>One plant the walks cannot judge: where it is, and which of its thorn and clear-stem data is missing.</summary>
    public sealed class PlantGap
    {
        public string ItemId = "", Name = "";
        public LayPt At;
        internal HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);    // the places it was judged at
        public int Placed { get { return Seen.Count; } }
        public HashSet<string> Routes = new HashSet<string>(StringComparer.Ordinal);    // the walks it was judged on
        public bool NoThorny, NoClearStem;
    }

    /// <summary>One run: the routes and what the walk found on them.</summary>
    public sealed class RouteWalk
    {
        public List<AccessRoute> Routes = new List<AccessRoute>();
        public List<string> Said = new List<string>();
        public Dictionary<string, PlantGap> Unknown = new Dictionary<string, PlantGap>(StringComparer.Ordinal);
        public string NoGround = "";

        public int Failing { get { return Routes.Count(r => r.Fails); } }
        public long Ms;
        public long MsGrid, MsWalk, MsJudge;
        public double CellMm;
        public int Cells;
        public bool FromDoors;
    }
}
