using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A layout's own paper viewport — the overall one the paper lists first, which shows the
    /// sheet itself and is never a view onto the model. Readers that walk a layout's viewports
    /// leave it out.
    /// </summary>
    public static class PaperViewport
    {
        /// <summary>The viewport the layout lists first (its paper viewport); null when it lists none.</summary>
        public static ObjectId ListedFirst(Layout lay)
        {
            if (lay == null) return ObjectId.Null;
            try
            {
                var vps = lay.GetViewports();
                if (vps != null && vps.Count > 0) return vps[0];
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// True for the paper viewport: the one listed first, or, where the layout lists none
        /// (not yet shown), the viewport numbered 1 in it.
        /// </summary>
        public static bool Is(Viewport v, ObjectId listedFirst)
        {
            if (v == null) return false;
            if (!listedFirst.IsNull) return v.ObjectId == listedFirst;
            try { return v.Number == 1; }
            catch { return false; }
        }
    }
}
