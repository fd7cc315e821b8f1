namespace LandscapeSuite.Core.SetOut
{
    /// <summary>One point to tag.</summary>
    public sealed class CoordAnchor
    {
        /// <summary>The anchor's kind; 'P' by default.</summary>
        public char Kind = 'P';
        /// <summary>
        /// Empty by default, so it is never null.
        /// </summary>
        public string Handle = "";
        public string Id;
        public double X, Y, Z;        // the drawing's own coordinates
    }

    /// <summary>One tag's laid result.</summary>
    public sealed class CoordLaid
    {
        public string Id;
        public double ArrowX, ArrowY;
        public double Angle;          // leader bearing
        public double Len;
        public double Land;           // the leader's landing length
        /// <summary>
        /// Matches Plan, where any side of zero or more counts as +1.
        /// </summary>
        public int Side;              // +1 east / −1 west
        public double CentreX, CentreY; // where the bubble centres
        public double BendX, BendY;
        public bool Clear;
        public bool Past;
        public bool Under;
        public bool LandingPast;
    }
}
