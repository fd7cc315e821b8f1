namespace LandscapeSuite.Core.Access
{
    /// <summary>One selectable end in a crossing plan, with the reason when it is not offered.</summary>
    public sealed class CrossingChoice
    {
        public CrossingType Type;
        public bool Amber = false;
        public string Word = "";
        public string End = "";
        public string Why = "";
        /// <summary>
        /// Starts offered; Why is only meant to carry text when Offered is false.
        /// </summary>
        public bool Offered = true;
    }
}
