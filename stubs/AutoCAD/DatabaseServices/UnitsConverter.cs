// Stand-in for the AutoCAD API: the factor between two drawing units (written from the suite's callers).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class UnitsConverter
    {
        /// <summary>How many of <paramref name="to"/> make one <paramref name="from"/>; 1 where either has no size.</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to)
        {
            double a = MetresIn(from), b = MetresIn(to);
            return a > 0 && b > 0 ? a / b : 1.0;
        }

        static double MetresIn(UnitsValue u)
        {
            switch (u)
            {
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Miles: return 1609.344;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Meters: return 1.0;
                case UnitsValue.Kilometers: return 1000.0;
                default: return 0;
            }
        }
    }
}
