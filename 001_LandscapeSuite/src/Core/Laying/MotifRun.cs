using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{

    // The fields of one Motif run: where it sits, its turn, the block, reference
    // and file it came from, its pieces, the file's layers and their map.
    public sealed class MotifRun
    {
        public bool His;
        public double[] At;
        public double Turn;
        public string Block = "", Ref = "", File = "";
        public double Factor = 1;
        public List<MotifPiece> Pieces = new List<MotifPiece>();
        public List<string> Layers = new List<string>();
        public MotifMap Map = new MotifMap();
        public MotifRun Copy()
        {
            // MemberwiseClone copies the fields shallowly, so the lists, map and position are
            // re-made below. Edits to the copy then do not reach this run.
            var r = (MotifRun)MemberwiseClone();
            // Each piece is rebuilt from its layer and loop, not shared with the source.
            r.Pieces = Pieces.Select(p => new MotifPiece(p.Layer, p.Loop)).ToList();
            r.Layers = new List<string>(Layers);
            r.Map = Map.Copy();
            r.At = At != null ? (double[])At.Clone() : null;
            return r;
        }
        public List<MotifStone> Stones { get { return LayMotif.Stones(Pieces, Map); } }
        public List<string> Unmapped { get { return Map.Unmapped(Layers); } }

        // The distinct layers the pieces carry, in first-seen order.
        public static List<string> LayersOf(IEnumerable<MotifPiece> pieces)
        {
            var seen = new List<string>();
            // A null piece list gives an empty list, and null pieces are skipped.
            foreach (var p in pieces == null ? new MotifPiece[0] : pieces.ToArray())
                if (p != null && !seen.Any(x => string.Equals(x, p.Layer, StringComparison.OrdinalIgnoreCase))) seen.Add(p.Layer ?? "");
            return seen;
        }
    }
}
