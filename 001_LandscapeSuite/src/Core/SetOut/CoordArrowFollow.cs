using System;

namespace LandscapeSuite.Core.SetOut
{
    /// <summary>
    /// Whether a coordinate arrow's block must be reshaped or resized — pure rules, so they run
    /// without AutoCAD.
    /// </summary>
    public static class CoordArrowFollow
    {
        /// <summary>The arrow is only redone where its angle is known and its style, its tag or its A line differs.</summary>
        public static bool Reshape(bool known, bool styleDiffered, bool tagDiffers, bool aLineDiffers)
        {
            // An unknown angle never triggers a reshape, whatever differs.
            return known && (styleDiffered || tagDiffers || aLineDiffers);
        }

        /// <summary>
        /// Whether the arrow must be resized: the style's length, when it was read (<c>styleWas</c>
        /// is not negative), or the tag's length differs from the wanted one by more than a
        /// roundoff allowance of 1e-9 × |wanted| (at least 1e-9).
        /// </summary>
        public static bool Resize(double wanted, double styleWas, double tagNow)
        {
            // The tolerance is relative for large lengths and absolute for small ones: wanted 5000
            // gives 5e-6, and wanted 0.2 gives 1e-9.
            double eps = 1e-9 * Math.Max(1.0, Math.Abs(wanted));
            // A negative styleWas means the style length was not read, so only the tag is
            // compared.
            return (styleWas >= 0.0 && Math.Abs(styleWas - wanted) > eps) || Math.Abs(tagNow - wanted) > eps;
        }
    }
}
