namespace LandscapeSuite.Core.Placing
{
    /// <summary>The run's own shapes, in ARTWORK units: the chosen edge,
    /// the other edge, and the side of the edge the set runs out on.</summary>
    public sealed class RunGeometry
    {
        public RunPath Edge, Other;
        /// <summary>
        /// Side of the edge the set-out runs on; defaults to 1.
        /// </summary>
        public int Side=1;
    }
}
