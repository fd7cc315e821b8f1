using System.Globalization;

namespace LandscapeSuite.Core.Lay
{
    // A kind of stone in a motif: how many there are and how much area they cover.
    public sealed class MotifStone
    {
        public int Count;
        public double Mm2;
        public string Layer = "";
        public string Label = "";

        public override string ToString()
        {
            // Invariant culture keeps the count free of local digit grouping.
            return Count.ToString(CultureInfo.InvariantCulture) + " " + Label;
        }
    }
}
