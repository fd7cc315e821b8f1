using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing {
    /// How a run along a drawn line meets its ends.
    ///   FromStart   from the start, going forward
    ///   FitEnds     from the start, squeezed to reach the end
    ///   Half        half a space before the first and after the last
    ///   ToTheEnds   first piece at the start, last at the end, the middle divided
    public enum StartEnd {
        /// <summary>
        /// The order of these values is their number, so stored settings read back as another value
        /// if they are reordered.
        /// </summary>
        FromStart, FitEnds, Half, ToTheEnds,
    }

    /// How the grid is laid on the area.
    ///   Triangular  alternate rows offset by half a piece
    ///   Square      rows square to each other
    ///   Natural     a loose, natural spread
    public enum FillGrid {
        /// <summary>
        /// Triangular rows sit half a piece apart, so they need a different row step from Square.
        /// </summary>
        Triangular, Square, Natural,
    }

    /// How a field boundary is given.
    ///   Touch      the pieces already placed around the edge
    ///   Card       from the card
    ///   Typed      typed in
    public enum FillClose {
        /// <summary>
        /// Touch relies on pieces already being placed around the edge, so it has nothing to go on
        /// in an empty area.
        /// </summary>
        Touch, Card, Typed,
    }

    /// Where the grid starts laying.
    ///   LongEdge  from the longest edge, along it
    ///   Ucs       from the user co-ordinate system, along its x
    ///   Line      along a line given, so the rows follow it
    public enum FillRows { LongEdge, Ucs, Line, }

    /// How the areas to fill are picked.
    public enum FillPick { ClickInside, PickOutlines, DrawIt }

    /// What happens at a corner where the line turns.
    ///   OnEvery    a piece on every corner
    ///   LeftClear  the corner left clear
    ///   Ignore     corners ignored
    public enum Corners { OnEvery, LeftClear, Ignore }

    /// The measure for places on a line and from a point.
    ///   Centres   the distance between the centres of one piece and the next
    ///   ClearGap  the gap between one piece and the next
    public enum PointMeasure { Centres, ClearGap }

    /// How the pieces on a run face.
    ///   AsDrawn    as the pieces were drawn
    ///   Toward     toward the line
    ///   Away       away from the line
    public enum PointFacing { AsDrawn, Toward, Away }

    /// Where pieces are laid from.
    ///   Click      from the click
    ///   FromLine   from a drawn line, along it
    ///   AtPoints   at the line's own points
    ///   FromPoint  from a picked point
    public enum PlaceWhere { Click, FromLine, AtPoints, FromPoint }

    /// How a piece's face is decided.
    ///   NearestEdge  to the edge nearest to it
    ///   ClickTheWay  you click which way each one faces
    ///   Fixed        one direction for all of them
    public enum PieceFaces { NearestEdge, ClickTheWay, Fixed }

    /// Which way every piece faces.
    public enum Facing { FacePath, Along, Fixed, None }

    /// How a wire is drawn.
    public enum WireKind { Off, Lazy, Straight }

    /// One action on one wire, for Undo and Redo.
    public enum EditKind { Moved, LeftOut, Swapped }

    /// What a relay does.
    public enum RelayDo { Move, Lay, Erase, KeepOut }

    /// Where the count of a run starts.
    public enum RunCountFrom { Start, Middle, Point }

    /// How a run meets its ends.
    public enum RunEnds { Start, Fit, Half }

    /// The rhythm of a run.
    ///   None       every piece the same
    ///   EveryNth   a change on every nth piece
    ///   Pattern    a repeating pattern
    public enum RunRhythm { None, EveryNth, Pattern }

    /// Which sides of the line a run is laid on.
    public enum RunSides { One, Both, Staggered }
}
