using System.Collections.Generic;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>One line a run lays along: its side and row, its offset
    /// and the parts it is made of.</summary>
    public sealed class RunLine
    {
        /// <summary>
        /// Side and row this line was built for in the run.
        /// </summary>
        public int Side,Row;
        public bool First;
        public double Dist;
        public bool FromClosed;
        public RunPath Source;
        public List<RunPath> Parts=new List<RunPath>();
        public RunOffset.Map Map;
        public int Shifts;
    }
    public sealed class RunLines
    {
        public RunPath SetOut;
        public List<RunLine> Lines=new List<RunLine>();
        public bool TwoEdges;
        public int OtherSide;
        public bool OneOnLine;
        public string Warn;
        /// <summary>
        /// Held only within the assembly.
        /// </summary>
        internal object EdgeRef,OtherRef;
        internal string Key;

    }
}
