
namespace LandscapeSuite.Core.Laying {
    /// One thing to judge, already pulled out of the drawing.
    ///   Line     a line
    ///   Fill     a filled thing
    ///   Text     a text string
    ///   Hatch    hatching
    public enum PaperKind { Line, Fill, Text, Hatch }

    /// What the check found.
    public enum PaperProblemKind { Touching, TooClose, LeaderTooLong, SmallText, GreyHatch }

    /// What a shape is filled with.
    public enum ShapeFill { AnotherTile, Rings, LeftEmpty, Planting, None }

    /// What kind of shape is laid.
    public enum ShapeKind { Pit, Inlay, Motif, Border, Circle }

    /// The outline of a shape.
    public enum ShapeOutline { Circle, Rectangle, Polyline, Picked, Press }

    /// Which sheets a check lists.
    public enum SheetChip { Look, Reads, NotRead, All }

    /// Every problem a sheet check can report.
    public enum SheetKind {
        /// <summary>
        /// The first five names match PaperProblemKind in the same order; keep them lined up if
        /// either list changes.
        /// </summary>
        Touching, TooClose, LeaderTooLong, SmallText, GreyHatch,
        SizedForAnotherScale, ThinLine, TextOverHatch, SmallSymbol, SmallDashes,
        NearWhite, XrefMissing, OffScale, NotLocked, AnnoScale,
        /// <summary>
        /// AskEnlargement is a question put to the user rather than a fault found on the sheet.
        /// </summary>
        TextOverText, PlotStyle, PrintsNothing, Overlap, AskEnlargement,
    }

    /// What a sheet is.
    public enum SheetType { Plan, Enlargement, Section, KeyPlan, Presentation }
}
