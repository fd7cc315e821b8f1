using System;
using System.Collections.Generic;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// One item of another project file offered to Bring In: its state against this project
    /// ("new", "different" or "identical"), whether it is ticked to be taken, the fields that
    /// differ (label, ours, theirs) and the variants, sizes or codes each side carries.
    /// </summary>
    public sealed class BringRow
    {
        public string Id = "", Name = "", Category = "", Root = "", Ident = "";
        public string Status = "";
        public bool Take;
        /// <summary>The kind of rows the item carries: "variant", "code" or "size".</summary>
        public string CarryKind = "";
        /// <summary>Each differing field as { label, this project's value, theirs }.</summary>
        public List<string[]> Facts = new List<string[]>();
        /// <summary>A new item's own facts as { label, value }.</summary>
        public List<string[]> TheirFacts = new List<string[]>();
        public List<Carried> TheirsCarry = new List<Carried>();
        public List<Carried> OursCarry = new List<Carried>();
        public string TheirPicture;
    }

    /// <summary>
    /// One variant, size or code row an item carries, as its column values (F) with the key it is
    /// matched on and, for a code, the picture of its mark.
    /// </summary>
    public sealed class Carried
    {
        public string Kind = "";
        public string Key = "";
        public Dictionary<string, string> F = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Picture;
    }

    public static partial class Db
    {
        /// <summary>One ramp or step staged in the project's job_access table.</summary>
        public sealed class AccessMirrorRow
        {
            public string Id = "", Kind = "", Name = "", BlockId = "", VariantKey = "", VariantId = "";
            public string Drawing = "", Json = "", UpdatedUtc = "", BySeat = "";
        }

        /// <summary>One car park staged in the project's job_carparks table.</summary>
        public sealed class CarParkMirrorRow
        {
            public string Id = "", Name = "", DrawingPath = "", ProfileId = "", Layout = "";
            public int Bays, Acc, Ev, Fam, Par, Islands;
            public double LineMm;
            public string UpdatedUtc = "", BySeat = "";
            public List<CarParkStopRow> Stops = new List<CarParkStopRow>();
        }

        /// <summary>One line of a car park's wheel stops: the item, its name and how many.</summary>
        public sealed class CarParkStopRow
        {
            public string Item = "", Name = "";
            public int N;
        }

        /// <summary>One bay, stop or element type of the project (job_carpark_types).</summary>
        public sealed class CarParkTypeRow
        {
            public string Id = "", Kind = "", Name = "", Json = "";
            public int Sort;
            public bool Builtin;
        }

        /// <summary>The build-ups one block and variant carries in one project, for Copy From.</summary>
        public sealed class BuildUpSource
        {
            public string ProjectId = "", ProjectName = "", BlockId = "", VariantKey = "", ItemName = "";
            public bool ThisJob;
            public List<VariantBuildUp> BuildUps = new List<VariantBuildUp>();
        }

        /// <summary>One Code Profile (code_profiles).</summary>
        public sealed class CodeProfileRow
        {
            public string Id = "", Name = "", Region = "", Edition = "", Json = "";
            public bool Builtin;
        }

        /// <summary>One entry of the project's name ledger: a placed name matched to an item, by name or by id.</summary>
        public sealed class NameMatch
        {
            public string ItemId = "", Placed = "";
            public bool ById;
        }

        /// <summary>A name the old build-up layer lists carried, with what the catalogue takes from it.</summary>
        internal sealed class OldLayerName
        {
            public string Name = "", Kind = "band", Pattern, Linetype, Words;
            public double Scale = 1, Angle, Thick;
        }

        /// <summary>What folding the other seat's changes into this copy came to.</summary>
        internal sealed class FoldOutcome
        {
            /// <summary>Rows changed on both PCs (kept as ours was overwritten by theirs).</summary>
            public List<string> Both = new List<string>();
            /// <summary>Codes given here that clashed with theirs and were renumbered.</summary>
            public List<string> Recoded = new List<string>();
            public int Brought;
            /// <summary>The fold stopped on a row changed on both sides: keep this copy aside first.</summary>
            public bool NeedsKeep;
            public long HomeVersion;
            /// <summary>Null unless the fold failed.</summary>
            public string Error;
        }

        /// <summary>Thrown inside a fold that may not overwrite a row both sides changed.</summary>
        private sealed class BothChanged : Exception
        {
            public BothChanged() : base("A row was changed on both PCs.") { }
        }

        /// <summary>One column of a table: its name and its place in the primary key (0 = not in it).</summary>
        private sealed class Col
        {
            public string Name = "";
            public int Pk;
        }

        /// <summary>One plant code row as a fold sees it: whose it is and where it stands.</summary>
        private sealed class FoldCodeRow
        {
            public string Pid = "", Block = "", Vk = "", Code = "", Name = "", At = "";
            /// <summary>The other seat's copy gives this block and variant the same code.</summary>
            public bool Theirs;
        }

        /// <summary>A laying pattern or finish kept on the project only (a JSON list in a setting).</summary>
        private sealed class JobSwatch
        {
            public string Id = "", Name = "", Thumb, Bond;
            public double Angle;
            public double? JointMax;
        }

        /// <summary>The shelves a Bring In laid, with the prefixes and layers their ids carried.</summary>
        private sealed class ShelfCarry
        {
            public readonly HashSet<string> Shelves = new HashSet<string>(StringComparer.Ordinal);
            public int Laid;
            public readonly Dictionary<string, string> Prefix = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> Layer = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>An article's height, width and depth in millimetres read from its label; null where not given.</summary>
        public sealed class ArticleDims
        {
            public double? HeightMm, WidthMm, DepthMm;
            public bool Any { get { return HeightMm.HasValue || WidthMm.HasValue || DepthMm.HasValue; } }
        }

        /// <summary>One table read out whole: its columns, its key columns and every row as text.</summary>
        public sealed class TableDump
        {
            public string Name = "";
            public List<string> Columns = new List<string>();
            public List<string> Keys = new List<string>();
            public List<string[]> Rows = new List<string[]>();
        }

        /// <summary>Thrown when the project's own file is gone from where it is kept.</summary>
        public sealed class ProjectFileMissingException : System.IO.FileNotFoundException
        {
            public string Path { get; private set; }
            public ProjectFileMissingException(string path)
                : base("The project file " + path + " is not there.", path)
            { Path = path; }
        }

        /// <summary>Thrown when the project's file is out of reach for now (its server is away), not gone.</summary>
        public sealed class ProjectServerAwayException : System.IO.IOException
        {
            public string Path { get; private set; }
            public ProjectServerAwayException(string path)
                : base("The project file " + path + " cannot be reached: its server is away. Nothing was read or written.")
            { Path = path; }
        }
    }
}
