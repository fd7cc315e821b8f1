using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// A disc: where its centre sits and its crown in millimetres.
    /// </summary>
    public sealed class CarParkDisc
    {
        public LayPt At;
        /// <summary>
        /// Kept in millimetres, independent of the drawing's units.
        /// </summary>
        public double CrownMm;
        public CarParkDisc() { }
        public CarParkDisc(LayPt at, double crownMm) { At = at; CrownMm = crownMm; }
    }
}
