/*
 * Holds one walkway's planned outcome (runs, crossings, kerb cuts, edging, surface counts, level
 * changes and end states) and turns it into totals and report text. Every total is summed or
 * counted from the lists when it is asked for, so it matches whatever the lists hold at that
 * moment. CostLine sets its parts in a fixed order, joined by " · ": type and size, bays out,
 * crossings by kind, cuts, tactile, refuges, levels, surface, and then the end words, which it
 * adds only when the walkway is not closed.
 */
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Walkways
{
    public sealed class WalkwayPlanResult
    {
        public string Name = "";
        public string TypeName = "";
        public double WidthMm, LengthMm, RaisedMm;
        public List<WalkwayRun> Runs = new List<WalkwayRun>();
        public List<WalkwayCrossing> Crossings = new List<WalkwayCrossing>();
        public List<WalkwayCut> Cuts = new List<WalkwayCut>();
        public List<string> Skipped = new List<string>();
        public List<WalkwayEdge> Edges = new List<WalkwayEdge>();
        public List<List<LayPt>> Tactile = new List<List<LayPt>>();
        public WalkwayLine Line;
        public WalkwayEnd StartEnd = new WalkwayEnd(), EndEnd = new WalkwayEnd();
        public double PavingM2, TactileM2, PassingM2;
        public List<WalkwaySurfaceResult> Surface = new List<WalkwaySurfaceResult>();
        public List<LayPt> Narrow = new List<LayPt>();
        public List<List<LayPt>> RefugeGaps = new List<List<LayPt>>();
        public List<string> RefugeWords = new List<string>();
        public List<List<LayPt>> EndCuts = new List<List<LayPt>>();
        public List<string> CutThrough = new List<string>();
        public WalkwayLevelPlan Levels = new WalkwayLevelPlan();
        public bool Closed;

        // Length of a kind of edging along this walkway.
        public double EdgingMm(string kind) { return Edges.Where(e => e.Kind == kind).Sum(e => e.Length); }

        // kerb cuts counted by kind
        public Dictionary<KerbCutKind, int> CutsByKind()
        {
            var d = new Dictionary<KerbCutKind, int>();
            // TryGetValue leaves n at 0 for a kind not yet seen, so the first cut of a kind stores
            // 1 and each later one adds 1; cuts of kinds A, B, A give A=2, B=1.
            foreach (var c in Cuts) { int n; d.TryGetValue(c.Kind, out n); d[c.Kind] = n + 1; }
            return d;
        }
        // How many of a kind of crossing, on the sheet and on the report.
        public int CrossingsOf(string kind) { return Crossings.Count(c => c.Plan != null && c.Plan.Kind == kind); }
        /// <summary>
        /// A crossing without a Plan adds 0 here rather than throwing.
        /// </summary>
        public double PaintM2 { get { return Crossings.Sum(c => c.Plan == null ? 0 : c.Plan.PaintM2); } }
        public double TableM2 { get { return Crossings.Sum(c => c.Plan == null ? 0 : c.Plan.TableM2); } }
        public int SurfaceWhole { get { return Surface.Sum(s => s.Whole); } }
        /// <summary>
        /// Slivers count as cut units, so a surface with 3 cut and 2 slivers reports 5 cut.
        /// </summary>
        public int SurfaceCut { get { return Surface.Sum(s => s.Cut + s.Slivers); } }
        public int SurfaceTapers { get { return Surface.Sum(s => s.Tapers); } }
        // the printed-size reading: so many whole paving units, plus the cut ones
        public string SurfaceWords()
        {
            // With no surface results the reading is empty rather than "true size 0 whole".
            if (Surface.Count == 0) return "";
            var w = new List<string> { SurfaceWhole + " whole" };
            if (SurfaceCut > 0) w.Add(SurfaceCut + " cut");
            if (SurfaceTapers > 0) w.Add(SurfaceTapers + " tapered");
            // Only arc segments give words, and these follow the counts in brackets, joined by ";
            // ".
            var arcs = Surface.SelectMany(s => s.Segs).Where(s => s.Arc).Select(s => s.Word).ToList();
            return "true size " + string.Join(" · ", w) + (arcs.Count > 0 ? " (" + string.Join("; ", arcs) + ")" : "");
        }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // the line the cost report prints
        public string CostLine(int baysOut, System.Func<double, string> len)
        {
            var parts = new List<string>
            {
                TypeName + " " + len(LengthMm) + " at " + len(WidthMm)
            };
            // One bay gives "1 bay out (rows re-arranged)" and three give "3 bays out (rows
            // re-arranged)".
            parts.Add(baysOut == 0 ? "no bays out" : baysOut + " bay" + (baysOut == 1 ? "" : "s") + " out (rows re-arranged)");
            // Crossing kinds print in the order of WalkwayTypes.Crossings, and a kind with none is
            // left out.
            foreach (var kind in WalkwayTypes.Crossings)
            {
                int n = CrossingsOf(kind); if (n == 0) continue;
                parts.Add(n + " " + Plural(kind, n));
            }
            if (Cuts.Count > 0)
                parts.Add(Cuts.Count + " kerb cut" + (Cuts.Count == 1 ? "" : "s") + " (" +
                          string.Join(", ", CutsByKind().Select(kv => kv.Value + " " + KerbCutKinds.Word(kv.Key))) + ")");
            // Areas at or below 0.0001 m² are left out, and invariant culture keeps the decimal
            // point a dot whatever the machine's locale.
            if (TactileM2 > 0.0001) parts.Add("tactile " + TactileM2.ToString("0.00", Inv) + " m²");
            if (RefugeWords.Count > 0) parts.Add(RefugeWords.Count + " refuge" + (RefugeWords.Count == 1 ? "" : "s"));
            if (Levels.Changes.Count > 0) parts.Add(Levels.Words(len));
            // These are the same counts as SurfaceWords, but joined with commas and without the
            // arc words.
            if (Surface.Count > 0) parts.Add("true size " + SurfaceWhole + " whole" + (SurfaceCut > 0 ? ", " + SurfaceCut + " cut" : "") + (SurfaceTapers > 0 ? ", " + SurfaceTapers + " tapered" : ""));
            if (!Closed) parts.Add(EndWords());
            return string.Join(" · ", parts);
        }
        public string EndWords()
        {
            // When both ends carry the same word it is said once, so two ends at "aisle" give
            // "both ends reach aisle".
            if (StartEnd.Reaches && EndEnd.Reaches)
                return "both ends reach " + (StartEnd.Word == EndEnd.Word ? StartEnd.Word : StartEnd.Word + " and " + EndEnd.Word);
            // The end that fails to reach is described; when neither reaches, the end is chosen
            // over the start.
            var e = !EndEnd.Reaches ? EndEnd : StartEnd;
            return (e == EndEnd ? "its end " : "its start ") + e.Word;
        }
        private static string Plural(string kind, int n)
        {
            switch (kind)
            {
                case "Zebra": return n == 1 ? "zebra" : "zebras";
                case "Painted Lines": return n == 1 ? "painted crossing" : "painted crossings";
                case "Raised Table": return n == 1 ? "raised table" : "raised tables";
                // Any other kind name, including an unknown one, is worded as a flush crossing.
                default: return n == 1 ? "flush crossing" : "flush crossings";
            }
        }

        public string FirstWhy()
        {
            // Only the first cut in list order is described, and an empty list gives "".
            var c = Cuts.FirstOrDefault();
            return c == null ? "" : KerbCutKinds.Word(c.Kind) + ": " + c.Beside;
        }
    }
}
