using System; using System.Collections.Generic; using System.Linq; using LandscapeSuite.Core.Kerbs;

namespace LandscapeSuite.Core.Placing
{
    // The Placing tab's names, panel order, answers and live lines.
    // The panel order: What, Way, the way's own panels, Live, Finish.
    public static partial class PlacingTab
    {
        public const string TabId = "LS_PLACING_TAB";

        // Panel and zone names (the tiles and hints read these).
        public const string What = "What";
        public const string Way = "Way";
        public const string Live = "Live";
        public const string Finish = "Finish";
        public const string Place = "Place";
        public const string Spacing = "Spacing";
        public const string TheRun = "The Run";
        public const string Rows = "Rows";
        public const string Rhythm = "Rhythm";
        public const string TheArea = "The Area";
        public const string TheGrid = "The Grid";
        public const string TheMix = "The Mix";
        public const string Checked = "Checked While You Place";
        public const string WhereTheyStand = "Where They Stand";
        public const string TheEnds = "The Ends";
        public const string HowClose = "How Close";
        public const string ThePattern = "The Pattern";
        public const string AddAPlant = "Add a Plant…";

        // The pieces' corner rule.
        public const string RoundTheEdge = "Round the Edge";

        // A clump's way.
        public const string TheClump = "The Clump";
        // A hedge's way.
        public const string TheHedge = "The Hedge";

        // Panel names across several kinds.
        public const string ThePoint   = "The Point";
        public const string SideAndOffset      = "Side & Offset";
        public const string RowsKey   = "Rows";

        // The fitting's second panel.
        public const string BeamAndWire   = "Beam and Wire";

        // The completion.
        public const string ForAndWith = "For and With";
        public const string ForKey     = "For";
        public const string WithKey    = "With a Bin";
        public const string EveryKey   = "Every";
        public const string ForTip     =
            "For: type what the run must provide — 12 bikes, 15 seats, "
            + "240 litres — and it lays the count that provides it, from "
            + "the start at the spacing. Empty: by the spacing.";
        public const string WithTip    =
            "With a Bin: a bin of the project laid beside every Nth piece "
            + "and the last, 300 mm past its end, in the same act.";
        public const string EveryTip   =
            "Every Nth piece gets a bin (2: the 1st, 3rd, 5th …), and the "
            + "last always does.";
        // The None tile on the bin tiles.
        public const string NoBin      = "None";

        // The Rows' tiles.
        public const string RowsFollowKey = "Rows";
        public const string NaturalNoRows = "Natural has no rows: its spots fall at random by the seed.";

        // The natural fill's asks, named once.
        public const string ApartKey   = "Apart";
        public const string EdgeGapKey = "Offset";
        public const string HolesKey   = "Holes";
        public const string NoCardDensity = "No plants per m² on the card · Open Its Card… (What's picture opens Project Items: double-click the plant)";
        public const string HolesBefore      = "its holes are left out";
        public const string EachRowKey = "A Metre";

        // The Way's faces tile tip.
        public const string FacesTip =
            "Nearest Edge: the front turns to the nearest line within 3 m "
            + "(beyond it, a second click turns it). Click the Way: a second "
            + "click turns every piece. Fixed: as the last one; Space and Tab "
            + "turn it.";

        // The Way's set-back tile tip.
        public const string SetBackTip =
            "With Nearest Edge: the gap between the piece's front and the "
            + "edge; 0 leaves it at the click, only turned.";

        // The tree row's one tile.
        public const string TreesFaceWords = "Centred on each tree, square to the nearest kerb";

        // The ghost tile.
        public const string GhostKey   = "Ghost";

        // The turning pieces.
        public const string Turn90     = "Turn 90°";
        public const string Flip       = "Flip";

        // On a Wall — the climber's wall answer.
        public const string AgainstTip =
            "On a Wall: the line you pick is the wall's face; one row stands "
            + "on it, its edge on the face, on the side the cursor is — a "
            + "climber, counted by the metre.";

        // The hedge tiles' own lines.
        public const string RowsApartHedgeTip =
            "How far apart the two rows stand, centre to centre (2 Rows, "
            + "Zig-Zag only).";
        public const string EachRowTip =
            "Plants a metre in EACH row (PP1 h2): 2 Rows at 3 each row is 6 "
            + "a metre. Old hedges keep their count — their numbers are kept "
            + "as totals.";

        // The Run's answer tiles' tips.
        public const string CursorTip =
            "Cursor: move along the path and the run follows, from its "
            + "start to the cursor, at the spacing; the click places what "
            + "the ghost shows. Laid From Start.";
        public const string CountTip =
            "Count: type how many, and the spacing follows the length "
            + "(Fit Ends: both ends taken, L ÷ (n − 1)).";
        public const string SpacingTip =
            "Spacing: type how far apart; the count follows.";
        // The run's key tips.
        public const string TabKeyTip                    = "PL";
        public const string ItemKeyTip                   = "I";
        // The way panels' keys.
        public const string PickKeyTip                   = "Z";
        public const string SpacingKeyTip                = "S";
        public const string EndsKeyTip                   = "E";
        public const string SidesKeyTip                  = "D";
        public const string EdgeKeyTip                   = "G";
        public const string FinishKeyTip                 = "F";
        public const string CancelKeyTip                 = "C";
        // The What panel.
        public const string WhatHint                     = "Another: Open in Project Items";
        public const string WhatTip                      = "\nAnother item: Open on Project Items' bar, pick it, and the run carries on with it.";
        public const double WhatCodeWidth                = 64;

        // Tile widths, named once.
        public const double WayDropWidth                = 64;
        public const double ActWidth                     = 84;
        public const double CancelWidth                  = 28;            // square
        public const double PathLiveWidth                = 210;
        public const string WireNote             = "The wire: drawing only, never counted.";
        public const int FitSteps = 6;

        // The room the tab's panels fill.
        public const double TabRoom = 1534;

        // A way's icon cell.
        public const double WayIconPx        = 18;

        // A kind's one way still reads as having a way.
        public const string OneWay             = "its one way";
        public const string AtCommandLine        = " · at the command line";
        public const double LiveWidth                    = 230;
        public const int LiveChars1 = 34;
        public const int LiveChars2 = 38;

        public const string WarnMark          = "▲ ";
        // The run's answer lines.
        public const string Cancel                    = "Cancel";
        public const string CancelTip                 =
            "Cancel: ends the run and takes back everything it placed, in one "
            + "undo. The ghost goes, the tab goes, Project Items unrolls.";
        // The Project Items bar.
        public const double BarW               = 396;
        public const double BarH               = 65;
        public const double BarLine            = 32;

        public const string RunningLine = "running · its settings on the ribbon";

        // "Drawing now" said on the line.
        public const string DrawingNow    = "drawing now";
        // The pane's mid-run word: another row carries the run on.
        public const string ListMidRun   =
            "Another row picked now carries the run on with it: the ghost "
            + "and the ribbon's What change, the way stays.";
        public const string SizeMidRun   = "a size picked mid-run carries the run on";

        // The ways line: every cell of the Way panel stays live.
        public const string WaysMidRun     =
            "The ways stay live: another way pressed mid-run is that way's "
            + "command, and the tab turns to it (Placing · Fill an Area …). "
            + "Nothing of the way's settings is here: one home, the ribbon.";

        // A title's head shown by its panel's name; the tail after " · " stays.
        public static string Shown(string title)
        {
            // Null and empty are returned unchanged, not turned into "".
            if (string.IsNullOrEmpty(title))
                return title;
            // Only the part before the first " · " is mapped to a panel name. The tail, with its
            // separator, is kept as it is, so "Place · 3" becomes "The Point · 3".
            int sep = title.IndexOf(" · ", StringComparison.Ordinal);
            var head = sep < 0 ? title : title.Substring(0, sep);
            var tail = sep < 0 ? "" : title.Substring(sep);
            return ShownId(head) + tail;
        }

        static string ShownId(string id)
        {
            switch (id)
            {
                case Place:         return ThePoint;
                // Three different panel names share the Side & Offset display name; this mapping
                // is the only place they are merged.
                case WhereTheyStand: case RoundTheEdge: case TheHedge: return SideAndOffset;
                case HowClose:      return Spacing;
                default:            return id;
            }
        }

        public static bool OnRibbon(string kind, string wayId)
        {
            // The kind is only checked for being non-empty here; which ways a kind takes is
            // checked in OwnPanels.
            return PlacingWays.Of(wayId) != null && !string.IsNullOrEmpty(kind);
        }

        /// <summary>OnRibbon by the type itself (its marker counts).</summary>
        public static bool OnRibbon(PlacingType t, string wayId)
        {
            // A type that needs a symbol is never on the ribbon, whatever the way.
            if (t == null || t.NeedsSymbol)
                return false;
            return OnRibbon(PlacingKinds.Of(t), wayId);
        }

        public static string Title(string wayId)
        {
            // The run's name is the way's own.
            var w = PlacingWays.Of(wayId);
            // An unknown way id falls back to the place way, so the title always names a way. This
            // relies on "place" always being found.
            if (w == null)
                w = PlacingWays.Of("place");
            return "Placing · " + w.Name;
        }

        /// <summary>The title with the mix it fills, for the fill way.</summary>
        public static string Title(string wayId, int mixOf)
        {
            var t = Title(wayId);
            // The mix words are added only for the fill way with more than one plant, compared
            // without regard to case. For example, fill with mixOf 3 gives "Placing · <fill name>
            // · <MixOf(3)>".
            return mixOf <= 1 || !string.Equals(wayId, "fill", StringComparison.OrdinalIgnoreCase)
                ? t : t + " · " + MixWords.MixOf(mixOf);
        }

        /// <summary>The panel order: What, Way, the way's own panels, Live, Finish.</summary>
        public static List<string> Panels(string wayId)
        {
            // With no kind given, the panels are the plant's.
            return Panels("plant", wayId);
        }

        /// <summary>The panel order for a kind.</summary>
        public static List<string> Panels(string kind, string wayId)
        {
            // The fixed panels bracket the way's own: What and Way first, Live and Finish last.
            // CollapseOrder and Collapses depend on these four never being among the own panels.
            var list = new List<string> { What, Way };
            list.AddRange(OwnPanels(kind, wayId));
            list.Add(Live);
            list.Add(Finish);
            return list;
        }

        /// <summary>The panel order for a type: a hard fence or a hard edging
        /// wears its own panels.</summary>
        public static List<string> Panels(PlacingType t, string kind, string wayId)
        {
            // A hard fence.
            if (kind == "hard" && PlacingWays.IsFence(t)
                && PlacingWays.Takes(t, (wayId ?? "").ToLowerInvariant()))
                return SiteElements.FenceTab.Panels(wayId);
            // A hard edging — the kerb's shape.
            if (kind == "hard" && t != null && Kerbs.RunParts.HasParts(ApplicationOf(t.ItemId, t.Pick))
                && PlacingWays.Takes(t, (wayId ?? "").ToLowerInvariant()))
            {
                var ke = new List<string> { What, Way };
                ke.AddRange(KerbTab.OwnPanels(wayId, true,
                    string.Equals(ApplicationOf(t.ItemId, t.Pick), "Wall", StringComparison.OrdinalIgnoreCase)));
                ke.Add(Live);
                ke.Add(Finish);
                return ke;
            }
            // Everything else, including a hard item that matches neither case, takes the panel
            // set of its kind.
            return Panels(kind, wayId);
        }

        /// <summary>The application a run is placed wearing. Empty: none worn.</summary>
        public static string ApplicationOf(string itemId, string variantKey)
        {
            return HardKind.PlacedAs(itemId, variantKey);
        }

        public static string ApplicationOf(string variantKey)
        {
            // Only the shape part of the variant key is used. A null key is split as an empty one,
            // and a null shape reads as "".
            CountEngine.SplitVariantKey(variantKey ?? "", out _, out var shape, out _, out _);
            return (shape ?? "").Trim();
        }

        /// <summary>The panel set for a way.</summary>
        public static List<string> OwnPanels(string wayId)
        {
            return OwnPanels("plant", wayId);
        }

        public static List<string> OwnPanels(string kind, string wayId)
        {
            // Way ids are compared in lower case from here on, so "Path" and "path" give the same
            // panels.
            var id = (wayId ?? "").ToLowerInvariant();
            // An empty or null kind is treated as a plant.
            if (string.IsNullOrEmpty(kind))
                kind = "plant";

            // No way the kind does not take, no panel.
            if (!PlacingKinds.Takes(kind, id))
                return new List<string>();

            switch (kind)
            {
                case "hard":
                    // The hard kind's On a Wall way borrows the fence tab's panels; every other
                    // hard way gets kerb panels without the wall flag.
                    if (id == "onwall")
                        return SiteElements.FenceTab.OwnPanels(id);
                    return KerbTab.OwnPanels(id, false, false);
                // The run's one act, its title the act's own.
                case "strip": case "area":
                    // A strip or area has one panel, named after the way itself. This relies on
                    // Takes having already confirmed the way exists.
                    return new List<string> { PlacingWays.Of(id).Name };
                case "fitting":
                    if (id == "place")
                        return new List<string> { Place, BeamAndWire };
                    // For a fitting, every way other than place and path gets the edge set.
                    return id == "path"
                        ? new List<string> { Spacing, WhereTheyStand, TheEnds, BeamAndWire }
                        : new List<string> { Spacing, RoundTheEdge, BeamAndWire };
                case "piece":
                    if (id == "place")
                        return new List<string> { Place };
                    // Only a piece on the path way has For and With. Other pieces off place get
                    // Spacing and Round the Edge.
                    return id == "path"
                        ? new List<string> { Spacing, WhereTheyStand, TheEnds, ForAndWith }
                        : new List<string> { Spacing, RoundTheEdge };
                default:
                    switch (id)
                    {
                        case "path":
                            return new List<string> { Spacing, WhereTheyStand, TheEnds, Rhythm };
                        case "place":
                            return new List<string> { Place };
                        case "fill":
                            return new List<string> { TheArea, HowClose, ThePattern, TheMix };
                        case "edge":
                            return new List<string> { Spacing, RoundTheEdge };
                        case "clump":
                            return new List<string> { TheClump };
                        case "hedge":
                            return new List<string> { TheHedge };
                        // An unknown way for a plant-like kind gives no panels of its own.
                        default:
                            return new List<string>();
                    }
            }
        }

        /// <summary>Which panels wear a folded answer in their tab headers.</summary>
        public static bool Folds(string panel)
        {
            // Folds is a smaller set than SaysItsAnswer: only these three panels show the answer
            // folded into the tab header.
            return panel == TheMix || panel == WhereTheyStand || panel == Rhythm;
        }

        /// <summary>The folded header word: the answer and the fold mark
        /// ("—" when there is no answer).</summary>
        public static string Folded(string answer)
        {
            // An empty answer shows "—" so the fold mark never stands alone.
            return (string.IsNullOrEmpty(answer) ? "—" : answer) + " ▾";
        }

        /// <summary>Whether a panel's header names its answer.</summary>
        public static bool SaysItsAnswer(string panel)
        {
            return panel == WhereTheyStand || panel == TheEnds || panel == Rhythm
                || panel == TheArea || panel == HowClose || panel == ThePattern
                || panel == TheMix || panel == TheHedge;
        }

        public static string PatternAnswer(FillValues v)
        {
            // The Grid value is clamped to 0–2, so a value outside GridWords reads as the nearest
            // end, not an index error. A null value gives "".
            return v == null ? "" : GridWords[Math.Max(0,
                Math.Min(2, (int)v.Grid))];
        }

        public static string CloseAnswer(FillValues v)
        {
            // Clamped the same way as PatternAnswer, to HowCloseWords' three cells.
            return v == null ? "" : HowCloseWords[Math.Max(0,
                Math.Min(2, (int)v.Close))];
        }

        // The spot spacing's live line: the spacing, its source, the density
        // and the plant count.
        public static string CloseLine(FillValues v, int plants, double netM2,
            string unit)
        {
            // "!(x > 0)" also rejects NaN, so a spacing that is NaN, zero or negative gives no
            // line.
            if (v == null || !(v.SpacingMm > 0))
                return "";
            string s = "= " + PathPanels.Len(v.SpacingMm, unit);
            // The default FillClose reads as the plant's spread, and Card reads as the card's. Any
            // other value gets no source words.
            if (v.Close == default(FillClose))
                s += ", its spread";
            else if (v.Close == FillClose.Card)
                s += ", the card's";
            double m = v.SpacingMm / 1000.0;
            // The density comes from the real count over the net area when both are known.
            // Otherwise it comes from the spacing: a square grid gives 1/s², and any other grid
            // uses the triangular value 2/√3 ÷ s² (1.1547005). At 500 mm spacing that is 4 /m²
            // square and 4.62 /m² triangular.
            double perM = plants > 0 && netM2 > 0 ? plants / netM2
                : v.Grid == FillGrid.Square ? 1 / (m * m) : 1.1547005 / (m * m);
            // The density is rounded to two places and formatted with the invariant culture, so
            // the decimal mark is always "." whatever the machine's locale.
            s += " · " + Math.Round(perM, 2).ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture) + " /m²";
            if (plants > 0)
                s += " · " + plants + (plants == 1 ? " plant" : " plants");
            return s;
        }

        public static string MixAnswer(FillValues v)
        {
            // A null value or a single plant reads "One Plant", never a count.
            if (v == null || !v.IsMix)
                return "One Plant";
            // A spread not found in Spreads gives index −1, clamped to 0, so it reads as the first
            // spread's name.
            int w = Math.Max(0, Array.IndexOf(FillEngine.Spreads, v.Spread));
            // The "A Mix of " head is removed so the header reads "3 Plants · 50 / 30 / 20 · …".
            // The shares use the invariant culture.
            return MixWords.MixOf(v.Mix.Count).Replace("A Mix of ", "")
                + " Plants · " + string.Join(" / ", v.Mix.Select(m => m.Share
                .ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray())
                + " · " + FillEngine.SpreadNames[w];
        }

        public static string ClumpAnswer(ClumpValues v, string unit)
        {
            if (v == null)
                return "";
            // A shape not in ClumpShapes reads as the first shape's name, the same fallback as the
            // spread.
            int w = Math.Max(0, Array.IndexOf(FillEngine.ClumpShapes, v.Shape));
            return v.Count.ToString(
                System.Globalization.CultureInfo.InvariantCulture) + " · "
                + FillEngine.ClumpShapeNames[w] + " · " + LandscapeSuite.Core.Types.MadeUnits.SaidIn(v.SpacingMm, unit) + " apart";
        }

        public static string HedgeAnswer(HedgeValues v, int count = 0)
        {
            if (v == null)
                return "";
            return HedgeRowsWords[HedgeCell(v)] + " · "
                // The plant count when known, the each-row reading otherwise.
                + (count > 0 ? count.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
                  : HedgeMath.EachRow(v).ToString("0.##",
                      System.Globalization.CultureInfo.InvariantCulture)
                    + " a metre");
        }

        // The hedge's tile cell (0/1/2).
        public static int HedgeCell(HedgeValues v)
        {
            // Against a wall wins over the row count: a wall hedge with 2 rows is still cell 2.
            // Null reads as cell 0.
            return v == null ? 0 : (v.AgainstWall ? 2 : (v.Rows >= 2 ? 1 : 0));
        }

        /// <summary>Does this panel fold? What, Way, Live and Finish never do.</summary>
        public static bool Collapses(string panel)
        {
            return panel != What && panel != Way && panel != Live && panel != Finish;
        }

        /// <summary>The bottom-up collapse, as numbers: the bottom panel folds
        /// first. 0: not collapsible.</summary>
        public static int CollapseOrder(string wayId, string panel)
        {
            return CollapseOrder("plant", wayId, panel);
        }

        public static int CollapseOrder(string kind, string wayId, string panel)
        {
            // What, Way, Live and Finish never fold, whatever the way.
            if (!Collapses(panel))
                return 0;
            var set = OwnPanels(kind, wayId);
            int i = set.IndexOf(panel);
            // The bottom panel folds first, so it gets 1 and the top gets the set's size. For a
            // path plant with Spacing, Where They Stand, The Ends and Rhythm, Rhythm is 1 and
            // Spacing is 4. A panel not in the way's own set gives 0.
            return i < 0 ? 0 : set.Count - i;
        }

        // A panel's fold title: its name and its answer.
        public static string Answer(string panel, PathValues path,
            PlaceValues place, PlacingType t, string unit,
            Func<int, string> letterCode = null)
        {
            switch (panel)
            {
                case Rhythm:
                    // A null path reads as the no-bin rhythm word.
                    return "Rhythm · " + (path == null ? NoBin :
                        PathPanels.RhythmAnswer(path.Rhythm, path.EveryN,
                            path.Pattern, letterCode));
                case WhereTheyStand:
                    // A null path reads as one row, not staggered, on one side.
                    return "Where They Stand · " + (path == null
                        ? PathPanels.StandAnswer(1, false, RunSides.One, true)
                        : PathPanels.StandAnswer(path.Rows,
                            path.RowsStaggered, path.Sides, true));
                case TheEnds:
                    var ew = EndsWords;
                    // A null path shows EndsWords cell 2.
                    return "The Ends · " + ew[path == null ? 2
                        : PathPanels.EndsCell(path.Ends, path.ByCount,
                            path.ByCursor)];
                case Spacing:
                    return "Spacing · " + (path == null ? ""
                        : FurnitureShapes.Show(path.SpacingMm, unit)
                        + (path.ByCursor ? " · Cursor" : ""));
                case Place:
                    return "Place · " + WhereWord(place == null
                        ? default(PlaceWhere) : place.Where);
                default:
                    return panel;
            }
        }

        /// <summary>The count tile's caption: the spacing the count makes, once laid.</summary>
        public static string CountCaption(double spacingMm,
            string unit, bool laid)
        {
            // Until laid, or with a spacing that is not positive (including NaN), only the hint
            // shows. Once laid, the spacing is rounded to whole millimetres first.
            return !laid || !(spacingMm > 0) ? "pieces · the spacing follows"
                : "→ " + LandscapeSuite.Core.Types.MadeUnits.SaidIn(Math.Round(spacingMm), unit) + " apart";
        }

        // The PlaceWhere words and order, one source for the panel and the answers.
        public static int WhereCell(PlaceWhere w)
        {
            // A PlaceWhere not in WhereOrder reads as cell 0, At the Click. WhereWords and
            // WhereOrder must keep the same length and order.
            return Math.Max(0, Array.IndexOf(WhereOrder, w));
        }

        public static string WhereWord(PlaceWhere w)
        {
            return WhereWords[WhereCell(w)];
        }

        // The fitting's own three-cell order.
        public static int FitWhereCell(bool atTrees, PlaceWhere w)
        {
            // At the trees wins over the point. Any PlaceWhere other than FromPoint is cell 0.
            return atTrees ? 2 : (w == PlaceWhere.FromPoint ? 1 : 0);
        }

        public static int PieceWhereCell(PlaceWhere w)
        {
            return w == PlaceWhere.FromPoint ? 1 : 0;
        }

        /// <summary>The piece's Where cell, with Round These Trees as cell 2.</summary>
        public static int PieceWhereCell(PlaceWhere w, bool roundTrees)
        {
            // Round These Trees wins over the point choice, matching PieceTreeWhereWords' order.
            return roundTrees ? 2 : PieceWhereCell(w);
        }

        // The ribbon key tip of a way: its number.
        public static string WayKeyTip(string wayId)
        {
            int i = PlacingWays.IndexOf(wayId);
            // The key tip is the way's position counted from 1. A way not found gives no key tip.
            return i < 0 ? "" : (i + 1).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The no-front word, by the noun in the none word's brackets.</summary>
        public static string NoFront(string noneWord)
        {
            string s = (noneWord ?? "").Trim();
            int open = s.IndexOf('('), close = s.LastIndexOf(')');
            // The noun is taken from the first "(" to the last ")". For "None (a bench)" it gives
            // "None: a bench, no front to turn". The exact "a plant" gets its own wording, and no
            // brackets give the plain line.
            string n = open >= 0 && close > open ? s.Substring(open + 1,
                close - open - 1).Trim() : "";
            return n.Length == 0 ? "None: no front to turn"
                : n == "a plant" ? "None: a plant has no front to turn"
                : "None: " + n + ", no front to turn";
        }

        // The item the way acts on, bare.
        public static string WhatItem(PlacingType t)
        {
            return t == null ? "" : (t.Name ?? "").Trim();
        }

        // The pick's size and code: a piece's size, a fitting's code.
        public static string WhatPick(PlacingType t)
        {
            if (t == null)
                return "";
            // A piece's size includes its order; the code is added below only when it differs from
            // the size, ignoring case.
            string main = PlacingKinds.Of(t) == "piece" ? t.SizeAndOrder : t.SizeShown;
            string code = (t.Code ?? "").Trim();
            string kind = PlacingKinds.Of(t);
            if (kind == "fitting")
                return "Code " + (code.Length > 0 ? code : main);
            string shown = main.Length > 0 && code.Length > 0
                && !string.Equals(main, code, StringComparison.OrdinalIgnoreCase)
                ? main + " · " + code : (main.Length > 0 ? main : code);
            // A piece with no size or code reads "Size Its Own"; other kinds may return "".
            return kind == "piece" ? "Size " + (shown.Length > 0 ? shown : "Its Own") : shown;
        }

        /// <summary>The Live cell's width: the path way's plant and set runs
        /// get the wider cell.</summary>
        public static double LiveWidthFor(string wayId, string kind)
        {
            // The wider cell is only for the path way with plant or set runs; the way is compared
            // without regard to case, the kind exactly.
            return string.Equals(wayId, "path", StringComparison.OrdinalIgnoreCase)
                && (kind == "plant" || kind == "set")
                ? PathLiveWidth : LiveWidth;
        }

        // The What tile's code: the code, the order code, the size, or the
        // name's first word.
        public static string WhatCode(PlacingType t)
        {
            if (t == null)
                return "";
            // The order of preference is code, then order code, then shown size, then the first
            // word of the name. A one-word name is returned whole.
            string s = (t.Code ?? "").Trim();
            if (s.Length > 0)
                return s;
            s = (t.OrderCode ?? "").Trim();
            if (s.Length > 0)
                return s;
            s = t.SizeShown;
            if (s.Length > 0)
                return s;
            s = (t.Name ?? "").Trim();         // the name's first word as fallback
            int sp = s.IndexOf(' ');
            return sp > 0 ? s.Substring(0, sp) : s;
        }

        /// <summary>The caption with the quantity's usual, "usually 12 seats".</summary>
        public static string WithUsual(string caption, string usualNumber)
        {
            caption = caption ?? "";
            // An empty usual number leaves the caption unchanged; a null caption reads as "".
            return string.IsNullOrEmpty(usualNumber)
                ? caption : caption + " · usually " + usualNumber;
        }


        // A mix answers as the kind says it, always.
        public static string WhatMixCode(int n)
        {
            return "Mix of " + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // The What tile's hover.
        public static string WhatHover(PlacingType t)
        {
            if (t == null)
                return null;
            string pick = WhatPick(t);
            // WhatTip begins with a newline, so the hover has the item on its first line and the
            // Open instruction below it.
            return WhatItem(t) + (pick.Length > 0 ? " · " + pick : "") + WhatTip;
        }

        // The mix's word, one rule for the bar and the line.
        public static string WhatMix(int n)
        {
            return MixWords.MixOf(n);
        }

        // The What tile's photo size by the fit step.
        public static double WhatPhotoPx(int step)
        {
            // Fit steps run 0 to FitSteps; each higher step packs the tab tighter. The photo
            // shrinks from step 1, the name from steps 2 and 5, the way words go at 3, the icons
            // at 4, and Live is capped at 6.
            return step >= 1 ? 40 : 48;
        }

        // The What tile's name width by the fit step.
        public static double WhatNameWidth(int step)
        {
            return step >= 5 ? 40 : step >= 2 ? 72 : 120;
        }

        // Whether the way tiles still show their words at this fit step.
        public static bool WayWords(int step)
        {
            return step < 3;
        }

        public static double WayIconAt(int step)
        {
            return step < 4 ? WayIconPx : 14;
        }

        public static double LiveWidthAt(double own, int step)
        {
            // At step 6 the Live cell is capped at 156 and never grows: a width already narrower
            // stays as it is.
            return step < 6 ? own : Math.Min(own, 156);
        }

        // The What tile's name: the mix's word, or the item's name.
        public static string WhatName(PlacingType t, int mixOf = 0)
        {
            // A mix of two or more replaces the item's name; mixOf 0 or 1 shows the name.
            return mixOf > 1 ? WhatMix(mixOf) : (t == null ? "" : (t.Name ?? "").Trim());
        }

        public static string WhatLine(PlacingType t)
        {
            if (t == null)
                return "";
            // The placing's code and the shelf it came off.
            string code = (t.Code ?? "").Trim();
            if (code.Length == 0)
                code = (t.OrderCode ?? "").Trim();
            if (code.Length == 0)
                code = t.SizeShown;
            string shelf = (t.Shelf ?? "").Trim();
            // With no shelf of its own, a piece's shelf is used.
            if (shelf.Length == 0 && t.Piece != null)
                shelf = (t.Piece.Shelf ?? "").Trim();
            if (code.Length > 0 && shelf.Length > 0)
                return code + " · " + shelf;
            return code.Length > 0 ? code : shelf;
        }

        /// <summary>The What panel's picture: the item's photo first when it
        /// exists, the card's picture as the fallback.</summary>
        public static string WhatPicture(PlacingType t, Func<string, bool> exists)
        {
            if (t == null)
                return null;
            // The photo is used only when it is set and, if an exists check is given, the check
            // passes. With no check, the photo is trusted to exist.
            if (!string.IsNullOrEmpty(t.Photo) && (exists == null || exists(t.Photo)))
                return t.Photo;
            return t.Picture;
        }

        /// <summary>The ways a type offers: every way it takes, with On a Wall
        /// added when it takes that; PlacingWays.For when none.</summary>
        public static List<PlacingWay> WaysOf(PlacingType t, string current)
        {
            // On a Wall is added separately after the standard list, and only for a non-null type
            // that takes it. A type taking none of the ways falls back to PlacingWays.For.
            var ways = PlacingWays.All.Where(w => PlacingWays.Takes(t, w.Id))
                .ToList();
            if (PlacingWays.Takes(t, "onwall") && t != null)
                ways.Add(PlacingWays.OnWallWay);
            return ways.Count == 0 ? PlacingWays.For(t, current) : ways;
        }

        /// <summary>A way's hover line: its name and, after a colon, its line.</summary>
        public static string WayTip(PlacingWay w, string line)
        {
            if (w == null)
                return "";
            string l = (line ?? "").Trim();
            return w.Name + (l.Length > 0 ? ": " + l : "") + ". Its settings come up here.";
        }

        // A type that is not drawn this way says so.
        public static string NotThisWay(PlacingType t, string wayId)
        {
            // An unknown way reads as the place way, and a null type as "It".
            var w = PlacingWays.Of(wayId) ?? PlacingWays.Of("place");
            return (t == null ? "It" : (t.Name ?? "").Trim())
                + " is not drawn " + w.Name.ToLowerInvariant()
                + ": pick one of its ways in the Way panel.";
        }

        /// <summary>The size and layer the type brings, short.</summary>
        public static string DrawnShort(PlacingType t, string unit)
        {
            if (t == null)
                return "";
            var bits = new List<string>();
            // A known spread wins. The symbol's own size is named only for a non-piece with a
            // reason given, and the layer is added after either.
            if (t.SpreadM > 0)
                bits.Add(LandscapeSuite.Core.Types.MadeUnits.SaidIn(t.SpreadM * 1000.0, unit) + " across");
            else if (t.Piece == null && !string.IsNullOrWhiteSpace(t.SpreadWhy))
                bits.Add("as its symbol is drawn");
            if (!string.IsNullOrWhiteSpace(t.Layer))
                bits.Add(t.Layer.Trim());
            return string.Join(" · ", bits.ToArray());
        }

        public static string DrawnTip(PlacingType t, string unit)
        {
            if (t == null)
                return null;
            var bits = new List<string>();
            if (t.SpreadM > 0)
                bits.Add("Drawn at its full spread, " + LandscapeSuite.Core.Types.MadeUnits.SaidIn(t.SpreadM * 1000.0, unit)
                    + " across");
            else if (t.Piece == null && !string.IsNullOrWhiteSpace(t.SpreadWhy))
                bits.Add(t.SpreadWhy.Trim());
            if (!string.IsNullOrWhiteSpace(t.Layer))
                bits.Add("layer " + t.Layer.Trim());
            // Unlike DrawnShort, an empty result is null, so LiveOf leaves the hover unset rather
            // than empty.
            return bits.Count == 0 ? null : string.Join(" · ", bits.ToArray());
        }

        // No orphan dots: a dot stranded by a cut crowns nothing and ends
        // nothing; empty reads empty.
        public static string Cut(string s, int max)
        {
            // Orphan dots are stripped before measuring, so a leading "· " never uses up the
            // length budget.
            s = NoOrphans(s);
            // A max under 2 leaves no room for the ellipsis, so the string is returned whole.
            // Otherwise max − 1 characters are kept, with trailing spaces and dots trimmed, then
            // "…" is added. For example, max 10 on "3 plants · 2 m" gives "3 plants…".
            return s.Length <= max || max < 2 ? s
                : s.Substring(0, max - 1).TrimEnd(' ', '·') + "…";
        }

        public static string NoOrphans(string s)
        {
            s = (s ?? "").Trim();
            // Loops rather than one trim, so stacked separators such as "· · a" are removed
            // completely.
            while (s.StartsWith("·", StringComparison.Ordinal))
                s = s.Substring(1).TrimStart();
            while (s.EndsWith("·", StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 1).TrimEnd();
            return s;
        }

        // The Live panel's three lines and their tips.
        public sealed class LiveView
        {
            public readonly string[] Lines = { "", "", "" };
            public readonly string[] Tips = new string[3];
        }

        // The Live answer: line 0 the readout (or the placed count), line 1 a
        // warning or the drawn size and layer, line 2 the extra line.
        public static LiveView LiveOf(string wayId, PlacingType t, int count,
            string readout, bool warn, string extra, string foot, string hint,
            bool atClick, bool footAmber, string clear, bool fromPoint,
            string unit)
        {
            // The three lines start empty rather than null so NoOrphans and the StartsWith checks
            // in PanelsLive always have a string to work on; the tips stay null until one is set,
            // and null means no hover.
            var lv = new PlacingTab.LiveView();
            // Carriage returns are dropped before the split so CRLF and LF readouts give the same
            // lines. Blank lines are then dropped, so "a\n\n b" gives two lines, "a" and "b".
            var src = (readout ?? "").Replace("\r", "").Split('\n');
            var lines = src.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            bool place = string.Equals(wayId, "place",
                StringComparison.OrdinalIgnoreCase);
            string line0;
            string line0Tip = null;
            string line0Warn = null;
            // Place way: the readout leads only while a point is being taken (fromPoint) or before
            // the click. After the click the line becomes the count placed, and the readout moves
            // to the hover.
            if (place && (fromPoint || !atClick) && lines.Count > 0)
            {
                line0 = lines[0];
                if (lines.Count > 1)
                    line0Tip = string.Join("\n", lines);
            }
            else if (place)
            {
                // A piece shows its size and order; every other kind shows its shown size, the
                // same choice PickedLine makes. For example "600 · 3 placed", or just "3 placed"
                // when there is no size. A negative count reads as 0.
                var code = t == null ? "" : PlacingKinds.Of(t) == "piece"
                    ? t.SizeAndOrder : t.SizeShown;
                line0 = (code.Length > 0 ? code + " · " : "")
                    + Math.Max(0, count).ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " placed";
                if (lines.Count > 0)
                    line0Tip = string.Join("\n", lines);
            }
            else
            {
                line0 = string.Join(" · ", lines.ToArray());
                if (lines.Count > 1)
                    line0Tip = string.Join("\n", lines);
            }
            // For the place way the warning goes to line 1 so the count on line 0 stays readable.
            // For other ways line 0 itself carries the mark. A warning with no readout lines sets
            // nothing.
            if (warn && lines.Count > 0)
            {
                if (place) line0Warn = Warned(string.Join(" · ", lines.ToArray()));
                else line0 = Warned(line0);
            }
            // A clear message overrides the readout warning set just above; the amber foot is used
            // only when nothing has claimed line 1 yet.
            if (!string.IsNullOrWhiteSpace(clear))
                line0Warn = Warned(clear);
            if (line0Warn == null && footAmber && !string.IsNullOrWhiteSpace(foot))
                line0Warn = Warned(foot);
            string extraLine = (extra ?? "").Trim();
            // The extra line is added to the line 0 hover as well as being shown on line 2, so the
            // hover has the full text even when line 2 is cut.
            if (extraLine.Length > 0)
                line0Tip = (line0Tip ?? line0) + "\n" + extraLine;
            string drawn = DrawnShort(t, unit);
            string drawnTip = DrawnTip(t, unit);

            lv.Lines[0] = NoOrphans(line0);
            // With no multi-line tip, the hover repeats line 0. An empty line 0 gets no hover at
            // all.
            lv.Tips[0] = line0Tip ?? (lv.Lines[0].Length > 0 ? lv.Lines[0] : null);
            // A warning takes line 1 in place of the drawn size and layer, but the hover keeps the
            // drawn tip under the warning so that information is not lost.
            if (line0Warn != null)
            {
                lv.Lines[1] = PlacingTab.NoOrphans(line0Warn);
                lv.Tips[1] = line0Warn + (drawnTip != null ? "\n" + drawnTip : "");
            }
            else
            {
                lv.Lines[1] = NoOrphans(drawn);
                lv.Tips[1] = drawnTip;
            }
            lv.Lines[2] = NoOrphans(extraLine);
            lv.Tips[2] = extraLine.Length > 0 ? extraLine : null;
            return lv;
        }

        // The Way panel's per-kind lines over the Live answer: the path way's
        // count line, the hedge way's band line, the fill's water line.
        public static LiveView PanelsLive(LiveView lv, string wayId,
            string kind, int count, string pathLine, string hedgeLine,
            string water, bool waterAmber, string clear, string runHint = null)
        {
            if (lv == null)
                return lv;
            // The run hint fills line 2 only when the extra line left it empty, so the extra line
            // always wins.
            if (!string.IsNullOrWhiteSpace(runHint) && string.IsNullOrEmpty(lv.Lines[2]))
            {
                lv.Lines[2] = NoOrphans(runHint);
                lv.Tips[2] = runHint.Trim();
            }
            bool cleared = !string.IsNullOrWhiteSpace(clear);
            // A line 1 that begins with WarnMark is a warning from LiveOf. Checking the prefix is
            // the only way to tell, so Warned must stay the one place that adds the mark.
            bool line2Warned = (lv.Lines[1] ?? "").StartsWith(WarnMark, StringComparison.Ordinal);
            // A panel's own line rides line 1, never over a warning.
            Action<string, string> also = (line, tip) =>
            {
                // A panel's own line never replaces a warning or a clear message. It is skipped
                // rather than queued, so the order of the calls below does not matter for
                // warnings.
                if (cleared || line2Warned)
                    return;
                // The earlier line 1 hover is kept below the new tip, so the drawn size and layer
                // are still one hover away.
                var keep = lv.Tips[1];       // the resting tip
                lv.Lines[1] = NoOrphans(line);
                lv.Tips[1] = tip + (keep != null ? "\n" + keep : "");
            };
            // The way's line leads line 0; the earlier line stays one hover away.
            Action<string> lead = line =>
            {
                if (string.IsNullOrEmpty(line))
                    return;
                bool warned = (lv.Lines[0] ?? "").StartsWith(WarnMark, StringComparison.Ordinal);
                // The first lead keeps the old line 0 as the hover; a tip already set is not
                // overwritten.
                lv.Tips[0] = lv.Tips[0] ?? lv.Lines[0];
                // If line 0 carried a warning, the new line keeps the mark, so leading with the
                // way's line never hides a warning.
                lv.Lines[0] = NoOrphans(warned ? Warned(line) : line);
            };
            // The path count line is for plants only. Other kinds on the path way keep the Live
            // answer unchanged.
            if (string.Equals(wayId, "path", StringComparison.OrdinalIgnoreCase) && kind == "plant")
            {
                lead(pathLine);
                also("Each one counted · by the metre: Hedge",
                     PathPanels.PathCounts(count));
            }
            else if (string.Equals(wayId, "hedge", StringComparison.OrdinalIgnoreCase))
            {
                lead(hedgeLine);
                also("One band · each plant: Along a Path",
                     "one band, counted by the metre · each plant: Along a Path ▸ Rows");
            }
            else if (string.Equals(wayId, "fill", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(water))
            {
                string wl = "Water: " + water.Trim();
                also(waterAmber ? Warned(wl) : wl, wl);
            }
            return lv;
        }

        // The Live answer's lines alone.
        public static string[] LiveLines(string wayId, PlacingType t, int count,
            string readout, bool warn, string extra, string foot, string hint,
            bool atClick, bool footAmber = false, string clear = null,
            bool fromPoint = false, string unit = null)
        {
            return LiveOf(wayId, t, count, readout, warn, extra, foot, hint,
                atClick, footAmber, clear, fromPoint, unit).Lines;
        }

        // A line with the warning mark, once.
        public static string Warned(string line)
        {
            line = (line ?? "").Trim();
            // Warned is idempotent: a line that already begins with the mark is returned
            // unchanged, so warning twice never doubles "▲ ". An empty or null line stays empty
            // with no mark.
            return line.Length == 0 || line.StartsWith(WarnMark, StringComparison.Ordinal)
                ? line : WarnMark + line;
        }

        // The unit note over line 0; the earlier line stays in the tip.
        public static LiveView UnitSaid(LiveView lv, string words, string whole)
        {
            if (lv == null || string.IsNullOrWhiteSpace(words))
                return lv;
            // The hover to keep is the existing tip or, failing that, the current line 0. Either
            // way, the line the unit note replaces can still be read on hover.
            var keep = lv.Tips[0] ?? (string.IsNullOrEmpty(lv.Lines[0]) ? null : lv.Lines[0]);
            // The unit note always shows as a warning on line 0. The whole text, when given, goes
            // in the hover; otherwise the short words are used.
            lv.Lines[0] = Warned(words);
            lv.Tips[0] = (string.IsNullOrWhiteSpace(whole) ? words.Trim() : whole.Trim())
                + (keep != null ? "\n" + keep : "");
            return lv;
        }

        // The bar's title names the run's way.
        public static string BarTitle(string wayId)
        {
            var w = PlacingWays.Of(wayId);
            // An unknown way falls back to place, as in Title.
            if (w == null)
                w = PlacingWays.Of("place");
            return "Project Items · " + w.Name;
        }

        // The bar's item line: the name and its code or size.
        public static string BarWhat(PlacingType t)
        {
            if (t == null)
                return "";
            string code = (t.Code ?? "").Trim();
            if (code.Length == 0)
                code = t.SizeShown;
            return (t.Name ?? "").Trim() + (code.Length > 0 ? " · " + code : "");
        }

        /// <summary>The bar's line while the ribbon carries the run on: the
        /// act is on the ribbon.</summary>
        public static string MidRunFoot(string act)
        {
            return "The act is on the ribbon: " + (act ?? "").Trim() + " · Esc Ends";
        }

        /// <summary>The bar's Note words: the pick's name and its size or
        /// code.</summary>
        public static string PickedLine(PlacingType t)
        {
            if (t == null)
                return "";
            string name = (t.Name ?? "").Trim();
            // Size for a piece, the shown size otherwise.
            string size = PlacingKinds.Of(t) == "piece"
                ? t.SizeAndOrder : t.SizeShown;
            string code = (t.Code ?? "").Trim();
            // A hard item's name carries no code.
            bool hard = PlacingKinds.Of(t) == "hard";
            // The size is added only when it differs from the code, ignoring case, so an item
            // whose code is its size does not show it twice.
            if (size.Length > 0 && !string.Equals(size, code, StringComparison.OrdinalIgnoreCase))
                name = name + " " + size;
            // A hard item's code is left out of its name.
            if (code.Length > 0 && !hard)
                name = name + " · " + code;
            return name + " picked · press a way";
        }

        // The kind's hint on its ways.
        public static string WaysHint(string kind, string armedWay,
            bool nothingArmed)
        {
            // Only a plant with nothing armed gets the first-way line; its default way falls back
            // to place if it is not found.
            if (nothingArmed && kind == "plant")
                return "Nothing is armed yet, so the blue button is the kind's first "
                    + "way, " + (PlacingWays.Of(PlacingKinds.DefaultWay(kind))
                        ?? PlacingWays.Of("place")).Name + ".";
            switch (kind)
            {
                case "hard":
                    return PlacingKinds.HardHint(false);
                case "fitting":
                    return "A fitting is placed, run along a path or round an "
                        + "edge, never filled. The code picked above is what "
                        + "draws: the tab's What panel carries it as "
                        + "Code ▾.";
                case "piece":
                    return "A piece is placed, run along a path or round an "
                        + "edge, never filled. Its size rides on the tab as "
                        + "Size ▾, so a size picked mid-run carries the run "
                        + "on.";
                case "plant":
                    var w = PlacingWays.Of(armedWay);
                    // An armed way that is not found gives no hint, not an empty string.
                    return w == null ? null
                        : w.Name + " is armed (the last way used on it). Press a "
                          + "way: Project Items hides while you draw, and the way's "
                          + "settings come up on the ribbon as the tab "
                          + Title(w.Id) + ".";
                default:
                    return null;
            }
        }

        // The tiles' words.
        public static readonly string[] PickWords = { "Click Inside", "Pick Outlines", "Draw It" };
        /// <summary>
        /// The order is fixed by the Grid value's index used in PatternAnswer; FillGrid.Square must
        /// be cell 1.
        /// </summary>
        public static readonly string[] GridWords = { "Triangular", "Square", "Natural" };
        public static readonly string[] RowsAlongWords = { "Long Edge", "UCS", "A Line…" };
        public static readonly string[] HowCloseWords = { "Crowns Touch", "The Card", "I Type It" };
        public static readonly string[] ClumpHowWords = { "3", "5", "7", "Other" };
        /// <summary>
        /// Cell order matches HedgeCell: 0 one row, 1 two rows zig-zag, 2 against a wall. HedgeKeys
        /// and HedgeTips follow the same order.
        /// </summary>
        public static readonly string[] HedgeRowsWords = { "1 Row", "2 Rows, Zig-Zag", "Against a Wall" };
        public static readonly string[] HedgeKeys = { "hedge:1", "hedge:2z", "hedge:wall" };
        public static readonly string[] CornersWords = { "One on Each", "Kept Clear", "Ignored" };
        public static readonly string[] FacingWords = { "Face Path", "Along", "Fixed", "None" };
        public static readonly string[] WireWords = { "Off", "Lazy", "Straight" };
        public static readonly string[] FitWhereWords = { "At the Click", "From a Point", "At Each Tree" };
        public static readonly string[] PieceWhereWords = { "At the Click", "From a Point" };
        public static readonly string[] PieceTreeWhereWords = { "At the Click", "From a Point", "Round These Trees" };
        public static readonly string[] PieceFacesWords = NearestEdge.Words;
        public static readonly string[] PieceEndsWords =
        {
            PathPanels.EndsTiles[0], PathPanels.EndsTiles[1], PathPanels.EndsTiles[2], "To the Ends"
        };
        public static readonly string[] LaidWords = { "As a Hatch", "At True Size" };
        public static readonly string[] StripRunWords = { "Draw It", "Pick Lines" };
        public static readonly string[] DrawsAsWords = { "Area", "Plants" };
        public static readonly string[] HedgeTips =
        {
            "1 Row: one row on the line, its band the plant's spread.",
            "2 Rows, Zig-Zag: two rows Rows Apart, the second half a step on; "
                + "the band widens to the gap and the spread.",
            AgainstTip
        };
        public static readonly string[] SpacingModeWords = { "Spacing", "Count", "Cursor" };
        public static readonly string[] EndsWords = PathPanels.EndsTiles;
        public static readonly string[] SidesWords = PathPanels.SideTiles;
        public static readonly string[] RhythmWords = PathPanels.RhythmWords;
        public static readonly string[] CountFromWords = PathPanels.CountFromWords;
        /// <summary>
        /// Kept in step with WhereOrder: each word sits at the index of its PlaceWhere.
        /// </summary>
        public static readonly string[] WhereWords = { "At the Click", "From a Line", "From a Point", "At Points" };
        public static readonly PlaceWhere[] WhereOrder =
        {
            PlaceWhere.Click, PlaceWhere.FromLine, PlaceWhere.FromPoint, PlaceWhere.AtPoints
        };
        public static readonly string[] DotsWords = { "Keep", "Remove" };
    }
}
