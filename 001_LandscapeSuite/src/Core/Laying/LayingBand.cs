using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// The laying dialog's edge-band moves as pure, testable functions. Band keys
    /// are converted between the dialog's run keys and the lay-plan keys with
    /// PlanKey and RunKey.
    /// </summary>
    public static class LayingBand
    {
        /// <summary>Write the dialog's band values into the draft's current lay,
        /// with keys remapped from run keys to the lay's own handle.</summary>
        public static void ApplyTo(LandscapeSuite.Core.Borders.BorderDraft d, LayingRun run)
        {
            ApplyTo(d, run, run?.CurrentArea);
        }

        public static void ApplyTo(LandscapeSuite.Core.Borders.BorderDraft d, LayingRun run,
            string handle)
        {
            // A draft with no lays is left untouched, since CurLay would have nothing to point at.
            if (d == null || run == null || d.Lays.Count == 0) return;
            var b = run.Band;
            var L = d.CurLay;
            // An item the draft does not know is dropped to null rather than stored.
            L.Item = !string.IsNullOrEmpty(b.Item) && d.ItemOf(b.Item) != null ? b.Item : null;
            L.Lay = b.Runs == null ? null
                : b.Runs == BorderLay.Soldier ? "soldier" : "stretcher";
            // Rows are held to 1 through 3 here and again in SeedFrom, so both directions agree.
            L.Rows = Math.Max(1, Math.Min(3, b.Rows));
            L.Corner = b.Corner == null ? null
                : b.Corner == BorderCorner.Mitre ? "mitre"
                : b.Corner == BorderCorner.Butt ? "butt" : "piece";
            L.Curves = b.Curves;
            // A zero or negative joint limit is stored as null, meaning no limit.
            L.JointMax = b.JointMax > 0 ? b.JointMax : (double?)null;
            L.CutToSize = b.CutToSize;
            L.CornerUnit = b.CornerUnit;
            L.TrueSize = run.TrueSize;
            // Without a band the position is reset to Centred, so a stale position is never kept.
            L.Sits = b.HasBand ? b.Sits : BandSits.Centred;
            L.Swap = new HashSet<string>(b.Swapped.Select(k => PlanKey(k, handle)));
            // deep copies, so the lay never shares the dialog's point lists
            L.Drawn = b.Drawn.Select(x => new List<LandscapeSuite.Core.Lay.LayPt>(x)).ToList();

            // All click lists are cleared before they are rebuilt from the dialog, so nothing from
            // a previous write lingers.
            L.On.Clear(); L.Off.Clear(); L.IsleOff.Clear(); L.Seams.Clear(); L.Nbr.Clear();
            var holes = d.Holes(L);
            switch (b.Where)
            {
                case BandWhere.Outline:
                    L.PickEdges = false;
                    foreach (var h in holes) L.Islands[h.Key] = false;
                    break;
                case BandWhere.Holes:
                    L.PickEdges = true;
                    foreach (var h in holes) L.Islands[h.Key] = true;
                    break;
                case BandWhere.Seams:
                    // no island bands; every floor seam gets a centred band
                    L.PickEdges = true;
                    foreach (var h in holes) L.Islands[h.Key] = false;
                    // The geometry is refreshed before its floor seams are read, since the lay was
                    // just changed above.
                    d.Changed();
                    var seamG = d.Geo;
                    if (seamG != null)
                        foreach (var fs in seamG.FloorSeams) L.Seams[fs.Key] = "c";
                    break;
                default:
                    L.PickEdges = true;
                    foreach (var h in holes) L.Islands[h.Key] = false;
                    break;
            }
            foreach (var k in b.Off)
            {
                var key = PlanKey(k, handle);
                // Island keys go to IsleOff and the rest to Off; the On loop below splits the same
                // way.
                if (IsIsland(key)) L.IsleOff.Add(key);
                else L.Off.Add(key);
            }
            foreach (var k in b.On)
            {
                var key = PlanKey(k, handle);
                // An on-click on any island edge turns the whole hole on, matching the
                // one-unit-per-hole rule of SeedFrom and Toggle.
                if (IsIsland(key)) L.Islands[IslandOf(key)] = true;
                else L.On.Add(key);
            }

            // Seam rules go to the lay's floor seams, its neighbour seams, or
            // else the draft's seam pairs.
            if (b.Seams.Count > 0)
            {
                // Refresh the geometry again, because the click lists changed since the Seams case
                // above.
                d.Changed();
                var g = d.Geo;
                var floorKeys = g == null
                    ? new HashSet<string>()
                    : new HashSet<string>(g.FloorSeams.Select(x => x.Key));
                foreach (var kv in b.Seams)
                {
                    // A key is matched to floor seams first, then neighbour seams, and only then
                    // kept as a draft pair.
                    if (floorKeys.Contains(kv.Key)) L.Seams[kv.Key] = kv.Value;
                    else if (g != null && g.NbrSeams.Any(x => x.Key == kv.Key)) L.Nbr[kv.Key] = kv.Value;
                    else d.Pairs[kv.Key] = kv.Value;
                }
            }

            // Steps the dialog names are merged in; steps it doesn't name stay.
            foreach (var kv in b.Steps) d.Steps[kv.Key] = kv.Value;
            // One last refresh so the draft reflects the merged steps.
            d.Changed();
        }

        /// <summary>Read a lay's edge band into the dialog. Keys arrive in the
        /// lay's own handle and leave as run keys.</summary>
        public static void SeedFrom(LayingRun run, DraftLay L)
        {
            SeedFrom(run, L, run?.CurrentArea);
        }

        /// <summary>Read a lay's edge band into the dialog, keys remapped
        /// against the given handle.</summary>
        public static void SeedFrom(LayingRun run, DraftLay L, string handle)
        {
            SeedFrom(run, L, handle, null);
        }

        /// <summary>Read a lay's edge band into the dialog, classifying with
        /// the draft's holes and floor seams when the draft is at hand, and
        /// with the lay's own island keys otherwise.</summary>
        public static void SeedFrom(LayingRun run, DraftLay L, string handle, LandscapeSuite.Core.Borders.BorderDraft d)
        {
            if (run == null || L == null) return;
            var b = run.Band;
            b.Item = L.Item;
            b.Runs = L.Lay == "soldier" ? BorderLay.Soldier
                   : L.Lay == "stretcher" ? BorderLay.Stretcher : (BorderLay?)null;
            b.Rows = Math.Max(1, Math.Min(3, L.Rows));
            b.Corner = L.Corner == "mitre" ? BorderCorner.Mitre
                     : L.Corner == "butt" ? BorderCorner.Butt
                     : L.Corner == "piece" ? BorderCorner.Piece : (BorderCorner?)null;
            b.Curves = L.Curves;
            b.JointMax = L.JointMax;
            b.CutToSize = L.CutToSize;
            b.CornerUnit = L.CornerUnit;
            b.Sits = L.Sits;
            b.Swapped = new HashSet<string>(L.Swap.Select(k => RunKey(k, handle)));
            b.Drawn = L.Drawn.Select(x => new List<LandscapeSuite.Core.Lay.LayPt>(x)).ToList();
            b.On.Clear(); b.Off.Clear(); b.Seams.Clear();

            // Without a draft the lay's own island keys stand in for the hole list.
            var holesKeys = d?.Holes(L).Select(h => h.Key).ToList()
                ?? L.Islands.Keys.ToList();
            // A hole counts as banded unless its island flag is stored as false, so a hole missing
            // from Islands is banded.
            var onList = holesKeys.Where(h => !(L.Islands.TryGetValue(h, out var v) && v == false)).ToList();
            // the floor seam keys of this lay's geometry, when it can be read
            var floorSeamKeys = new List<string>();
            if (d != null)
            {
                int i = d.Lays.IndexOf(L);
                try
                {
                    // GeoOf may throw, and the lay is then read as having no floor seams, which
                    // rules out the Seams choice.
                    var g = i >= 0 ? d.GeoOf(i) : null;
                    if (g != null) floorSeamKeys = g.FloorSeams.Select(fs => fs.Key).ToList();
                }
                catch { /* unreadable geometry: no floor seams */ }
            }
            // a lay with seam rules that carry a band, no outline bands and no
            // island bands reads as a Seams lay
            bool anySeamRule = L.Seams.Values.Any(LayBandValues.SeamHasBand);
            // The order matters: PickEdges false always means Outline, and Holes is tested before
            // Seams and Draw, so a lay that fits several of them takes the first.
            if (!L.PickEdges) b.Where = BandWhere.Outline;
            else if (holesKeys.Count > 0 && onList.Count == holesKeys.Count && L.On.Count == 0)
                b.Where = BandWhere.Holes;
            else if (anySeamRule && floorSeamKeys.Count > 0 && L.On.Count == 0
                && onList.Count == 0)
                b.Where = BandWhere.Seams;
            else if (L.Drawn.Count > 0 && L.On.Count == 0 && onList.Count == 0
                && !anySeamRule) b.Where = BandWhere.Draw;
            else b.Where = BandWhere.None;

            // Outline keeps the lay's Off list; every other choice its On list
            if (b.Where == BandWhere.Outline)
                foreach (var k in L.Off) b.Off.Add(RunKey(k, handle));
            else
                foreach (var k in L.On) b.On.Add(RunKey(k, handle));
            // outside Holes, each banded hole becomes one whole-hole unit on On
            if (b.Where != BandWhere.Holes)
                foreach (var h in onList) b.On.Add(RunKey(h + ":0", handle));
            // Island off-clicks are added under every choice, not only Outline, so switched-off
            // hole edges survive the round trip.
            foreach (var k in L.IsleOff) b.Off.Add(RunKey(k, handle));
            foreach (var kv in L.Seams) b.Seams[kv.Key] = kv.Value;
            // Seams: a floor seam without its own entry is stated as none
            if (b.Where == BandWhere.Seams)
                foreach (var k in floorSeamKeys)
                    if (!b.Seams.ContainsKey(k)) b.Seams[k] = "none";
            // Neighbour rules are written last and win over a floor seam rule with the same key.
            foreach (var kv in L.Nbr) b.Seams[kv.Key] = kv.Value;
        }

        /// <summary>The signature a placed lay would have after being read into
        /// the dialog and written back. The draft's lay and cursor are restored
        /// afterwards; a lay not in the draft reports its stored signature.</summary>
        public static string PlacedSignature(LandscapeSuite.Core.Borders.BorderDraft d,
            LandscapeSuite.Core.Borders.DraftLay placed, string handle)
        {
            if (d == null || placed == null) return "";
            int i = d.Lays.IndexOf(placed);
            // A lay not in the draft cannot be written back, so its stored signature is returned.
            if (i < 0) return placed.Signature();
            int cur = d.Cur;
            // A fresh run is used so the user's open dialog state is not disturbed.
            var run = new LayingRun { TrueSize = placed.TrueSize };
            SeedFrom(run, placed, handle, d);
            // A clone stands in for the stored lay, so ApplyTo writes into it and the placed lay
            // keeps its values.
            var draft = placed.Clone();
            try
            {
                d.Lays[i] = draft;
                d.Cur = i;
                d.Changed();
                ApplyTo(d, run, handle);
                return draft.Signature();
            }
            finally
            {
                // The finally block puts back the stored lay and cursor even when ApplyTo throws.
                d.Lays[i] = placed;
                d.Cur = cur;
                d.Changed();
            }
        }

        public static bool IsIsland(string key)
        {
            // Two or more colons mark an island key, so "H:0:4" counts and "H:4" does not; a null
            // key counts as no island.
            return (key ?? "").Count(ch => ch == ':') >= 2;
        }

        private static string IslandOf(string key)
        {
            var k = key ?? "";
            int i = k.LastIndexOf(':');
            // Dropping the last segment gives the hole's key, so "H:0:4" yields "H:0"; a key with
            // no colon past the start is returned whole.
            return i > 0 ? k.Substring(0, i) : k;
        }

        /// <summary>Outline: edge bands are read by their off-clicks.</summary>
        public static bool OnByChips(BandWhere w) => w == BandWhere.Outline;

        public static bool HolesByChips(BandWhere w) => w == BandWhere.Holes;

        // -------------------------------------------------------- hit, toggle

        /// <summary>Nearest band feature to a point, within tolerance: a corner
        /// box first, then loop edges and island edges. Nulls when nothing's near.</summary>
        public static BandClick Hit(LandscapeSuite.Core.Borders.PlanGeo g, LayPt mm, double tolMm)
        {
            if (g == null) return null;
            BandClick best = null;
            // The tolerance starts as the best distance, so only features within tolMm can win.
            double bd = tolMm;
            foreach (var c in g.Corners)
            {
                double d = (c.At - mm).Length;
                if (d <= bd) { bd = d; best = new BandClick { Corner = c.Key, At = c.At }; }
            }
            // A corner within tolerance wins outright, even when an edge lies closer.
            if (best != null) return best;
            for (int L = 0; L < g.Loops.Count; L++)
            {
                var lp = g.Loops[L];
                var p = lp.Pts;
                for (int i = 0; i < p.Count; i++)
                {
                    // The modulo closes the loop, so the last point joins back to the first.
                    double d = Dist(mm, p[i], p[(i + 1) % p.Count]);
                    // Ties keep the later feature, as "<=" replaces the current best.
                    if (d <= bd)
                    {
                        bd = d;
                        best = new BandClick { Keys = new List<string>(lp.Keys[i]), Loop = L, Edge = i,
                            Arc = lp.Arc != null ? lp.Arc[i] : null };
                    }
                }
            }
            // An island outline is clickable too, on its hole outline when it
            // has one.
            for (int M = 0; M < g.Isles.Count; M++)
            {
                var isl = g.Isles[M];
                // The hole outline is preferred over the island's own outline when it exists.
                var p = isl.HolePts ?? isl.Pts;
                if (p == null) continue;
                // Edges past the key count are skipped, so a point list longer than its keys
                // cannot index past them.
                for (int i = 0; i < p.Count && i < isl.Keys.Count; i++)
                {
                    double d = Dist(mm, p[i], p[(i + 1) % p.Count]);
                    if (d <= bd)
                    {
                        bd = d;
                        best = new BandClick { Keys = new List<string>(isl.Keys[i]), Island = M,
                            Edge = i, Arc = isl.Arc != null && i < isl.Arc.Count ? isl.Arc[i] : null };
                    }
                }
            }
            return best;
        }

        /// <summary>Apply a click to the band: a corner toggles its swap, a hole
        /// edge toggles the whole hole, any other edge (or whole curve) toggles
        /// its band. Returns a note for the user, or null for no move.</summary>
        public static string Toggle(LayingRun run, LandscapeSuite.Core.Borders.PlanGeo g,
            BandClick c)
        {
            return Toggle(run, g, c, run?.CurrentArea);
        }

        public static string Toggle(LayingRun run, LandscapeSuite.Core.Borders.PlanGeo g,
            BandClick c, string handle)
        {
            if (run == null || c == null) return null;
            var b = run.Band;
            if (c.Corner != null)
                return LayEdgePick.CornerWords(
                    LayEdgePick.ToggleCorner(b.Swapped, RunKey(c.Corner, handle)));
            var list = new List<string>(c.Keys);
            if (c.Arc != null && g != null)
            {
                // a curve is one edge end to end: every segment joins the unit
                list.Clear();
                // Every segment carrying the same curve id is gathered, so one click toggles the
                // whole curve.
                if (c.Island >= 0)
                {
                    var isl = g.Isles[c.Island];
                    for (int i = 0; i < isl.Keys.Count; i++)
                        if (i < isl.Arc.Count && isl.Arc[i] == c.Arc) list.AddRange(isl.Keys[i]);
                }
                else
                {
                    var lp = g.Loops[c.Loop];
                    for (int i = 0; i < lp.Keys.Count; i++)
                        if (lp.Arc[i] == c.Arc) list.AddRange(lp.Keys[i]);
                }
            }
            list = list.Select(k => RunKey(k, handle)).ToList();
            // an island reads against the Holes choice, an outline edge
            // against the Outline choice
            bool byChips = c.Island >= 0 ? HolesByChips(b.Where) : OnByChips(b.Where);
            // one whole-hole unit per hole, on the band's own On list
            if (c.Island >= 0 && !byChips && list.Count > 0)
            {
                // The hole is found from the plan form of the first key, since run keys carry no
                // handle.
                string isle = IslandOf(PlanKey(list[0], handle));
                var whole = b.On.Where(k => IsIsland(PlanKey(k, handle))
                    && IslandOf(PlanKey(k, handle)) == isle).ToList();
                // Any On entry for this hole turns it off; otherwise only the first key is added
                // as the hole's unit.
                if (whole.Count > 0)
                {
                    foreach (var k in whole) b.On.Remove(k);
                    return "no band round that hole";
                }
                b.On.Add(list[0]);
                return "a band round that hole";
            }
            bool bothOff = false;
            // If any segment has a band, the banded ones are toggled off; if none has, all are
            // toggled on, so a mixed curve ends uniform.
            bool any = list.Any(k => LayEdgePick.HasBand(b, k, byChips));
            foreach (var k in list)
                if (LayEdgePick.HasBand(b, k, byChips) == any)
                    bothOff = LayEdgePick.ToggleBand(b, k, byChips);
            if (c.Arc != null)
                return bothOff
                    ? "the band runs round the whole curve"
                    : "no band on the curve: the field runs to your outline there";
            return bothOff
                ? "the band runs along that edge"
                : "no band on that edge: the field runs to your outline there";
        }

        // ------------------------------------------------- shared neighbour seams

        /// <summary>Index in g.NbrSeams of a shared seam either of whose keys is
        /// key (-1 when none).</summary>
        public static int NeighbourSeam(LandscapeSuite.Core.Borders.PlanGeo g, string key)
        {
            if (g == null || string.IsNullOrEmpty(key)) return -1;
            for (int i = 0; i < g.NbrSeams.Count; i++)
                if (g.NbrSeams[i].Key == key || LandscapeSuite.Core.Borders.BorderPlan.PairKey(g.NbrSeams[i]) == key) return i;
            return -1;
        }

        /// <summary>Does a shared seam carry a band on this side, as the dialog reads
        /// it.</summary>
        public static bool NeighbourHasBand(LayingRun run, LandscapeSuite.Core.Borders.PlanGeo g, int x, string handle)
        {
            if (run == null || g == null || x < 0 || x >= g.NbrSeams.Count
                || x >= g.Conns.Count) return false;
            var ns = g.NbrSeams[x];
            var pc = g.Conns[x];
            var b = run.Band;
            if (pc.Choice == "off") return false;
            // Any choice other than "a" on a full seam counts as banded without looking at edge
            // keys.
            if (pc.Choice != "a" && ns.Full) return true;
            var keys = SeamEdgeKeys(g, ns).Select(k => RunKey(k, handle)).ToList();
            if (ns.Isle >= 0)
            {
                // A seam over an island hole reads as that hole's band: under
                // Holes unless switched off, otherwise only when the hole's
                // whole-hole unit is on the On list.
                if (HolesByChips(b.Where)) return !keys.Any(b.Off.Contains);
                string isle = g.Isles[ns.Isle].Key;
                if (b.On.Any(k => IsIsland(PlanKey(k, handle)) && IslandOf(PlanKey(k, handle)) == isle))
                    return !keys.Any(b.Off.Contains);
                return false;
            }
            bool byChips = OnByChips(b.Where);
            return keys.Any(k => LayEdgePick.HasBand(b, k, byChips));
        }

        /// <summary>One step round a shared neighbour seam's rules, applied to the
        /// whole seam group.</summary>
        public static string StepNeighbourSeam(LayingRun run, LandscapeSuite.Core.Borders.PlanGeo g, string key,
            string handle)
        {
            int x = NeighbourSeam(g, key);
            // The seam must also have a matching connection entry, since Conns is indexed
            // alongside NbrSeams.
            if (run == null || x < 0 || x >= g.Conns.Count) return null;
            var b = run.Band;
            var pc = g.Conns[x];
            var group = LandscapeSuite.Core.Borders.BorderPlan.SeamGroup(g, x);
            if (pc.Kind == LandscapeSuite.Core.Borders.ConnKind.Free)
            {
                bool on = NeighbourHasBand(run, g, x, handle);
                foreach (var xx in group)
                {
                    var s = g.NbrSeams[xx];
                    var keys = SeamEdgeKeys(g, s).Select(k => RunKey(k, handle)).ToList();
                    if (on)
                    {
                        // an outline edge switched on by hand is simply
                        // switched off again instead of recording an override
                        if (!OnByChips(b.Where) && s.Isle < 0
                            && keys.Any(b.On.Contains))
                        {
                            foreach (var kk in keys) b.On.Remove(kk);
                            b.Seams.Remove(s.Key);
                            continue;
                        }
                        b.Seams[s.Key] = "off";
                        continue;
                    }
                    b.Seams.Remove(s.Key);
                    if (s.Isle >= 0)
                    {
                        foreach (var kk in keys) b.Off.Remove(kk);
                        // outside Holes, bring back the hole's whole-hole unit
                        if (!HolesByChips(b.Where) && keys.Count > 0) b.On.Add(keys[0]);
                    }
                    else if (OnByChips(b.Where))
                        foreach (var kk in keys) b.Off.Remove(kk);
                    else foreach (var kk in keys) b.On.Add(kk);
                }
                return on ? "that shared edge: no band"
                          : "that shared edge: a band on this side";
            }
            var ns = g.NbrSeams[x];
            var swords = pc.Kind == LandscapeSuite.Core.Borders.ConnKind.Same
                ? new[] { "c", LandscapeSuite.Core.Borders.BandAt.In(ns.A), LandscapeSuite.Core.Borders.BandAt.In(ns.B), "bb" }
                : new[] { "bb", LandscapeSuite.Core.Borders.BandAt.Only(ns.A), LandscapeSuite.Core.Borders.BandAt.Only(ns.B) };
            // A choice not in the cycle gives index -1, so the step lands on the first entry.
            var next = swords[(Array.IndexOf(swords, pc.Choice) + 1 + swords.Length) % swords.Length];
            foreach (var xx in group)
                b.Seams[LandscapeSuite.Core.Borders.BorderPlan.PairKey(g.NbrSeams[xx])] = next;
            var word = next == "c" ? "one band, centred"
                : next == "bb" ? "back to back"
                : next.StartsWith("in:", StringComparison.Ordinal) ? "one band, in one area"
                : "only one area's band";
            return "that shared edge: " + word;
        }

        /// <summary>The keys a seam's edge is made of: an outline loop's edge or an
        /// island hole's edge — empty when the stored edge is out of range.</summary>
        private static List<string> SeamEdgeKeys(LandscapeSuite.Core.Borders.PlanGeo g, LandscapeSuite.Core.Borders.PlanSeam ns)
        {
            if (ns.Isle >= 0)
                return (ns.Isle < g.Isles.Count
                        && ns.Edge >= 0 && ns.Edge < g.Isles[ns.Isle].Keys.Count)
                    ? g.Isles[ns.Isle].Keys[ns.Edge]
                    : new List<string>();
            return (ns.Loop >= 0 && ns.Loop < g.Loops.Count
                    && ns.Edge >= 0 && ns.Edge < g.Loops[ns.Loop].Keys.Count)
                ? g.Loops[ns.Loop].Keys[ns.Edge]
                : new List<string>();
        }

        // ------------------------------------------------ plan-key conversions

        // Run keys read "e{n}:{rest}"; plan keys read "{handle}:{rest}" for n = 0
        // and "{handle}:{n-1}:{rest}" otherwise. Joint keys ("a>b") convert
        // both halves. PlanKey and RunKey are inverses of each other.

        // A run key that is not in the e-form passes through unchanged.
        public static string PlanKey(string runKey, string handle)
        {
            if (string.IsNullOrEmpty(runKey) || string.IsNullOrEmpty(handle)) return runKey;
            // A joint key "a>b" converts each half on its own, so "e0:3>e2:5" with handle "H"
            // becomes "H:3>H:1:5".
            int gt = runKey.IndexOf('>');
            if (gt > 0) return PlanKey(runKey.Substring(0, gt), handle) + ">" + PlanKey(runKey.Substring(gt + 1), handle);
            var m = RunEdge.Match(runKey);
            if (!m.Success) return runKey;
            int ord = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // Ordinal 0 drops the number: "e0:7" becomes "H:7", while "e3:7" becomes "H:2:7", so
            // plan keys with one colon belong to the first edge set.
            return ord == 0 ? handle + ":" + m.Groups[2].Value
                : handle + ":" + (ord - 1).ToString(CultureInfo.InvariantCulture) + ":" + m.Groups[2].Value;
        }

        // Keys with a comma, keys of another handle and keys whose ordinal is
        // not a number pass through unchanged.
        public static string RunKey(string planKey, string handle)
        {
            if (string.IsNullOrEmpty(planKey) || string.IsNullOrEmpty(handle)) return planKey;
            int gt = planKey.IndexOf('>');
            if (gt > 0) return RunKey(planKey.Substring(0, gt), handle) + ">" + RunKey(planKey.Substring(gt + 1), handle);
            // A key with a comma is left as it is rather than split into handle and ordinal.
            if (planKey.IndexOf(',') >= 0) return planKey;
            if (!planKey.StartsWith(handle + ":", StringComparison.Ordinal)) return planKey;
            string rest = planKey.Substring(handle.Length + 1);
            int colon = rest.IndexOf(':');
            // A single part after the handle is the e0 form, so "H:7" reads back as "e0:7".
            if (colon < 0) return "e0:" + rest;
            // A non-numeric middle part leaves the whole key unchanged, so such keys never gain an
            // e-prefix.
            if (!int.TryParse(rest.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ord))
                return planKey;
            return "e" + (ord + 1).ToString(CultureInfo.InvariantCulture) + ":" + rest.Substring(colon + 1);
        }

        private static readonly Regex RunEdge = new Regex(@"^e(\d+):(.+)$");

        private static double Dist(LayPt p, LayPt a, LayPt b)
        {
            var ab = b - a;
            double l2 = ab.Dot(ab);
            // A segment shorter than about 1e-9 is treated as a point, avoiding division by near
            // zero.
            if (l2 < 1e-18) return (p - a).Length;
            // t is held to 0 through 1 so the distance is to the segment, not its endless line.
            double t = Math.Max(0.0, Math.Min(1.0, (p - a).Dot(ab) / l2));
            return ((a + ab * t) - p).Length;
        }
    }

    public sealed class BandClick
    {
        public List<string> Keys = new List<string>();  // edge keys of the hit
        public int Loop = -1;
        public int Island = -1;
        public int Edge = -1;
        public string Corner;   // corner-key route: a box click, not an edge
        public string Arc;      // drawn curve id when the hit is a curve segment
        public LayPt At;
        public override string ToString()
            => Corner != null ? "corner " + Corner
               : (Island >= 0 ? "island " : "edge ") + string.Join(",", Keys);
    }
}
