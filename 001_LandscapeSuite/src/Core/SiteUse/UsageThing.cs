using System.Collections.Generic;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>One item found in the drawing for a usage card — an area or a point, with its seats, shape, classification and the <see cref="Handle"/> of its geometry.</summary>
    public sealed class UsageThing
    {
        /// <summary>True for an area; false for a point or a curve.</summary>
        public bool IsArea;
        public double Area;                                  // m², IsArea only
        public int Seats;
        public string Sealer;
        public bool NewZone;
        public double Narrowest;
        public SiteShape Shape;
        public LayPt At;                                     // where a non-area item stands, when HasAt
        public bool HasAt;

        public string Handle = "";                           // the geometry's handle
        public string Pool = "";
        public string Library = "", Kind = "", KindFrom = "shelf";
        public string Item = "", Noun = "";
        public string RoleUsageId = "";
        public List<string> Wears = new List<string>();
        public string Under = "";
    }

    /// <summary>A usage stand of the readout — its name, its usage and its hint.</summary>
    public sealed class UsageStand
    {
        public string Name = "", Usage = "", Hint = "";
    }

    /// <summary>One (library · kind) group of the found items.</summary>
    public sealed class UsageKind
    {
        public string Key = "";
        public string Library = "", Kind = "";
        public string KindFrom = "shelf";
        public List<UsageThing> Things = new List<UsageThing>();
        public List<LandscapeSuite.Data.Usage> Offered = new List<LandscapeSuite.Data.Usage>();
        public List<UsageStand> Stands = new List<UsageStand>();
        /// <summary>The title reads "library ▸ kind"; a kind without a library reads as itself.</summary>
        public string Title => Library == Kind || Library.Length == 0 ? Kind : Library + " ▸ " + Kind;
        /// <summary>
        /// An empty group gives false, since it holds no areas to count.
        /// </summary>
        public bool AllAreas { get { foreach (var t in Things) if (!t.IsArea) return false; return Things.Count > 0; } }
    }
}
