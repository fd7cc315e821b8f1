using System.Collections.Generic;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>What the key plan box shows: the site outline, the cuts and their numbers, and how it is fitted.</summary>
    public sealed class TbKeyFit
    {
        public List<double[]> Site = new List<double[]>();
        public List<double[][]> Cuts = new List<double[][]>();
        public List<string> Labels = new List<string>();
        /// <summary>
        /// One position per cut, in the same order as Cuts and Labels.
        /// </summary>
        public List<double[]> LabelAt = new List<double[]>();   // each number where its cut is
        public int Lit = -1;                                    // the cut on this sheet
        /// <summary>
        /// Empty only when there is neither a site outline nor any cut.
        /// </summary>
        public bool Empty { get { return Cuts.Count == 0 && Site.Count == 0; } }
        public double MoveX, MoveY, Scale;
    }
}
