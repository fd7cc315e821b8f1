/*
 * Builds the Planter's command tab as a list of TabPanel objects from plain values: the picture,
 * the Way strip, a panel for the chosen Way, the planter's Wall and Shape rows with a Properties
 * button, three live lines, and the Finish and Cancel verbs, all passed through LayingTab.Framed.
 * The word, value, act and tip arrays run in parallel, so one index picks a cell's caption, its
 * stored value and its act together. WayCell and Clamp turn a stored value into that index. Panels
 * gives exactly "point" the PointPanel and any other Way the SidePanel, and both build their
 * Facing row through Facing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The Planter's command tab: its panels, the Way of Work strip (stand where
    /// you click, run along a line, or ring an outline), and the side and facing
    /// choices each way offers. A round planter names no front.
    /// </summary>
    public static class PlanterTab
    {
        /// <summary>The Toolbar tab's id.</summary>
        public const string TabId = "LS_PLANTER_TAB";

        public const string ThePlanter = "The Planter";

        public const string AngleAct = "PnDeg";
        public const string PropertiesAct = "PnProps";

        /// <summary>The picture's Act.</summary>
        public const string WhatAct = "PnWhat";
        public const string FinishAct = "PnFinish";
        public const string CancelAct = "PnCancel";

        public const string FacingFixedTip = "Fixed: one angle for the planter, typed in degrees from the UCS's X (Turn steps it 90\u00b0).";
        public const string FacingNoLineTip = "Face Path and Along turn with a line: Place has none, so the planter takes one fixed angle.";
        public const string FacingAlongTip = "Along: the trough follows its line at every point.";
        public const string NoFrontRound = "a round planter has no front to turn";
        public const string NoFrontOutline = "the outline you draw sets its shape";

        /// <summary>Way of Work's cells, in the order the strip lays them.</summary>
        public static readonly string[] WayWords = { "Place", "Line", "Edge" };

        /// <summary>
        /// Stored Way values, indexed the same as WayWords, WayActs and WayTips.
        /// </summary>
        public static readonly string[] WayValues = { "point", "line", "outline" };

        public static readonly string[] WayActs = { "PnWayPoint", "PnWayLine", "PnWayOutline" };

        public static readonly string[] WayTips =
        {
            "Place: a rectangle, round or L planter stands where you click.",
            "Along a Path: a trough laid along a line you pick or draw.",
            "Round an Edge: the planter's wall follows a closed outline you pick or draw."
        };

        /// <summary>The index a Way is staged under — an unrecognised one reads Place.</summary>
        public static int WayCell(string way)
        {
            // IndexOf gives -1 for null or an unknown value such as "grid", which becomes 0 so the
            // strip selects Place.
            int i = Array.IndexOf(WayValues, way);
            return i < 0 ? 0 : i;
        }

        /// <summary>The Side the panel currently reads: the line's side for a
        /// line, the outline's otherwise.</summary>
        public static string SideValue(PlanterTabValues v)
        {
            // With no values the side reads "inside", the first outline side.
            if (v == null) return "inside";
            // Only "line" reads LineSide, and any other Way, "point" included, reads OutlineSide.
            return v.Way == "line"
                ? LineSideValues[Clamp(v.LineSide)]
                : OutlineSideValues[Clamp(v.OutlineSide)];
        }

        /// <summary>
        /// Keeps an index within the three-entry side arrays: 5 gives 2 and -1 gives 0.
        /// </summary>
        static int Clamp(int i) { return Math.Max(0, Math.Min(2, i)); }

        // Outline's words order Inside / Centred / Outside; Line's Left / Centred / Right.
        public static readonly string[] OutlineSideWords = { "Inside", "Centred", "Outside" };

        public static readonly string[] OutlineSideValues = { "inside", "centred", "outside" };

        public static readonly string[] LineSideWords = { "Left", "Centred", "Right" };

        public static readonly string[] LineSideValues = { "left", "centred", "right" };

        /// <summary>
        /// Both side strips share these acts, so the index in an act means left or inside, centred,
        /// or right or outside, depending on the Way.
        /// </summary>
        public static readonly string[] SideActs = { "PnSide0", "PnSide1", "PnSide2" };

        // Facing's acts, in the strip's order: Path · Along · Fixed · None.
        public static readonly string[] FacingActs = { "PnFacePath", "PnFaceAlong", "PnFaceFixed", "PnFaceNone" };

        /// <summary>
        /// Cell 0 of either pair maps to PnPick and cell 1 to PnDraw through PickActs.
        /// </summary>
        public static readonly string[] PickLineWords = { "Pick a Line", "Draw It" };
        public static readonly string[] PickOutlineWords = { "Pick an Outline", "Draw It" };

        public static readonly string[] PickActs = { "PnPick", "PnDraw" };

        /// <summary>The instruction a Way's live panel leads with.</summary>
        public static string Instruction(string way)
        {
            // Null or any unrecognised Way gets Place's instruction.
            if (way == "line") return "Pick the trough's line, or draw it";
            if (way == "outline") return "Pick a closed outline, or draw it";
            return "Click where the planter stands";
        }

        /// <summary>The tab's panels: the picture, the Way strip, the Way's own
        /// panel, the planter, the live lines and the Finish verbs.</summary>
        public static List<TabPanel> Panels(string name, string codeLine, string shapeWord,
            bool round, string wallWords, PlanterTabValues v, int placed, string unit)
        {
            // Null values are replaced by a fresh PlanterTabValues so the rest can read v without
            // checks.
            v = v ?? new PlanterTabValues();
            var panels = new List<TabPanel>();
            // The picture carries the name, the code line and the placed count's words, and Pic
            // tags it with WhatAct.
            panels.Add(Pic(LayingTab.WhatPanel(new[] { name ?? "", codeLine ?? "", PlacingFrame.Placed(placed) })));
            panels.Add(Strip(WayWords, WayCell(v.Way), WayActs, WayTips));
            // Only the exact value "point" gets the Point panel. An unknown Way still selects
            // Place on the strip but gets the Side panel here.
            if (v.Way == "point") panels.Add(PointPanel(shapeWord, round, v));
            else panels.Add(SidePanel(v));
            var p = new TabPanel { Title = ThePlanter };
            // The planter panel's keys are 48 wide, matching SidePanel, while PointPanel uses 56.
            p.Rows.Add(new List<TabCell> { TabCell.Key("Wall", 48), TabCell.Line(wallWords ?? "", 0, false) });
            p.Rows.Add(new List<TabCell> { TabCell.Key("Shape", 48), TabCell.Line(shapeWord ?? "", 0, false) });
            var props = TabCell.Btn("Properties…", 0);
            props.Act = PropertiesAct;
            props.Tip = "Properties…: the Planter Card, every size, the soil and the drainage.";
            // The empty key keeps the button in the value column under Wall and Shape.
            p.Rows.Add(new List<TabCell> { TabCell.Key("", 48), props });
            panels.Add(p);
            // The second line joins wall words with " · " only when they are present, so shape
            // "Round" with no wall words reads just "Round".
            panels.Add(LayingTab.LivePanel(new[] {
                new LiveLine(Instruction(v.Way), LiveTone.Live),
                new LiveLine(shapeWord + (string.IsNullOrEmpty(wallWords) ? "" : " · " + wallWords), LiveTone.Plain),
                new LiveLine("Esc ends · Tab flips", LiveTone.Hint)
            }));
            panels.Add(LayingTab.ActPanel("Finish", "Cancel", PlacingFrame.Placed(placed)));
            return LayingTab.Framed(panels);
        }

        /// <summary>
        /// Sets the act on the given panel and returns that same panel.
        /// </summary>
        static TabPanel Pic(TabPanel p) { p.PicAct = WhatAct; return p; }

        /// <summary>The Way strip — a segmented control with its own acts and tips.</summary>
        public static TabPanel Strip(string[] words, int sel, string[] acts, string[] tips)
        {
            var s = TabCell.Seg(words, sel);
            s.Acts = acts;
            s.Tips = tips;
            // The strip has one row holding the single segmented cell, at a width taken from
            // PlacingFrame.Content(150).
            return new TabPanel { Title = "Way", Rows = { new List<TabCell> { s } },
                FixedWidth = PlacingFrame.Content(150) };
        }

        static TabPanel PointPanel(string shapeWord, bool round, PlanterTabValues v)
        {
            var p = new TabPanel { Title = "The Point" };
            p.Rows.Add(new List<TabCell> { TabCell.Key("Where", 56), TabCell.Line("At the Click · " + shapeWord, 0, false) });
            // Facing order is Path, Along, Fixed, None. A round planter selects None with Path,
            // Along and Fixed off, and any other shape selects Fixed with Path and Along off,
            // because Place has no line to follow.
            p.Rows.Add(new List<TabCell> { TabCell.Key("Facing", 56),
                Facing(round ? 3 : 2, round ? new[] { 0, 1, 2 } : new[] { 0, 1 }, round ? NoFrontRound : FacingNoLineTip) });
            // The angle is written invariantly with at most one decimal, so 90 shows "90" and 12.5
            // shows "12.5". The 90 goes to the box with AngleAct, and FacingFixedTip describes
            // Turn as stepping 90°. The box is disabled for a round planter, and its tip then
            // gives the no-front reason.
            var num = LayingTab.NumberBox(v.FixedDeg.ToString("0.#", CultureInfo.InvariantCulture),
                44, AngleAct, 90, disabled: round, tip: round ? NoFrontRound : FacingFixedTip);
            var angle = new List<TabCell> { TabCell.Key("Angle", 56) };
            angle.AddRange(num);
            // A degree-sign cell follows the number box.
            angle.Add(TabCell.Line("\u00b0", 0, false));
            p.Rows.Add(angle);
            return p;
        }

        static TabPanel SidePanel(PlanterTabValues v)
        {
            bool line = v.Way == "line";
            var p = new TabPanel { Title = "Side & Offset" };
            // The Pick strip always opens on Pick, cell 0.
            var pick = TabCell.Seg(line ? PickLineWords : PickOutlineWords, 0);
            pick.Acts = PickActs;
            pick.Tips = new[] {
                line ? "Pick a line already drawn: the trough lies along it." : "Pick a closed outline already drawn: the wall follows it.",
                "Draw It: click the points, Enter ends." };
            p.Rows.Add(new List<TabCell> { TabCell.Key("Pick", 48), pick });
            // The selected side comes from LineSide for a line and OutlineSide for an outline,
            // clamped to 0..2.
            var side = TabCell.Seg(line ? LineSideWords : OutlineSideWords, Clamp(line ? v.LineSide : v.OutlineSide));
            side.Acts = SideActs;
            side.Tip = line
                ? "Side: the trough lies left of the line, centred on it or right of it (the line's own direction)."
                : "Side: the wall sits inside the outline, centred on it or outside it.";
            p.Rows.Add(new List<TabCell> { TabCell.Key("Side", 48), side });
            // A line selects Along with Path, Fixed and None off. An outline selects None with
            // Path, Along and Fixed off, because the drawn outline sets the shape.
            p.Rows.Add(new List<TabCell> { TabCell.Key("Facing", 48),
                line ? Facing(1, new[] { 0, 2, 3 }, FacingAlongTip) : Facing(3, new[] { 0, 1, 2 }, NoFrontOutline) });
            return p;
        }

        /// <summary>The Facing row: the four words in order, the given ones
        /// switched off, and under None every cell's tip says why.</summary>
        public static TabCell Facing(int sel, int[] off, string tip)
        {
            // A null off list switches no cell off.
            var f = TabCell.Seg(PlacingFrame.FacingWords, sel, off ?? new int[0]);
            f.Acts = FacingActs;
            f.Tip = tip;
            // Only under None is every one of the four cell tips set to "None: no front · " plus
            // the reason. Other selections set only the row's Tip.
            if (sel == 3)
            {
                var tips = new string[4];
                for (int i = 0; i < 4; i++) tips[i] = "None: no front · " + tip;
                f.Tips = tips;
            }
            return f;
        }
    }
}
