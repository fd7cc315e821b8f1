using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Core.Kerbs
{
    // The kerb fields a way carries in its Values, written back as registered names
    // (length, upstand, width, joint, curve_joint, radius, load,
    // profile), with the words the line pickers give back, round-tripped.
    // No SQLite and no AutoCAD in here: a kerb is a value with a size in a
    // way's Values, and the page and the planner both read it the same way.
    public static class KerbVals
    {
        public const string Piece = "kerb_piece";
        public const string SectionW = "kerb_w";
        public const string SectionH = "kerb_h";
        public const string Length = "kerb_len";
        public const string Joint = "kerb_joint";
        public const string CurveJoint = "kerb_cjoint";
        public const string Upstand = "kerb_upstand";
        public const string Radius = "kerb_r";
        public const string Bend = "kerb_bend";
        public const string Matches = "kerb_matches";
        public const string Stakes = "edge_stakes";   // how many stakes an edging line has
        public const string Load = "chan_load";
        public const string Profile = "kerb_profile";
        // the piece a stick of the run is counted as
        public const string Straight = "straight";
        public const string Half = "half";
        public const string Quadrant = "quadrant";
        public const string RadiusUnit = "radius";     // a continuous radius run
        public const string Drop = "drop";             // a straight with a dropped access
        public const string Dropped = "dropped";       // an opening of its own length
        public const string Outlet = "outlet";         // a channel's outlet
        public const string EndCap = "endcap";
        public const string Corner = "corner";         // a precast corner unit
        public const string StopEnd = "stopend";       // a stop that walls a channel's end
        public const string External = "external";
        public const string Internal = "internal";

        // the word the line picker shows for a piece
        public static string PieceWord(string piece)
        {
            switch (PieceParse(piece)) {
                case Half: return "Half";
                case Quadrant: return "Quadrant";
                case RadiusUnit: return "Radius Unit";
                case Drop: return "Drop";
                case Dropped: return "Dropped";
                case Outlet: return "Outlet";
                case EndCap: return "End Cap";
                case Corner: return "Corner";
                case StopEnd: return "Stop End";
                default: return "Straight";
            }
        }
        // Any spelling may land on a curve.
        public static string PieceParse(string s)
        {
            // Case and spaces are dropped, so "Radius Unit", "radiusunit" and "RAD" all parse
            // alike.
            string p = (s ?? "").Trim().ToLowerInvariant().Replace(" ", "");
            if (p.StartsWith(Half, StringComparison.Ordinal)) return Half;
            if (p.StartsWith("quad", StringComparison.Ordinal)) return Quadrant;
            if (p.StartsWith("rad", StringComparison.Ordinal)) return RadiusUnit;
            // the fuller word first, before "drop" takes it
            if (p == Dropped || p.StartsWith("droppedk", StringComparison.Ordinal)) return Dropped;
            if (p.StartsWith(Drop, StringComparison.Ordinal)) return Drop;
            // the outlet before the end-cap test
            if (p.StartsWith("out", StringComparison.Ordinal)) return Outlet;
            if (p.StartsWith("end", StringComparison.Ordinal)) return EndCap;
            if (p.StartsWith(Corner, StringComparison.Ordinal)) return Corner;
            if (p.StartsWith("stop", StringComparison.Ordinal)) return StopEnd;
            // Any word not known here, including empty or null, is counted as a Straight.
            return Straight;
        }
        // a piece needs a radius for the way it sits on a curve
        public static bool HasRadius(string piece) { string p = PieceParse(piece); return p == Quadrant || p == RadiusUnit; }
        public static string BendWord(string bend) { return BendParse(bend) == Internal ? "Internal" : "External"; }
        public static string BendParse(string s)
        { return (s ?? "").Trim().ToLowerInvariant().StartsWith("in", StringComparison.Ordinal) ? Internal : External; }

        // a kerb field's number from the variant or a way's own Values, NaN where
        // there is none; 0 is a number (the owner's own value)
        public static double Num(IDictionary<string, string> vals, string field)
        {
            string s; double x;
            // A missing field, a blank value and text that does not parse all give NaN, and never
            // 0, so a real 0 can be told apart from no value.
            if (vals == null || !vals.TryGetValue(field ?? "", out s) || string.IsNullOrWhiteSpace(s)) return double.NaN;
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? x : double.NaN;
        }

        /// <summary>
        /// The "R" round-trip format with the invariant culture reads back exactly through Num.
        /// </summary>
        public static string Text(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        // the fields a run's Values carry, so the planner reads one list
        public static readonly string[] Fields = new[] { Piece, Profile, SectionW, SectionH, Length, Joint, CurveJoint, Upstand,
            Radius, Bend, Matches, Stakes, Load };

        // what each kind of kerb is cut into
        public static readonly string[] KerbPieces = new[] { Straight, Half, Quadrant, RadiusUnit, Drop, Dropped };
        public static readonly string[] ChannelPieces = new[] { Straight, Outlet, EndCap };
    }

    // A number with a place it came from: the variant's own value, the size the
    // variant's name carries, or the kerb's own default.
    public struct KerbNum
    {
        public double Value;
        public string Whence;   // variant | size | start
        public bool Own { get { return Whence == "variant"; } }
        public KerbNum(double v, string whence) { Value = v; Whence = whence; }
    }

    // What a kerb run carries, resolved: the owner's word before the kind's fallback,
    // the size read from the catalogue variant's name where it
    // gives one, and the kind's own start where the name gives nothing either. Where a
    // number comes from is kept, so one sizing rule owns all of it.
    public sealed class KerbSpec
    {
        // the kerb's own start, where no size and no variant value says otherwise
        public const double StartJoint = 5.0;
        public const double StartCurveJoint = 10.0;
        public const double StartUpstand = 150.0;
        public const double StartWidth = 150.0;
        public const double StartHeight = 300.0;
        public const double StartLength = 1000.0;

        // the variant's own catalogue key and the item's family words, read once
        public string VariantKey = "";
        public string Application = "";
        public string Finish = "";
        public string Colours = "";
        public bool IsEdging { get { return string.Equals(Application, "Edging", StringComparison.OrdinalIgnoreCase); } }
        // a channel laid from its own book, on one path and one unit
        public bool IsChannel { get { return string.Equals(Application, "Channel", StringComparison.OrdinalIgnoreCase); } }
        // one laid standing across a way's margin against the paving
        public bool IsCoping { get { return string.Equals(Application, "Coping", StringComparison.OrdinalIgnoreCase); } }
        public string Section { get { return SectionOf(W.Value, H.Value); } }
        // a section's name is a standard size, a round number
        public static string SectionOf(double w, double h) { return Math.Round(w).ToString("0", CultureInfo.InvariantCulture) + "×" + Math.Round(h).ToString("0", CultureInfo.InvariantCulture); }

        public KerbNum W, H, L, Joint, CurveJoint, Upstand, Radius;
        // the piece the run is counted as and how a curve bends it
        public string Piece = KerbVals.Straight;
        public string Bend = KerbVals.External;
        // which catalogue this kerb falls under; overrides the section filter, it never
        // rewrites the catalogue key
        public string Matches = "";
        public string Profile = "hb";           // the section's face, a KerbProfile
        public bool ProfileOwn;                 // the owner or the probe set it
        public int Stakes;       // an edging line's stakes, 0 where none
        public string Load = ""; // the channel's load class, if it has one
        public double Pitch { get { return L.Value + Joint.Value; } }            // mm, straight run in
        /// <summary>
        /// For example, a pitch of 1005 mm gives about 0.995 pieces per metre. A pitch of zero or
        /// less gives 0 instead of dividing by it.
        /// </summary>
        public double PerMetre { get { return Pitch > 0.0 ? KerbSpec.StartLength / Pitch : 0.0; } } // pieces per metre of run, on site
        // the radius down to which straights are laid round a curve;
        // infinite where the curve joint is nothing
        public double StraightsDownTo { get { return CurveJoint.Value > 0.0 ? L.Value * W.Value / CurveJoint.Value : double.PositiveInfinity; } }
        // the item is sorted as a run by its kind
        public bool RunByKind;

        public static KerbSpec Of(string variantKey, IDictionary<string, string> vals) { return Build(variantKey, vals, null); }
        public static KerbSpec Of(string itemId, string variantKey, IDictionary<string, string> vals)
        {
            // An empty item id skips the kind lookup, so the application comes from the variant
            // key alone.
            string hold = string.IsNullOrEmpty(itemId) ? "" : HardKind.RunSort(itemId, variantKey);
            // a CTC wall under the same registered variant key stays a wall
            KerbSpec s = Build(variantKey, vals, hold.Length > 0 ? hold : null);
            s.RunByKind = HardKind.OfVariant(itemId, variantKey) == "Runs";
            return s;
        }
        static KerbSpec Build(string variantKey, IDictionary<string, string> vals, string application)
        {
            // a field a way does not carry takes the size's words, then the kind's
            // start
            string size, application0, name, finish, colours;
            CountEngine.SplitVariantKey(variantKey ?? "", out size, out application0, out name, out finish, out colours);
            // An application passed in overrides the one in the variant key; otherwise the key's
            // own word is used, trimmed.
            var s = new KerbSpec { VariantKey = variantKey ?? "", Application = application ?? (application0 ?? "").Trim(), Finish = (finish ?? "").Trim(), Colours = (colours ?? "").Trim() };
            double sectionLen, sectionW, sectionH;
            KerbSpec.FromSize(size, out sectionLen, out sectionW, out sectionH);
            // a coping's own name is its size in the other axis: two numbers are its
            // length across the wall, three swap its width and its height
            bool cop = s.IsCoping;
            // With two numbers, the longest one is read as a coping's width across the wall, and
            // its length falls back to 600.
            if (cop && KerbSpec.SizeCount(size) == 2) { sectionW = sectionLen; sectionLen = double.NaN; }
            else if (cop) { double sw = sectionW; sectionW = sectionH; sectionH = sw; }
            s.W = KerbSpec.Pick(vals, KerbVals.SectionW, sectionW, cop ? KerbSpec.StartHeight : KerbSpec.StartWidth);
            // An edging's height defaults to its own resolved width, so it is square unless it is
            // told otherwise.
            s.H = KerbSpec.Pick(vals, KerbVals.SectionH, sectionH, cop ? 75.0 : s.IsEdging ? s.W.Value : KerbSpec.StartHeight);
            s.L = KerbSpec.Pick(vals, KerbVals.Length, sectionLen, cop ? 600.0 : KerbSpec.StartLength);
            s.Joint = KerbSpec.Pick(vals, KerbVals.Joint, double.NaN, s.IsEdging ? 0.0 : cop ? KerbSpec.StartCurveJoint : KerbSpec.StartJoint);
            s.CurveJoint = KerbSpec.Pick(vals, KerbVals.CurveJoint, double.NaN, KerbSpec.StartCurveJoint);
            // a coping has no upstand
            s.Upstand = KerbSpec.Pick(vals, KerbVals.Upstand, double.NaN, s.IsEdging || cop ? 0.0 : KerbSpec.StartUpstand, true);
            // A coping's upstand is always 0, even when its Values carry one; the Pick above does
            // not decide it.
            if (cop) s.Upstand = new KerbNum(0.0, "start");
            s.Radius = KerbSpec.Pick(vals, KerbVals.Radius, double.NaN, 0.0);
            string v;
            s.Piece = vals != null && vals.TryGetValue(KerbVals.Piece, out v) ? KerbVals.PieceParse(v) : KerbVals.Straight;
            s.Bend = vals != null && vals.TryGetValue(KerbVals.Bend, out v) ? KerbVals.BendParse(v) : KerbVals.External;
            s.Matches = vals != null && vals.TryGetValue(KerbVals.Matches, out v) ? (v ?? "") : "";
            // an edging takes three stakes where its value gives none, a kerb none
            double battered = KerbVals.Num(vals, KerbVals.Stakes);
            // A stakes value is rounded to a whole number, so for example "2.6" gives 3.
            s.Stakes = double.IsNaN(battered) ? (s.IsEdging ? 3 : 0) : (int)Math.Round(battered);
            s.Load = vals != null && vals.TryGetValue(KerbVals.Load, out v) ? (v ?? "") : "";
            string prof = vals != null && vals.TryGetValue(KerbVals.Profile, out v) ? KerbProfile.Parse(v) : "";
            s.ProfileOwn = prof.Length > 0;
            // With no profile set, the edging and kerb defaults come from KerbProfile.
            s.Profile = s.ProfileOwn ? prof : KerbProfile.Start(s.IsEdging);
            return s;
        }

        static KerbNum Pick(IDictionary<string, string> vals, string field, double fromSize, double start, bool zeroOk = false)
        {
            // the upstand may be legitimately zero, a flush kerb; the other fields may
            // not, so a zero there falls through to the size or the start
            double v = KerbVals.Num(vals, field);
            // A variant value must be positive. With zeroOk, 0 also counts, so a flush kerb keeps
            // its 0 and does not take the size's value.
            if (!double.IsNaN(v) && (v > 0 || (zeroOk && v >= 0))) return new KerbNum(v, "variant");
            if (!double.IsNaN(fromSize) && fromSize > 0) return new KerbNum(fromSize, "size");
            return new KerbNum(start, "start");
        }

        // the size a name gives: the longest of it is its length,
        // the shortest its width and the middle one its height
        public static void FromSize(string size, out double length, out double width, out double height)
        { FromSizeNums(size, out length, out width, out height); }
        // how many numbers the name gives at all
        public static int SizeCount(string size)
        { double l, w, h; return FromSizeNums(size, out l, out w, out h); }

        static int FromSizeNums(string size, out double length, out double width, out double height)
        {
            length = width = height = double.NaN;
            if (string.IsNullOrWhiteSpace(size)) return 0;
            var got = new List<double>();
            // The separators x, X and * are all treated as ×, and each part keeps only its leading
            // digits and dots, so "150mm" reads as 150.
            foreach (string t in size.Replace('x', '×').Replace('X', '×').Replace('*', '×').Split('×'))
            {
                double v;
                // A part that is zero, negative or unreadable is dropped, and the remaining
                // numbers keep their order.
                if (double.TryParse(new string(t.Trim().TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0) got.Add(v);
            }
            if (got.Count == 0) return 0;
            var s = got.OrderBy(v => v).ToList();
            // For example, "1000×150×300" gives length 1000, width 150 and height 300, whatever
            // order the numbers come in.
            length = s[s.Count - 1];
            if (s.Count >= 2) width = s[0];
            if (s.Count >= 3) height = s[1];
            else if (s.Count == 2) height = s[0];
            // This counts only the numbers that parsed, so a name with one unreadable part gives a
            // smaller count.
            return got.Count;
        }

        // a word for the identity card: the piece by name, its radius and
        // how a curve bends it, or its length
        public string PieceWords()
        {
            string p = KerbVals.PieceWord(Piece);
            if (KerbVals.HasRadius(Piece))
                return p + (Radius.Value > 0 ? " · " + KerbUnits.Radius(Radius.Value) : " · its radius not set") + " · " + KerbVals.BendWord(Bend);
            // a whole mm, so 1000 and never 1000.0001
            return p + " · " + Math.Round(L.Value).ToString("0", CultureInfo.InvariantCulture);
        }
    }

    // What the hardscaping pages show of a kerb or channel: each
    // field's key and tip, the panels and their rows, and the words a choice reads.
    public static class KerbTab
    {
        // the tab's panels
        public const string TheRun = "The Run";      // an endless way's own things
        public const string TheEdge = "The Edge";    // a boundary's own things
        public const string Pieces = "Pieces";       // each way's own things
        public const string Parts = "Parts";         // the whole, one per group
        public const string SideKey = "Side";
        public const string UpstandKey = "Upstand";
        public const string OffsetKey = "Offset";
        // fields only the edge dialog has: the ways its kerb runs along, and the
        // offset that sets it off the line
        public const string EdgesKey = "Edges";
        /// <summary>
        /// This has the same text as OffsetKey, so the two keys cannot be told apart by their text
        /// alone.
        /// </summary>
        public const string OffEdgeKey = "Offset";
        public const string CurvesKey = "Curves";
        public const string CornersKey = "Corners";
        public const string JointsKey = "Joints";
        public const string PartsAct = "Properties…";      // same dialog as Options (supersedes the separate Parts button)
        public const string PropertiesAct = "Properties…";

        // the two sides of an open way, as drawn
        public static readonly string[] SideWords = new[] { "Left", "Right" };
        // Inside/Outside on a closed way: the drawn way never decides
        public static readonly string[] ShapeSideWords = new[] { "Inside", "Outside" };

        // the edge dialog's own two words: Outside is the kerb outside the
        // outline with its back on it, as always; Inside is the kerb inside the outline,
        // its back on it, and the paving not shrunk
        public static readonly string[] EdgeSideWords = new[] { "Outside", "Inside" };
        public static readonly string[] EdgesWords = new[] { "Click Them", "Every Edge" };

        // what each choice of run along a curve means
        public static readonly string[] CurvesWords = LayingTab.CurvesWords;
        // what a wall's ends are covered by
        public static readonly string[] CornersWords = new[] { "Mitre", "Butt" };

        public const string SideTip =
            "Which side of your line the kerb's back is on (your line is its face). Flip Side turns a laid run over (LSRUNFLIP).";
        public const string ShapeSideTip =
            "Which side of your line the kerb's back is on (your line is its face): Inside the shape or Outside it. The way you drew the line never matters. Flip Side turns a laid run over (LSRUNFLIP).";
        public const string SideBothTip =
            "Which side of your line the kerb's back is on (your line is its face): Left or Right of the way you draw an open line. A closed line asks Inside the shape or Outside it (Inside to start); the row says so once one is drawn. Flip Side turns a laid run over (LSRUNFLIP).";
        public const string EdgeSideTip =
            "Outside: the kerb outside the outline, its back on it (as always). Inside: the kerb inside the outline, its back on it; the paving is not shrunk. Offset sets its back off the outline on the same side.";
        public const string UpstandTip =
            "How far the kerb stands above the road where this run starts (the variant's value to start with); a run keeps its own, and LSRUNPIECE changes it from a point on.";
        public const string OffsetTip =
            "The face set off your line by this, onto the kerb's side (0: the face on your line).";
        public const string EdgesTip =
            "Click Them: pick the edges the kerb runs along. Every Edge: every edge of the outline, no clicking.";
        public const string CurvesTip =
            "By the Unit: the Straight while its joint opens no more than the joint on a curve, then a Radius Unit, then the Half, then cut straights. Whole: the Straight round every curve. Tapered: the Straight cut to a taper.";
        public const string CornersTip =
            "Mitre: both legs cut at the corner (both cuts on the Cutting List). Butt: the longer leg runs to the end; a click on a corner swaps it (LSRUNPIECE).";
        // a closed way asks Inside or Outside, an open one Left or Right; this picks
        // which pair a row shows; side -1 is the right of the way the open way was drawn
        public static string[] SideRowWords(bool closed) { return closed ? ShapeSideWords : SideWords; }
        public static string SideRowTip(bool closed) { return closed ? ShapeSideTip : SideBothTip; }
        public static int SideCell(bool closed, int side, bool closedInside)
        { return closed ? (closedInside ? 0 : 1) : (side < 0 ? 1 : 0); }

        // The panels a way's own tab asks for, in the tab's order
        public static List<string> OwnPanels(string wayId, bool parts = false, bool wall = false)
        {
            var list = new List<string> { string.Equals(wayId, "edge", StringComparison.OrdinalIgnoreCase) ? TheEdge : TheRun };
            // A wall has no Pieces panel, and Parts comes last only when asked for.
            if (!wall) list.Add(Pieces); if (parts) list.Add(Parts);
            return list;
        }

        // the joint straight and along a curve
        public static string JointWords(KerbSpec s)
        { return s == null ? "the variant's" : Math.Round(s.Joint.Value).ToString("0") + " · " + Math.Round(s.CurveJoint.Value).ToString("0") + " on a curve"; }

        // The tab's panels and rows, as the shared model, in this order:
        // the variant's card, the way, the run's own panels, Live, then Finish.
        public static List<TabPanel> Model(string wayId, string unit, bool parts = false)
        {
            var rows = LayingTab.WhatPanel(new[] { "Precast Concrete Kerb", "KE-01 · 150×300×1000", "Another: Open in Project Items" });
            var space = new List<TabPanel>
            {
                rows,
                new TabPanel { Title = "Way",
                    Rows = { new List<TabCell> { TabCell.Btn("Path", 46), TabCell.Btn("Edge", 46) } } },
            };
            foreach (string kind in OwnPanels(wayId, parts))
            {
                var p = new TabPanel { Title = kind };
                if (kind == TheRun)
                {
                    p.Rows.Add(new List<TabCell> { TabCell.Key(SideKey, 62), TabCell.Seg(ShapeSideWords, 0) });
                    p.Rows.Add(new List<TabCell> { TabCell.Key(UpstandKey, 62), TabCell.Box("150", 52), TabCell.Line("mm") });
                    p.Rows.Add(new List<TabCell> { TabCell.Key(OffsetKey, 62), TabCell.Box("0", 52), TabCell.Line(unit ?? "m") });
                }
                else if (kind == TheEdge)
                {
                    double col = EdgeSideColumnW();
                    p.Rows.Add(new List<TabCell> { TabCell.Key(EdgesKey, 70), TabCell.Seg(EdgesWords, 0), TabCell.Key(SideKey, col) });
                    p.Rows.Add(new List<TabCell> { TabCell.Key(UpstandKey, 70), TabCell.Box("150", 52), TabCell.Line("mm"), TabCell.Btn(EdgeSideWords[0], col) });
                    p.Rows.Add(new List<TabCell> { TabCell.Key(OffsetKey, 70), TabCell.Box("0", 52), TabCell.Line(unit ?? "m"), TabCell.Btn(EdgeSideWords[1], col) });
                }
                else if (kind == Pieces)
                {
                    p.Rows.Add(new List<TabCell> { TabCell.Key(CurvesKey, 62), TabCell.Seg(CurvesWords, 0) });
                    p.Rows.Add(new List<TabCell> { TabCell.Key(CornersKey, 62), TabCell.Seg(CornersWords, 0) });
                    p.Rows.Add(new List<TabCell> { TabCell.Key(JointsKey, 62), TabCell.Line("5 · 10"), TabCell.Btn(PropertiesAct, 0) });
                }
                else if (kind == Parts)
                {
                    p.Rows.Add(new List<TabCell> { TabCell.Btn(PropertiesAct, 0) });
                    p.Rows.Add(new List<TabCell> { TabCell.Line("Coping KC-01 · Cladding KD-02") });
                }
                space.Add(p);
            }
            space.Add(new TabPanel { Title = "Live", FixedWidth = 230 });
            space.Add(new TabPanel { Title = "Finish", FixedWidth = 144 });
            return space;
        }
        // One width for the Edge tab's tail column: Side, Outside and
        // Inside all take it, so the labels line up as one column
        public static double EdgeSideColumnW()
        { return EdgeSideWords.Concat(new[] { SideKey }).Max(w => LayingTab.CellWidth(w, Wider)); }

        // the tab's fit at this unit, every kind's tab the same widths
        public static TabFit Fit(string wayId, string unit, bool parts = false)
        { return LayingTab.Fit(Model(wayId, unit, parts), Wider, null, 1534.0); }

        // the joint for the identity card, "5 · 10"
        public static string JointShort(KerbSpec s) { return s == null ? "" : Math.Round(s.Joint.Value).ToString("0") + " · " + Math.Round(s.CurveJoint.Value).ToString("0"); }

        // a word's width at the tab's font, with room to spare
        public static readonly Func<string, double> Wider = s => (s ?? "").Length * 5.6 * 1.1;

        public static int CurvesCell(bool whole, bool tapered)
        { return tapered ? 2 : whole ? 1 : 0; }

    }
}
