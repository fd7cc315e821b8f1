using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// One part a paste or an incoming script could introduce: how many,
    /// what it is named, its chip, its faults, and the words said about it.
    /// </summary>
    public sealed class IntakePart
    {
        public int Count;
        public string Name = "";
        public string Chip = "";
        /// <summary>
        /// Faults starts as an empty list, not null, so a part with no faults can be read without a
        /// null check.
        /// </summary>
        public List<string> Faults = new List<string>();
        /// <remarks>Plain text, never pre-colored — the page colors it at
        /// paint time.</remarks>
        public string Words = "";
    }
}
