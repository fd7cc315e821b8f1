using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using Clipper2Lib;

namespace LandscapeSuite.Core.Follow {
    /// <summary>One sheet/block of a band run.</summary>
    public sealed class BandPiece {
        public List<LayPt> Poly;
        public BandPieceKind Kind;
        public double Length, Left, Right, Width, CourseW;   // along, across-min, across-max, across extent, course band width
        public LayPt Dir, Mid;
        /// <summary>
        /// Run, Leg and Course start at -1, which means the piece has not been assigned to a run,
        /// leg or course yet.
        /// </summary>
        public int Run = -1, Leg = -1, Course = -1;          // CourseW = this piece's own band (its leg's course) width
        public double Across;

        public bool Fitted;
        public bool Tail;

        public bool Flagged;

        /// <summary>
        /// Prints the kind and the length rounded to a whole number with the invariant culture, so
        /// 1234.6 shows as "1235" whatever the machine's locale.
        /// </summary>
        public override string ToString() {
            return Kind + " " + Length.ToString("0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The result of laying one followed band, exactly and completely.</summary>
    public sealed class BandLayResult {
        public BandGraph Graph;
        public BandSpec Spec;
        public List<BandPiece> Pieces = new List<BandPiece>();
        /// <summary>
        /// BareBefore and Bare are separate lists from Pieces, so code reading them by piece index
        /// must keep them the same length as Pieces.
        /// </summary>
        public List<double> BareBefore = new List<double>(), Bare = new List<double>();   // gap before this piece, stock gap
        public int Strips = 1;
        public List<KeyValuePair<string, int>> CutList = new List<KeyValuePair<string, int>>();
        public List<string> Notes = new List<string>();
        public BandScore Score;
        public Dictionary<string, int> Chosen = new Dictionary<string, int>();
        public Dictionary<int, CoursePlan> Courses = new Dictionary<int, CoursePlan>();
        public List<BandCourseChoice> CourseChoices = new List<BandCourseChoice>();
        public List<BandNearFit> NearFits = new List<BandNearFit>();

        public double Run {
            get {
                // Sums the lengths of all legs, so a result with no graph, or a graph with no
                // legs, reports a run of 0.
                return Graph == null ? 0 : Graph.Legs.Sum(l => l.Len);
            }
        }

        public string How;                      // the search that produced this layout
        public long Combinations, Tried;
        public double BandArea, PieceArea;
        public int Units;
    }
}
