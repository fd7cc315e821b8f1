using System;
using System.Collections.Generic;
namespace LandscapeSuite.Core.Lay
{
    // A drawn tile: the pattern the landscape architect draws, with its size,
    // symmetry and lattice, and the result of building a drawing into a field.
    // Pure geometry: nothing here names a document, a view or an element.
    public sealed class DrawnTileDef
    {
        /// <summary>
        /// Each new definition gets its own fresh id.
        /// </summary>
        public string Id = Guid.NewGuid().ToString();
        // "look": one repeatable set of lines, named, mirrored, sized.
        // "pieces": a drawn assembly read out piece by piece.
        // A missing Kind reads as "look".
        public string Kind = "look";
        /// <summary>
        /// Any Kind other than "pieces", in any letter case, counts as a look, including null and
        /// "".
        /// </summary>
        public bool IsLook => !string.Equals(Kind, "pieces", StringComparison.OrdinalIgnoreCase);
        public string Name = "";
        public double W;            // confirmed size: world mm across.
        public double H;            //                     world mm up.
        public bool Job;
        public string Sym = "none"; // AxisSym: none / mx / my / mxy / rot2 / rot4.
        public string Rule = "same"; // the row and column rule.
        public string Latt = "grid"; // grid / offset / brick / third / half / quarter.
        public string BlockId = "";             // this look's block; "" = none yet.
        // The complete area (SizeWord) built around one unit pattern (PatternId).
        public string SizeWord = "";
        public string PatternId = "";           // the unit pattern this look is built from
        public string BlockName = "";           // the block inside it
        public string PatBase = "";             // "" = follow the global naming
        public List<LayPt[]> Segs = new List<LayPt[]>();
    }

    /// <summary>
    /// The outcome of building a drawing: geometry and notes on success, or an Error message.
    /// </summary>
    public sealed class DrawnBuild
    {
        /// <summary>
        /// Setting Error to any non-null text marks the whole build as failed.
        /// </summary>
        public bool Ok => Error == null;
        public string Error;
        public int TileLines;       // lines in the one drawn, before mirroring.
        public LayPt A, B;          // bounding box of the whole drawing, mm.
        public double Cw, Ch;       // the pattern's own cell size.
        public double MostDeg;
        public double MostMm;
        // One entry per family actually built — rows and columns both.
        public List<PatFamily> Families = new List<PatFamily>();
        public List<string> Notes = new List<string>();
        // PieceDims[i] = {w, h}, positionally parallel to Pieces; null when the build
        // did not come from a drawn period.
        public List<double> Pieces;
        public List<double[]> PieceDims;
    }
}
