/*
 * Keeps the state of a wizard that sets border bands on a group of areas. Open or OpenPlaced
 * builds the drafts in Lays, one per border, from the selected areas and from borders already
 * placed. Each setter edits the current draft, records in Lit which group it touched and calls
 * Changed, which drops the cached scene. Live then rebuilds that scene lazily through
 * BorderPlan.Sit, and the geometry, counts, chips, report and cut list are all read from it. Pairs
 * and Steps are shared by every draft, and Unchanged compares them and the current draft with
 * snapshots taken when the wizard opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Borders
{
    // The border wizard's state: the bands being set on one or more areas, seated together with
    // the borders already placed by BorderPlan.Sit for the preview, the counts and the report.
    public sealed class BorderDraft
    {
        /// <summary>
        /// The areas in their input order, one per Id: an area with a null Id is skipped, and for a
        /// repeated Id the first one is kept. _area indexes these same objects by Id.
        /// </summary>
        public readonly List<PlanArea> Areas;
        private readonly Dictionary<string, PlanArea> _area;
        /// <summary>
        /// Per-area facts keyed by area Id, first entry wins: the display name, the variant key,
        /// whether the area is laid, its floor level, and its joint kind and gap.
        /// </summary>
        public readonly Dictionary<string, DraftArea> Info;
        public readonly List<BorderItem> Items;
        /// <summary>
        /// Borders already placed, each found by its From id. While a draft holds any of a placed
        /// border's areas, Live leaves that placed border out.
        /// </summary>
        public readonly List<DraftLay> Placed;
        /// <summary>
        /// Choices on shared edges between different borders, keyed by BorderPlan.PairKey and
        /// shared by every draft. Choose removes an entry when the choice equals the connection's
        /// default, so only departures from it are stored.
        /// </summary>
        public Dictionary<string, string> Pairs;
        /// <summary>
        /// Decisions on width steps keyed by WidthStep.Key; a step with no entry counts as
        /// undecided in Count and GroupAmber.
        /// </summary>
        public Dictionary<string, string> Steps;
        /// <summary>
        /// Signatures of Pairs and Steps taken once in the constructor, for Unchanged to compare
        /// against.
        /// </summary>
        private readonly string _pairs0;
        private readonly string _steps0;

        /// <summary>
        /// The drafts being edited. A draft's index is also its id in the scene through LayId, so
        /// any reordering (Split, Join) renames the drafts that follow.
        /// </summary>
        public List<DraftLay> Lays = new List<DraftLay>();
        /// <summary>
        /// Index of the current draft; CurLay clamps it into range before use.
        /// </summary>
        public int Cur;
        /// <summary>
        /// How many areas the wizard opened on, counting areas pulled in through placed borders;
        /// Title and GroupKeys read it.
        /// </summary>
        public int NAreas;
        // The group the last edit touched.
        public string Lit = "item";
        /// <summary>
        /// Set only by OpenPlaced, together with _orig, the signature of that border as opened;
        /// Open clears both.
        /// </summary>
        public string PlacedId;
        private string _orig;
        public bool Cuts = true;
        public bool CutListOn;
        /// <summary>
        /// Shortens an area name for compact labels through Sn; by default it returns the name as
        /// is.
        /// </summary>
        public Func<string, string> Short = n => n;
        /// <summary>
        /// The pop open on a shared edge: Kind 'n' with X as an index into the neighbour seams,
        /// anything else with X as an index into the floor seams; null when closed.
        /// </summary>
        public DraftPop Pop;
        // The band is drawn along a line: points picked on the field (snapped to 50 mm);
        // null when not drawing. Double-click or Enter finishes it.
        public List<LayPt> Drawing;
        /// <summary>
        /// The last message for the foot strip; Foot shows it ahead of the border's summary.
        /// </summary>
        public string Flash;
        /// <summary>
        /// Cached result of Live; null means it must be rebuilt on the next read.
        /// </summary>
        private PlanScene _live;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public BorderDraft(IEnumerable<PlanArea> areas, IEnumerable<DraftArea> info,
            IEnumerable<BorderItem> items, IEnumerable<DraftLay> placed,
            IDictionary<string, string> pairs, IDictionary<string, string> steps)
        {
            // Only placed, pairs and steps may be null and fall back to empty; areas, info and
            // items are enumerated directly.
            Areas = new List<PlanArea>();
            _area = new Dictionary<string, PlanArea>(StringComparer.Ordinal);
            foreach (var a in areas)
                if (a != null && a.Id != null && !_area.ContainsKey(a.Id)) { _area[a.Id] = a; Areas.Add(a); }
            Info = new Dictionary<string, DraftArea>(StringComparer.Ordinal);
            foreach (var a in info)
                if (a != null && a.Id != null && !Info.ContainsKey(a.Id)) Info[a.Id] = a;
            Items = items.ToList();
            Placed = placed == null ? new List<DraftLay>() : placed.ToList();
            // Pairs and Steps are copied, so edits never reach the caller's dictionaries, and the
            // snapshots below are taken from the copies.
            Pairs = pairs == null ? new Dictionary<string, string>() : new Dictionary<string, string>(pairs);
            Steps = steps == null ? new Dictionary<string, string>() : new Dictionary<string, string>(steps);
            _pairs0 = MapSig(Pairs);
            _steps0 = MapSig(Steps);
        }

        // Order-insensitive, for the unchanged check: an edit that reverts a pair or a step
        // counts as no edit.
        private static string MapSig(Dictionary<string, string> m)
        {
            // Entries are sorted by key before joining, so {b=2, a=1} and {a=1, b=2} both give
            // "a=1,b=2".
            return string.Join(",", m.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>
        /// Returns null for a null or unknown id instead of throwing.
        /// </summary>
        public PlanArea Area(string id)
        {
            PlanArea a;
            return id != null && _area.TryGetValue(id, out a) ? a : null;
        }

        public string NameOf(string id)
        {
            DraftArea d;
            // Falls back to "the area" when the id is unknown or its name is empty.
            return id != null && Info.TryGetValue(id, out d) && !string.IsNullOrEmpty(d.Name) ? d.Name : "the area";
        }

        private string KeyOfArea(string id) { DraftArea d; return id != null && Info.TryGetValue(id, out d) ? d.Key ?? "" : ""; }
        private bool LaidArea(string id) { DraftArea d; return id != null && Info.TryGetValue(id, out d) && d.Laid; }
        // The normalised level an area’s floor plan is stacked at, or "" for plain ground
        private string FloorOf(string id) { DraftArea d; return id != null && Info.TryGetValue(id, out d) ? d.Floor ?? "" : ""; }
        /// <summary>
        /// Linear search; the first item with that key wins, and a null key gives null.
        /// </summary>
        public BorderItem ItemOf(string key)
        {
            return key == null ? null : Items.Find(i => i.Key == key);
        }
        public string Names(DraftLay L) { return string.Join(" + ", L.Areas.Select(NameOf)); }
        /// <summary>
        /// Needs at least one draft: Cur is clamped to 0..Count-1, so an empty Lays throws here.
        /// </summary>
        public DraftLay CurLay { get { return Lays[Math.Max(0, Math.Min(Cur, Lays.Count - 1))]; } }

        /// <summary>
        /// Two areas touch only if both exist and their outer outlines meet according to
        /// LayFloor.Touches; holes are not considered.
        /// </summary>
        private bool Touch(string a, string b)
        {
            var x = Area(a); var y = Area(b);
            return x != null && y != null && LayFloor.Touches(new List<IList<LayPt>> { x.Outer },
                new List<IList<LayPt>> { y.Outer });
        }

        /// <summary>
        /// A draft takes the variant of its first area; a draft with no areas gives "".
        /// </summary>
        private string VOf(DraftLay L) { return L.Areas.Count > 0 ? KeyOfArea(L.Areas[0]) : ""; }
        /// <summary>
        /// The first placed border that contains the area, or null when the area has no border yet.
        /// </summary>
        private DraftLay PlacedOf(string areaId) { return Placed.Find(B => B.Areas.Contains(areaId)); }

        // What “a border here” means before anyone has changed it: the first item, laid at true
        // size when every area already is.
        private DraftLay Default(IList<string> ids)
        {
            return new DraftLay
            {
                Item = Items.Count > 0 ? Items[0].Key : null,
                TrueSize = ids.Count > 0 && ids.All(LaidArea),
            };
        }

        /// <summary>
        /// Builds the drafts in four passes: widen the selection with the other areas of any placed
        /// border it touches, add one draft per placed border, group the unplaced areas into new
        /// drafts, then fill in defaults and Added. It then resets the current draft, placed mode
        /// and the cached scene.
        /// </summary>
        public void Open(IList<string> ids)
        {
            // Widening is one step deep and runs over the original ids only: selecting A, whose
            // placed border covers A and B, gives sel = A, B and added = B.
            var sel = new List<string>(ids);
            var added = new List<string>();
            foreach (var id in ids)
            {
                var p = PlacedOf(id);
                if (p == null) continue;
                foreach (var m in p.Areas)
                    if (!sel.Contains(m)) { sel.Add(m); added.Add(m); }
            }

            // One draft per existing border, taken as it was placed.
            var drafts = new List<DraftLay>();
            var seen = new HashSet<string>();
            foreach (var id in sel)
            {
                var p = PlacedOf(id);
                // seen is keyed on From, so a placed border reached through several of its areas
                // becomes one draft.
                if (p == null || !seen.Add(p.From)) continue;
                var k = p.Clone();
                // Added is cleared here and refilled at the end from this opening's selection.
                k.Added.Clear();
                drafts.Add(k); // From NOT dropped, so Place rewrites the border it opened instead of a duplicate
            }

            // An unplaced area joins any new draft (From null) of the same variant that has a
            // member touching it or laid on the same floor. When it links several such drafts they
            // merge into the first: with A and C in separate drafts and B touching both, the first
            // draft becomes A, B, C and the other is removed.
            foreach (var id in sel)
            {
                if (PlacedOf(id) != null) continue;
                // One floor = one border round its whole perimeter: the touching areas of
                // one variant, or laid areas on the same floor, share one border.
                var v = KeyOfArea(id);
                var fl = FloorOf(id); var laid = LaidArea(id);
                // Sharing a floor needs both areas laid and the same non-empty floor level; unlaid
                // areas join only by touching.
                Func<string, bool> sameFloor = x => laid && LaidArea(x) && fl.Length > 0 && FloorOf(x) == fl;
                var olds = drafts.Where(L => L.From == null && VOf(L) == v
                    && L.Areas.Any(x => Touch(x, id) || sameFloor(x))).ToList();
                if (olds.Count == 0) { drafts.Add(new DraftLay { Areas = { id } }); continue; }
                var t = olds[0]; t.Areas.Add(id);
                for (int i = 1; i < olds.Count; i++) { t.Areas.AddRange(olds[i].Areas); drafts.Remove(olds[i]); }
            }
            foreach (var L in drafts)
            {
                // Only new drafts take the default item and TrueSize; drafts opened from placed
                // borders keep what they had.
                if (L.From == null) { var d = Default(L.Areas); L.Item = d.Item; L.TrueSize = d.TrueSize; }
                // The areas of this draft that came in through a placed border rather than from
                // the selection; Why explains them.
                L.Added = L.Areas.Where(added.Contains).ToList();
            }
            Lays = drafts;

            NAreas = sel.Count;
            Cur = 0; PlacedId = null; _orig = null;
            // With several drafts the Areas group is lit first, so the user sees how the areas
            // were split.
            Lit = Lays.Count > 1 ? "areas" : "item";
            Changed();
        }

        /// <summary>
        /// Opens one placed border alone; throws ArgumentException when no placed border has that
        /// From id.
        /// </summary>
        public void OpenPlaced(string borderId)
        {
            var p = Placed.Find(x => x.From == borderId) ?? throw new ArgumentException("no placed border " + borderId);
            var only = p.Clone();
            only.Added.Clear();
            Lays = new List<DraftLay> { only };
            NAreas = only.Areas.Count;
            // The draft's signature is kept in _orig so Unchanged can tell when the edits have
            // been undone.
            Cur = 0; PlacedId = borderId; _orig = only.Signature();
            Lit = "item";
            Changed();
        }

        /// <summary>
        /// Every edit that changes what the scene would contain must call this; edits that only
        /// move Cur, Pop or Drawing leave the cache alone.
        /// </summary>
        public void Changed() { _live = null; }
        // Every edit re-seats the whole scene, so the borders the draft is NOT editing show
        // where they are
        public PlanScene Live
        {
            get
            {
                // Built once per change and reused by every Geo, count and chip read until Changed
                // clears it.
                if (_live != null) return _live;
                var mine = new HashSet<string>(Lays.SelectMany(L => L.Areas));
                var s = new PlanScene { Areas = Areas, Pairs = Pairs, Steps = Steps };
                // A placed border is skipped when any of its areas belongs to a draft, so the
                // draft stands in for it rather than appearing twice.
                foreach (var p in Placed)
                    if (!p.Areas.Any(mine.Contains))
                    { var bp = ToPlan(p, p.From); if (bp != null) s.Borders.Add(bp); }
                // Drafts are added after the placed borders, with ids W0, W1 and so on; a draft
                // whose item is missing gives no plan border and is left out.
                for (int i = 0; i < Lays.Count; i++)
                { var bp = ToPlan(Lays[i], LayId(i)); if (bp != null) s.Borders.Add(bp); }
                return _live = BorderPlan.Sit(s);
            }
        }

        /// <summary>
        /// Example: index 3 gives "W3"; Step parses that prefix back to find the draft.
        /// </summary>
        public static string LayId(int i) { return "W" + i.ToString(Inv); }
        public void SetSits(BandSits s) { CurLay.Sits = s; Lit = "where"; Changed(); }

        /// <summary>
        /// Returns null when the draft's item is missing. Joint width, cut to size and corner unit
        /// come through the Eff methods, so the draft's own settings win over the item's.
        /// </summary>
        public BorderUnit UnitOf(DraftLay L)
        {
            var it = ItemOf(L.Item);
            if (it == null) return null;
            var u = new BorderUnit(it.Key, it.L, it.W, EffJointMax(L), EffCutToSize(L)) { HasCornerUnit = EffCornerUnit(L) };
            DraftArea d;
            // The two-line joint is read from the first area only: Joint "two" with a Gap above 0
            // switches the unit to TwoLines with that gap.
            if (L.Areas.Count > 0 && Info.TryGetValue(L.Areas[0], out d) && d.Joint == "two" && d.Gap > 0)
            { u.Joint = LayJoint.TwoLines; u.Gap = d.Gap; }
            return u;
        }

        public BorderSpec SpecOf(DraftLay L)
        {
            var u = UnitOf(L);
            if (u == null) return null;
            // Rows are clamped to 1..3 here as well, whatever the draft holds.
            var s = new BorderSpec(u, Math.Max(1, Math.Min(3, L.Rows))) { Curves = L.Curves };
            // Lay and Corner strings that are null or unrecognised leave BorderSpec's own
            // defaults; EffLay and EffCorner give the outcome.
            if (L.Lay == "soldier") s.Lay = BorderLay.Soldier;
            else if (L.Lay == "stretcher") s.Lay = BorderLay.Stretcher;
            if (L.Corner == "mitre") s.Corner = BorderCorner.Mitre;
            else if (L.Corner == "butt") s.Corner = BorderCorner.Butt;
            else if (L.Corner == "piece") s.Corner = BorderCorner.Piece;
            return s;
        }

        private PlanBorder ToPlan(DraftLay L, string id)
        {
            var spec = SpecOf(L);
            if (spec == null) return null;
            // The edge, island, seam and drawn choices are copied entry by entry into the plan
            // border; each drawn polyline gets a new list.
            var b = new PlanBorder { Id = id, Areas = new List<string>(L.Areas), Spec = spec,
                PickEdges = L.PickEdges, Sits = L.Sits };
            b.On.UnionWith(L.On); b.Off.UnionWith(L.Off); b.IsleOff.UnionWith(L.IsleOff); b.Swap.UnionWith(L.Swap);
            foreach (var kv in L.Seams) b.Seams[kv.Key] = kv.Value;
            foreach (var kv in L.Nbr) b.Nbr[kv.Key] = kv.Value;
            foreach (var kv in L.Islands) b.Islands[kv.Key] = kv.Value;
            foreach (var poly in L.Drawn) b.Drawn.Add(new List<LayPt>(poly));
            return b;
        }

        /// <summary>
        /// Finds draft i in Live by its W id; null when the draft has no item and so was never
        /// added.
        /// </summary>
        public PlanBorder BorderOf(int i)
        {
            var id = LayId(i);
            return Live.Borders.Find(b => b.Id == id);
        }

        /// <summary>
        /// Null when the draft has no border; Geo is the same for the current draft, and most
        /// readers below return early on null.
        /// </summary>
        public PlanGeo GeoOf(int i) { var b = BorderOf(i); return b == null ? null : BorderPlan.Geo(Live, b); }
        public PlanGeo Geo { get { return GeoOf(Cur); } }

        /// <summary>
        /// Anything that is not Soldier reads "Stretcher"; no item gives "".
        /// </summary>
        public string LayWord(DraftLay L) { var s = SpecOf(L); return s == null ? "" : (s.EffLay != BorderLay.Soldier ? "Stretcher" : "Soldier"); }
        public string CornerWord(DraftLay L)
        {
            var s = SpecOf(L);
            // Anything other than Mitre or Butt reads "Corner Piece"; CornerCode gives the same
            // choice as a lower-case code.
            return s == null ? "" : s.EffCorner == BorderCorner.Mitre ? "Mitre" : s.EffCorner == BorderCorner.Butt ? "Butt" : "Corner Piece";
        }
        public string CornerCode(DraftLay L)
        {
            var s = SpecOf(L);
            return s == null ? "" : s.EffCorner == BorderCorner.Mitre ? "mitre" : s.EffCorner == BorderCorner.Butt ? "butt" : "piece";
        }
        public double Width(DraftLay L) { var s = SpecOf(L); return s == null ? 0 : s.Width; }

        public void SetLay(int i)
        {
            // Out-of-range and current indexes are ignored. Changing the draft closes the pop and
            // drops any line being drawn; the scene holds every draft already, so it is not
            // rebuilt.
            if (i == Cur || i < 0 || i >= Lays.Count) return;
            Cur = i; Lit = "areas"; Pop = null; Drawing = null;
        }

        // Gives each area of the current border its own border, with a band along the seam too.
        public void Split()
        {
            var L = CurLay;
            // A single-area draft has nothing to split.
            if (L.Areas.Count < 2) return;
            var each = L.Areas.Select(x =>
            {
                var one = L.Clone();
                one.Areas = new List<string> { x };
                // Each piece keeps only its own area from Added.
                one.Added = L.Added.Where(y => y == x).ToList();
                one.Split = true;
                one.From = null;
                return one;
            }).ToList();
            Lays.RemoveAt(Cur);
            Lays.InsertRange(Cur, each);
            Flash = Names(L) + " get a border each now: a band along the seam too";
            Changed();
        }

        // Merges another border of the same variant into the current one.
        public void Join(int k)
        {
            var L = CurLay;
            if (k < 0 || k >= Lays.Count) return;
            var o = Lays[k];
            if (o == L || VOf(o) != VOf(L)) return;
            L.Areas.AddRange(o.Areas);
            L.Added.AddRange(o.Added);
            L.Split = false;
            Lays.RemoveAt(k);
            // Cur is looked up again because removing an earlier draft shifts indexes: with Cur 2
            // and k 0, Cur becomes 1.
            Cur = Lays.IndexOf(L);
            Flash = Names(o) + " joins: one border round the outside of all of them";
            Changed();
        }

        /// <summary>
        /// Indexes of every other draft whose first area has the same variant as the current one,
        /// the ones Join accepts.
        /// </summary>
        public List<int> Joinable()
        {
            return Enumerable.Range(0, Lays.Count).Where(k => k != Cur && VOf(Lays[k]) == VOf(CurLay)).ToList();
        }

        /// <summary>
        /// Explains the draft's shape: for several areas, the areas pulled in through a placed
        /// border or else the one-floor rule; for one area, split, a touching different variant, or
        /// a plain border.
        /// </summary>
        public string Why(DraftLay L)
        {
            if (L.Areas.Count > 1)
            {
                if (L.Added.Count > 0)
                {
                    var many = L.Added.Count > 1;
                    // Grammar follows the count: one added area gives "was … shares … it is",
                    // several give "were … share … they are".
                    return string.Join(" and ", L.Added.Select(NameOf)) + (many ? " were" : " was")
                        + " not in your selection but share" + (many ? "" : "s") + " this border, so "
                        + (many ? "they are" : "it is") + " here too.";
                }
                return "One floor: one border round the outside of all of them, and no band along the seam between them. Border Separately gives each its own, with a band along the seam too.";
            }
            var id = L.Areas.Count > 0 ? L.Areas[0] : null;
            var name = NameOf(id);
            // Another draft whose variant differs from this area's and which has an area touching
            // it.
            var other = Lays.FirstOrDefault(x => x != L && VOf(x) != KeyOfArea(id) && x.Areas.Any(y => Touch(y, id)));
            if (L.Split) return name + " gets its own border, with a band along the seam too.";
            if (other != null)
                return name + " touches " + Names(other) + ", but it is a different variant, so it gets its own border, inside its own area: back to back where they meet.";
            return "One border round the edges of " + name + ".";
        }

        /// <summary>
        /// One summary row per draft: item name, run in metres and piece count, or "No border" when
        /// the item is missing.
        /// </summary>
        public string RowLine(int i)
        {
            var L = Lays[i]; var it = ItemOf(L.Item);
            if (it == null) return "No border";
            var g = GeoOf(i);
            return it.Name + " · " + M2(g.Run) + " m · " + g.Pieces.Count + " pieces";
        }

        // A new item starts the border over from that item’s own laying.
        public void SetItem(string key)
        {
            var L = CurLay;
            L.Item = ItemOf(key) != null ? key : null;
            L.Lay = null;
            L.Corner = null;
            L.Curves = CurveRule.ByUnit;
            L.JointMax = null;
            L.CutToSize = null;
            L.CornerUnit = null;
            Lit = "item"; Pop = null;
            Changed();
        }

        public void SetLaying(string lay) { CurLay.Lay = lay; Lit = "laying"; Changed(); }
        /// <summary>
        /// Clamped to 1..3: 5 gives 3 and 0 gives 1.
        /// </summary>
        public void SetRows(int rows) { CurLay.Rows = Math.Max(1, Math.Min(3, rows)); Lit = "laying"; Changed(); }
        public void SetCorner(string corner) { CurLay.Corner = corner; Lit = "corners"; Changed(); }
        public void SetCurves(CurveRule r) { CurLay.Curves = r; Lit = "curve"; Changed(); }
        /// <summary>
        /// Null, 0 or a negative width clears the override, so EffJointMax falls back to the item's
        /// value.
        /// </summary>
        public void SetJointMax(double? mm)
        {
            CurLay.JointMax = mm.HasValue && mm.Value > 0 ? mm : null;
            Lit = "own"; Changed();
        }
        public void SetCutToSize(bool on) { CurLay.CutToSize = on; Lit = "own"; Changed(); }
        public void SetCornerUnit(bool on) { CurLay.CornerUnit = on; Lit = "own"; Changed(); }

        // This border’s own settings, else its item’s
        public double EffJointMax(DraftLay L)
        {
            var it = ItemOf(L.Item);
            if (L.JointMax.HasValue && L.JointMax.Value > 0) return L.JointMax.Value;
            return it == null ? 5 : it.JointMax;
        }
        public bool EffCutToSize(DraftLay L)
        {
            var it = ItemOf(L.Item);
            // A set override wins either way; otherwise the item's flag, or false with no item.
            return L.CutToSize ?? (it != null && it.CutToSize);
        }
        public bool EffCornerUnit(DraftLay L)
        {
            var it = ItemOf(L.Item);
            return L.CornerUnit ?? (it != null && it.HasCornerUnit);
        }
        /// <summary>
        /// The item's own joint limit, ignoring this border's override, or 5 with no item.
        /// </summary>
        public double UnitJointMax(DraftLay L)
        {
            var it = ItemOf(L.Item);
            return it == null ? 5 : it.JointMax;
        }
        public string OwnWords(DraftLay L)
        {
            return (EffCutToSize(L) ? "Cut to Size" : "Cut on Site") + " · " + MadeUnits.Said(EffJointMax(L));
        }

        public void SetAs(bool trueSize) { CurLay.TrueSize = trueSize; Lit = "bas"; Changed(); }

        /// <summary>
        /// An edge can carry several keys. In pick mode it is on when any key is in On; otherwise
        /// it is on unless any key is in Off.
        /// </summary>
        private bool EdgeOn(DraftLay L, IList<string> ks)
        {
            return L.PickEdges ? ks.Any(L.On.Contains) : !ks.Any(L.Off.Contains);
        }

        // Outer edges of the current border; a curve counts as one edge.
        public void EdgeCount(out int onN, out int total)
        {
            // Within each loop, segments sharing an arc id are counted once, through their first
            // segment: a loop of four straight edges and one curve in three segments gives total
            // 5.
            onN = 0; total = 0;
            var L = CurLay; var g = Geo;
            if (g == null) return;
            foreach (var lp in g.Loops)
            {
                var arcs = new HashSet<string>();
                for (int i = 0; i < lp.Keys.Count; i++)
                {
                    var arc = lp.Arc != null ? lp.Arc[i] : null;
                    if (arc != null && !arcs.Add(arc)) continue;
                    total++;
                    if (EdgeOn(L, lp.Keys[i])) onN++;
                }
            }
        }

        // The areas’ holes as "area:index", with how many points each has.
        public List<KeyValuePair<string, int>> Holes(DraftLay L)
        {
            var holes = new List<KeyValuePair<string, int>>();
            foreach (var id in L.Areas)
            {
                var a = Area(id);
                if (a == null) continue;
                for (int i = 0; i < a.Holes.Count; i++)
                    holes.Add(new KeyValuePair<string, int>(id + ":" + i.ToString(Inv), a.Holes[i].Count));
            }
            return holes;
        }

        public void IslandCount(out int on, out int all)
        {
            int off;
            IslandCount(out on, out all, out off);
        }

        /// <summary>
        /// An island is on unless Islands holds false for it. Every side counts once in all, with
        /// arcs merged; off counts sides with a key in IsleOff whether the island is on or not; on
        /// counts unmarked sides of islands that are on.
        /// </summary>
        public void IslandCount(out int on, out int all, out int off)
        {
            var L = CurLay;
            on = 0; all = 0; off = 0;
            var g = Geo;
            if (g == null) return;
            foreach (var isle in g.Isles)
            {
                bool v;
                var isleOn = !L.Islands.TryGetValue(isle.Key, out v) || v;
                var arcs = new HashSet<string>();
                for (int i = 0; i < isle.Keys.Count; i++)
                {
                    var arc = isle.Arc[i];
                    if (arc != null && !arcs.Add(arc)) continue;
                    all++;
                    var cut = isle.Keys[i].Exists(k => L.IsleOff.Contains(k));
                    if (cut) off++;
                    if (isleOn && !cut) on++;
                }
            }
        }

        public int SeamsOn()
        {
            var g = Geo;
            return g == null ? 0 : g.FloorSeams.Count(fs => CurLay.Seams.ContainsKey(fs.Key));
        }

        /// <summary>
        /// The user's own clicks: the keys in the active edge set plus the island sides marked off;
        /// WhereSum offers to undo them.
        /// </summary>
        public int Clicks()
        {
            var L = CurLay;
            int on, all, off;
            IslandCount(out on, out all, out off);
            return (L.PickEdges ? L.On.Count : L.Off.Count) + off;
        }

        // The chips: Outside, Islands, Seams, None and undoing the clicks.
        public void Chip(string which)
        {
            var L = CurLay; var g = Geo;
            if (g == null) return;
            var holes = Holes(L);
            if (which == "out")
            {
                int on, all; EdgeCount(out on, out all);
                // All on: pick mode with nothing picked, so every edge goes off. Otherwise exclude
                // mode with nothing excluded, so every edge goes on.
                if (on == all) { L.PickEdges = true; L.On.Clear(); }
                else { L.PickEdges = false; L.Off.Clear(); }
            }
            else if (which == "isl")
            {
                // Islands count as all on only when no hole is marked off and no island side is
                // cut.
                var allOn = holes.All(x => { bool v; return !L.Islands.TryGetValue(x.Key, out v) || v; })
                    && L.IsleOff.Count == 0;
                foreach (var h in holes) L.Islands[h.Key] = !allOn;
                L.IsleOff.Clear();
            }
            else if (which == "seam")
            {
                var any = g.FloorSeams.Any(fs => L.Seams.ContainsKey(fs.Key));
                L.Seams.Clear();
                // "c" is the centred choice, the same code Choose stores.
                if (!any) foreach (var fs in g.FloorSeams) L.Seams[fs.Key] = "c";
            }
            else if (which == "none")
            {
                L.PickEdges = true; L.On.Clear();
                foreach (var h in holes) L.Islands[h.Key] = false;
                L.IsleOff.Clear(); L.Seams.Clear(); L.Nbr.Clear(); L.Drawn.Clear();
                // Conns runs parallel to NbrSeams. Setting back to back goes into the shared
                // Pairs, so it also holds for the border on the other side.
                for (int i = 0; i < g.NbrSeams.Count; i++)
                    if (g.Conns[i].Kind != ConnKind.Free) Pairs[BorderPlan.PairKey(g.NbrSeams[i])] = "bb";
            }
            else if (which == "reset")
            {
                // Clears only the set the current mode uses, plus the cut island sides; chip
                // choices and seams stay.
                if (L.PickEdges) L.On.Clear(); else L.Off.Clear();
                L.IsleOff.Clear();
            }
            Lit = "where"; Pop = null;
            Changed();
            // Counted after Changed, so the message reflects the edit just made.
            int n, total; EdgeCount(out n, out total);
            Flash = which == "none" ? "no band anywhere: the field runs to your outline"
                : which == "reset" ? "your clicks are undone: the chips decide again"
                : "where the band goes: " + n + " outer edges";
        }

        // A click on an outer edge; on a curve, the whole curve.
        public void ToggleEdge(int li, int ei)
        {
            var L = CurLay; var g = Geo;
            if (g == null || li < 0 || li >= g.Loops.Count) return;
            var lp = g.Loops[li];
            if (ei < 0 || ei >= lp.Keys.Count) return;
            var ks = new List<string>(lp.Keys[ei]);
            var arc = lp.Arc != null ? lp.Arc[ei] : null;
            if (arc != null)
            {
                ks.Clear();
                for (int i = 0; i < lp.Keys.Count; i++)
                    if (lp.Arc[i] == arc) ks.AddRange(lp.Keys[i]);
            }
            bool on;
            if (L.PickEdges)
            {
                // In pick mode, a click on an edge with any key picked removes all its keys;
                // otherwise it adds them.
                var was = ks.Any(L.On.Contains);
                if (was) L.On.ExceptWith(ks); else L.On.UnionWith(ks);
                on = !was;
            }
            else
            {
                var was = ks.Any(L.Off.Contains);
                if (was) L.Off.ExceptWith(ks); else L.Off.UnionWith(ks);
                // In exclude mode, removing keys from Off turns the edge on, so on equals was.
                on = was;
            }
            Lit = "where"; Pop = null;
            Changed();
            Flash = arc != null
                ? (on ? "the band runs round the whole curve" : "no band on the curve: the field runs to your outline there")
                : (on ? "the band runs along that edge" : "no band on that edge: the field runs to your outline there");
        }

        /// <summary>
        /// Finds the first island side that carries this key and toggles it; an unknown key does
        /// nothing.
        /// </summary>
        public void ToggleIslandSide(string ke)
        {
            var g = Geo;
            if (g == null) return;
            for (int x = 0; x < g.Isles.Count; x++)
                for (int i = 0; i < g.Isles[x].Keys.Count; i++)
                    if (g.Isles[x].Keys[i].Contains(ke)) { ToggleIslandSide(x, i); return; }
        }

        // A click on an island side: on an island with no band, that side alone gets one.
        public void ToggleIslandSide(int x, int ei)
        {
            var L = CurLay; var g = Geo;
            if (g == null || x < 0 || x >= g.Isles.Count) return;
            var isle = g.Isles[x];
            if (ei < 0 || ei >= isle.Keys.Count) return;
            var k = isle.Key;
            var arc = isle.Arc[ei];
            var ks = new List<string>();
            for (int i = 0; i < isle.Keys.Count; i++)
                if (arc != null ? isle.Arc[i] == arc : i == ei) ks.AddRange(isle.Keys[i]);
            bool v;
            if (L.Islands.TryGetValue(k, out v) && !v)
            {
                L.Islands[k] = true;
                // Clears this island's earlier marks by the island key plus ":" prefix before
                // marking the other sides.
                L.IsleOff.RemoveWhere(s => s.StartsWith(k + ":", StringComparison.Ordinal));
                foreach (var side in isle.Keys)
                    foreach (var s in side)
                        if (!ks.Contains(s)) L.IsleOff.Add(s);
            }
            else if (ks.All(L.IsleOff.Contains)) L.IsleOff.ExceptWith(ks);
            else L.IsleOff.UnionWith(ks);
            Lit = "where"; Pop = null;
            Changed();
        }

        public void ToggleCorner(string key)
        {
            var L = CurLay;
            // A corner key in Swap has its legs swapped; clicking again removes it.
            var was = L.Swap.Contains(key);
            if (was) L.Swap.Remove(key); else L.Swap.Add(key);
            Lit = "corners"; Pop = null;
            Changed();
            Flash = was ? "at that corner the longer leg runs to the end again"
                : "at that corner the other leg runs to the end now — the rest are as they were";
        }

        public int Swapped()
        {
            var g = Geo;
            return g == null ? 0 : g.Corners.Count(c => c.Swapped);
        }

        public void TogglePop(char kind, int x)
        {
            // A neighbour seam opens its group's head, so every seam of one group opens the same
            // pop, and a second click on it closes the pop.
            if (kind == 'n') x = GroupHead(x);
            Pop = Pop != null && Pop.Kind == kind && Pop.X == x ? null : new DraftPop(kind, x);
            Lit = "where";
        }

        private string Sn(string n) { return n == null ? "" : Short(n); }

        // The choices for the shared edge the pop is open on: a neighbour’s edge ('n') or a seam
        // inside one floor.
        public bool PopChoices(out string title, out List<KeyValuePair<string, string>> opts, out string note, out string now)
        {
            title = note = now = null;
            opts = new List<KeyValuePair<string, string>>();
            var g = Geo;
            if (Pop == null || g == null) return false;
            if (Pop.Kind == 'n')
            {
                if (Pop.X < 0 || Pop.X >= g.NbrSeams.Count) return false;
                var sm = g.NbrSeams[Pop.X]; var cn = g.Conns[Pop.X];
                var a = Sn(NameOf(sm.A)); var b = Sn(NameOf(sm.B));
                var grp = BorderPlan.SeamGroup(g, Pop.X);
                // The centred and the other area's options are offered only when every seam in the
                // group is fully shared.
                var full = grp.All(i => g.NbrSeams[i].Full);
                title = NameOf(sm.A) + " | " + NameOf(sm.B) + " · " + M2(BorderPlan.GroupLen(g, grp)) + " m"
                    + (sm.Tag != null ? " · a curve" : "");
                if (cn.Kind == ConnKind.Free)
                {
                    opts = full
                        ? new List<KeyValuePair<string, string>> { G("a", "In " + a), G("c", "Centred"), G("b", "In " + b), G("off", "Leave Out") }
                        : new List<KeyValuePair<string, string>> { G("a", "In " + a), G("off", "Leave Out") };
                    note = b + " has no border: your band stays in " + a + " unless you move it"
                        + (full ? "" : " (only part of this edge is shared)");
                }
                else if (cn.Kind == ConnKind.Same)
                {
                    // BandAt.In and BandAt.Only give the codes for a band on one side; ConnWord
                    // compares against the same codes.
                    opts = new List<KeyValuePair<string, string>> { G("c", "One Band, Centred"),
                        G(BandAt.In(sm.A), "One in " + a), G(BandAt.In(sm.B), "One in " + b), G("bb", "Back to Back") };
                    note = "the same border both sides: ONE band for both, laid once (B15)";
                }
                else
                {
                    opts = new List<KeyValuePair<string, string>> { G("bb", "Back to Back"),
                        G(BandAt.Only(sm.A), "Only " + a + "’s"), G(BandAt.Only(sm.B), "Only " + b + "’s") };
                    note = "a different border next door: each stays in its own area (B16), or only one of them";
                }
                now = cn.Choice;
                return true;
            }
            if (Pop.X < 0 || Pop.X >= g.FloorSeams.Count) return false;
            var fs = g.FloorSeams[Pop.X];
            var fa = Sn(NameOf(fs.A)); var fb = Sn(NameOf(fs.B));
            title = "The seam " + NameOf(fs.A) + " | " + NameOf(fs.B);
            opts = new List<KeyValuePair<string, string>> { G("none", "No Band"), G("a", "In " + fa), G("c", "Centred"), G("b", "In " + fb) };
            note = "one floor: the joints run through the seam — a band here is your choice";
            string v;
            now = CurLay.Seams.TryGetValue(fs.Key, out v) ? v : "none";
            return true;
        }

        public void Choose(string v, string words)
        {
            var g = Geo;
            if (Pop == null || g == null) return;
            var L = CurLay;
            if (Pop.Kind == 'n')
            {
                // The choice applies to every seam in the group. Next to an area with no border it
                // is kept in this draft's Nbr, where "a" is the default and is stored by removal;
                // otherwise it goes into the shared Pairs, removed when it equals the connection's
                // default.
                foreach (var i in BorderPlan.SeamGroup(g, Pop.X))
                {
                    var sm = g.NbrSeams[i]; var cn = g.Conns[i];
                    if (cn.Kind == ConnKind.Free)
                    {
                        if (v == "a") L.Nbr.Remove(sm.Key); else L.Nbr[sm.Key] = v;
                    }
                    else
                    {
                        var pk = BorderPlan.PairKey(sm);
                        if (v == cn.Default) Pairs.Remove(pk); else Pairs[pk] = v;
                    }
                }
            }
            else
            {
                var fs = g.FloorSeams[Pop.X];
                // On a floor seam "none" is stored by removing the entry.
                if (v == "none") L.Seams.Remove(fs.Key); else L.Seams[fs.Key] = v;
            }
            Pop = null; Lit = "where";
            Changed();
            Flash = "that shared edge: " + words;
        }

        /// <summary>
        /// The read-out for one shared edge: 's' is a floor seam, anything else a neighbour seam,
        /// read from the same codes PopChoices offers.
        /// </summary>
        public string ConnWord(char kind, int x)
        {
            var g = Geo;
            if (g == null) return "";
            if (kind == 's')
            {
                var fs = g.FloorSeams[x];
                string v;
                if (!CurLay.Seams.TryGetValue(fs.Key, out v)) v = "none";
                var fa = Sn(NameOf(fs.A)); var fb = Sn(NameOf(fs.B));
                return v == "none" ? "No Band" : v == "c" ? "Centred" : "In " + (v == "a" ? fa : fb);
            }
            var sm = g.NbrSeams[x]; var cn = g.Conns[x];
            var a = Sn(NameOf(sm.A)); var b = Sn(NameOf(sm.B));
            var ch = cn.Choice;
            if (cn.Kind == ConnKind.Free)
                return ch == "off" ? "Left Out" : ch == "c" ? "Centred" : "In " + (ch == "b" ? b : a);
            if (ch == "bb") return "Back to Back";
            if (cn.Kind == ConnKind.Same)
                return ch == "c" ? "One Band, Centred" : "One Band in " + (ch == BandAt.In(sm.A) ? a : b);
            return "Only " + (ch == BandAt.Only(sm.A) ? a : b) + "’s";
        }

        /// <summary>
        /// The list row for a shared edge, with its length in metres and whether the other side has
        /// the same border, another one or none.
        /// </summary>
        public string SharedRow(char kind, int x)
        {
            var g = Geo;
            if (kind == 's')
            {
                var fs = g.FloorSeams[x];
                return Sn(NameOf(fs.A)) + " | " + Sn(NameOf(fs.B)) + " · " + M2((fs.P1 - fs.P0).Length) + " m · the seam";
            }
            var sm = g.NbrSeams[x]; var cn = g.Conns[x];
            return Sn(NameOf(sm.A)) + " | " + Sn(NameOf(sm.B)) + " · "
                + M2(BorderPlan.GroupLen(g, BorderPlan.SeamGroup(g, x))) + " m"
                + (sm.Tag != null ? " · a curve" : "")
                + (cn.Kind == ConnKind.Same ? " · same border" : cn.Kind == ConnKind.Different ? " · another border" : " · no border there");
        }

        /// <summary>
        /// The first index of the seam's group, used as the group's id; an out-of-range index or a
        /// missing geometry returns x unchanged.
        /// </summary>
        public int GroupHead(int x)
        {
            var g = Geo;
            return g != null && x >= 0 && x < g.NbrSeams.Count ? BorderPlan.SeamGroup(g, x)[0] : x;
        }

        public bool IsRowHead(int x) { return GroupHead(x) == x; }

        /// <summary>
        /// Starting or stopping a line; stopping this way discards the points without adding a
        /// band.
        /// </summary>
        public void DrawToggle() { Drawing = Drawing == null ? new List<LayPt>() : null; Lit = "where"; Pop = null; }
        public void DrawPoint(LayPt p)
        {
            if (Drawing == null) return;
            // snapped to the 50 mm grid
            Drawing.Add(new LayPt(Math.Floor(p.X / 50 + 0.5) * 50, Math.Floor(p.Y / 50 + 0.5) * 50));
        }
        public void DrawFinish()
        {
            if (Drawing == null) return;
            var pts = new List<LayPt>();
            // A point within 20 mm of the last kept point is dropped. Snapped points are 0 or at
            // least 50 apart, so only repeats of one grid point collapse.
            foreach (var p in Drawing)
                if (pts.Count == 0 || (p - pts[pts.Count - 1]).Length > 20) pts.Add(p);
            Drawing = null;
            // Fewer than two distinct points make no band; the line is dropped silently.
            if (pts.Count >= 2)
            {
                CurLay.Drawn.Add(pts); Lit = "where"; Changed();
                Flash = "a band along your line, " + M2(PathLen(pts)) + " m: the field is cut round it";
            }
        }
        public void DrawnRemove(int i)
        { var L = CurLay; if (i >= 0 && i < L.Drawn.Count) { L.Drawn.RemoveAt(i); Lit = "where"; Changed(); } }
        /// <summary>
        /// Sum of the segment lengths: (0,0), (300,0), (300,400) gives 300 + 400 = 700.
        /// </summary>
        public static double PathLen(IList<LayPt> pts)
        { double l = 0; for (int i = 1; i < pts.Count; i++) l += (pts[i] - pts[i - 1]).Length; return l; }

        // Where two bands of different widths meet on one line, the field’s edge steps, and
        // the draft asks what to do (keep it / match the widths / stop piece)
        public List<WidthStep> MySteps()
        {
            var me = LayId(Cur);
            return BorderPlan.WidthSteps(Live).Where(st => st.X.Id == me || st.Y.Id == me).ToList();
        }
        /// <summary>
        /// Orders the text from the current draft's side: its areas and width first, the other
        /// border's after.
        /// </summary>
        public string StepLine(WidthStep st)
        {
            var me = LayId(Cur);
            var mine = st.X.Id == me;
            var m = mine ? st.X : st.Y; var o = mine ? st.Y : st.X;
            return string.Join(" + ", m.Areas.Select(NameOf)) + " (" + MadeUnits.Said(mine ? st.Ex.D : st.Ey.D)
                + ") meets " + string.Join(" + ", o.Areas.Select(NameOf))
                + " (" + MadeUnits.Said(mine ? st.Ey.D : st.Ex.D) + ") end to end";
        }
        /// <summary>
        /// Named after the first area of the border on the other side of the step.
        /// </summary>
        public string MatchWord(WidthStep st)
        {
            var me = LayId(Cur); var o = st.X.Id == me ? st.Y : st.X;
            return "Match " + Sn(NameOf(o.Areas[0])) + "’s";
        }
        /// <summary>
        /// "match" copies the other border's item, laying, rows, corner and curve rule into the
        /// current draft and drops any stored decision. Any other value toggles: choosing the
        /// stored value again clears it back to undecided.
        /// </summary>
        public void Step(string key, string v)
        {
            var st = BorderPlan.WidthSteps(Live).Find(s => s.Key == key);
            if (st == null) return;
            if (v == "match")
            {
                var me = LayId(Cur); var o = st.X.Id == me ? st.Y : st.X;
                // An id starting with "W" is a draft index, so "W2" is Lays[2]; any other id is
                // looked up as a placed border's From.
                var L = o.Id.StartsWith("W", StringComparison.Ordinal)
                    ? Lays[int.Parse(o.Id.Substring(1), Inv)]
                    : Placed.Find(P => P.From == o.Id);
                if (L != null)
                {
                    var mine = CurLay;
                    mine.Item = L.Item; mine.Lay = L.Lay; mine.Rows = L.Rows; mine.Corner = L.Corner; mine.Curves = L.Curves;
                }
                Steps.Remove(key); Lit = "laying"; Changed();
                Flash = "matched: the band takes " + string.Join(" + ", o.Areas.Select(NameOf))
                    + "’s laying — one width along the line";
                return;
            }
            string old;
            // The message reads the stored value after the toggle: "keep", anything else, or
            // nothing.
            if (Steps.TryGetValue(key, out old) && old == v) Steps.Remove(key); else Steps[key] = v;
            Lit = "steps"; Changed();
            Flash = Steps.TryGetValue(key, out old)
                ? (old == "keep" ? "kept as intended: Health stays quiet about it"
                    : "a stop piece across the end of the wider band")
                : "undecided again";
        }

        /// <summary>
        /// N gives one decimal without a trailing zero: 100.0 gives "100" and 62.5 gives "62.5". M2
        /// turns mm into metres, 1234 into "1.23"; Sq turns mm² into m², 2,500,000 into "2.50".
        /// </summary>
        private static string N(double v) { return Math.Round(v, 1).ToString("0.#", Inv); }
        private static string M2(double mm) { return (mm / 1000.0).ToString("0.00", Inv); }
        private static string Sq(double mm2) { return (mm2 / 1000000.0).ToString("0.00", Inv); }

        // -- the heading and the report --

        public string Title()
        {
            var L = CurLay;
            return "Border — " + (PlacedId != null ? Names(L) + " · Placed"
                : NAreas > 1 ? NAreas + " Areas" + (Lays.Count > 1 ? " in " + Lays.Count + " Borders" : ", One Floor")
                : NameOf(L.Areas.FirstOrDefault()));
        }

        // An area’s field can carry its own named joint (rebate+gap)
        public string FieldJoint(DraftLay L)
        {
            DraftArea d;
            return L.Areas.Count == 0 || !Info.TryGetValue(L.Areas[0], out d) || d.Joint != "two"
                ? "One Line — the field’s" : "Two Lines, gap " + MadeUnits.Said(d.Gap) + " — the field’s";
        }

        /// <summary>
        /// Absolute values make the result independent of the winding of the outline and holes.
        /// </summary>
        private static double NetArea(PlanArea a)
        {
            var t = Math.Abs(LayMath.Area(a.Outer));
            return t - a.Holes.Sum(h => Math.Abs(LayMath.Area(h)));
        }

        // The border’s field includes its own island CUTS
        public BorderField FieldOf(string id, PlanGeo g)
        {
            var f = BorderPlan.RegionCore(Live, id, g);
            List<List<LayPt>> cuts;
            if (g != null && g.Cuts.TryGetValue(id, out cuts)) foreach (var c in cuts) f.Holes.Add(c);
            return f;
        }

        private static double FieldArea(BorderField f)
        {
            var t = Math.Abs(LayMath.Area(f.Outer));
            return t - f.Holes.Sum(h => Math.Abs(LayMath.Area(h)));
        }

        /// <summary>
        /// The report rows for the current draft. With no item it is one row with the area's net
        /// size; otherwise a settings row, a run and piece row, optional rows for g.Why, a narrow
        /// part and curves, and a closing Field row. A leading "!" is put on the Why row and on the
        /// curve row past the limit.
        /// </summary>
        public List<string> Report()
        {
            var L = CurLay;
            var it = ItemOf(L.Item);
            var net = L.Areas.Select(Area).Where(a => a != null).Sum(NetArea);
            var rows = new List<string>();
            if (it == null)
            {
                rows.Add(Names(L) + " · no border · the field runs to your outline · " + Sq(net) + " m²");
                return rows;
            }
            var g = Geo;
            var tl = g.Tally;
            // The field ends where the band is, on the grid it had — so where its whole area is
            // already laid, the hatch says so.
            var laid = L.Areas.All(LaidArea);
            // Against the field AFTER the band
            var leftover = L.Areas.Sum(x => FieldArea(FieldOf(x, g)));
            var swapped = g.Corners.Count(c => c.Swapped);
            rows.Add(Names(L) + " · " + it.Name + " · " + LayWord(L) + " · " + L.Rows
                + (L.Rows == 1 ? " row" : " rows") + " · " + MadeUnits.Said(Width(L))
                + " · corners " + CornerWord(L) + (swapped > 0 ? " (" + swapped + " swapped)" : ""));
            var sb = new StringBuilder();
            sb.Append("Border " + M2(g.Run) + " m (round " + M2(g.Parts.Ring));
            if (g.Parts.Seams > 0) sb.Append(" · shared " + M2(g.Parts.Seams));
            if (g.Parts.Islands > 0) sb.Append(" · islands " + M2(g.Parts.Islands));
            if (g.Parts.Drawn > 0) sb.Append(" · drawn " + M2(g.Parts.Drawn));
            sb.Append(") · " + g.Pieces.Count + " pieces: " + tl.Full + " full · " + tl.Cut + " cut"
                + (tl.Tapers > 0 ? " · " + tl.Tapers + " tapered" : "")
                + " · " + (tl.Slivers > 0 ? tl.Slivers + " sliver" + (tl.Slivers > 1 ? "s" : "") : "0 slivers")
                + (tl.Corners > 0 ? " · " + tl.Corners + " corner pieces" : "")
                + " · " + Sq(net - leftover) + " m²");
            rows.Add(sb.ToString());
            // The Why text gets its first letter upper-cased, locale-independent.
            if (!string.IsNullOrEmpty(g.Why)) rows.Add("!" + char.ToUpperInvariant(g.Why[0]) + g.Why.Substring(1));
            if (g.Narrow > 0) rows.Add("Narrow part filled: too narrow for a band all round, the band fills it"
                + (g.NarrowArea > 0 ? " (" + Sq(g.NarrowArea) + " m² of cut rows)" : "") + " · no thin field left");
            // A curve — how the joints opened whole and tapered, and when the
            // unit’s joint is too wide for the arc
            if (g.CurveOpen > 0 || g.CurveTaperOpen > 0)
            {
                var msg = new List<string>();
                if (g.CurveOpen > 0)
                    msg.Add("whole, joints open up to " + MadeUnits.Said(g.CurveOpen)
                        + (g.CurvePastLimit ? " — this unit takes " + MadeUnits.Said(EffJointMax(L)) : ""));
                if (g.CurveTaperOpen > 0)
                    msg.Add("cut to a taper where whole would open " + MadeUnits.Said(g.CurveTaperOpen));
                rows.Add((g.CurvePastLimit ? "!" : "") + "Round a curve (" + CurveWord(L.Curves) + "): "
                    + string.Join(" · ", msg));
            }
            // What the field becomes once the band is in
            rows.Add("Field: " + (laid
                    ? "its laid tiles now stop at the band, on the grid they had (not laid again)"
                    : "its hatch now stops at the band")
                + " — " + Sq(leftover)
                + " m² (was " + Sq(net) + " m²) · " + BandSit.FieldWords(L.Sits));
            return rows;
        }

        /// <summary>
        /// Anything other than Tapered or Whole reads "By the Unit".
        /// </summary>
        public static string CurveWord(CurveRule r)
        {
            return r == CurveRule.Tapered ? "Tapered" : r == CurveRule.Whole ? "Whole" : "By the Unit";
        }

        // The foot strip: the last message, else the border’s shape
        public string Foot()
        {
            var L = CurLay; var it = ItemOf(L.Item);
            if (!string.IsNullOrEmpty(Flash)) return Flash;
            if (it == null) return Names(L) + " · no border";
            var g = Geo;
            return Names(L) + " · " + it.Name + " · " + M2(g.Run) + " m · " + g.Pieces.Count + " pieces";
        }

        // a band with a sliver in it: amber so the piece is not missed
        public bool FootAmber()
        {
            var L = CurLay;
            // Geometry is read only when an item is set, so a draft with no border is never amber.
            var g = ItemOf(L.Item) != null ? Geo : null;
            return g != null && g.Tally.Slivers > 0;
        }

        /// <summary>
        /// Counts areas, not drafts: two drafts with items over 2 and 3 areas give 5.
        /// </summary>
        public int WithBorder()
        {
            int n = 0;
            foreach (var L in Lays) if (ItemOf(L.Item) != null) n += L.Areas.Count;
            return n;
        }

        /// <summary>
        /// Only a placed border can be unchanged: its draft signature and the shared pair and step
        /// maps must all match their snapshots.
        /// </summary>
        public bool Unchanged() { return PlacedId != null && CurLay.Signature() == _orig
            && MapSig(Pairs) == _pairs0 && MapSig(Steps) == _steps0; }

        public string PlaceWord()
        {
            // Placed mode applies to the one border; otherwise the label counts the areas that get
            // a border.
            if (PlacedId != null) return "Apply";
            var n = WithBorder();
            return "Place Border" + (n > 1 ? " on " + n + " Areas" : "");
        }

        // The cutting list for the border: its pieces and the stop pieces it owns.
        public List<KeyValuePair<string, int>> CutList()
        {
            var g = Geo; var L = CurLay; var spec = SpecOf(L);
            if (g == null || spec == null) return new List<KeyValuePair<string, int>>();
            var stops = BorderPlan.StopPieces(Live).Where(p => p.Owner == LayId(Cur)).Select(p => p.Piece);
            return BorderCutList.Of(g.Pieces.Concat(stops), spec.Unit);
        }

        /// <summary>
        /// Returns a title and help text for a lit group; an unknown key gives the Item help.
        /// </summary>
        public static KeyValuePair<string, string> Guide(string lit)
        {
            switch (lit)
            {
                case "laid": return G("How It Is Laid", "the border's own laying, never the field's: Soldier or Stretcher, 1 to 3 rows, and how two legs meet — with Butt, click a corner in the preview and the other leg runs to the end");
                case "cuts": return G("Cuts and Curves", "this border's own: the widest joint round a curve before a piece is tapered, Cut to Size or on site, a Corner Unit — and how the pieces go round a curve");
                case "item": return G("The Band", "a variant from Project Items — it gives the size, finish, colour and hatch; ＋ New Variant… makes one and comes back with it picked");
                case "areas": return G("The Areas", "The blue row is the border you are setting, and the bright one in the preview. Touching areas of one variant get one border round the outside of all of them, never along the seam. A different variant gets its own, inside its own area.");
                case "laying": return G("Laying", "The border’s own laying, never the field’s, even with the same item and variant: Soldier puts the unit across the edge, Stretcher along it. More rows make the band wider, in whole units.");
                case "corners": return G("Corners", "Where two legs meet: Mitre cuts both at the angle, Butt runs one through, Corner Piece sets a square piece in the corner. A shallow bend and a curve always mitre; how the pieces go round a curve is Round a Curve. With Butt, each corner starts with the longer leg running to the end and the other resting on it; click the corner in the preview and the other leg runs to the end, at that corner alone.");
                case "curve": return G("Round a Curve", "By the Unit: whole units, touching on the inside of the bend so their joints open towards the outside, while that opening stays within what the unit takes (setts 15 mm, blocks and flags 5); past it, every piece is cut to a taper and the joints stay as laid. Whole or Tapered decides it for this border only; Whole past what the unit takes is said here and in the report.");
                case "where": return G("Where the Band Goes", "Outside, Islands and Seams are the usual answers; then click any edge in the preview to put the band on it or take it off (a curve is one edge). A shared edge asks where its band sits: next to an area with no border it stays in yours; the same border both sides makes ONE band, centred; a different border sits back to back.");
                case "steps": return G("Where Widths Meet", "Two bands of different widths meet end to end on one line, so the field’s edge steps. Keep It if you meant it, Match the Widths (one takes the other’s laying), or Add a Stop Piece: a unit laid across the end of the wider band.");
                case "own": return G("For This Border", "This border's own, set here for this border alone (FQ1): the widest joint a unit may open round a curve before it is cut to a taper (By the Unit: setts up to 150 mm long 15 mm, everything else 5), whether the stone is Cut to Size (each leg divided equally, with a cutting list) or cut on site, and whether the maker has a Corner Unit (its corners start on Corner Piece). A new border starts from its variant.");
                case "bas": return G("Lay As", "The band is laid like any area: as its variant’s Background Hatch turned along each leg, or at true size, every piece drawn. Its joint follows the field; when the field doesn’t fit, the last row is cut and your outline stays.");
                default: return G("Item", "An item and variant from Project Items. The variant gives the size, finish, colour and hatch; the band wears that hatch until it is laid at true size.");
            }
        }
        private static KeyValuePair<string, string> G(string a, string b) { return new KeyValuePair<string, string>(a, b); }

        // -- the groups the wizard shows, in order, and the chips of Where the Band Goes --

        public List<string> GroupKeys()
        {
            var keys = new List<string>();
            if (NAreas > 1 && PlacedId == null) keys.Add("areas");
            if (MySteps().Count > 0) keys.Add("steps");
            keys.Add("item");
            if (ItemOf(CurLay.Item) == null) return keys;
            keys.Add("where");
            keys.Add("laid");
            keys.Add("cuts");
            keys.Add("bas");
            return keys;
        }

        /// <summary>
        /// Subgroups map to the group that shows them: laying and corners to laid, own and curve to
        /// cuts.
        /// </summary>
        public static string GroupOf(string lit)
        {
            switch (lit)
            {
                case "laying":
                case "corners": return "laid";
                case "own":
                case "curve": return "cuts";
                default: return lit;
            }
        }

        public static string GroupTitle(string key)
        {
            switch (key)
            {
                case "areas": return "The Areas";
                case "steps": return "Where Widths Meet";
                case "laid":
                case "laying": return "How It Is Laid";
                case "corners": return "Corners";
                case "cuts":
                case "own": return "Cuts and Curves";
                case "curve": return "Round a Curve";
                case "where": return "Where the Band Goes";
                case "bas": return "Lay As";
                default: return "The Band";
            }
        }

        /// <summary>
        /// Steps is amber while any step of this draft is undecided; the curve and cuts groups are
        /// amber when the joints round a curve pass the unit's limit.
        /// </summary>
        public bool GroupAmber(string key)
        {
            if (key == "steps") return MySteps().Any(st => !Steps.ContainsKey(st.Key));
            if (key == "curve" || key == "cuts")
            {
                var g = ItemOf(CurLay.Item) != null ? Geo : null;
                return g != null && g.CurvePastLimit;
            }
            return false;
        }

        /// <summary>
        /// Each chip pairs its code with its state from ChipState. Islands and Seams appear only
        /// when there are island sides or floor seams; the draw chip reads "on" while a line is
        /// being drawn.
        /// </summary>
        public List<KeyValuePair<string, string>> Chips()
        {
            var chips = new List<KeyValuePair<string, string>> { G("out", ChipState("out")) };
            int on, all;
            IslandCount(out on, out all);
            if (all > 0) chips.Add(G("isl", ChipState("isl")));
            var g = Geo;
            if (g != null && g.FloorSeams.Count > 0) chips.Add(G("seam", ChipState("seam")));
            chips.Add(G("none", ""));
            chips.Add(G("draw", Drawing != null ? "on" : ""));
            return chips;
        }

        /// <summary>
        /// A placed border needs an edit to apply; a new draft needs at least one area with a
        /// border.
        /// </summary>
        public bool CanPlace()
        {
            return PlacedId != null ? !Unchanged() : WithBorder() > 0;
        }

        /// <summary>
        /// True when any loop or island has a segment with an arc id; island arcs are read without
        /// a null check on the list.
        /// </summary>
        public bool HasCurve()
        {
            var g = Geo;
            return g != null && (g.Loops.Any(Lp => Lp.Arc != null && Lp.Arc.Any(t => t != null))
                || g.Isles.Any(I => I.Arc.Any(t => t != null)));
        }

        /// <summary>
        /// The short read-out beside each group; geometry is read only when an item is set, and
        /// unknown keys give "".
        /// </summary>
        public string Count(string key)
        {
            var L = CurLay; var it = ItemOf(L.Item); var g = it != null ? Geo : null;
            switch (key)
            {
                case "areas": return NAreas + " areas · " + Lays.Count + (Lays.Count == 1 ? " border" : " borders");
                case "item": return it == null ? "none" : N(it.L) + " × " + N(it.W);
                case "laid": { var sw = Swapped();
                    return LayWord(L) + " · " + L.Rows + (L.Rows == 1 ? " row" : " rows") + " · " + CornerWord(L)
                        + (sw > 0 ? " · " + sw + " swapped" : ""); }
                case "laying": return LayWord(L) + " · " + L.Rows + (L.Rows == 1 ? " row" : " rows");
                case "corners": { var sw = Swapped(); return CornerWord(L) + (sw > 0 ? " · " + sw + " swapped" : ""); }
                case "cuts": return OwnWords(L) + (HasCurve() ? " · " + CurveWord(L.Curves) + (g != null && g.CurvePastLimit ? " · joints too wide" : "") : "");
                case "curve": return CurveWord(L.Curves) + (g != null && g.CurvePastLimit ? " · joints too wide" : "");
                case "where": { int on, all; EdgeCount(out on, out all); int iOn, iAll; IslandCount(out iOn, out iAll);
                    return on + " of " + all
                        + (iAll > 0 ? " · " + iOn + "/" + iAll + " island" : "")
                        + (L.Drawn.Count > 0 ? " · " + L.Drawn.Count + " drawn" : ""); }
                case "steps": { var n = MySteps().Count(st => !Steps.ContainsKey(st.Key));
                    return n > 0 ? n + " to decide" : "decided"; }
                case "bas": return L.TrueSize ? "True Size" : "Hatch";
                case "own": return OwnWords(L);
                default: return "";
            }
        }

        /// <summary>
        /// Summarises where the band goes: outer edges on, island sides on when there are any, and
        /// the clicks that can be undone.
        /// </summary>
        public string WhereSum()
        {
            int on, all, isl, isla, clk = Clicks();
            EdgeCount(out on, out all);
            IslandCount(out isl, out isla);
            return on + " of " + all + " outer edges" + (isla > 0 ? " · " + isl + " of " + isla + " island sides" : "")
                + (clk > 0 ? " · undo my " + clk + " click" + (clk > 1 ? "s" : "") : "");
        }

        public string ChipState(string which)
        {
            // "on" when every one of a non-empty set is on, "part" when some are, "": 5 of 5 gives
            // "on", 3 of 5 "part", and 0 of 0 "".
            Func<int, int, string> f = (on, all) => all > 0 && on == all ? "on" : on > 0 ? "part" : "";
            if (which == "out") { int on, all; EdgeCount(out on, out all); return f(on, all); }
            if (which == "isl") { int on, all; IslandCount(out on, out all); return f(on, all); }
            if (which == "seam") { var g = Geo; return g == null ? "" : f(SeamsOn(), g.FloorSeams.Count); }
            return "";
        }

        public string ItemHint() { return ItemOf(CurLay.Item) == null ? "no border here: the field runs to your outline" : "from Project Items: the variant gives the size, finish, colour and hatch"; }
        /// <summary>
        /// The hint follows the effective corner, so a butt-corner border explains the click that
        /// swaps legs.
        /// </summary>
        public string CornersHint() { return CornerCode(CurLay) == "butt" ? "the longer leg runs to the end · click a corner in the preview and the other one does, there alone" : "where two legs meet; a shallow bend and a curve always mitre"; }
        public string BasHint() { return CurLay.TrueSize ? "the band laid at true size, like any area · the joint and the cut row follow the field" : "the band wears its variant’s Background Hatch, turned along each leg"; }

        // The Round a Curve group’s read-outs: the joint, and what laying whole or
        // tapered would open — and, past the limit, a warning
        public List<KeyValuePair<string, string>> CurveRows(out string warning)
        {
            warning = null;
            var it = ItemOf(CurLay.Item);
            var g = Geo;
            var rows = new List<KeyValuePair<string, string>>();
            if (it == null || g == null) return rows;
            Func<double, string> W = v => MadeUnits.Said(v);
            rows.Add(G("Takes", "joints up to " + W(EffJointMax(CurLay))));
            rows.Add(G("Whole", g.CurveOpen > 0 ? "joints open up to " + W(g.CurveOpen) : "none"));
            rows.Add(G("Tapered", g.CurveTaperOpen > 0 ? "whole, they would open " + W(g.CurveTaperOpen) : "none"));
            if (g.CurvePastLimit) warning = "joints open up to " + W(g.CurveOpen) + " — this unit takes " + W(EffJointMax(CurLay));
            return rows;
        }

        public string WhereHint()
        {
            // While drawing, the hint explains finishing the line; otherwise it explains clicking
            // edges.
            return Drawing != null ? "click points on the preview; double-click or Enter to finish"
                : "click any edge in the preview to put the band on it or take it off — a curve is one edge · a shared edge asks where its band sits";
        }

        public string StageNote()
        {
            // The stage note follows the mode: drawing, a border to click on, or plain navigation,
            // plus a tip to switch drafts when there are several.
            return (Drawing != null ? "click points · double-click or Enter to finish · Esc cancels"
                : ItemOf(CurLay.Item) != null ? "click an edge: band on or off · click a blue shared edge: where its band sits"
                : "wheel to zoom · drag to pan")
                + (Lays.Count > 1 ? " · click a dim area to set it" : "");
        }
    }
}
