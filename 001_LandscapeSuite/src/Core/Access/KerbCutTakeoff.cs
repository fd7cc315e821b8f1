using System.Collections.Generic;
using LandscapeSuite.Core.CarParks;

namespace LandscapeSuite.Core.Access
{
    /// <summary>The no-item rows of a kerb cut - the flared and transition lengths. They carry no
    /// service item, so they surface as lines to price.</summary>
    public static class KerbCutTakeoff
    {
        public const string NoItemFlared = "Flared Kerb (no item)";
        public const string NoItemTransition = "Transition Kerb (no item)";

        public static List<CarParkTakeoffLine> Lines(double flaredMm, double transitionMm, double mmPerU, string unit)
        {
            var lines = new List<CarParkTakeoffLine>();
            // A zero or negative scale falls back to 1, so lengths are given in mm rather than
            // dividing by zero.
            if (mmPerU <= 0) mmPerU = 1;
            var u = string.IsNullOrEmpty(unit) ? "m" : unit;
            // Millimetres round to whole numbers and any other unit to two places; for example,
            // 1234.5 mm at 1000 mm per m gives 1.23.
            int dp = u == "mm" ? 0 : 2;
            // Lengths of half a millimetre or less give no line, so a cut without flares or
            // transitions adds nothing.
            if (flaredMm > 0.5)
                lines.Add(new CarParkTakeoffLine { Name = NoItemFlared, Qty = System.Math.Round(flaredMm / mmPerU, dp), Unit = u });
            if (transitionMm > 0.5)
                lines.Add(new CarParkTakeoffLine { Name = NoItemTransition, Qty = System.Math.Round(transitionMm / mmPerU, dp), Unit = u });
            return lines;
        }
    }
}
