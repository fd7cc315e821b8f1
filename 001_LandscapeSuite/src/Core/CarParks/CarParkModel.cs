using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>A road-like centreline, mitred where the direction turns.</summary>
    public sealed class CarParkPiece
    {
        public List<LayPt> Q; public bool Open; public string Role = "", Id = "";
        /// <summary>Row label "3", for the plan ticket; the stage is in Id.</summary>
        public string Row = "";

        /// <summary>Only ever used to clip a drawn spur where it crosses a centre
        /// rank. Null for everything else.</summary>
        public List<List<LayPt>> Zones;
    }

    public sealed class CarParkArrow { public LayPt At; public double AngleRad; }

    /// <summary>A run of diagonal bays deleted where the throat has to bend
    /// around a square island, the neck behind them widened.</summary>
    public sealed class CarParkSkip
    {
        public int BayNo;
        public double InsideMm;            // the width that pinched
        public double NarrowMm, WideMm;    // the neck before, and after the swing
        public LayPt At;                   // the pinch, on the site.
    }

    /// <summary>What the half row actually holds, by bay type.</summary>
    public sealed class CarParkCounts
    {
        public int Std, Acc, Ev, Fam, Islands, Turn, Skipped;
        public int Filled, LonePainted, ThinBehind, Boxed;
        public double LineMm;
        public int DeadEnds, CrossAisles, TurnBays;
        /// <summary>
        /// This totals only the four bay types. Islands, Turn and Skipped are counted separately
        /// and are not included.
        /// </summary>
        public int All { get { return Std + Acc + Ev + Fam; } }
    }

    public sealed class CarParkLayout
    {
        public bool Ok;
        public string Name = "", Family = "", Way = "", Why = "";
        public double ThetaDeg;
        public int Angle;
        public bool Loop;
        public int Phase;
        public CarParkFrame Frame;
        public List<LayPt> Throat;
        public List<LayPt> RingOuter;
        public List<LayPt> RingInner;
        public CarParkRegion SiteF;
        public double StripW;
        internal List<CarParkArea> PavingCache;
        internal bool NecksDue;
        public double PavedM2;
        public double PlantM2;
        public int AccPlaced;
        public int AccNeed;
        internal List<CarParkRow> EdgeRowsAssigned;

        public List<CarParkRow> Rows = new List<CarParkRow>();
        public List<CarParkRow> EdgeRows = new List<CarParkRow>();
        public List<List<LayPt>> Aisles = new List<List<LayPt>>();
        /// <summary>
        /// This holds one entry per aisle, matched by index to Aisles.
        /// </summary>
        public List<int> AisleSign = new List<int>();
        public List<List<LayPt>> Conns = new List<List<LayPt>>();
        public List<CarParkPiece> Pieces = new List<CarParkPiece>();
        public List<CarParkArrow> Arrows = new List<CarParkArrow>();
        public List<LayPt> Trees = new List<LayPt>();   // tip centres of the end trees
        public List<List<LayPt>> Strips = new List<List<LayPt>>();
        public string IslandKind = "Planting";            // Planting | SUDS
        public List<CarParkDisc> Plants = new List<CarParkDisc>();
        public List<CarParkSkip> Skips = new List<CarParkSkip>();
        public List<AisleBend> Bends = new List<AisleBend>();

        /// <summary>Everything paved that is not an aisle, a connector or an
        /// island's own paving.</summary>
        public List<List<LayPt>> Extra = new List<List<LayPt>>();
        public List<string> Turns = new List<string>();
        public List<List<LayPt>> Mouths = new List<List<LayPt>>();
        /// <summary>Ring rows that do NOT keep the direction going.</summary>
        public List<List<LayPt>> Keep = new List<List<LayPt>>();

        public string StripNote = "";
        public CarParkCounts C = new CarParkCounts();
        /// <summary>Covered bays, shown on the plan. -1 when not shown.</summary>
        public double Shade = -1;
        /// <summary>How the parking area's cover is drawn.</summary>
        public string ZoneMark = "Stripes";
        public double StripeEvery = 500, StripeDeg = 45;
        /// <summary>
        /// This starts at 1, which is the sine of 90°, so square bays are assumed until a solve
        /// sets it.
        /// </summary>
        internal double Sin = 1;
        /// <summary>The neck each side actually keeps, where one aisle runs into
        /// another. Empty where nothing meets.</summary>
        public List<List<LayPt>> GaveWay = new List<List<LayPt>>();
        /// <summary>Two aisles that converged and were merged. Empty where
        /// nothing merged.</summary>
        public List<AisleMeet> Merged = new List<AisleMeet>();
        /// <summary>Every convergence and where it went, whether the two kept
        /// apart or merged.</summary>
        public List<KeyValuePair<LayPt, string>> MergeWhy = new List<KeyValuePair<LayPt, string>>();
        /// <summary>The implied line through every candidate, in site metres.</summary>
        public List<List<LayPt>> MergeLines = new List<List<LayPt>>();

        /// <summary>The paved outline of the pieces, worked out once and kept.</summary>
        public List<CarParkArea> PavingOutline()
        {
            // This is worked out on the first call and reused after that. Pieces added or changed
            // later do not show until PavingCache is set back to null.
            if (PavingCache == null) PavingCache = CarParkFill.Paving(this, Pieces);
            return PavingCache;
        }
    }

    /// <summary>One bay's measurements at one angle.</summary>
    internal struct BayGeo
    {
        public int Ang;
        public double Sin, D, A, W, Lean, EndMin;

        public static BayGeo Of(CarParkProfile p, int ang)
        {
            BayGeo g = new BayGeo { Ang = ang };
            // ang is in degrees and must be above 0, or Sin becomes zero and W has no finite
            // value.
            double rad = ang * Math.PI / 180.0;
            g.Sin = Math.Sin(rad);
            double cos = Math.Cos(rad);
            // For angles under 90 the depth is measured square to the aisle, so both the bay's
            // length and its width contribute. At 45° with a 4800 by 2400 bay this gives
            // 4800·0.707 + 2400·0.707 ≈ 5091. From 90 up it is simply the bay length.
            g.D = ang >= 90 ? p.BayL : p.BayL * g.Sin + p.BayW * cos;
            g.A = p.Aisle(ang);
            // This is the width the bay takes along the aisle, which grows as the angle flattens.
            // At 45° a 2400 bay needs about 3394; at 90° it needs 2400.
            g.W = p.BayW / g.Sin;
            // This is how far the far end of a row sits along the aisle from its near end. At 45°
            // it equals D, so about 5091 in the example above; square bays have none.
            g.Lean = ang >= 90 ? 0.0 : g.D / Math.Tan(rad);
            // Square bays need only one bay width at a row end. Angled rows use the profile's own
            // minimum instead.
            g.EndMin = ang >= 90 ? p.BayW : p["end_island_min"];
            return g;
        }
    }

    /// <summary>Working state shared by the steps of one solve.</summary>
    internal sealed class CarParkContext
    {
        public CarParkSpec Spec;
        public CarParkProfile P;
        public CarParkRegion Site;
        public bool DeferNecks;
        public CarParkRegion Outer;
        public int Every;
        public double Setback, Diag;
        public LayPt Ea, Eb, Em, En, Td;
        public double EntryW, ThroatW;
        public LayPt Door;
        public List<LayPt> O0, O1, O2;
        public CarParkRegion O1R, O2R;
        public List<CarParkRow> RingRows;
        public List<LayPt> RingThroat;
        public int RingTurnBays;
        public string Refusal;
        /// <summary>
        /// This starts as an empty array rather than null, so it can be read before any screen is
        /// set.
        /// </summary>
        public bool[] ScreenFlags = new bool[0];
        public List<List<LayPt>> Screens = new List<List<LayPt>>();
        public string RingWhy = "";
        public List<AisleBend> RingBends = new List<AisleBend>();
        public List<List<LayPt>> RingIslands = new List<List<LayPt>>();
        public List<string> RingTurns = new List<string>();
    }

    internal sealed class Module
    {
        public double Ya;
        public bool Low, High;
        public int K;
        public bool StripBelow, StripAbove;
    }

    internal sealed class Seg
    {
        public Module M;
        public double Lo, Hi, Y0, Y1;
        public int Sign;
        public bool Live;
        /// <summary>
        /// Each read builds a new rectangle from the current Lo, Hi, Y0 and Y1, so edits made to
        /// the returned list are not kept.
        /// </summary>
        public List<LayPt> Rect { get { return CarParkGeom.Rect(Lo, Y0, Hi, Y1); } }
        public List<CarParkRow> Rows = new List<CarParkRow>();
    }
}
