/*
 * Shared enumerations for chips, drawing reads, file states, highlight cases, severity, tabs and
 * tiles, plus the ViewFit struct; two further namespaces add chip and comment states.
 */
namespace LandscapeSuite.Core
{
    public enum ChipTone { None, Red, Amber, Grey }

    public enum DrawingRead { NotYet, NoDrawing, Failed, Read }

    public enum DwgGroup { NeedsALook, WorkFiles, SheetFiles }

    public enum DwgPicture { Missing, Saved, SheetPaper, NoneWords }

    public enum DwgState
    {
        Ready,
        NotAtPath,
        OtherProject,
        NotStamped,
        OnNoSheet,
        OpenElsewhere,
        ReadOnly,
        ChangedSinceIssue
    }

    /// <summary>
    /// None is the last member, not the zero value, so a default LightCase is HoverOthers.
    /// </summary>
    public enum LightCase
    {
        HoverOthers,
        HoverSelf,
        HoverBed,
        HoverTag,
        TagOneUntagged,
        Changed,
        HealthShow,
        MissingTagsShow,
        HealedShow,
        PastLimits,
        Touching,
        SinceYouLooked,
        PointsAtNothing,
        AsItPrints,
        TableStale,
        TableColumn,
        Comment,
        HoverNotOurs,
        CloseTags,
        None
    }

    public enum Locates { Nowhere, File, Point, Entity }

    public enum Severity { Blocks, Decide, Know }

    public enum ShowSubject { Things, Tags }

    public enum TabSource { None, Card, Name, Asks }

    public enum TabState { None, NeverSaved, ThisProject, LockedOut, NoProject }

    public enum TilePaint { Paper, Drawing, Colour }

    /// <summary>
    /// As a struct, ViewFit is copied by value, and its default has Move false with every centre
    /// and size at zero.
    /// </summary>
    public struct ViewFit
    {
        public bool Move;
        public double Cx;
        public double Cy;
        public double W;
        public double H;
    }
}

namespace LandscapeSuite.Core.Codes
{
    public enum ChipState { Live, Pinned, Gap, Omitted, Hole }
}

namespace LandscapeSuite.Core.Comments
{
    public enum CommentState { ToFix, ToCheck, Done, LeftAsItIs }
}
