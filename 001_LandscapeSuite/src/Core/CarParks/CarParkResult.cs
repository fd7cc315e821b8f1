/*
 * Plain result records with no drawing: each CarParkWay holds one tried layout with its bay count,
 * flags and reason, and CarParkResult gathers those ways with the spec, profile, site and kept
 * layout.
 */
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    // Plain data. No drawing in here.

    public sealed class CarParkWay
    {
        public string Name = "";
        public string Family = "";
        public int Bays;
        /// <summary>
        /// Starts at -1, not 0.
        /// </summary>
        public double Shade = -1;
        public bool Ok;
        public bool Kept;
        public string Why = "";
        public CarParkLayout Layout;
    }

    public sealed class CarParkResult
    {
        public CarParkSpec Spec;
        public CarParkProfile Profile;
        public CarParkRegion Site;
        /// <summary>
        /// Starts empty, never null.
        /// </summary>
        public List<CarParkWay> Ways = new List<CarParkWay>();
        public CarParkLayout Kept;
        public int Tried;
        public int Margin;
        public string RunnerUp = "";
        public string Refusal = "";
    }
}
