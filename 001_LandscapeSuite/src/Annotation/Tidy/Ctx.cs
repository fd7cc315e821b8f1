using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    internal sealed class Ctx
    {
        public TidyOptions O;
        public TidyInput Input;
        public readonly Items<Crown> Crowns = new Items<Crown>();
        public List<Pt[]> KeepOff = new List<Pt[]>();
        public List<TidyHatch> Hatches = new List<TidyHatch>();
        /// <summary>
        /// Copied into each item's fields; on a round bubble HW is the radius.
        /// </summary>
        public double K, M, D, R, HW, HH, Dy;
        public bool Round;
        public double Gap, BGap, SGap;
        public double Ch; // character height - the ruler everything else is measured by
        public double Pitch;
        public readonly Items<Bub> Bubbles = new Items<Bub>();
        public readonly Items<Seg> Segs = new Items<Seg>();
        public readonly List<TTag> Tags = new List<TTag>();
        public double Stub, Landing, Cap, LandMin, LandMax, SlackClose, LFrom;
        public bool Range;
        public int Pref;
        public BoxD B;
        public List<KeyValuePair<TidyHatch, HashSet<string>>> Covers;
        public List<HInfo> HInfos;
        public List<Pt[]> NoBubble;
        public int Rails, Rows;
        public Grid<Bub> GB;
        public Grid<Seg> GS;
        public Grid<Crown> GC;
        public List<double[]> Wide;
        public List<double> Lands;
        public Dictionary<string, double> Ink;
        public Dictionary<string, TRow> RowMap;
        public List<Tgt> Targets = new List<Tgt>();
        // Set once a wide-landing score comes back over everything the other pick has
        // scored; what is left of the rail list that began past that point cannot be
        // the winner (see PickSide).
        public int WideBeyond = -1;
        /// <summary>
        /// Caches kept per run; left untyped here.
        /// </summary>
        internal object RailCache;
        internal int RailCalls;
        internal object ScoreCache;
        internal object JudgeKeep;

        public void Check()
        {
            // Checked between steps; cancellation and time-out leave as exceptions so the run
            // unwinds.
            if (O.Cancel != null && O.Cancel()) throw new OperationCanceledException();
            if (TE.AbortNow()) throw new TE.OutOfTime();
        }
    }
}
