using System.Collections.Generic;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>
    /// A working-zone rule: the shelf and piece it applies to, its built-in width, and how it is
    /// shown.
    /// </summary>
    public sealed class ZoneRule
    {
        /// <summary>The shelf the rule applies to.</summary>
        public string Shelf = "";
        /// <summary>The piece on that shelf the rule applies to.</summary>
        public string What = "";
        /// <summary>The built-in width in millimetres; 0 for none. Used by
        /// <see cref="ClearanceTiers.Mm"/> only when no setting or profile answers.</summary>
        public double DefaultMm;
        public string Label = "";
        public string Words = "";
        public string Shape = "";
        public string Link = "";
        public string Picture = "";
    }

    /// <summary>
    /// One placed piece of kit. SizeId chooses the size-specific override in ClearanceTiers.Mm.
    /// </summary>
    public sealed class ZonePiece
    {
        public string Handle = "";
        public string Name = "";
        public string Shelf = "";
        public string SizeId = "";
        public string SizeName = "";
        public LayPt[] Box = new LayPt[0];
    }

    /// <summary>A piece of kit's working zone: the ground within the rule's width of the kit, as a
    /// polygon the plan can draw, select and lay against.</summary>
    public sealed class WorkZone
    {
        public ZonePiece Piece;
        public ZoneRule Rule;
        /// <summary>The width the zone was drawn at.</summary>
        public double Mm;
        public List<LayPt> Outline = new List<LayPt>();
        /// <summary>Where <see cref="Mm"/> came from (<see cref="ClearanceTiers.TierSize"/> etc;
        /// empty when nothing did yet).</summary>
        public string Tier = "";
    }
}
