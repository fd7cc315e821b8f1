using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>One drawing a sheet shows, and the patches of the paper it shows it in.</summary>
    public sealed class SheetShows
    {
        public string Path = "";
        /// <summary>
        /// Each patch is one closed outline of paper points.
        /// </summary>
        public readonly List<LayPt[]> Patches = new List<LayPt[]>();
    }
}
