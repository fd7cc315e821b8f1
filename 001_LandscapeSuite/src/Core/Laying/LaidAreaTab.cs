/*
 * Builds the card for one or more picked laid areas of a single paving: its title, panels, What
 * and Live lines, and the mapping from its presses to laying presses or parts. RunOf and FactsOf
 * read the first area's record, summing area over the whole pick, and Panels assembles the What,
 * Laid, Part, middle, Live and Area panels from them through LayingTab. When the pick is not a
 * single paving (mixed, or empty) every pressable cell is greyed with the Mixed reason. PressOf
 * and PartOf turn a press's act string back into what the laying run takes.
 */
namespace LandscapeSuite.Core.Laying
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using LandscapeSuite.Core.Lay;
    using LandscapeSuite.Core.Types;

    /// <summary>
    /// One laid paving as its own subject: a picked area, or many of one
    /// paving. Reads the areas' records; a press is handed on as a laying
    /// press, or opens the laying run. A mixed pick greys every verb.
    /// </summary>
    public static class LaidAreaTab
    {
        /// <summary>
        /// Act strings carried by the Area buttons and matched again in PressOf, so a change here
        /// must match both places.
        /// </summary>
        public const string TabId = "LS_LAIDAREA_TAB";
        public const string AreaT = "Area";
        public const string ReLay = "LaidReLay";
        public const string BackToHatch = "LaidBackToHatch";
        public const string Explode = "LaidExplode";
        public const string BorderOf = "LaidBorder";
        public const string ReLayWords = "Re-Lay";
        public const string BackWords = "Back to Hatch";
        public const string ExplodeWords = "Explode to Pieces";
        public const string BorderWords = "Border…";
        public const string Word = "Edit here: AutoCAD's Hatch Editor breaks the lay record";
        public const string Word1 = "Edit here: AutoCAD's Hatch Editor";
        public const string Word2 = "breaks the lay record";
        /// <summary>Mixed pick: the reason beside the greyed verbs.</summary>
        public const string Mixed = "Pick areas of one paving";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Title(string code, int areas)
        {
            // A blank code falls back to "Paving", and the count shows only above one: Title("S1",
            // 3) gives "Laid Area · S1 · 3 Areas", Title(null, 1) gives "Laid Area · Paving".
            string c = (code ?? "").Trim();
            return "Laid Area · " + (c.Length > 0 ? c : "Paving")
                + (areas > 1 ? " · " + areas.ToString(Inv) + " Areas" : "");
        }

        /// <summary>The card's title: the pattern's code where one is filled
        /// in, else the paving's name.</summary>
        public static string TitleOf(LaidAreaPick p)
        {
            if (p == null || p.Areas.Count == 0) return Title(null, 0);
            // A mixed pick shows the Mixed reason in place of a code, since no single pattern
            // names it.
            if (!p.OnePaving) return "Laid Area · " + Mixed;
            LaidAreaInfo a = p.Areas[0];
            return Title(string.IsNullOrEmpty(a.Code) ? a.Name : a.Code, p.Areas.Count);
        }

        /// <summary>The window's starting run, read off the first area's
        /// record.</summary>
        public static LayingRun RunOf(LaidAreaPick p, LayPart part = LayPart.Field)
        {
            var run = new LayingRun { Part = part };
            if (p == null || p.Areas.Count == 0) return run;
            // Every picked handle joins the run, and all of them together form one floor group
            // whatever floors they stand on.
            foreach (LaidAreaInfo a in p.Areas) run.Areas.Add(a.Handle);
            run.Floors.Add(p.Areas.Select(a => a.Handle).ToList());
            LaidAreaInfo a1 = p.Areas[0];
            // Only the first area's record sets the run; OnePaving guarantees the same pattern
            // key, but direction, start and joint may still differ between areas.
            run.TrueSize = a1.TrueSize;
            // A "follow" direction is resolved from the pattern it followed rather than from the
            // direction string.
            run.Field.Direction = a1.Dir == "follow" ? LayFieldValues.DirOfPattern(a1.FollowPattern ?? "")
                : LayFieldValues.DirOf(a1.Dir);
            run.Field.Angle = a1.DirValue;
            run.Field.Start = LayFieldValues.StartOf(a1.Start);
            run.Piece.VariantJoint = a1.Joint;
            run.Piece.VariantGap = a1.Gap;
            return run;
        }

        /// <summary>The facts the card shows: read off the first area, the
        /// area summed over all.</summary>
        public static LayingFacts FactsOf(LaidAreaPick p)
        {
            var f = new LayingFacts();
            if (p == null || p.Areas.Count == 0) return f;
            LaidAreaInfo a = p.Areas[0];
            f.Item = a.Name ?? "";
            f.Bond = a.Bond;
            f.MixColours = a.MixColours;
            // Size shows only when both length and width are positive, as in "600 × 300";
            // otherwise it is left empty.
            f.Size = a.L > 0 && a.W > 0 ? N(a.L) + " × " + N(a.W) : "";
            // The area is summed over every picked area, and ThisFloorAreas counts all of them as
            // on this floor.
            f.AreaM2 = p.M2;
            f.AreaCount = p.Areas.Count;
            f.ThisFloorAreas = p.Areas.Count;
            return f;
        }

        /// <summary>
        /// Rounds to one decimal and drops a trailing zero: 200.04 gives "200" and 112.56 gives
        /// "112.6".
        /// </summary>
        private static string N(double v) => Math.Round(v, 1).ToString("0.#", Inv);

        /// <summary>The card's panels: What, Laid, Part, the middle, Live and
        /// the Area verbs. A mixed pick greys them all, the reason beside.</summary>
        public static List<TabPanel> Panels(LaidAreaPick p, LayPart part = LayPart.Field)
        {
            // The panels still build from an empty or mixed pick; OnePaving is false for an empty
            // pick, so that case greys everything as well.
            LayingRun run = RunOf(p, part);
            LayingFacts f = FactsOf(p);
            bool one = p != null && p.OnePaving;
            TabPanel what = LayingTab.WhatPanel(WhatLines(p));
            var cardRow = new TabPanel { Title = "Laid" };
            cardRow.Rows.Add(new List<TabCell> {
                SegA(LayingTab.LaidWords, run.TrueSize ? 1 : 0, new[] { "Hatch", "TrueSize" }) });
            cardRow.Rows.Add(new List<TabCell> { TabCell.Line(run.TrueSize ? "laid at true size" : "laid as a hatch") });
            var mid = LayingTab.MiddlePanel(run, f);
            LayingTab.DimAsAHatch(run, f, mid);
            // The Part panel gets an empty list of extra parts.
            var groups = new List<TabPanel> { what, cardRow, LayingTab.PartPanel(part, System.Array.Empty<LayPart>()), mid };
            TabPanel foot = LayingTab.LivePanel(Lines(p), null);
            // The Live panel here is not pressable as a take; presses go through the Area verbs or
            // the laying run.
            foot.TakeIt = false;
            groups.Add(foot);
            groups.Add(AreaPanel());
            // Greying runs after every panel is added, so the Area verbs are greyed too.
            if (!one) foreach (TabPanel g in groups) Grey(g, Mixed);
            return groups;
        }

        // Seg cell with its acts wired in.
        private static TabCell SegA(string[] words, int sel, string[] acts)
        {
            var c = TabCell.Seg(words, sel); c.Acts = acts; return c;
        }

        // Button cell with an action and a tool-tip, nothing else.
        private static TabCell Btn(string words, string act, string tip)
        {
            var c = TabCell.Btn(words); c.Act = act; c.Tip = tip; return c;
        }

        // The Area verbs: Re-Lay, Back to Hatch, Explode, Border; the Hatch
        // Editor warning under them on two lines.
        public static TabPanel AreaPanel()
        {
            return new TabPanel { Title = AreaT, Rows = { new List<TabCell> {
                Btn(ReLayWords, ReLay, "Lay the area again as it is — the ghost first, Lay commits, one Ctrl+Z"),
                Btn(BackWords, BackToHatch, "The area back to its hatch — the ghost first, Lay commits, one Ctrl+Z"),
                Btn(ExplodeWords, Explode, "The area as its loose pieces: one closed polyline per piece on its -PIECES layer (LSLAYPIECES, one Ctrl+Z)"),
                Btn(BorderWords, BorderOf, "A band round this area: the Border run on it (only the band; one Ctrl+Z)")
            }, new List<TabCell>() { TabCell.Line(Word1) }, new List<TabCell>() { TabCell.Line(Word2) } } };
        }

        // Every pressable cell greyed, with the reason as its tip.
        private static void Grey(TabPanel p, string why)
        {
            if (p == null) return;
            // Both the rows and the slide rows are greyed; a null list is skipped.
            foreach (List<List<TabCell>> rows in new[] { p.Rows, p.Slide })
            {
                if (rows == null) continue;
                foreach (List<TabCell> row in rows)
                    foreach (TabCell cell in row)
                        if (cell != null && cell.Kind != CellKind.Key && cell.Kind != CellKind.Gap && cell.Kind != CellKind.Text)
                        {
                            cell.Disabled = true;
                            cell.Tip = why;
                        }
            }
            if (p.Parts != null) p.PicAct = null;
            if (p.Picture) p.PicAct = null;
        }

        /// <summary>The What panel's three lines: name, size and bond, and
        /// the area.</summary>
        public static string[] WhatLines(LaidAreaPick p)
        {
            if (p == null || p.Areas.Count == 0) return new[] { "", "", "" };
            if (!p.OnePaving)
            {
                // Names use the code where one is filled in, otherwise the name; only the first
                // two are shown, and an ellipsis marks any more.
                List<string> names = p.Areas.Select(a => string.IsNullOrEmpty(a.Code) ? a.Name : a.Code).Distinct().ToList();
                return new[] { Mixed, string.Join(" and ", names.Take(2).ToArray()) + (names.Count > 2 ? " …" : ""), "are picked" };
            }
            LaidAreaInfo first = p.Areas[0];
            string size = first.L > 0 && first.W > 0 ? N(first.L) + " × " + N(first.W) : "";
            return new[] {
                first.Name ?? "",
                (size + (size.Length > 0 ? " · " : "") + LayingLive.BondWords(first.Bond)).Trim(),
                p.Areas.Count > 1 ? p.Areas.Count.ToString(Inv) + " areas · " + LayingLive.A2(p.M2) : LayingLive.A2(p.M2)
            };
        }

        /// <summary>The Live panel's three lines.</summary>
        public static LiveLine[] Lines(LaidAreaPick p)
        {
            if (p == null || p.Areas.Count == 0)
                return new[] { new LiveLine("", LiveTone.Plain, null), new LiveLine("", LiveTone.Plain, null), new LiveLine("", LiveTone.Hint, null) };
            // The mixed second line reuses the names line from WhatLines, so both panels name the
            // same pavings.
            if (!p.OnePaving)
                return new[] {
                    new LiveLine(Mixed, LiveTone.Delta, null),
                    new LiveLine(string.Join(" and ", WhatLines(p).Skip(1).Take(1)) + " are picked", LiveTone.Plain, null),
                    new LiveLine("one paving edits together", LiveTone.Hint, null)
                };
            LaidAreaInfo a = p.Areas[0];
            // The floor count is added only when several areas are picked, and it counts an area
            // with no floor as its own floor.
            string count = (p.Areas.Count > 1 ? p.Areas.Count.ToString(Inv) + " areas · " : "") + LayingLive.A2(p.M2)
                + (p.Areas.Count > 1 ? " · " + p.FloorCount.ToString(Inv) + (p.FloorCount == 1 ? " floor" : " floors") : "");
            // Only true-size laying has a bond and joint to show; a hatch-laid area has no pieces.
            string laying = a.TrueSize
                ? LayingLive.BondWords(a.Bond) + " · " + (a.Joint == LayJoint.TwoLines ? "Two Lines " + MadeUnits.Said(a.Gap) : "One Line")
                : "As a Hatch: no pieces";
            return new[] {
                new LiveLine(count, LiveTone.Live, null),
                new LiveLine(laying, LiveTone.Plain, null),
                new LiveLine("a press opens LSLAY with it · Esc keeps nothing", LiveTone.Hint, null)
            };
        }

        /// <summary>A card press as a laying press; null for the verbs that
        /// open a run of their own.</summary>
        public static LayPress PressOf(string act, double? number, double step)
        {
            // These verbs open a run of their own, so they hand on no laying press; an empty act
            // gives null too.
            if (string.IsNullOrEmpty(act) || act == ReLay || act == BorderOf || act == Explode) return null;
            // Back to Hatch becomes the laying run's "Hatch" key, with no number or step.
            if (act == BackToHatch) return new LayPress { Key = "Hatch" };
            return new LayPress { Key = act, Number = number, Step = step };
        }

        public static LayPart PartOf(string act)
        {
            switch (act)
            {
                case "Band": return LayPart.Band;
                case "Piece": return LayPart.Piece;
                case "Shape": return LayPart.Shape;
                // Any act other than Band, Piece or Shape, including null, selects the field part.
                default: return LayPart.Field;
            }
        }
    }
}
