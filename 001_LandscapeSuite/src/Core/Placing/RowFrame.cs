using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// The row-walk coordinate frame: origin, edge-parallel direction, and the
    /// fill side.
    /// </summary>
    public sealed class RowFrame
    {
        public double Angle;       // edge-parallel direction
        public LayPt Origin;       // a point on the edge
        /// <summary>
        /// Rows are walked from the origin over this length.
        /// </summary>
        public double EdgeLength;  // walk extent along the edge
        /// <summary>
        /// Which side of the edge the fill lies on; multiplies the row offset direction.
        /// </summary>
        public int Side = 1;
        public bool Clear = true;
    }
}
