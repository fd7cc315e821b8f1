using System.Collections.Generic;

namespace LandscapeSuite.Core.Codes
{
    // Put It Back: what giving a live code another number will do, before
    // anything is touched.

    public sealed class PutBackPlan
    {
        public string Key = "";
        public string ItemName = "";
        public string From = "";
        public string To = "";
        public readonly List<Slide> Slides = new List<Slide>();
        /// <summary>
        /// Null when the move frees or takes no erased row.
        /// </summary>
        public CodeRow Absorbs;      // erased row whose number is handed on and dies here
        public string Blocked = "";
        public bool Ok => Blocked.Length == 0;
    }
}
