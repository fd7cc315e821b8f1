using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core.Types
{
    /// <summary>Not As Its Size: placed blocks that keep a size's name but are not drawn at the
    /// size's scale.<br/>
    /// · <b>Scaled</b> — uniformly off the size's scale (<see cref="Kind.Scaled"/>); a kept
    /// ratio silences it until it differs again.<br/>
    /// · <b>Stretched</b> — x and y scaled differently (<see cref="Kind.Stretched"/>).<br/>
    /// · <b>Edited</b> — the block's own lines were changed in this drawing
    /// (<see cref="Kind.Edited"/>).<br/>
    /// <see cref="Rows"/> builds the ledger rows with Put It Back and Keep It doors.</summary>
    public static class NotAsSize
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The prefix of this finding's keys.</summary>
        public const string KeyPrefix = "sizes:notas";

        /// <summary>The prefix of a kept-scale stamp.</summary>
        public const string KeptScale = "KS:";

        /// <summary>True where two numbers agree within the relative tolerance.</summary>
        static bool Same(double a, double b)
        {
            // The tolerance is relative to b, the second argument, and 1e-12 stops it shrinking to
            // zero.
            return Math.Abs(a - b) <= TOLERANCE * Math.Max(Math.Abs(b), 1e-12);
        }

        const double TOLERANCE = 0.002;

        /// <summary>The verdict on one block's scales against its size's expected scale: Stretched
        /// where |x| and |y| differ, None at the expected scale or at the kept ratio, else
        /// Scaled.</summary>
        public static Kind Judge(double sx, double sy, double expected, string kept)
        {
            // A non-positive or NaN expected scale is treated as 1.
            if (!(expected > 0)) { expected = 1.0; }
            // Absolute values mean a mirror (a negative scale) is not a finding. This matches "a
            // mirror stays".
            double ax = Math.Abs(sx), ay = Math.Abs(sy);
            if (!Same(ax, ay))
            {
                return Kind.Stretched;
            }
            if (Same(ax, expected))
            {
                return Kind.None;
            }
            double now = ax / expected;
            double acc;
            // The kept ratio must be within 0.2% of the current ratio. Any other stored text,
            // including text with the KS: prefix, fails to parse and does not silence the finding.
            if (!string.IsNullOrEmpty(kept)
             && double.TryParse(kept, NumberStyles.Float, Inv, out acc) && Math.Abs(acc - now) <= TOLERANCE * now)
            {
                return Kind.None;
            }
            return Kind.Scaled;
        }

        /// <summary>The ratio of one x scale to its size's expected scale, rounded to 3 places.</summary>
        public static double Ratio(double sx, double expected)
        {
            if (!(expected > 0)) { expected = 1.0; }
            // The result is rounded to 3 places, the same precision Make It a Size puts in its
            // door.
            return Math.Round(Math.Abs(sx) / expected, 3);
        }

        /// <summary>ONE block size's LENGTH in mm: L, else Diameter, else W.</summary>
        public static double LengthMm(LandscapeSuite.Data.BlockSize s)
        {
            if (s == null) { return 0.0; }
            double l = FurnitureSizes.Mm(s.L);
            if (l > 0) { return l; }
            double d = FurnitureSizes.Mm(s.Diameter);
            return d > 0 ? d : FurnitureSizes.Mm(s.W);
        }

        /// <summary>The drawn words one row carries: the drawn length (Ø where the size has only a
        /// diameter) beside the scale; a stretched block's two axes' ratios.</summary>
        public static string DrawnWords(LandscapeSuite.Data.BlockSize s, NotAsSize.Kind k, double sx,
            double sy, double expected)
        {
            if (!(expected > 0)) { expected = 1.0; }
            if (k == NotAsSize.Kind.Stretched)
            {
                return "stretched " + Math.Round(Math.Abs(sx) / expected, 3).ToString("0.###", Inv)
                     + " × " + Math.Round(Math.Abs(sy) / expected, 3).ToString("0.###", Inv);
            }
            double ratio = Ratio(sx, expected);
            double len = LengthMm(s);
            // Ø is used only when there is no length and the size has a diameter. If the value
            // came from W it is printed as "long".
            bool dim = s != null && FurnitureSizes.Mm(s.L) <= 0 && FurnitureSizes.Mm(s.Diameter) > 0;
            return len > 0
                ? (dim ? "drawn Ø " : "drawn ")
                  + Math.Round(len * Math.Abs(sx) / expected, 1).ToString("0.#", Inv) + (dim ? "" : " long")
                  + " (scale " + ratio.ToString("0.###", Inv) + ")"
                : "drawn (scale " + ratio.ToString("0.###", Inv) + ")";
        }

        /// <summary>The ledger rows for the Not-as-size findings: one row per finding, with Put It
        /// Back, Keep It and Show doors; Scaled and Stretched rows list each copy.</summary>
        public static System.Collections.Generic.List<Problem> Rows(string path,
            System.Collections.Generic.IList<Found> found)
        {
            var outp = new System.Collections.Generic.List<Problem>();
            if (found == null)
            {
                return outp;
            }
            foreach (Found f in found)
            {
                if (f == null || f.Kind == Kind.None) { continue; }
                // tail is ItemId|SizeId|kind, used by the door handlers. Ids that contain '|'
                // would make it ambiguous.
                string tail = f.ItemId + "|" + f.SizeId + "|" + f.Kind.ToString().ToLowerInvariant();
                string sub = f.ItemName + (string.IsNullOrEmpty(f.SizeWords) ? "" : " " + f.SizeWords);
                var p = new Problem
                {
                    Producer = "sizes", Family = "fault", Sev = Severity.Decide,
                    Rank = 47, Icon = "⤢",
                    Key = "sizes:notas:" + f.Kind.ToString().ToLowerInvariant() + ":" + f.ItemId
                        + "|" + f.SizeId + ":" + path,
                    ItemId = f.ItemId, Subject = sub,
                    What = "Not As Its Size",
                    Fix = "Put It Back", FixWord = "Put It Back",
                    FixDoor = "sizes:notasback:" + tail,
                    Fix2Word = "Keep It",
                    Fix2Door = "sizes:notaskeep:" + tail,
                    Fix2Tip = "it stays as drawn; the row is silent until it drifts again",
                    Go = "Show", Door = "sizes:notasshow:" + tail,
                    Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File
                };
                if (f.Kind == Kind.Edited)
                {
                    p.Text = "Not As Its Size · " + sub + ": its block's lines were edited in this"
                        + " drawing (" + TypeWords.Pieces(f.Placed, "piece", "pieces") + " wear it)."
                        + " Put It Back draws the block again from its size — every one placed changes"
                        + " at once, nothing moves, one Ctrl+Z (LSSIZEPUTBACK). Keep It leaves the edit;"
                        + " the row is silent until it is edited again (LSSIZEKEEPAS). They still count"
                        + " as " + sub + ".";
                    p.Times = f.Placed;
                }
                else
                {
                p.Text = "Not As Its Size · " + sub + ": " + TypeWords.Pieces(f.Handles.Count, "piece", "pieces")
                       + " " + (f.Kind == Kind.Stretched ? "stretched out of the size's shape"
                            : "scaled off the size") + ". Put It Back gives "
                       + (f.Handles.Count == 1 ? "it" : "them") + " the size's scale again (a mirror"
                       + " stays), one Ctrl+Z (LSSIZEPUTBACK). Keep It leaves " + (f.Handles.Count == 1
                            ? "it" : "them") + " as drawn (LSSIZEKEEPAS). Make It a Size… opens the library's"
                       + " Assembler with what was drawn typed as a new size; Update From the Library then"
                       + " brings it. They still count as " + sub + ".";
                // For Scaled and Stretched, the count is the number of listed handles, not Placed.
                p.Times = f.Handles.Count;
                p.Lines = new System.Collections.Generic.List<ProblemLine>();
                for (int i = 0; i < f.Handles.Count; i++)
                {
                    string h = f.Handles[i];
                    var ln = new ProblemLine
                    {
                        Text = sub + " · " + (i < f.Words.Count ? f.Words[i] : ""),
                        Word = "Put It Back",
                        Door = "sizes:notasback1:" + h,
                        Word2 = "Keep It",
                        Door2 = "sizes:notaskeep1:" + h,
                    };
                    // a Scaled copy with a known ratio also offers a new size at what was drawn
                    if (f.Kind == Kind.Scaled && i < f.Ratios.Count)
                    {
                        ln.Word3 = "Make It a Size…";
                        ln.Door3 = "sizes:makesize:" + f.ItemId + "|" + f.SizeId + "|"
                                 + f.Ratios[i].ToString("0.###", Inv);
                        ln.Tip3 = "the library's Assembler, a new size typed at what was drawn";
                    }
                    p.Lines.Add(ln);
                }
                }
                outp.Add(p);
            }
            return outp;
        }

        /// <summary>The finding's state: <see cref="Stretched"/> where x and y differ,
        /// <see cref="Scaled"/> where uniformly off the expected scale, <see cref="Edited"/> where
        /// the block's own lines were changed.</summary>
        public enum Kind { None, Scaled, Stretched, Edited }

        /// <summary>One Not-as-size finding: its ids and words, the handles of its copies with
        /// per-copy drawn words and ratios, and the number of copies placed.</summary>
        public sealed class Found
        {
            public string ItemId = "", ItemName = "", SizeId = "", SizeWords = "";
            public Kind Kind;
            public List<string> Handles = new List<string>();
            public List<string> Words = new List<string>();
            /// <summary>The drawn-at ratio per copy, used by the Make It a Size door.</summary>
            public List<double> Ratios = new List<double>();
            /// <summary>The number of copies the block is placed as.</summary>
            public int Placed;
        }
    }
}
