using System.Collections.Generic;

namespace LandscapeSuite.Core.Types
{
    /// <summary>
    /// The PROPERTIES panel's reply for one piece a selection names.
    /// </summary>
    public sealed class PieceOwn
    {
        public double FacingDeg;
        public bool Flipped;

        /// <summary>
        /// Zero marks a piece not yet set out; the listing treats negatives the same way.
        /// </summary>
        public int SetOut;     // 0 = not set out yet
        public bool IsRun;     // a fence or a row of kerb
        /// <summary>
        /// Filled in only when the piece is a run.
        /// </summary>
        public RunFacts Run;

        public bool HasPath;

        /// <summary>This piece's own handle, so an edit can reach the object that reported it.</summary>
        public string Handle = "";

        /// <summary>The catalogue selection behind a write-back — which item, which kind of it.</summary>
        public string ItemId = "";
        public string ItemName = "";
        public string Domain = "";
        public string SizeId = "";
        public string SizeWords = "";

        /// <summary>The offset along its own run, where reported.</summary>
        public double OffsetMm = double.NaN;

        public string HostHandle = "";
        public string HostWords = "";

        /// <summary>The free comment line.</summary>
        public string Comments = "";

        /// <summary>
        /// Starts empty and never null.
        /// </summary>
        public List<string> Usage = new List<string>();
    }

    /// <summary>
    /// The PROPERTIES panel's view over a selection of plain pieces — the <see cref="PieceOwn"/>
    /// replies collected for the pieces it carries.
    /// </summary>
    public sealed class PieceView
    {
        public int Count;
        public bool OneItem;
        public bool OneSize;
        public bool AnyRun;            // a fence or a row of kerb
        /// <summary>
        /// A null here together with FacingVaries marks a selection whose pieces disagree; a single
        /// value means they all agree.
        /// </summary>
        public double? Facing;         // null = mixed
        public bool? Flipped;          // null = mixed
        public double? Offset;         // null = mixed
        public string Host;            // null = mixed
        public string Comments;        // null = mixed
        public bool FacingVaries, FlipVaries, OffsetVaries;
        public bool HostVaries, CommentsVaries;
        public string ItemId = "";
        public string ItemName = "", SizeId = "", SizeWords = "";
        public RunFacts Run;
        public int Runs;               // how many of the pieces are runs
        public bool AnyPath;
        /// <summary>
        /// An em-dash matches what MarkOf shows for an unnumbered piece.
        /// </summary>
        public string SetOutWords = "—";
    }

    /// <summary>
    /// What a run — a fence, or a row of kerb — reports.
    /// </summary>
    public sealed class RunFacts
    {
        public const string Kerb = "kerb";
        public const string Pieces = "pieces", Line = "line";

        public bool BothSides;
        public int Count;
        /// <summary>
        /// Holds one of the Kerb, Pieces or Line constants above.
        /// </summary>
        public string Kind = ""; // kerb | pieces | line
        public string RunId = "";
        public string Way = "";

        /// <summary>The fence figures, where this run carries them.</summary>
        public SiteElements.FenceRunVals Fence;
        /// <summary>
        /// Starts at 1 unless a run reports otherwise.
        /// </summary>
        public int Side = 1;
        public int Placed;       // pieces actually carrying a number
        /// <summary>
        /// NaN means the run did not report a length or offset.
        /// </summary>
        public double LengthMm = double.NaN;
        public double OffsetMm = double.NaN;

        /// <summary>
        /// Starts empty and never null.
        /// </summary>
        public List<double[]> Upstand = new List<double[]>();
        public double SpacingMm = double.NaN;
        public string PiecesWords = "";
        public string WallName = "";
    }

    /// <summary>
    /// The editable part of the PROPERTIES panel's reply, applied to a pick of plain
    /// pieces. Each is null where it must not be set.
    /// </summary>
    public sealed class PieceEdit
    {
        /// <summary>
        /// A null field is left as it stands on every picked piece.
        /// </summary>
        public double? Facing;
        public bool? Flipped;
        public double? Offset;
        /// <summary>
        /// A null leaves comments alone, while an empty string is still an edit.
        /// </summary>
        public string Comments;

        /// <summary>Let the host go.</summary>
        public bool LetGoHost;

        public FacingWay Way;

        /// <summary>
        /// True when at least one change is requested; FacingWay.None counts as no change of way.
        /// </summary>
        public bool Any { get { return Facing.HasValue || Flipped.HasValue || Offset.HasValue || Comments != null || LetGoHost || Way != FacingWay.None; } }
    }
}
