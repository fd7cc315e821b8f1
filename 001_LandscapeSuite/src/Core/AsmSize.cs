/*
 * Holds the Assembler's working data. A size is one shape spec with its heights and row values,
 * plus one cell per finish recording whether that finish is ticked, its code and the row it came
 * from. MarkLoaded snapshots the values as read. ShapeChanged, NumbersChanged and the Load fields
 * compare against that snapshot, so FurnitureAssembler.ToRows writes back only what was edited.
 * AsmShelfStart carries a shelf's starting values, and AsmTwin pairs a library piece with one of
 * its shapes.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public sealed class AsmCell
    {
        /// <summary>
        /// Null for a cell made here; ToRows then builds a new row instead of copying this one.
        /// </summary>
        public BlockSize Source;
        public bool On = true;
        public string Code = "";
    }

    public sealed class AsmSize
    {
        public string Key;
        public ShapeSpec Spec;
        public Dictionary<string, AsmCell> Cells =
            new Dictionary<string, AsmCell>(StringComparer.OrdinalIgnoreCase);

        public AsmCell Cell(string finish)
        {
            AsmCell c;
            // A null finish maps to the bare "" cell; a missing cell is created ticked on with an
            // empty code.
            if (!Cells.TryGetValue(finish ?? "", out c)) { c = new AsmCell(); Cells[finish ?? ""] = c; }
            return c;
        }

        internal string LoadGeom = "";
        internal string LoadNums = "";
        internal string GroupKey = "";

        public string Own = "";
        public string Weight = "", Fixing = "";
        public double HeightMm;
        public double SeatHeightMm;
        internal double LoadH = -1, LoadSH = -1;
        public bool ShapeChanged =>
            LoadGeom.Length == 0 || FurnitureShapes.GeometryKey(Spec) != LoadGeom;
        public bool NumbersChanged =>
            LoadNums.Length == 0 || FurnitureAssembler.NumbersKey(Spec) != LoadNums;

        internal bool Placeholder;
        internal string LoadOwn, LoadWeight, LoadFixing;

        public string Cons = "";
        internal string LoadCons = "";

        internal void MarkLoaded()
        {
            LoadGeom = FurnitureShapes.GeometryKey(Spec);
            LoadNums = FurnitureAssembler.NumbersKey(Spec);
            LoadH = HeightMm; LoadSH = SeatHeightMm;
            LoadOwn = Own; LoadWeight = Weight; LoadFixing = Fixing;
            LoadCons = Cons ?? "";
        }
    }

    public sealed class AsmShelfStart
    {
        public string Id, Kind, Seat;
        public double H, SH, OwnDefault;
        public bool Seats => Id == "seat" || Id == "table";
        public string OwnLabel = "", OwnUnit = "";
        public Dictionary<string, double> Vals =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class AsmTwin
    {
        public string PieceId, PieceName, Maker;
        public string Label;
        public ShapeSpec Spec;
    }
}
