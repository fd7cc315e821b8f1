using System.Collections.Generic;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>One construction stroke: a loop of ShapePt {X,Y,B} on a layer, tagged with the
    /// shelf slot it belongs to and its drawing flags.</summary>
    public sealed class PartStroke
    {
        /// <summary>
        /// Matches a slot Id of the construction's shelf.
        /// </summary>
        public string Slot = "";          // shelf slot Id
        public string Layer = "";
        public string Mat = "";
        public List<ShapePt> Pts = new List<ShapePt>();
        public bool Closed = true;
        public bool Cut, Dashed, ScreenOnly;
        /// <summary>
        /// Access and Outline default to false; Closed defaults to true, so a new stroke is a
        /// closed loop.
        /// </summary>
        public bool Access = false;
        public bool Outline = false;
        public double Top = 0;
    }
}
