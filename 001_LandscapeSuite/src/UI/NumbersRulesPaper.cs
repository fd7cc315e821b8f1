using System.Windows.Media;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The inks of the white sheet the Numbers, Revisions and Names window draws: the sheet's
    /// own ink and edges, the grey of its ruled lines and labels, and the blue the part under
    /// discussion is lit in. Frozen, so every page shares them.
    /// </summary>
    internal static class NumbersRulesPaper
    {
        public static readonly Brush Ink = PwKit.Br(0x22, 0x22, 0x22);
        public static readonly Brush Edge = PwKit.Br(0x9A, 0x9A, 0x9A);
        public static readonly Brush Grey = PwKit.Br(0xC8, 0xC8, 0xC8);
        public static readonly Brush Label = PwKit.Br(0x6E, 0x6E, 0x6E);
        public static readonly Brush LitEdge = PwKit.Br(0x2F, 0x6F, 0xB0);
        public static readonly Brush LitBg = PwKit.Br(0xDC, 0xEA, 0xF8);
    }
}
