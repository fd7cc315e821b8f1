using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Core.TitleBlocks
{
    // One line of words to write for a taught box: where it sits, how it is
    // justified, how much room it has, and its text style and size.
    public sealed class TbWriteLine
    {
        public double X, Y;
        /// <summary>
        /// Just holds the justification as a number; its meaning is set where lines are written.
        /// </summary>
        public int Just;
        /// <summary>
        /// Room is the space the line has, for judging whether the words fit.
        /// </summary>
        public double Room;
        public string Text = "", Style = "";
        public double Height = 2.5, Width = 1.0;
    }

    public sealed class TbWriteBox
    {
        public TbTaught Box;
        public string Logo;
        public bool KeyPlan;
        public List<TbWriteLine> Lines = new List<TbWriteLine>();
        public string Words = "";
        public string Note = "";
        /// <summary>
        /// Fits starts true; Why holds the reason when words do not fit.
        /// </summary>
        public bool Fits = true;
        public string Why = "";
    }
}
