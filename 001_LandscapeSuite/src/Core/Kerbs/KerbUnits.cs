using System.Globalization;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Kerbs
{
    // What the user sees for a section, a joint or a radius, and the conversions
    // between the drawing's units and the millimetres the estimate adds up in.
    public static class KerbUnits
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // a width in millimetres as drawing units; 0 where there is no width
        public static double WidthInUnits(double widthMm, double mmPerUnit)
        { return !(widthMm > 0) ? 0.0 : widthMm / (mmPerUnit > 0 ? mmPerUnit : 1.0); }
        public static double ToMm(double units, double mmPerUnit) { return units * (mmPerUnit > 0 ? mmPerUnit : 1.0); }
        public static double ToUnits(double mm, double mmPerUnit) { return mm / (mmPerUnit > 0 ? mmPerUnit : 1.0); }

        // one length at a project's own unit: a metre to two places, a sub-metre unit
        // to one, whole millimetres below that
        public static string LenWords(double mm, double projectUnitMm, string unit)
        {
            // With no unit size, the project is taken to be in metres.
            double per = projectUnitMm > 0 ? projectUnitMm : 1000;
            string word = string.IsNullOrEmpty(unit) ? (per >= 999 ? "m" : "mm") : unit;
            double v = mm / per;
            // 999 and 9 leave room for rounding in the unit size, so for example a unit of 1000 mm
            // shows 2500 mm as "2.50 m" and a unit of 10 shows it as "250 cm".
            string f = per >= 999 ? "0.00" : per >= 9 ? "0.#" : "0";
            return v.ToString(f, Inv) + " " + word;
        }
        public static string Mm(double mm) { return MadeUnits.Said(mm); }
        public static string Radius(double mm) { return "R " + MadeUnits.Said(mm); }
    }

    // A paint colour with its hex
    public sealed class PaintColour
    {
        public string Id = "", Name = "", Hex = "";
        public PaintColour() { }
        public PaintColour Copy() { return new PaintColour { Id = Id, Name = Name, Hex = Hex }; }
    }
}
