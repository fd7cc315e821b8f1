/*
 * Holds one usage entry: a pool code, display fields, the kinds it is offered to and its origin.
 * OfferedToKind tests the entry against a kind through SiteUse.UsageKinds.Matches. Copy returns a
 * copy whose OfferedTo list is separate from the original's.
 */
using System.Collections.Generic;
using System.Windows;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;
using SiteUse = LandscapeSuite.Core.SiteUse;

namespace LandscapeSuite.Data
{
    public class Usage
    {
        public const string PoolHard = "hs";
        public const string PoolSoft = "ss";
        public const string PoolFurn = "sf";
        public const string PoolLight = "lt";
        public const string PoolMark = "mk";
        public const string KindMarker = "Marker";
        public const string KindZone = "Usage Zone";
        /// <summary>
        /// The marker pool is left out, so anything looping over Pools sees only the other four.
        /// </summary>
        public static readonly string[] Pools = { PoolHard, PoolSoft, PoolFurn, PoolLight };
        public const string OriginLibrary = "library";
        public const string OriginChanged = "changed";
        public const string OriginProject = "project";

        public string Id { get; set; }                 // empty for a brand-new Usage
        public string Pool { get; set; } = PoolHard;
        public string Code { get; set; } = "";         // "03a"
        public string Name { get; set; } = "";
        public string Colour { get; set; } = "#9AA3AD";
        public System.Collections.Generic.List<string> OfferedTo { get; set; } = new System.Collections.Generic.List<string>();   // LS-USAGE-KINDS
        public string Words { get; set; } = "";
        public string Note { get; set; } = "";
        public string Source { get; set; } = "";
        public int Sort { get; set; }
        /// <summary>Where it was made: the library (given), or a project (the studio's own).</summary>
        public string Origin { get; set; } = OriginLibrary;
        public bool Hidden { get; set; }
        /// <summary>
        /// Both a changed library entry and a project-made one count as the project's; the library
        /// default gives false.
        /// </summary>
        public bool IsProjects { get { return Origin == OriginChanged || Origin == OriginProject; } }

        /// <summary>Offered to a kind? Matching is SiteUse.UsageKinds.Matches.
        /// Empty/unset kind → false.</summary>
        public bool OfferedToKind(string kind)
        {
            // A null list or an empty kind returns false without calling the matcher; otherwise
            // the first offered kind that matches ends the search.
            if (string.IsNullOrEmpty(kind) || OfferedTo == null) return false;
            foreach (string o in OfferedTo)
                if (LandscapeSuite.Core.SiteUse.UsageKinds.Matches(o, kind)) return true;
            return false;
        }

        public Usage Copy()
        {
            Usage u = (Usage)MemberwiseClone();
            // MemberwiseClone shares the list reference, so the list is rebuilt to keep changes to
            // the copy off the original; a null list becomes an empty one.
            u.OfferedTo = new System.Collections.Generic.List<string>(OfferedTo ?? new System.Collections.Generic.List<string>());
            return u;
        }

        public override string ToString() { return Name; }
    }
}
