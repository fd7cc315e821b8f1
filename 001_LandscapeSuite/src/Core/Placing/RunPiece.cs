namespace LandscapeSuite.Core.Placing
{
    /// <summary>One station along the run, in ARTWORK units.
    /// AngleDeg stays the TANGENT direction; RotDeg is the rotation the
    /// piece is drawn with.</summary>
    public sealed class RunPiece
    {
        public double X,Y;
        public int Letter,Side,Row,Station;
        public double Chainage, AngleDeg;
        public bool Mid;
        /// <summary>
        /// NaN until a rotation has been worked out for the piece.
        /// </summary>
        public double RotDeg=double.NaN;
    }
}
