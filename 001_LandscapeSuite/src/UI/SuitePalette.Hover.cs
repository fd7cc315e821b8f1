namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        /// <summary>The project's findings as Health last read them; null before the first read.</summary>
        internal LandscapeSuite.Core.ProblemList Problems { get { return _problems; } }
    }
}
