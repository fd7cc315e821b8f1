using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The row shape both count pages print from.
    /// </summary>
    public class CountRow
    {
        public string Category { get; set; }
        public string Name { get; set; }

        // What a row IS as an ADDRESS in the library: the block definition's stamped id.
        // Everything the library carries — the picture, the price, the take-off — follows
        // the id, never the words. The name remains the ADDED name, for the label.
        public string Id { get; set; }

        // The row's key: its id, or its name where it has no id
        public string Key { get { return !string.IsNullOrEmpty(Id) ? Id : Name; } }
        public string Units { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// How many (counted blocks).
        /// </summary>
        public int Qty { get; set; }

        /// <summary>
        /// Name matched an existing library item (blank/orphan = unregistered).
        /// </summary>
        public bool Registered { get; set; }

        /// <summary>
        /// The unit word of the row: area for an area row, length for a length row,
        /// count otherwise.
        /// </summary>
        public string QtyUnit
            { get { return IsArea ? BillUnits.AreaWord() : IsLinear ? BillUnits.LenWord() : BillUnits.CountWord(); } }

        public bool IsArea { get; set; }

        /// <summary>
        /// Quantity in m² (only meaningful when <see cref="IsArea"/>).
        /// </summary>
        public double AreaM2 { get; set; }

        /// <summary>
        /// A length row: the count summed the lengths the drawing reported instead of
        /// counting blocks.
        /// </summary>
        public bool IsLinear { get; set; }

        /// <summary>
        /// The tight-run sum. Shown, never billed.
        /// </summary>
        public double TightCurveM { get; set; }

        // Length in metres (only meaningful when IsLinear)
        public double LengthM { get; set; }

        /// <summary>
        /// True when this length row holds line entities that carry no length at all.
        /// Counted beside the sum, never subtracted from it.
        /// </summary>
        public bool UnitUnread { get; set; }

        /// <summary>
        /// Whole pieces the source sells. 0 = off, blank in the report.
        /// </summary>
        public long Pieces { get; set; }

        /// <summary>
        /// The bed's borrowed rule's depth in millimetres, 0 when none.
        /// </summary>
        public double BedRuleDepthMm { get; set; }

        /// <summary>
        /// The bed rule's hand AREA in square metres, 0 when none.
        /// </summary>
        public double BedRuleHandM2 { get; set; }

        /// <summary>
        /// The area laid in a BED scheduled by weight.
        /// </summary>
        public double AreaInBedsM2 { get; set; }

        /// <summary>
        /// Whole pieces this row's number is cut into; 0 for a row whose source has no
        /// packing.
        /// </summary>
        public long PiecesCut { get; set; }

        /// <summary>
        /// True when the pieces are an estimate rather than a library fact.
        /// </summary>
        public bool PiecesEstimated { get; set; }

        /// <summary>
        /// Separate areas counted for this row.
        /// </summary>
        public int Areas { get; set; }

        /// <summary>
        /// The drawn edging length runs of this row.
        /// </summary>
        public double StripLengthM { get; set; }

        /// <summary>
        /// The row's variant values, by name.
        /// </summary>
        public Dictionary<string, string> Variant { get; set; }

        /// <summary>
        /// The raw number in the row's own unit: m² for an area row, metres for a length row, or
        /// the block count. BilledQty is the converted figure.
        /// </summary>
        public double QtyValue { get { return IsArea ? AreaM2 : IsLinear ? LengthM : Qty; } }

        /// <summary>
        /// The number IN THIS ROW's units as billed: an area or a length goes through
        /// <see cref="BillUnits"/>, a count stays whole.
        /// </summary>
        public double BilledQty { get { return IsArea ? BillUnits.Area(AreaM2) : IsLinear ? BillUnits.Len(LengthM) : Qty; } }

        /// <summary>
        /// The title lines planted on this child's own row. Empty for plain children.
        /// </summary>
        public string SetLines { get; set; } = "";

        public string RunsEvery { get; set; } = "";

        /// <summary>
        /// Page 1's 'Piece Length' line — the child's own reading of its pieces.
        /// Empty where the children spoke as a group (RunsEvery's shape decides).
        /// </summary>
        public string PiecesEvery { get; set; } = "";

        /// <summary>
        /// Every colour these blocks wear, named apiece.
        /// </summary>
        public string PiecesByColour { get; set; } = "";

        public string PiecesBySize { get; set; } = "";

        public string Hosts { get; set; } = "";

        public string FurnBill { get; set; } = "";

        public string RunBill { get; set; } = "";

        /// <summary>
        /// What was actually asked of the library for this child.
        /// </summary>
        public string PiecesBy { get; set; } = "";

        public string PlantBeds { get; set; } = "";

        public string Part { get; set; } = "";

        public string BandLay { get; set; } = "";
    }
}
