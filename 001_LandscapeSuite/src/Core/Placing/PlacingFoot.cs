using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    // The foot's messages are written down in ONE place: the method reads
    // these, and a test reads the same strings, so a foot line and the rule it speaks cannot
    // drift apart. The widest instruction the method speaks, name for name; a test measures each
    // against the Way panel's width.
    public static class PlacingFoot
    {
        public const string PickType = "Pick What to Draw in the List · Esc Ends";
        public const string PickTypeToDraw = "Pick What to Draw in the List";
        public const string PickSymbol = "Pick Its Symbol · Esc Ends";
        public const string PickSymbolInRow = "Pick Its Symbol, Beside Its Name";
        public const string PickTypeOrWay = "Pick Another Item or Way · Esc Ends";
        public const string RunEnded = "Run Ended · The Act, a Way or a Row Starts the Next";
        public const string FinishOtherCommand = "Finish or Esc the Command Running First";
        public const string PickAnotherWay = "Pick Another Way · Esc Ends";
        public const string ClickOne = "Click to Place One · Esc Ends";
        public const string ClickOneSet = "Click to Place One Set · Esc Ends";
        public const string ClickTheLine = "Click the Line · Esc Ends";
        public const string ClickOneOffLine = "Click to Place One · Line: New Line";
        public const string ClickThePoint = "Click the Point · Esc Ends";
        public const string ClickOneFromPoint = "Click to Place One · Point: New Point";
        public const string PickDots = "Pick the Dots, Circles or Blocks";
        public const string PickTrees = "Pick the Trees · Enter When Done";
        public const string MoveToSide = "Move to the Side · Click to Place";
        public const string ClickPath = "Click the Path · Esc Ends";
        public const string ClickPathOrEdge = "Click the Path or the Walk's Edge";
        public const string ClickOtherEdge = "Click the Other Edge · Enter: Both Sides";
        public const string ClickOutline = "Click the Outline · Esc Ends";
        public const string ClickHedgeLine = "Click the Hedge's Line · Esc Ends";
        public const string ClickInside = "Click Inside the Area · Esc Ends";
        public const string PickOutline = "Pick the Closed Outline · Esc Ends";
        public const string DrawOutline = "Draw the Outline · Enter Closes It";
        public const string ClickAreaOutline = "Click the Area's Outline · Esc Ends";
        public const string ClickRowsLine = "Click the Rows' Line · Esc: Long Edge";
        public const string ClickClump = "Click to Lay a Clump · Tab: Ghost Age";

        /// <summary>
        /// The act wording comes from PlacingWords, so the foot and the Act button name the same
        /// count.
        /// </summary>
        public static string ClickOrAct(string wayId, int n)
        {
            return "Click to Place · or " + PlacingWords.Act(wayId, n);
        }
        public static string FillGhost(int n)
        {
            return "Click · " + PlacingWords.Act("fill", n) + " · Tab: Ghost Age";
        }
        public static string MoveToFit(int n)
        {
            return "Move to Fit · Click · or " + PlacingWords.Act("path", n);
        }
        public static string RunSide(int n, bool fitEnds)
        {
            return fitEnds
                ? "Click · or " + PlacingWords.Act("path", n) + " · Tab: Other Count"
                : "Move to the Side · Click · or " + PlacingWords.Act("path", n);
        }
        public static string LayHedge(int n)
        {
            return "Click to Lay the Hedge · or " + PlacingWords.Act("hedge", n);
        }

        // Every instruction the method speaks, to be measured at its widest by the caller.
        public static List<string> Widest()
        {
            // Every foot string must be listed here; one that is left out is never measured
            // against the Way panel's width. The built lines use a four-digit count.
            return new List<string> {
                PickType, PickTypeToDraw, PickSymbol, PickSymbolInRow, PickTypeOrWay, PickAnotherWay, RunEnded, FinishOtherCommand, ClickOne, ClickOneSet, ClickTheLine,
                ClickOneOffLine, ClickThePoint, ClickOneFromPoint, PickDots, PickTrees, MoveToSide,
                ClickPath, ClickPathOrEdge, ClickOtherEdge, ClickOutline, ClickHedgeLine, ClickInside,
                PickOutline, DrawOutline, ClickAreaOutline, ClickRowsLine, ClickClump,
                ClickOrAct("place", 9999), ClickOrAct("fill", 9999), FillGhost(9999), MoveToFit(9999),
                RunSide(9999, false), RunSide(9999, true), LayHedge(9999)
            };
        }
    }

    // The frame's one set of numbers, named once so the drawing, the layout, its balance and
    // the predicates all read the same widths: a surface cannot drift from its panel.
    public static class PlacingFrame
    {
        /// <summary>
        /// The fixed widths plus the Middle add up to the frame's right edge: 182 + 150 + 750 + 262
        /// + 160 = 1504 = FrameEnd. Changing one width means changing FrameEnd and FinishX to
        /// match.
        /// </summary>
        public const double WhatW = 182;     // What
        public const double WayW = 150;      // Way
        public const double MiddleW = 750;   // the middle flexes: the rest of the window
        public const double LiveW = 262;     // Live
        public const double ActW = 160;     // Finish · Cancel
        /// <summary>
        /// The room is 30 wider than FrameEnd (1534 − 1504).
        /// </summary>
        public const double Room = 1534;     // the window's width for all of it
        public const double Height = 104;
        /// <summary>
        /// FinishX is FrameEnd less ActW: 1504 − 160 = 1344. Live starts at 1082 and is 262 wide,
        /// so it ends exactly at 1344.
        /// </summary>
        public const double FinishX = 1344;  // Finish · Cancel, fixed on the right
        public const double FrameEnd = 1504; // the frame's right edge, fixed
        public const double RowH = 22;
        public const double ControlH = 20;   // a panel's input, button, or box
        public const double Corner = 2;
        public const double BoxW = 44;       // a few spaces are all this needs
        public const double StepW = 20;      // one arrow, to leave each way
        public const double ActButtonW = 68; // a hard-kind act's two-part button is wider
        public const double ActButtonH = 66; // three rows of the middle, so it is tall enough to hold
        public const double Rows = 3;        // the middle's ways, in thirds

        public const double PanelPad = 12;   // a panel's content indent from its own edge
        public const double PanelGap = 2;    // the hairline between panels; no framing around any

        // The content width a panel of a given outer width leaves its contents (WORD & GRID 35 D:
        // a panel begins exactly this far inside its own edge, and a label cannot breach it).
        public static double Content(double outer) { return outer - PanelPad - 2; }

        // A panel's outer width if it has a fixed one, 0 for the Middle, which takes the rest of
        // the window: a test totals these and measures the result against the cockpit's width, so
        // the arrangement cannot quietly overflow as its contents change.
        public static double FixedOuter(string panel)
        {
            // The Middle and any unrecognised panel name both return 0, so they add nothing to a
            // total of fixed widths.
            switch (panel)
            {
                case "What": return WhatW;
                case "Way": return WayW;
                case "Live": return LiveW;
                case "Finish": return ActW;
                default: return 0;
            }
        }

        // The panels fixed at either end of the frame: What and Way at its head, Live and Finish at its tail.
        public static bool IsHead(string panel) { return panel == "What" || panel == "Way"; }
        /// <summary>
        /// The tail is keyed by FinishWord, which must stay equal to the "Finish" case in
        /// FixedOuter and LeftOf.
        /// </summary>
        public static bool IsTail(string panel) { return panel == "Live" || panel == FinishWord; }

        // The one word a Way's heading is keyed by: its own short word for the named ways, else its last word.
        public static string KeyWord(string wayName)
        {
            // A null name reads as empty. The switch matches case-sensitively after trimming.
            string name = (wayName ?? "").Trim();
            switch (name)
            {
                case PlaceName: return PlaceName;
                case LineName: return "Line";
                case FillName: return "Fill";
                case EdgeName: return "Edge";
                case ClumpName: return "Clump";
                case HedgeName: return "Hedge";
                case WallName: return "Wall";
                case LayName: return LayName;
                case BorderName: return BorderName;
                case LevelsName: return "Levels";
                default:
                    // After trimming, a space can never be at index 0. A single-word name returns
                    // itself, and "Against a Wall" keys as "Wall".
                    int space = name.LastIndexOf(' ');
                    return space <= 0 ? name : name.Substring(space + 1);
            }
        }

        // The heading of each panel.
        public const string PlaceName = "Place";
        public const string LineName = "Along a Path";
        public const string FillName = "Fill an Area";
        public const string EdgeName = "Round an Edge";
        public const string ClumpName = "As a Clump";
        public const string HedgeName = "As a Hedge";
        public const string WallName = "On a Wall";
        public const string LayName = "Lay";
        public const string BorderName = "Border";
        public const string LevelsName = "Between Two Levels";
        public const string AgainstAWall = "Against a Wall";
        public const double WayCellW = 44;   // one Way's cell, a few spaces
        public const double WayCellGap = 2;  // one stroke between any two Way cells
        public const string FinishWord = "Finish";
        public const string CancelWord = "Cancel";
        public const string FinishTip = "Finish: ends the run and keeps everything you see.";
        public const string CancelTip = "Cancel: ends the run and takes back what it drew, in one undo.";

        // The keys the Live panel names: Esc ends, Tab flips.
        public const string LiveKeys = "Esc ends · Tab flips";
        public const string Offset = "Offset";
        public const string Side = "Side";
        public const string Facing = "Facing";
        public const string Properties = "Properties…";   // Piece's explicit lead-in
        public const string NoFront = "None: no front";  // the facing rows' own phrase

        // Groups of three whole cells, in order: the Way panel's middle is three rows of
        // thirds, so nothing here may be broken any further than that.
        public static List<List<string>> WayGrid(IEnumerable<string> words)
        {
            // A null list gives no rows.
            var cells = new List<string>(words ?? new string[0]);
            var rows = new List<List<string>>();
            // The last row may be short: 7 words give rows of 3, 3 and 1.
            for (int i = 0; i < cells.Count; i += 3)
                rows.Add(new List<string>(cells.Skip(i).Take(3)));
            return rows;
        }

        // What the run has done so far, read back one plain way: "13 placed".
        public static string Placed(int n) { return n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " placed"; }

        // The same, for a run whose result is a quantity rather than a count:
        // the quantity followed by "placed". An empty result reads as nothing done.
        public static string Placed(string quantity)
        {
            // Both null and empty read as "0 placed".
            return string.IsNullOrEmpty(quantity) ? Placed(0) : quantity + " placed";
        }

        // How many the last act's words ask for: the first number in its own wording,
        // so the cockpit's Act button and the terminal's prompt cannot say different things
        // about the same press; an act with no count reads as the fallback.
        public static int CountIn(string actWords, int fallback)
        {
            // Only the first run of digits is read, so "Place 12 of 40" gives 12. A minus sign is
            // not part of the match, so "-5" reads as 5.
            var m = System.Text.RegularExpressions.Regex.Match(actWords ?? "", "[0-9]+");
            int value;
            // A run of digits too long for an int fails TryParse and returns the fallback.
            return m.Success && int.TryParse(m.Value, out value) ? value : fallback;
        }

        // The same reading for a run that lays an area: no quantity reads as nothing,
        // a quantity reads as "lays" and the quantity.
        public static string Lays(string quantity)
        {
            // Unlike Placed, an empty quantity yields an empty string rather than a zero.
            return string.IsNullOrEmpty(quantity) ? "" : "lays " + quantity;
        }

        // The message the foot is showing, sentence case — the frame's one source, the
        // terminal prints this same line.
        public static string Instruction(string words)
        {
            var w = (words ?? "").Trim();
            // Only the first character is raised; the rest keeps its case. A blank or null input
            // gives "".
            return w.Length == 0 ? "" : char.ToUpperInvariant(w[0]) + w.Substring(1);
        }

        // The Live's lines' one colour rule, shared by the foot and its tests, so the green
        // Instruction line cannot desync from what the window renders.
        public enum LiveTone { Green, Grey, Amber }
        public static LiveTone ToneOf(int line, bool error)
        {
            // An error turns any line amber, including line 0.
            return error ? LiveTone.Amber : (line == 0 ? LiveTone.Green : LiveTone.Grey);
        }

        public static int OrderOf(string panel)
        {
            int i = System.Array.IndexOf(PanelOrder, panel);
            // An unknown or null panel ranks after every known one. With 8 known panels it ranks
            // 8.
            return i < 0 ? PanelOrder.Length : i;
        }

        // The What's type name, cut at a word boundary where the panel cannot carry it
        // on one line: never an ellipsis, nothing cut is lost; width is the
        // panel's own measure, injected so the pure code stays pure.
        public static string[] WhatLines(string name, string code, string state, System.Func<string, double> px, double width)
        {
            name = (name ?? "").Trim(); code = code ?? ""; state = state ?? "";
            // Without a measure, with an empty name, or when the name fits, all three lines are
            // returned unchanged.
            if (px == null || name.Length == 0 || px(name) <= width) return new[] { name, code, state };
            var words = name.Split(' ');
            string first = words[0]; int i = 1;
            // Words are added greedily while the line still fits. The first word is always kept,
            // even if it alone is wider than the panel.
            for (; i < words.Length && px(first + " " + words[i]) <= width; first += " " + words[i], i++) { }
            // If every word was taken, the name fitted after all, so nothing is split.
            if (i >= words.Length) return new[] { name, code, state };
            // When the name takes two lines, the state line is dropped to keep three lines.
            return new[] { first, string.Join(" ", words.Skip(i)), code };
        }

        // Where each panel's left edge is: fixed parts fixed, the Middle taking
        // the rest, so the span Finish · Cancel sits over stays the same on every method.
        public static double LeftOf(string panel)
        {
            switch (panel)
            {
                case "What": return 0;
                case "Way": return WhatW;
                case "Live": return WhatW + WayW + MiddleW;
                case "Finish": return FinishX;
                // Any panel not named here is placed as the Middle, at 182 + 150 = 332.
                default: return WhatW + WayW;
            }
        }

        // The words a side is read by: of a line, of a closed shape, of a wall.
        public static readonly string[] SideOfALine = { "Left", "Centred", "Right" };
        public static readonly string[] SideOfAShape = { "Inside", "Centred", "Outside" };
        public static readonly string[] SideOfAWall = { "Face A", "Centred", "Face B" };

        // The Live panel's facing words, in the order it shows them.
        public static readonly string[] FacingWords = { "Face Path", "Along", "Fixed", "None" };

        // The panels' order, the one array a panel, its option count and its chips are ranked by.
        public static readonly string[] PanelOrder = { "The Point", "The Line", "The Edge", "The Area", "Spacing", "Side & Offset", "The Ends", "Pieces" };
    }

    // The work kinds: ONE thing a per-kind table reads. The catalogue's
    // domains are what it is made of; these are what a user reads.
    public static class PlacingKinds
    {
        public const string Plant = "plant";
        public const string Area = "area";
        public const string Fitting = "fitting";
        public const string Piece = "piece";
        public const string Set = "set";
        public const string Strip = "strip";
        public const string Hard = "hard";
        public const string LayVerb = "lay";          // Hard's own First-line word: the flat and the curbs in one.
        public const string EdgeVerb = "areaedge";   // Hard's Round an Edge: round an area already paved.
        public const string LayName = "Lay";          // its First-line name (a word, not "hard").
        public const string LayLine = "pave an outline and lay it: field, band, pieces";
        public const string PathName = "Along a Path";
        public const string PathLine = "draw the kerb's line; billed in metres";
        public const string EdgeName = "Round an Edge";
        public const string EdgeLine = "round an outline already drawn; it follows it";
        // A way signed but not built: a label and a toast.
        public const string EdgeTag = "Signed, Not Built";
        public const string EdgeOff = "Round an Edge: signed (Kerbs and Runs, KR16 A), not built yet — draw the kerb Along a Path meanwhile";
        // Border: a band laid inside any closed outline, no kerb's path line to draw, and no kerb
        // placed: only the band's own product.
        public const string BorderVerb = "border";
        public const string BorderName = "Border";
        public const string BorderLine = "a band round any closed outline: only the band";
        // A band needs a variant with a length and a width; without one the way is Off, its two
        // words beside the name and the longer reason as the row's tip.
        public const string BorderNoSize = "Border needs a variant with a size (its length and width) — give this variant a size on its card first";
        public const string BorderNoSizeTag = "Needs a Size";
        // On a Wall: a fence that STANDS on a wall run, every post on a base plate; Off for
        // anything but a fence.
        public const string OnWallVerb = "onwall";
        public const string OnWallName = "On a Wall";
        public const string OnWallLine = "pick a wall run; the fence stands on it, every post on a base plate";
        public const string OnWallOff = "On a Wall: only a fence stands on a wall — draw this Along a Path or Round an Edge";
        public const string OnWallTag = "Fences Only";
        // The two acts a kind brings of its own: Section Hatch fills a drawn
        // detail's outline with the section hatch; Adopt turns picked lines into runs. Neither
        // counts what it makes.
        public const string SectionAct = "sect";
        public const string AdoptAct = "adopt";
        public const string SectionName = "Section Hatch";
        public const string SectionLine = "for a detail: fills an outline, not counted";

        // The kind a catalogue's domain is read as.
        public static string Of(PlacingType t)
        {
            // The order of the checks matters: a road field overrides a piece, a piece overrides a
            // set, and a set overrides a hatch.
            if (t == null) return null;
            // A road's kinds wear no catalogue domain at all: each is read from its own field.
            if (!string.IsNullOrEmpty(t.Road)) return t.Road;
            if (t.Piece != null) return t.Piece.IsLight ? Fitting : Piece;
            if (t.IsSet) return Set;
            // A hatch drawn as plants is a plant; any other hatch is an area.
            if (t.IsHatch && !string.Equals(t.DrawAs, "plants", StringComparison.OrdinalIgnoreCase)) return Area;
            return Plant;
        }

        // Every kind, in the order the L2 buttons show them.
        public static readonly string[] All = { Plant, Area, Fitting, Piece, Set, Strip, Hard };

        // The ways a kind may be laid by: the registry's ways its allow-list takes.
        public static List<PlacingWay> Ways(string kind)
        {
            // The result keeps the registry's order, so the first way listed is DefaultWay's
            // answer.
            return PlacingWays.All.Where(w => Takes(kind, w.Id)).ToList();
        }

        // The one allow-list the panel and the method both read: an area fills;
        // a light or a piece places, runs or rounds an edge; a set places, runs or fills; a strip
        // runs; a hard kind runs or rounds an edge; a plant takes every way.
        public static bool Takes(string kind, string wayId)
        {
            // The way id is lowered before comparing, but the kind is compared as given, so the
            // kind must already be lower-case.
            string w = (wayId ?? "").ToLowerInvariant();
            // Lay, Border and On a Wall are the hard kind's alone.
            if (w == LayVerb) return kind == Hard;
            if (w == BorderVerb) return kind == Hard;
            if (w == OnWallVerb) return kind == Hard;
            // A Way off the registry is no Way for any kind.
            if (PlacingWays.Of(w) == null) return false;
            switch (kind)
            {
                case Area: return w == "fill";
                case Plant: return true;
                case Fitting:
                case Piece:
                    // A light or a piece is a point a way may place; it cannot fill an area with
                    // itself. Its linear form answers a run.
                    return w == "place" || w == "path" || w == "edge";
                // A set places, runs, or fills an area with itself.
                case Set: return w == "place" || w == "path" || w == "fill";
                case Strip: return w == "path";
                case Hard: return w == "path" || w == "edge";
            }
            // A kind not named in the switch takes every way in the registry.
            return true;
        }

        // The way a kind defaults to when the chooser never asked one: a hard kind follows its
        // road's way, else Lay; every other kind its first way.
        public static string DefaultWay(PlacingType t)
        {
            var k = Of(t);
            // When the road names no way, a hard kind falls back to Lay.
            if (k == Hard) return PlacingRoads.WayFor(t) ?? LayVerb;
            return DefaultWay(k);
        }

        // The same answer for a Hard KIND the user set by itself: an item that
        // is all run answers Along a Path.
        public static string DefaultWay(string kind, string itemId)
        {
            if (kind == Hard && !string.IsNullOrEmpty(itemId) && HardKind.AllRun(itemId)) return "path";
            return DefaultWay(kind);
        }

        public static string DefaultWay(string kind)
        {
            if (kind == Hard) return LayVerb;
            var ways = Ways(kind);
            // A kind with no way in the registry still gets "place".
            return ways.Count > 0 ? ways[0].Id : "place";
        }

        // The line a way speaks for a kind: the kind's own wording where it
        // has one, else the way's own line.
        public static string Line(string kind, string wayId)
        {
            // A hard kind's own line names its mode, not the generic run sentence.
            if (kind == Hard && string.Equals(wayId, LayVerb, StringComparison.OrdinalIgnoreCase)) return LayLine;
            if (kind == Hard && string.Equals(wayId, EdgeVerb, StringComparison.OrdinalIgnoreCase)) return EdgeLine;
            if (kind == Hard && string.Equals(wayId, BorderVerb, StringComparison.OrdinalIgnoreCase)) return BorderLine;
            var w = PlacingWays.Of(wayId);
            if (w == null) return "";
            if (kind == Fitting && w.Id == "place") return "the fitting, its mark and its beam";
            if (kind == Fitting && w.Id == "path") return "a run of fittings at a spacing";
            if (kind == Fitting && w.Id == "edge") return "round an outline, one on every corner";
            if (kind == Piece && w.Id == "place") return "a point and a rotation";
            if (kind == Piece && w.Id == "path") return "a row at a spacing";
            if (kind == Piece && w.Id == "edge") return "round an outline, one on every corner";
            if (kind == Set && w.Id == "fill") return "the set laid over an area";
            if (kind == Strip && w.Id == "path") return "along a line, billed in metres";
            if (kind == Hard && w.Id == "path") return PathLine;
            if (kind == Hard && w.Id == "edge") return EdgeLine;
            if (kind == Area && w.Id == "fill") return "the bed, as an area or as plants";
            return w.Line;
        }

        // The per-kind line for a hard item: a run's path line names its own run noun; an item
        // that is no run reads as Lay.
        public static string Line(string kind, string wayId, string itemId, string variantKey)
        {
            // A non-hard kind, or no item, uses the per-kind line.
            if (kind != Hard || string.IsNullOrEmpty(itemId)) return Line(kind, wayId);
            // Lay has one way, and notices nothing about the run.
            if (string.Equals(wayId, LayVerb, StringComparison.OrdinalIgnoreCase)) return LayLine;
            string w = (wayId ?? "").ToLowerInvariant();
            // The words a hard item reads are checked in a fixed order: Lay, then any way that is
            // not a run way, then an item that is not a run.
            if (w != "path" && w != "edge" && w != EdgeVerb) return Line(kind, wayId);
            if (!HardKind.IsRun(itemId, variantKey)) return LayLine;
            // Round an Edge needs an outline, not a run's line, so its line stays whatever kind it
            // is run on; only Along a Path speaks of the run's own kind.
            string line = Line(kind, wayId);
            // Only the path sentence is reworded, with "kerb" replaced by the run's own noun:
            // "draw the kerb's line" becomes "draw the edging's line" for an edging.
            return line == PathLine ? PathLine.Replace("kerb", HardKind.RunNoun(itemId, variantKey)) : line;
        }

        public static string Name(string kind, string wayId, string itemId, string variantKey)
        {
            // The same checks as the hard Line, so a way's name and its line agree.
            if (kind != Hard || string.IsNullOrEmpty(itemId)) return Name(kind, wayId);
            string w = (wayId ?? "").ToLowerInvariant();
            if (w == "path" || w == "edge" || w == EdgeVerb)
                return HardKind.IsRun(itemId, variantKey) ? Name(kind, wayId) : LayName;
            return Name(kind, wayId);
        }

        // What a hard-kind ITEM may be laid by: an item that is no run owns
        // Lay and Border only; a kerb or an edging is a run, so it owns the run's ways.
        public static bool Takes(string kind, string wayId, string itemId, string variantKey)
        {
            if (kind != Hard || string.IsNullOrEmpty(itemId)) return Takes(kind, wayId);
            // An item that is not a run answers only Lay or Border, ignoring case, whatever the
            // registry holds.
            if (!HardKind.IsRun(itemId, variantKey))
                return string.Equals(wayId, LayVerb, StringComparison.OrdinalIgnoreCase) || string.Equals(wayId, BorderVerb, StringComparison.OrdinalIgnoreCase);
            return Takes(kind, wayId);
        }

        public static string Name(string kind, string wayId)
        {
            if (kind == Hard)
            {
                // A hard kind's own names take precedence over the registry's names for "path" and
                // "edge".
                if (string.Equals(wayId, LayVerb, StringComparison.OrdinalIgnoreCase)) return LayName;
                if (string.Equals(wayId, EdgeVerb, StringComparison.OrdinalIgnoreCase)) return EdgeName;
                if (string.Equals(wayId, BorderVerb, StringComparison.OrdinalIgnoreCase)) return BorderName;
                if (string.Equals(wayId, "path", StringComparison.OrdinalIgnoreCase)) return PathName;
                if (string.Equals(wayId, "edge", StringComparison.OrdinalIgnoreCase)) return EdgeName;
            }
            var w = PlacingWays.Of(wayId);
            // An unknown way has an empty name.
            return w == null ? "" : w.Name;
        }

        // A hard kind's modes: Lay and Border for an outline, Along a Path, Round an Edge and
        // Border for a run.
        public static List<PlacingKinds.HardWay> HardWays(bool run)
        {
            return HardWays(run, true);
        }

        // The same, with Border Off, its tag and its tip, where the variant cannot lay a band
        // (no length and width).
        public static List<PlacingKinds.HardWay> HardWays(bool run, bool bandCapable)
        {
            // Border is present in both lists, switched Off rather than removed when the variant
            // has no size.
            var band = new PlacingKinds.HardWay { Key = BorderVerb, Name = BorderName, Line = BorderLine,
                Off = !bandCapable, Tag = bandCapable ? null : BorderNoSizeTag, OffTip = bandCapable ? null : BorderNoSize };
            if (!run)
                return new List<PlacingKinds.HardWay> { new PlacingKinds.HardWay { Key = LayVerb, Name = LayName, Line = LayLine }, band };
            return new List<PlacingKinds.HardWay> { new PlacingKinds.HardWay { Key = "path", Name = PathName, Line = PathLine },
                new PlacingKinds.HardWay { Key = EdgeVerb, Name = EdgeName, Line = EdgeLine }, band };
        }

        // A run of the sort Wall, Fence or Channel takes Along a Path, Round an Edge
        // and On a Wall, the last Off for all but a fence; any other run keeps the ways above.
        public static List<PlacingKinds.HardWay> HardWays(bool run, bool bandCapable, string runSort)
        {
            string sort = (runSort ?? "").Trim();
            bool isWall = string.Equals(sort, "Wall", StringComparison.OrdinalIgnoreCase);
            bool isFence = string.Equals(sort, "Fence", StringComparison.OrdinalIgnoreCase);
            bool isChannel = string.Equals(sort, "Channel", StringComparison.OrdinalIgnoreCase);
            // The sort is trimmed and matched ignoring case. Runs of any other sort, and items
            // that are not runs, keep the ways above.
            if (!run || !(isWall || isFence || isChannel)) return HardWays(run, bandCapable);
            return new List<PlacingKinds.HardWay> {
                new PlacingKinds.HardWay { Key = "path", Name = PathName, Line = "draw its line; billed in metres" },
                new PlacingKinds.HardWay { Key = EdgeVerb, Name = EdgeName, Line = EdgeLine },
                new PlacingKinds.HardWay { Key = OnWallVerb, Name = OnWallName, Line = OnWallLine,
                    Off = !isFence, Tag = isFence ? null : OnWallTag, OffTip = isFence ? null : OnWallOff } };
        }

        public static string HardHint(bool run)
        {
            if (!run)
                return "Lay paves the outlines you click inside and lays them, field and band, in one run: one Ctrl+Z. "
                    + "Border lays only a band round any closed outline. Section Hatch fills a detail's outline with the section hatch; it is never counted.";
            return "A kerb or an edging is a run, never an area: draw its line, or pick the edges of a paving it belongs to (it keeps the paving as its host). "
                + "Border runs it as a band round any closed outline.";
        }

        // A kind's own acts beside its way chips: Section Hatch for a hard kind, Adopt
        // for a strip, none for the rest.
        public static List<KeyValuePair<string, string>> OwnActs(string kind)
        {
            var acts = new List<KeyValuePair<string, string>>();
            if (kind == Hard) acts.Add(new KeyValuePair<string, string>(SectionAct, SectionName));
            if (kind == Strip) acts.Add(new KeyValuePair<string, string>(AdoptAct, "On Lines Already Drawn"));
            return acts;
        }

        // An act's subject glyph in the Middle's Run grid: a hatched box for the
        // section act, a line for adopt, a dot otherwise.
        public static string OwnGlyph(string act)
        {
            return act == SectionAct ? "▤"
                : act == AdoptAct ? "⟜"
                : "•";
        }

        // The lane under the cockpit for an own act: the section act names its
        // outline, adopt names the lines it picks; empty for the rest.
        public static string OwnLine(string act)
        {
            return act == SectionAct ? SectionLine
                : act == AdoptAct ? "pick lines; they become this run"
                : "";
        }

        public static string OfDomain(string domain, bool linearLight, bool hatchArea)
        {
            switch (domain)
            {
                // The light domain splits by its linear flag. Any unrecognised domain reads as a
                // plant or an area.
                case "light": return linearLight ? Strip : Fitting;
                case "furn": return Piece;
                case Hard: return Hard;
                default: return hatchArea ? Area : Plant;
            }
        }

        // True for a fill taken over more than one kind where every kind is a plant.
        public static bool ManyTake(string wayId, System.Collections.Generic.IEnumerable<string> kinds)
        {
            // The way must be a fill, with case ignored.
            if (!string.Equals(wayId, "fill", StringComparison.OrdinalIgnoreCase)) return false;
            var list = (kinds ?? System.Linq.Enumerable.Empty<string>()).ToList();
            // A single kind is not "many", so one plant kind returns false.
            return list.Count > 1 && list.All(k => k == Plant);
        }
        // A hard kind's modes, shaped like a way, PLUS an Off flag that
        // closes one with its cause.
        public sealed class HardWay
        {
            public string Key, Name, Line;
            public string Tag;          // the type line's two words
            public bool Off;             // close this mode instead of running
            public string OffTip;        // the cockpit's tooltip: the same cause in full
        }
    }

    // Even shares of a mix.
    public static class MixShares
    {
        // One share per distinct, non-empty key, 100 split evenly; the first keys take one
        // more each until the remainder is used up.
        public static List<MixShare> Even(IList<string> keys)
        {
            // Duplicates are removed by ordinal match, so "a" and "A" count as two keys. The first
            // occurrence fixes each key's place.
            var unique = (keys ?? new List<string>()).Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal).ToList();
            var shares = new List<MixShare>();
            int n = unique.Count;
            if (n == 0) return shares;
            // Shares always total 100. With 3 keys: 34, 33, 33. With 7 keys: 15, 15, then 14 five
            // times.
            int each = 100 / n;
            // Beyond 100 keys each share is 0, so the first 100 keys get 1 and the rest get 0.
            int extra = 100 - each * n;
            for (int i = 0; i < n; i++)
                shares.Add(new MixShare { Id = unique[i], Share = each + (i < extra ? 1 : 0) });
            return shares;
        }
    }
}
