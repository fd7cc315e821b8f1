using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// One Checker finding laid onto the paper of the sheet it belongs to: the
    /// paper-space account of where the thing it names is, so a click on the
    /// result lights the print and a click on the print picks the result.
    /// </summary>
    public sealed class PrintMark
    {
        public int Number;
        public SheetKind Kind;
        public SheetRow Row;                 // the result it belongs to
        /// <summary>
        /// Red is cleared when the row is grey; grey also covers sheet-check rows.
        /// </summary>
        public bool Red;
        public bool Grey;
        public string Title = "";
        public string Caption = "";

        public readonly List<LayPt[]> Rims = new List<LayPt[]>();   // fills / hatch rims (closed)
        public readonly List<LayPt[]> Lines = new List<LayPt[]>();  // leaders / curves (open)
        /// <summary>
        /// Each entry is centre x, centre y and radius, in paper units.
        /// </summary>
        public readonly List<double[]> Rings = new List<double[]>(); // { x, y, r } — tags, symbols
        public readonly List<LayPt[]> Boxes = new List<LayPt[]>();  // quads
        public readonly List<LayPt> Places = new List<LayPt>();     // nothing else — just points
        /// <summary>
        /// Valid only when HasBox is true; otherwise all four hold the disc's point.
        /// </summary>
        public double X0, Y0, X1, Y1;        // the mark's own bound
        public bool HasBox;

        /// <summary>
        /// Paper-space point of the numbered disc; set for every mark, near the paper corner when
        /// the mark has no bound.
        /// </summary>
        public LayPt DiscAt;

        /// True when the mark has nothing to draw but a disc.
        public bool Empty { get { return Rims.Count == 0 && Lines.Count == 0 && Rings.Count == 0 && Boxes.Count == 0 && Places.Count == 0; } }
    }
}
