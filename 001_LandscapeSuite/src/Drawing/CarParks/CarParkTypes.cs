using System;
using System.Collections.Generic;
using LandscapeSuite.Core.CarParks;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// Holds a change as plain public fields; the three delegate fields differ only in what they
    /// receive: edits, a spec, or both plus a double.
    /// </summary>
    public sealed class CarParkChange
    {
        public Action<CarParkEdits> Edits;
        public Action<CarParkSpec> Spec;
        public Action<CarParkSpec, CarParkEdits, double> SpecAndEdits;
        public bool CurrentProfile;
        public CarParkResult Laid;
        public CarParkEdits LaidEdits;
        public List<string> ClearApplied;
    }

    public sealed class CarParkRelayed
    {
        public bool Ok;
        /// <summary>
        /// Starts non-null, so Name can be read before any assignment without a null check.
        /// </summary>
        public string Name = "";
        public CarParkResult Result;
        public int Before;
        public int After;
    }
}
