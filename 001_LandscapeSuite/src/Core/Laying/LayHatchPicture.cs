using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    // What a hatch run hands back: the lines it drew, its pattern name, and how the picture came out.
    public sealed class LayHatchPicture
    {
        public readonly List<LayPt[]> Lines = new List<LayPt[]>();
        public bool Solid;
        public bool TooDense;

        // No pattern of this name was found.
        public bool Unknown;

        public int Made;

        // The pattern name. "" for solid.
        public string Pattern = "";
    }
}
