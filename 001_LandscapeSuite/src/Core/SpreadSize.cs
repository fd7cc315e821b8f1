using System;

namespace LandscapeSuite.Core
{
    // The size a LIBRARY SYMBOL is placed at to be the spread it stands for.
    //
    // A spread carries its diameter in metres and its own geometry in its own drawing units, so the
    // scale it is placed at is a single ratio:
    //
    // scale = (diameter in metres) ÷ (metres per drawing unit) ÷ (the symbol's own unit size)
    //
    // Everything on the right is stored — the spread's metres, the drawing's scale, and the span read
    // out of the symbol.
    public static class SpreadSize
    {
        // A measured span inside this band is taken as one unit, so the symbol is not divided again.
        public const double BandLow = 0.8, BandHigh = 1.25;

        // The pure ratio. 0 (and so nothing applied) when any input is missing or not sensible.
        public static double Scale(double spreadMeters, double metersPerDrawingUnit, double span)
        {
            // Zero or a negative input returns 0, which means no scale, never a division by zero.
            if (spreadMeters <= 0 || metersPerDrawingUnit <= 0 || span <= 0) return 0;
            double drawing = spreadMeters / metersPerDrawingUnit;
            // a span close to one unit is left alone; any other span divides the drawing length
            if (span >= BandLow && span <= BandHigh) return drawing;
            // Example: 6 m at 0.001 m per unit is 6000 units; a span of 2 gives 3000, while a span
            // of 1.1 stays 6000.
            return drawing / span;
        }

        // A symbol placed from the library counts as one unit; otherwise the measured span is used.
        public static double ScaleFor(double spreadMeters, double metersPerDrawingUnit,
                                      bool placedAsLibrarySymbol, double measuredSpan)
        {
            return Scale(spreadMeters, metersPerDrawingUnit,
                placedAsLibrarySymbol ? 1.0 : measuredSpan);
        }

        // whether a placement is already at the wanted scale
        public static bool Already(double now, double want)
        {
            // The comparison is relative to want, and now is taken as its absolute value, so a
            // mirrored placement at -want also counts as already there.
            return want > 0 && Math.Abs(Math.Abs(now) - want) <= want * 1e-6;
        }
    }
}
