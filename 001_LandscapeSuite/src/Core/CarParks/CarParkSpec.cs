/*
 * Holds the inputs of a car-park layout as public, mutable fields, where Auto (-1) marks a value
 * left for the planner to choose. Copy returns an independent spec: the point lists, holes,
 * rounded-site data and screens are rebuilt instead of shared.
 */
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// The parking planter's inputs.
    /// </summary>
    public sealed class CarParkSpec
    {
        /// <summary>
        /// Sentinel used as the default of Angle, IslandsEvery, Accessible and AccZoneMm; in the
        /// double AccZoneMm it becomes -1.0.
        /// </summary>
        public const int Auto = -1;
        public List<LayPt> Site = new List<LayPt>();
        /// <summary>Corner points and bulges for <see cref="Site"/>; null means square corners.</summary>
        public CarParkIslandBlock.Rounded SiteArcs;
        /// <summary>
        /// LoneIsland defaults to the same text as LonePainted.
        /// </summary>
        public const string LoneNone = "None", LonePainted = "Painted";
        public double IslandCrownMm;
        public LayPt EntryA, EntryB;
        public LayPt? Door;
        public List<List<LayPt>> Holes = new List<List<LayPt>>();
        public int Angle = Auto;
        public int IslandsEvery = Auto;
        public string IslandKind = "Planting";
        public string LoneIsland = "Painted";
        public string AisleEdges = "None";
        public string BendMiddle = "Divider";
        public int Accessible = Auto;
        public int Ev = 4;
        public string Force = "";
        public List<LayPt> Screens = new List<LayPt>();
        public double StripMm;
        public int StripEvery;
        public const int StripEveryDefault = 2;
        public double AccZoneMm = Auto;
        public string AccZoneSide = "Right";
        public bool AccZoneShare = true;
        public string AccZoneMark = "Stripes";
        public double AccStripeEvery = 500, AccStripeDeg = 45, AccStripeMm = 100;
        public int Family;
        public static readonly int[] Angles = { 90, 60, 45 };
        public CarParkSpec Copy()
        {
            // MemberwiseClone copies value fields and string references, but every list reference
            // still points at this spec until it is replaced below.
            var c = (CarParkSpec)MemberwiseClone();
            // Each hole is copied into its own new list, so editing a copied hole leaves the
            // source hole unchanged.
            c.Site = new List<LayPt>(Site); c.Holes = new List<List<LayPt>>();
            foreach (var h in Holes) c.Holes.Add(new List<LayPt>(h));
            c.SiteArcs = SiteArcs == null ? null
                       : new CarParkIslandBlock.Rounded { Pts = new List<LayPt>(SiteArcs.Pts), Bulges = new List<double>(SiteArcs.Bulges) };
            // A null Screens on the source becomes an empty list on the copy.
            c.Screens = new List<LayPt>(Screens ?? new List<LayPt>());
            return c;
        }
        /// <summary>Effective maintenance-strip width for this spec's IslandKind: zero without a strip, else the <see cref="StripPaths"/> entry when it has a positive one, else <see cref="StripMm"/>.</summary>
        public double StripEff => StripMm > 0 ? (StripPaths != null && StripPaths.TryGetValue(IslandKind ?? "Planting", out var v) && v > 0 ? v : StripMm) : 0;
        /// <summary>Strip width per <see cref="IslandKind"/>.</summary>
        public Dictionary<string, double> StripPaths;
    }
}
