using System.Collections.Generic;

namespace LandscapeSuite.Drawing.Presentation
{
    /// <summary>What "Dress once" did: how many species were dressed, how many instances, how many
    /// moved to their own definition, refreshed or left as dynamic symbols, and what was skipped.</summary>
    public sealed class PresDressReport
    {
        public int Species, Instances, Retargeted, Skipped;
        public int Dynamic, Refreshed;
        /// <summary>
        /// Only Species and Instances always appear; each other count is added only when above
        /// zero, e.g. 3 species, 12 instances and 2 skipped read "3 species dressed · 12 instances
        /// · 2 skipped".
        /// </summary>
        public string Line()
            => Species + " species dressed · " + Instances + " instances"
               + (Retargeted > 0 ? " · " + Retargeted + " moved to their own definition" : "")
               + (Refreshed > 0 ? " · " + Refreshed + " symbols refreshed from the drawing's block" : "")
               + (Dynamic > 0 ? " · " + Dynamic + " dynamic symbols left as they are (their state would be lost)" : "")
               + (Skipped > 0 ? " · " + Skipped + " skipped" : "");
        /// <summary>
        /// Notes is not part of Line.
        /// </summary>
        public List<string> Notes = new List<string>();
    }
}
