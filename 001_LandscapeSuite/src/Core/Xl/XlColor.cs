/*
 * A colour reduced to one packed 0xRRGGBB number, built from its parts or from hex text.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace LandscapeSuite.Core.Xl
{
    // System.Drawing.Color, where a colour number is the whole of it.
    public struct XlColor
    {
        public readonly int Rgb;
        XlColor(int rgb) { Rgb = rgb & 0xFFFFFF; }
        /// <summary>
        /// Each part is masked to 8 bits, so 300 becomes 44.
        /// </summary>
        public static XlColor FromArgb(int r, int g, int b) { return new XlColor((r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF)); }
        /// <summary>
        /// Anything but six hex digits after any leading '#' yields 0.
        /// </summary>
        public static XlColor FromHtml(string hex) { string h = (hex ?? "").TrimStart('#'); int v; return new XlColor(h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) ? v : 0); }
    }
}
