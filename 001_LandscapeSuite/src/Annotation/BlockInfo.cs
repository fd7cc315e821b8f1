using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Annotation
{
    /// <summary>
    /// One placed symbol as the tagging reads it: where it stands, whose it is and how much room it takes.
    /// </summary>
    public class BlockInfo
    {
        public Point2d P;            // insertion point (world X/Y)
        public string Owner;         // the block reference's handle (or a stand-in key)
        public string Pid;           // the item it places
        public string Vk;            // its variant key, null or empty for the plain item
        public Point2d[] Hull;       // world outline, null when unread
        public double[] Rect;        // {xmin, ymin, xmax, ymax} when there is no hull

        /// <summary>
        /// The key instances are grouped by: the item, and its variant where it has one, so two
        /// variants of one item never share a clump.
        /// </summary>
        public string Mark => Pid == null ? null : (string.IsNullOrEmpty(Vk) ? Pid : Pid + "|" + Vk);
    }
}
