// Stand-in for the AutoCAD API: the compact colour value drawing objects and graphics traits carry.
namespace Autodesk.AutoCAD.Colors
{
    public partial struct EntityColor
    {
        public EntityColor(byte red, byte green, byte blue)
        {
            ColorMethod = ColorMethod.ByColor; ColorIndex = 0; Red = red; Green = green; Blue = blue;
        }

        public EntityColor(ColorMethod method, short index)
        {
            int rgb = Aci.Rgb(index);
            ColorMethod = method; ColorIndex = index; Red = (byte)(rgb >> 16); Green = (byte)(rgb >> 8); Blue = (byte)rgb;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;

        // 0x00RRGGBB of a colour index.
        public static int LookUpRgb(byte colorIndex) => Aci.Rgb(colorIndex);
    }
}
