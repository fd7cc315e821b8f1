/*
 * Builds the border tab of the laying command from a run and its facts, and writes the words it
 * shows. Panels stacks the What, The Area and Band panels, then a live panel filled by Lines and
 * an act panel that WhyNotLay can switch off. Allows decides which keys the tab answers. The
 * remaining helpers write the prompt, the names of the outlines a band runs round, and the note
 * left once the border is laid. ToMm scales outline points from drawing units to mm. The class
 * keeps no state, so every result depends only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>The border tab: its panels, live lines, prompts and words.</summary>
    public static class LayingBorder
    {
        public const string TabId = "LS_BORDER_TAB";
        public const string RoundWhatT = "The Area";
        public const string AnyOutline = "any closed outline";
        public const string MiddleLine = "the middle left as it is";
        public const string SitsKey = "Sits";
        public const string SceneNotRead = "the band can't be worked out here: the outlines round it could not be read · nothing will be laid · What Went Wrong has the details";
        public const string NoBandItem = "No band picked";
        public const string PickBandLine = "click to pick it";
        public const string PickFrom = "from Project Items";
        public const string PickBandTip = "The band: click to pick it in Project Items (any paving, kerb or edging with a size)";
        /// <summary>
        /// Laid reuses this sentence, capitalising its first character and adding a full stop, so
        /// it starts in lower case here and has no stop of its own.
        /// </summary>
        public const string NotTraced = "the outline you clicked inside could not be written as a polyline: the band is drawn, but it is not hosted";
        public const string TracedWritten = "It is several lines: Lay writes it as one closed polyline the band follows (nothing inside changes).";
        public const string TracedName = "the outline you clicked inside (its polyline)";
        public const string IsABand = "That is a band already: click inside the outline it runs round.";
        public const string AlreadyIn = "That outline is in this run already.";
        public const string NothingDrawn = "Nothing drawn. The border run ended.";
        /// <summary>
        /// Counts written into the words use the invariant culture, so they read the same under any
        /// regional settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// WayWords, WayActs and WayTips share one index: 0 is click inside and 1 is pick outlines,
        /// the same index RoundWhatPanel selects.
        /// </summary>
        public static readonly string[] WayWords = { "Click Inside", "Pick Outlines" };
        public static readonly string[] WayActs = { "ClickInside", "PickOutlines" };
        public static readonly string[] WayTips =
        {
            "Click inside any closed outline — your paving, your own hatch, a lawn, a planting bed: the band runs round it",
            "Click on a closed outline's line (a polyline, a circle, your hatch's edge): the band runs round it"
        };

        /// <summary>
        /// These tips follow the order of the Sits segment's acts in BandPanel: SitsInside,
        /// SitsOutside, SitsCentred.
        /// </summary>
        public static readonly string[] SitsTips =
        {
            "Inside: the band runs inside the outline (round one of our pavings its field shrinks to the band's inner line)",
            "Outside: the band runs beyond the outline; what is inside keeps its size",
            "Centred: the band sits half each side of the outline"
        };

        /// <summary>
        /// A null or blank code gives "No Band Picked"; a code of " K12 " gives "Laying · Border ·
        /// K12".
        /// </summary>
        public static string Title(string code) => "Laying · Border · " + ((code ?? "").Trim().Length > 0 ? code.Trim() : "No Band Picked");

        // the keys this tab takes: none of a field's or a piece's own; any other known key that belongs to the band or to no part.
        public static bool Allows(string key)
        {
            // A null or empty key is refused before any lookup.
            if (string.IsNullOrEmpty(key)) return false;
            switch (key)
            {
                // These keys belong to a field or a piece, so they are refused here even though
                // LayingKeys may know them.
                case "Field": case "Piece": case "Shape": case "Hatch": case "TrueSize": case "DrawIt": case "TakeIt":
                case "EditPiece": return false;
                default:
                    // A key LayingKeys does not know is refused; a known key passes when it names
                    // no part or names the band.
                    var act = LayingKeys.Of(key);
                    return act != null && (!act.Part.HasValue || act.Part.Value == LayPart.Band);
            }
        }

        // What, The Area and Band, then the live panel and the act panel.
        public static List<TabPanel> Panels(LayingRun run, LayingFacts f, BorderUnit unit = null)
        {
            // WhatPanel and BandPanel read the facts without a null check, so a null is replaced
            // by an empty facts object here.
            f = f ?? new LayingFacts();
            var panels = new List<TabPanel>
            {
                WhatPanel(run, f),
                RoundWhatPanel(run),
                BandPanel(run, f, unit)
            };
            // The live panel's text comes from Lines, passed through LayingLive.UnitSaid; with no
            // run the lens is passed as null.
            var cutting = LayingTab.LivePanel(LayingLive.UnitSaid(Lines(run, f), f), run == null ? (bool?)null : run.Lens);
            cutting.TakeIt = false;    // a border is no piece to take
            panels.Add(cutting);
            var act = LayingTab.ActPanel(LayingTab.ActWords(run), "Cancel");
            // A non-null reason turns Lay off and becomes the act's tip; null means the run can be
            // laid.
            var why = WhyNotLay(run, f);
            if (why != null) { act.ActOff = true; act.ActTip = why; }
            panels.Add(act);
            return LayingTab.Framed(panels);
        }

        // A segmented cell with its own acts and tips.
        private static TabCell Seg(string[] words, int sel, string[] acts, string[] tips, params int[] off)
        {
            // The tips are copied so that BandPanel can overwrite single entries without changing
            // shared arrays such as LayingTab.RoundTips; null tips stay null.
            var c = TabCell.Seg(words, sel, off);
            c.Acts = acts;
            c.Tips = tips != null ? (string[])tips.Clone() : null;
            return c;
        }

        public static TabPanel WhatPanel(LayingRun run, LayingFacts f)
        {
            // The band shows only when the run has a band item and the facts have its name;
            // otherwise the three placeholder lines ask the user to pick one.
            var has = run != null && !string.IsNullOrEmpty(run.Band.Item) && !string.IsNullOrEmpty(f.BandItem);
            return new TabPanel
            {
                Title = "What",
                Picture = true,
                PicAct = "BandItem",
                PicLines = has
                    ? new[] { f.BandItem, (f.BandSize + (string.IsNullOrEmpty(f.BandKind) ? "" : " · " + f.BandKind)).Trim(), string.IsNullOrEmpty(f.BorderRound) ? "click: another band" : "round " + f.BorderRound }
                    : new[] { NoBandItem, PickBandLine, PickFrom },
            };
        }

        public static TabPanel RoundWhatPanel(LayingRun run)
        {
            // the way the border draws: inside an outline, or on an outline's line.
            int way = run != null && run.NewWay == LayNewWay.PickOutlines ? 1 : 0;
            return new TabPanel { Title = RoundWhatT, Rows =
            {
                new List<TabCell>{ Seg(WayWords, way, WayActs, WayTips) },
                new List<TabCell>{ TabCell.Line(AnyOutline) },
                new List<TabCell>{ TabCell.Line(MiddleLine) }
            }};
        }

        public static TabPanel BandPanel(LayingRun run, LayingFacts f, BorderUnit unit = null)
        {
            // With no run, default band values still let the panel draw.
            var band = run != null ? run.Band : new LayBandValues();
            var cant = new List<int>();
            // Indices 1 and 2 are the Holes and Seams acts of the Edges segment, passed to Seg as
            // cells that are off.
            if (!f.HasIslands) cant.Add(1);    // the selected outline has no holes in it: nothing to band round
            if (!f.HasSeams) cant.Add(2);      // this outline touches no other outline of this run
            var where = Seg(LayingTab.RoundWords, (int)band.Where,
                new[] { "Outline", "Holes", "Seams", "NoBand", "DrawBand" }, LayingTab.RoundTips, cant.ToArray());
            // Overwriting a tip is possible only because Seg handed back a copy of the tips.
            if (!f.HasIslands) where.Tips[1] = "No holes inside this area: nothing to band round";
            if (!f.HasSeams) where.Tips[2] = "No seams here: the outline touches no other of this run";
            // runs and corner: the unit's until the band has its own
            int runsNow = (int)(unit != null ? band.EffRuns(unit) : band.Runs ?? BorderLay.Stretcher);
            int cornerNow = (int)(unit != null ? band.EffCorner(unit) : band.Corner ?? BorderCorner.Mitre);
            var newVariant = TabCell.Btn("＋ New Variant…", 104);
            newVariant.Act = "NewVariant";
            newVariant.Tip = "A new band variant: its card";
            // Edges, Sits and Corners always show; the Slide rows sit in the slide-out. Rows 1 to
            // 3 map to indices 0 to 2, and a missing JointMax selects JointByUnit. For Cut and
            // Corner Unit the band's own setting wins, and only a null falls back to the unit's
            // setting.
            return new TabPanel
            {
                Title = "Band",
                SlideOut = true,
                Rows = { new List<TabCell>{ TabCell.Key("Edges"), where }, new List<TabCell>{ TabCell.Key(SitsKey), Seg(LayingTab.SitsWords, (int)band.Sits,
                        new[] { "SitsInside", "SitsOutside", "SitsCentred" }, SitsTips) }, new List<TabCell>{ TabCell.Key("Corners"), Seg(LayingTab.CornersWords, cornerNow,
                        new[] { "Mitre", "Butt", "CornerPiece" }, null) } },
                Slide =
                {
                    // courses, and rows: 1, 2 or 3
                    new List<TabCell>{ TabCell.Key("Courses", 76), Seg(LayingTab.RunsWords, runsNow, new[] { "Soldier", "Stretcher" }, null), TabCell.Gap(6), Seg(LayingTab.RowsWords, band.Rows - 1, new[] { "Row1", "Row2", "Row3" }, null) },
                    new List<TabCell>{ TabCell.Key("Curve Joint", 76), Seg(LayingTab.CurveJointWords, band.JointMax.HasValue ? Array.IndexOf(LayingTab.CurveJointMm, band.JointMax.Value) : 0, new[] { "JointByUnit", "Joint5", "Joint10", "Joint15" }, null) },
                    new List<TabCell>{ TabCell.Key("Cut", 76), Seg(LayingTab.CutWords, band.CutToSize == true || (band.CutToSize == null && unit != null && unit.CutToSize) ? 1 : 0, new[] { "CutOnSite", "CutToSize" }, null)},
                    new List<TabCell>{ TabCell.Key("Corner Unit", 76), Seg(LayingTab.CornerUnitWords, (band.CornerUnit ?? unit != null && unit.HasCornerUnit) ? 1 : 0, new[] { "NoCornerUnit", "HasCornerUnit" }, null) },
                    new List<TabCell>{ TabCell.Key("Curves", 76), Seg(LayingTab.CurvesWords, (int)band.Curves, new[] { "CurvesByUnit", "CurvesWhole", "CurvesTapered" }, null) },
                    new List<TabCell>{ TabCell.Key("Too Short", 76), TabCell.Line("Cut the Last Row · your outline stays", 220) },
                    new List<TabCell>{ TabCell.Drop("Cutting List", 96), TabCell.Gap(6), newVariant }
                }
            };
        }

        // the live panel: the whole set as a live line, the band's outlines plain, a hint for what can be done
        public static LiveLine[] Lines(LayingRun run, LayingFacts f)
        {
            // Lines can be called on its own, so it repeats the null-facts guard.
            f = f ?? new LayingFacts();
            var band = run != null ? run.Band : new LayBandValues();
            // The checks run in the same order as WhyNotLay: no band item, then no outline, then
            // no edge banded, and only then the live totals.
            if (string.IsNullOrEmpty(band.Item))
                return new[] { new LiveLine(NoBandItem), new LiveLine("click the What picture: Project Items"), new LiveLine("then click inside an outline", LiveTone.Hint) };
            if (run == null || run.Areas.Count == 0)
                return new[] { new LiveLine((f.BandItem ?? "the band") + " · no outline yet"),
                    new LiveLine(run != null && run.NewWay == LayNewWay.PickOutlines ? "click on a closed outline's line" : "click inside a closed outline"),
                    new LiveLine("your paving, your hatch, a lawn, a bed", LiveTone.Hint) };
            if (!band.HasBand)
                return new[] { new LiveLine("No band yet · " + (f.BandItem ?? "the band picked")), new LiveLine("Round: The Outline, The Holes, Seams"),
                    new LiveLine("or click an edge: a band there", LiveTone.Hint) };
            // A count of outlines appears only when more than one hosts the band. The hint prefers
            // an unheld hovered edge, then the facts' sits words, then a general hint.
            return new[] {
                new LiveLine(LayingLive.N2(f.BandLengthM) + " m · " + LayingLive.N0(f.BandPieces) + " pieces · " + LayingLive.N0(f.BandCut) + " cut", LiveTone.Live),
                new LiveLine(f.BorderHosts > 1 ? f.BorderHosts.ToString(Inv) + " outlines · the middle left as it is" : "the middle left as it is"),
                new LiveLine(f.HoverUnheld ? "the band does not hold this edge" : !string.IsNullOrEmpty(f.BandSits) ? f.BandSits : "an edge: band on or off", LiveTone.Hint)
            };
        }

        public static string Prompt(LayingRun run)
        {
            var way = run != null && run.NewWay == LayNewWay.PickOutlines;
            // Before any outline is in the run, the prompt offers the other way in; after that it
            // names Enter to Lay.
            if (run == null || run.Areas.Count == 0) return way ? "Click on a closed outline or [Click Inside]" : "Click inside or [Pick Outlines]";
            return way ? "Click on another outline, an edge: band on or off, or Enter to Lay" : "Click inside another outline, an edge: band on or off, or Enter to Lay";
        }

        public static string WhyNotLay(LayingRun run, LayingFacts f)
        {
            // Each check returns the first thing missing, so the user is told one step at a time;
            // null means Lay can go ahead.
            if (run == null || string.IsNullOrEmpty(run.Band.Item)) return "Pick the band first: click the What picture";
            if (run.Areas.Count == 0) return "Nothing to border yet: click inside an outline";
            if (!run.Band.HasBand) return "No band yet: Round ▸ The Outline, or click an edge";
            return null;
        }

        /// <summary>The words naming the outline a band runs round, by the kind of its host.</summary>
        public static string HostWords(BorderHostKind kind, string name, string shape = null)
        {
            // A blank name counts as no name, so each kind falls back to its own generic words.
            string n = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            switch (kind)
            {
                case BorderHostKind.Paving:   return n ?? "the paving";
                case BorderHostKind.Curve:
                    // With no name and shape "Circle" this gives "Your outline (your circle)"; a
                    // blank shape is called a polyline.
                    return (n ?? "Your outline") + " (your " + (string.IsNullOrWhiteSpace(shape) ? "polyline" : shape.Trim().ToLowerInvariant()) + ")";
                case BorderHostKind.Hatch:
                    return (n ?? "Your hatch") + " (your hatch)";
                case BorderHostKind.Bed:      return (n ?? "The bed") + " (a bed)";
                // Any other kind gets fixed words, and the name is not used.
                default:                      return "the outline you clicked inside (several lines)";
            }
        }

        /// <summary>
        /// Paving is not counted as hosted: only curves, hatches and beds.
        /// </summary>
        public static bool Hosted(BorderHostKind kind) => kind == BorderHostKind.Curve || kind == BorderHostKind.Hatch || kind == BorderHostKind.Bed;

        /// <summary>
        /// For ("the lawn", 2) this gives "the lawn joins: the band runs round it (2 outlines).
        /// Nothing inside changes."
        /// </summary>
        public static string Joined(string hostWords, int outlines)
            => (hostWords ?? "the outline") + " joins: the band runs round it" + (outlines > 1 ? " (" + outlines.ToString(Inv) + " outlines)" : "") + ". Nothing inside changes.";

        /// <summary>The note on the outlines and holes written as closed polylines for the band to follow.</summary>
        public static string OutlinesWritten(int outlines, int holes, string layer)
        {
            // For 1 outline, 2 holes and layer "L" this gives "the outline you clicked inside and
            // 2 holes no line of yours drew written as closed polylines on L: the band follows
            // them." followed by the undo sentence.
            var parts = new List<string>();
            if (outlines > 0) parts.Add(outlines == 1 ? "the outline you clicked inside" : outlines.ToString(Inv) + " outlines you clicked inside");
            if (holes > 0) parts.Add(holes == 1 ? "1 hole no line of yours drew" : holes.ToString(Inv) + " holes no line of yours drew");
            return string.Join(" and ", parts.ToArray()) + " written as closed " + (outlines + holes == 1 ? "polyline" : "polylines")
                + (string.IsNullOrEmpty(layer) ? "" : " on " + layer)
                + ": the band follows " + (outlines + holes == 1 ? "it" : "them") + ". One Ctrl+Z takes them back with the band.";
        }

        /// <summary>What the ribbon's line settles for once the border is down.</summary>
        public static string Laid(string band, string round, BandSits sits, double lengthM, int pieces, int cut, int hosted, int traced)
        {
            // BandSit.Words is indexed by the sits value, so its entries follow the enum's order.
            string s = (band ?? "the band") + " round " + (round ?? "the outline") + " · " + BandSit.Words[(int)sits]
                + " · " + LayingLive.N2(lengthM) + " m · " + LayingLive.N0(pieces) + " pieces · " + LayingLive.N0(cut) + " cut. Nothing inside changed. One Ctrl+Z takes the band back.";
            // The note about hosted outlines and the NotTraced sentence are each added only when
            // their count is above zero.
            if (hosted > 0) s += " The band follows its outline: move it and Health says Border Out of Date.";
            if (traced > 0) s += " " + char.ToUpperInvariant(NotTraced[0]) + NotTraced.Substring(1) + ".";
            return s;
        }

        /// <summary>A run's outlines from drawing units to mm; a scale that is not positive counts as 1. Empty outlines are dropped.</summary>
        public static List<IList<LayPt>> ToMm(IEnumerable<IList<LayPt>> loopsUnits, double mmPerU)
        {
            // A scale of 0 or below becomes 1, so the points keep their values. Null loops are
            // skipped, a null source gives an empty list, and each point is multiplied into a new
            // list.
            double k = mmPerU > 0 ? mmPerU : 1.0;
            return (loopsUnits ?? Enumerable.Empty<IList<LayPt>>()).Where(l => l != null).Select(l => (IList<LayPt>)l.Select(p => p * k).ToList()).ToList();
        }
    }
}
