/*
 * Holds a border product's identity, size, hatch and cut options. Key and KeyOf both join the
 * block and variant ids with "|".
 */
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Borders
{
    public sealed class BorderItem
    {
        public string BlockId, VariantKey, Name, Variant, Hatch, Swatch;
        public double L, W;
        public bool CutToSize, HasCornerUnit;
        public double HatchScale = 1, JointMax = 5;
        public string Key => BlockId + "|" + VariantKey;
        public static string KeyOf(string blockId, string variantKey) => blockId + "|" + variantKey;
    }
}
