/*
 * Collects, as plain lists, each effect one shape change would have on setting-out markers, arc
 * centres, run points, datum dimensions and printed numbers, plus a junction plan. Nothing tests
 * whether every list and the junction plan are empty, and Words turns the list counts into one
 * summary sentence. Neither reads the stored markers or points, only how many there are.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Drawing.SetOut {
    /// <summary>
    /// Everything a change of one thing's shape WOULD do to the setting-out points on it — held as
    /// plain values, so the summary line the person reads and the work that follows come from one
    /// calculation.
    /// </summary>
    public sealed class FollowPlan {
        /// <summary>
        /// Unlike the lists, this field can be replaced with another plan; Nothing and Words read
        /// whichever instance it holds at the time.
        /// </summary>
        public LandscapeSuite.Core.SetOut.JunctionPlan Junctions = new LandscapeSuite.Core.SetOut.JunctionPlan();
        public readonly List<KeyValuePair<SetOutThing, SetOutMarker>> MoveMarks = new List<KeyValuePair<SetOutThing, SetOutMarker>>();
        public readonly List<SetOutThing> MakeMarks = new List<SetOutThing>();
        public readonly List<SetOutMarker> DropMarks = new List<SetOutMarker>();
        public readonly List<KeyValuePair<SetOutMarker, string>> Reprint = new List<KeyValuePair<SetOutMarker, string>>();
        public readonly List<KeyValuePair<SetOutMarker, ArcPiece>> CentreMoves = new List<KeyValuePair<SetOutMarker, ArcPiece>>();
        public readonly List<SetOutMarker> CentreGone = new List<SetOutMarker>();
        public readonly List<KeyValuePair<SetOutMarker, LayPt>> RunPointMoves = new List<KeyValuePair<SetOutMarker, LayPt>>();
        public readonly List<SetOutMarker> RunPointGone = new List<SetOutMarker>();
        public readonly List<SetOutThing> DatumRedraw = new List<SetOutThing>();
        /// <summary>
        /// Neither Nothing nor Words reads Hidden or HighWater, so they change neither the
        /// emptiness test nor the summary.
        /// </summary>
        public bool Hidden;
        public int HighWater;

        /// <summary>True when the change has nothing to move.</summary>
        public bool Nothing {
            get { return Junctions.Nothing && MoveMarks.Count == 0 && MakeMarks.Count == 0 && DropMarks.Count == 0 && Reprint.Count == 0
                        && CentreMoves.Count == 0 && CentreGone.Count == 0 && RunPointMoves.Count == 0 && RunPointGone.Count == 0 && DatumRedraw.Count == 0; }
        }

        public string Words() {
            List<string> parts = new List<string>();
            // Trailing full stops are trimmed from the junction text so the single "." appended at
            // the end is not doubled.
            if (!Junctions.Nothing) parts.Add(Junctions.Words().TrimEnd('.'));
            // Moved, made and dropped markers share one count: 2 moves, 1 make and 0 drops read "3
            // markers back on their things".
            int moves = MoveMarks.Count + MakeMarks.Count + DropMarks.Count;
            if (moves > 0) parts.Add(moves + " marker" + (moves == 1 ? "" : "s") + " back on " + (moves == 1 ? "its thing" : "their things"));
            if (CentreMoves.Count   > 0) parts.Add(CentreMoves.Count   + " arc centre" + (CentreMoves.Count   == 1 ? "" : "s") + " moved with " + (CentreMoves.Count == 1 ? "its curve" : "their curves"));
            if (CentreGone.Count    > 0) parts.Add(CentreGone.Count    + " arc centre" + (CentreGone.Count    == 1 ? "" : "s") + " gone with " + (CentreGone.Count == 1 ? "its arc" : "their arcs"));
            if (RunPointMoves.Count > 0) parts.Add(RunPointMoves.Count + " run point" + (RunPointMoves.Count == 1 ? "" : "s") + " moved with " + (RunPointMoves.Count == 1 ? "its run" : "their runs"));
            if (RunPointGone.Count  > 0) parts.Add(RunPointGone.Count  + " run point" + (RunPointGone.Count  == 1 ? "" : "s") + " gone with " + (RunPointGone.Count == 1 ? "its run" : "their runs"));
            if (DatumRedraw.Count   > 0) parts.Add(DatumRedraw.Count   + " datum dimension pair" + (DatumRedraw.Count == 1 ? "" : "s") + " drawn again to " + (DatumRedraw.Count == 1 ? "its thing" : "their things"));
            if (Reprint.Count > 0) parts.Add(Reprint.Count + " number" + (Reprint.Count == 1 ? "" : "s") + " printed again");
            // Parts join with " · " in the order added, so one centre move and one reprint give "1
            // arc centre moved with its curve · 1 number printed again."
            return parts.Count == 0 ? "every setting-out point stands where it should." : string.Join(" · ", parts.ToArray()) + ".";
        }
    }
}
