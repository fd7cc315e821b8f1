using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Lay
{
    // One closed outline of a motif, with the layer it was drawn on.
    public sealed class MotifPiece
    {
        /// <summary>
        /// Never null after the constructor, which turns a null layer into an empty string.
        /// </summary>
        public string Layer = "";
        public List<LayPt> Loop = new List<LayPt>();

        public MotifPiece()
        {
        }

        public MotifPiece(string layer, IEnumerable<LayPt> loop)
        {
            Layer = layer ?? "";
            // The points are copied into a new list, so later changes to the source do not reach
            // the piece.
            Loop = loop != null ? loop.ToList() : new List<LayPt>();
        }
    }
}
