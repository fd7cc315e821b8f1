namespace LandscapeSuite.Core.SetOut {
    /// What the set-out shows.
    ///   None       nothing
    ///   Tags       tags at the points
    ///   Table      the table
    ///   Both       the table and the tags
    public enum SetOutShows { None, Tags, Table, Both, Unset = None }

    /// How points are told.
    ///   Dimensions  with dimensions
    ///   Labels      with labels
    ///   PointOnly   the point alone
    public enum DimMode { Dimensions, Labels, PointOnly }

    /// The co-ordinates a card reads in.
    public enum ReadsIn {
        World,   // world co-ordinates
        Base,    // from a base point
        Ucs,     // the user co-ordinate system
    }

    /// Where a referred position came back from in the drawing.
    ///   Fresh       as it was
    ///   LineMoved   the line has moved
    ///   ThingMoved  the thing no longer sits on the line
    ///   LineGone    the line is gone
    public enum FromVerdict { Fresh, LineMoved, ThingMoved, LineGone }

    /// Where a stored co-ordinate stands.
    public enum CoordVerdict { Fresh, Moved, Reads, Gone }

    /// The way a thing is set out.
    public enum SetOutWay { Hardscape, Points, Datum, Curves, Tags }

    /// One point worked out off a line: how far along and off it, the foot
    /// on the line, the line's direction there, and whether it was found.
    public struct Station {
        /// <summary>
        /// Found tells whether a foot on the line was found; the other fields only mean something
        /// when it is true.
        /// </summary>
        public double Along;
        public double Off;
        public double FootX;
        public double FootY;
        /// <summary>
        /// DirX and DirY give the line's direction at the foot, which Off is measured square to.
        /// </summary>
        public double DirX;
        public double DirY;
        public bool Found;
    }

    /// One point worked out off a curving line.
    public struct ChordOffset {
        /// <summary>
        /// Station is the distance along the curving line and Offset is the distance off it at the
        /// foot.
        /// </summary>
        public double Station;
        public double Offset;
        public double FootX;
        public double FootY;
        public double X;
        public double Y;
    }

    /// One arc: centre, radius, the two ends and the middle.
    public struct ArcPiece {
        /// <summary>
        /// Cx, Cy and R give the circle; X0,Y0 and X1,Y1 are its ends and Mx,My the middle, which
        /// tells which way the arc bends.
        /// </summary>
        public double Cx, Cy, R;
        public double X0, Y0;
        public double X1, Y1;
        public double Mx, My;
        /// <summary>
        /// Sweep is the angle the arc turns through between its two ends.
        /// </summary>
        public double Sweep;
    }
}
