namespace LandscapeSuite.Core.SiteUse {

    /// Where a marker stands against the thing it marks.
    public enum MarkerVerdict { OnIt, Moved, Unloaded, Gone, LineGone, LineMoved }
}
