namespace LandscapeSuite.Core
{
    /// <summary>The high-resolution snapshot a library block keeps beside its thumbnail, for the
    /// large look at it; filed in the thumbnail folder as the other pictures are.</summary>
    public static class HdSnapshot
    {
        /// <summary>Where a block's snapshot is kept, whether or not it is there yet.</summary>
        public static string CachePath(string blockId)
        {
            return ThumbnailService.ThumbPath("hd_" + ThumbnailService.Safe(blockId));
        }
    }
}
