using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    // The right-hand Placed Fence tab's pure half: the panels offered
    // for a picked run, its Bill and live line words, the values a run opens on, the name its fixing was
    // last shown under, a "Fence Card…" edit laid over its blend, and the lay-again actions. It never
    // touches the drawing or the blind; FencesOps does. The gate button sits on the tab too — a gate is
    // its own type clicked onto the run
    public static partial class FenceTab
    {
        /// <summary>
        /// Shown as the tile's title word when no run is picked; the remaining constants are the
        /// tab's row keys, tips and the action names its cells carry.
        /// </summary>
        public const string TheFence = "The Fence";           // the tile's name when nothing is picked
        public const string OnTheWall = "On the Wall";        // its fixing, anchoring by holes drilled in
        public const string InTheGround = "In the Ground";    // its fixing, post by post in concrete
        public const string FenceActs = "Fence";              // the live panel's name
        public const string HeightKey = "Height";
        public const string CentresKey = "Posts";
        public const string PanelsKey = "Panels";
        public const string LastKey = "Last Panel";
        public const string FixKey = "Fixing";
        public const string FromFaceKey = "Offset";
        /// <summary>
        /// SitsKey and SideKey share the text "Side", so any lookup keyed by these strings cannot
        /// tell the wall Side row from the ground Side row.
        /// </summary>
        public const string SitsKey = "Side";
        public const string FollowsKey = "Follow";
        public const string FootingKey = "Footing";
        public const string SideKey = "Side";
        public const string GatesKey = "Gates";
        public const string GatesAct = "Click to Add";           // the gates button on The Fence panel
        public const string GateFacingWord = "Along";            // the gate's card word (HardFacings.Fence)
        public const string GateFacingTip = "Facing · Along: a gate turns with its fence at the spot you click; which side it opens (Swings In · Swings Out) is its Gate Card's.";
        public const double StartFromFace = 75d;              // a brick kerb's back distance (Start)
        public const string HeightTip = "The fence's height for this run (its card's to start with; a value changed here is kept for the next run of this fence).";
        public const string CentresTip = "The furthest two posts may stand apart on this run (its card's to start with).";
        public const string PanelsTip = "Equal Ends: each leg's panels equal, at or under the post spacing. From the Start: whole panels at the post spacing, the last of each leg cut.";
        public const string WallFixTip = "Base Plates: every post bolted to the wall's top on a plate. Core Drilled: every post set in a hole drilled into the wall, grouted. Side Fixed: every post bracketed to the wall's face.";
        public const string FromFaceTip = "Offset, Face A or Face B: the posts' centres this far in from that face of the wall. Side Fixed: the posts' centres this far out from the face.";
        public const string SitsTip = "Side: where the fence stands on the wall's top — Centred on its middle, or the Offset in from Face A or Face B.";
        public const string FollowsTip = "On: the fence is hosted by the wall; move or stretch the wall and Health says Host Moved, Follow sets it back. Off: it stays where it was laid.";
        public const string GroundFixTip = "Post Footing: every post in a concrete footing (counted in m³). Root Fixed: driven root sockets, no concrete. Base Plates on Slab: every post bolted down on a plate.";
        public const string FootingTip = "Each post's concrete footing: square × deep, in the project's unit (counted in m³).";
        public const string SideTip = "Centred: the posts' centres on your line. Left or Right: the posts' face on your line, the fence on that side of it.";
        public const string GatesTip = "Click to Add: after each run is drawn, click on it where a gate goes (Enter: no more); the fence opens round it, a post either side.";
        public const string TabId = "LS_PLACEDFENCE_TAB";
        public const string MixedOther = "Pick fence runs only";       // a shelf, a wall, anything else picked
        public const string MixedTypes = "Pick runs of one fence";
        public const string ActWay = "FenceWay";             // hostpath — moves each run (wall or ground)
        /// <summary>
        /// Every size action starts with SizeActPrefix, because IsSizeAct tells a numeric box from
        /// a pick-list button by that prefix alone; a new size action must keep it.
        /// </summary>
        public const string ActHeight = "FenceSize:H";       // sizepl — a price row's numbers start a change
        public const string ActCentres = "FenceSize:C";
        public const string ActFromFace = "FenceSize:FF";
        public const string ActFootW = "FenceSize:FW";
        public const string ActFootD = "FenceSize:FD";
        public const string ActPanels = "FencePanels";
        public const string ActWallFix = "FenceWallFix";     // runwallfix — a wall run's Fixing holding
        public const string ActSits = "FenceSits";           // runanchor — Side on the wall
        public const string ActFollows = "FenceFollows";     // runfollow — a wall run is hosted or left alone
        public const string ActGroundFix = "FenceGroundFix"; // rungroundfix — a ground run's Fixing holding
        public const string ActSide = "FenceSide";           // runright — which side of your line the posts sit on
        public const string ActGates = "FenceGates";         // the gates button — clicks per run, Enter to end
        public const string ActRelay = "FenceRelay";         // its lay-again button name
        public const string ActCard = "FenceCard";           // the tab's "Fence Card…" edit — this fence's type, all its types after
        public const string SizeActPrefix = "FenceSize:";    // the size edits' action names
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // the fixing a WALL run is held by: plates every post bolted, core drilled into the wall, side
        // brackets to its face. Holding by row so a new kind is one row of the table
        public static readonly string[] WallFixes = { "plate", "core", "side" };
        /// <summary>
        /// Must stay index-aligned with WallFixes: Apply stores WallFixes[i] for the row i the
        /// button reports, and WallFixCell maps the stored value back to the same row.
        /// </summary>
        public static readonly string[] WallFixWords = { "Base Plates", "Core Drilled", "Side Fixed" };
        public static bool IsWall(string wayId)
        {
            // Only the "onwall" way counts as a wall run (case ignored); null and every other id,
            // including "path" and "edge", are treated as ground.
            return string.Equals(wayId, "onwall", StringComparison.OrdinalIgnoreCase);
        }
        private static TabCell FacingLine()
        {
            var line = TabCell.Line(GateFacingWord, 0d, false); line.Tip = GateFacingTip; return line;
        }
        // the Fixing panel's name follows the run's way (a kerb line's panel is Foundation)
        public static List<string> OwnPanels(string wayId)
        {
            return new List<string> { TheFence, IsWall(wayId) ? OnTheWall : InTheGround };
        }
        public static List<string> Panels(string wayId)
        {
            var names = new List<string> { "What", "Way" };
            names.AddRange(OwnPanels(wayId));    // The Fence (Height, Posts, Panels, Last, its gates) and the way's own Fixing panel, two in Start
            names.Add("Live");                   // The Bill column's panels: Live and Finish, one group per kind in use
            names.Add("Finish");
            return names;
        }
        // The way's level buttons — a fence runs along a path, round an edge or on a wall, and the button
        // names the word
        public static readonly string[] WayWords = { "Along a Path", "Round an Edge", "On a Wall" };
        public static readonly string[] WayValues = { "path", "edge", "onwall" };
        /// <summary>
        /// Returns the index of v, or start (0, the first row) when v is null or not listed, so a
        /// missing or unknown stored value shows the first row instead of failing.
        /// </summary>
        private static int Ix(string[] values, string v, int start = 0)
        {
            int i = Array.IndexOf(values, v ?? ""); return i >= 0 ? i : start;
        }
        // which holding button the way's run wears (path and edge hold in the ground)
        public static int WallFixCell(FenceRunVals v)
        {
            return Ix(WallFixes, v == null ? "" : v.WallFix);
        }
        public static int SitsCell(FenceRunVals v)
        {
            return Ix(SitsValues, v == null ? "" : v.Sits);
        }
        public static int GroundFixCell(FenceRunVals v)
        {
            return Ix(GroundFixes, v == null ? "" : v.GroundFix);
        }
        public static int LineSideCell(FenceRunVals v)
        {
            return Ix(LineSides, v == null ? "" : v.LineSide);
        }
        public static int WayCell(string way)
        {
            return Ix(WayValues, way);
        }
        /// <summary>
        /// These three arrays are index-aligned with each other as well as with the words; Apply
        /// takes the row number as the index into the value array.
        /// </summary>
        public static readonly string[] SitsValues = { "centre", "face", "back" };
        public static readonly string[] SitsWords = { "Centred", "Face A", "Face B" };
        public static readonly string[] PanelsWords = { "Equal Ends", "From the Start" };
        public static readonly string[] FollowsWords = { "On", "Off" };
        // the fixing a GROUND run is held by: a footing under the posts, driven root sockets, a plate
        // on a slab
        public static readonly string[] GroundFixes = { "footing", "root", "slab" };
        /// <summary>
        /// Index-aligned with GroundFixes. Note that Start and Over translate the card's "plate" to
        /// and from "slab", so the card's word and the run's word differ for this row.
        /// </summary>
        public static readonly string[] GroundFixWords = { "Post Footing", "Root Fixed", "Base Plates on Slab" };
        // which side of the laid line the posts sit on
        public static readonly string[] LineSides = { "centre", "left", "right" };
        public static readonly string[] LineSideWords = { "Centred", "Left", "Right" };
        public static string LastWords(bool lastCut)
        {
            return lastCut ? "Cut" : "None";          // the Last panel's two holdings, read left to right
        }
        // one entry per (fence, variant) made this session: a fence's next picking, and the next lay of
        // the same fence, open with what it last had (within this DWG, for now). A fence kept this
        // way skips its one-time default fixing — what you set here is what it is made to
        private static readonly Dictionary<string, FenceRunVals> _kept =
            new Dictionary<string, FenceRunVals>(StringComparer.Ordinal);
        /// <summary>
        /// The "|" separator keeps ("a", "b|c") and ("a|b", "c") distinct only when ids contain no
        /// "|"; null parts become empty, so a null and an empty id share a key.
        /// </summary>
        public static string KeyOf(string itemId, string variantKey)
        {
            return (itemId ?? "") + "|" + (variantKey ?? "");
        }
        // what a fence's run shows the first time it is drawn: its card's own values
        public static FenceRunVals Start(FenceCard card)  // the card's values — what this run is made to (any kind)
        {
            var v = new FenceRunVals();
            if (card == null) return v;
            v.HeightMm = card.H;
            v.CentresMm = card.Spacing;
            // A card with no LastCut value (null) counts as cut; only an explicit false opens the
            // run on None.
            v.LastCut = card.LastCut != false ? 1 : 0;
            var fix = card.Choice("fence_fix");
            // The card's "plate" becomes the run's "slab", its "root" stays "root", and anything
            // else, including a missing choice, falls back to "footing".
            v.GroundFix = fix == "plate" ? "slab" : fix == "root" ? "root" : "footing";
            v.FootWMm = card.FootW;                       // the footing the run is laid with (a kerb-fence card has none)
            v.FootDMm = card.FootD;
            v.WallFix = "plate";              // a wall run's own holding: the card has no row for it yet, so plates are its start
            v.Sits = "centre";
            v.FromFaceMm = StartFromFace;
            v.Follows = 1;                    // a new run is hosted by its wall, so a move is followed until the button says otherwise
            v.LineSide = "centre";
            return v;
        }
        public static FenceRunVals For(string key, FenceCard card)   // a kept value, else the fence's
        {
            lock (_kept)
            {
                FenceRunVals v;
                // A clone is returned so that edits to the opened values do not change the kept
                // entry until Keep is called.
                if (_kept.TryGetValue(key ?? "", out v) && v != null) return v.Clone();
            }
            return Start(card);
        }
        public static void Keep(string key, FenceRunVals v)
        {
            if (v == null) return;
            // Stores a clone so that later edits by the caller do not reach the kept entry; a null
            // value is ignored and leaves any earlier entry in place.
            lock (_kept) { _kept[key ?? ""] = v.Clone(); }
        }
        public static void ForgetKept()   // a fresh DWG: the session restarts (the designer's rule)
        {
            lock (_kept) { _kept.Clear(); }
        }
        // the run's values laid over its blend: the values the engine takes ride with the designer's
        // edited ones. A field is untouched while the run holds the blend's own value;
        // the ground mode swaps the one fixing key the kind reads for the other
        public static Dictionary<string, string> Over(IDictionary<string, string> cardVals, FenceRunVals v, bool onWall)
        {
            var o = cardVals == null ? new Dictionary<string, string>() : new Dictionary<string, string>(cardVals);
            if (v == null) return o;
            // Only a real positive number overwrites; NaN, zero or negative leaves the card's own
            // value. "R" with the invariant culture round-trips the double, for example 1200.5
            // becomes "1200.5" in any locale.
            Action<string, double> mm = (k, x) => { if (!double.IsNaN(x) && x > 0d) o[k] = x.ToString("R", Inv); };
            mm("fence_h", v.HeightMm);
            mm("fence_spacing", v.CentresMm);
            // A negative LastCut means no choice was made, so the card's value stays; 1 writes
            // "yes" and 0 writes "no".
            if (v.LastCut >= 0) o["fence_lastcut"] = v.LastCut > 0 ? "yes" : "no";
            if (!onWall)   // a ground run's holding says how it meets the ground; a wall run keeps the blend's own holding (Args() reads Choice() off o)
            {
                // This is the reverse of Start's mapping: the run's "slab" is written back as the
                // card's "plate". An unknown GroundFix leaves the card's fence_fix untouched.
                if (v.GroundFix == "footing") o["fence_fix"] = "footing";
                else if (v.GroundFix == "slab") o["fence_fix"] = "plate";
                else if (v.GroundFix == "root") o["fence_fix"] = "root";
                mm("fence_foot_w", v.FootWMm); mm("fence_foot_d", v.FootDMm);
            }
            return o;
        }
        // how far the posts' line stands from the wall's line: side brackets stand out from the face,
        // Face A and Face B the offset in from that face (never past the wall), else the wall's middle
        public static double LineOffMm(string sits, string fix, double fromFaceMm, double wallOffsetMm, double wallThickMm)
        {
            // Negative wall offset and thickness clamp to 0, and a NaN from-face distance falls
            // back to StartFromFace (75).
            double off = Math.Max(0d, wallOffsetMm), thick = Math.Max(0d, wallThickMm);
            double from = double.IsNaN(fromFaceMm) ? StartFromFace : Math.Max(0d, fromFaceMm);
            // Side fixing ignores the Sits value: the line stands outside the face. For example,
            // offset 0 and from-face 75 gives -75.
            if (fix == "side") return off - from;
            // Face A is clamped to the wall: with thickness 200, from-face 300 gives offset + 200
            // and never goes past the far face.
            if (sits == "face") return off + Math.Min(from, thick);
            // Face B is measured back from the far face: with thickness 200 and from-face 75, the
            // result is offset + 125; it floors at offset.
            if (sits == "back") return off + Math.Max(0d, thick - from);
            return off + thick / 2d;
        }
        // the side of the laid line a run is drawn to, and how far: Left or Right put the posts' face on
        // the line (half a post out), Centred none
        public static void LineSideOf(string lineSide, double postMm, out int side, out double offsetMm)
        {
            // Right is -1 and everything else, including Centred and null, is +1; the sign only
            // matters when offsetMm is non-zero.
            side = lineSide == "right" ? -1 : 1;
            // Half the post is the offset so that the post's face lies on the line: a 100 post
            // gives 50. A negative post size gives 0.
            offsetMm = (lineSide == "left" || lineSide == "right") ? Math.Max(0d, postMm) / 2d : 0d;
        }
        public static LandscapeSuite.Core.Laying.TabFit Fit(string way, string unit)
        {
            return LandscapeSuite.Core.Laying.LayingTab.Fit(Model(way, unit), KerbTab.Wider, null, 534.0 + 1000.0);
        }
        public static List<LandscapeSuite.Core.Laying.TabPanel> Model(string way, string unit)  // the empty state, indicative (the designer's)
        {
            var panels = new List<LandscapeSuite.Core.Laying.TabPanel>();
            panels.Add(LandscapeSuite.Core.Laying.LayingTab.WhatPanel(new[] { "Robot Fence", "FE-01 · 1200", "Another: Open in Project Items" }));
            panels.Add(new LandscapeSuite.Core.Laying.TabPanel { Title = "Way", Rows = { new List<TabCell> { LandscapeSuite.Core.Laying.TabCell.Btn("Path", 46d), LandscapeSuite.Core.Laying.TabCell.Btn("Edge", 46d), LandscapeSuite.Core.Laying.TabCell.Btn("Wall", 46d) } } });
            // own is the same list as panels, not a copy, so the panels added through own are
            // returned with panels.
            var own = panels; own.AddRange(OwnModel(way, Also(Start(null), x => { x.HeightMm = 1200d; x.CentresMm = 1200d; x.FootWMm = 300d; x.FootDMm = 600d; x.GroundFix = "footing"; })  // indicative — the open values are the card's
, unit));
            own.Add(new LandscapeSuite.Core.Laying.TabPanel { Title = "Live", FixedWidth = 230.0 });
            own.Add(new LandscapeSuite.Core.Laying.TabPanel { Title = "Finish", FixedWidth = 144.0 });
            return panels;
        }
        private static T Also<T>(this T x, Action<T> a) { a(x); return x; }
        // "The Fence" first, then the way's Fixing panel, the live lines and the lay-again actions —
        // greyed when the pick is not one fence's runs (no placeholders)
        public static List<LandscapeSuite.Core.Laying.TabPanel> Panels(PlacedFencePick p)
        {
            // An empty or null pick is rendered from a blank PlacedFenceInfo so the layout matches
            // the normal one; Grey below then disables it.
            var f = (p != null && p.Fences.Count > 0) ? p.Fences[0] : new PlacedFenceInfo();
            var what = LandscapeSuite.Core.Laying.LayingTab.WhatPanel(WhatLines(p));
            var way = new LandscapeSuite.Core.Laying.TabPanel
            {
                Title = "Way",
                Rows = { new List<TabCell> { Seg(WayWords, WayCell(f.Way), WayValues.Select(w => ActWay + ":" + w).ToArray()) } }
            };
            // Way row 1 (Round an Edge) is disabled unless the run already is an edge run, so a
            // run can be moved onto the edge way only from the edge way itself.
            if (WayCell(f.Way) != 1) way.Rows[0][0].Off = new[] { 1 };
            way.Rows[0][0].Tip = "Moves this fence: On a Wall asks for the wall it stands on; Along a Path or Round an Edge sets it in the ground where it is. One Ctrl+Z.";
            var panels = new List<LandscapeSuite.Core.Laying.TabPanel> { what, way };
            panels.AddRange(OwnModel(f.Way, f.Vals, null));
            var live = LandscapeSuite.Core.Laying.LayingTab.LivePanel(Lines(p), null);
            // The Live panel is set with TakeIt = false.
            live.TakeIt = false;
            panels.Add(live);
            panels.Add(new LandscapeSuite.Core.Laying.TabPanel { Title = FenceActs, Rows = { new List<TabCell> { Btn("Re-Lay", ActRelay, "Lay the run again by its values on its line as it is now (one Ctrl+Z)") }, new List<TabCell> { Btn("Open Its Card", ActCard, "Its Fence Card, This One first: this run's fixing and position, then the type's rows") }, new List<TabCell> { LandscapeSuite.Core.Laying.TabCell.Line("a change redraws it · one Ctrl+Z") } } });
            if (p == null || !p.Editable)
            {
                // A null pick reads as MixedOther. Otherwise Other wins over several fence types,
                // so the message names the wider problem first.
                var why = p == null ? MixedOther : p.Other ? MixedOther : MixedTypes;
                foreach (var q in panels) Grey(q, why);
            }
            return panels;
        }
        private static void Grey(LandscapeSuite.Core.Laying.TabPanel p, string why)
        {
            if (p == null) return;
            foreach (var r in p.Rows)
                foreach (var c in r)
                    if (c != null && c.Kind != CellKind.Key && c.Kind != CellKind.Gap && c.Kind != CellKind.Text) { c.Disabled = true; c.Tip = why; }
            p.PicAct = null;
        }
        public static string[] WhatLines(PlacedFencePick p)
        {
            if (p == null || p.Fences.Count == 0) return new[] { "", "", "" };
            if (!p.Editable) return new[] { p.Other ? MixedOther : MixedTypes, p.Other ? "fences and other things are picked" : "two fences are picked", "one fence edits together" };
            var f = p.Fences[0];
            // Trim removes the " · " left when Code is empty. With several runs, the third line
            // counts the runs instead of naming where one stands.
            return new[] { f.Name ?? "", ((f.Code + (double.IsNaN(f.Vals.HeightMm) ? "" : " · " + MadeUnits.Box(f.Vals.HeightMm)))).Trim(' ', '·'), p.Fences.Count > 1 ? p.Fences.Count.ToString(Inv) + " runs" : WhereWords(f) };
        }
        public static LandscapeSuite.Core.Laying.LiveLine[] Lines(PlacedFencePick p)
        {
            if (p == null || p.Fences.Count == 0) return new[] { new LandscapeSuite.Core.Laying.LiveLine("", LandscapeSuite.Core.Laying.LiveTone.Plain), new LandscapeSuite.Core.Laying.LiveLine("", LandscapeSuite.Core.Laying.LiveTone.Plain), new LandscapeSuite.Core.Laying.LiveLine("", LandscapeSuite.Core.Laying.LiveTone.Hint) };
            if (!p.Editable) return new[] { new LandscapeSuite.Core.Laying.LiveLine(p.Other ? MixedOther : MixedTypes, LandscapeSuite.Core.Laying.LiveTone.Delta), new LandscapeSuite.Core.Laying.LiveLine(p.Other ? "a fence edits alone or with its own kind" : "one fence edits together", LandscapeSuite.Core.Laying.LiveTone.Plain), new LandscapeSuite.Core.Laying.LiveLine("nothing changes", LandscapeSuite.Core.Laying.LiveTone.Hint) };
            // Total length and the bill cover every picked run, which is valid because Editable
            // guarantees they are all one fence.
            double total = p.Fences.Sum(x => x.LengthMm);
            var parts = LiveWords(p.Fences.SelectMany(x => x.Bill ?? new List<SiteBillLine>()).ToList());
            return new[] { new LandscapeSuite.Core.Laying.LiveLine(MadeUnits.Said(total) + " · " + parts[0], LandscapeSuite.Core.Laying.LiveTone.Live), new LandscapeSuite.Core.Laying.LiveLine(parts[1], LandscapeSuite.Core.Laying.LiveTone.Plain), new LandscapeSuite.Core.Laying.LiveLine("change a box: redrawn · one Ctrl+Z", LandscapeSuite.Core.Laying.LiveTone.Hint) };
        }
        public static string TitleOf(PlacedFencePick p)
        {
            if (p == null || p.Fences.Count == 0) return "Placed Fence";
            if (p.Other) return "Placed Fence · " + MixedOther;
            if (!p.OneFence) return "Placed Fence · " + MixedTypes;
            var f = p.Fences[0];
            var word = string.IsNullOrEmpty(f.Code) ? (string.IsNullOrEmpty(f.Name) ? FenceActs : f.Name) : f.Code;
            return "Placed Fence · " + word + (p.Fences.Count > 1 ? " · " + p.Fences.Count.ToString(Inv) + " Runs" : " · " + WhereWords(f));
        }
        public static string WhereWords(PlacedFenceInfo f)
        {
            if (f == null) return "";
            if (IsWall(f.Way)) return "on " + (string.IsNullOrEmpty(f.WallName) ? "Its Wall" : f.WallName);
            return "in the Ground";
        }
        // the live words split into the two lines the tile shows when a run is picked: posts and panels,
        // then what holds the posts
        public static string[] LiveWords(IList<SiteBillLine> bill)
        {
            double posts = 0d, panels = 0d, plates = 0d, cored = 0d, brackets = 0d, roots = 0d, footings = 0d;
            foreach (var l in bill ?? new SiteBillLine[0])
            {
                if (l == null) continue;
                // Footings are counted by bill line, not by Qty; the text uses the post count np
                // instead of this tally.
                switch (l.Key) { case "posts": posts += l.Qty; break; case "panels": panels += l.Qty; break; case "plates": plates += l.Qty; break; case "cored": cored += l.Qty; break; case "brackets": brackets += l.Qty; break; case "rootfix": roots += l.Qty; break; case "postfoot": footings++; break; }
            }
            int np = (int)Math.Round(posts);
            string first = Count(np, "post", "posts") + " · " + Count((int)Math.Round(panels), "panel", "panels");
            // Only one fixing is named, in the order plates, cored, brackets, roots, footings; an
            // empty string when the bill has none.
            string second = plates > 0d ? Count((int)Math.Round(plates), "base plate", "base plates") : cored > 0d ? Count((int)Math.Round(cored), "cored post", "cored posts") : brackets > 0d ? Count((int)Math.Round(brackets), "side bracket", "side brackets") : roots > 0d ? Count((int)Math.Round(roots), "root socket", "root sockets") : footings > 0d ? Count(np, "post footing", "post footings") : "";
            return new[] { first, second };
        }
        private static string Count(int n, string one, string many) { return n.ToString(Inv) + " " + (n == 1 ? one : many); }
        private static TabCell Seg(string[] words, int sel, string[] acts)
        {
            var c = LandscapeSuite.Core.Laying.TabCell.Seg(words, sel); c.Acts = acts; return c;
        }
        private static TabCell Drop(string act, string words, double w, string tip)
        {
            var c = LandscapeSuite.Core.Laying.TabCell.Drop(words, w); c.Act = act; c.Tip = tip; return c;
        }
        private static TabCell Box(string act, double mm, double w, string tip)
        {
            var c = LandscapeSuite.Core.Laying.TabCell.Box(double.IsNaN(mm) ? "" : MadeUnits.Box(mm), w); c.Act = act; c.Tip = tip; return c;
        }
        private static TabCell Btn(string words, string act, string tip)
        {
            var c = LandscapeSuite.Core.Laying.TabCell.Btn(words); c.Act = act; c.Tip = tip; return c;
        }
        // Apply a button or size box to this run's values: returns false for a value it does not take.
        // The size boxes take a number (a height, spacing or footing above nought, an offset from nought
        // up); the pick-list buttons take their row.
        public static bool IsSizeAct(string act) { return act != null && act.StartsWith(SizeActPrefix, StringComparison.Ordinal); }
        public static bool Apply(FenceRunVals v, string act, double? number)
        {
            if (v == null || string.IsNullOrEmpty(act)) return false;
            // A null number becomes NaN for the size cases, which then fail their checks, and -1
            // for the row cases. Rows are rounded, so 0.6 selects row 1.
            double n = number ?? double.NaN; int i = number.HasValue ? (int)Math.Round(number.Value) : -1;
            switch (act)
            {
                // Written as !(n > 0) so that NaN is rejected as well, because every comparison
                // with NaN is false.
                case ActHeight: if (!(n > 0d)) return false; v.HeightMm = n; return true;
                case ActCentres: if (!(n > 0d)) return false; v.CentresMm = n; return true;
                // An offset of 0 is allowed, meaning the centres sit on the face; NaN and negative
                // values are rejected.
                case ActFromFace: if (!(n >= 0d)) return false; v.FromFaceMm = n; return true;
                case ActFootW: if (!(n > 0d)) return false; v.FootWMm = n; return true;
                case ActFootD: if (!(n > 0d)) return false; v.FootDMm = n; return true;
                case ActPanels: if (i < 0 || i > 1) return false; v.LastCut = i; return true;
                case ActWallFix: if (i < 0 || i >= WallFixes.Length) return false; v.WallFix = WallFixes[i]; return true;
                case ActSits: if (i < 0 || i >= SitsValues.Length) return false; v.Sits = SitsValues[i]; return true;
                // Row 0 is "On", matching FollowsWords, so it stores Follows = 1; the stored flag
                // is the inverse of the row index.
                case ActFollows: if (i < 0 || i > 1) return false; v.Follows = i == 0 ? 1 : 0; return true;
                case ActGroundFix: if (i < 0 || i >= GroundFixes.Length) return false; v.GroundFix = GroundFixes[i]; return true;
                case ActSide: if (i < 0 || i >= LineSides.Length) return false; v.LineSide = LineSides[i]; return true;
                default: return false;
            }
        }
        /// <summary>
        /// Every array returned here must list its rows in the same order as the value array Apply
        /// indexes for that action.
        /// </summary>
        public static string[] ListOf(string act)  // the rows a pick-list button offers (the fixing holdings), else none
        {
            switch (act)
            {
                case ActPanels: return PanelsWords;
                case ActWallFix: return WallFixWords;
                case ActSits: return SitsWords;
                case ActFollows: return FollowsWords;
                case ActGroundFix: return GroundFixWords;
                case ActSide: return LineSideWords;
                default: return null;
            }
        }
    }
}
