/*
 * Turns a picked key into a paving item: the text before the first bar names the block, the rest
 * is the variant key, and a missing block or any failure gives null.
 */
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Drawing.Walkways
{
    public static partial class WalkwayDraw
    {
        /// <summary>The picked type — key is "blockId|variantKey". "blockId" alone picks
        /// with an empty variant key.</summary>
        public static BorderItem Item(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                int bar = key.IndexOf('|');
                // Only the first bar splits, so "b|v1|v2" gives block "b" and variant key "v1|v2".
                BlockDef d = Db.BlockJobFirst(bar < 0 ? key : key.Substring(0, bar));
                return d == null ? null
                    : CarParkDress.Paving(d, bar < 0 ? "" : key.Substring(bar + 1));
            }
            catch (System.Exception ex)
            {
                Fault.Note("WalkwayDraw.Item " + key, ex);
                return null;
            }
        }
    }
}
