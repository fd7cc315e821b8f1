using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using LandscapeSuite.Data;
namespace LandscapeSuite.Core.Types
{
    /// <summary>
    /// Which size a plant style's saved key or label picks from a list of
    /// sizes.
    /// </summary>
    public static class PlantSizePick
    {
        /// <summary>
        /// The size the list names for a style's saved key or label — by
        /// label, then by key, or the first where fallback asks.
        /// </summary>
        /// <param name="sizes">The sizes to look in.</param>
        /// <param name="keyOrLabel">The key or label the style's saved on.</param>
        /// <param name="fallback">Whether to speak for no answer.</param>
        /// <returns>The size, or null.</returns>
        public static BlockSize For(IList<BlockSize> sizes, string keyOrLabel, bool fallback)
        {
            // When the list does not pass PlantSizes.Shows, there is no answer, even with
            // fallback.
            if (!PlantSizes.Shows(sizes)) return null;
            BlockSize s = null;
            // A label match is tried before a key match, so a key that equals some other size's
            // label picks that label's size.
            if (!string.IsNullOrWhiteSpace(keyOrLabel))
                s = PlantSizes.ByLabel(sizes, keyOrLabel)
                    ?? PlantSizes.ByKey(sizes, keyOrLabel);
            // Fallback hands the labels in order and the saved value to PickOrFirst, and whatever
            // label it returns is looked up again by label.
            if (s == null && fallback)
                s = PlantSizes.ByLabel(sizes,
                    PlantSizes.PickOrFirst(PlantSizes.LabelsInOrder(sizes), keyOrLabel));
            return s;
        }

        /// <summary>
        /// A size's own key, '' where it has none.
        /// </summary>
        public static string KeyOf(BlockSize s)
        {
            // A null size or a size with no key both give an empty string, never null.
            return s == null ? "" : FurnitureSizes.KeyOf(s) ?? "";
        }
    }
}
