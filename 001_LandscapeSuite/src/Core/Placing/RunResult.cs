using System.Collections.Generic;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>One run's result, in ARTWORK units: the set-out line, the
    /// lines laid along, the pieces to draw with their search letters, and
    /// the run's numbers.</summary>
    public sealed class RunResult
    {
        public RunPath SetOut;
        /// <summary>This run's lines, each with the offset that drew it.</summary>
        public RunLines Lines;
        /// <summary>
        /// Total pieces cut from all lines; LineLost holds the per-line split.
        /// </summary>
        public int Dropped;
        public double LengthU,ActualU;
        public double FirstEndU,LastEndU;
        public int Stations,AltStations;
        public double AltU;
        public string Warn;
        public List<RunPiece> Pieces=new List<RunPiece>();
        /// <summary>
        /// Piece counts for letters A to D, by index.
        /// </summary>
        public int[] LetterCount=new int[4];
        public bool Lost;
        /// <summary>pieces cut per line.</summary>
        public int[] LineLost;
        /// <summary>the cover reach in ARTWORK units (-1 = none).</summary>
        public double ReachU=-1;
    }
}
