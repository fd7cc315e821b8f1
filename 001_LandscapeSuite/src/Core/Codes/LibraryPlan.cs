using System.Collections.Generic;

namespace LandscapeSuite.Core.Codes
{
    // One thing that will happen when a library is closed up.
    public sealed class Slide
    {
        public string Key = "";
        public string ItemName = "";
        public string From = "";
        public string To = "";
        public int FromNumber;
        public int ToNumber;
        /// <summary>
        /// Empty when the moved code never went out on a revision.
        /// </summary>
        public string IssuedRev = "";     // the revision whose sheets must be revised, if any

        public bool WasIssued { get { return !string.IsNullOrWhiteSpace(IssuedRev); } }
        public override string ToString() { return From + " → " + To; }
    }

    // What one *prefix* will look like once this library is closed up. A library
    // holding more than one prefix has more than one of these.
    public sealed class PrefixPlan
    {
        public string Prefix = "";
        /// <summary>
        /// Set by the plan to the widest spelling seen for the prefix.
        /// </summary>
        public int Width = 2;                     // zero padding to write it in

        public readonly List<GapChip> Now = new List<GapChip>();
        public readonly List<GapChip> After = new List<GapChip>();
        public readonly List<Slide> Slides = new List<Slide>();

        // The erased rows, never issued, whose numbers closing up gives away.
        public readonly List<CodeRow> Closing = new List<CodeRow>();

        public int Placed;
        public int Gaps;
        /// <summary>
        /// Empty numbers below the highest placed code, except ones a hand-set code holds.
        /// </summary>
        public int Holes;
        public int Issued;
        public int Omitted;

        public string Line = "";
    }

    public sealed class Returning
    {
        public string Key = "";
        public string ItemName = "";
        public string NowCode = "";
        public string OldCode = "";
        public int OldNumber;
        public bool CanPutBack;
        public string Why = "";
        public string Line = "";          // for the line above the button
        public string Button = "";        // the button itself
    }

    public sealed class LibraryPlan
    {
        public string Library = "";
        public string LibraryName = "";
        public readonly List<PrefixPlan> Prefixes = new List<PrefixPlan>();
        public readonly List<Returning> Returning = new List<Returning>();

        public string Tab = "";           // "PANELS · 2 Gaps"
        public string Headline = "";
        public string Button = "";        // empty when there is nothing to close
        public string Foot = "";          // "nothing slides" / "14 slide · tags in this drawing follow"

        /// <summary>
        /// Gaps sums gaps and holes from every prefix.
        /// </summary>
        public int Gaps;
        public int Slides;
        public int Placed;
        public int Issued;
        public int Omitted;

        public bool NothingPlaced { get { return Placed == 0; } }
        /// <summary>
        /// Only gaps make work; a library whose every code was put back still reads no work.
        /// </summary>
        public bool HasWork { get { return Gaps > 0; } }

        public IEnumerable<Slide> AllSlides()
        {
            foreach (var p in Prefixes) foreach (var s in p.Slides) yield return s;
        }

        public IEnumerable<CodeRow> AllClosing()
        {
            foreach (var p in Prefixes) foreach (var r in p.Closing) yield return r;
        }
    }
}
