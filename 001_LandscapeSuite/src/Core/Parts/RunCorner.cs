namespace LandscapeSuite.Core.Parts
{
    /// a bend in a run: where it lies along the run, how far it turns, where it stands, and its number
    public sealed class RunCorner
    {
        /// <summary>
        /// S is the position along the run, Turn how far it turns, and Bx, By where the bend
        /// stands.
        /// </summary>
        public double S, Turn, Bx, By;
        public int Number;
    }
}
