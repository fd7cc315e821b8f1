/*
 * Holds the data behind the live reading: LayingLive reads the bench's figures from LayingFacts
 * and builds arrays of LiveLine from them. LiveLine is one line of text with its tone, an optional
 * button and tip. LayAnswerGate is a one-shot latch: a send goes through once, then waits for
 * Reset.
 */
using System.Collections.Generic;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    public sealed class LayAnswerGate
    {
        private bool _sent;
        /// <summary>
        /// Checks and sets in one call, so the first caller gets true and claims the send, and
        /// every later call gets false until Reset.
        /// </summary>
        public bool TrySend()
        {
            if (_sent) return false;
            _sent = true;
            return true;
        }
        public void Reset() { _sent = false; }
        public bool Sent { get { return _sent; } }
    }
    /// <summary>One line of the live reading with what its button controls: the Band tone on Band, one more ring's colours on
    /// one more ring, Take It where picking takes it.</summary>
    public sealed class LiveLine
    {
        /// <summary>
        /// The constructor stores "" for null text, so Text starts non-null.
        /// </summary>
        public string Text;
        public LiveTone Tone;
        /// <summary>
        /// When set, NewSaid leaves the line alone, and Fits adds the button's width plus 6 to the
        /// text's width before comparing against LiveWidth, 236.
        /// </summary>
        public string Button;
        /// <summary>
        /// UnitSaid fills this with the unit's whole words, then a newline and the text the first
        /// line had before.
        /// </summary>
        public string Tip;
        public LiveLine(string text, LiveTone tone = LiveTone.Plain, string button = null) { Text = text ?? ""; Tone = tone; Button = button; }
        /// <summary>
        /// Appends the button in brackets, e.g. "Best Cuts: 2 slivers · 40 % [Take It]".
        /// </summary>
        public override string ToString() { return Text + (Button != null ? " [" + Button + "]" : ""); }
    }
    /// <summary>What's on the bench, as it stands: nothing touched, nothing laid.</summary>
    public sealed class LayingFacts
    {
        public string Item = "";
        public string Size = "";
        public string UnitWords;
        public string UnitWhole;
        public string HatchPattern;
        public LayBond Bond;
        public double AreaM2;
        public string AreaName;
        /// <summary>
        /// When FollowCounted is false, PiecesLine shows this count with Slivers, or with ≈ while
        /// Counting or Estimated.
        /// </summary>
        public long Pieces;
        public System.Collections.Generic.List<string> SetSizes = new System.Collections.Generic.List<string>();
        public int Slivers;
        public bool Estimated;
        public bool BestKnown;
        public int BestSlivers;
        /// <summary>
        /// These counts default to 1, so Many reads them in the singular, e.g. "1 area · 1 floor".
        /// </summary>
        public int AreaCount = 1;
        public int NewAreas;
        public double NewM2;
        public double RunM2;
        public bool NewHere;
        public bool HatchTurns;
        public int FloorCount = 1;
        public int ThisFloorAreas = 1;
        /// <summary>
        /// These are shares from 0 to 1, and Pct shows 1 as "100". Field compares their rounded
        /// percents: 0.334 and 0.336 both give "33", so it reads "Best Cuts gives the same start".
        /// </summary>
        public double Smallest = 1d;
        public double BestSmallest = 1d;
        public bool Counting;
        public bool BestNotTried;
        public string Refusal;
        public string RefusalFix;
        public string FollowWords;
        public string FollowWorking;
        /// <summary>
        /// When true, PiecesLine reads Pieces with FollowCut and FollowThin instead of Slivers.
        /// </summary>
        public bool FollowCounted;
        public int FollowCut;
        public int FollowThin;
        public string BandItem;
        public string BandSize;
        public string BandKind;
        public double BandLengthM;
        public double BandM2;
        public double FieldM2;
        public int BandPieces;
        public int BandFull;
        public int BandCut;
        public bool HoverUnheld;
        public string BandSits;
        public string BandOfferedFrom;
        public bool BandOnPaving;
        public int LinesRead;
        public int LookLines;
        public int WornBy;
        public string BorderRound;
        public int BorderHosts;
        public string ShapeUnit = "setts";
        public string ShapeTitle;
        public string ShapeWith;
        public int ShapePieces;
        public int ShapeWhole;
        public int ShapeTapered;
        public int CentreStones;
        public bool DrawingShape;
        public string DrawingWhat = "circle";
        public bool ShapesNotBuilt;
        public bool ShapeEngine;
        public double ShapeM2;
        public int ShapeGiven;
        public int ShapeLifted;
        public int ShapeNamed;
        public int ShapesInRun;
        public System.Collections.Generic.List<string> ShapeRingLines = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<int> ShapeRingLay = new System.Collections.Generic.List<int>();
        public string ShapeRefused;
        public bool ShapeRemoving;
        public bool ShapePlaced;
        public bool FieldLaid;
        public string ShapeRingsLine;
        public string ShapeMiddleLine;
        public string ShapeMoved;
        public System.Collections.Generic.List<string> BuildUps = new System.Collections.Generic.List<string>();
        public int MixColours;
        public System.Collections.Generic.List<string> MixNames = new System.Collections.Generic.List<string>();
        public bool HasTree;
        public bool HasIslands;
        public bool HasSeams;
    }
}
