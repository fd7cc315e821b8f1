namespace LandscapeSuite.Core
{
    /// <summary>Where the answer goes when it is a code: the project that is open, the
    /// card's own project, or nowhere.</summary>
    public enum HoverCodeFrom { OpenProject, OwnProject, None }

    public enum HoverSide { Right, Left, Below, Above }

    public enum HoverStage { None, Label, Card }

    /// <summary>
    /// The reasons a hover tooltip stays quiet instead of showing.
    /// </summary>
    public enum HoverQuietWhy
    {
        NotInFront,
        CursorOff,
        UndoHolds,
        CommandRunning,
        TransactionOpen,
        NoProject,
        Unread,
        Rehooked,
        ShowUp,
        ChangedUp,
        WindowOver
    }
}
