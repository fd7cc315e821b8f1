using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.Borders
{
    // One border, as the Border editor produces it.
    public sealed class BorderResult
    {
        public List<Lay.LayPt>   Inner;
        /// <summary>
        /// Computed on every read from the current Pieces, so it never goes stale, but each access
        /// recounts the whole list.
        /// </summary>
        public BorderTally Tally => BorderTally.Of(Pieces);
        /// <summary>
        /// Starts empty rather than null, so Tally and callers can iterate without a check.
        /// </summary>
        public List<BorderPiece> Pieces  = new List<BorderPiece>();
        public List<ButtCorner>  Corners = new List<ButtCorner>();
        public int[]  Src;             // original edge behind each vertex (intersections: as far as matches)
        public double Run;             // the run's total length
        // curve: how far the curve got before running into the limit
        public double CurveOpen;
        public bool   CurvePastLimit;
        public double CurveTaperOpen;  // where the taper actually ended
    }
    public struct ButtCorner
    {
        public int    Index;           // vertex along the run
        public Lay.LayPt At;
        public bool   HThrough;
        /// <summary>
        /// Only the constructor sets all three fields together; a default ButtCorner has Index 0
        /// and HThrough false.
        /// </summary>
        public ButtCorner(int index, Lay.LayPt at, bool hThrough) { Index = index; At = at; HThrough = hThrough; }
    }
}
