/*
 * Holds one reading of the drawing's setting-out state: the things (placed items with coordinates
 * and a number), the markers (each with its mark, its shown number and whether that number is
 * hidden), and the coordinate system and unit scale. Numbers() and MarkerOf() both query those two
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ADRX = Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>The things in the drawing, named where possible.</summary>
    public sealed class SetOutThing
    {
        public ObjectId Id;
        public string Handle = "";
        public string ItemId = "";
        public string Name = "";
        public string VariantKey = "";
        public double X, Y, Z;
        public int Number;
        public string From;
        public char Kind = 'T';
        public string Xref = "";
        /// <summary>Not ours.</summary>
        public bool Theirs;
    }

    /// <summary>One marker, whether ours or theirs.</summary>
    public sealed class SetOutMarker
    {
        public ObjectId Id;
        public string Handle = "";
        public double X, Y;
        public SetOutMark Mark;
        public bool Hidden;       // its number is left out
        public string Shown = ""; // the number on it
    }

    /// <summary>What the drawing holds now.</summary>
    public sealed class SetOutReading
    {
        public int HighWater;
        public CoordSystem Sys = CoordSystem.World();
        /// <summary>
        /// The default pairs with Unit "m": 1000 millimetres to one drawing unit.
        /// </summary>
        public double MmPerU = 1000;
        public string Unit = "m";
        public readonly List<SetOutThing> Things = new List<SetOutThing>();
        public readonly List<SetOutMarker> Markers = new List<SetOutMarker>();
        public SetOutShows Shows;

        public List<int> Numbers()
        {
            // Thing numbers and positive marker numbers are merged, and every value of zero or
            // below is then dropped. Duplicates are kept, so things numbered 3 and 0 plus a marker
            // numbered 3 give [3, 3].
            var all = Things.Select(t => t.Number).ToList();
            all.AddRange(Markers.Where(m => m.Mark.Number > 0).Select(m => m.Mark.Number));
            return all.Where(n => n > 0).ToList();
        }

        /// <summary>The marker carrying a point's words, if it has one.</summary>
        public SetOutMarker MarkerOf(string thingHandle)
        {
            // Only the first marker of kind 'M' whose Of matches the handle is returned, comparing
            // without regard to case. The result is null when no marker matches.
            return Markers.FirstOrDefault(m => m.Mark.Kind == 'M' &&
                string.Equals(m.Mark.Of, thingHandle, StringComparison.OrdinalIgnoreCase));
        }
    }
}
