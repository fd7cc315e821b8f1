/*
 * Data holders only. A DimLine is one dimension from X1,Y1 to X2,Y2 with its label point, angle,
 * value and kind. A DimPlan holds a label, its placement and the DimLines for one Station.
 */
using System.Collections.Generic;

namespace LandscapeSuite.Core.SetOut
{
    public sealed class DimLine
    {
        public double X1, Y1, X2, Y2;
        public double LX, LY;
        public double Angle;
        public double Value;
        public string Kind = "along";
    }

    public sealed class DimPlan
    {
        public Station At;
        public double Along;
        public string Label;
        public double LabelX, LabelY, LabelAngle;
        public bool Straight;
        public readonly List<DimLine> Dims = new List<DimLine>();
    }
}
