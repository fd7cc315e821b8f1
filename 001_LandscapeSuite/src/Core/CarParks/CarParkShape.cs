/*
 * Mutable record of one car park shape: a rounded outline, role, id, holes and closed flag.
 */
using System.Collections.Generic;

namespace LandscapeSuite.Core.CarParks
{
    public sealed class CarParkShape
    {
        public CarParkIslandBlock.Rounded Outline;
        public string Role = "";
        public string Id = "";
        /// <summary>
        /// Starts as an empty list rather than null, so holes can be added right after
        /// construction.
        /// </summary>
        public List<CarParkIslandBlock.Rounded> Holes =
            new List<CarParkIslandBlock.Rounded>();
        public bool Closed = true;
    }
}
