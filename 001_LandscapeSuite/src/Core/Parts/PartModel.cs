using System.Collections.Generic;
using LandscapeSuite.Core.CarParks;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>
    /// One piece of a shelf, made: which <see cref="PartKind"/> it is, how its boards
    /// lie, where it sits. The long way is along [S0,S1], the set's depth along
    /// [Y0,Y1], and Z is the height up from the ground.
    /// </summary>
    public sealed class PartInst
    {
        public string Slot = "", SlotName = "";
        public string Kind = "", KindName = "";
        public string Mat = "", Layer = "";
        public PartRole Role;
        public PartForm Form;
        public double S0, S1;       // along the long way
        public double Y0, Y1;       // width on the set's depth
        public double Z0, Z1;       // height above the ground
        public bool Below;          // sits below the ground
        /// <summary>
        /// Set for topper pieces that had to break between joints; the wall checks count these.
        /// </summary>
        public bool Forced;         // the topper breaks where no joint stands
        public bool Tapered;        // the piece is tapered
        public double Recline;      // degrees the piece leans back about its own base line
        public int Corner;          // the Corners slot's posts: 1.. around
        public bool RunsThrough;    // slats that run through a cut
        /// <summary>The part's own length, s1 − s0.</summary>
        public double Len { get { return S1 - S0; } }

        public bool Footprint;        // a mark on the surface only, not a made piece
        public string Drawn;          // how the piece was drawn
    }

    /// <summary>
    /// A shelf's parts laid out: the construction and shape it was made from, the
    /// overall sizes, the pieces, the movement joints and the lines it gives.
    /// </summary>
    public sealed class PartLayout
    {
        /// <summary>
        /// A null Cons means nothing is checked or listed from this layout.
        /// </summary>
        public Construction Cons;   // what was drawn from; null is none
        public ShapeSpec Spec;
        public ShapeGeom Geom;
        public RunPath Path;
        public double L, D, H;      // overall: along the run, across, highest
        /// <summary>
        /// Zero means the shelf has none; the back-height check relies on SH being above zero.
        /// </summary>
        public double SH, TH;       // seat, table-top; 0 where the shelf has none
        public double CutS;         // a through cut: its length
        public TableSet Table;      // a table's pieces
        public List<PartInst> Parts = new List<PartInst>();
        /// <summary>
        /// Positions along L, in any order; the checks sort them.
        /// </summary>
        public List<double> Joints = new List<double>(); // movement joints along L
        /// <summary>
        /// A layout with no parts is checked for nothing.
        /// </summary>
        public bool NoParts;        // the layout made no parts
        public List<string> Lines = new List<string>();
        public string GapLine = "";
        public List<string> CuttingList = new List<string>(); // cutting list lines
        public string Note = "";
    }
}
