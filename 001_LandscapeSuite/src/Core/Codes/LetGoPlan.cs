using System.Collections.Generic;

namespace LandscapeSuite.Core.Codes
{
    // What Let It Go will say and do, before anything is touched.
    public sealed class LetGoPlan
    {
        /// <summary>
        /// Trimmed as given; it need not be a valid numbered code.
        /// </summary>
        public string Code = "";          // the item's numbered code, "PNLA- 02"
        public string Key = "";
        public string ItemName = "";
        public bool Releases;             // already erased: its number is freed
        public string IssuedRev = "";
        public readonly List<Slide> Slides = new List<Slide>();  // codes behind it that move down
        /// <summary>
        /// When set, the other fields may be partly filled or still empty.
        /// </summary>
        public string Blocked = "";       // non-empty: nothing happens; this is why
        public bool Ok => Blocked.Length == 0;
        public string Title = "";
        public string Body = "";          // what actually happens
    }
}
