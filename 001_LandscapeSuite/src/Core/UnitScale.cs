/*
 * Gives the factor from a block's units to the drawing's: 1 when the block's units are empty or
 * "unitless", else the block's metres per unit over the drawing's.
 */
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static class UnitScale
    {
        public static bool Known(string units)
        {
            return !string.IsNullOrEmpty(units) && units != "unitless";
        }

        public static double Factor(string blockUnits, string drawingUnits)
        {
            if (!Known(blockUnits)) return 1.0;
            return CountEngine.MetersPer(blockUnits) / CountEngine.MetersPer(drawingUnits);
        }
    }
}
