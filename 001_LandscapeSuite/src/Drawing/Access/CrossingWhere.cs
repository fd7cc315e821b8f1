using LandscapeSuite.Core.Access;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>
    /// Where a crossing is being laid, as the clicks found it: the site on the aisle edge, the
    /// aisle's width measured across to each side (0 where no far edge was found), the width the
    /// profile assumes where none was, the edge's level, and whether the near side is fixed.
    /// Lengths in millimetres.
    /// </summary>
    public sealed class CrossingWhere
    {
        /// <summary>The pick: the crossing's frame on the aisle edge.</summary>
        public CrossingSite Site = new CrossingSite();

        /// <summary>The aisle's width the profile gives, used where nothing was measured.</summary>
        public double Assumed = 6000;

        /// <summary>The edge's elevation, in drawing units.</summary>
        public double Z;

        /// <summary>The side was given, so it does not follow the cursor.</summary>
        public bool Fixed;

        /// <summary>Measured across the aisle to the left (+1) and to the right (-1) of the edge.</summary>
        public double AcrossLeft, AcrossRight;

        /// <summary>True when a far edge was found across the aisle on that side.</summary>
        public bool Measured(int side)
        {
            return (side < 0 ? AcrossRight : AcrossLeft) > 0;
        }

        /// <summary>The aisle's width on that side: as measured, else as assumed.</summary>
        public double WidthOn(int side)
        {
            return Measured(side) ? (side < 0 ? AcrossRight : AcrossLeft) : Assumed;
        }
    }
}
