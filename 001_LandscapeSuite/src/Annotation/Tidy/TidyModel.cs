/*
 * Holds the data passed into and out of a tag-tidying layout. A TidyInput gathers the targets to
 * tag, crowns, hatches, keep-off rings, existing annotation, fixed tag positions and a
 * TidyOptions. A TidyResult returns the placed TidyTag list with a TidyLimits tally. TidyLayouts
 * is the one place that maps a loose layout id to a known one and to its display name. Most
 * classes are plain mutable fields with no behaviour, and list fields without an initialiser stay
 * null until a caller fills them.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    /// <summary>
    /// Plant, Body, Note and Target are aliases carrying Block's value, so they compare equal to
    /// Block and can't be told apart at run time. A switch can't list Block and an alias as
    /// separate cases.
    /// </summary>
    public enum TidyKind { Block, Area, Group, Plant = Block, Body = Block, Note = Block, Target = Block }

    /// <summary>
    /// There is no constructor: the counters start at zero, and Bubs and the three bool arrays
    /// start null until whoever fills them allocates them.
    /// </summary>
    internal sealed class PairCounts
    {
        public int Crossings;
        public int Over;
        public int Overlaps;
        public int Cover;
        public List<Bub> Bubs;
        public bool[] PairHit;
        public bool[] CrownHit;
        public bool[] PlantHit;
    }

    public static class TidyLayouts
    {
        /// <summary>
        /// Each constant equals the first-column id of one row of All, so Normal and NameOf accept
        /// every one of them.
        /// </summary>
        public const string Auto = "auto";
        public const string Close = "close";
        public const string Same = "same";
        public const string Rows = "rows";
        public const string Rails = "rails";
        public const string Today = "today";

        /// <summary>Id, name, and the line that explains it.</summary>
        public static readonly string[][] All =
        {
            new[] { "auto", "Auto", "Best Fit for Each Group" },
            new[] { "close", "Close to the Plant", "Near Its Plant, Lined Up" },
            new[] { "same", "One Side, Even Leaders", "Same Side, Same Length" },
            new[] { "rows", "In Rows", "Straight Line Above or Below" },
            new[] { "rails", "In Columns", "Stacked Beside the Group" },
            new[] { "today", "First Free Spot", "As the Suite Does Now" },
        };

        /// <summary>
        /// Trims and lower-cases the id, then returns it if it matches a first-column id in All,
        /// otherwise Auto. For example, " Rows " gives "rows", "grid" gives "auto", and null
        /// becomes the empty string, matches nothing and gives "auto".
        /// </summary>
        public static string Normal(string id)
        {
            string key = (id ?? string.Empty).Trim().ToLowerInvariant();
            foreach (string[] row in All)
                if (row[0] == key) return key;
            return Auto;
        }

        /// <summary>
        /// Normal only returns ids present in All, so this loop finds that row and returns its
        /// second column. NameOf("RAILS") is "In Columns", and an unknown id falls to the auto
        /// row's "Auto".
        /// </summary>
        public static string NameOf(string id)
        {
            string key = Normal(id);
            foreach (string[] row in All)
                if (row[0] == key) return row[1];
            return "Auto";
        }
    }

    public sealed class TidyMember
    {
        public string Id;
        public double X;
        public double Y;
        public double R;
    }

    /// <summary>
    /// Rings, Members, Wire and Edge have no initialiser and stay null unless set; Kind may hold an
    /// alias of Block.
    /// </summary>
    public sealed class TidyTarget
    {
        public string Id;
        public string Code;
        public TidyKind Kind;
        public double X;
        public double Y;
        public double R;
        public List<Pt[]> Rings;
        public List<TidyMember> Members;
        public List<Pt[]> Wire;
        public List<TidyMember> Edge;
        public double Ink;
    }

    public sealed class TidyCrown
    {
        public string Id;
        public double X;
        public double Y;
        public double R;
    }

    public sealed class TidyHatch
    {
        public string Id;
        public string Code;
        public List<Pt[]> Rings;
    }

    /// <summary>
    /// Only Lines is built with the instance, so it starts as an empty list, not null; the four
    /// coordinates start at zero.
    /// </summary>
    public sealed class TidyExisting
    {
        public double X0;
        public double Y0;
        public double X1;
        public double Y1;
        public List<Pt[]> Lines = new List<Pt[]>();
    }

    public sealed class TidyFixed
    {
        public string TargetId;
        public double X;
        public double Y;
    }

    public sealed class TidyBubble
    {
        public double HW;
        public double HH;
        public double Dy;
        public bool Round;
    }

    /// <summary>
    /// Tries, Coarse and Fine start at 4, 30 and 15, while MaxTries starts at 0. Angle is nullable,
    /// so "no angle" stays distinct from an angle of zero.
    /// </summary>
    public sealed class TidyLadder
    {
        public double Pref;
        public double From;
        public double To;
        public double? Angle;
        public bool Never;
        public bool Tightest;
        public bool Mix;
        public int MaxTries;
        public int Tries = 4;
        public double Coarse = 30d;
        public double Fine = 15d;
    }

    /// <summary>
    /// Ratio and Min both start at 2; Split starts at zero.
    /// </summary>
    public sealed class TidyClumps
    {
        public double Split;
        public double Ratio = 2d;
        public int Min = 2;
    }

    /// <summary>
    /// Fields without an initialiser start at false, zero or null, so Bubble, Ladder, Clumps,
    /// Cancel and Enough are null on a fresh instance. Layout starts at the same "auto" id as
    /// TidyLayouts.Auto, and TagGap starts at -1.
    /// </summary>
    public sealed class TidyOptions
    {
        public bool Group;
        public double Landing;
        public double LandMin;
        public double LandMax;
        public TidyBubble Bubble;
        public double Corridor;
        public TidyLadder Ladder;
        public TidyClumps Clumps;
        public bool KnotRing;
        public int RepairCross;
        public bool RepairWhy;
        public bool WhyNear;
        public double RepairMinGapMm;
        public bool RepairColumns;
        public double RepairStraight;
        public bool RepairTidy;
        public bool RepairLastEject;
        public bool RepairLastPushed;
        public double RepairLastCover;
        public double RepairLastReach;
        public double RipUpNear;
        public bool StackFix;
        public int StackFixCross;
        public bool WideCountsAreas;
        public bool AreasRangeWins;
        public bool AcrossAmber;
        public bool AcrossTight;
        public int Cores;
        public bool SquareJudge;
        public bool SquareTight;
        public bool SquareAll;
        public bool SquareMove;
        public bool RowComb;
        public Func<bool> Cancel;
        public double Seconds;
        public Func<bool> Enough;
        public string Layout = "auto";
        public string Side = "auto";
        public double TagGap = -1d;
        public bool Stack = true;
        public bool MakeRoom = true;
        public double KnotReach = 1d;
        public int AreaSpots = 60;
        public bool Uncross = true;
        public int Repair = 3;
        public int RepairEject = 3;
        public bool RepairWide = true;
        public bool RipUp = true;
        public int RipUpRounds = 1;
        public bool RepairPlateau = true;
        public int RepairTries = 4;
        public int RepairLast = 2;
        public bool RepairStrictGap = true;
        public bool RepairLane = true;
        public double GrazeMm = 0.05;
        public bool CleanFirst = true;
        public bool AcrossPass = true;
        public int Restarts = 1;
        public bool SquareRows = true;
        public bool SquareCross = true;
        public bool SquareRed = true;
        public bool SquareEject = true;
        public bool RowCombLast = true;
        public bool CombLowFirst = true;
        public bool CombEnds = true;
        public bool CombClean = true;
        public bool CombRepair = true;
        public bool CombSplit = true;
        public bool RoomFirst = true;
        public bool CombTight = true;
        public bool RoomCloser = true;
        public bool RoomSquareAll = true;
        public bool LevelLeaders = true;
        public bool RoomComb = true;
        public bool ColumnAlign = true;
        public bool ColumnBeside = true;
        public bool Gather = true;
        public bool OffPlants = true;
        public bool Steadiness = true;

        /// <summary>
        /// MemberwiseClone makes a shallow copy: value fields are copied, but Bubble, Ladder,
        /// Clumps and the Cancel and Enough delegates stay shared with the original. Changing a
        /// field inside the copy's Ladder therefore changes the source's Ladder too.
        /// </summary>
        internal TidyOptions Copy()
        {
            return (TidyOptions)MemberwiseClone();
        }
    }

    /// <summary>
    /// Every list and O are created with the instance, so callers can add to them at once; K and M
    /// start at 0.2 and 1.
    /// </summary>
    public sealed class TidyInput
    {
        public BoxD Bounds;
        public string What;
        public List<TidyTarget> Targets = new List<TidyTarget>();
        public List<TidyCrown> Crowns = new List<TidyCrown>();
        public List<Pt[]> KeepOff = new List<Pt[]>();
        public List<TidyHatch> Hatches = new List<TidyHatch>();
        public List<TidyHatch> Covers = new List<TidyHatch>();
        public List<TidyExisting> Existing = new List<TidyExisting>();
        public List<TidyFixed> Fixed = new List<TidyFixed>();
        public double K = 0.2;
        public double M = 1d;
        public TidyOptions O = new TidyOptions();
    }

    public sealed class TidyTag
    {
        public string Id;
        public string Code;
        public int Qty;
        public TidyKind Kind;
        public double X;
        public double Y;
        public List<Pt> Leader;
        public Pt Bend;
        public Pt Anchor;
        public string AnchorId;
        public double AnchorR;
        public int Side;
        public double Land;
        public string How;
        public bool Clear;
        public bool Forced;
        public bool Gathered;
        public bool Packed;
        public bool Hole;
        public bool NoRoom;
        public bool ToGetOut;
        public double Reach;
        public bool Under;
        public bool Past;
        public bool LandingPast;
        public TidyTarget Target;
    }

    public sealed class TidyUnits
    {
        public double MmPerDu;
        public double K;
        public double M;
        public double DuPerCell;
        public double CellMm;

        /// <summary>
        /// Returns the reciprocal of DuPerCell, so a DuPerCell of 4 gives 0.25. Zero or a negative
        /// DuPerCell returns 1 instead of dividing by zero or going negative.
        /// </summary>
        public double PerCell
        {
            get { return DuPerCell > 0d ? 1d / DuPerCell : 1d; }
        }
    }

    public sealed class TidyLimits
    {
        public double From;
        public double To;
        public double LandTo;
        public int Past;
        public int Under;
        public int LandPast;
        public double PastLongest;
        public double UnderShortest;
        public double LandLongest;

        /// <summary>
        /// True when the three counters sum above zero: Past 0, Under 2 and LandPast 0 sum to 2, so
        /// Any is true.
        /// </summary>
        public bool Any
        {
            get { return Past + Under + LandPast > 0; }
        }
    }

    public sealed class TidyResult
    {
        public string Layout;
        public string Pick;
        public int Stacks;
        public int Crowded;
        public int NoRoom;
        public double Ms;
        public bool Stopped;
        public bool OutOfTime;
        public string Cut;
        public double TooFarBefore;
        public bool Reused;
        public double Score;
        public int StoppedEarly;
        public TidyResult Kept;
        /// <summary>
        /// Tags and Limits are built with the instance, so a fresh result is empty rather than
        /// null; Kept, a nested result, stays null unless set.
        /// </summary>
        public List<TidyTag> Tags = new List<TidyTag>();
        public TidyLimits Limits = new TidyLimits();
    }

    internal sealed class NearTry
    {
        public TTag T;
        public string Kind;
        public string Why;
        public double Reach;
        /// <summary>
        /// Starts at -1 rather than the int default of 0.
        /// </summary>
        public int Blocker = -1;
    }

    internal sealed class NearWhy
    {
        public int I;
        public TTag Tag;
        public string What;
        public List<NearTry> Tries = new List<NearTry>();
    }
}
