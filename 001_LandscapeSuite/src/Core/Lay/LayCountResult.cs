/*
 * Holds counts of full, cut and sliver pieces, their outlines, a smallest value and a stop flag.
 */
using System.Collections.Generic;

namespace LandscapeSuite.Core.Lay
{
    public sealed class LayCountResult
    {
        public int Full;
        public int Cut;
        public int Slivers;
        /// <summary>
        /// Computed on each read, so it always matches the three counters.
        /// </summary>
        public int Pieces => Full + Cut + Slivers;
        public double Smallest = 1.0;
        public List<LayPt[]> CutTiles;
        public List<LayPt[]> SliverTiles;
        public bool Stopped;
    }
}
