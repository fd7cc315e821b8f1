namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Holds no members.
    /// </summary>
    public static class AnnoShow
    {
    }
}

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The ways a drawn item can be matched against a stored row when the two are compared.
    /// </summary>
    public enum Recognised { Stranger, Same, TakeRowId, RowTakesFileId, Moved, Copy, Twin, Adopt }

    public enum ScalePair { Agree, NotSet, Disagree }
}
