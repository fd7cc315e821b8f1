namespace LandscapeSuite.Core.Lighting {
    /// What one drawn thing is.
    ///   Line, a straight run
    ///   Circle, a full ring
    ///   Arc, a curved run between two angles
    ///   Poly, a shape joined up piece by piece
    ///   Dot, a lone point
    public enum InkKind { Line, Circle, Arc, Poly, Dot }

    /// What one drawn thing stands for.
    ///   Mark    a mark
    ///   Anchor  an anchor
    ///   Body    the body itself
    ///   Beam    a beam of light
    ///   Tick    a tick
    public enum InkPart { Mark, Anchor, Body, Beam, Tick }
}
