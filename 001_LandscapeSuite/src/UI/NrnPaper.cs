using System.Windows.Media;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The inks of the white sheet the Numbers, Revisions and Names window draws: the sheet's
    /// own ink and edges, the grey of its ruled lines and labels, and the blue the part under
    /// discussion is lit in. Frozen, so every page shares them.
    /// </summary>
    internal static class NrnPaper
    {
        public static readonly Brush Ink = Make(0x22, 0x22, 0x22);
        public static readonly Brush Edge = Make(0x9A, 0x9A, 0x9A);
        public static readonly Brush Grey = Make(0xC8, 0xC8, 0xC8);
        public static readonly Brush Label = Make(0x6E, 0x6E, 0x6E);
        public static readonly Brush LitEdge = Make(0x2F, 0x6F, 0xB0);
        public static readonly Brush LitBg = Make(0xDC, 0xEA, 0xF8);

        private static Brush Make(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }
    }
}
