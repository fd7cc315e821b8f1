/*
 * Measures and judges the site's walks, and reports markers that sit off their point. Measure
 * finds two kinds of walk over a grid graph built from the site in millimetres. The first runs
 * from each Rest Stop, Entrance and Bus Stop to the nearest bin Used For Litter. The second runs
 * from each Drop-off to each Entrance, first step-free and then, if needed, the plain walk.
 * Lengths and paths go on the facts in model units. Judge must run after Measure: it turns those
 * records into findings, and it returns at once unless WalkRead is set and Walks holds any
 * records. Markers reads only the marker verdicts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>
    /// Usage Allocation 3.8: the walk checks and the surveyed-drawing check.
    ///   100 a bin Used For Litter within a walk of each Rest Stop, Entrance and Bus
    ///       Stop, along walkable paving;
    ///   120 a step-free walk Drop-off to each Entrance;
    ///   200 a marker off its point in the drawing it was put on.
    /// The walk is not a line to the thing but the shortest walk along what you walk on,
    /// measured on the resolved site with its blockers grown by half the clear width.
    /// Nothing in this class draws or writes.
    /// </summary>
    public static class WalkChecks
    {
        /// <summary>
        /// These strings tag the findings that Judge and Markers emit; KindStepFree also tags the
        /// step-free WalkMeasure records that Judge selects again.
        /// </summary>
        public const string KindBin = "binwalk";
        public const string KindStepFree = "stepfree";
        public const string KindMarkerOff = "markeroff";
        /// <summary>
        /// Button words on the findings: ShowWalk pairs with GoAct "walk", and FollowWord pairs
        /// with FixAct "follow".
        /// </summary>
        public const string ShowWalk = "Show the Walk";
        public const string FollowWord = "Follow";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// A null piece or a piece with no usage list counts as not wearing the usage, so callers
        /// need no null checks.
        /// </summary>
        static bool Wears(CheckPiece p, string id)
        {
            return p != null && p.Usages != null && p.Usages.Contains(id);
        }

        /// <summary>The largest extent of a piece from its datum, in model units.</summary>
        static double Half(CheckPiece p)
        {
            // Starts at zero, so a piece with no footprint has zero extent. Otherwise it takes the
            // farthest footprint point from the datum: for a 2 by 1 rectangle centred on At, that
            // is √(1² + 0.5²) ≈ 1.118 units. Callers turn this into millimetres by multiplying by
            // mpu.
            double r = 0;
            if (p.Footprint != null)
                foreach (var c in p.Footprint) r = Math.Max(r, (c - p.At).Length);
            return r;
        }

        // ---- the measurement ----

        /// <summary>
        /// Measure every walk once.  <paramref name="groundMm"/> is the resolved site in
        /// millimetres; the caller leaves out any Service / Delivery Yard that is not the
        /// suite's own and passes the Code Profile's clear width.  Nothing is written;
        /// the answer is on the facts.
        /// </summary>
        public static void Measure(SiteCheckFacts f, RouteSite groundMm,
            ICollection<string> leaveOut, double clearMm)
        {
            if (f == null) return;
            // The old walks are cleared and WalkRead is set before any early return, so Judge
            // never reads stale walks.
            f.Walks.Clear();
            f.WalkRead = true;
            // A missing or non-positive scale falls back to 1, so model units are treated as
            // millimetres instead of dividing by zero.
            double mpu = f.MmPerU > 0 ? f.MmPerU : 1;
            // This also catches NaN, because the test is negated. With the default of 1500 mm, the
            // cell is max(100, 250) = 250 mm and join is 750 + 500 = 1250 mm.
            if (!(clearMm > 0)) clearMm = 1500;
            double cell = WalkGround.CellMm(clearMm);
            double join = clearMm / 2 + 2 * cell;              // an approach joins the rest of the walk
            // What is to be walked to, each with the radius that lets a chair clear it
            // (Arrangement 6.5): half its extent for furniture, the join for a marker's point.
            var asks = new List<WalkMeasure>();
            // asksMm runs in step with asks: entry i is the arrival radius in millimetres for ask
            // i.
            var asksMm = new List<double>();
            foreach (var p in f.Pieces.Where(x => Wears(x, SiteUseChecks.Ids.RestStop)))
            {
                asks.Add(new WalkMeasure { FromHandle = p.Handle, FromName = string.IsNullOrEmpty(p.Name) ? "a Rest Stop" : p.Name,
                    FromKind = "Rest Stop", At = p.At });
                // A Rest Stop is reached anywhere within its own extent plus the join. A
                // 1.118-unit piece at 1000 mm per unit with a 1250 mm join gives a radius of about
                // 2368 mm.
                asksMm.Add(Half(p) * mpu + join);
            }
            // Markers judged Gone are not asked. Entrances and Bus Stops are points, so their
            // radius is just the join.
            foreach (var m in f.Markers.Where(x => (x.UsageId == MarkerKinds.Entrance || x.UsageId == MarkerKinds.BusStop)
                                                   && x.Verdict != MarkerVerdict.Gone))
            {
                asks.Add(new WalkMeasure { FromHandle = m.Handle, FromName = m.Name, FromKind = m.UsageName,
                    Marker = true, At = m.At });
                asksMm.Add(join);
            }
            var drops = f.Markers.Where(x => x.UsageId == MarkerKinds.DropOff && x.Verdict != MarkerVerdict.Gone).ToList();
            var gates = f.Markers.Where(x => x.UsageId == MarkerKinds.Entrance && x.Verdict != MarkerVerdict.Gone).ToList();
            // Returns before the graph is built when there is nothing to ask. A Drop-off without
            // an Entrance, or the reverse, asks nothing.
            if (asks.Count == 0 && (drops.Count == 0 || gates.Count == 0)) return;
            string why;
            // The graph can come back null, with the reason in why. The bin asks below are still
            // recorded, but they are never searched, so they stay unreached and unfound.
            var graph = WalkGround.Graph(WalkGround.Prepare(groundMm, leaveOut, clearMm), clearMm, out why);
            if (graph == null) f.WalkSaid.Add("No walk was measured: " + why + ".");
            else foreach (var s in graph.Said) f.WalkSaid.Add("The walk " + s + ".");
            // Measurement runs in millimetres and results are stored in model units. These two
            // lambdas scale by mpu each way.
            Func<LayPt, LayPt> toMm = p => new LayPt(p.X * mpu, p.Y * mpu);
            Func<List<LayPt>, List<LayPt>> toU = l => l.Select(p => new LayPt(p.X / mpu, p.Y / mpu)).ToList();
            // The walks to the things to be walked to, one sweep out of the bins.
            if (asks.Count > 0)
            {
                var bins = f.Pieces.Where(x => Wears(x, SiteUseChecks.Ids.Litter)).ToList();
                // A single sweep seeded from every bin at once, each bin with its own radius,
                // answers every ask. The false flag matches the plain walk built further down.
                var field = graph == null ? null : WalkField.Run(graph,
                    bins.Select(b => toMm(b.At)).ToList(), bins.Select(b => Half(b) * mpu + join).ToList(), false);
                for (int i = 0; i < asks.Count; i++)
                {
                    var m = asks[i];
                    if (field != null)
                    {
                        // The arrival radius is the ask's own. Source is the index of the seeding
                        // bin, and it is checked against the list before naming that bin.
                        var w = field.To(toMm(m.At), asksMm[i]);
                        m.Reached = w.Reached; m.Found = w.Found;
                        if (w.Found)
                        {
                            m.Length = w.LengthMm / mpu; m.Path = toU(w.Path);
                            if (w.Source >= 0 && w.Source < bins.Count)
                            { m.ToHandle = bins[w.Source].Handle; m.ToName = bins[w.Source].Name; }
                        }
                    }
                    // Every ask is added, found or not, so Judge can tell "no bin reachable" apart
                    // from "too far".
                    f.Walks.Add(m);
                }
            }
            // And each Drop-off is asked a step-free walk to each Entrance, once.
            if (graph != null) foreach (var gt in gates)
            {
                if (drops.Count == 0) break;
                // One step-free field per Entrance, rooted at its point, is then queried for every
                // Drop-off.
                var gate = WalkField.Run(graph, new List<LayPt> { toMm(gt.At) }, new List<double> { join }, true);
                WalkField plain = null;                        // the plain walk, kerbs and steps allowed
                foreach (var dp in drops)
                {
                    var m = new WalkMeasure { Kind = KindStepFree, Marker = true,
                        FromHandle = dp.Handle, FromName = dp.Name, FromKind = dp.UsageName,
                        ToHandle = gt.Handle, ToName = gt.Name, At = dp.At };
                    var w = gate.To(toMm(dp.At), join);
                    // A Drop-off counts as reached only if the Entrance itself was seeded onto the
                    // graph. Otherwise Judge stays silent about it.
                    m.Reached = w.Reached && gate.Rooted > 0;
                    if (w.Found) { m.Found = true; m.Length = w.LengthMm / mpu; m.Path = toU(w.Path); }
                    else if (m.Reached)
                    {
                        // The plain field is built lazily, at most once per Entrance, and only
                        // when some reached Drop-off has no step-free walk. StepsOn then names the
                        // steps on the plain path.
                        if (plain == null) plain = WalkField.Run(graph, new List<LayPt> { toMm(gt.At) }, new List<double> { join }, false);
                        var r = plain.To(toMm(dp.At), join);
                        if (r.Found) { m.Found = true; m.StepFree = false; m.Length = r.LengthMm / mpu;
                            m.Path = toU(r.Path); m.Steps = plain.StepsOn(r.Path); }
                    }
                    f.Walks.Add(m);
                }
            }
        }

        // ---- the checks ----

        public static void Markers(List<SiteUseFinding> o, SiteCheckFacts f, CheckWords w)
        {
            if (f == null) return;
            foreach (var m in f.Markers)
            {
                // Only markers off their point are reported; a marker judged OnIt yields nothing.
                if (m.Verdict == MarkerVerdict.OnIt) continue;
                // The gap is in model units. It is shown only as the Off By detail for a Moved
                // marker.
                double off = (m.ShouldBe - m.At).Length;
                var mr = new MarkerRecord { Xref = m.Xref };
                var fd = new SiteUseFinding
                {
                    Kind = KindMarkerOff, On = m.Handle,
                    Subject = "Marker Off Its Drawing · " + (string.IsNullOrEmpty(m.Name) ? "a marker" : m.Name),
                    What = MarkerJudge.Words(m.Verdict, mr, off, w.Len),
                    Handles = { m.Handle }, Rings = { m.At },
                };
                var path = new List<string>();
                // The advice sentence depends on the verdict. Only Moved offers the Follow fix,
                // and the final branch covers every other verdict.
                if (m.Verdict == MarkerVerdict.Moved)
                {
                    fd.FixWord = FollowWord; fd.FixAct = "follow";
                    path.Add("Follow puts the marker back on its point in " + m.Xref + ", one act, one Ctrl+Z.");
                }
                else if (m.Verdict == MarkerVerdict.LineGone || m.Verdict == MarkerVerdict.LineMoved)
                {
                    path.Add("Their drawing changed under the point: mark it again with LSMARK (the suite never "
                        + "guesses where their door went).");
                }
                else if (m.Verdict == MarkerVerdict.Unloaded)
                {
                    path.Add("Reload " + m.Xref + " and Read All Drawings Again: nothing is judged against an "
                        + "unloaded drawing.");
                }
                else
                {
                    path.Add("Attach " + m.Xref + " again, or take the marker off with LSMARK.");
                }
                // Extra sentences are added for a Survey Base or for a marker that serves as a
                // datum. The count is singular or plural as the number asks.
                if (m.IsBase)
                    path.Add("It is this drawing's Survey Base: Follow moves the base with it, and Health then "
                        + "asks once about the coordinate tags.");
                if (m.Datums > 0)
                    path.Add(m.Datums + (m.Datums == 1 ? " thing is" : " things are")
                        + " set out from it as a datum: its running dimensions follow it.");
                path.Add("A marker is never drawn, counted or billed: it only feeds the checks "
                    + "(Usage Allocation 3.8).");
                // All the sentences are joined into a single Consequence paragraph.
                fd.Consequence = string.Join(" ", path);
                fd.Detail.Add(new[] { "Their Drawing", string.IsNullOrEmpty(m.Xref) ? "—" : m.Xref + " (xref)" });
                fd.Detail.Add(new[] { "This Point Is", string.IsNullOrEmpty(m.UsageName) ? "—" : m.UsageName });
                if (m.Verdict == MarkerVerdict.Moved)
                    fd.Detail.Add(new[] { "Off By", w.Len(off) });
                o.Add(fd);
            }
        }

        public static void Judge(List<SiteUseFinding> o, SiteUseRules r, SiteCheckFacts f, CheckWords w)
        {
            if (f == null || !f.WalkRead || f.Walks.Count == 0) return;
            if (r == null) r = new SiteUseRules();
            // The threshold is turned into model units to compare with the stored lengths. For
            // example, 30000 mm at 1000 mm per unit gives thr = 30.
            double mpu = f.MmPerU > 0 ? f.MmPerU : 1, thr = r.BinWalkMm / mpu;
            int binsPlaced = f.Pieces.Count(p => Wears(p, SiteUseChecks.Ids.Litter));
            // Only reached asks can fail. A small relative and absolute tolerance lets a length
            // that equals thr up to float noise pass, so 30.00000001 against 30 does not fail.
            Func<WalkMeasure, bool> fails = m => m.Reached && (!m.Found || m.Length > thr * (1 + 1e-9) + 1e-9);
            string len = w.Len(thr);
            string why = "A bin Used For Litter within " + len + " walked of each Rest Stop, Entrance and Bus Stop "
                + "(SF34; the number is the Code Profile's, Site Use ▸ A Bin Within a Walk). The walk keeps to the "
                + "paving and walkways, never across planting or lawn, leaves a Service / Delivery Yard out and "
                + "keeps " + w.Len(r.WalkClearMm / 2 / mpu) + " off furniture (half of A Walk, Clear Past an Obstacle).";
            // An unfound walk is worded by cause: no bins are placed at all, or bins exist but no
            // walk reaches one.
            Func<WalkMeasure, string> nearest = m => !m.Found
                ? (binsPlaced == 0 ? "no bin Used For Litter is placed" : "no walk over the paving reaches a bin")
                : "nearest bin " + w.Len(m.Length) + " walked";
            var binAsks = f.Walks.Where(m => m.Kind == "bin").ToList();
            // Each failing Entrance or Bus Stop gets its own finding.
            foreach (var m in binAsks.Where(x => x.Marker && fails(x)))
            {
                var fd = new SiteUseFinding { Kind = KindBin, On = m.FromHandle,
                    Keys = new[] { "su_bin_walk", "su_walk_clear" },
                    Subject = "No Bin Within a Walk · " + m.FromName,
                    What = nearest(m) + ", " + len + " asked",
                    Consequence = why, GoWord = ShowWalk, GoAct = "walk" };
                fd.Handles.Add(m.FromHandle); fd.Rings.Add(m.At);
                // The bin's handle is added only when the walk ended at a named bin. A path needs
                // at least two points to be drawn.
                if (m.ToHandle.Length > 0) fd.Handles.Add(m.ToHandle);
                if (m.Path.Count > 1) fd.Walks.Add(m.Path);
                fd.Detail.Add(new[] { m.FromKind, m.FromName + " · " + (m.Found
                    ? w.Len(m.Length) + " to " + (string.IsNullOrEmpty(m.ToName) ? "a bin" : m.ToName) : nearest(m)) });
                fd.Detail.Add(new[] { "Asked", len + " walked" });
                o.Add(fd);
            }
            // Failing Rest Stops are grouped into a single finding that counts them in Times.
            var rest = binAsks.Where(x => !x.Marker && fails(x)).ToList();
            if (rest.Count > 0)
            {
                // The finding names the worst miss and lists every Rest Stop that misses.
                var worst = rest.OrderByDescending(m => m.Found ? m.Length : double.MaxValue).First();
                var fd = new SiteUseFinding { Kind = KindBin, On = "reststops",
                    Keys = new[] { "su_bin_walk", "su_walk_clear" }, Times = rest.Count,
                    Subject = "No Bin Within a Walk · " + rest.Count + (rest.Count == 1 ? " Rest Stop" : " Rest Stops"),
                    What = (worst.Found ? "the farthest " + w.Len(worst.Length) + " walked to a bin" : nearest(worst)) + ", " + len + " asked",
                    Consequence = why, GoWord = ShowWalk, GoAct = "walk" };
                foreach (var m in rest)
                {
                    fd.Handles.Add(m.FromHandle); fd.Rings.Add(m.At);
                    // The same bin can be nearest to several Rest Stops, so its handle is added
                    // only once.
                    if (m.ToHandle.Length > 0 && !fd.Handles.Contains(m.ToHandle)) fd.Handles.Add(m.ToHandle);
                    if (m.Path.Count > 1) fd.Walks.Add(m.Path);
                    fd.Detail.Add(new[] { m.FromName, m.Found ? w.Len(m.Length) + " to " + (string.IsNullOrEmpty(m.ToName) ? "a bin" : m.ToName) : nearest(m) });
                }
                fd.Detail.Add(new[] { "Asked", len + " walked" });
                o.Add(fd);
            }
            // Reports only reached Drop-off and Entrance pairs that have no walk at all or whose
            // only walk takes steps. Unreached pairs produce no finding.
            foreach (var m in f.Walks.Where(x => x.Kind == KindStepFree && x.Reached && (!x.Found || !x.StepFree)))
            {
                // On joins both handles, so each Drop-off and Entrance pair is its own finding.
                var fd = new SiteUseFinding { Kind = KindStepFree, On = m.FromHandle + "-" + m.ToHandle,
                    Keys = new[] { "su_walk_clear" },
                    Subject = "No Step-Free Walk · " + m.FromName + " to " + m.ToName,
                    What = m.Found ? "the only walk takes " + (m.Steps.Count > 0 ? string.Join(", ", m.Steps) : "steps")
                                     + ", " + w.Len(m.Length)
                                   : "no walk over the paving joins them",
                    Consequence = "A Drop-off asks a step-free walk to each Entrance (Usage Allocation 3.8). The walk "
                        + "keeps to the paving and walkways and takes no steps; a kerb's level and a ramp's slope are the "
                        + "accessible route's to judge. Nothing moves: a ramp, a kerb cut or a path is yours to draw.",
                    GoWord = ShowWalk, GoAct = "walk" };
                fd.Handles.Add(m.FromHandle); fd.Handles.Add(m.ToHandle); fd.Rings.Add(m.At);
                if (m.Path.Count > 1) fd.Walks.Add(m.Path);
                fd.Detail.Add(new[] { m.FromKind, m.FromName });
                fd.Detail.Add(new[] { "To", m.ToName });
                // The Walk detail shows the length, marks it when the only walk takes steps, or
                // says none.
                fd.Detail.Add(new[] { "Walk", m.Found ? w.Len(m.Length) + (m.StepFree ? "" : " · takes steps") : "none" });
                o.Add(fd);
            }
        }
    }
}
