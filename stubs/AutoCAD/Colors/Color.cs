// Stand-in for the AutoCAD API: a drawing colour, either an index (ACI), a true colour, by layer, by block or none.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public sealed partial class Color
    {
        private readonly short _index;
        private readonly byte _r, _g, _b;

        private Color(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method; _index = index; _r = r; _g = g; _b = b;
        }

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer) index = 256;
            else if (method == ColorMethod.ByBlock) index = 0;
            else if (method == ColorMethod.ByAci && index == 256) method = ColorMethod.ByLayer;
            else if (method == ColorMethod.ByAci && index == 0) method = ColorMethod.ByBlock;
            int rgb = Aci.Rgb(index);
            return new Color(method, index, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);

        public ColorMethod ColorMethod { get; }
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;

        // The index; a true colour gives the nearest index in the palette.
        public short ColorIndex => ColorMethod == ColorMethod.ByColor ? Aci.Nearest(_r, _g, _b) : _index;
        public byte Red => _r;
        public byte Green => _g;
        public byte Blue => _b;
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(_r, _g, _b);

        public override string ToString()
        {
            switch (ColorMethod)
            {
                case ColorMethod.ByLayer: return "BYLAYER";
                case ColorMethod.ByBlock: return "BYBLOCK";
                case ColorMethod.None: return "None";
                case ColorMethod.ByColor: return _r + "," + _g + "," + _b;
                default: return _index.ToString();
            }
        }

        public override bool Equals(object o) =>
            o is Color c && c.ColorMethod == ColorMethod && (ColorMethod == ColorMethod.ByColor ? c._r == _r && c._g == _g && c._b == _b : c._index == _index);
        public override int GetHashCode() => ((int)ColorMethod << 24) ^ (ColorMethod == ColorMethod.ByColor ? (_r << 16 | _g << 8 | _b) : _index);
    }

    // One stop of a gradient fill: a colour at a position from 0 to 1.
    public partial class GradientColor
    {
        public GradientColor(Color color, float value) { Color = color; Value = value; }
        public Color Color { get; }
        public float Value { get; }
    }
}
