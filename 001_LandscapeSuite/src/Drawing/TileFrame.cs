using System.Collections.Generic;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The frame a tile is drawn in: its lower left corner in drawing units, the tile's size in
    /// millimetres, and the drawing's millimetres per unit, which give the frame's size in units.
    /// </summary>
    public sealed class TileFrame
    {
        /// <summary>The outline's handle, so the frame is found again after it is moved.</summary>
        public string Handle;
        /// <summary>The lower left corner, in drawing units.</summary>
        public double X0, Y0;
        /// <summary>The tile's width and height, in millimetres.</summary>
        public double W, H;
        /// <summary>Millimetres per drawing unit; at zero or below, one.</summary>
        public double MmPerUnit = 1;

        private double Per { get { return MmPerUnit > 0 ? MmPerUnit : 1; } }

        /// <summary>The width in drawing units: 300 mm at 1000 mm per unit is 0.3.</summary>
        public double Wu { get { return W / Per; } }

        /// <summary>The height in drawing units.</summary>
        public double Hu { get { return H / Per; } }
    }

    /// <summary>
    /// The tile read out of its frame: the lines in tile millimetres, and the count of what was
    /// met on the way — straight lines, curves cut into lines, fills, what was ignored and what
    /// crosses the frame.
    /// </summary>
    public sealed class TileRead
    {
        /// <summary>The tile's lines, tidied, in tile millimetres.</summary>
        public List<Lay.LayPt[]> Segs = new List<Lay.LayPt[]>();
        public int Straight;
        /// <summary>Curved objects read, and the lines they were cut into.</summary>
        public int CurveObjects, CurveLines;
        /// <summary>One phrase per curve, "an arc as 12 lines".</summary>
        public readonly List<string> CurveWords = new List<string>();
        /// <summary>Solid or gradient fills inside the frame (not read as lines).</summary>
        public int Fills;
        /// <summary>Things inside the frame of a kind that is not read.</summary>
        public int Ignored;
        /// <summary>Things that cross the frame's edge, left out.</summary>
        public int Crossing;

        private string _error;

        /// <summary>
        /// Why the read gives no tile: the reason set by the reader, or, when nothing was read,
        /// what was found in its place. Null when the read is good.
        /// </summary>
        public string Error
        {
            get
            {
                if (_error != null) return _error;
                if (Segs != null && Segs.Count > 0) return null;
                var why = new List<string>();
                if (Crossing > 0) why.Add(Crossing + (Crossing == 1 ? " thing crosses" : " things cross") + " the frame's edge");
                if (Fills > 0) why.Add(Fills + (Fills == 1 ? " fill is" : " fills are") + " not read as lines");
                if (Ignored > 0) why.Add(Ignored + (Ignored == 1 ? " thing is" : " things are") + " of a kind that is not read");
                return "no line is drawn wholly inside the frame" + (why.Count == 0 ? "" : " (" + string.Join("; ", why.ToArray()) + ")")
                    + ": draw the tile inside the frame, then double-click the frame.";
            }
            set { _error = value; }
        }

        /// <summary>True when the read gives lines and no error.</summary>
        public bool Ok { get { return Error == null; } }
    }
}
