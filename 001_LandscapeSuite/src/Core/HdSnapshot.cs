using System.IO;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>The high-resolution snapshot a library block keeps beside its thumbnail, for the
    /// large look at it; filed in the thumbnail folder as the other pictures are.</summary>
    public static class HdSnapshot
    {
        /// <summary>Where a block's snapshot is kept, whether or not it is there yet.</summary>
        public static string CachePath(string blockId)
        {
            var sb = new StringBuilder("hd_");
            foreach (char c in blockId ?? "") sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            string name = sb.ToString();
            string root = null;
            try { root = Db.LibraryRoot; } catch { root = null; }
            string dir = string.IsNullOrEmpty(root) ? ThumbnailService.ThumbsDir : LibraryHome.ThumbFolderIn(root, name);
            return Path.Combine(dir, name + ".png");
        }
    }
}
