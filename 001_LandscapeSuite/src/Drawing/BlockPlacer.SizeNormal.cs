using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        /// <summary>
        /// A just-placed sized reference's size record brought to its full form: the size words
        /// trimmed, and the length, width and height it names (L×W×H, as VariantCode reads a size)
        /// filled where they are not given; a given field stands. Written under LS_BLOCK in place
        /// of what the reference carried. A reference with no size words is left as it is.
        /// </summary>
        internal static AppliedSize Normalize(BlockReference br, Transaction tr, AppliedSize size)
        {
            if (br == null || size == null || string.IsNullOrWhiteSpace(size.Size)) return size;
            string l, w, h;
            VariantCode.SplitSize(size.Size.Trim(), out l, out w, out h);
            var full = new AppliedSize(size.Size.Trim(),
                string.IsNullOrEmpty(size.L) ? l : size.L,
                string.IsNullOrEmpty(size.W) ? w : size.W,
                string.IsNullOrEmpty(size.H) ? h : size.H,
                size.Diameter, size.SeatHeight, size.Unit, size.Code);
            full.Write(br, tr);
            return full;
        }
    }
}
