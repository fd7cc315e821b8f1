/*
 * Holds the placing window's state beside the drawing: the way, the picked type, the drawing's
 * unit and one bag of values per way (path, fill, clump, hedge, piece, place), and reports every
 * change outward. The ribbon and the window's own controls call the Pick, Type and Step methods;
 * each one updates a value object and then calls SayShown, which raises Shown so the ribbon
 * rereads the public properties. Anything the drawing must act on goes through Ask with one of the
 * four keywords, which calls the Asked delegate and then hands focus back to the drawing view.
 * Changing the type goes through SetType, which calls OpenValues to rebuild the values from the
 * type's memory, its card and the remembered tool settings. The public static delegates are the
 * reads and writes of stored data, and they can be reassigned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>The window for the placing ways, beside the drawing: pick what to draw, a way to
    /// draw it, the act, the readout. The ribbon reads and writes the same values, so nothing
    /// picked in one is lost moving to the other.</summary>
    public partial class WayPane : UserControl
    {
        /// <summary>
        /// Prefix for a rhythm letter's asking. AskLetter sends the prefix plus one letter, and
        /// LetterOfAsk reads it back. The trailing space is part of the prefix, so a valid asking
        /// is exactly one character longer than this string.
        /// </summary>
        public const string LetterAsk = "Rhythm ";
        /// <summary>
        /// Settings key under which RememberEnds stores the Start and End choice as the RunEnds
        /// integer. OpeningEnds reads it back and accepts only 0 to 2.
        /// </summary>
        public const string EndsKey = "place_run_ends";
        /// <summary>
        /// Keywords handed to Asked. Ask sends one of them, and the Keywords array below groups all
        /// four.
        /// </summary>
        public const string KwType = "PType";
        public const string KwWay = "PWay";
        public const string KwSymbol = "PSymbol";
        public const string KwAct = "PAct";
        public static readonly string[] Keywords = new[] { KwType, KwWay, KwSymbol, KwAct };

        /// <summary>
        /// Called by DrawAsPlants and DrawAsArea with the row and "plants" or "area". When it is
        /// unset the switch still asks for the new type. When it throws, the throw is noted and the
        /// switch stops before asking.
        /// </summary>
        public static Action<PlacingType, string> SetDrawAs;

        /// <summary>
        /// Default read of a hedge type's item values. It returns null when there is no type, when
        /// the item id is empty or when the read throws, and HedgeValues.From then works from the
        /// spread alone.
        /// </summary>
        public static Func<PlacingType, IDictionary<string, string>> HedgeProps = t =>
        {
            if (t == null || string.IsNullOrEmpty(t.ItemId)) { return null; }
            try { return Db.ItemProps(t.ItemId); }
            catch (Exception ex)
            {
                Fault.Note("WayPane — the hedge's values were not read", ex);
                return null;
            }
        };
        /// <summary>
        /// Turn Each is stored per item id and kind: TurnEachNow reads it, and PickTurnEach writes
        /// it only when the value changes. RunsOf gives the spacings of a type's kept runs, which
        /// OpenValues turns into Usual.
        /// </summary>
        public static Func<string, string, bool> TurnEachRead = Db.TurnEachOf;
        public static Action<string, bool> TurnEachWrite = Db.SetTurnEach;
        public static Func<string, List<double>> RunsOf = PlacingMemory.Runs;
        /// <summary>
        /// When false, OpeningEnds skips the stored Start and End and RememberEnds writes nothing,
        /// so every path opens from the type's name alone.
        /// </summary>
        public static bool RememberWhere = true;

        /// <summary>
        /// Receives the keyword of each asking. Ask wraps the call so a throwing handler is noted
        /// and focus still returns to the drawing.
        /// </summary>
        public Action<string> Asked;

        /// <summary>
        /// Null until the run's live line reports leftovers. HolesWords and LeftOutWords fall back
        /// to their own words, and DrawsAsInTheArea holds only while it is still null.
        /// </summary>
        private string _leftOutText;
        private string _waterText;
        private bool _waterAmber;
        /// <summary>
        /// HedgeV caches the hedge values together with the type they were built for, and rebuilds
        /// them only when the type changes.
        /// </summary>
        private HedgeValues _hedgeV;
        private PlacingType _hedgeFor;
        /// <summary>
        /// Month counts for the In Flower strip: exactly twelve entries, or null for no strip.
        /// _bloomInlines lists the inlines AppendInFlower put into Readout, so RemoveInFlower can
        /// take out exactly those and no other text.
        /// </summary>
        private int[] _bloom;
        private bool _bloomBed;
        private string _bloomTip;
        private readonly List<Inline> _bloomInlines = new List<Inline>();
        /// <summary>
        /// The last ends reported by SayEnds. EndsLine and PathLiveLine use them only while
        /// EndsLaid is true; ForgetEnds leaves them in place but unread.
        /// </summary>
        private int _endsN;
        private int _endsAlt;
        private double _endsApart;
        private double _endsFirst;
        private double _endsLast;
        private double _endsAltMm;
        /// <summary>
        /// Starts at 1 and is never set below 1. A value above 1 tells EndsLine that the report
        /// covers several lines.
        /// </summary>
        private int _endsLines = 1;
        /// <summary>
        /// Piece values cached with the type key they were built for; "" stands for no type.
        /// </summary>
        private PieceValues _pieceV;
        private string _pieceFor;
        /// <summary>
        /// Item id whose Turn Each was last read. It starts null, and "" never equals null under
        /// ordinal comparison, so the first TurnEachNow always reads.
        /// </summary>
        private string _turnEachFor;
        private bool _turnEach;
        /// <summary>
        /// Keeps the Other tile picked even when the count happens to be 3, 5 or 7.
        /// </summary>
        private bool _clumpOther;
        private PlaceValues _placeV;
        /// <summary>
        /// The kept types. Nulls are dropped when the list is built, SetType inserts new types at
        /// its head and MergeTypes replaces it outright.
        /// </summary>
        private List<PlacingType> _types;
        private int _count;
        /// <summary>
        /// Either "line" or "adopt". RoadChoice gives it out only while the type's kind is strip.
        /// </summary>
        private string _stripRun = "line";

        /// <summary>
        /// The order matters: BuildAct and BuildReadout run before SetType, because SetType and
        /// SetCount write to the act button and the readout. PathV and FillV exist before SetType,
        /// although OpenValues replaces both of them.
        /// </summary>
        public WayPane(string wayId, PlacingType type, IList<PlacingType> types, string unit)
        {
            InitializeComponent();
            // An unknown way id makes PlacingWays.Of return null, so the window falls back to the
            // Place way. Unit falls back to mm in the same way.
            WayId = PlacingWays.Of(wayId) != null ? wayId : "place";
            Unit = string.IsNullOrEmpty(unit) ? "mm" : unit;
            // Builds a new list with the nulls removed, so later inserts and merges never touch
            // the caller's list.
            _types = types == null ? new List<PlacingType>()
                : new List<PlacingType>(System.Linq.Enumerable.Where(types, t => t != null));
            PathV = new PathValues();
            FillV = new FillValues();
            BuildAct();
            BuildReadout();
            // SetType(null) still runs OpenValues, so every value bag is built even with nothing
            // picked. SetCount(0) then gives the act button its words and tip for this way.
            SetType(type);
            SetCount(0);
            // With no type the foot asks for a pick. With a type it sets the foot to an empty
            // line, which replaces any amber foot SetType set for a missing symbol.
            SetFoot(type == null ? "Pick What to Draw in the List" : "", false);
        }

        // ---- the window's state ---------------------------------------------------------

        public string WayId { get; private set; }
        public PlacingType Type { get; private set; }
        public string Unit { get; private set; }
        public PathValues PathV { get; private set; }
        public FillValues FillV { get; private set; }
        /// <summary>
        /// Offers, OffersWhy and Usual are reset and refilled by OpenValues on each type change.
        /// Usual is null when the type has no kept runs or the read failed.
        /// </summary>
        public List<SpacingOffer> Offers { get; private set; }
        public string OffersWhy { get; private set; }
        public UsualSpacing Usual { get; private set; }
        /// <summary>
        /// PendingType and PendingWay are set before the KwType or KwWay asking goes out, so the
        /// handler of Asked reads what was requested from them.
        /// </summary>
        public PlacingType PendingType { get; private set; }
        public string PendingWay { get; private set; }
        public Button ActBtn { get; private set; }
        public Border ReadoutBox { get; private set; }
        public TextBlock Readout { get; private set; }
        public ClumpValues ClumpV { get; private set; } = new ClumpValues();
        /// <summary>
        /// NaN until the drawing reports a live angle through SetPointLive. PickFollowCursor and
        /// PointAngleWords pass it on as it is.
        /// </summary>
        public double PointLiveDeg { get; private set; } = double.NaN;

        /// <summary>
        /// Sends the keyword down the same path as the window's own askings, focus return included.
        /// </summary>
        public void Answer(string kw) { Ask(kw); }

        /// <summary>The rhythm's leftovers, said by the run's live line.</summary>
        public void SetLeftOut(string text)
        {
            _leftOutText = text;
            SayShown();
        }

        /// <summary>
        /// Stores the water line and its amber flag for WaterWords and WaterAmber; the ribbon sees
        /// them through the SayShown call.
        /// </summary>
        public void SetWater(string text, bool amber)
        {
            _waterText = text;
            _waterAmber = amber;
            SayShown();
        }

        /// <summary>Fill: the title follows the mix.</summary>
        public void ShowFillArea()
        {
            // Only the Fill way has a mix title; every other way keeps the title SayStrip wrote.
            if (WayId == "fill")
            {
                MixTitle();
            }
        }

        /// <summary>
        /// Runs at the end of OpenValues, after FillV has been replaced. A square lattice forces
        /// the square grid. The type becomes the mix's anchor. A kept mix is restored only when the
        /// current fill is not already a mix. The clump values come from the type's memory, or are
        /// started fresh at ClumpOpening.
        /// </summary>
        private void OpenFillArea(PlacingType t)
        {
            if (t == null)
            {
                return;
            }
            if (FillV.Lattice == PlantDensity.Lattice.Square && FillV.Grid != FillGrid.Square)
            {
                FillV.SetGrid(FillGrid.Square);
            }
            FillV.Anchor(t.Key);
            if (!FillV.IsMix)
            {
                var kept = FillValues.KeptMix(t.Key);
                if (kept != null)
                {
                    FillV.SetMix(kept);
                }
            }
            var kept_clump = ClumpMemory.Last(t.Key);
            if (kept_clump != null) { ClumpV = kept_clump; } else { ClumpV = new ClumpValues(); ClumpV.SetSpacing(ClumpOpening(t)); }
        }

        /// <summary>
        /// Opening clump spacing in mm. A card density wins and is turned into a rounded spacing.
        /// Otherwise two thirds of the spread is used: a 1.5 m spread gives 1.5 × 1000 × 2 / 3 =
        /// 1000 mm. With neither, it is 600 mm.
        /// </summary>
        public static double ClumpOpening(PlacingType t)
        {
            if (t != null && t.DensityPerM2 > 0) { return System.Math.Round(PlantDensity.SpacingMetresFor(t.DensityPerM2) * 1000.0); }
            if (t != null && t.SpreadM > 0) { return System.Math.Round(t.SpreadM * 1000.0 * 2.0 / 3.0); }
            return 600.0;
        }

        /// <summary>
        /// For a single plant the title is the way's name and the type's title, with its code. For
        /// a mix it is MixWords.MixOf of the share count, and the code line lists the code of each
        /// share, "" where none is known. A throw is noted and leaves the lines as they were.
        /// </summary>
        private void MixTitle()
        {
            try
            {
                var way = PlacingWays.Of(WayId);
                if (WayId == "fill" && Type != null)
                {
                    if (!FillV.IsMix) { TitleLine.Text = way.Name + " · " + Type.Title; CodeLine.Text = (Type.Code ?? "").Trim(); return; }
                    TitleLine.Text = way.Name + " · " + MixWords.MixOf(FillV.Mix.Count);
                    CodeLine.Text = MixWords.Codes(System.Linq.Enumerable.Select(FillV.Mix, m => CodeOf(m.Id)));
                }
            }
            catch (Exception ex) { Fault.Note("WayPane — the mix's title", ex); }
        }

        /// <summary>One kept type, the current one included; null when it is not here.</summary>
        private PlacingType TypeOf(string key)
        {
            // The current type wins over a list entry with the same key, so a stale object in the
            // list is never used for the picked type.
            if (Type != null && Type.Key == key) { return Type; }
            return System.Linq.Enumerable.FirstOrDefault(_types, x => x.Key == key);
        }

        /// <summary>
        /// Gives "" for a key that is not kept and for a blank code, so callers can join codes
        /// without null checks.
        /// </summary>
        private string CodeOf(string key)
        {
            var t = TypeOf(key);
            return t == null || string.IsNullOrWhiteSpace(t.Code) ? "" : t.Code.Trim();
        }

        /// <summary>The picked plants become the mix, open at the anchor.</summary>
        public void StartMix(IList<MixShare> mix)
        {
            // Fewer than two plants is not a mix, so nothing changes. Anchor is applied again so
            // the current type stays the mix's anchor.
            if (mix == null || mix.Count < 2) { return; }
            FillV.SetMix(mix);
            if (Type != null) { FillV.Anchor(Type.Key); }
            ShowFillArea();
        }

        /// <summary>A kept rule, taken into the path's values.</summary>
        public void UseRule(RunRule rule)
        {
            if (rule == null) { return; }
            PathV.Take(rule);
        }

        /// <summary>
        /// Both answers are formatted by PlacingTab from the fill values alone.
        /// </summary>
        internal string GridAnswer() { return PlacingTab.PatternAnswer(FillV); }
        internal string MixAnswer() { return PlacingTab.MixAnswer(FillV); }
        /// <summary>
        /// Gives 0 for a key that is not in the mix. StepShare adds its step to this value.
        /// </summary>
        private int Share(string key)
        {
            var m = System.Linq.Enumerable.FirstOrDefault(FillV.Mix, x => x.Id == key);
            return m != null ? m.Share : 0;
        }

        /// <summary>The Clump way's act: how many it laid.</summary>
        public void ClumpCount(int placed)
        {
            // With 4 placed the button reads "Finish · 4 Placed"; with 0 it reads "Finish". It
            // stays enabled either way, so a run can end with nothing laid.
            ActBtn.Content = placed > 0 ? "Finish · " + placed + " Placed" : "Finish";
            ActBtn.IsEnabled = true;
            ActBtn.ToolTip = "End the clumping. Each clump was its own act: Ctrl+Z takes back "
                + "one clump at a time.";
            SayShown();
        }

        // ---- the Hedge way's values ---------------------------------------------

        /// <summary>The hedge values of the current type, worked out once per type.</summary>
        public HedgeValues HedgeV
        {
            get
            {
                // Rebuilt when there is no cache, when exactly one of the current and cached types
                // is null, or when SameAs says they differ. Hedge values typed through HedgeV
                // therefore last until the type changes and are then lost.
                if (_hedgeV == null || (Type == null) != (_hedgeFor == null)
                    || (Type != null && !Type.SameAs(_hedgeFor)))
                {
                    _hedgeFor = Type;
                    IDictionary<string, string> props = null;
                    // A null HedgeProps gives null values. A throw is noted here as well as inside
                    // the default delegate, so a replacement delegate cannot break the getter.
                    try { props = HedgeProps != null ? HedgeProps(Type) : null; }
                    catch (Exception ex) { Fault.Note("WayPane — the hedge's values", ex); }
                    _hedgeV = HedgeValues.From(props, SpreadMmOf(Type));
                }
                return _hedgeV;
            }
        }

        /// <summary>The type's spread in mm; 0 when the card has none.</summary>
        private static double SpreadMmOf(PlacingType t)
        {
            // A 0.8 m spread gives 800 mm. A missing, zero or negative spread gives 0, which
            // BandWords and BandWarns read as no spread on the card.
            return t != null && t.SpreadM > 0 ? t.SpreadM * 1000.0 : 0.0;
        }

        /// <summary>The readout's live line for the Hedge way: how wide the band comes out.</summary>
        private string BandWords()
        {
            // The band's width comes from the rows, the gap between them and the spread. The row
            // centres come from plants per metre and rows, rounded to a whole mm before they are
            // said in the drawing's unit. The wall and the no-spread notes are added only when
            // they apply.
            var v = HedgeV;
            double band = HedgeMath.BandMm(v.Rows, v.RowGapMm, SpreadMmOf(Type));
            return MadeUnits.SaidIn(band, Unit) + " wide · each row at "
                + MadeUnits.SaidIn(Math.Round(HedgeMath.RowCcMm(v.PerMetre, v.Rows)), Unit) + " c/c"
                + (v.AgainstWall ? " · its edge on the wall's face" : "")
                + (SpreadMmOf(Type) > 0 ? "" : " · no spread on the card");
        }

        /// <summary>The In Flower strip over the readout: twelve cells, numbered where a bloom
        /// is. Null leaves it off.</summary>
        public int[] InFlowerCounts { get { return _bloom; } }
        /// <summary>
        /// Counts are kept only when there are exactly twelve of them and at least one is above
        /// nought; anything else clears the strip. The old strip's inlines are removed before the
        /// new ones go in, so repeated calls never stack strips. A throw is noted, and the ribbon
        /// is told either way.
        /// </summary>
        public void SetInFlower(int[] counts, bool bed, string who)
        {
            _bloom = counts != null && counts.Length == 12
                && System.Linq.Enumerable.Any(counts, n => n > 0) ? counts : null;
            _bloomBed = bed;
            _bloomTip = who;
            try
            {
                RemoveInFlower();
                AppendInFlower();
            }
            catch (Exception ex) { Fault.Note("WayPane — the In Flower strip", ex); }
            SayShown();
        }

        /// <summary>
        /// InFlowerHead follows the bed flag. InFlowerWords below gives text only when
        /// InFlower.Empty returns at least one entry, the same test AppendInFlower uses for its
        /// second line.
        /// </summary>
        public string InFlowerHead { get { return _bloomBed ? "In Flower · Bed" : "In Flower"; } }
        /// <summary>What the strip says, or null when there is none.</summary>
        public string InFlowerWords { get { return _bloom != null && InFlower.Empty(_bloom).Count > 0 ? InFlower.Words(_bloom, _bloomBed) : null; } }
        public string InFlowerWho { get { return _bloomTip; } }

        private void RemoveInFlower()
        {
            // Removes only the tracked inlines, so the readout's own lines stay in place.
            foreach (Inline il in _bloomInlines) { Readout.Inlines.Remove(il); }
            _bloomInlines.Clear();
        }

        /// <summary>The In Flower strip at the top of the readout: twelve cells.</summary>
        internal void AppendInFlower()
        {
            // The tracking list is cleared first. SetReadout calls this right after it clears the
            // Readout, so the old strip is already gone there. Builds a horizontal bar: a 74-wide
            // label, then twelve cells, where cell i reads count i − 1.
            _bloomInlines.Clear();
            if (_bloom == null) { return; }
            var bar = new StackPanel { Orientation = Orientation.Horizontal,
                                       Margin = new Thickness(0, 3, 0, 1) };
            bar.Children.Add(new TextBlock { Text = _bloomBed ? "In Flower · Bed" : "In Flower",
                Width = 74, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Hn.Br(this, "HnInk2") });
            for (int i = 1; i <= 12; i++)
            {
                bool on = _bloom[i - 1] > 0;
                // A lit cell is filled with the HnOk colour at alpha 0x40 (64 of 255). When that
                // resource is not a SolidColorBrush, the cell gets the window brush instead.
                var fill = Hn.Br(this, "HnOk") as System.Windows.Media.SolidColorBrush;
                var bg = on && fill != null
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
                          0x40, fill.Color.R, fill.Color.G, fill.Color.B))
                    : Hn.Br(this, "HnWindow");
                bar.Children.Add(new Border { Width = 20, Height = 15,
                    Margin = new Thickness(0, 0, 1, 0), BorderThickness = new Thickness(1),
                    BorderBrush = on ? Hn.Br(this, "HnOk") : Hn.Br(this, "HnEdge"),
                    Background = bg,
                    ToolTip = InFlower.Long[i - 1] + (on ? ": " + _bloom[i - 1]
                        + " in flower" : ": nothing in flower"),
                    Child = new TextBlock { Text = InFlower.Cell(_bloom, i), FontSize = 9.5,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = on ? Hn.Br(this, "HnOk") : Hn.Br(this, "HnInk3") } });
            }
            if (!string.IsNullOrEmpty(_bloomTip)) { bar.ToolTip = _bloomTip; }
            // The bar is wrapped in an InlineUIContainer so it can sit inside the TextBlock's flow
            // of runs.
            _bloomInlines.Add(new InlineUIContainer(bar) { BaselineAlignment = BaselineAlignment.Center });
            String head = InFlower.Words(_bloom, _bloomBed);
            if (head != null && InFlower.Empty(_bloom).Count > 0)
            {
                _bloomInlines.Add(new LineBreak());
                _bloomInlines.Add(new Run(head) { Foreground = Hn.Br(this, "HnInk2") });
            }
            // A break after the strip is added only when the readout already has text, so an empty
            // readout does not get a trailing blank line.
            if (Readout.Inlines.Count > 0) { _bloomInlines.Add(new LineBreak()); }
            // The anchor is captured once, and each inline goes in before it. InsertBefore(anchor,
            // a) and then InsertBefore(anchor, b) gives a, b, anchor, so the strip keeps its order
            // above the existing text. With an empty readout they are simply appended.
            Inline anchor = Readout.Inlines.FirstInline;
            foreach (Inline il in _bloomInlines)
            {
                if (anchor != null) { Readout.Inlines.InsertBefore(anchor, il); }
                else { Readout.Inlines.Add(il); }
            }
        }

        /// <summary>The usual spacing as a length in the drawing's unit; "" when none is offered.</summary>
        public string UsualShort { get { return UsualWords.Length == 0 || Usual == null ? "" : PlacingWords.SpacingBox(Usual.Mm, Unit); } }

        /// <summary>Rows across the stand: the tile clicked.</summary>
        public void PickStandRows(int tile)
        {
            // The tile index is clamped into RowTiles. Stagger is set only for tiles with more
            // than one row, so picking a single-row tile leaves the previous stagger flag
            // untouched.
            tile = Math.Max(0, Math.Min(PathPanels.RowTiles.Length - 1, tile));
            PathV.SetRows(PathPanels.RowTileRows[tile]);
            if (PathPanels.RowTileRows[tile] > 1) { PathV.SetRowsStaggered(PathPanels.RowTileZig[tile]); }
            SayShown();
        }

        /// <summary>Which side of the line: the tile clicked.</summary>
        public void PickStandSides(RunSides s)
        {
            // Piece types keep their sides on PieceV and all others on PathV. StandSides and
            // StandAnswer read the same split.
            if (IsPiece) { PieceV.SetSides(s); } else { PathV.SetSides(s); }
            SayShown();
        }

        public int StandRowTile { get { return PathPanels.RowTile(PathV.Rows, PathV.RowsStaggered); } }
        public RunSides StandSides { get { return IsPiece ? PieceV.Sides : PathV.Sides; } }
        public string StandAnswer { get { return IsPiece ? PathPanels.SidesWord(PieceV.Sides) : PathPanels.StandAnswer(PathV.Rows, PathV.RowsStaggered, PathV.Sides, true); } }

        /// <summary>Whether the drawing has reported the ends.</summary>
        public bool EndsLaid { get; private set; }
        /// <summary>Whether the rhythm is still waiting for the plant it counts from.</summary>
        public bool CountPointWaiting { get; private set; }

        /// <summary>The ends the drawing reports.</summary>
        public void SayEnds(int n, double apartMm, double firstMm, double lastMm,
                            int alt, double altMm, bool countPointWaiting, int lines = 1)
        {
            // Stores the report only and raises nothing; the ribbon sees these values on its next
            // read after a Shown. A lines value below 1 is stored as 1.
            EndsLaid = true;
            _endsLines = Math.Max(1, lines);
            _endsN = n;
            _endsApart = apartMm;
            _endsFirst = firstMm;
            _endsLast = lastMm;
            _endsAlt = alt;
            _endsAltMm = altMm;
            CountPointWaiting = countPointWaiting;
        }

        /// <summary>
        /// The stored numbers stay but go unread, because EndsLine and PathLiveLine test EndsLaid.
        /// </summary>
        public void ForgetEnds() { EndsLaid = false; CountPointWaiting = false; }

        /// <summary>The Start and End cell that is picked now.</summary>
        public int EndsCellNow
        {
            // A piece measured by spacing clamps its Ends into cells 0 to 3; a piece measured by
            // count always shows cell 1. A path asks PathPanels, passing cursor mode only where a
            // count is offered.
            get { return IsPiece ? (!PieceV.ByCount ? Math.Max(0, Math.Min(3, (int)PieceV.Ends)) : 1)
                : PathPanels.EndsCell(PathV.Ends, PathV.ByCount, PathV.ByCursor && CountOffered); }
        }

        /// <summary>Which cells are live right now.</summary>
        public bool[] EndsLiveNow
        {
            get
            {
                // A piece gets the path's live cells without cursor mode. A fourth cell, To the
                // Ends, is added only when the piece has a pool width, and it is live only when
                // the piece is not measured by count.
                if (IsPiece)
                {
                    var live = new List<bool>(PathPanels.EndsLive(ByCount, false));
                    if (PoolMm > 0) { live.Add(!ByCount); }
                    return live.ToArray();
                }
                return PathPanels.EndsLive(ByCount, ByCursor);
            }
        }

        /// <summary>A Start and End cell clicked; greyed cells do nothing.</summary>
        public void PickEndsCell(int cell)
        {
            // Out-of-range and greyed cells are ignored. A path maps cell 1 to Start and cell 0 to
            // Half; any other live cell is Fit.
            if (cell < 0 || cell >= EndsLiveNow.Length || !EndsLiveNow[cell]) { return; }
            if (IsPiece) { PickPieceEnds(cell); return; }
            PickEnds(cell == 1 ? RunEnds.Start : (cell == 0 ? RunEnds.Half : RunEnds.Fit));
        }

        public bool StartAtShown { get { return EndsCellNow == 0; } }
        /// <summary>The Start and End strip's reading.</summary>
        public string EndsLine { get { bool tile = !IsPiece;
            // Only paths read as tiles. Several lines are flagged when the last report covered
            // more than one.
            return PathPanels.EndsLine(EndsCellNow, EndsLaid, _endsN, _endsApart, _endsFirst,
                _endsLast, Unit, tile, ByCount, _endsLines > 1); } }
        /// <summary>Each cell's tip; a greyed cell says why.</summary>
        public string[] EndsTipsNow
        {
            get
            {
                var live = EndsLiveNow;
                var tips = new string[live.Length];
                for (int i = 0; i < tips.Length; i++)
                {
                    // A greyed cell's tip explains why: by count, both ends are planted; by
                    // cursor, the whole path is not known yet.
                    tips[i] = live[i] ? PathPanels.EndsTips[i]
                        : (ByCount ? "A count plants both ends: Spacing gives From the Start and Equal Ends back."
                                   : "Cursor lays From the Start: Both Ends and Equal Ends need the whole path (Spacing or Count).");
                }
                return tips;
            }
        }
        /// <summary>The path's live summary once the drawing has reported the ends.</summary>
        public string PathLiveLine
        {
            get
            {
                // A waiting count point is checked first and takes priority. There is nothing to
                // say before the ends are reported or in cursor mode. Cell 1 by spacing gives both
                // counts, including the alternative. Otherwise, with 5 plants 400 mm apart, it
                // reads "5 plants · " plus the length and "apart"; a single plant drops the
                // spacing part.
                if (CountPointWaiting) { return PlacingTab.Warned("Click the plant the rhythm counts from"); }
                if (!EndsLaid || PathV.ByCursor) { return null; }
                if (EndsCellNow == 1 && !ByCount)
                {
                    return PathPanels.BothCounts(_endsN, _endsApart, _endsAlt, _endsAltMm, Unit);
                }
                return _endsN + (_endsN == 1 ? " plant" : " plants") + (_endsN > 1 ? " · " + PathPanels.Len(_endsApart, Unit) + " apart" : "");
            }
        }

        /// <summary>
        /// The index is clamped to 0 to 2 before the cast, so 5 becomes the third rhythm.
        /// </summary>
        public void PickRhythmMode(int i) { PickRhythm((RunRhythm)Math.Max(0, Math.Min(2, i))); }

        /// <summary>The every-Nth box's answer: false when it is not a whole number of 2 or more.</summary>
        public bool TypeEveryN(string text)
        {
            int n;
            // Parsed as an invariant whole number of at least 2, so "1" and "2.5" both fail. The
            // ribbon is told on failure too, so the box can show the kept value again.
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 2)
            {
                SayShown();
                return false;
            }
            PathV.SetEveryN(n);
            SayShown();
            return true;
        }
        public void AddToOrder(int letter) { PathV.AddToOrder(letter); SayShown(); }
        public void BackOrder() { PathV.BackOrder(); SayShown(); }

        /// <summary>A letter's name: its type's code where it has one, else its title.</summary>
        public string LetterCode(int letter)
        {
            // Letter 0 is the current type itself. A letter with no plant yet gives "".
            var t = LetterType(letter);
            return t != null ? ShortName(t) : "";
        }

        public string RhythmAnswer
        {
            get
            {
                return PathPanels.RhythmAnswer(PathV.Rhythm, PathV.EveryN, PathV.Pattern,
                    new Func<int, string>(LetterCode));
            }
        }

        /// <summary>Ask the list for the plant behind a rhythm letter (B, C or D).</summary>
        public void AskLetter(int letter)
        {
            // Only B, C and D can be asked for. The asking string is the prefix plus
            // PathPanels.Letter, which LetterOfAsk must read back.
            if (letter < 1 || letter > 3) { return; }
            AskPlants(LetterAsk + PathPanels.Letter(letter));
        }

        /// <summary>The letter an asking was for, or 0 when it was not a letter's.</summary>
        public static int LetterOfAsk(string forWhat)
        {
            // Needs the exact prefix followed by one character. "Rhythm C" gives 'C' − 'A' = 2.
            // "Rhythm A" gives 0, and any other character falls outside 1 to 3 and also gives 0.
            if (forWhat == null || !forWhat.StartsWith(LetterAsk, StringComparison.Ordinal)
                || forWhat.Length != LetterAsk.Length + 1) { return 0; }
            int letter = forWhat[LetterAsk.Length] - 'A';
            return letter < 1 || letter > 3 ? 0 : letter;
        }

        /// <summary>The plant given for a letter; it joins the kept types when it is new.</summary>
        public void TakeLetter(int letter, PlacingType t)
        {
            // A plant with a new key is added to the kept types first, so LetterType and
            // LetterNames can find it by key afterwards.
            if (t == null || letter < 1 || letter > 3) { return; }
            if (!System.Linq.Enumerable.Any(_types, x => x != null && x.Key == t.Key)) { _types.Add(t); }
            PickLetter(letter, t);
        }

        // ---- the Fill way ---------------------------------------------------------------

        public double FillNetM2 { get; private set; }
        /// <summary>
        /// Zero, negatives and NaN are all stored as 0, because !(m2 &gt; 0) catches each of them.
        /// </summary>
        public void SetFillNet(double m2) { FillNetM2 = m2 > 0 ? m2 : 0.0; }

        public void PickClose(FillClose c)
        {
            // Card spacing with no density on the card is refused, and only a refresh is sent. The
            // touching flag is mirrored into the tool window's shared setting, with any throw
            // ignored. Every close other than Typed resets the spacing to FillOpening; Typed keeps
            // the current spacing.
            if (c == FillClose.Card && !CardHasDensity) { SayShown(); return; }
            FillV.SetClose(c);
            try { SpacingToolWindow.TouchSetting = FillV.Touching; } catch { }
            if (c != FillClose.Typed) { FillV.SetSpacing(FillOpening(Type, FillV)); }
            ShowSpacing();
            SayShown();
        }

        public bool CardHasDensity { get { return Type != null && Type.DensityPerM2 > 0; } }

        public string CloseLine
        {
            get
            {
                // The missing density is warned first, because Card was picked but the card has
                // nothing to work from.
                if (FillV.Close == FillClose.Card && !CardHasDensity)
                {
                    return PlacingTab.Warned("No plants per m² on the card · Open Its Card… (What's picture opens Project Items: double-click the plant)");
                }
                return PlacingTab.CloseLine(FillV, Count, FillNetM2, Unit);
            }
        }

        /// <summary>
        /// Says whether the edge gap was typed or is the quarter-crown default.
        /// </summary>
        public string EdgeGapWords { get { return FillV.SetBackTyped ? Unit + " · typed" : Unit + " · ¼ crown"; } }
        public string WaterLine { get { return _waterText; } }
        public string HolesWords { get { return _leftOutText ?? "its holes are left out"; } }

        // ---- the Hedge way --------------------------------------------------------------

        public double HedgeLengthMm { get; private set; }
        /// <summary>
        /// A zero or negative length is stored as 0. PanelAnswer passes the count only while the
        /// length is above 0.
        /// </summary>
        public void SayHedgeLength(double mm) { HedgeLengthMm = mm > 0 ? mm : 0.0; }

        /// <summary>The hedge's cell: one row, two rows, or against a wall.</summary>
        public void PickHedgeCell(int cell)
        {
            // Cell 2 turns the wall on and leaves the rows as they were. Cell 1 means two rows and
            // cell 0 one row, both with the wall off. Any other value also counts as one row.
            if (cell == 2) { HedgeV.SetAgainstWall(true); }
            else
            {
                HedgeV.SetAgainstWall(false);
                HedgeV.SetRows(cell == 1 ? 2 : 1);
            }
            SayShown();
        }

        public bool TypeEachRow(string text)
        {
            double d;
            // A comma is read as a decimal point, so "1,5" gives 1.5. !(d > 0) rejects 0,
            // negatives and NaN.
            if (!double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d) || !(d > 0))
            { SayShown(); return false; }
            HedgeV.SetEachRow(d);
            SayShown();
            return true;
        }

        /// <summary>
        /// Worked out each time from the hedge values, the reported length and the spread.
        /// </summary>
        public string HedgeTotalWords { get { return HedgeMath.TotalLine(HedgeV, HedgeLengthMm, SpreadMmOf(Type), Unit); } }

        // ---- types and ways -------------------------------------------------------------

        internal static string PickWords(string kind, bool many)
        {
            // The word for a type's variants by kind: codes for fittings and strips, variants for
            // hard surfaces, sizes otherwise.
            switch (kind)
            {
                case "fitting":
                case "strip":
                    return many ? "codes" : "Code";
                case "hard":
                    return many ? "variants" : "Variant";
                default:
                    return many ? "sizes" : "Size";
            }
        }

        public void PickType(PlacingType t)
        {
            // A null type is ignored, and so is the same type in the same kind. The type is held
            // as pending before any asking goes out.
            if (t == null || (Type != null && t.SameAs(Type) && t.Kind == Type.Kind)) { return; }
            PendingType = t;
            // A road type whose way differs from the current one asks for a way change and carries
            // the type with it.
            string way = PlacingRoads.WayFor(t);
            if (way != null && way != WayId)
            {
                PendingWay = way;
                PendingWayType = t;
                Ask(KwWay);
                return;
            }
            // When the current way cannot take the type but its kind has ways, the kind's default
            // way is asked for.
            if (!PlacingWays.Takes(t, WayId) && PlacingKinds.Ways(PlacingKinds.Of(t)).Count > 0)
            {
                PendingWay = PlacingKinds.DefaultWay(t);
                PendingWayType = t;
                Ask(KwWay);
                return;
            }
            // A plain type change. The carried type is cleared so the type handler cannot pick up
            // a stale one.
            PendingWayType = null;
            Ask(KwType);
        }

        public void PickWay(string wayId, PlacingType carried = null)
        {
            var way = PlacingWays.Of(wayId);
            if (way == null) { return; }
            // Picking the running way again with nothing carried does nothing; way ids are
            // compared ignoring case.
            if (carried == null && string.Equals(way.Id, WayId, StringComparison.OrdinalIgnoreCase) && Running) { return; }
            if (carried != null) { PendingType = carried; }
            PendingWay = way.Id;
            PendingWayType = carried;
            Ask(KwWay);
        }

        public void LayPaving(PlacingType paving)
        {
            // Paving always goes to the "lay" way, carrying the paving type.
            if (paving == null) { return; }
            PendingType = paving;
            PendingWay = "lay";
            PendingWayType = paving;
            Ask(KwWay);
        }

        public List<PlacingWay> RowWays { get { return PlacingWays.For(Type, WayId); } }

        /// <summary>
        /// The type carried into a way change. TakePendingWayType reads it once and clears it.
        /// </summary>
        public PlacingType PendingWayType { get; private set; }

        public PlacingType TakePendingWayType()
        {
            var t = PendingWayType;
            PendingWayType = null;
            return t;
        }

        public bool Running { get; private set; }
        public bool HandedOff { get; private set; }
        public bool RoadDrawing { get; private set; }

        /// <summary>The window opened again: the way, the type, the kept types and the unit.</summary>
        public void Reopen(string wayId, PlacingType type, IList<PlacingType> types, string unit = null)
        {
            // An unknown way falls back to Place. The unit changes only when a non-empty one is
            // given that differs ignoring case.
            string way = PlacingWays.Of(wayId) != null ? wayId : "place";
            bool sameWay = string.Equals(way, WayId, StringComparison.OrdinalIgnoreCase);
            string oldKind = Type == null ? null : Type.Kind;
            bool unitChanged = !string.IsNullOrEmpty(unit) && !string.Equals(unit, Unit, StringComparison.OrdinalIgnoreCase);
            if (unitChanged) { Unit = unit; }
            WayId = way;
            if (types != null) { MergeTypes(types, type); }
            // The reopening counts as the same only with the same type, way, kind and unit. Then
            // only the title strip is refreshed beyond what SetType does.
            bool sameType = type != null && Type != null && type.SameAs(Type);
            bool same = sameType && sameWay && oldKind == type.Kind && !unitChanged;
            // SetType sees the same type and skips OpenValues, so it is called here to rebuild the
            // values under the new unit.
            if (unitChanged && sameType) { OpenValues(type); }
            SetType(type);
            if (same) { SayStrip(); }
            if (WayId == "fill") { MixTitle(); }
            SetRunning(true);
        }

        private void MergeTypes(IList<PlacingType> types, PlacingType type)
        {
            // Nulls are dropped. Where the incoming list holds a different object for the current
            // or incoming type, the kept object takes that copy's Placed, PlacedWords and any
            // non-empty Code, then replaces it in the list. The pane's own references stay the
            // ones in the list.
            var merged = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(types, x => x != null));
            foreach (PlacingType keep in new[] { Type, type })
            {
                if (keep == null) { continue; }
                int i = merged.FindIndex(x => x.SameAs(keep));
                if (i >= 0 && !ReferenceEquals(merged[i], keep))
                {
                    var found = merged[i];
                    keep.Placed = found.Placed;
                    keep.PlacedWords = found.PlacedWords;
                    if (!string.IsNullOrEmpty(found.Code)) { keep.Code = found.Code; }
                    merged[i] = keep;
                }
            }
            _types = merged;
        }

        internal bool HasTypes { get { return _types != null && _types.Count > 0; } }

        internal void TakeTypes(IList<PlacingType> types)
        {
            // A null list is ignored. The current type is kept through the merge.
            if (types == null) { return; }
            MergeTypes(types, Type);
            Raise();
        }

        public void SetRunning(bool on)
        {
            // Either way the hand-off and road flags are cleared. Turning on resets the count,
            // which also resets the act button.
            Running = on;
            HandedOff = false;
            RoadDrawing = false;
            if (on) { SetCount(0); }
            Raise();
        }

        public void SetIdle()
        {
            // The button restarts the same way and is enabled only with a type. For road types
            // SayRoadAct then overwrites its words and tip.
            Running = false;
            HandedOff = false;
            RoadDrawing = false;
            var way = PlacingWays.Of(WayId);
            ActBtn.Content = "▶  " + way.Name;
            ActBtn.IsEnabled = Type != null;
            ActBtn.ToolTip = Type != null ? way.Name + " again on " + Type.Title + ", with the same values."
                : "Pick what to draw on the left first.";
            SetFoot(Type != null ? "Run Ended · The Act, a Way or a Row Starts the Next" : "Pick What to Draw in the List", false);
            SetReadout(Type != null
                ? "The run ended. " + way.Name + " starts again on " + Type.Title + " with the same values; another way or another row starts that one."
                : "Pick what to draw on the left: Project Items' list.", false, null);
            if (IsRoad) { SayRoadAct(); }
            Raise();
        }

        // ---- the Piece way's values -----------------------------------------------------

        public PieceValues PieceV
        {
            get
            {
                // The cache is keyed by the type key ("" for none) and rebuilt with the pool
                // width, the spread in mm and Usual as they stand at that moment.
                string key = Type == null ? "" : Type.Key;
                if (_pieceV == null || !string.Equals(_pieceFor, key, StringComparison.Ordinal))
                {
                    _pieceFor = key;
                    double spread = Type != null && Type.SpreadM > 0 ? Type.SpreadM * 1000.0 : 0.0;
                    _pieceV = PieceValues.OpenFor(Type == null ? null : Type.Key, Type == null ? null : Type.Piece, PoolMm, spread, Usual);
                }
                return _pieceV;
            }
        }

        /// <summary>
        /// The pool width depends on Unit, which is one reason a unit change in Reopen rebuilds the
        /// values.
        /// </summary>
        public double PoolMm { get { return Type == null || Type.Piece == null ? 0.0 : Type.Piece.PoolDiaMm(Unit); } }
        private bool IsPiece { get { return Type != null && Type.Piece != null; } }
        private bool IsLight { get { return IsPiece && Type.Piece.IsLight; } }

        public void ShowPieceSpacing() { RefreshPiecePills(); }
        private void RefreshPiecePills() { SayShown(); }

        /// <summary>
        /// Each offer is a label, a spacing in mm and the action that applies it. A pool gives
        /// Touching at the pool width and Overlap at the capped width. Both step off To the Ends to
        /// Half, because they set a plain spacing. To the Ends is offered at the capped width on
        /// any way but Edge.
        /// </summary>
        private List<Tuple<string, double, Action>> PieceOfferList()
        {
            var v = PieceV;
            double pool = PoolMm;
            var offers = new List<Tuple<string, double, Action>>();
            if (pool > 0)
            {
                double cap = RunStations.Cap(pool, v.OverlapPct);
                offers.Add(Tuple.Create<string, double, Action>("Touching · " + FurnitureShapes.Show(pool, Unit), pool, () =>
                {
                    v.SetSpacing(pool, "Touching");
                    if (v.Ends == StartEnd.ToTheEnds) { v.SetEnds(StartEnd.Half); }
                }));
                offers.Add(Tuple.Create<string, double, Action>("Overlap " + RunStations.Pct(v.OverlapPct) + " · " + FurnitureShapes.Show(cap, Unit), cap, () =>
                {
                    v.SetSpacing(cap, "Overlap");
                    if (v.Ends == StartEnd.ToTheEnds) { v.SetEnds(StartEnd.Half); }
                }));
                if (WayId != "edge")
                {
                    offers.Add(Tuple.Create<string, double, Action>("To the Ends", cap, () =>
                    {
                        v.SetEnds(StartEnd.ToTheEnds);
                        v.SetSpacing(cap, "To the Ends");
                    }));
                }
            }
            else if (!IsPiece && Offers != null)
            {
                // Without a pool, a non-piece type offers the plant's spacing offers. Each action
                // holds its own offer through the local copy.
                foreach (SpacingOffer offer in Offers)
                {
                    SpacingOffer off = offer;
                    offers.Add(Tuple.Create<string, double, Action>(off.Text(Unit), off.Mm, () => { v.SetSpacing(off.Mm, off.Name); }));
                }
            }
            return offers;
        }

        /// <summary>
        /// To the Ends is on only while the ends are To the Ends. Any other offer is on when its
        /// spacing is within 0.5 mm: an offer of 600 is on at 600.3.
        /// </summary>
        private bool PieceOfferOn(Tuple<string, double, Action> o)
        {
            var v = PieceV;
            if (o.Item1 == "To the Ends") { return v.Ends == StartEnd.ToTheEnds; }
            return v.Ends != StartEnd.ToTheEnds && Math.Abs(o.Item2 - v.SpacingMm) < 0.5;
        }

        /// <summary>
        /// Lights give beam words. A count needs no hint. Then the usual spacing, then a prompt to
        /// pick a type. Finally, pieces, or plants with no offer reason, say there is no run yet.
        /// </summary>
        private string PieceHintLine()
        {
            if (IsLight) { return Type.Piece.BeamWords(Unit); }
            if (ByCount) { return ""; }
            if (Usual != null) { return Usual.Words(Unit); }
            if (Type == null) { return "Pick the type: the spacing opens on its card."; }
            return IsPiece || OffersWhy == null ? "No run of this type yet: there is no usual to offer." : OffersWhy;
        }

        /// <summary>
        /// With n = 0 the button reads "Place 0" and is disabled; a negative n also shows 0.
        /// </summary>
        public void SetTreesAct(int n)
        {
            SetCount(n);
            ActBtn.Content = "Place " + Math.Max(0, n);
            ActBtn.IsEnabled = n > 0;
            ActBtn.ToolTip = n > 0 ? "A fitting at each tree, aimed at it: one act, one Ctrl+Z." : "Pick the trees first.";
            SayShown();
        }

        /// <summary>
        /// A "provides" question is offered only for pieces that are not lights and whose size
        /// gives both an amount per piece and a word for it.
        /// </summary>
        public bool ForOffered
        {
            get { return IsPiece && !IsLight && Type.Piece.ProvidesPer > 0 && !string.IsNullOrEmpty(Type.Piece.ProvidesWord); }
        }

        public string ForWord
        {
            get
            {
                if (!ForOffered) { return ""; }
                // The word "l" is said as "litres"; any other word is used as it is.
                return Type.Piece.ProvidesWord == "l" ? "litres" : Type.Piece.ProvidesWord;
            }
        }

        public string ForBoxWords
        {
            // Shown with up to two decimals: 2.5 shows "2.5", 3 shows "3", and 0 shows an empty
            // box.
            get { return PieceV.ForN > 0 ? PieceV.ForN.ToString("0.##", CultureInfo.InvariantCulture) : ""; }
        }

        public string ForHint
        {
            get
            {
                if (!ForOffered) { return "Its size provides nothing to ask for"; }
                string each = Provides.Say(Type.Piece.ProvidesPer, Type.Piece.ProvidesWord) + " each";
                return Type.Piece.IsStand ? each + " · BS 8596 set-out" : each;
            }
        }

        public bool TypeForN(string text)
        {
            double n = 0.0;
            string s = (text ?? "").Trim();
            // An empty box counts as 0 and clears the value; unreadable text fails. Both this and
            // a missing offer return false without a refresh. A negative value is stored as 0.
            if (s.Length > 0 && !double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out n)) { return false; }
            if (!ForOffered) { return false; }
            PieceV.SetForN(Math.Max(0.0, n), Type.Piece.IsStand);
            ShowPieceSpacing();
            return true;
        }

        /// <summary>
        /// A bin can be set only for non-light pieces that are not bins themselves.
        /// </summary>
        public bool BinOffered { get { return IsPiece && !IsLight && !RunBins.IsBinShelf(Type.Piece.Shelf); } }

        public List<PlacingType> BinChoices
        {
            get
            {
                // The choices are the kept types whose pieces are non-light bins.
                var bins = new List<PlacingType>();
                foreach (PlacingType t in _types ?? new List<PlacingType>())
                {
                    if (t != null && t.Piece != null && !t.Piece.IsLight && RunBins.IsBinShelf(t.Piece.Shelf)) { bins.Add(t); }
                }
                return bins;
            }
        }

        public PlacingType BinType
        {
            get
            {
                // Looks up the stored bin key among the kept types; null when none is set or it is
                // no longer kept.
                string key = PieceV.BinKey;
                if (string.IsNullOrEmpty(key)) { return null; }
                foreach (PlacingType t in _types ?? new List<PlacingType>())
                {
                    if (t != null && t.Key == key) { return t; }
                }
                return null;
            }
        }

        public void PickBin(PlacingType t)
        {
            // A null pick stores "", which clears the bin.
            PieceV.SetBin(t == null ? "" : t.Key);
            SayShown();
        }

        public bool TypeBinEvery(string text)
        {
            int n;
            // Every n must be a whole number of at least 1.
            if (!int.TryParse((text ?? "").Trim(), out n) || n < 1) { return false; }
            PieceV.SetBinEvery(n);
            SayShown();
            return true;
        }

        public void KeepPieceValues()
        {
            // Nothing is stored until the piece values have been built once for the current type.
            if (Type != null && _pieceV != null) { PieceMemory.Keep(Type.Key, _pieceV); }
        }

        // ---- what the ribbon follows ----------------------------------------------------

        public event Action Shown;

        private void SayShown()
        {
            // A throwing ribbon handler is noted, so a failure there cannot stop the pane's own
            // change.
            try { if (Shown != null) { Shown(); } }
            catch (Exception ex) { Fault.Note("WayPane — the ribbon did not follow", ex); }
        }

        /// <summary>
        /// The last readout's text, warn flag and extra line, kept for the ribbon to mirror what
        /// SetReadout drew.
        /// </summary>
        public string LastReadout { get; private set; }
        public bool LastWarn { get; private set; }
        public string LastExtra { get; private set; }
        public string UnitWords { get; set; }
        public string UnitWhole { get; set; }
        public string ClearWords { get; private set; }

        // ---- the ghost ------------------------------------------------------------------

        public int GhostStage { get; private set; }
        /// <summary>
        /// Set by the drawing through SayGhost. The GhostAsked event below asks the drawing to grow
        /// the ghost.
        /// </summary>
        public bool GhostListening { get; private set; }
        public event Action<int> GhostAsked;

        public void PickGhost(int stage)
        {
            // The stage is clamped to the GhostAges range and stored before the handler is called.
            // A handler throw is noted.
            stage = Math.Max(0, Math.Min(GhostAges.Names.Length - 1, stage));
            GhostStage = stage;
            var asked = GhostAsked;
            if (asked != null)
            {
                try { asked(stage); }
                catch (Exception ex) { Fault.Note("WayPane — the ghost did not grow", ex); }
            }
            SayShown();
        }

        public void SayGhost(int stage, bool listening)
        {
            // Returns early when nothing changed, so the drawing's reports cause no extra ribbon
            // refresh.
            if (GhostStage == stage && GhostListening == listening) { return; }
            GhostStage = stage;
            GhostListening = listening;
            SayShown();
        }

        /// <summary>
        /// Growing needs both the mature and the installation spread on the card; GhostTip explains
        /// which one is missing.
        /// </summary>
        public bool GhostGrows { get { return Type != null && Type.SpreadM > 0 && Type.InstallSpreadM > 0; } }

        public string GhostTip
        {
            get
            {
                if (Type == null) { return ""; }
                if (!(Type.SpreadM > 0)) { return "No mature spread on the card: the ghost is the symbol as drawn."; }
                if (!(Type.InstallSpreadM > 0)) { return "No installation spread on the card, so the ghost stays mature."; }
                return "The ghost at an age, on the screen only: what is placed is always the mature block. Tab steps it too.";
            }
        }

        public void ToggleOtherCount()
        {
            // Only meaningful with Fit ends; in any other case the click does nothing.
            if (PathV.Ends != RunEnds.Fit) { return; }
            PathV.SetNeverWider(!PathV.NeverWider);
            SayShown();
        }

        public event Action<double> TurnAsked;

        public void TurnPiece(double deg)
        {
            // The handler is copied to a local before the null test; a throw is noted, and the
            // ribbon is refreshed either way.
            var asked = TurnAsked;
            if (asked != null)
            {
                try { asked(deg); }
                catch (Exception ex) { Fault.Note("WayPane — the piece did not turn", ex); }
            }
            SayShown();
        }

        // ---- spacing and count ----------------------------------------------------------

        private bool PieceSpacing { get { return IsPiece || WayId == "edge"; } }
        /// <summary>
        /// Only the Path way offers a count or cursor mode. ByCount, ByCursor, PickSpacingMode and
        /// PickCursorMode all test this first.
        /// </summary>
        public bool CountOffered { get { return WayId == "path"; } }

        public bool ByCount
        {
            get
            {
                if (!CountOffered) { return false; }
                return PieceSpacing ? PieceV.ByCount : PathV.ByCount;
            }
        }

        /// <summary>
        /// CountN reads PieceV for pieces and the Edge way, and PathV for the rest, the same split
        /// ByCount uses.
        /// </summary>
        public int CountN { get { return PieceSpacing ? PieceV.CountN : PathV.CountN; } }

        public void PickSpacingMode(bool count)
        {
            // The mode is stored on PieceV for pieces and the Edge way. On a path, going back to
            // spacing also turns cursor mode off.
            if (!CountOffered) { return; }
            if (PieceSpacing)
            {
                PieceV.SetByCount(count);
                ShowPieceSpacing();
            }
            else
            {
                if (!count) { PathV.SetByCursor(false); }
                PathV.SetByCount(count);
                ShowSpacing();
            }
            SayShown();
        }

        public void PickCursorMode()
        {
            // Cursor mode exists only for non-piece paths.
            if (!CountOffered || PieceSpacing) { return; }
            PathV.SetByCursor(true);
            ShowSpacing();
            SayShown();
        }

        /// <summary>
        /// Cursor mode counts only on a Path and only for path values; a cursor flag left on PathV
        /// elsewhere reads as false.
        /// </summary>
        public bool ByCursor { get { return CountOffered && !PieceSpacing && PathV.ByCursor; } }

        public bool TypeCount(string text)
        {
            int n;
            // Two plants is the least a count can hold, the same floor StepCountN keeps.
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 2)
            {
                SayShown();
                return false;
            }
            if (PieceSpacing) { PieceV.SetCountN(n); } else { PathV.SetCountN(n); }
            SayShown();
            return true;
        }

        public void StepCountN(int dir)
        {
            // Only the sign of dir is used, and 2 is the floor: a count of 2 stepped by −3 stays
            // 2.
            int n = Math.Max(2, CountN + Math.Sign(dir));
            if (PieceSpacing) { PieceV.SetCountN(n); } else { PathV.SetCountN(n); }
            SayShown();
        }

        public string SpacingBoxWords
        {
            get
            {
                // By count the box shows the whole number; otherwise the spacing is said in the
                // drawing's unit.
                if (ByCount) { return CountN.ToString(CultureInfo.InvariantCulture); }
                return PlacingWords.SpacingBox(PieceSpacing ? PieceV.SpacingMm : PathV.SpacingMm, Unit);
            }
        }

        /// <summary>
        /// Tests the way by name ignoring case, where ByCursor uses CountOffered; on the Path way
        /// both give the same answer.
        /// </summary>
        public bool CursorMode
        {
            get { return !PieceSpacing && PathV.ByCursor && string.Equals(WayId, "path", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The caption follows the same count or spacing split as the box.
        /// </summary>
        public string SpacingCaptionWords
        {
            get { return ByCount ? CountCaption : PlacingWords.SpacingCaption(Unit, CursorMode); }
        }

        public string SpacingCaptionTip
        {
            get
            {
                return ByCount
                    ? "Count: type how many, and the spacing follows the length (Fit Ends: both ends taken, L ÷ (n − 1))."
                    : PlacingWords.SpacingCaptionTip(Unit, CursorMode);
            }
        }

        /// <summary>A typed spacing: a length in the drawing's unit or with its own unit.</summary>
        private bool ParseSpacing(string text, out double mm)
        {
            // The length parser is tried first. For inches or feet, MadeUnits is tried next, and a
            // NaN result counts as a failure.
            string why;
            if (FurnitureShapes.ParseLength(text, Unit, out mm, out why)) { return true; }
            string unit = (Unit ?? "").Trim().ToLowerInvariant();
            if ((unit == "in" || unit == "ft") && MadeUnits.Parse(text, unit, out mm)) { return !double.IsNaN(mm); }
            return false;
        }

        /// <summary>
        /// Stored only; the ribbon reads it through the point's angle words and PickFollowCursor.
        /// </summary>
        public void SetPointLive(double ucsDeg) { PointLiveDeg = ucsDeg; }

        /// <summary>
        /// Whether the point's angle is the "follow the cursor" value, as FromPoint decides from
        /// the stored angle.
        /// </summary>
        public bool PointFollowing { get { return FromPoint.Following(PlaceV.AngleDeg); } }

        public void PickFollowCursor(bool follow)
        {
            // FromPoint.Toggled works out the new angle from the follow flag and the live cursor
            // angle.
            PlaceV.SetAngle(FromPoint.Toggled(follow, PointLiveDeg));
            SayShown();
        }

        public string CountCaption
        {
            get
            {
                // The caption comes from whichever spacing is in use, with its heard flag.
                bool heard = PieceSpacing ? PieceV.Heard : PathV.Heard;
                return PlacingTab.CountCaption(PieceSpacing ? PieceV.SpacingMm : PathV.SpacingMm, Unit, heard);
            }
        }

        public void SetClear(string words)
        {
            // Blank text becomes null and anything else is trimmed. An unchanged value sends no
            // refresh.
            words = string.IsNullOrWhiteSpace(words) ? null : words.Trim();
            if (words == ClearWords) { return; }
            ClearWords = words;
            SayShown();
        }

        /// <summary>
        /// The act's words, live flag and tip are read straight off the button, so they always
        /// match what it shows; content that is not text reads as "".
        /// </summary>
        public string ActWords { get { return ActBtn.Content as string ?? ""; } }
        public bool ActLive { get { return ActBtn.IsEnabled; } }
        public string ActTip { get { return ActBtn.ToolTip as string ?? ""; } }
        public string PlaceHintNow { get { return PlaceHint(); } }

        public string UsualWords
        {
            get
            {
                // The usual spacing is not offered by count, in cursor mode or when no runs are
                // kept.
                if (ByCount || CursorMode || Usual == null) { return ""; }
                return Usual.Words(Unit);
            }
        }

        /// <summary>
        /// The stepper's caption comes from PlacingWords in the drawing's unit.
        /// </summary>
        public string StepperCaption { get { return PlacingWords.Apart(Unit); } }

        public void PressAct() { Ask(KwAct); }

        /// <summary>
        /// Wider spacing means fewer plants, so + on the spacing steps the count down: dir +1 gives
        /// −1.
        /// </summary>
        public static int SpacingStepCount(int dir) { return -Math.Sign(dir); }

        public void StepPath(int dir)
        {
            Step(dir, false);
            SayShown();
        }

        /// <summary>
        /// The fill steps only with a typed close, because the other closes work out their own
        /// spacing. The result snaps to the step grid and never goes below one step: if StepMm
        /// gives 50, then 437 + 50 = 487 rounds to 500, and 50 − 50 = 0 becomes 50.
        /// </summary>
        private void Step(int dir, bool fill)
        {
            if (fill)
            {
                if (FillV.Close != FillClose.Typed) { return; }
                double mm = FillV.SpacingMm;
                double step = PlacingWords.StepMm(mm);
                FillV.SetSpacing(Math.Max(step, Math.Round((mm + dir * step) / step) * step));
            }
            else if (PathV.Even && PathV.Heard && !PathV.ByCursor)
            {
                // An even path whose spacing was heard steps its count instead of its spacing.
                PathV.StepCount(SpacingStepCount(dir));
            }
            else
            {
                // The empty source marks the spacing as set by hand rather than taken from a named
                // offer.
                double mm = PathV.SpacingMm;
                double step = PlacingWords.StepMm(mm);
                PathV.SetSpacing(Math.Max(step, Math.Round((mm + dir * step) / step) * step), "");
            }
            // After stepping, the ribbon is refreshed and focus goes back to the drawing.
            ShowSpacing();
            DrawingFocus();
        }

        public bool TypePathSpacing(string text)
        {
            double mm;
            // Zero, negative and unreadable lengths fail with a refresh; a typed spacing carries
            // no offer name.
            if (!ParseSpacing(text, out mm) || !(mm > 0)) { SayShown(); return false; }
            PathV.SetSpacing(mm, "");
            ShowSpacing();
            return true;
        }

        /// <summary>
        /// The offer's name becomes the spacing's source.
        /// </summary>
        public void PickOffer(SpacingOffer offer)
        {
            if (offer == null) { return; }
            PathV.SetSpacing(offer.Mm, offer.Name);
            ShowSpacing();
        }

        public void PickEnds(RunEnds e)
        {
            // The ends are stored, the Even flag is mirrored to the tool window (with any throw
            // ignored), and the choice is remembered for the next path.
            PathV.SetEnds(e);
            try { SpacingToolWindow.EvenSetting = PathV.Even; } catch { }
            RememberEnds(PathV.Ends);
            SayShown();
        }

        /// <summary>
        /// Sets the sides on the path values only; pieces use PickStandSides or PickPieceSides.
        /// </summary>
        public void PickSides(RunSides s)
        {
            PathV.SetSides(s);
            SayShown();
        }

        public bool TypeLength(string text, bool zeroOk, Action<double> set)
        {
            double mm;
            // Shared by the length boxes: negatives always fail, and zero passes only when zeroOk
            // is true. A good value goes to the given setter.
            if (!ParseSpacing(text, out mm) || mm < 0 || (!zeroOk && !(mm > 0))) { SayShown(); return false; }
            set(mm);
            SayShown();
            return true;
        }

        /// <summary>
        /// Sets the rows directly, without the stagger handling that PickStandRows does.
        /// </summary>
        public void PickRows(int n)
        {
            PathV.SetRows(n);
            SayShown();
        }

        public void PickRowsStaggered(bool on)
        {
            PathV.SetRowsStaggered(on);
            SayShown();
        }

        /// <summary>
        /// Changes the rhythm only; the repeat text stays as it was.
        /// </summary>
        public void PickRhythm(RunRhythm r)
        {
            PathV.SetRhythm(r);
            SayShown();
        }

        public void TypeRepeat(string text)
        {
            // Every Nth keeps its previous N when the text is not a whole number of at least 2.
            // Pattern takes the raw text. Any other rhythm ignores the box. The ribbon is
            // refreshed in every case.
            if (PathV.Rhythm == RunRhythm.EveryNth)
            {
                int n;
                if (int.TryParse((text ?? "").Trim(), out n) && n >= 2) { PathV.SetEveryN(n); }
            }
            else if (PathV.Rhythm == RunRhythm.Pattern)
            {
                PathV.SetPattern(text);
            }
            SayShown();
        }

        /// <summary>
        /// Every Nth shows N; any other rhythm shows the pattern text.
        /// </summary>
        public string RepeatWords { get { return RepeatText(); } }

        /// <summary>
        /// A null plant stores "", which leaves the letter unset.
        /// </summary>
        public void PickLetter(int letter, PlacingType t)
        {
            PathV.SetLetter(letter, t != null ? t.Key : "");
            SayShown();
        }

        /// <summary>
        /// Stores where the rhythm counts from; PathLiveLine reports while that plant is still
        /// awaited.
        /// </summary>
        public void PickCountFrom(RunCountFrom c)
        {
            PathV.SetCountFrom(c);
            SayShown();
        }

        /// <summary>
        /// Built from the path's rule each time, so it always matches the stored pattern.
        /// </summary>
        public List<int> LettersUsed { get { return System.Linq.Enumerable.ToList(PathV.ToRule().OtherLetters()); } }

        /// <summary>
        /// Any kept type but a road can fill a letter.
        /// </summary>
        public List<PlacingType> LetterChoices
        {
            get { return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_types, x => x != null && !PlacingRoads.IsRoad(x))); }
        }

        // ---- the Place way --------------------------------------------------------------

        public void PickWhere(PlaceWhere w)
        {
            // The where is stored first. When it changed during a running Place way, the Place way
            // is asked for again so the drawing starts over with the new where.
            bool changed = PlaceV.Where != w;
            PlaceV.SetWhere(w);
            SayShown();
            if (changed && Running && WayId == "place")
            {
                PendingWay = "place";
                PendingWayType = null;
                Ask(KwWay);
            }
        }

        /// <summary>
        /// Whether the picked dots are removed once their spots are filled.
        /// </summary>
        public void PickDots(bool remove)
        {
            PlaceV.SetRemoveDots(remove);
            SayShown();
        }

        public bool FromPointNow
        {
            get
            {
                // True only on the Place way from a point. The last test is false only for a light
                // placed at the trees.
                if (!string.Equals(WayId, "place", StringComparison.OrdinalIgnoreCase) || PlaceV.Where != PlaceWhere.FromPoint) { return false; }
                return !IsPiece || !IsLight || !PieceV.AtTrees;
            }
        }

        /// <summary>Where a piece goes: 0 by click, 1 from a point, 2 at the trees.</summary>
        public void PickPieceWhere(int cell)
        {
            // Cells: 0 by click, 1 from a point, 2 at the trees. For a light, 2 means at the
            // trees. For a tree-hosted piece that is not a light, 2 means round the trees. Both
            // still place by click. For any other type, 2 is plain Click.
            bool light = IsPiece && IsLight;
            bool atTrees = light && cell == 2;
            bool grille = IsPiece && !IsLight && Type.Piece.TreeHosted;
            bool round = grille && cell == 2;
            PlaceWhere where = cell == 1 ? PlaceWhere.FromPoint : PlaceWhere.Click;
            // A change counts when the from-point state flips or either tree flag flips. Only then
            // is a running Place way restarted.
            bool changed = (PlaceV.Where == PlaceWhere.FromPoint) != (where == PlaceWhere.FromPoint)
                || (light && PieceV.AtTrees != atTrees)
                || (grille && PieceV.RoundTrees != round);
            if (light) { PieceV.SetAtTrees(atTrees); }
            if (grille) { PieceV.SetRoundTrees(round); }
            PlaceV.SetWhere(where);
            SayShown();
            if (changed && Running && WayId == "place")
            {
                PendingWay = "place";
                PendingWayType = null;
                Ask(KwWay);
            }
        }

        public int PieceWhereCell
        {
            get
            {
                // Lights map their tree flag and where to a cell; other pieces map the where and,
                // for tree-hosted pieces, round-the-trees.
                if (IsPiece && IsLight) { return PlacingTab.FitWhereCell(PieceV.AtTrees, PlaceV.Where); }
                return PlacingTab.PieceWhereCell(PlaceV.Where, IsGrille && PieceV.RoundTrees);
            }
        }

        /// <summary>
        /// A tree-hosted piece that is not a light; the same test as the grille flag in
        /// PickPieceWhere.
        /// </summary>
        public bool IsGrille { get { return IsPiece && !IsLight && Type.Piece.TreeHosted; } }

        /// <summary>
        /// Round the trees applies only on the Place way.
        /// </summary>
        public bool RoundTreesNow
        {
            get { return IsGrille && PieceV.RoundTrees && string.Equals(WayId, "place", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Facing choices need a non-light piece with a front, and are off while it is centred
        /// round trees.
        /// </summary>
        public bool FacesLive { get { return IsPiece && !IsLight && Type.Piece.HasFront && !RoundTreesNow; } }
        /// <summary>
        /// The facing choice's cell is the integer of the PieceFaces value.
        /// </summary>
        public int FacesCell { get { return (int)PieceV.Faces; } }

        public void PickPieceFaces(int i)
        {
            // Only cells 0 to 2 are taken, and only while facing applies.
            if (!FacesLive || i < 0 || i > 2) { return; }
            PieceV.SetFaces((PieceFaces)i);
            SayShown();
        }

        /// <summary>
        /// The Turn Each setting is stored per item and per kind.
        /// </summary>
        private string TurnEachKind { get { return Type != null ? PlacingKinds.Of(Type) : ""; } }

        public bool TurnEachNow
        {
            get
            {
                // Read again only when the item id changes; PickTurnEach writes into the same
                // cache.
                string item = Type == null ? "" : (Type.ItemId ?? "");
                if (!string.Equals(item, _turnEachFor, StringComparison.Ordinal))
                {
                    _turnEach = TurnEachRead(item, TurnEachKind);
                    _turnEachFor = item;
                }
                return _turnEach;
            }
        }

        public bool TurnEachLive
        {
            get
            {
                // Never shown with no type, off the Place way or from a point. A plant needs click
                // placing. A light needs to be off the trees with a beam that turns. Other pieces
                // need Click the Way facing.
                if (Type == null || !string.Equals(WayId, "place", StringComparison.OrdinalIgnoreCase) || FromPointNow) { return false; }
                if (!IsPiece)
                {
                    return string.Equals(TurnEachKind, "plant", StringComparison.OrdinalIgnoreCase) && PlaceV.Where == PlaceWhere.Click;
                }
                if (IsLight) { return !PieceV.AtTrees && PlaceTurn.LightTurns(Type.Piece.BeamDeg); }
                return FacesLive && PieceV.Faces == PieceFaces.ClickTheWay;
            }
        }

        public void PickTurnEach(bool on)
        {
            // TurnEachNow is read first, so the cache belongs to the current item before it is
            // overwritten. The setting is written only when it changed.
            if (Type == null) { return; }
            bool was = TurnEachNow;
            _turnEach = on;
            if (was != on) { TurnEachWrite(Type.ItemId, on); }
            SayShown();
        }

        /// <summary>
        /// A set-back of zero is allowed.
        /// </summary>
        public bool TypePieceSetBack(string text)
        {
            return TypeLength(text, true, v => PieceV.SetSetBack(v));
        }

        /// <summary>
        /// The set-back box shows a length in the drawing's unit, and its words come from
        /// NearestEdge.
        /// </summary>
        public string PieceSetBackBoxWords { get { return FurnitureShapes.Show(PieceV.SetBackMm, Unit); } }
        public string PieceSetBackWords { get { return NearestEdge.SetBackWords(PieceV.SetBackMm, Unit); } }
        /// <summary>
        /// The set-back applies only with Nearest Edge facing.
        /// </summary>
        public bool PieceSetBackLive { get { return FacesLive && PieceV.Faces == PieceFaces.NearestEdge; } }

        /// <summary>
        /// Zero is allowed, so a piece can stand on the point itself.
        /// </summary>
        public bool TypePointDistance(string text)
        {
            return TypeLength(text, true, v => PlaceV.SetDistance(v));
        }

        public bool TypePointAngle(string text)
        {
            double deg;
            // An angle FromPoint cannot read fails with a refresh, and the stored angle stays.
            if (!FromPoint.ParseAngle(text, out deg)) { SayShown(); return false; }
            PlaceV.SetAngle(deg);
            SayShown();
            return true;
        }

        /// <summary>
        /// The point's distance is shown in the drawing's unit; its angle box words also take the
        /// live cursor angle.
        /// </summary>
        public string PointDistanceWords { get { return FurnitureShapes.Show(PlaceV.DistanceMm, Unit); } }
        public string PointAngleWords { get { return FromPoint.AngleBoxWords(PlaceV.AngleDeg, PointLiveDeg); } }

        public void PickPointMeasure(PointMeasure m)
        {
            PlaceV.SetMeasure(m);
            SayShown();
        }

        public void PickPointBase(bool follows)
        {
            PlaceV.SetBaseFollows(follows);
            SayShown();
        }

        /// <summary>
        /// Point facing needs a piece with a front, as FacingLive does.
        /// </summary>
        public bool PointFacingLive { get { return IsPiece && Type.Piece.HasFront; } }

        public void PickPointFacing(PointFacing f)
        {
            if (!PointFacingLive) { return; }
            PlaceV.SetFacing(f);
            SayShown();
        }

        public string PanelAnswer(string panel)
        {
            // Hedge values go only to the Hedge way, piece values only to pieces or the Edge way,
            // and the count only to a hedge with a reported length, so PlacingTab never sees a bag
            // from another way.
            string kind = PlacingKinds.Of(Type);
            bool piece = IsPiece || WayId == "edge";
            return PlacingTab.Answer(panel, kind, WayId, PathV, PlaceV, FillV, ClumpV,
                WayId == "hedge" ? HedgeV : null, piece ? PieceV : null, RoadChoice, Type, Unit,
                new Func<int, string>(LetterCode), WayId == "hedge" && HedgeLengthMm > 0 ? Count : 0);
        }

        // ---- the Fill way's values ------------------------------------------------------

        public void PickFillPick(FillPick p)
        {
            // Stores how the fill picks; the ribbon rereads it through the refresh.
            FillV.SetPick(p);
            SayShown();
        }

        public bool TypeFillGap(string text)
        {
            double mm; string why;
            // !(mm >= 0) rejects negatives and NaN; a zero gap is allowed.
            if (!FurnitureShapes.ParseLength(text, Unit, out mm, out why) || !(mm >= 0))
            { SayShown(); return false; }
            FillV.SetGap(mm);
            SayShown();
            return true;
        }

        /// <summary>
        /// "—" until the run reports leftovers.
        /// </summary>
        public string LeftOutWords { get { return _leftOutText ?? "—"; } }
        /// <summary>
        /// A plants-drawn hatch row can be shown as in the area only before any leftovers are
        /// reported.
        /// </summary>
        public bool DrawsAsInTheArea { get { return DrawsAsHere && _leftOutText == null; } }

        public void PickDrawsAs(bool plants)
        {
            // Plants can be picked only from an area-kind road type, and area only from a row now
            // drawn as plants. Any other click only refreshes.
            if (plants && IsRoad && PlacingKinds.Of(Type) == "area") { DrawAsPlants(); }
            else if (!plants && DrawsAsHere) { DrawAsArea(); }
            SayShown();
        }

        public void PickFillGrid(FillGrid g)
        {
            // The lattice is mirrored to the tool window. A Card close recomputes the spacing for
            // the new grid. A spacing that was not heard follows the new opening.
            FillV.SetGrid(g);
            try { SpacingToolWindow.LatticeSetting = FillV.Lattice; } catch { }
            if (FillV.Close == FillClose.Card) { FillV.SetSpacing(FillOpening(Type, FillV)); }
            else if (!FillV.Heard) { FillV.Follow(FillOpening(Type, FillV)); }
            ShowSpacing();
            SayShown();
        }

        /// <summary>
        /// Steps the fill spacing; Step itself returns early unless the close is Typed.
        /// </summary>
        public void StepFill(int dir)
        {
            Step(dir, true);
            SayShown();
        }

        public bool TypeFillSpacing(string text)
        {
            double mm; string why;
            // Typing is accepted only with a Typed close, and only for a length above nought.
            if (FillV.Close != FillClose.Typed || !FurnitureShapes.ParseLength(text, Unit, out mm, out why) || !(mm > 0))
            { SayShown(); return false; }
            FillV.SetSpacing(mm);
            ShowSpacing();
            return true;
        }

        /// <summary>
        /// The touching flag is mirrored like PickClose does, and a spacing that was not heard
        /// follows the new opening.
        /// </summary>
        public void PickCanopies(bool touching)
        {
            FillV.SetTouching(touching);
            try { SpacingToolWindow.TouchSetting = FillV.Touching; } catch { }
            if (!FillV.Heard) { FillV.Follow(FillOpening(Type, FillV)); }
            SayShown();
        }

        public bool TypeSetBack(string text)
        {
            double mm; string why;
            if (!FurnitureShapes.ParseLength(text, Unit, out mm, out why) || !(mm >= 0))
            { SayShown(); return false; }
            // Retyping the same set-back, within 1e-6 mm, makes no call to FillV.
            if (Math.Abs(mm - FillV.SetBackMm) > 1e-6) { FillV.SetSetBack(mm); }
            SayShown();
            return true;
        }

        public void ResetSetBack()
        {
            // FillValues is handed −1.0. SetBackWords and EdgeGapWords afterwards read its
            // SetBackTyped flag.
            FillV.SetSetBack(-1.0);
            SayShown();
        }

        /// <summary>
        /// Marks a typed set-back after the unit.
        /// </summary>
        public string SetBackWords { get { return FillV.SetBackTyped ? Unit + " · typed" : Unit; } }

        /// <summary>
        /// Stores the fill's row choice; the ribbon rereads it through the refresh.
        /// </summary>
        public void PickFillRows(FillRows r)
        {
            FillV.SetRows(r);
            SayShown();
        }

        public string DensityWords
        {
            get
            {
                var t = Type;
                // Without a density the fill works at the spread, and DensityWarns flags it.
                if (t == null || !(t.DensityPerM2 > 0)) { return "None: at the spread"; }
                return PlantDensity.Fmt(t.DensityPerM2) + " /m²";
            }
        }

        /// <summary>
        /// Warns when there is no type or no density on its card.
        /// </summary>
        public bool DensityWarns { get { return Type == null || !(Type.DensityPerM2 > 0); } }

        public List<MixLine> MixLines
        {
            get
            {
                // One line per share. First marks the share at index 0. Lockable needs three or
                // more shares and Alone means one or none. The name falls back to the key when the
                // type is not kept.
                var lines = new List<MixLine>();
                int n = FillV.Mix.Count;
                foreach (MixShare m in FillV.Mix)
                {
                    var t = TypeOf(m.Id);
                    lines.Add(new MixLine { Key = m.Id, Code = CodeOf(m.Id), Name = t != null ? t.Title : m.Id,
                        Share = m.Share, Locked = m.Locked, First = n > 0 && FillV.Mix[0].Id == m.Id,
                        Lockable = n >= 3, Alone = n <= 1 });
                }
                return lines;
            }
        }

        public List<PlacingType> MixChoices
        {
            get
            {
                // A plant can join the mix when it is not in it already, is not the current type,
                // is not a road, is of plant kind, and has no domain or the soft domain.
                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_types, x =>
                    !System.Linq.Enumerable.Any(FillV.Mix, m => m.Id == x.Key)
                    && (Type == null || !x.SameAs(Type))
                    && !PlacingRoads.IsRoad(x) && PlacingKinds.Of(x) == "plant"
                    && (string.IsNullOrEmpty(x.Domain) || string.Equals(x.Domain, "soft", StringComparison.OrdinalIgnoreCase))));
            }
        }

        public void StepShare(string key, int dir)
        {
            // Each step moves the share by 5 in dir's direction: a share of 30 stepped by −2 asks
            // for 25. FillV decides what is kept.
            FillV.SetShare(key, Share(key) + 5 * Math.Sign(dir));
            SayShown();
        }

        public bool TypeShare(string key, string text)
        {
            int n;
            // A percent sign is stripped, so "40%" reads 40. The share is set only when it differs
            // from the current one.
            if (!int.TryParse((text ?? "").Replace("%", "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                SayShown();
                return false;
            }
            if (n != Share(key)) { FillV.SetShare(key, n); }
            SayShown();
            return true;
        }

        public void ToggleShareLock(string key)
        {
            // An unknown key does nothing; otherwise the lock flag is flipped.
            var m = System.Linq.Enumerable.FirstOrDefault(FillV.Mix, x => x.Id == key);
            if (m == null) { return; }
            FillV.SetLocked(key, !m.Locked);
            SayShown();
        }

        /// <summary>
        /// The title is redone because the mix count and codes changed.
        /// </summary>
        public void DropFromMix(string key)
        {
            FillV.RemoveFromMix(key);
            MixTitle();
            SayShown();
        }

        /// <summary>
        /// Adds the plant's key and redoes the title for the new count and codes.
        /// </summary>
        public void AddToMix(PlacingType t)
        {
            if (t == null) { return; }
            FillV.AddToMix(t.Key);
            MixTitle();
            SayShown();
        }

        public void PickSpread(int i)
        {
            // An index outside FillEngine.Spreads is ignored.
            if (i < 0 || i >= FillEngine.Spreads.Length) { return; }
            FillV.SetSpread(FillEngine.Spreads[i]);
            SayShown();
        }

        public bool TypeSeed(string text)
        {
            int n;
            // Any whole number is taken as the seed, negatives included.
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                SayShown();
                return false;
            }
            FillV.SetSeed(n);
            SayShown();
            return true;
        }

        /// <summary>
        /// "—" until the water line is reported.
        /// </summary>
        public string WaterWords { get { return _waterText ?? "—"; } }
        public bool WaterAmber { get { return _waterAmber; } }

        // ---- the Clump way's values -----------------------------------------------------

        /// <summary>The clump count's tile: 3, 5, 7 or Other.</summary>
        public int ClumpWhich
        {
            get
            {
                // The Other flag wins. Otherwise 3, 5 and 7 map to tiles 0, 1 and 2, and any other
                // count shows Other.
                if (_clumpOther) { return 3; }
                switch (ClumpV.Count)
                {
                    case 3: return 0;
                    case 5: return 1;
                    case 7: return 2;
                    default: return 3;
                }
            }
        }

        public void PickClumpCount(int which)
        {
            // An index of 3 or more only marks Other and keeps the count, which the typed box then
            // sets. A negative index clears Other and sets nothing.
            _clumpOther = which >= 3;
            if (which >= 0 && which < 3) { ClumpV.SetCount(new[] { 3, 5, 7 }[which]); }
            SayShown();
        }

        public bool TypeClumpCount(string text)
        {
            int n;
            // Any count above nought is taken.
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n <= 0)
            {
                SayShown();
                return false;
            }
            ClumpV.SetCount(n);
            SayShown();
            return true;
        }

        /// <summary>
        /// An index outside FillEngine.ClumpShapes is ignored.
        /// </summary>
        public void PickClumpShape(int i)
        {
            if (i < 0 || i >= FillEngine.ClumpShapes.Length) { return; }
            ClumpV.SetShape(FillEngine.ClumpShapes[i]);
            SayShown();
        }

        public List<ClumpLine> ClumpLines
        {
            get
            {
                // The first part leads the clump. The name falls back to the key when the type is
                // not kept.
                var lines = new List<ClumpLine>();
                for (int i = 0; i < ClumpV.Parts.Count; i++)
                {
                    var part = ClumpV.Parts[i];
                    var t = TypeOf(part.Key);
                    lines.Add(new ClumpLine { Key = part.Key, Code = CodeOf(part.Key),
                        Name = t != null ? t.Title : part.Key, Count = part.Count, First = i == 0 });
                }
                return lines;
            }
        }

        public void AddToClump(PlacingType t)
        {
            // The current type's key is passed as the clump's leader, so there is nothing to add
            // to without a type.
            if (t == null || Type == null) { return; }
            ClumpV.AddPart(Type.Key, t.Key);
            SayShown();
        }

        /// <summary>
        /// Removes the part; ClumpV handles an unknown key.
        /// </summary>
        public void DropFromClump(string key)
        {
            ClumpV.RemovePart(key);
            SayShown();
        }

        public void StepClumpPart(string key, int dir)
        {
            // An unknown key does nothing. Otherwise the part moves by one; ClumpV decides the
            // floor.
            var part = System.Linq.Enumerable.FirstOrDefault(ClumpV.Parts, x => x.Key == key);
            if (part == null) { return; }
            ClumpV.SetPartCount(key, part.Count + Math.Sign(dir));
            SayShown();
        }

        /// <summary>
        /// A part's count must be above nought.
        /// </summary>
        public bool TypeClumpPart(string key, string text)
        {
            int n;
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n <= 0)
            {
                SayShown();
                return false;
            }
            ClumpV.SetPartCount(key, n);
            SayShown();
            return true;
        }

        /// <summary>
        /// An index outside ClumpArrange.All is ignored.
        /// </summary>
        public void PickClumpArrange(int i)
        {
            if (i < 0 || i >= ClumpArrange.All.Length) { return; }
            ClumpV.SetArrange(ClumpArrange.All[i]);
            SayShown();
        }

        public event Action<string> PlantsAsked;
        /// <summary>Ask the list for plants.</summary>
        public void AskPlants(string forWhat)
        {
            // With no handler the request goes nowhere. AskLetter uses this with the letter's
            // asking string.
            if (PlantsAsked != null) { PlantsAsked(forWhat); }
        }

        /// <summary>Spacing's − and +: step by the tidy step.</summary>
        public void StepClump(int dir)
        {
            // Down never goes below one step; up just snaps to the grid. If StepMm gives 100, then
            // 600 becomes 500 or 700.
            double mm = ClumpV.SpacingMm;
            double step = PlacingWords.StepMm(mm);
            ClumpV.SetSpacing(dir < 0 ? Math.Max(step, Math.Round((mm - step) / step) * step)
                : Math.Round((mm + step) / step) * step);
            SayShown();
        }

        /// <summary>A typed spacing: a number in the drawing's unit or a measure like 500mm.</summary>
        public bool TypeClumpSpacing(string text)
        {
            // A clump spacing must be a length above nought.
            double mm; string why;
            if (!FurnitureShapes.ParseLength(text, Unit, out mm, out why) || !(mm > 0))
            { SayShown(); return false; }
            ClumpV.SetSpacing(mm);
            SayShown();
            return true;
        }

        /// <summary>The chosen type's spread as drawn; with no spread, the card's reason.</summary>
        public string DrawnAtWords
        {
            // The spread is said in the drawing's unit. Without one, the card's own reason is
            // used, then the default words.
            get
            {
                var t = Type;
                if (t == null) { return "—"; }
                if (!(t.SpreadM > 0)) { return t.SpreadWhy
                    ?? "As the symbol is drawn: no mature spread on the card."; }
                return MadeUnits.SaidIn(t.SpreadM * 1000.0, Unit) + " across · its full spread";
            }
        }

        /// <summary>Per Metre's answer: a number greater than nought.</summary>
        public bool TypePerMetre(string text)
        {
            // A comma is read as a decimal point, and only values above nought are taken.
            double d;
            if (!double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d) || !(d > 0))
            { SayShown(); return false; }
            HedgeV.SetPerMetre(d);
            SayShown();
            return true;
        }

        /// <summary>The hedge's rows: one or two.</summary>
        public void PickHedgeRows(int rows)
        {
            // Anything from 2 up means two rows; anything else means one.
            HedgeV.SetRows(rows >= 2 ? 2 : 1);
            SayShown();
        }

        /// <summary>Between the rows: a measure greater than nought.</summary>
        public bool TypeHedgeGap(string text)
        {
            // The gap between rows must be above nought.
            double mm; string why;
            if (!FurnitureShapes.ParseLength(text, Unit, out mm, out why) || !(mm > 0))
            { SayShown(); return false; }
            HedgeV.SetRowGap(mm);
            SayShown();
            return true;
        }
        /// <summary>
        /// Turns the wall on or off without touching the rows.
        /// </summary>
        public void PickHedgeWall(bool wall)
        {
            HedgeV.SetAgainstWall(wall);
            SayShown();
        }
        /// <summary>
        /// The band's live words and the no-spread warning are read from the same spread test.
        /// </summary>
        public string BandWordsNow { get { return BandWords(); } }
        public bool BandWarns { get { return SpreadMmOf(Type) <= 0; } }

        // ---- the Piece way's Fit values ------------------------

        public bool PieceIsLight { get { return IsLight; } }
        /// <summary>
        /// The light and piece tests are exposed to the ribbon as they are.
        /// </summary>
        public bool HasPiece { get { return IsPiece; } }
        /// <summary>Fit at the trees or by click.</summary>
        public void PickFitWhere(bool atTrees)
        {
            // At the trees is cell 2 and by click is cell 0 of the piece's where.
            PickPieceWhere(atTrees ? 2 : 0);
        }
        /// <summary>The trunk: a measure greater than nought.</summary>
        public bool TypeTrunk(string text)
        {
            // A trunk must be a length above nought.
            double mm; string why;
            if (!FurnitureShapes.ParseLength(text, Unit, out mm, out why) || !(mm > 0))
            { SayShown(); return false; }
            PieceV.SetTrunk(mm);
            SayShown();
            return true;
        }
        /// <summary>A piece's Start and End cell; To the Ends (3) takes the overlap's spacing and
        /// needs a pool.</summary>
        public void PickPieceEnds(int i)
        {
            var v = PieceV;
            // To the Ends needs a pool width, and without one the click does nothing. Choosing it
            // sets the spacing to the capped width at the current overlap; other cells keep the
            // spacing.
            if (i == 3 && !(PoolMm > 0)) { return; }
            v.SetEnds((StartEnd)i);
            if (i == 3) { v.SetSpacing(RunStations.Cap(PoolMm, v.OverlapPct), "To the Ends"); ShowPieceSpacing(); }
            else { RefreshPiecePills(); }
            SayShown();
        }

        /// <summary>Whether the facing applies; with no front the None cell says why.</summary>
        public bool FacingLive { get { return IsPiece && Type.Piece.HasFront; } }
        public string FacingNoneWord
        {
            // With a front the cell says "None". Otherwise the reason is shortened to fit the
            // brackets: a plant gives "None (a plant)" and a piece with no reason gives "None (No
            // front)".
            get { if (FacingLive) { return "None"; }
                string why = IsPiece ? Type.Piece.FrontWhy ?? "No front" : "A plant has no front";
                return "None (" + why.Replace(": no front", "").Replace("No beam", "no beam").Replace("A plant has no front", "a plant") + ")"; }
        }
        /// <summary>The facing clicked; off where there is no front.</summary>
        public void PickFacing(int i)
        {
            // Ignored where there is no front; the index is cast to Facing as it is.
            if (!FacingLive) { return; }
            PieceV.SetFacing((Facing)i);
            SayShown();
        }
        /// <summary>A fixed angle, in degrees.</summary>
        public bool TypeFixedDeg(string text)
        {
            // The degree sign and commas are stripped before an invariant parse.
            double d;
            if (!double.TryParse((text ?? "").Replace(',', '.').Replace("°", "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { SayShown(); return false; }
            PieceV.SetFixedDeg(d);
            SayShown();
            return true;
        }
        /// <summary>A typed overlap: a percentage between nought and 90. To the Ends takes the
        /// overlap's spacing.</summary>
        public bool TypeOverlap(string text)
        {
            // The overlap must be 0 to 90 inclusive, and "25%" reads 25. To the Ends works out its
            // spacing again from the new overlap.
            double d;
            if (!double.TryParse((text ?? "").Replace(',', '.').Replace("%", "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d < 0 || d > 90) { SayShown(); return false; }
            var v = PieceV;
            v.SetOverlap(d);
            if (v.Ends == StartEnd.ToTheEnds) { v.SetSpacing(RunStations.Cap(PoolMm, v.OverlapPct), "To the Ends"); ShowPieceSpacing(); }
            else { RefreshPiecePills(); }
            SayShown();
            return true;
        }
        /// <summary>
        /// The wire choice is stored by casting the index to WireKind.
        /// </summary>
        public void PickWire(int i)
        {
            PieceV.SetWire((WireKind)i);
            SayShown();
        }
        /// <summary>
        /// Sets the piece's sides directly; PickStandSides chooses between piece and path.
        /// </summary>
        public void PickPieceSides(RunSides s)
        {
            PieceV.SetSides(s);
            SayShown();
        }
        /// <summary>
        /// The corners choice is stored by casting the index to Corners.
        /// </summary>
        public void PickCorners(int i)
        {
            PieceV.SetCorners((Corners)i);
            SayShown();
        }
        /// <summary>Outside the centre line: nought or a measure.</summary>
        public bool TypeOutside(string text)
        {
            // Zero is allowed and means on the centre line.
            double mm; string why;
            if (!FurnitureShapes.ParseLength(text, Unit, out mm, out why) || !(mm >= 0))
            { SayShown(); return false; }
            PieceV.SetOutside(mm);
            SayShown();
            return true;
        }

        /// <summary>− and +: step the piece's spacing by the tidy step.</summary>
        public void StepPiece(int dir)
        {
            // Snaps to the step grid with one step as the floor, the same as the path's step.
            var v = PieceV;
            double mm = v.SpacingMm;
            double step = PlacingWords.StepMm(mm);
            v.SetSpacing(Math.Max(step, Math.Round((mm + dir * step) / step) * step), "");
            ShowPieceSpacing();
            SayShown();
        }

        /// <summary>A typed spacing: a length in the drawing's unit or with its own unit ("500mm", "1.2m").</summary>
        public bool TypePieceSpacing(string text)
        {
            // Accepts the drawing's unit or the text's own unit, through ParseSpacing.
            double mm;
            if (!ParseSpacing(text, out mm) || !(mm > 0)) { SayShown(); return false; }
            PieceV.SetSpacing(mm, "");
            RefreshPiecePills();
            SayShown();
            return true;
        }

        /// <summary>The spacings offered for a piece: touching, overlap and to the ends where a
        /// pool gives a width, else the plant's offers.</summary>
        public List<PieceOffer> PieceOffers
        {
            get
            {
                // On is worked out at read time, so it tracks the current spacing. Take runs the
                // offer's action in PickPieceOffer.
                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(PieceOfferList(),
                    o => new PieceOffer { Text = o.Item1, On = PieceOfferOn(o), Take = o.Item3 }));
            }
        }

        /// <summary>One offer clicked.</summary>
        public void PickPieceOffer(PieceOffer o) { if (o == null || o.Take == null) { return; } o.Take(); ShowPieceSpacing(); SayShown(); }

        /// <summary>
        /// The hint is never null for the ribbon.
        /// </summary>
        public string PieceHintWords { get { return PieceHintLine() ?? ""; } }
        public string PieceFacingWords
        {
            get
            {
                // Lights: aimed at their tree, or by the turn and the Turn Each setting. Then
                // pieces round trees, then pieces without a front, then one line per facing
                // choice.
                if (!IsPiece) { return ""; }
                var f = Type.Piece;
                if (IsLight)
                {
                    return PieceV.AtTrees
                        ? (f.Aimed ? "Aimed at its tree" : f.FrontWhy)
                        : (!PlaceTurn.LightTurns(f.BeamDeg) ? f.FrontWhy
                            : (!TurnEachNow ? "One click each · aimed as the last one"
                                : "Aimed after each click · Enter keeps it"));
                }
                if (RoundTreesNow) { return "Centred on each tree, square to the nearest kerb"; }
                if (!f.HasFront) { return f.FrontWhy; }
                switch (PieceV.Faces)
                {
                    case PieceFaces.NearestEdge:
                        return "Faces the nearest edge within 3 m · Space turns it 90° · Tab flips it";
                    case PieceFaces.ClickTheWay:
                        return TurnEachNow ? "A second click turns it · Enter keeps it as drawn"
                            : "One click each (Turn Each is off) · Space turns it 90° · Tab flips it";
                    default: return "Space turns it 90° · Tab flips it";
                }
            }
        }
        public string PieceDrawnAsWords
        {
            get
            {
                if (!IsPiece) { return ""; }
                var f = Type.Piece;
                // A piece that keeps its name and has no span is drawn at its own size. Otherwise
                // its shelf block is used, with a 1.2 m span said as 1200 mm in the unit,
                // "across".
                if (f.KeepName && f.SpanM <= 0) { return "Its own shape, at its real size"; }
                return "Its shelf block" + (f.SpanM > 0 ? ", " + MadeUnits.SaidIn(f.SpanM * 1000.0, Unit) + " across" : "");
            }
        }
        public string ConeWords
        {
            get
            {
                // Only lights have a cone; a code without one gives its beam reason, or the
                // default words.
                if (!IsLight) { return ""; }
                return !Type.Piece.ConeOn ? (Type.Piece.BeamWhy ?? "No cone on this code.") : "Its cone is in the block.";
            }
        }
        /// <summary>
        /// "—" when the type has no layer.
        /// </summary>
        public string LayerWords { get { return Type != null && !string.IsNullOrEmpty(Type.Layer) ? Type.Layer : "—"; } }

        // ---- the Strip way's choice ------------------------------

        /// <summary>Along the line or adopt.</summary>
        public void PickStripRun(bool adopt)
        {
            // SayRoadAct changes the act words only for road types.
            _stripRun = adopt ? "adopt" : "line";
            SayRoadAct();
            SayShown();
        }

        /// <summary>A hard surface's variant or a strip's way; "" where there is none.</summary>
        public string RoadPickWords
        {
            get
            {
                // A hard surface shows its size or asks for a new variant. A strip shows its size
                // or says it comes one way. Anything else gives "".
                string kind = PlacingKinds.Of(Type);
                if (kind == "hard") { return !string.IsNullOrWhiteSpace(Type.Size) ? Type.Size.Trim() : "No variant yet: ＋ New Variant in Project Items makes one"; }
                if (kind == "strip") { return !string.IsNullOrWhiteSpace(Type.Size) ? Type.Size.Trim() : "Comes one way"; }
                return "";
            }
        }
        /// <summary>
        /// The same test that disables the act in SayRoadAct.
        /// </summary>
        public bool RoadPickWarns { get { return PlacingKinds.Of(Type) == "hard" && string.IsNullOrWhiteSpace(Type.Pick); } }

        /// <summary>
        /// The road hint comes from PlacingRoads with the strip's run choice.
        /// </summary>
        public string RoadHint
        {
            get { return PlacingRoads.Hint(Type, PlacingKinds.Of(Type), WayId, RoadChoice); }
        }
        /// <summary>An area's plants per m² from its card, or "None on the card".</summary>
        public string AreaDensityWords
        {
            get
            {
                // Says "None on the card" unless the card gives a density.
                if (Type == null || !(Type.DensityPerM2 > 0)) { return "None on the card"; }
                return PlantDensity.Fmt(Type.DensityPerM2) + " /m²";
            }
        }
        /// <summary>The strip's run choice; "" off a strip.</summary>
        public string RoadChoice { get { return PlacingKinds.Of(Type) == "strip" ? _stripRun : ""; } }
        /// <summary>
        /// Road types use the road act words and the hand-off to the drawing.
        /// </summary>
        private bool IsRoad { get { return PlacingRoads.IsRoad(Type); } }

        /// <summary>Draw As Plants: this row again, as plants.</summary>
        private void DrawAsPlants()
        {
            var t = Type;
            if (t == null) { return; }
            // The Draw As setting is written first. When it throws, the switch stops before any
            // asking.
            try { if (SetDrawAs != null) { SetDrawAs(t, "plants"); } }
            catch (Exception ex) { Fault.Note("WayPane — Draw As was not set", ex); return; }
            // A new type is built from the row's fields, marked as a hatch drawn as plants. It
            // goes out through KwType with no carried way.
            PendingType = new PlacingType { ItemId = t.ItemId, Name = t.Name, Size = t.Size, Code = t.Code,
                Placed = t.Placed, Domain = t.Domain, Shelf = t.Shelf, Picture = t.Picture,
                Photo = t.Photo, IsHatch = true, DrawAs = "plants" };
            PendingWayType = null;
            Ask(KwType);
        }

        /// <summary>A hatch row drawn as plants here, which can go back to an area.</summary>
        internal bool DrawsAsHere
        {
            get
            {
                var t = Type;
                // A hatch drawn as plants, with no piece, no set and no road.
                return t != null && t.IsHatch && t.Piece == null && !t.IsSet && string.IsNullOrEmpty(t.Road)
                    && string.Equals(t.DrawAs, "plants", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Draw As Area: this row again, as the planting hatch.</summary>
        private void DrawAsArea()
        {
            var t = Type;
            if (t == null) { return; }
            try { if (SetDrawAs != null) { SetDrawAs(t, "area"); } }
            catch (Exception ex) { Fault.Note("WayPane — Draw As was not set", ex); return; }
            // The same switch back to the planting hatch. The density is copied here too, so the
            // area keeps its plants per m².
            PendingType = new PlacingType { ItemId = t.ItemId, Name = t.Name, Size = t.Size,
                Code = t.Code, Placed = t.Placed, Domain = t.Domain, Shelf = t.Shelf,
                Picture = t.Picture, Photo = t.Photo, IsHatch = true, DrawAs = "area",
                DensityPerM2 = t.DensityPerM2 };
            PendingWayType = null;
            Ask(KwType);
        }

        /// <summary>The act is handed to the drawing.</summary>
        public void SetHandedOff(bool road = false)
        {
            // The run has left the window. Road drawing is set only for road types, so a plain
            // type never gets the Finish button below.
            Running = false;
            HandedOff = true;
            RoadDrawing = road && IsRoad;
            var kind = PlacingKinds.Of(Type);
            SetFoot(PlacingRoads.Handed(Type, kind, WayId, RoadChoice), false);
            SetReadout((Type != null ? Type.Title : "") + ": "
                + PlacingRoads.Hint(Type, kind, WayId, RoadChoice), false, null);
            // While a road is being drawn, the button ends it. For any other type SayRoadAct
            // returns at once and the button stays as it was.
            if (RoadDrawing)
            {
                ActBtn.Content = "Finish";
                ActBtn.IsEnabled = true;
                ActBtn.ToolTip = "Ends it here: what is drawn stays (Enter or Esc at the command line does the same).";
                SayShown();
            }
            else { SayRoadAct(); }
            Raise();
        }

        /// <summary>The drawing's live line while a strip, hedge or area is drawn.</summary>
        public void SayRoadLive(string line)
        {
            // Ignored unless a road is being drawn and the line has text.
            if (!RoadDrawing || string.IsNullOrEmpty(line)) { return; }
            SetReadout((Type != null ? Type.Title : "") + ": " + line, false, null);
            Raise();
        }

        /// <summary>Strip, hedge, tree row or area: the act's words.</summary>
        public void SayRoadAct()
        {
            // A hard surface needs a picked variant before the act is enabled.
            if (!IsRoad) { return; }
            ActBtn.Content = PlacingRoads.Act(Type, PlacingKinds.Of(Type), WayId, RoadChoice);
            ActBtn.IsEnabled = PlacingKinds.Of(Type) != "hard"
                || !string.IsNullOrWhiteSpace(Type.Pick);
            ActBtn.ToolTip = ActBtn.IsEnabled
                ? PlacingRoads.Hint(Type, PlacingKinds.Of(Type), WayId, RoadChoice)
                : "No variant yet: ＋ New Variant in Project Items makes one.";
            SayShown();
        }

        /// <summary>
        /// Built on first use and never replaced by OpenValues, so the place choices last across
        /// type changes.
        /// </summary>
        public PlaceValues PlaceV { get { return _placeV ?? (_placeV = new PlaceValues()); } }

        /// <summary>
        /// Null words show an empty button. The button is always enabled afterwards.
        /// </summary>
        public void SetAct(string words)
        {
            ActBtn.Content = words ?? "";
            ActBtn.IsEnabled = true;
            SayShown();
        }

        /// <summary>
        /// The kept list itself, not a copy, so callers see the pane's later merges.
        /// </summary>
        public IList<PlacingType> TypeList { get { return _types; } }

        // ---- the rhythm's letters -------------------------------------------------------

        public List<string> LetterNames()
        {
            // Entry 0 names the current type. Entries 1 to 3 name letters B to D, and an unset
            // letter shows its own letter, 'A' + letter.
            var names = new List<string> { LetterName(Type) };
            for (int letter = 1; letter <= 3; letter++)
            {
                string key = PathV.LetterKey(letter);
                names.Add(string.IsNullOrEmpty(key) ? ((char)('A' + letter)).ToString()
                    : LetterName(System.Linq.Enumerable.FirstOrDefault(_types, t => t.Key == key)));
            }
            return names;
        }

        /// <summary>
        /// No type names the first letter "A". Otherwise the code wins over the title.
        /// </summary>
        private static string LetterName(PlacingType t)
        {
            if (t == null) { return "A"; }
            return string.IsNullOrWhiteSpace(t.Code) ? t.Title : t.Code.Trim();
        }

        /// <summary>
        /// Letter 0 or less is the current type. An unset or unkept letter gives null.
        /// </summary>
        public PlacingType LetterType(int letter)
        {
            if (letter <= 0) { return Type; }
            string key = PathV.LetterKey(letter);
            if (string.IsNullOrEmpty(key)) { return null; }
            return System.Linq.Enumerable.FirstOrDefault(_types, t => t.Key == key);
        }

        /// <summary>The Start and End a path opens with: the last one kept, else Fit for a hedge
        /// and Half for the rest.</summary>
        internal static RunEnds OpeningEnds(PlacingType t)
        {
            try
            {
                // A stored value from 0 to 2 wins. Anything else, or a failed read, falls through.
                string kept = RememberWhere ? Db.GetSetting(EndsKey) : null;
                int n;
                if (!string.IsNullOrEmpty(kept) && int.TryParse(kept, out n) && n >= 0 && n <= 2) { return (RunEnds)n; }
            }
            catch (Exception ex) { Fault.Note("WayPane — the last Start and End was not read", ex); }
            // Without a stored choice, "hedge" in the name or size opens with Fit, so "Beech
            // hedge" gives Fit; everything else opens with Half.
            string words = ((t != null ? t.Name : "") + " " + (t != null ? t.Size : "")).ToLowerInvariant();
            return words.Contains("hedge") ? RunEnds.Fit : RunEnds.Half;
        }

        private static void RememberEnds(RunEnds e)
        {
            // Written only when the value changed, and a throw is noted.
            if (!RememberWhere) { return; }
            try { Db.SetSettingIfChanged(EndsKey, ((int)e).ToString(CultureInfo.InvariantCulture)); }
            catch (Exception ex) { Fault.Note("WayPane — the Start and End was not remembered", ex); }
        }

        /// <summary>
        /// The same rule as LetterName, but null gives "".
        /// </summary>
        internal static string ShortName(PlacingType t)
        {
            if (t == null) { return ""; }
            return string.IsNullOrWhiteSpace(t.Code) ? t.Title : t.Code.Trim();
        }

        /// <summary>
        /// Every Nth shows N; any other rhythm shows the pattern text.
        /// </summary>
        private string RepeatText()
        {
            return PathV.Rhythm == RunRhythm.EveryNth ? PathV.EveryN.ToString(CultureInfo.InvariantCulture) : PathV.Pattern;
        }

        internal string PlaceHint()
        {
            // The hint for each where; click placing is the default line.
            switch (PlaceV.Where)
            {
                case PlaceWhere.FromLine:
                    return "Click the line: the piece stands at the chainage, off the line on the cursor's side. Each click places one.";
                case PlaceWhere.AtPoints:
                    return "Pick the dots, circles or blocks (Similar takes every one like the first): each spot gets the type, one act.";
                case PlaceWhere.FromPoint:
                    return "From a Point: click the point, then move; each click places one. Point picks another.";
                default:
                    return "Each click places one. Finish or Esc ends the run: everything it placed is one Ctrl+Z.";
            }
        }

        // ---- building and asking --------------------------------------------------------

        private void BuildAct()
        {
            // The button does not take focus, so a click leaves the keyboard with the drawing.
            // ToolTipService keeps the tip showing when it is disabled, so the reason can still be
            // read.
            ActBtn = new Button { Content = "Place 0", MinWidth = 110, Focusable = false,
                Style = (Style)FindResource("HnPrimary"), VerticalAlignment = VerticalAlignment.Center };
            ActBtn.MaxWidth = 340;
            ToolTipService.SetShowOnDisabled(ActBtn, true);
            ActBtn.Click += Act_Click;
        }

        private void BuildReadout()
        {
            // The readout sits in a ScrollViewer inside a bordered box; ReadoutBox is the outer
            // element the host places.
            Readout = new TextBlock { FontSize = 11.5, LineHeight = 16, Foreground = Hn.Br(this, "HnInk"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 5, 8, 5) };
            ReadoutBox = new Border { Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Focusable = false, Content = Readout } };
        }

        public static void DrawingFocus()
        {
            // Any failure to focus the drawing is ignored.
            try { FocusDwg(); } catch { }
        }

        private static void FocusDwg()
        {
            // Kept in its own method, so a failure to load the AutoCAD assembly when this method
            // is compiled is raised inside DrawingFocus's try.
            Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
        }

        /// <summary>
        /// A throwing handler is noted with its keyword. Focus returns to the drawing in every
        /// case.
        /// </summary>
        private void Ask(string kw)
        {
            try { if (Asked != null) { Asked(kw); } }
            catch (Exception ex) { Fault.Note("WayPane — " + kw + " did not reach the prompt", ex); }
            DrawingFocus();
        }

        /// <summary>
        /// Asks the drawing side for the type's symbol.
        /// </summary>
        public void AskSymbol() { Ask(KwSymbol); }

        public void SetType(PlacingType t)
        {
            // A null on either side counts as a change, so even SetType(null) rebuilds the values.
            bool changed = t == null || Type == null || !t.SameAs(Type);
            Type = t;
            // A new type goes to the head of the kept list. An equal type that is a different
            // object is replaced by the new one, so the list holds the pane's current reference.
            if (t != null && !System.Linq.Enumerable.Any(_types, x => x.SameAs(t))) { _types.Insert(0, t); }
            var kept = t == null ? null : System.Linq.Enumerable.FirstOrDefault(_types, x => x.SameAs(t));
            if (kept != null && t != null && !ReferenceEquals(kept, t)) { _types[_types.IndexOf(kept)] = t; }
            // The title strip is always redrawn. The values are rebuilt only on a change. A type
            // without a symbol gets an amber foot.
            SayStrip();
            if (changed) { OpenValues(t); }
            if (t != null && t.NeedsSymbol) { SetFoot("Pick Its Symbol, Beside Its Name", true); }
            if (IsRoad) { SayRoadAct(); }
            Raise();
        }

        private void SayStrip()
        {
            var way = PlacingWays.Of(WayId);
            var t = Type;
            // Shows the way's glyph, its name and the type's title.
            TitleLine.Text = way.Glyph + "  " + way.Name + (t != null ? " · " + t.Title : "");
            TitleLine.ToolTip = TitleLine.Text;
            CodeLine.Text = t != null && !string.IsNullOrWhiteSpace(t.Code) ? t.Code.Trim() : "";
            if (WayId == "fill") { MixTitle(); }
        }

        /// <summary>
        /// Joins the title and the code with two spaces, with no code part when the code is blank.
        /// </summary>
        public string StripWords { get { return TitleLine.Text + (CodeLine.Text.Length > 0 ? "  " + CodeLine.Text : ""); } }

        /// <summary>The values a type opens with: the kept ones, else from its card and the
        /// remembered settings.</summary>
        private void OpenValues(PlacingType t)
        {
            // Offers and Usual are cleared, then refilled from the card's spreads and growth and
            // from the type's past runs; a failed read of runs is noted and leaves Usual null.
            double spreadMm = t != null && t.SpreadM > 0 ? t.SpreadM * 1000.0 : 0.0;
            Offers = new List<SpacingOffer>();
            OffersWhy = null;
            Usual = null;
            if (t != null)
            {
                string why;
                Offers = SpacingOffers.ForPlant(t.InstallSpreadM * 1000.0, spreadMm, t.Growth, out why);
                OffersWhy = why;
                try { Usual = UsualSpacing.From(RunsOf != null ? RunsOf(t.Key) : null); }
                catch (Exception ex) { Fault.Note("WayPane — the usual spacing was not read", ex); }
            }
            // A remembered path is used whole. Otherwise the path opens with the remembered Even
            // flag, the opening ends, and a spacing from Usual, the spread, or the type's opening
            // (1000 mm when it has none).
            var lastPath = t == null ? null : PlacingMemory.LastPath(t.Key);
            if (lastPath != null) { PathV = lastPath; }
            else
            {
                PathV = new PathValues();
                // The tool window's settings are read through Remembered, so a failing read falls
                // back to the given default.
                PathV.SetEven(Remembered(() => SpacingToolWindow.EvenSetting, true));
                PathV.SetEnds(OpeningEnds(t));
                string source;
                double opening = SpacingOffers.Opening(Usual, spreadMm, t != null && t.OpeningMm > 0 ? t.OpeningMm : 1000.0, out source);
                PathV.SetSpacing(opening, source);
            }
            // A remembered fill is used whole. Otherwise the fill opens with the remembered
            // lattice, overhang and touching settings.
            var lastFill = t == null ? null : PlacingMemory.LastFill(t.Key);
            if (lastFill != null) { FillV = lastFill; }
            else
            {
                FillV = new FillValues();
                FillV.SetLattice(Remembered(() => SpacingToolWindow.LatticeSetting, PlantDensity.Lattice.Staggered));
                FillV.SetOverhang(Remembered(() => SpacingToolWindow.OverhangSetting, false));
                FillV.SetTouching(Remembered(() => SpacingToolWindow.TouchSetting, false));
                // The Card close is chosen only when not touching and the card has a density.
                if (!FillV.Touching && t != null && t.DensityPerM2 > 0) { FillV.SetClose(FillClose.Card); }
                FillV.SetSpacing(FillOpening(t, FillV));
            }
            // The mix and the clump are set up last, because OpenFillArea reads the FillV just
            // chosen.
            OpenFillArea(t);
        }

        /// <summary>
        /// Any exception from the read gives the fallback.
        /// </summary>
        private static T Remembered<T>(Func<T> read, T fallback)
        {
            try { return read(); }
            catch { return fallback; }
        }

        /// <summary>The fill's opening spacing: the spread when touching, else the card's density,
        /// else the spread, else the type's opening or a metre.</summary>
        internal static double FillOpening(PlacingType t, FillValues v)
        {
            // Touching with a 0.6 m spread gives 600 mm. Otherwise the card density gives its
            // lattice spacing in metres × 1000. Then the spread, then the type's opening, then
            // 1000 mm.
            double spreadMm = t != null && t.SpreadM > 0 ? t.SpreadM * 1000.0 : 0.0;
            if (v.Touching && spreadMm > 0) { return spreadMm; }
            if (t != null && t.DensityPerM2 > 0) { return PlantDensity.SpacingMetresFor(t.DensityPerM2, v.Lattice) * 1000.0; }
            if (spreadMm > 0) { return spreadMm; }
            return t != null && t.OpeningMm > 0 ? t.OpeningMm : 1000.0;
        }

        /// <summary>
        /// Spacing changes only need the ribbon refresh.
        /// </summary>
        public void ShowSpacing() { SayShown(); }

        public void SetReadout(string run, bool warn = false, string extra = null)
        {
            // The raw values are stored for the ribbon before anything is drawn, so they stay even
            // when drawing fails.
            LastReadout = run ?? "";
            LastWarn = warn;
            LastExtra = extra;
            try
            {
                Readout.Inlines.Clear();
                // Line breaks split the text and blank lines are dropped: "a\r\n\r\nb" gives two
                // lines, "a" and "b".
                var lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                    (run ?? "").Replace("\r", "").Split('\n'), l => l.Trim().Length > 0));
                for (int i = 0; i < lines.Count; i++)
                {
                    var line = new Run(lines[i]);
                    // Warn colours every line amber. Otherwise the first line is coloured OK and
                    // the rest plain ink.
                    line.Foreground = warn ? Hn.Br(this, "HnAmber") : (i == 0 ? Hn.Br(this, "HnOk") : Hn.Br(this, "HnInk"));
                    if (i > 0) { Readout.Inlines.Add(new LineBreak()); }
                    Readout.Inlines.Add(line);
                }
                if (!string.IsNullOrWhiteSpace(extra))
                {
                    // The extra line goes last in the secondary ink, on its own line when there
                    // are run lines above it.
                    if (lines.Count > 0) { Readout.Inlines.Add(new LineBreak()); }
                    Readout.Inlines.Add(new Run(extra.Trim()) { Foreground = Hn.Br(this, "HnInk2") });
                }
                // The In Flower strip is put back at the top after the clear. A throw anywhere in
                // the drawing is swallowed, and the ribbon is refreshed either way.
                AppendInFlower();
            }
            catch { }
            SayShown();
        }

        /// <summary>
        /// The readout's plain text, read from the TextBlock's content.
        /// </summary>
        public string ReadoutText { get { return new TextRange(Readout.ContentStart, Readout.ContentEnd).Text; } }

        public void SetCount(int n)
        {
            // Negative counts become 0. Road types take their act from SayRoadAct instead.
            _count = Math.Max(0, n);
            if (IsRoad) { SayRoadAct(); return; }
            ActBtn.Content = PlacingWords.Act(WayId, _count);
            bool place = WayId == "place";
            // The Place way's button is always live. Other ways need something to place. Each
            // state gets its own tip.
            ActBtn.IsEnabled = place || _count > 0;
            string tip;
            if (!ActBtn.IsEnabled)
            {
                tip = WayId == "path" ? "Nothing to place yet: click the path, and move along it."
                    : "Nothing to place yet: click the area's outline.";
            }
            else if (place)
            {
                tip = _count > 0 ? "End this run: everything it placed is one Ctrl+Z." : "Each click places one.";
            }
            else
            {
                tip = "Place what the ghost shows: one act, one Ctrl+Z.";
            }
            ActBtn.ToolTip = tip;
            SayShown();
        }

        /// <summary>
        /// The count last set by SetCount, never below 0.
        /// </summary>
        public int Count { get { return _count; } }

        /// <summary>
        /// FootText and FootAmber hold the last foot line for the ribbon, and FootSaid reports each
        /// new one.
        /// </summary>
        public string FootText { get; private set; }
        public bool FootAmber { get; private set; }
        public event Action<string, bool> FootSaid;

        public void SetFoot(string line, bool amber = false)
        {
            // Null becomes "". The event's throw is noted, and the ribbon is refreshed either way.
            FootText = line ?? "";
            FootAmber = amber;
            try { if (FootSaid != null) { FootSaid(FootText, amber); } }
            catch (Exception ex) { Fault.Note("WayPane — the foot line was not said", ex); }
            SayShown();
        }

        /// <summary>
        /// The button asks with KwAct, the same as PressAct.
        /// </summary>
        private void Act_Click(object sender, RoutedEventArgs e) { Ask(KwAct); }

        public string PathExtra(double spacingMm)
        {
            var t = Type;
            if (t == null) { return null; }
            // The meet words for the spacing come first; without them the offers' reason is used.
            return SpacingOffers.MeetWords(spacingMm, t.InstallSpreadM * 1000.0, t.SpreadM * 1000.0, t.Growth, Unit) ?? OffersWhy;
        }

        /// <summary>The line beside the cursor.</summary>
        public string CursorText()
        {
            try
            {
                // Road types show their act words, and placing from a point shows distance and
                // count. Otherwise the spacing comes from PieceV for pieces and the Edge way, the
                // fill density is worked out from the fill spacing in metres, and furniture shows
                // its own size words. Any throw gives null.
                var t = Type;
                if (t == null) { return null; }
                if (IsRoad) { return PlacingRoads.Act(t, PlacingKinds.Of(t), WayId, RoadChoice); }
                if (FromPointNow) { return CursorWords.Point(PlaceV.DistanceMm, Unit, PlaceV.Measure, _count); }
                double spacing = WayId == "edge" || t.Piece != null ? PieceV.SpacingMm : PathV.SpacingMm;
                double density = FillV.SpacingMm > 0 ? PlantDensity.DensityPerM2For(FillV.SpacingMm / 1000.0, FillV.Lattice) : 0.0;
                string size = t.Piece != null && t.Piece.Kind == "furn" ? CursorWords.PieceSize(t.Name, t.SizeShown) : t.SizeShown;
                return CursorWords.For(WayId, string.IsNullOrWhiteSpace(size) ? (t.IsSet ? "The Set" : "") : size,
                    spacing, Unit, _count, density, ClumpV.Count, HedgeV.PerMetre);
            }
            catch (Exception ex)
            {
                Fault.Note("WayPane — the cursor's line", ex);
                return null;
            }
        }

        /// <summary>
        /// Raised by Raise along with the ribbon refresh.
        /// </summary>
        public event Action StateChanged;

        private void Raise()
        {
            // StateChanged goes first and the ribbon refresh follows, so every raise also updates
            // the ribbon; a throw is noted.
            try { if (StateChanged != null) { StateChanged(); } }
            catch (Exception ex) { Fault.Note("WayPane — the window did not follow the run", ex); }
            SayShown();
        }

        // ---- the rows the ribbon lists --------------------------------------------------

        public sealed class MixLine
        {
            /// <summary>
            /// One ribbon row per mix share, filled by MixLines.
            /// </summary>
            public string Key;
            public string Code;
            public string Name;
            public int Share;
            public bool Locked;
            public bool First;
            public bool Lockable;
            public bool Alone;
        }

        /// <summary>
        /// One ribbon row per clump part, filled by ClumpLines; the first row leads.
        /// </summary>
        public sealed class ClumpLine
        {
            public string Key;
            public string Code;
            public string Name;
            public int Count;
            public bool First;
            /// <summary>The line's word on its pick: its code and name.</summary>
            public string PickWord { get { return (string.IsNullOrEmpty(Code) ? "" : Code + " · ") + (Name ?? Key ?? ""); } }
            /// <summary>A plant that goes with the leader (the first line leads, at a count of its own).</summary>
            public bool With { get { return !First; } }
        }

        /// <summary>
        /// Take is internal, so only code in this assembly can run an offer, through
        /// PickPieceOffer.
        /// </summary>
        public sealed class PieceOffer
        {
            public string Text;
            public bool On;
            internal Action Take;
        }
    }
}
