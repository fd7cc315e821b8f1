/*
 * Row shapes for a project's sheets, attached drawings, drawing scan records, per-drawing item
 * counts and style tallies. Few members compute anything. ProjectSheet tells whether its number
 * changed after issue and gives its file name without extension. ProjectDrawing gives its file
 * name with extension and checks the disk to report a missing file.
 */
using System;
using System.IO;

namespace LandscapeSuite.Data
{
    public class ProjectSheet
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Layout { get; set; }
        public string Number { get; set; }
        public string Title { get; set; }
        public string Discipline { get; set; }
        public string Scale { get; set; }
        public string Rev { get; set; }
        public string Status { get; set; }
        public string Issued { get; set; }
        public int Sort { get; set; }
        public int Cut { get; set; }
        public bool TitleOwn { get; set; }
        public string IssuedNumber { get; set; }
        public string IssuedTitle { get; set; }
        public string Level { get; set; }
        public string RevStage { get; set; }
        public bool MovedSinceIssue
        {
            get
            {
                // True only for a sheet that has both a Rev and an IssuedNumber, when the issued
                // number differs case-sensitively from the current Number. Rev "A" with issued
                // "L-101" and current "L-102" gives true. A null Number is compared as "".
                return !string.IsNullOrEmpty(Rev) && !string.IsNullOrEmpty(IssuedNumber)
                    && !string.Equals(IssuedNumber, Number ?? "", StringComparison.Ordinal);
            }
        }
        public string FileName { get { return System.IO.Path.GetFileNameWithoutExtension(Path ?? ""); } }
        /// <summary>
        /// Defaults to true, unlike the other flags, which default to false.
        /// </summary>
        public bool TitlePattern { get; set; } = true;
    }

    public class ProjectDrawing
    {
        public string ProjectId { get; set; }
        public string Path { get; set; }
        public string Title { get; set; }
        public string Added { get; set; }
        public string Category { get; set; }
        public string DrawingId { get; set; }
        public string FileName { get { return System.IO.Path.GetFileName(Path ?? ""); } }
        /// <summary>
        /// Checks the file system on every read. An empty or null path is not counted as missing,
        /// only a set path whose file is absent.
        /// </summary>
        public bool Missing => !string.IsNullOrEmpty(Path) && !File.Exists(Path);
    }

    public class DrawingScanInfo
    {
        public string Path { get; set; }
        public string Mtime { get; set; }
        public long Size { get; set; }
        public string ScannedUtc { get; set; }
        public bool Ok { get; set; }
        public string Note { get; set; }
    }

    public class DrawingCountRow
    {
        public string Path { get; set; }
        public string ItemKey { get; set; }
        public string ItemId { get; set; }
        public string Name { get; set; }
        public string VariantKey { get; set; }
        public string Category { get; set; }
        public string Units { get; set; }
        public bool Registered { get; set; }
        public int Qty { get; set; }
        public double AreaM2 { get; set; }
        public double LenM { get; set; }
        public string Handles { get; set; }
        public long Pieces { get; set; }
        public long PiecesCut { get; set; }
        public bool PiecesEst { get; set; }
        /// <summary>
        /// The string properties from here down start as "", while Path, ItemKey and the others
        /// above them start as null.
        /// </summary>
        public string PiecesColour { get; set; } = "";
        public string PiecesBy { get; set; } = "";
        public string PlantBeds { get; set; } = "";
        public string Strip { get; set; } = "";
        public string InBeds { get; set; } = "";
        public string RunBill { get; set; } = "";
        public string PiecesSize { get; set; } = "";
        public string Hosts { get; set; } = "";
        public string FurnBill { get; set; } = "";
    }

    public class DrawingStyleRow
    {
        public string Path { get; set; }
        public string ItemKey { get; set; }
        public string Kind { get; set; }
        public string Value { get; set; }
        public int N { get; set; }
    }
}
