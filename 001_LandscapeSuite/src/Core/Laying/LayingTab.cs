/*
 * Builds the laying command's ribbon tab as lists of TabPanel objects, whose rows of TabCell carry
 * words, the picked index, action keys, tips and disabled flags, all read from a LayingRun and a
 * LayingFacts. Panels picks a middle panel from the run's current part (field, band, piece or
 * shape), lets DimAsAHatch grey what an area laid as a hatch cannot use, and adds the live and
 * finish panels. Framed then puts the Way panel second and gives spare width to the panel before
 * Live. The width helpers measure each cell with the caller's text measure, or a character-count
 * estimate, and Fit places the panels left to right against a right-hand limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using MadeUnits = LandscapeSuite.Core.Types.MadeUnits;

namespace LandscapeSuite.Core.Laying
{
    public static class LayingTab
    {
        public const string TabId = "LS_LAYING_TAB";

        public const string PieceTabId = "LS_PIECE_TAB";

        public const double HisRibbon = 1535;
        /// <summary>
        /// Default right-hand limit for Fit: a row of panels fits when its right edge is at or
        /// below this.
        /// </summary>
        public const double FinishMax = 1534;

        /// <summary>
        /// Pixels per character used by PageEstimate, which stands in whenever no measure function
        /// is passed. For example, "Edges" is 5 × 5.6 = 28.
        /// </summary>
        public const double PageCharPx = 5.6;
        /// <summary>
        /// Scale applied on top of PageCharPx by PageWithMargin, so "Edges" measures 28 × 1.03 =
        /// 28.84 there.
        /// </summary>
        public const double MarginFactor = 1.03;
        /// <summary>
        /// Fallback widths used by CellItemWidth when a cell carries no width of its own. CellGap
        /// is added after every kind of cell except Key, Gap and Text.
        /// </summary>
        public const double KeyW = 66;
        public const double BoxW = 52;
        public const double DropW = 94;
        public const double StepW = 24;
        public const double CellGap = 2;
        public const double PicW = 172;
        public const double PartW = 94;
        public const double LiveW = 248;
        public const double ActW = 71;
        public const double CancelW = 71;

        public const string What = "What";
        public const string Laid = "Laid";
        public const string Part = "Part";
        public const string Live = "Live";
        public const string LayAct = "Finish";
        public const string Finish = "Finish";
        public const string Way = "Way";
        public const string NoPavingToLay = "Lay needs a paving: pick the band first (its picture), then Lay.";
        public const string AreaT = "The Area";
        public const string FieldT = "Field";
        public const string BandT = "Band";
        public const string PieceT = "One Piece";
        public const string ShapeT = "Shape";
        public const string YouDrew = "You Drew";
        public const string Turns = "Turns";
        public const string OnATree = "On a Tree";
        public const string RoundKey = "Edges";
        public const string SitsKey = "Sits on the Outline";
        public const double BandKeyW = 48;
        public const double SlideKeyW1 = 124;
        public const string NoHolesTip = "No holes inside this area: nothing to band round";
        public const string NoSeamsTip = "No seams here: this area touches no other area of its floor";
        public const string NoBandItem = "No band picked";
        public const string PickBandLine = "click to pick it";
        /// <summary>
        /// Maps a panel's picture action to its hover tip. Only the band item, What and EditPiece
        /// actions have one; any other action, null included, gets null.
        /// </summary>
        public static string PictureTip(string picAct) => picAct switch { "BandItem" => PickBandTip, What => WhatTip, "EditPiece" => PieceTip, _ => null,};
        public const string PickBandTip = "The band's item: click to pick it in Project Items (Hardscape)";
        public const string WhatTip = "click: another paving — Project Items picks what this run lays (Lay With This); Lay lays it, one Ctrl+Z";
        public const string PieceTip = "The tile: click to draw it (Edit the Tile…), as a double-click on its frame reads it";
        public const string EditThePiece = "Edit the Tile…";
        public const string PatternFile = "Pattern File";
        public const string AddShape = "＋ Shape";
        public const string LiftWholeTiles = "Lift Whole Tiles";
        public const string RemoveShape = "Remove This Shape";
        public const string MeetsKey = "Meets the Field";
        public const string FieldRow3Hint = "Laid On · The Mix show when the variant has them";
        public const string RlShuffle = "↻";
        public const string TheMix = "The Mix";
        public const string FloorRow3 = "Lay Separately · Join Another Area: the slide-out";
        public const string TooShortWords = "Cut the Last Row · your outline stays";
        public const string CuttingList = "Cutting List";
        public const string NewVariant = "＋ New Variant…";
        public const string LaySeparately = "Lay Separately";
        public const string JoinAnother = "Join Another Area";
        public const string ShapesNotBuilt = "Shapes come with Shapes in a Field — not built yet";

        /// <summary>
        /// Amounts one press of a NumberBox's − or + moves the gap, the angle and the ring count.
        /// </summary>
        public const double GapStep = 0.5;
        public const double AngleStep = 0.5;
        public const double RingsStep = 1;

        public const string PieceTabFill = "#5B4A86";
        public const string PieceTabEdge = "#8670C0";

        public const string RingsTip = "Rings you list: each ring its own item, courses and laying (the slide-out ▾), the middle any fill";
        public const string HatchPicked = "Laid As a Hatch: the area keeps its hatch, so nothing of a true-size lay is set here — At True Size brings these back";
        public const string HatchKept = "Laid As a Hatch: an area already drawn keeps its own hatch, its turn and its start — Direction and Start turn a new area's hatch; At True Size brings these back";
        public const string HatchFromEdge = "Laid As a Hatch: this start counts tiles — the hatch starts from the edge instead; At True Size brings it back";
        public const string HatchNotFollowed = "Laid As a Hatch: the hatch is not followed or curved — it lies at 0°; At True Size brings it back";
        public const string HatchTilesOnly = "Laid As a Hatch: this is a true-size lay's (tiles, their colours, one grid) — the hatch takes only Direction, Start and Laid On; At True Size brings it back";
        public const double LensW = 78;

        /// <summary>
        /// A null item becomes an empty string, so the title never throws and ends in "Laying · "
        /// when no item is given.
        /// </summary>
        public static string Title(string item) => "Laying · " + (item ?? "").Trim();

        /// <summary>
        /// Item and size are each trimmed, joined by a space, then trimmed again. An empty item or
        /// size leaves no stray space.
        /// </summary>
        public static string PieceTitle(string item, string size) => "The Tile · " + (((item ?? "").Trim()) + " " + (size ?? "").Trim()).Trim();

        /// <summary>
        /// Width of one piece of text: the measured width rounded up, plus 16 of padding. With no
        /// measure function, "Lay" gives ceil(3 × 5.6) = 17, plus 16, which is 33.
        /// </summary>
        public static double CellWidth(string text, Func<string, double> measure) => Math.Ceiling((measure ?? PageEstimate)(text ?? "")) + 16;

        /// <summary>
        /// Width a cell takes in its row, gap included. A Seg adds every word's CellWidth plus
        /// CellGap. For example, {"Lay","Border"} gives (33 + 2) + (50 + 2) = 87. Key, Box, Drop
        /// and Btn use the cell's own width when it is above zero and a fallback otherwise. A Step
        /// is always StepW. A Gap is exactly its width. Text uses its width, or its measured text
        /// plus 4. Any other kind counts 0.
        /// </summary>
        public static double CellItemWidth(TabCell c, Func<string, double> measure) => c.Kind switch { CellKind.Key => c.Width > 0 ? c.Width : KeyW, CellKind.Seg => c.Words.Sum(t => CellWidth(t, measure) + CellGap), CellKind.Box => (c.Width > 0 ? c.Width : BoxW) + CellGap, CellKind.Drop => (c.Width > 0 ? c.Width : DropW) + CellGap, CellKind.Btn => (c.Width > 0 ? c.Width : CellWidth(c.Text, measure)) + CellGap, CellKind.Step => StepW + CellGap, CellKind.Gap => c.Width, CellKind.Text => c.Width > 0 ? c.Width : Math.Ceiling((measure ?? PageEstimate)(c.Text ?? "")) + 4, _ => 0,};

        /// <summary>
        /// Sums the cells with no gap between them, because CellItemWidth already adds each cell's
        /// trailing gap.
        /// </summary>
        public static double RowWidth(IEnumerable<TabCell> row, Func<string, double> measure) => row.Sum(c => CellItemWidth(c, measure));

        /// <summary>
        /// Width of a panel, frame padding included. The frame defaults to LayingFrame.Page.
        /// </summary>
        public static double PanelWidth(TabPanel p, Func<string, double> measure, LayingFrame frame = null)
        {
            // A fixed width wins outright, and any FrameRoom is ignored in this case.
            if (p.FixedWidth > 0) return p.FixedWidth + (frame ?? LayingFrame.Page).PanelPad;
            // FrameRoom is extra width handed out by Framed. It is zeroed for the inner call so
            // that call measures the plain content, then added on top. The finally block puts it
            // back even if measuring throws, so the panel keeps its room for the next call.
            if (p.FrameRoom > 0)
            {
                var room = p.FrameRoom;
                p.FrameRoom = 0;
                try { return PanelWidth(p, measure, frame) + room; }
                finally { p.FrameRoom = room; }
            }
            frame = frame ?? LayingFrame.Page;
            double content = 0;
            // A small picture takes 44 and a full one PicW (172). The widest row is added beside
            // it.
            if (p.Picture) content += p.PicSmall ? 44 : PicW;
            if (p.Rows != null && p.Rows.Count > 0) content += p.Rows.Max(r => RowWidth(r, measure));
            else if (p.Picture) content -= 8;
            return content + frame.PanelPad;
        }

        /// <summary>
        /// Lays the panels out from the frame's left edge. Each panel gets its title and width, and
        /// a [left, right] edge pair, with PanelGap between neighbours. For example, with RibX0 =
        /// 10, widths 100 and 200 and a gap of 4, the edges are [10,110] and [114,314], so Right is
        /// 314.
        /// </summary>
        public static TabFit Fit(IList<TabPanel> panels, Func<string, double> measure, LayingFrame frame = null, double finishMax = FinishMax)
        {
            frame = frame ?? LayingFrame.Page;
            var fit = new TabFit();
            double x = frame.RibX0;
            foreach (var p in panels)
            {
                double w = PanelWidth(p, measure, frame);
                fit.Widths.Add(new KeyValuePair<string, double>(p.Title, w));
                fit.Edges.Add(new[] { x, x + w });
                x += w + frame.PanelGap;
            }
            // The gap added after the last panel is taken back off. With no panels, the right edge
            // is the starting x.
            fit.Right = panels.Count == 0 ? frame.RibX0 : x - frame.PanelGap;
            fit.Fits = fit.Right <= finishMax;
            // Room goes negative when the panels overrun finishMax, and Fits is then false.
            fit.Room = finishMax - fit.Right;
            return fit;
        }

        public static TabPanel WhatPanel(string[] lines) => new TabPanel { Title = What, Picture = true, PicLines = lines, PicAct = What };

        /// <summary>
        /// Segmented cell with one action key per word. The optional indexes in off are passed to
        /// TabCell.Seg for the words that are switched off.
        /// </summary>
        static TabCell SegA(string[] words, int sel, string[] acts, params int[] off)
        {
            var c = TabCell.Seg(words, sel, off);
            c.Acts = acts;
            return c;
        }

        /// <summary>
        /// Sets the cell's action. A null tip leaves any tip the cell already has.
        /// </summary>
        static TabCell Act(TabCell c, string act, string tip = null)
        {
            c.Act = act;
            if (tip != null) c.Tip = tip;
            return c;
        }

        static TabCell Grey(TabCell c, string tip) { c.Disabled = true; c.Tip = tip; return c; }

        /// <summary>
        /// Builds a −, box, + triple that shares one action. The minus carries −step and both the
        /// box and the plus carry +step, so the handler can tell the direction from StepBy alone.
        /// The disabled flag and tip go on all three cells.
        /// </summary>
        public static List<TabCell> NumberBox(string text, double width, string act, double step, bool disabled = false, string tip = null)
        {
            var minus = TabCell.Step("−"); minus.Act = act; minus.StepBy = -step;
            var box = TabCell.Box(text, width); box.Act = act; box.StepBy = step;
            var plus = TabCell.Step("+"); plus.Act = act; plus.StepBy = step;
            foreach (var c in new[] { minus, box, plus }) { c.Disabled = disabled; c.Tip = tip; }
            return new List<TabCell> { minus, box, plus };
        }

        /// <summary>
        /// With no run, the way falls back to ClickInside and the laid-as choice shows At True
        /// Size.
        /// </summary>
        public static TabPanel AreaPanel(LayingRun run)
        {
            var way = SegA(LayingNewArea.WayWords, (int)(run == null ? LayNewWay.ClickInside : run.NewWay), LayingNewArea.WayActs);
            // The tips are cloned so later edits to this cell's tips don't change the shared
            // LayingNewArea array.
            way.Tips = (string[])LayingNewArea.WayTips.Clone();
            return new TabPanel
            {
                Title = AreaT,
                Rows =
                {
                    new List<TabCell> { way },
                    new List<TabCell>
                    {
                        SegA(LaidWords, run == null || run.TrueSize ? 1 : 0, new[] { "Hatch", "TrueSize" }),
                    },
                    new List<TabCell> { TabCell.Line("or click a paving already drawn", 180, false) },
                },
            };
        }

        /// <summary>
        /// PartSel is the LayPart value as an int and indexes PartWords, so the enum's order must
        /// match that array. The parts in delta are shown as changed, and a null delta means none.
        /// </summary>
        public static TabPanel PartPanel(LayPart sel, params LayPart[] delta) => new TabPanel
        {
            Title = Part,
            Parts = PartWords,
            PartSel = (int)sel,
            PartDelta = (delta ?? new LayPart[0]).Select(d => (int)d).ToArray(),
            FixedWidth = 94,
        };

        /// <summary>
        /// Field panel. Its rows pick direction and start, with a third row for the build-up, mix
        /// and random-length reseed when the facts offer them. The slide-out holds the further
        /// direction groups, the span, the angle, the follow-the-edges options and the floor
        /// actions.
        /// </summary>
        public static TabPanel FieldPanel(LayingRun run, LayingFacts f, string row3 = null)
        {
            var v = run.Field;
            // Directions whose int value is 3 or below pick the first four DirectionWords
            // straight. Every other direction lights "More ▾" at index 4, and the slide-out shows
            // which one it is.
            int d = (int)v.Direction <= 3 ? (int)v.Direction : 4;
            // "On a Tree" is offered only when the area has a tree, and startActs is cut to the
            // same length so words and actions stay paired.
            var starts = f.HasTree ? StartWords.Concat(new[] { OnATree }).ToArray() : StartWords;
            // OnATree maps to index 4 when a tree exists and to −1 (no word lit) otherwise. ByHand
            // lights "Point" (1). Other starts use their enum value as the index.
            int s = v.Start == LayStart.OnATree ? (f.HasTree ? 4 : -1)
                  : v.Start == LayStart.ByHand ? 1
                  : (int)v.Start;
            var more = new TabPanel { Title = FieldT, SlideOut = true };
            var startActs = new[] { "StartEdge", "StartPoint", "Centred", "BestCuts", "OnTree" }.Take(starts.Length).ToArray();
            more.Rows.Add(new List<TabCell> { TabCell.Key("Direction"), SegA(DirectionWords, d, new[] { "Zero", "Ninety", "FortyFive", "AlongEdge", "More" }) });
            more.Rows.Add(new List<TabCell> { TabCell.Key("Start"), SegA(starts, s, startActs) });
            // A build-up drop needs at least two build-ups and the mix button at least two
            // colours. With only one, there is nothing to choose.
            bool hasBuild = f.BuildUps != null && f.BuildUps.Count >= 2;
            bool hasMix = f.MixColours >= 2;
            bool rlPair = f.Bond == LayBond.RandomLength;
            // A row3 text from the caller (the several-areas note) replaces these controls, and so
            // does the hint when none of the three applies.
            if (row3 == null && (hasBuild || hasMix || rlPair))
            {
                var row = new List<TabCell>();
                if (hasBuild)
                {
                    row.Add(TabCell.Key("Laid On"));
                    // With no build-up chosen on the area yet, the drop shows the variant's first
                    // build-up.
                    row.Add(Act(TabCell.Drop(v.LaidOn ?? f.BuildUps[0], 118), "LaidOn", "What this area is laid on: the variant holds the build-ups, the area picks one"));
                }
                if (hasMix)
                {
                    // Gaps of 8 go only between controls that are present, never at the start of
                    // the row.
                    if (hasBuild) row.Add(TabCell.Gap(8));
                    row.Add(LayingMix.Button(run, f));
                }
                if (rlPair)
                {
                    if (row.Count > 0) row.Add(TabCell.Gap(8));
                    // The tip quotes the current random-length seed in invariant culture, so the
                    // number looks the same in every locale.
                    row.Add(Act(TabCell.Btn(RlShuffle), "RlShuffle", string.Format(System.Globalization.CultureInfo.InvariantCulture, "Another lay of the same pack: a new seed (now #{0}). The same seed always lays the same way; no joint within 100 mm of the next row's.", v.RlSeed)));
                }
                more.Rows.Add(row);
            }
            else more.Rows.Add(new List<TabCell> { TabCell.Line(row3 ?? FieldRow3Hint, 300, false) });
            // Each slide-out group lights its word only when the direction belongs to it, and −1
            // otherwise. For example, Arcs gives customSel −1 and curvedSel 1.
            int customSel = v.Direction == LayDirection.Custom ? 0 : v.Direction == LayDirection.ByHand ? 1 : v.Direction == LayDirection.FollowTheEdges ? 2 : -1;
            int curvedSel = v.Direction == LayDirection.Circular ? 0 : v.Direction == LayDirection.Arcs ? 1 : v.Direction == LayDirection.Scallops ? 2 : v.Direction == LayDirection.FollowACurve ? 3 : -1;
            more.Slide.Add(new List<TabCell> { TabCell.Key("More", 76), SegA(MoreWords, customSel, new[] { "Custom", "ByHand", "FollowEdges" }) });
            more.Slide.Add(new List<TabCell> { TabCell.Key("Curved", 76), SegA(CurvedWords, curvedSel, new[] { "Circular", "Arcs", "Scallops", "FollowCurve" }) });
            // The span row exists only for Arcs and Scallops. A missing or non-positive span shows
            // 1500, and each press steps by 100.
            if (v.Direction == LayDirection.Arcs || v.Direction == LayDirection.Scallops)
            {
                var span = new List<TabCell> { TabCell.Key("Span", 76) };
                span.AddRange(NumberBox(MadeUnits.Plain(v.Follow != null && v.Follow.Span > 0 ? v.Follow.Span : 1500), 60, "Span", 100));
                span.Add(TabCell.Line(MadeUnits.Word() + " · " + (v.Direction == LayDirection.Arcs ? "each arc's width" : "each fan's width"), 140, false));
                more.Slide.Add(span);
            }
            var angle = new List<TabCell> { TabCell.Key("Angle", 76) };
            angle.AddRange(NumberBox(Deg(v.Angle) + "°", BoxW, "Angle", AngleStep));
            more.Slide.Add(angle);
            if (v.Direction == LayDirection.FollowTheEdges)
            {
                // The edge and curve rows appear only for Follow the Edges. With no follow data,
                // the curve choice shows index 1 ("Half Wedges").
                more.Slide.Add(new List<TabCell> { TabCell.Key(RoundKey, 76), SegA(new[] { "Suggested", "All Edges" }, v.Follow != null && v.Follow.AllEdges ? 1 : 0, new[] { "FollowSuggested", "FollowAll" }), Act(TabCell.Btn("Back to the Suggestion"), "FollowReset", "Your edge and corner clicks undone"), TabCell.Line(f.FollowWords ?? "", 180, false) });
                more.Slide.Add(new List<TabCell> { TabCell.Key("Curves", 76), SegA(new[] { "Whole Wedges", "Half Wedges", "Curved Cut" }, v.Follow != null ? (int)v.Follow.CurveWay : 1, new[] { "FollowCurveA", "FollowCurveB", "FollowCurveC" }) });
            }
            // The mix rows go on top of the slide-out, but only when the mix button is also on row
            // 3.
            if (row3 == null && hasMix) more.Slide.InsertRange(0, LayingMix.Rows(run, f));
            // Lay Separately and Join Another Area are offered only when the run holds more than
            // one area.
            if (run.Areas.Count > 1) more.Slide.Add(new List<TabCell> { Act(TabCell.Btn(LaySeparately), "Separately", "Each area of this floor its own grid"), Act(TabCell.Btn(JoinAnother), "Join", "Click another area of this variant: it joins this floor") });
            return more;
        }

        /// <summary>
        /// Rounds to one decimal and drops a trailing ".0". For example, 45.0 shows "45" and 12.34
        /// shows "12.3".
        /// </summary>
        static string Deg(double v) => Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Band panel. Its rows choose where the band goes, its courses and rows, and its corners.
        /// The slide-out holds how it sits on the outline, the curve joint, cutting, the corner
        /// unit, curves and the new-variant action.
        /// </summary>
        public static TabPanel BandPanel(LayingRun run, LayingFacts f, BorderUnit unit = null)
        {
            var v = run.Band;
            var off = new List<int>();
            // "The Holes" (index 1) and "Seams" (index 2) are switched off when the area has no
            // islands or no seams.
            if (!f.HasIslands) off.Add(1);
            if (!f.HasSeams) off.Add(2);
            // With a band unit, the effective courses and corner come from the variant and the
            // unit. Without one, an unset value falls back to Stretcher and Mitre.
            int runs = (int)(unit != null ? v.EffRuns(unit) : v.Runs ?? BorderLay.Stretcher);
            int corner = (int)(unit != null ? v.EffCorner(unit) : v.Corner ?? BorderCorner.Mitre);
            var where = SegA(RoundWords, (int)v.Where, new[] { "Outline", "Holes", "Seams", "NoBand", "DrawBand" }, off.ToArray());
            where.Tips = (string[])RoundTips.Clone();
            if (!f.HasIslands) where.Tips[1] = NoHolesTip;
            if (!f.HasSeams) where.Tips[2] = NoSeamsTip;
            bool hasBand = !string.IsNullOrEmpty(f.BandItem);
            var pick = new TabPanel
            {
                Title = BandT, SlideOut = true, Picture = true, PicSmall = !run.BorderOnly, PicAct = "BandItem",
                PicLines = hasBand
                    ? new[] { f.BandItem, (f.BandSize + (string.IsNullOrEmpty(f.BandKind) ? "" : " · " + f.BandKind)).Trim(),
                        !string.IsNullOrEmpty(f.BandOfferedFrom) && !v.HasBand ? LayingLive.OfferedFrom(f.BandOfferedFrom) : f.BandOnPaving ? LayingLive.OnPaving(v.HasBand) : "click: another band" }
                    : new[] { NoBandItem, PickBandLine, "from Project Items" },
            };
            pick.Rows.Add(new List<TabCell>
            {
                TabCell.Key(RoundKey, BandKeyW), where,
            });
            pick.Rows.Add(new List<TabCell>
            {
                TabCell.Key("Courses", BandKeyW), SegA(RunsWords, runs, new[] { "Soldier", "Stretcher" }), TabCell.Gap(6), SegA(RowsWords, v.Rows - 1, new[] { "Row1", "Row2", "Row3" }),
            });
            pick.Rows.Add(new List<TabCell>
            {
                TabCell.Key("Corners", BandKeyW), SegA(CornersWords, corner, new[] { "Mitre", "Butt", "CornerPiece" }),
            });
            var sits = SegA(SitsWords, (int)v.Sits, new[] { "SitsInside", "SitsOutside", "SitsCentred" });
            sits.Tips = new[]
            {
                "Inside: your outline stays where it is, the field shrinks to the band's inner line",
                "Outside: the area keeps its outline and its m², the band runs beyond it",
                "Centred: the band sits half each side of your outline",
            };
            pick.Slide.Add(new List<TabCell> { TabCell.Key(SitsKey, SlideKeyW1), sits });
            // The index is the joint's place in CurveJointMm. An unset joint shows "By the Unit"
            // (0), and a value not in the table gives −1, so no word is lit.
            int joint = v.JointMax.HasValue ? Array.IndexOf(CurveJointMm, v.JointMax.Value) : 0;
            pick.Slide.Add(new List<TabCell> { TabCell.Key("Curve Joint", SlideKeyW1), SegA(CurveJointWords, joint, new[] { "JointByUnit", "Joint5", "Joint10", "Joint15" }) });
            var cut = new List<TabCell> { TabCell.Key("Cut", SlideKeyW1) };
            // An explicit true cuts to size and an explicit false cuts on site. Only when unset
            // does the band unit's own setting decide.
            cut.Add(SegA(CutWords, v.CutToSize == true || (v.CutToSize != false && unit != null && unit.CutToSize) ? 1 : 0, new[] { "CutOnSite", "CutToSize" }));
            pick.Slide.Add(cut);
            var cornerUnit = new List<TabCell> { TabCell.Key("Corner Unit", 76) };
            // An explicit corner-unit choice wins. Otherwise the unit's HasCornerUnit decides, and
            // no unit means None.
            cornerUnit.Add(SegA(CornerUnitWords, (v.CornerUnit ?? unit != null && unit.HasCornerUnit) ? 1 : 0, new[] { "NoCornerUnit", "HasCornerUnit" }));
            pick.Slide.Add(cornerUnit);
            pick.Slide.Add(new List<TabCell> { TabCell.Key("Curves", 76), SegA(CurvesWords, (int)v.Curves, new[] { "CurvesByUnit", "CurvesWhole", "CurvesTapered" }) });
            pick.Slide.Add(new List<TabCell> { TabCell.Key("Too Short", 76), TabCell.Line(TooShortWords, 220, false) });
            pick.Slide.Add(new List<TabCell> { TabCell.Drop(CuttingList, 96), TabCell.Gap(6), Act(TabCell.Btn(NewVariant, 104), "NewVariant", "A new band variant: its card") });
            return pick;
        }

        /// <summary>
        /// Tile panel. It shows the joint style and the gap, and the Edit the Tile action opens the
        /// tile for drawing.
        /// </summary>
        public static TabPanel PiecePanel(LayingRun run, LayingFacts f)
        {
            bool two = run.Piece.Joint == LayJoint.TwoLines;
            var gap = new List<TabCell> { TabCell.Key("Gap", 0) };
            // The gap box exists only for two-line joints. A one-line joint shows a note instead.
            if (two) gap.AddRange(NumberBox(MadeUnits.Said(run.Piece.Gap), BoxW, "Gap", GapStep));
            else gap.Add(TabCell.Line("with Two Lines", 90, false));
            var panel = new TabPanel
            {
                Title = PieceT, SlideOut = true, Picture = true, PicSmall = true, PicAct = "EditPiece",
                PicLines = new[] { (f.Item + " " + f.Size).Trim(), "all look like this", "worn by " + f.WornBy.ToString(CultureInfo.InvariantCulture) + (f.WornBy == 1 ? " area here" : " areas here") },
            };
            panel.Rows.Add(new List<TabCell>
            {
                TabCell.Key("Joint", 0), SegA(JointWords, two ? 1 : 0, new[] { "OneLine", "TwoLines" }),
            });
            panel.Rows.Add(gap);
            panel.Rows.Add(new List<TabCell>
            {
                Act(TabCell.Btn(EditThePiece, 104), "EditPiece", "Draw the tile beside your drawing: Lay ends, your choices wait"), TabCell.Gap(6), TabCell.Drop(PatternFile, DropW),
            });
            panel.Slide.Add(new List<TabCell> { TabCell.Line("Pattern File: the variant's .PAT in the library's Hatches folder, read only", 300, false) });
            return panel;
        }

        /// <summary>
        /// Shape panel for the picked shape inside the field. Its rows are the Fill As choice, a
        /// fill-specific row, and a row for what fills the shape plus "＋ Shape". The slide-out
        /// holds the rings, the meets rule, its own start and Remove. When shapes are not built,
        /// every control is greyed.
        /// </summary>
        public static TabPanel ShapePanel(LayingRun run, LayingFacts f)
        {
            // An out-of-range pick (−1 included) means no shape. Fill then defaults to Rings for
            // the segment and the rows below.
            var s = run.ShapePicked >= 0 && run.ShapePicked < run.Shapes.Count ? run.Shapes[run.ShapePicked] : null;
            var fill = s != null ? s.Fill : ShapeFill.Rings;
            var show = new List<TabCell>();
            if (!f.ShapesNotBuilt)
            {
                if (s == null)
                {
                    show.Add(TabCell.Key(ShapeT));
                    show.Add(TabCell.Line("＋ Shape: a circle, a rectangle, a polyline", 0, false));
                }
                else if (s.Removing)
                {
                    show.Add(TabCell.Key("Remove"));
                    show.Add(TabCell.Line("goes at Lay: " + (s.HeldBy == 2 ? "removes its band too" : "its hole closes"), 0, false));
                }
                else if (s.Refused != null)
                {
                    // A refused shape that isn't placed, or hasn't changed, reads "Not Cut". A
                    // placed and changed one reads "Kept".
                    if (!s.Placed || !s.Changed)
                    {
                        show.Add(TabCell.Key("Not Cut"));
                        show.Add(TabCell.Line(s.Refused, 0, true));
                    }
                    else
                    {
                        show.Add(TabCell.Key("Kept"));
                        show.Add(TabCell.Line(s.Refused + " · kept", 0, true));
                    }
                }
                else switch (fill)
                {
                    case ShapeFill.LeftEmpty:
                        show.Add(TabCell.Key("Empty"));
                        show.Add(TabCell.Line("a hole: nothing counted", 0, false));
                        break;
                    case ShapeFill.Rings:
                        show.Add(TabCell.Key("Rings"));
                        show.Add(TabCell.Line(f.ShapeRingsLine ?? LayingRings.Summary(s), 0, false));
                        break;
                    case ShapeFill.AnotherTile:
                        var own = SegA(LayingShapes.OwnDirWords, LayingShapes.OwnDirIndex(s), new[] { "ShapeDirField", "ShapeDir0", "ShapeDir90", "ShapeDir45" });
                        own.Tips = new[] { "As the field runs", "0° in your UCS", "90° in your UCS", "45° in your UCS" };
                        int ownStart = LayingShapes.OwnStartIndex(s);
                        // Only the first two start words are offered. Any other start index lights
                        // nothing (−1).
                        var ownAt = SegA(new[] { LayingShapes.OwnStartWords[0], LayingShapes.OwnStartWords[1] }, ownStart < 2 ? ownStart : -1, new[] { "ShapeStartCentred", "ShapeStartEdge" });
                        ownAt.Tips = new[] { "Its own tile centred in it", "From its longest edge" };
                        show.Add(TabCell.Key("Direction"));
                        show.Add(own);
                        show.Add(TabCell.Gap(6));
                        show.Add(ownAt);
                        break;
                    default:
                        show.Add(TabCell.Key("Later"));
                        show.Add(TabCell.Line(LayingShapes.Why(fill) ?? "", 0, false));
                        break;
                }
            }
            else switch (fill)
            {
                case ShapeFill.LeftEmpty:
                    show.Add(TabCell.Key("Grille"));
                    show.Add(TabCell.Drop(s != null && !string.IsNullOrEmpty(s.Grille) ? s.Grille : "No Grille", 118));
                    show.Add(TabCell.Gap(6));
                    show.Add(TabCell.Btn(LiftWholeTiles, 104));
                    break;
                case ShapeFill.Rings:
                    show.Add(TabCell.Key("Rings"));
                    // With no shape, the ring count shows 12. The action is null here, and the
                    // greying below clears the other actions too.
                    show.AddRange(NumberBox((s != null ? s.Rings : 12).ToString(CultureInfo.InvariantCulture), 36, null, RingsStep));
                    show.Add(TabCell.Gap(6));
                    show.Add(TabCell.Key("Centre", 46));
                    show.Add(TabCell.Drop(s != null && !string.IsNullOrEmpty(s.Centre) ? s.Centre : "No Centre", DropW));
                    break;
                case ShapeFill.AnotherTile:
                    show.Add(TabCell.Key("Direction"));
                    show.Add(TabCell.Line("its own lay, Centred: the Field rows act on it", 0, false));
                    break;
                default:
                    show.Add(TabCell.Key("Planted"));
                    show.Add(TabCell.Line("plants from Project Items", 0, false));
                    break;
            }
            // The segment index is the fill's enum value, so FillAsWords must follow ShapeFill's
            // order. When shapes are not built, Rings and Planting are off. Otherwise every fill
            // LayingShapes doesn't build is off.
            var fillSeg = SegA(FillAsWords, (int)fill, new[] { "FillTile", "FillRings", "FillEmpty", "FillPlanting" },
                f.ShapesNotBuilt ? new[] { 1, 3 } : Enumerable.Range(0, 4).Where(i => !LayingShapes.Built((ShapeFill)i)).ToArray());
            fillSeg.Tips = new[]
            {
                "Another tile laid on its own in the shape: its own row",
                f.ShapesNotBuilt ? "Rings come with the next slice (S3)" : RingsTip,
                "A hole: nothing laid or counted in it",
                LayingShapes.Why(ShapeFill.Planting) ?? "Planting: a planted shape is a bed",
            };
            // A shape marked for removal can't change its fill. All four words go off and one
            // panel-wide tip explains why.
            if (s != null && s.Removing)
            {
                fillSeg.Off = new[] { 0, 1, 2, 3 };
                fillSeg.Tip = "It goes at Lay: Remove again to keep it";
                fillSeg.Tips = null;
            }
            // The fill label prefers the shape's item name, then its item, then the facts' item,
            // and is otherwise empty.
            var withText = !string.IsNullOrEmpty(s?.WithName) ? s.WithName : !string.IsNullOrEmpty(s?.With) ? s.With : f.ShapeWith ?? "";
            bool ring = !f.ShapesNotBuilt && s != null && s.Fill == ShapeFill.Rings;
            var with = Act(f.ShapesNotBuilt ? TabCell.Drop(withText, 118) : TabCell.Btn(string.IsNullOrEmpty(withText) ? "Pick Its Item" : withText, 118), "ShapeWith", "What fills it: click to pick it in Project Items (Hardscape)");
            // Nothing can be picked to fill a shape that is missing, left empty or being removed.
            if (!f.ShapesNotBuilt && (s == null || s.Fill == ShapeFill.LeftEmpty || s.Removing))
            {
                with.Disabled = true;
                with.Tip = s == null ? "Pick a shape first" : s.Removing ? "It goes at Lay" : "Left Empty: nothing fills it";
            }
            // In ring mode this cell picks the middle's fill. A planted middle picks a plant, an
            // empty middle disables it, and a tile middle keeps the tile tip.
            if (ring)
            {
                with.Tip = "The middle's tile: click to pick it in Project Items (Hardscape)";
                if (!s.Removing && s.Middle == ShapeFill.Planting)
                {
                    with.Tip = "The middle's plant: click to pick it in Project Items (Softscape)";
                    if (string.IsNullOrEmpty(s.WithName) && string.IsNullOrEmpty(s.With)) with.Text = "Pick Its Plant";
                }
                else if (!s.Removing && s.Middle != ShapeFill.AnotherTile)
                {
                    with.Disabled = true;
                    with.Tip = "The middle is left empty: nothing to pick here";
                }
            }
            var act = new TabPanel { Title = ShapeT, SlideOut = true, Picture = true, PicSmall = true, PicLines = new[] { s == null ? "No shape picked" : f.ShapeTitle ?? s.Name, f.ShapeWith ?? "", "in " + (f.AreaName ?? "this area") } };
            act.Rows.Add(new List<TabCell> { TabCell.Key("Fill As"), fillSeg });
            act.Rows.Add(show);
            act.Rows.Add(new List<TabCell>
            {
                TabCell.Key(ring ? "Middle" : "With"), with, TabCell.Gap(6), Act(f.ShapesNotBuilt ? TabCell.Drop(AddShape, DropW) : TabCell.Btn(AddShape, DropW), "ShapeAdd", "Draw a shape inside the field (a circle, a rectangle, a polyline) or pick a closed line"),
            });
            if (!f.ShapesNotBuilt)
            {
                // held means a shape is picked and is not being removed. The meets and start
                // controls need it.
                bool held = s != null && !s.Removing;
                // Ring rows are built only for a Rings shape that is staying.
                if (ring && !s.Removing) RingRows(act, s, f);
                var meets = SegA(MeetsWords, s != null && s.LiftWholeTiles ? 1 : 0, new[] { "MeetsByShape", "MeetsLiftWhole" });
                meets.Tips = new[] { "Squares on the grid, curves cut to (c1)", "Every tile it touches lifted whole: the shape takes the steps" };
                if (!held)
                {
                    meets.Disabled = true;
                    meets.Tip = s == null ? "Pick a shape first" : "It goes at Lay";
                    meets.Tips = null;
                }
                act.Slide.Add(new List<TabCell> { TabCell.Key(MeetsKey, 104), meets });
                var ownAt = Act(TabCell.Btn("At a Point…", 104), "ShapeStartPoint", "Its own tile starts from a point you click inside it");
                // "At a Point…" works only for a held shape laid with another tile, directly or as
                // a ring shape's middle.
                if (!held || (s.Fill != ShapeFill.AnotherTile && (s.Fill != ShapeFill.Rings || s.Middle != ShapeFill.AnotherTile)))
                {
                    ownAt.Disabled = true;
                    ownAt.Tip = s == null ? "Pick a shape first" : "Another Tile only: its own lay";
                }
                act.Slide.Add(new List<TabCell> { TabCell.Key("Its Start", 104), ownAt, TabCell.Line(s != null && s.OwnStart == LayStart.Point ? "from your point" : "", 120, false) });
                var remove = Act(TabCell.Btn(RemoveShape, SlideKeyW1), "ShapeRemove", s != null && s.HeldBy == 2 ? "Its hole closes, its line, hatch and the band round it go (asked first)" : "Its hole closes, its line and hatch go (asked first)");
                if (s == null) { remove.Disabled = true; remove.Tip = "Pick a shape first"; }
                act.Slide.Add(new List<TabCell> { remove });
            }
            if (f.ShapesNotBuilt)
            {
                act.PicLines = new[] { "Shapes in a Field", "not built yet", "＋ Shape does nothing yet" };
                // Every control in the top rows is greyed and its actions cleared, so none can
                // fire. Keys and gaps stay as they are.
                foreach (var row in act.Rows)
                    foreach (var c in row)
                        if (c.Kind != CellKind.Key && c.Kind != CellKind.Gap) { c.Disabled = true; c.Tip = ShapesNotBuilt; c.Act = null; c.Acts = null; }
                act.Slide.Add(new List<TabCell> { TabCell.Line(ShapesNotBuilt, 300, false) });
            }
            // Runs last, so it sees the cells after all greying and tips above.
            LayingMotifs.Dress(act, s, f, fillSeg, with);
            return act;
        }

        /// <summary>
        /// Adds one slide-out row per ring of the shape, with its item, courses, laying and remove
        /// button, then an add button and the middle choice. Each action key carries the ring's
        /// index through LayingRings.Key, so the handler knows which ring a click is for.
        /// </summary>
        static void RingRows(TabPanel p, LayShapeValues s, LayingFacts f)
        {
            var inv = CultureInfo.InvariantCulture;
            int n = s.RingList == null ? 0 : s.RingList.Count;
            for (int i = 0; i < n; i++)
            {
                var r = s.RingList[i];
                var pick = Act(TabCell.Btn(!string.IsNullOrEmpty(r.WithName) ? r.WithName : "Pick Its Item", 118), LayingRings.Key("RingWith", i), "Ring " + (i + 1).ToString(inv) + ": click to pick what it is laid in (Project Items, Hardscape)");
                // An explicit Soldier or Stretcher lights 0 or 1. When unset, the index comes from
                // the facts' per-ring lay, and −1 when the facts have no entry for this ring.
                var lay = r.Lay == BorderLay.Soldier ? 0
                        : r.Lay == BorderLay.Stretcher ? 1
                        : i < f.ShapeRingLay.Count ? f.ShapeRingLay[i] : -1;
                var law = SegA(LayingRings.LayWords, lay, new[] { LayingRings.Key("RingSoldier", i), LayingRings.Key("RingStretcher", i) });
                law.Tips = new[] { "Soldier: the unit's length across the ring" + (!r.Lay.HasValue ? " (by the unit now)" : ""), "Stretcher: the unit's length along the ring" + (!r.Lay.HasValue ? " (by the unit now)" : "") };
                var row = new List<TabCell> { TabCell.Key("Ring " + (i + 1).ToString(inv), 56), pick, TabCell.Gap(4) };
                row.AddRange(NumberBox(r.Courses.ToString(inv), 30, LayingRings.Key("RingCourses", i), 1, false, "Its courses: how many rounds of the unit"));
                row.Add(TabCell.Gap(4));
                row.Add(law);
                row.Add(TabCell.Gap(4));
                var x = Act(TabCell.Btn("✕", StepW), LayingRings.Key("RingOut", i), "Take this ring out");
                // With one ring or none, removal is greyed. The last ring can only go by changing
                // Fill As.
                if (n <= 1) { x.Disabled = true; x.Tip = "The last ring stays: Fill As takes the shape off Rings"; }
                row.Add(x);
                p.Slide.Add(row);
                // The ring's note line is added only when the facts hold a non-empty one. A note
                // containing ": " passes true as the line's flag.
                if (i < f.ShapeRingLines.Count && !string.IsNullOrEmpty(f.ShapeRingLines[i]))
                    p.Slide.Add(new List<TabCell> { TabCell.Gap(56), TabCell.Line(f.ShapeRingLines[i], 300, f.ShapeRingLines[i].Contains(": ")) });
            }
            var add = Act(TabCell.Btn("＋ Ring", DropW), "RingAdd", "One more ring inside the last");
            // At six rings or more, adding is greyed.
            if (n >= 6) { add.Disabled = true; add.Tip = "Six rings at most"; }
            p.Slide.Add(new List<TabCell> { TabCell.Gap(56), add });
            // Middle words 0–2 are switched off when LayingRings doesn't build that middle.
            var mid = SegA(LayingRings.MiddleWords, LayingRings.MiddleIndex(s.Middle), LayingRings.MiddleActs, Enumerable.Range(0, 3).Where(m => !LayingRings.MiddleBuilt(LayingRings.MiddleOf(m))).ToArray());
            mid.Tips = (string[])LayingRings.MiddleTips.Clone();
            p.Slide.Add(new List<TabCell> { TabCell.Key("The Middle", 76), mid, TabCell.Gap(4), TabCell.Line(f.ShapeMiddleLine ?? "", 160, false) });
        }

        /// <summary>
        /// Greys every control cell in both the rows and the slide-out and gives each the one
        /// reason. Keys, gaps and text lines stay readable. Per-word tips are dropped so the single
        /// tip shows.
        /// </summary>
        static void GreyRows(TabPanel p, string why)
        {
            if (p == null) return;
            foreach (var rows in new[] { p.Rows, p.Slide })
            {
                if (rows == null) continue;
                foreach (var row in rows)
                    foreach (var c in row)
                        if (c != null && c.Kind != CellKind.Key && c.Kind != CellKind.Gap && c.Kind != CellKind.Text)
                        {
                            c.Disabled = true;
                            c.Tip = why;
                            c.Tips = null;
                        }
            }
        }

        /// <summary>
        /// Actions that still mean something for an area laid as a hatch whose turn can be set: the
        /// straight directions, the angle, the plain starts and Laid On. Matching is exact and
        /// case-sensitive.
        /// </summary>
        private static readonly HashSet<string> HatchUses = new HashSet<string>(StringComparer.Ordinal)
        {
            "Zero", "Ninety", "FortyFive", "AlongEdge", "More", "Custom", "ByHand", "Angle",
            "StartEdge", "StartPoint", "Centred", "LaidOn",
        };

        /// <summary>
        /// Reason shown on a control a hatch can't use. Tile-counting starts and every followed or
        /// curved direction get their own message, and anything else falls back to the tiles-only
        /// message.
        /// </summary>
        static string HatchWhy(string act)
        {
            switch (act)
            {
                case "BestCuts": case "OnTree": return HatchFromEdge;
                case "Circular": case "Scallops": case "FollowEdges": case "FollowCurve": case "FollowReset":
                case "Arcs": case "Span": case "FollowSuggested": case "FollowAll":
                case "FollowCurveA": case "FollowCurveB": case "FollowCurveC": return HatchNotFollowed;
                default: return HatchTilesOnly;
            }
        }

        /// <summary>
        /// Adjusts the middle panel for the current lay mode.
        /// </summary>
        public static void DimAsAHatch(LayingRun run, LayingFacts f, TabPanel mid)
        {
            if (run == null || mid == null) return;
            f = f ?? new LayingFacts();
            // At true size, the panel is greyed only when the variant refuses true size while
            // Field or Piece is shown. The refusal is matched by its exact fix text, so changing
            // that wording elsewhere stops this.
            if (run.TrueSize)
            {
                if (f.Refusal != null && f.RefusalFix == "its variant can't lay at true size" && (run.Part == LayPart.Field || run.Part == LayPart.Piece))
                    GreyRows(mid, f.Refusal);
                return;
            }
            // As a hatch, the tile panel is fully greyed. Band and Shape panels are left alone,
            // and only the Field panel is thinned control by control.
            if (run.Part == LayPart.Piece) { GreyRows(mid, HatchPicked); return; }
            if (run.Part != LayPart.Field) return;
            foreach (var rows in new[] { mid.Rows, mid.Slide })
            {
                if (rows == null) continue;
                foreach (var row in rows)
                    foreach (var c in row)
                    {
                        if (c == null || c.Kind == CellKind.Key || c.Kind == CellKind.Gap || c.Kind == CellKind.Text) continue;
                        // Segmented controls are thinned word by word. Words already off stay off,
                        // and kept words keep their tips.
                        if (c.Kind == CellKind.Seg && c.Acts != null)
                        {
                            var off = new HashSet<int>(c.Off ?? new int[0]);
                            var tips = new string[c.Words.Length];
                            for (int k = 0; k < c.Words.Length; k++)
                            {
                                var a = k < c.Acts.Length ? c.Acts[k] : null;
                                tips[k] = c.Tips != null && k < c.Tips.Length ? c.Tips[k] : null;
                                // With HatchTurns only the HatchUses actions stay. Without it,
                                // only Laid On stays, so every segment goes off. For example, the
                                // start segment with a tree keeps Edge, Point and Centred, while
                                // Best Cuts and On a Tree go off with HatchFromEdge.
                                bool keep = f.HatchTurns ? (a != null && HatchUses.Contains(a)) : a == "LaidOn";
                                if (!keep)
                                {
                                    off.Add(k);
                                    tips[k] = f.HatchTurns ? HatchWhy(a) : HatchKept;
                                }
                            }
                            c.Off = off.OrderBy(i => i).ToArray();
                            c.Tips = tips;
                            // When every word ends up off, the whole cell is disabled, and its tip
                            // comes from its first action.
                            if (c.Off.Length >= c.Words.Length)
                            {
                                c.Disabled = true;
                                c.Tip = f.HatchTurns ? HatchWhy(c.Acts.FirstOrDefault()) : HatchKept;
                            }
                            continue;
                        }
                        // Single-action cells (buttons, drops, number boxes) are kept or greyed
                        // whole by the same rule.
                        bool whole = f.HatchTurns ? (c.Act != null && HatchUses.Contains(c.Act)) : c.Act == "LaidOn";
                        if (!whole)
                        {
                            c.Disabled = true;
                            c.Tip = f.HatchTurns ? HatchWhy(c.Act) : HatchKept;
                        }
                    }
            }
        }

        /// <summary>
        /// A null lens is passed on as is, alongside On and Off.
        /// </summary>
        public static TabPanel LivePanel(LiveLine[] lines, bool? lens = null) => new TabPanel { Title = Live, Live = lines, Lens = lens, FixedWidth = LiveW };
        public static string LensWords(bool on) => "Lens · " + (on ? "On" : "Off");

        /// <summary>
        /// Finish panel. Its width is fixed from PlacingFrame.Content(160), and the cancel button's
        /// label is the caller's.
        /// </summary>
        public static TabPanel ActPanel(string act, string cancel = "Cancel", string sub = null) => new TabPanel { Title = Finish, Act = act, ActSub = sub, Cancel = cancel, FixedWidth = PlacingFrame.Content(160) };

        /// <summary>
        /// The label is "Finish" for every run, and the run isn't read.
        /// </summary>
        public static string ActWords(LayingRun run) => "Finish";
        public static string ActSub(LayingRun run)
        {
            // No run or no areas gives an empty subline. One area reads "lays 1 area" and three
            // read "lays all 3 areas".
            int n = run == null ? 0 : run.Areas.Count;
            if (n > 0) return n == 1 ? "lays 1 area" : "lays all " + n.ToString(CultureInfo.InvariantCulture) + " areas";
            return "";
        }

        public static TabPanel WayPanel(bool border)
        {
            var way = SegA(WayWords, border ? 1 : 0, WayActs);
            way.Tips = (string[])WayTips.Clone();
            return new TabPanel { Title = Way, Rows = { new List<TabCell> { way } }, FixedWidth = PlacingFrame.Content(150) };
        }

        /// <summary>
        /// Sets the frame widths for a panel list, in place. What gets a fixed width and Live
        /// another. The Way panel is made the second panel, and the panels between Way and Live are
        /// topped up to a total of 750.
        /// </summary>
        public static List<TabPanel> Framed(List<TabPanel> o, bool border = false, Func<string, double> measure = null)
        {
            if (o == null || o.Count == 0) return o;
            if (o[0].Title == What) o[0].FixedWidth = PlacingFrame.Content(182);
            // Way is inserted only when it isn't already second, so calling this twice doesn't add
            // a second one.
            if (o.Count < 2 || o[1].Title != Way) o.Insert(1, WayPanel(border));
            var live = o.FirstOrDefault(p => p.Title == Live);
            if (live != null) live.FixedWidth = PlacingFrame.Content(262);
            // With no Live panel, every panel after Way counts, and the room then goes to the last
            // panel.
            int tail = live != null ? o.IndexOf(live) : o.Count;
            double free = 0;
            // Each panel from index 2 up to Live counts its width plus one gap. With no measure
            // function, PanelWidth falls back to PageEstimate.
            for (int i = 2; i < tail; i++) free += PanelWidth(o[i], measure) + LayingFrame.Page.PanelGap;
            double room = 750 - free;
            // The room goes to the panel just before Live, which in Panels' order is the middle
            // panel. For example, if Area, Part and the middle panel come to 600, the middle panel
            // gains 150. A fixed width grows directly, and otherwise FrameRoom carries it into
            // PanelWidth.
            if (tail > 2 && room > 0.01)
            {
                var finish = o[tail - 1];
                if (finish.FixedWidth > 0) finish.FixedWidth += room; else finish.FrameRoom = room;
            }
            return o;
        }

        public static List<TabPanel> Panels(LayingRun run, LayingFacts f, BorderUnit bandUnit = null)
        {
            // Border-only runs get their panels from LayingBorder.
            if (run != null && run.BorderOnly) return LayingBorder.Panels(run, f, bandUnit);
            // An out-of-date run marks Field and Band as changed on the Part panel, and its cancel
            // reads Keep.
            var delta = run.OutOfDate ? new[] { LayPart.Field, LayPart.Band } : new LayPart[0];
            var panels = new List<TabPanel>
            {
                WhatPanel(LayingLive.What(run, f)),
                AreaPanel(run),
                PartPanel(run.Part, delta),
            };
            var mid = MiddlePanel(run, f, bandUnit);
            // The hatch dimming is applied to the middle panel before it is added.
            DimAsAHatch(run, f, mid);
            if (f.Refusal != null && f.RefusalFix == "its variant can't lay at true size")
            {
                // panels[1] is still the Area panel here, because Framed hasn't inserted Way yet.
                // Its "At True Size" word is switched off when the variant refuses true size.
                foreach (var r in panels[1].Rows)
                    foreach (var c in r)
                        if (c != null && c.Kind == CellKind.Seg && c.Acts != null && c.Acts.Contains("TrueSize"))
                        {
                            c.Off = new[] { 1 };
                            c.Tip = f.Refusal;
                        }
            }
            panels.Add(mid);
            panels.Add(LivePanel(LayingLive.Lines(run, f), run.Lens));
            var fin = ActPanel(ActWords(run), run.OutOfDate ? "Keep" : "Cancel", ActSub(run));
            // A refusal blocks Finish at true size only when the run has at most one floor. The
            // tip adds the fix after " · " when there is one.
            if (f.Refusal != null && run.TrueSize && run.Floors.Count <= 1)
            {
                fin.ActOff = true;
                fin.ActTip = f.Refusal + (string.IsNullOrEmpty(f.RefusalFix) ? "" : " · " + f.RefusalFix);
            }
            // With no areas, Finish is blocked, and this tip replaces any refusal tip set above.
            if (run.Areas.Count == 0)
            {
                fin.ActOff = true;
                fin.ActTip = "Nothing to lay yet: click inside an outline to pave it";
            }
            panels.Add(fin);
            return Framed(panels, false);
        }

        /// <summary>
        /// Band, Piece and Shape have their own panels, and any other part shows the Field panel.
        /// With several areas, the field's third row becomes the floor note.
        /// </summary>
        public static TabPanel MiddlePanel(LayingRun run, LayingFacts f, BorderUnit bandUnit = null)
        {
            switch (run.Part)
            {
                case LayPart.Band: return BandPanel(run, f, bandUnit);
                case LayPart.Piece: return PiecePanel(run, f);
                case LayPart.Shape: return ShapePanel(run, f);
                default: return FieldPanel(run, f, run.Areas.Count > 1 ? FloorRow3 : null);
            }
        }

        /// <summary>
        /// Builds the whole panel list just to read its titles, so the list includes the Way panel
        /// that Framed inserts.
        /// </summary>
        public static List<string> Titles(LayingRun run, LayingFacts f)
            => Panels(run, f).Select(p => p.Title).ToList();

        public static TabPanel YouDrewPanel(int sel) => new TabPanel
        {
            Title = YouDrew,
            Rows =
            {
                new List<TabCell> { SegA(YouDrewWords, sel, YouDrewActs) },
                new List<TabCell> { TabCell.Line(YouDrewLine(sel), 140, false) },
            },
        };

        public static TabPanel TurnsPanel(int sel) => new TabPanel
        {
            Title = Turns,
            Rows =
            {
                new List<TabCell> { SegA(TurnsWords, sel, TurnsActs) },
                new List<TabCell> { TabCell.Line(TurnsLine(sel), 170, false) },
            },
        };

        /// <summary>
        /// Any selection outside 1–3, negative ones included, reads as the whole piece.
        /// </summary>
        public static string YouDrewLine(int sel)
        {
            switch (sel)
            {
                case 1: return "you drew half the piece";
                case 2: return "you drew a quarter";
                case 3: return "you drew it turned";
                default: return "you drew the whole piece";
            }
        }

        /// <summary>
        /// Any selection outside 1–3 reads as every piece the same way round.
        /// </summary>
        public static string TurnsLine(int sel)
        {
            switch (sel)
            {
                case 1: return "every other piece turned 90°";
                case 2: return "four turned round a point";
                case 3: return "every other piece mirrored";
                default: return "every piece the same way round";
            }
        }

        /// <summary>
        /// Panels shown while the tile is being drawn. This list isn't passed through Framed, so no
        /// Way panel is added and no widths are adjusted.
        /// </summary>
        public static List<TabPanel> PiecePanels(LayingFacts f, int youDrew = 0, int turns = 0)
            => new List<TabPanel> { WhatPanel(LayingLive.WhatDrawingThePiece(f)), YouDrewPanel(youDrew), TurnsPanel(turns), LivePanel(LayingLive.DrawingThePiece(f)), ActPanel("Save the Tile", "Back") };

        /// <summary>
        /// Same rounding as Deg: one decimal, with a trailing ".0" dropped.
        /// </summary>
        static string Mm(double v) => Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);

        public static readonly Func<string, double> PageEstimate = s => (s ?? "").Length * PageCharPx;
        public static readonly Func<string, double> PageWithMargin = s => (s ?? "").Length * PageCharPx * MarginFactor;

        /// <summary>
        /// The word, action and tip arrays below are parallel. A cell's selected index points into
        /// all of them at once, so each array's order must match the enum or switch that sets the
        /// index.
        /// </summary>
        public static readonly string[] WayWords = { "Lay", "Border" };
        public static readonly string[] WayActs = { "WayLay", "WayBorder" };
        public static readonly string[] WayTips =
        {
            "Lay: the paving laid in an area, its field and its band. Ends this run and starts it.",
            "Border: a band only, round any closed outline; what is inside stays as it is. Ends this run and starts it.",
        };
        public static readonly string[] PartWords = { "Field", "Band", "Piece", "Shape" };
        public static readonly string[] LaidWords = { "As a Hatch", "At True Size" };
        public static readonly string[] DirectionWords = { "0°", "90°", "45°", "Along an Edge", "More ▾" };
        public static readonly string[] MoreWords = { "Custom", "Parallel to a Line", "Follow the Edges" };
        public static readonly string[] CurvedWords = { "Circular", "Segmental Arcs", "Scallops", "Follow a Curve" };
        public static readonly string[] StartWords = { "Edge", "Point", "Centred", "Best Cuts" };
        public static readonly string[] RoundWords = { "The Outline", "The Holes", "Seams", "None", "Draw…" };
        public static readonly string[] RoundTips =
        {
            "A band along the area's own outer edge, all the way round. Click an edge to take it off there.",
            "A band round every hole inside the area (a planter, a tree pit). Click a side to take it off there.",
            "A band along the line where two touching areas of one floor meet.",
            "No band. Click an edge to put a band on just that edge.",
            "Draw a band of your own: click its points, Enter ends it.",
        };
        public static readonly string[] RunsWords = { "Soldier", "Stretcher" };
        public static readonly string[] RowsWords = { "1 Row", "2 Rows", "3 Rows" };
        public static readonly string[] CornersWords = { "Mitre", "Butt", "Corner Piece" };
        public static readonly string[] JointWords = { "One Line", "Two Lines" };
        public static readonly string[] FillAsWords = { "Another Tile", "Rings", "Left Empty", "Planting" };
        public static readonly string[] YouDrewWords = { "Whole", "Half", "Quarter", "Turned" };
        public static readonly string[] TurnsWords = { "Same", "Alt. 90°", "Pinwheel", "Mirrored" };
        public static readonly string[] MeetsWords = { "By the Shape", "Lift Whole Tiles" };
        public static readonly string[] SitsWords = BandSit.Words;
        public static readonly string[] CurveJointWords = { "By the Unit", "5 mm", "10 mm", "15 mm" };
        /// <summary>
        /// Parallel to CurveJointWords. BandPanel finds a joint's index by its exact millimetre
        /// value, so 0 stands for "By the Unit".
        /// </summary>
        public static readonly double[] CurveJointMm = { 0, 5, 10, 15 };
        public static readonly string[] CutWords = { "On Site", "To Size" };
        public static readonly string[] CornerUnitWords = { "None", "Has One" };
        public static readonly string[] CurvesWords = { "By the Unit", "Whole", "Tapered" };
        public static readonly string[] PartActs = { "Field", "Band", "Piece", "Shape" };
        public static readonly string[] YouDrewActs = { "Whole", "Half", "Quarter", "Turned" };
        public static readonly string[] TurnsActs = { "Same", "Alt90", "Pinwheel", "Mirrored" };

    }
}
