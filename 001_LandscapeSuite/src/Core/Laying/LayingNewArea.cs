using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// Lay adding an area, pure.
    ///
    /// A run's areas are handles in its <see cref="LayingRun.Areas"/>. Picking a second outline IS the add:
    /// <see cref="Join"/> puts its handle in the run, into the floor it touches (or newly beside it)
    /// — the current floor is saved first — then it becomes current and takes the floor's shared settings.
    /// Clicking an area already in the run makes it current. <see cref="JoinLaid"/> brings in
    /// a floor already laid: its areas already in the run are recognised, the rest added as one floor.
    /// </summary>
    public static class LayingNewArea
    {
        /// <summary>A new area's handle: N1, N2 — minted here, never a written area's.</summary>
        public const string Prefix = "N";

        public const string DrawnToo = "or click a paving already drawn";
        public const string DrawFirst = "Draw It: click the outline's first corner (Esc: no area)";
        public const string DrawNext = "Draw It: the next corner, Enter closes the outline (Esc: no area)";

        /// <summary>No outline lies under the pick point — on screen out to outside its extents.</summary>
        public const string NothingInside = "No closed outline on screen holds that point — if part of the outline is off screen, zoom out, or use Pick Outlines · Draw It.";

        /// <summary>The click met something that is not a closed outline.</summary>
        public const string NotAnOutline = "That is not a closed outline: click on a closed polyline, circle, ellipse or spline, or Click Inside · Draw It.";

        /// <summary>An outline of fewer than three corners is no area: no new run.</summary>
        public const string TooFewCorners = "Draw It needs three corners at least: no area.";

        public const string AlreadyIn = "That area is in this run already: it is the one being set now.";

        /// <summary>A drawn paving's handle is not one this run wrote.</summary>
        public const string NotHardscape = "That paving is not a placed hardscape area of this project: nothing taken.";

        public const string NoAreaYet = "no area yet";
        public const string EscKeepsNothing = "Esc ends: nothing is kept";
        public const string NothingToLay = "Nothing to lay yet: click inside an outline to pave it";

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>The three ways of naming an outline, in panel order.</summary>
        public static readonly string[] WayWords = { "Click Inside", "Pick Outlines", "Draw It" };
        public static readonly string[] WayActs = { "ClickInside", "PickOutlines", "DrawIt" };

        /// <summary>Each way's own tip, same order as <see cref="WayWords"/>.</summary>
        public static readonly string[] WayTips =
        {
            "Click inside an outline: its closed lines are found round the click, a planter inside left out as a hole",
            "Click a closed outline (a polyline, a circle, a spline): every closed shape inside it is left out",
            "Draw the outline: click its corners, Enter closes it — the outline is written with the area at Lay, one Ctrl+Z",
        };

        /// <summary>Is this a new area's handle (<c>N1</c>, <c>N2</c>, …)? The letter keeps a handle
        /// apart from an element number.</summary>
        public static bool IsNew(string handle)
        {
            // A handle is "N" followed by digits only: "N" alone, "N1a" or "n1" are not new-area
            // handles.
            if (string.IsNullOrEmpty(handle) || handle.Length < 2 || handle[0] != 'N')
                return false;
            for (int k = 1; k < handle.Length; k++)
                if (handle[k] < '0' || handle[k] > '9')
                    return false;
            return true;
        }

        /// <summary>The next free handle in this run: N1, then past the highest N number used.</summary>
        public static string NextHandle(LayingRun run)
        {
            // Starts at zero so an empty or null run gives N1; gaps are not refilled, so with N1
            // and N5 in the run the next is N6.
            int highest = 0;
            if (run != null)
                foreach (string a in run.Areas)
                    if (IsNew(a)
                        && int.TryParse(a.Substring(1), System.Globalization.NumberStyles.Integer, Inv, out int n)
                        && n > highest)
                        highest = n;
            // An N number too long for an int fails TryParse and is skipped, so it never raises
            // the count.
            return Prefix + (highest + 1).ToString(Inv);
        }

        /// <summary>This run's new-run handles (N…), in lay order.</summary>
        public static List<string> NewOf(LayingRun run)
        {
            return run == null ? new List<string>() : run.Areas.Where(IsNew).ToList();
        }

        /// <summary>
        /// Bring an area into the run as its next area. An unlaid area joins by touch every
        /// floor whose first area has its key and one of whose areas it touches; those floors
        /// fold into one and every area of it takes the settings of an area already in it.
        /// Else it is a new floor beside the others, taking the run's current settings.
        /// The current floor is saved first. Then the area is current and its settings are loaded.
        /// An area already in the run only becomes current. Returns the floor it sits in.
        /// </summary>
        public static List<string> Join(LayingRun run, LayingArea added, IList<LayingArea> known)
        {
            // A handle-less area cannot be placed in any floor: the empty list means nothing
            // joined.
            if (run == null || added == null || string.IsNullOrEmpty(added.Handle))
                return new List<string>();
            // Re-adding would duplicate the handle in Areas and Floors; picking it keeps the run's
            // lists single.
            if (run.Areas.Contains(added.Handle))
            {
                // Already in: it becomes current; the floor keeps its own clip and settings.
                run.PickArea(added.Handle);
                return run.CurrentFloor;
            }
            // Known areas are keyed by handle; a duplicate handle keeps its first entry, so later
            // copies are ignored.
            Dictionary<string, LayingArea> ofThis = (known ?? new List<LayingArea>())
                .Where(a => a != null && !string.IsNullOrEmpty(a.Handle))
                .GroupBy(a => a.Handle).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // Only an unlaid area settles by touch: it joins the floors of its own key that it touches.
            List<List<string>> touched = new List<List<string>>();
            // Only floors whose first area is known and shares the added area's key are tested;
            // null and empty keys count as equal. A floor whose areas are all unknown is never
            // touched.
            if (!added.Laid)
                foreach (List<string> floor in run.Floors)
                    if (floor != null && floor.Count != 0
                        && ofThis.TryGetValue(floor[0], out LayingArea first)
                        && (first.Key ?? "") == (added.Key ?? ""))
                        foreach (string h in floor)
                            if (ofThis.TryGetValue(h, out LayingArea b) && LayFloor.Touches(b.Loops, added.Loops))
                            {
                                // One touching area is enough; break stops the same floor being
                                // listed twice.
                                touched.Add(floor);
                                break;
                            }

            // The current floor's edits are saved before Areas changes, since Current still points
            // at the old index here.
            if (run.Areas.Count > 0) run.SaveFloor();
            // Snapshot is taken after the save, so a new floor starts from the settings just in
            // effect.
            LayFloorValues m = run.Snapshot();
            run.Areas.Add(added.Handle);
            List<string> floorOf;
            if (touched.Count == 0)
            {
                floorOf = new List<string> { added.Handle };
                run.Floors.Add(floorOf);
                // Each area gets its own clone, so later edits to one floor never reach another
                // through a shared object.
                run.AreaValues[added.Handle] = m.Clone();
            }
            else
            {
                // The first touched floor stays in place in Floors; the others are emptied into
                // it, keeping the floor order.
                floorOf = touched[0];
                for (int t = 1; t < touched.Count; t++)   // every other touched floor folds into the first
                {
                    floorOf.AddRange(touched[t].Where(h => !floorOf.Contains(h)));
                    // Remove compares by reference, so it drops exactly the folded list even if
                    // another floor holds the same handles.
                    run.Floors.Remove(touched[t]);
                }
                floorOf.Add(added.Handle);
                // The settings of the first area in the folded floor that has any win; with none,
                // the run's snapshot is used.
                LayFloorValues keep = null;
                foreach (string r in floorOf)
                    if (r != added.Handle && run.AreaValues.TryGetValue(r, out LayFloorValues lv))
                    { keep = lv; break; }
                foreach (string r in floorOf)
                    run.AreaValues[r] = (keep ?? m).Clone();
            }
            // Current is an index into Areas, so it must be set after the Add; the new handle sits
            // last.
            int cur = run.Areas.IndexOf(added.Handle);
            run.Current = cur;
            // Loading the area's own settings makes the panel show the floor it now belongs to.
            if (run.AreaValues.TryGetValue(added.Handle, out LayFloorValues mine)) run.Load(mine);
            return floorOf;
        }

        /// <summary>
        /// Bring in a floor already laid: its areas already in this run are recognised (not one
        /// is added twice), the rest are added as one new floor sharing the given settings (else
        /// the run's own). When none is new, its first area becomes current.
        /// </summary>
        public static void JoinLaid(LayingRun run, IList<string> floor, LayFloorValues values)
        {
            // An empty floor has no first area to pick, so it is dropped without touching the run.
            if (run == null || floor == null || floor.Count == 0) return;
            List<string> fresh = floor.Where(h => !string.IsNullOrEmpty(h) && !run.Areas.Contains(h))
                                      .Distinct(StringComparer.Ordinal).ToList();
            if (fresh.Count == 0)
            {
                // Every handle is already in the run, so nothing is added and the floor's first
                // area just becomes current.
                run.PickArea(floor[0]);
                return;
            }
            // Saved before Areas grows, for the same reason as in Join.
            if (run.Areas.Count > 0) run.SaveFloor();
            LayFloorValues vals = values ?? run.Snapshot();
            run.Areas.AddRange(fresh);
            run.Floors.Add(new List<string>(fresh));
            // One clone each: the floor shares values, never one object.
            foreach (string h in fresh) run.AreaValues[h] = vals.Clone();
            run.Current = run.Areas.IndexOf(fresh[0]);
            // The given values are loaded as they are, matching what every fresh area was given.
            run.Load(vals);
        }

        /// <summary>
        /// The status line for areas that touch the current one: that they are one floor and one grid.
        /// </summary>
        public static string Touches(string name, double m2, int n = 1)
        {
            // The lower-case wording is for the count line, which names the item mid-sentence.
            string item = string.IsNullOrWhiteSpace(name) ? "a paving of its variant" : name.Trim();
            if (n <= 1)
                return (string.IsNullOrWhiteSpace(name) ? "A paving of its variant" : name.Trim())
                       + " (" + M2(m2) + " m², drawn) touches it: one floor, one grid";
            return n.ToString(Inv) + " areas of " + item + " touch it: one floor, one grid";
        }

        /// <summary>
        /// Fold the floors of <paramref name="others"/> (only those already in the run) into the
        /// floor of <paramref name="into"/>. The current floor is saved first; every area of the
        /// joined floor takes the settings of <paramref name="into"/>, which becomes current and
        /// is reloaded. Returns true when anything joined.
        /// </summary>
        public static bool JoinTouching(LayingRun run, string into, IEnumerable<string> others)
        {
            // The target must already be in the run; handles not in the run are skipped below
            // rather than added.
            if (run == null || string.IsNullOrEmpty(into) || !run.Areas.Contains(into) || others == null)
                return false;
            if (run.Areas.Count > 0) run.SaveFloor();
            List<string> floor = run.Floors.FirstOrDefault(f => f.Contains(into));
            // An area in Areas but in no floor gets its own floor here so the others can fold into
            // it.
            if (floor == null) { floor = new List<string> { into }; run.Floors.Add(floor); }
            bool merged = false;
            foreach (string o in others.Where(h => !string.IsNullOrEmpty(h) && run.Areas.Contains(h))
                                       .Distinct(StringComparer.Ordinal).ToList())
            {
                // Areas already in this floor are skipped, so folding twice is harmless.
                if (floor.Contains(o)) continue;
                // A handle in no floor is folded on its own.
                List<string> of = run.Floors.FirstOrDefault(f => f.Contains(o)) ?? new List<string> { o };
                foreach (string h in of) if (!floor.Contains(h)) floor.Add(h);
                run.Floors.Remove(of);
                merged = true;
            }
            // With nothing folded, no save-time settings are rewritten and current is unchanged.
            if (!merged) return false;
            // The target's own settings win; a target without stored settings takes the run's
            // snapshot.
            if (!run.AreaValues.TryGetValue(into, out LayFloorValues keep) || keep == null) keep = run.Snapshot();
            foreach (string h in floor)
                run.AreaValues[h] = keep.Clone();
            run.Current = run.Areas.IndexOf(into);
            run.Load(keep);
            return true;
        }

        /// <summary>
        /// Put a field's grid at the given angle (left as it is when its direction already gives
        /// that angle) and start it at the origin point. A field that follows an edge is left alone.
        /// </summary>
        public static void KeepGrid(LayFloorValues v, LayPt origin, double angleInUcs)
        {
            // Edge-following fields take their angle from an edge, so a fixed angle would fight
            // it.
            if (v == null || v.Field == null || LayFieldValues.IsFollow(v.Field.Direction)) return;
            LayFieldValues f = v.Field;
            double ang = LayFrame.Norm180(angleInUcs);
            // Unknown directions give null, which always forces Custom below.
            double? cur = f.Direction == LayDirection.Zero ? 0
                        : f.Direction == LayDirection.Ninety ? 90
                        : f.Direction == LayDirection.FortyFive ? 45
                        : f.Direction == LayDirection.Custom ? (double?)f.Angle : null;
            // Angles are compared after normalising the difference, so 0 and 180 count as the same
            // grid line; a 1e-6 tolerance keeps a matching preset as it is.
            if (!cur.HasValue || Math.Abs(LayFrame.Norm180(cur.Value - ang)) > 1e-6)
            {
                f.Direction = LayDirection.Custom;
                f.Angle = ang;
            }
            // The start is always moved to the origin, even when the angle is kept.
            f.Start = LayStart.Point;
            f.Point = origin;
            // The origin is set by hand here, so the grid is no longer marked as a best-fit
            // choice.
            f.BestTaken = false;
        }

        /// <summary>
        /// Offer the last drafted border as the run's band when the run has none yet: its item,
        /// lay, rows (1 to 3), corner and sizing are taken; where it goes is left unset.
        /// Returns true when the band was set.
        /// </summary>
        public static bool OfferBand(LayingRun run, DraftLay last)
        {
            // A band that already has an item is never overwritten.
            if (run == null || last == null || string.IsNullOrEmpty(last.Item) || !string.IsNullOrEmpty(run.Band.Item))
                return false;
            LayBandValues band = run.Band;
            band.Item = last.Item;
            // Any other lay word leaves the lay unset rather than guessing one.
            band.Runs = last.Lay == "soldier" ? BorderLay.Soldier
                      : last.Lay == "stretcher" ? BorderLay.Stretcher
                      : (BorderLay?)null;
            // Rows are clamped to 1..3: 0 gives 1, 5 gives 3.
            band.Rows = Math.Max(1, Math.Min(3, last.Rows));
            band.Corner = last.Corner == "mitre" ? BorderCorner.Mitre
                        : last.Corner == "butt" ? BorderCorner.Butt
                        : last.Corner == "piece" ? BorderCorner.Piece
                        : (BorderCorner?)null;
            band.Curves = last.Curves;
            band.JointMax = last.JointMax;
            band.CutToSize = last.CutToSize;
            band.CornerUnit = last.CornerUnit;
            band.Sits = last.Sits;
            // Placement belongs to the old layout's edges, so where the band goes and all per-edge
            // choices are cleared.
            band.Where = BandWhere.None;
            band.On.Clear();
            band.Off.Clear();
            band.Swapped.Clear();
            band.Seams.Clear();
            band.Steps.Clear();
            band.Drawn.Clear();
            return true;
        }

        /// <summary>
        /// Rename area handles throughout the run by the map: its areas, floors and settings,
        /// and every band key that names one of them.
        /// </summary>
        public static void Rename(LayingRun run, IDictionary<string, string> map)
        {
            // An empty map renames nothing; the run is left untouched.
            if (run == null || map == null || map.Count == 0) return;
            // Handles missing from the map pass through unchanged.
            Func<string, string> one = h => h != null && map.TryGetValue(h, out string to) ? to : h;
            Func<string, string> inKey = k =>
            {
                if (string.IsNullOrEmpty(k)) return k;
                // Pairs are applied in turn, so a map that sends A to B and B to C can rename A to
                // C depending on enumeration order.
                foreach (KeyValuePair<string, string> p in map)
                    k = ReplaceHandle(k, p.Key, p.Value);
                return k;
            };
            run.Areas = run.Areas.Select(one).ToList();
            run.Floors = run.Floors.Select(f => f.Select(one).ToList()).ToList();
            // Two old handles mapped to one new handle make ToDictionary throw on the duplicate
            // key.
            run.AreaValues = run.AreaValues.ToDictionary(kv => one(kv.Key), kv => kv.Value, StringComparer.Ordinal);
            LayBandValues band = run.Band;
            // Band keys may embed handles among other text, so they are rewritten by whole-handle
            // match, not looked up.
            band.On = new HashSet<string>(band.On.Select(inKey));
            band.Off = new HashSet<string>(band.Off.Select(inKey));
            band.Swapped = new HashSet<string>(band.Swapped.Select(inKey));
            band.Seams = band.Seams.ToDictionary(kv => inKey(kv.Key), kv => kv.Value);
            band.Steps = band.Steps.ToDictionary(kv => inKey(kv.Key), kv => kv.Value);
        }

        /// <summary>
        /// Replace a handle inside a key wherever it stands whole (no letter or digit either side of it).
        /// </summary>
        public static string ReplaceHandle(string key, string from, string to)
        {
            // Nothing to find means the key is returned as the same string, with no copy.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(from) || key.IndexOf(from, StringComparison.Ordinal) < 0)
                return key;
            StringBuilder sb = new StringBuilder();
            int at = 0;
            while (at < key.Length)
            {
                int hit = key.IndexOf(from, at, StringComparison.Ordinal);
                if (hit < 0)
                {
                    sb.Append(key, at, key.Length - at);
                    break;
                }
                // A match counts only when whole: in "N12" the handle "N1" is followed by a digit
                // and is kept.
                bool before = hit == 0 || !char.IsLetterOrDigit(key[hit - 1]);
                int end = hit + from.Length;
                bool after = end >= key.Length || !char.IsLetterOrDigit(key[end]);
                sb.Append(key, at, hit - at);
                sb.Append(before && after ? to : from);
                // The scan goes on after the match, so a replacement is never rescanned.
                at = end;
            }
            return sb.ToString();
        }

        /// <summary>A band's drawn item (paving) in lay words.</summary>
        private static string Item(string item) => string.IsNullOrWhiteSpace(item) ? "the paving" : item.Trim();

        /// <summary>"1,234.56", in the invariant culture.</summary>
        private static string M2(double m2) => m2.ToString("#,##0.00", Inv);

        /// <summary>
        /// The run's first instruction, by the chosen way, naming the other two ways.
        /// </summary>
        public static string FirstPrompt(string item, LayNewWay way)
        {
            switch (way)
            {
                case LayNewWay.PickOutlines:
                    return "Click a closed outline to pave it as " + Item(item) + ", or a paving already drawn [Click Inside/Draw It] (Esc ends)";
                case LayNewWay.DrawIt:
                    return "Draw It: click the outline's first corner to pave it as " + Item(item) + " [Click Inside/Pick Outlines] (Esc ends)";
                default:
                    return "Click inside an outline to pave it as " + Item(item) + ", or a paving already drawn [Pick Outlines/Draw It] (Esc ends)";
            }
        }

        /// <summary>The quiet follow-up once an area is in the run.</summary>
        public static string NextPrompt(LayNewWay way)
        {
            switch (way)
            {
                case LayNewWay.PickOutlines:
                    return "Click another closed outline, an edge to lay from it, or Enter to Lay";
                case LayNewWay.DrawIt:
                    return "Click inside another outline (Draw It: press it again), an edge to lay from it, or Enter to Lay";
                default:
                    return "Click inside another outline, an edge to lay from it, or Enter to Lay";
            }
        }

        /// <summary>The status once new areas are made: count, size, holes, and the promise.</summary>
        public static string Made(int newAreas, double m2, int holes)
        {
            string a = newAreas.ToString(Inv) + " new area" + (newAreas == 1 ? "" : "s");
            return a + " · " + M2(m2) + " m²"
                   + (holes == 1 ? ", the planter left out" : holes > 1 ? ", " + holes.ToString(Inv) + " holes left out" : "")
                   + ". It is written when you press Lay.";
        }

        /// <summary>A picked drawn paving's status (the promise still standing beside it).</summary>
        public static string Joined(string name, double m2, bool oneGrid)
        {
            return (string.IsNullOrWhiteSpace(name) ? "That paving" : name.Trim())
                   + " (" + M2(m2) + " m², drawn) joins" + (oneGrid ? ": same variant, it touches, one grid." : " the run.");
        }

        /// <summary>Click Inside found no trace: the boundary's worded cause, and the other ways.</summary>
        public static string TraceFailed(string why)
        {
            return "Click Inside could not trace a boundary here"
                   + (string.IsNullOrWhiteSpace(why) ? "" : " (AutoCAD said: " + why.Trim() + ")")
                   + ": use Pick Outlines (a click on the outline) or Draw It.";
        }

        /// <summary>Escape wrote nothing: the line's parting note. Null when none is due.</summary>
        public static string Cancelled(int newAreas, double m2)
        {
            // Null means no parting line when no new area was made.
            if (newAreas > 0)
                return "Nothing drawn: the new area" + (newAreas == 1 ? "" : "s") + " (" + M2(m2) + " m²) "
                       + (newAreas == 1 ? "was" : "were") + " not kept. Your choices are held for the next Lay.";
            return null;
        }

        /// <summary>Lay By Name's finished count wording.</summary>
        public static string Laid(string item, int newAreas, double m2, long pieces, bool estimated, bool trueSize)
        {
            string a = "Laid " + Item(item) + ": " + newAreas.ToString(Inv) + " new area" + (newAreas == 1 ? "" : "s")
                       + " · " + M2(m2) + " m²";
            // A piece count is shown only for true-size tiles and above zero.
            if (trueSize && pieces > 0)
                a += " · " + (estimated ? "≈ " : "") + pieces.ToString("N0", Inv) + " pieces";
            if (!trueSize) a += " · as a hatch";
            return a + ". One Ctrl+Z takes back the area" + (newAreas == 1 ? "" : "s")
                   + (trueSize ? " and its tiles together." : " and its hatch together.");
        }

        /// <summary>A new area whose clip could not be tied to its outline: the note's cause paragraph.</summary>
        public static string NotTied(string why)
        {
            return "the new area's hatch could not be tied to your outline here"
                   + (string.IsNullOrWhiteSpace(why) ? "" : " (AutoCAD said: " + why.Trim() + ")")
                   + ": it is drawn on its shape, not associative.";
        }

        /// <summary>A paving with no background hatch: the new area is drawn solid.</summary>
        public static string NoPlanHatch(string item)
        {
            return Item(item) + " has no plan hatch yet (its Background Hatch, on its card): the new area is drawn SOLID until it has one.";
        }

        /// <summary>The strip's lines while no area is yet in the run.</summary>
        public static LiveLine[] NoAreaLines(LayNewWay way)
        {
            return new[] {
                new LiveLine(way == LayNewWay.PickOutlines ? "Click a closed outline to pave it"
                             : way == LayNewWay.DrawIt ? "Draw It: click the outline's corners"
                             : "Click inside an outline to pave it", LiveTone.Live, null),
                new LiveLine("nothing is drawn until you press Lay", LiveTone.Plain, null),
                new LiveLine(EscKeepsNothing, LiveTone.Hint, null),
            };
        }

        /// <summary>The New value line: size and the promise.</summary>
        public static string NewLine(double m2) => "new: " + M2(m2) + " m² · written when you Lay";

        /// <summary>Is the seat "true" (true-size tiles)?</summary>
        public static bool TrueSizeOf(string seat) => string.Equals((seat ?? "").Trim(), "true", StringComparison.Ordinal);

        /// <summary>The what-will-lay word for the seat: "true" tiles, a "hatch".</summary>
        public static string SeatWord(bool trueSize) => trueSize ? "true" : "hatch";

        /// <summary>The strip's What line while areas are in the run: how many, how many new.</summary>
        public static string WhatLine(int areas, int newAreas, double m2)
        {
            // Areas set but none new gives null, so the line is left off.
            if (areas <= 0) return NoAreaYet;
            if (newAreas <= 0) return null;
            return newAreas == areas
                ? areas.ToString(Inv) + " new area" + (areas == 1 ? "" : "s") + " · " + M2(m2) + " m²"
                : areas.ToString(Inv) + " areas · " + newAreas.ToString(Inv) + " new · " + M2(m2) + " m²";
        }
    }
}
