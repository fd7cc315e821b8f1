namespace LandscapeSuite.Core.Codes
{
    /// <summary>
    /// One chip in the left-to-right chain the gap analysis works over: its number,
    /// its state, and the code, key, item and issued revision it stands for.
    /// </summary>
    public sealed class GapChip
    {
        public int Number;
        public ChipState State;
        /// <summary>
        /// Slides and Closes are independent flags, kept beside State.
        /// </summary>
        public bool Slides, Closes;
        public string Code = "", Key = "", ItemName = "", IssuedRev = "";
    }
}
