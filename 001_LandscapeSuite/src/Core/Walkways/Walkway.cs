using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text;
using LandscapeSuite.Core.Access; using LandscapeSuite.Core.CarParks; using LandscapeSuite.Core.Lay;
namespace LandscapeSuite.Core.Walkways
{
    /// <summary>
    /// A walkway saved to the drawing, like a car-park zone: uniform window data you can take anywhere,
    /// plus one geometry — the only place its shape lives — carried by a handle on a single tag line.
    /// The line is the pedestrian centre line, so the surface, the hatch and the engine all read it.
    /// </summary>
    public sealed class Walkway
    {
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public string Id = Guid.NewGuid().ToString();
        public string Name = "WK-1";
        public string TypeId = "wkt-main";          // the walkway's only type, or a strip's type on a main walkway

        public CarParkWalkPath Path = new CarParkWalkPath();
        public List<LayPt> Passing = new List<LayPt>();
        public List<WalkwayLevel> Levels = new List<WalkwayLevel>();
        public string StripKey = "";                       // the main walkway a strip rides on, or ""
        public List<LayPt> Refuges = new List<LayPt>();

        /// <summary>
        /// The width the walkway was laid at, if the site changed it (mm). Zero keeps the type's own, so a
        /// walkway without its own width follows its type when the site settings change, and one that
        /// was given a width keeps it.
        /// </summary>
        public double WidthMm;

        public bool IsStrip => !string.IsNullOrEmpty(StripKey);

        /// <summary>This walkway's own surface and crossing work, when the site carries one for it.</summary>
        public WalkwayType Own;

        /// <summary>Kerb Cuts inside its own bay, adjusting the site's for mark-outs over it.</summary>
        public List<KerbCutRecord> CutOwn = new List<KerbCutRecord>();

        /// <summary>
        /// The centre line's drawing handle after the first build, so the next build erases that tag line
        /// and nothing else — a picked segment edge is borrowed by reference, so a build must never delete
        /// entities it did not make. Empty before the first build.
        /// </summary>
        public string LineHandle = "";

        /// <summary>
        /// The crossings this walkway's ends stand against, in the order they were decided, and the path word
        /// they were decided for; they go stale once the path changes.
        /// </summary>
        public List<string> Crossings = new List<string>();
        public string CrossingsFor = "";
        /// <summary>
        /// Any change to the path's word, or a missing path, marks the decided crossings stale, so
        /// PickAt answers null until they are decided again for the new path.
        /// </summary>
        public bool CrossingsStale => Path == null || CrossingsFor != Path.ToWord();

        /// <summary>
        /// The crossing at each end of this walkway, as decided; one word per crossing (WalkwayEndPick.ToWord).
        /// </summary>
        public List<WalkwayEndPick> EndPicks = new List<WalkwayEndPick>();
        /// <summary>
        /// Null when the crossings are stale or the index falls outside them; otherwise the pick
        /// whose crossing id matches the crossing at that index, which is also null if none was
        /// kept for it.
        /// </summary>
        public WalkwayEndPick PickAt(int index) =>
            CrossingsStale || Crossings == null || index < 0 || index >= Crossings.Count || EndPicks == null
                ? null : EndPicks.FirstOrDefault(x => x.CrossingId == Crossings[index]);
        public void SetPick(string crossingId, string word, LayPt mid, double halfRunMm)
        {
            if (EndPicks == null) EndPicks = new List<WalkwayEndPick>();
            // One pick per crossing: a new pick replaces any earlier one for the same id, so
            // repeated calls never pile up duplicates.
            EndPicks.RemoveAll(x => x.CrossingId == crossingId);
            // Null id and word are stored as empty strings, so ToWord never writes "null" into the
            // saved text.
            EndPicks.Add(new WalkwayEndPick { CrossingId = crossingId ?? "", Word = word ?? "", Mid = mid, HalfRunMm = halfRunMm });
        }

        /// <summary>
        /// Everything the engine read from laying this walkway this way, at the last build. The schedules
        /// read these back rather than laying the line again for every search, so the counts come from the
        /// same build they describe. Null until the walkway is built.
        /// </summary>
        public WalkwayFacts Facts;

        /// <summary>
        /// The holding boxes the engine left where the walkway meets another, in the order the crossings
        /// are decided — one strip each.
        /// </summary>
        public List<List<LayPt>> Gaps;

        /// <summary>
        /// The gaps at the walkway's own ends, as the engine first found them — kept apart from Gaps, because
        /// the padding the build draws into a gap must not be read back as this walkway's own work.
        /// </summary>
        public List<List<LayPt>> EndGaps;

        /// <summary>A copy of this walkway, through its word form.</summary>
        public Walkway Copy() => FromJson(ToJson()) ?? new Walkway();

        /// <summary>The type this walkway names, resolved from the list.</summary>
        public WalkwayType TypeOf(IList<WalkwayType> list) => WalkwayTypes.Resolve(list, TypeId);

        /// <summary>
        /// What each end of this walkway is to cross with — its own card when it has one, the site's when
        /// it does not — resolved on the walkway rather than where the bay is drawn on the lay.
        /// </summary>
        public WalkwayType TypeIn(IList<WalkwayType> list) => Own ?? TypeOf(list);

        /// <summary>
        /// Steps the end crossing on to the next word and returns it, with the walkway's own card
        /// kept only while it differs from its type.
        /// </summary>
        public string CycleCrossing(IList<WalkwayType> list)
        {
            var t = TypeOf(list);
            // The step starts from the crossing now in force, its own card's if it has one, else
            // its type's.
            string word = WalkwayTypes.NextCrossing(TypeIn(list).Crossing);
            // Own is kept only while it differs from the walkway's type
            var turned = (Own ?? t).Copy();
            turned.Crossing = word;
            // The copy takes the type's id, so SameAs compares it against the type rather than
            // failing on the id alone.
            turned.Id = t.Id;
            turned.Name = "Own Settings";
            // Once cycling brings the crossing back to the type's own, the card matches the type
            // and is dropped, so the walkway follows its type again.
            Own = turned.SameAs(t) ? null : turned;
            return word;
        }

        /// <summary>The width this walkway is laid at — its own reading wins, else its type's.</summary>
        public double Width(IList<WalkwayType> list, CarParkProfile p) => WidthMm > 1 ? WidthMm : TypeIn(list).WidthOf(p);

        /// <summary>
        /// The path the engine lays — the hand-drawn centre line, at this walkway's width. Nothing is
        /// carried across from the old shape; the pedestrian centre line is the only source now.
        /// </summary>
        public CarParkWalkPath Laid(IList<WalkwayType> list, CarParkProfile p)
        {
            var w = Path.Copy();
            w.Width = Width(list, p);
            return w;
        }

        /// <summary>
        /// Every path this walkway adds. A strip lies in another walkway's build and adds none;
        /// a walkway with passing places lies a strip per place.
        /// </summary>
        public List<CarParkWalkPath> EnginePaths(IList<WalkwayType> list, CarParkProfile p)
        {
            var paths = new List<CarParkWalkPath>();
            // A strip is laid inside its main walkway's build, so it adds no path of its own;
            // adding one here would lay it twice.
            if (IsStrip) return paths;
            var main = Laid(list, p);
            // A main line the engine cannot lay adds nothing, not even its passing strips.
            if (!main.Ok) return paths;
            paths.Add(main);
            foreach (var strip in PassingStrips(p)) paths.Add(strip);
            return paths;
        }

        /// <summary>
        /// The strips a walkway's own build lays at its passing places. Each runs along the line's tangent at
        /// the nearest point to its place, the passing length long and the passing width wide.
        /// </summary>
        public List<CarParkWalkPath> PassingStrips(CarParkProfile p)
        {
            var strips = new List<CarParkWalkPath>();
            if (Passing.Count == 0) return strips;
            // A missing profile or a zero or negative reading falls back to 2000 mm long by 1800
            // mm wide.
            double len = Prof(p, "walk_pass_l", 2000), wid = Prof(p, "walk_pass_w", 1800);
            var line = WalkwayLine.Of(Path);
            foreach (var m in Passing)
            {
                double at = Nearest(line, m);
                var foot = line.PointAt(at);
                var tan = line.TangentAt(at);
                // The strip is centred on the nearest point: with a 2000 mm length it starts 1000
                // mm back along the tangent and ends 1000 mm forward.
                var a = foot - tan * (len / 2);
                var b = foot + tan * (len / 2);
                var s = new CarParkWalkPath { Width = wid };
                s.Pts.Add(a);
                s.Pts.Add(b);
                // One zero bulge per point keeps Bulges the same length as Pts, giving a straight
                // strip.
                s.Bulges.Add(0);
                s.Bulges.Add(0);
                strips.Add(s);
            }
            return strips;
        }

        /// <summary>The station on the line nearest a point.</summary>
        public static double Nearest(WalkwayLine line, LayPt at)
        {
            double best = 0, bestD = double.MaxValue;
            // The station comes from 100 samples, not an exact projection, so it is only as fine
            // as the spacing between samples.
            foreach (var kv in line.Sample(100))
            {
                double d = CarParkGeom.Dist(kv.Value, at);
                // Strict less-than keeps the first sample at any tie; an empty sample leaves
                // station 0.
                if (d < bestD) { bestD = d; best = kv.Key; }
            }
            return best;
        }

        static double Prof(CarParkProfile p, string k, double d)
        {
            double v = p == null ? 0 : p[k];
            // A reading of zero or below counts as unset and takes the default.
            return v > 0 ? v : d;
        }

        /// <summary>
        /// A walkway seeded from the walk shown on the lay — the first-run case only, when no walkway is
        /// saved and the active car park in the site has a walk laid from its own car parks.
        /// </summary>
        /// <param name="n">The walkway's number, assigned by whoever collects the list.</param>
        public static Walkway FromPlaceholder(CarParkWalkPath wp, int n)
        {
            if (wp == null) return null;
            return new Walkway
            {
                Name = "WK-" + n.ToString(Inv),
                Path = wp.Copy(),
                WidthMm = wp.Width,
                TypeId = wp.Width < 1799 ? "wkt-strip" : "wkt-main"
            };
        }

        /// <summary>
        /// The next free walkway name — the lowest "WK-N" not in use, so a gap left by a deleted walkway is
        /// filled first.
        /// </summary>
        public static string NextName(IEnumerable<Walkway> have)
        {
            var used = new HashSet<int>();
            // Names outside the "WK-N" form, and null walkways or names, are skipped, so they
            // never block a number.
            foreach (var w in have ?? Enumerable.Empty<Walkway>())
                if (w != null && w.Name != null && w.Name.StartsWith("WK-", StringComparison.Ordinal)
                    && int.TryParse(w.Name.Substring(3), NumberStyles.Integer, Inv, out int k)) used.Add(k);
            int n = 1;
            while (used.Contains(n)) n++;
            return "WK-" + n.ToString(Inv);
        }

        // --- word form: what the site drawing stores for one of these, so it survives a save like the walls do —
        // the card's reading, and the bay's own settings facing it, are kept whole. -------------------------------
        public string ToJson()
        {
            var sb = new StringBuilder("{");
            Json.Prop(sb, "id", Id, true); Json.Prop(sb, "name", Name, true); Json.Prop(sb, "type", TypeId, true);
            Json.Prop(sb, "path", Path == null ? "" : Path.ToWord(), true);
            Json.Str(sb, "width_mm");
            // The width is written as a raw number with the "R" format, so it reads back to the
            // same double.
            sb.Append(':').Append(WidthMm.ToString("R", Inv)).Append(',');
            Json.Prop(sb, "own", Own == null ? "" : Own.ToJson(), true);
            Json.Prop(sb, "passing", CarParkEdits.Pts(Passing), true);
            Json.Prop(sb, "levels", WalkwayLevel.Words(Levels), true);
            Json.Prop(sb, "strip", StripKey ?? "", true);
            Json.Prop(sb, "refuges", CarParkEdits.Pts(Refuges), true);
            // Kerb-cut records are joined with the unit separator, and the reader splits on that
            // same character.
            Json.Prop(sb, "cut_own", string.Join("\u001F", CutOwn.Select(c => c.ToJson())), true);
            // What the walkway found at its last build
            Json.Prop(sb, "facts", Facts == null ? "" : Facts.ToJson(), true);
            // Crossing ids are joined with spaces and split on spaces when read back, so an id
            // holding a space would come back as two.
            Json.Prop(sb, "crossings", string.Join(" ", Crossings), true);
            Json.Prop(sb, "crossings_for", CrossingsFor ?? "", true);
            Json.Prop(sb, "end_picks", string.Join("\u001F", (EndPicks ?? new List<WalkwayEndPick>()).Select(x => x.ToWord())), true);
            // The last property is written without a trailing comma, so it must stay last in the
            // list.
            Json.Prop(sb, "line", LineHandle ?? "", false);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>One walkway from its word form; null where it will not parse or has no usable path.</summary>
        public static Walkway FromJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Any parse failure is noted and returned as null rather than thrown, so one bad
            // record does not stop the others loading.
            try { return FromNode(Json.Parse(text)); }
            catch (Exception ex) { Fault.Note("Walkway.FromJson", ex); return null; }
        }

        internal static Walkway FromNode(Json.Node n)
        {
            if (n == null || n.Props == null) return null;
            var path = CarParkWalkPath.Parse(T(n, "path"));
            // With no readable path there is no walkway: null is returned and every other field is
            // left unread.
            if (path == null)                       // no usable line is no walkway
                return null;
            var w = new Walkway { Path = path };
            string s;
            // Id, name and type fall back to the new walkway's defaults when they are empty, so a
            // missing id gets a fresh Guid.
            if ((s = T(n, "id")).Length > 0) w.Id = s;
            if ((s = T(n, "name")).Length > 0) w.Name = s;
            if ((s = T(n, "type")).Length > 0) w.TypeId = s;
            if (n["width_mm"] != null && n["width_mm"].Text != null)
                if (double.TryParse(n["width_mm"].Text, NumberStyles.Float, Inv, out double wm)) w.WidthMm = wm;
            if ((s = T(n, "own")).Length > 0)
            {
                w.Own = WalkwayType.FromJson(s, null);
                // The card read back takes the walkway's type id and the fixed name, the same way
                // CycleCrossing builds it.
                w.Own.Id = w.TypeId;
                w.Own.Name = "Own Settings";
            }
            w.Passing = CarParkEdits.Unpts(T(n, "passing"));
            w.Levels = WalkwayLevel.FromWords(T(n, "levels"));
            w.StripKey = T(n, "strip");
            w.Refuges = CarParkEdits.Unpts(T(n, "refuges"));
            foreach (var r in T(n, "cut_own").Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var c = KerbCutRecord.FromJson(r);
                if (c != null) w.CutOwn.Add(c);
            }
            w.LineHandle = T(n, "line");
            w.Facts = WalkwayFacts.FromJson(T(n, "facts"));
            w.Crossings = T(n, "crossings").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            w.CrossingsFor = T(n, "crossings_for");
            foreach (var r in T(n, "end_picks").Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = WalkwayEndPick.Parse(r);
                if (p != null) w.EndPicks.Add(p);
            }
            // The end picks come back even when the path has changed since they were made;
            // CrossingsStale is what hides them from PickAt.
            return w;
        }

        /// <summary>
        /// A missing key or null text reads as "", so the Split and Length calls above never meet a
        /// null.
        /// </summary>
        static string T(Json.Node n, string k) => n[k] != null && n[k].Text != null ? n[k].Text : "";
    }
}
