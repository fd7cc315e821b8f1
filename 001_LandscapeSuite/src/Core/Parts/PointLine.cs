namespace LandscapeSuite.Core.Parts {
    /// How a piece is fixed.
    public enum FixWay { None, Surface, Root, InGround, Free, Wall }

    /// How a piece reads.
    public enum PartView { Plan, Front, Section }

    /// How much detail a piece is drawn with.
    ///   None (also Lowest)  no parts, only the outline
    ///   Drawing             the drawing's own level, read as Medium
    public enum PartLevel { Coarse, Medium, Fine, None, Lowest = None, Drawing }

    /// How a piece is given.
    public enum PartForm {
        /// <summary>
        /// None comes first so that an unset value falls to it.
        /// </summary>
        None,
        SlatsAlong, SlatsAcross, Solid, Sheet, Boards, Frame, Legs, Post, Spine, Bracket, Back, Arm,
        Layer, Liner, Pad, Strip, Root, Socket, Bolt, Cap, Head, Band, Collar, Hoop, Line, Cage, Box,
        Item, Zone, Mesh, Glass, Seat, Body, Cladding, Fill,
    }

    /// Where a part goes.
    public enum PartRole {
        /// <summary>
        /// Each role says where a part is put against the line or area it is laid on.
        /// </summary>
        Follow,    // joined end to end along the line
        Spaced,    // along it at a set gap
        Corner,    // at every bend
        End,       // at the two ends
        Fill,      // scattered inside an area
        Below,     // below
        Joints,    // at the joints
        Places,    // at the places
        /// <summary>
        /// None comes last here, so it is not the default value of a PartRole.
        /// </summary>
        None,
        Sides      // along the sides
    }

    /// What a seat has.
    public enum SeatMix { None, BackAndArms, BackOnly, ArmsOnly, Perch }

}

namespace LandscapeSuite.Core.Walkways {

    /// Plans how a span is crossed.
    public interface ICrossingPlanner {
        /// <summary>
        /// Every span gets its own plan from the planner.
        /// </summary>
        WalkwayCrossingPlan Plan(WalkwayCrossingSpan span);
    }

    /// What a drawn line means.
    ///   Aisle    an aisle
    ///   Bay      a parking bay
    ///   Painted  a painted crossing line
    ///   Island   an island
    ///   Own      a line on its own
    ///   Outside  outside, ignored
    ///   Refuge   a refuge
    public enum WalkwayClass { Aisle, Bay, Painted, Island, Own, Outside, Refuge }
}
