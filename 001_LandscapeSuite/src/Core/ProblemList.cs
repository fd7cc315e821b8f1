using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    public class Problem
    {
        /// <summary>The shared rule behind this problem, when one set answers it — null, never made up.</summary>
        public string Producer;
        /// <summary>What the problem is about, stable, for muting and culling an entry the work corrects.</summary>
        public string Key;
        public int Rank;
        public string Icon;
        public string Text;
        public string Tip;
        public System.Func<string, int, string> TextFor;
        public List<string[]> Detail;
        public string Go;
        public string Door;
        public string Fix;
        public string FixDoor;
        public string FixWord;
        public bool NoteAct;
        public string Fix2Word;
        public string Fix2Tip;
        public string Fix2Door;
        public string ReLayWord;
        public string ReLayTip;
        public string Head;
        public Func<string, int, string> HeadFor;
        // The worded actions for a problem that names its variant, which the panel renders rather than the
        // bare one-word labels.
        public string MainWord;
        public string FixLine;
        public string Fix2Line;
        public string ReLayLine;
        /// <summary>What thing this is about — a kit, a block, a variant of a block.</summary>
        public string Subject;
        /// <summary>What is wrong, in three or four words, for the place it is listed and searched in.</summary>
        public string What;
        public Locates Locates;
        // The address behind the row, set for any problem that says which variant it is about.
        public string Path;
        public List<string> Paths;
        /// <summary>True when settling this problem must wait until it has been fixed — a structural error, a broken record.</summary>
        public bool BlocksIssue;
        /// <summary>True for a problem the panel could not check this time round, never for one it knows about.</summary>
        public bool CouldNotRun;
        /// <summary>When the problem this row describes was last true — the moment its evidence is from.</summary>
        public DateTime AsOf;

        public List<string> AllPaths()
        {
            var list = new List<string>();
            if (!string.IsNullOrEmpty(Path)) list.Add(Path);
            if (Paths != null)
                foreach (var p in Paths) if (!string.IsNullOrEmpty(p) && !list.Contains(p)) list.Add(p);
            return list;
        }
        /// <summary>Whether the problem may be hidden. A blocking or unchecked one cannot be.</summary>
        public bool Muteable { get { return !BlocksIssue && !CouldNotRun; } }

        /// <summary>
        /// How old the evidence behind the row is; empty when it is under a minute old or unknown.
        /// </summary>
        public string AsOfText
        {
            get
            {
                // An unset AsOf reads as unknown and shows nothing.
                if (AsOf == default(DateTime)) return "";
                var age = DateTime.Now - AsOf;
                if (age.TotalMinutes < 1) return "";
                // Only the time of day is shown, so evidence more than a day old reads the same as
                // that day's.
                return "as of " + AsOf.ToString("HH:mm");
            }
        }
        /// <summary>A kind of problem that names a variant: its family (split/pave/standard…), the subject key (item + variant),
        /// and the ids of every item it concerns.</summary>
        public string Family, ItemId, VariantKey, Kind;
        public List<string> ItemIds;
        /// <summary>What would differ if the job were redone now, in words.</summary>
        public string Consequence;
        /// <summary>True when a behind-the-scenes note comes only from saved data, no question of proof.</summary>
        public bool DataOnly;

        // ----- The structured account of what was found, beside the words the panel shows -----

        /// <summary>The drawings that disagree, side by side.</summary>
        public List<DeltaLeg> Drawings;
        /// <summary>The part the settings now make of what is there — what would be laid over it if the work were redone.</summary>
        public DeltaTile Decided;
        /// <summary>What was drawn this time.</summary>
        public List<DeltaTile> Drawn;
        // What the make-good did, when the cut list does not balance or a drawing is left over, written in words for the operator.
        public string Undone;
        public List<ProblemLine> Lines;
        public List<Problem> Parts;

        // ----- How often this one showed itself -----
        public int Times;
        public string Sheet;
        public string SubLine;
        /// <summary>The problem cannot be settled by leaving the panel — fixed at its source, as a structural error is.</summary>
        public bool NoLeave;
        /// <summary>The lines stand on their own, the title above does not belong to them.</summary>
        public bool StandLines;
        /// <summary>The part the earlier setting makes of a place, for one side of a DIFFERENCE row.</summary>
        public DeltaTile WasTile;
        /// <summary>The part the current setting makes of a place, for the other side of a DIFFERENCE row.</summary>
        public DeltaTile NowTile;
        /// <summary>Not what was found but what could not be looked at since this job last ran.</summary>
        public string NotCheckedSince;

        public Severity Sev = Severity.Decide;

        public Problem Copy()
        {
            // The shallow clone shares every list except Lines, so changing Detail, Paths, Parts
            // and the rest on the copy changes the original too.
            var copy = (Problem)MemberwiseClone();
            if (Lines != null)
            {
                copy.Lines = new List<ProblemLine>(Lines.Count);
                // Each line is cloned shallowly as well, so editing a copied line leaves the
                // original's lines alone.
                foreach (var line in Lines) copy.Lines.Add(line == null ? null : line.Copy());
            }
            return copy;
        }
    }

    public class ProblemLine
    {
        public string Text;
        public string Detail;
        public string Word;
        public string Door;
        public string Tip;
        public string Word2;
        public string Door2;
        public string Tip2;
        public string Word3;
        public string Door3;
        public string Tip3;
        public int Disc;
        public bool DiscRed;
        public string Bold;
        public string Path;
        public string Where;
        public bool Enabled = true;

        public ProblemLine Copy() { return (ProblemLine)MemberwiseClone(); }
    }

    /// <summary>One piece of evidence behind a problem, shown beside the other so a disagreement can be read as a disagreement without
    /// opening anything. The file and when it was written sit on it rather than on the problem, so they cannot read as the
    /// problem's date when they mean the drawing's.</summary>
    public class DeltaLeg
    {
        public string Path;
        public int Count;
        public bool IsOpen;
        public DateTime AsOf;
        /// <summary>The drawing file has been written since this problem found it, so its date here is history, not the file now.
        /// Null while they agree.</summary>
        public string FileChangedSince;
        public string Consequence;
        public string Why;
        public bool CanShow;
        public bool CanFix;
        public bool CanOpenFix;
        /// <summary>Every variant handle that lands on this same part as a drawing, so one leg can answer for several.</summary>
        public List<string> Handles;
        public List<string[]> Items;
    }

    /// <summary>The part a setting makes of one place, for drawings that agree and so have one part rather than one each.</summary>
    public class DeltaTile
    {
        public string Style;
        public string Label;
        /// <summary>What actually lands at this place, beside the word when the word does not say it. Null when the word
        /// is the whole of it.</summary>
        public string Note;
        public string Picture;
        public int Count;
        public bool Agrees;
        public bool NotKnown;
    }

    public class ProblemList
    {
        public int Suppressed { get; private set; }
        readonly HashSet<string> _muted;
        readonly List<Problem> _items = new List<Problem>();
        readonly HashSet<string> _counted = new HashSet<string>(StringComparer.Ordinal);
        public readonly Dictionary<string, List<Problem>> LiveRows = new Dictionary<string, List<Problem>>(StringComparer.Ordinal);
        public readonly HashSet<string> Waiting = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Keys match case-sensitively, and null or empty keys are ignored, so such a key can never
        /// be muted.
        /// </summary>
        public ProblemList(IEnumerable<string> mutedKeys)
        {
            _muted = new HashSet<string>(StringComparer.Ordinal);
            if (mutedKeys != null) foreach (var k in mutedKeys) if (!string.IsNullOrEmpty(k)) _muted.Add(k);
        }

        public bool Muted(string key)
        {
            if (key == null || !_muted.Contains(key)) return false;
            // Each muted key is counted once, however many times it is hidden, so Suppressed
            // counts distinct keys.
            if (_counted.Add(key)) Suppressed++;
            return true;
        }

        public void Add(Problem p)
        {
            // A problem with no text is dropped silently, because there would be nothing to show
            // for it.
            if (p == null || string.IsNullOrEmpty(p.Text)) return;
            // Muteable is checked first, so only a problem that may be hidden is tested against
            // the mutes and counted.
            if (p.Muteable && Muted(p.Key)) return;
            _items.Add(p);
        }

        public int RemoveAll(Predicate<Problem> gone)
        {
            return gone == null ? 0 : _items.RemoveAll(gone);
        }

        public List<Problem> All()
        {
            // This sorts the live list in place and returns it rather than a copy, so a caller
            // changing the result changes the list.
            _items.Sort((a, b) =>
            {
                int c = ((int)a.Sev).CompareTo((int)b.Sev);
                if (c != 0) return c;
                c = a.Rank.CompareTo(b.Rank);
                if (c != 0) return c;
                // Severity comes first, then Rank, then text ignoring case, which keeps ties in a
                // steady order between calls.
                return string.Compare(a.Text ?? "", b.Text ?? "", StringComparison.OrdinalIgnoreCase);
            });
            return _items;
        }

        public int Count { get { return _items.Count; } }

        public List<Problem> Items() { return new List<Problem>(_items); }

        public List<Problem> Top(int n, out int more)
        {
            var all = All();
            if (n < 0) n = 0;
            more = all.Count > n ? all.Count - n : 0;
            // When nothing is cut off the whole sorted list is returned as it is; otherwise a new
            // list of the first n.
            return more == 0 ? all : all.GetRange(0, n);
        }

        public int CountOf(Severity s)
        {
            int n = 0;
            foreach (var p in _items) if (p.Sev == s) n++;
            return n;
        }

        public string Tally()
        {
            // Only these three severities are tallied; a problem of any other severity counts in
            // Count but not here.
            int b = CountOf(Severity.Blocks), d = CountOf(Severity.Decide), k = CountOf(Severity.Know);
            var parts = new List<string>();
            if (b > 0) parts.Add(b + " blocking");
            if (d > 0) parts.Add(d + " to decide");
            if (k > 0) parts.Add(k + " worth knowing");
            // With no problems of these severities the tally is an empty string.
            return string.Join(" · ", parts.ToArray());
        }
    }
}
