/*
 * Counts a border's pieces by how they are cut, taken either from a followed border's lay or from
 * a band's pieces, plus a size-keyed cut list merged from the matching cut-list builder. Tallies
 * combine by signed addition, so one can be added to another or taken back out of it. Write and
 * Parse turn a tally into one line of text and back, and AddText uses them to sum two such lines.
 * KindsText, CutListText and RunText build the display strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Follow;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>The pieces a border lays, counted by how they are cut — not by
    /// what they are made of, which the Cut list already does.</summary>
    public sealed class PieceTally
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The run of border, mm.</summary>
        public double RunMm;

        /// <summary>
        /// Fit is only ever counted by the follow overload, and Corner and Stop only by the band
        /// overload; Pieces sums all seven.
        /// </summary>
        public long Full, Cut, Taper, Fit, Sliver, Corner, Stop;

        /// <summary>Size-keyed like the Cut list: each distinct cut is one line.</summary>
        public readonly List<KeyValuePair<string, long>> CutList = new List<KeyValuePair<string, long>>();

        public long Pieces => Full + Cut + Taper + Fit + Sliver + Corner + Stop;

        /// <summary>The pieces that have to be cut — everything but the whole paving
        /// units and the corner blocks.</summary>
        public long NotWhole => Cut + Taper + Fit + Sliver + Stop;

        /// <summary>
        /// Write returns an empty string when this is true, and Parse of an empty string gives back
        /// such a tally.
        /// </summary>
        public bool Empty => Pieces == 0 && RunMm == 0 && CutList.Count == 0;

        /// <summary>Counted off a border's own pieces, which has already laid them out.</summary>
        public static PieceTally Of(FollowLay r, FollowUnit u)
        {
            // The run is rounded to 0.1 mm, the same precision Write keeps, so it survives a round
            // trip through text.
            var t = new PieceTally { RunMm = System.Math.Round(r.Run, 1) };
            foreach (FollowPiece p in r.Pieces)
                switch (p.Kind)
                {
                    case FollowKind.Full: t.Full++; break;
                    case FollowKind.Taper: t.Taper++; break;
                    case FollowKind.Fit: t.Fit++; break;
                    case FollowKind.Sliver: t.Sliver++; break;
                    // Any kind not named above is counted as a plain cut.
                    default: t.Cut++; break;
                }

            // Lines for whole units are skipped because Full already counts them, so the cut list
            // holds only sizes that need cutting.
            foreach (KeyValuePair<string, int> kv in FollowCount.CutList(r, u))
                if (!kv.Key.StartsWith("Full", StringComparison.Ordinal))
                    t.Put(kv.Key, kv.Value);
            return t;
        }

        /// <summary>Counted off a band's own pieces.</summary>
        public static PieceTally Of(IEnumerable<BorderPiece> pieces, BorderUnit unit, double runMm)
        {
            // The pieces are listed once because they are walked twice, once for the kinds and
            // once by the cut-list builder.
            var list = pieces.ToList();
            var t = new PieceTally { RunMm = System.Math.Round(runMm, 1) };
            foreach (BorderPiece p in list)
                switch (p.Kind)
                {
                    case PieceKind.Full: t.Full++; break;
                    case PieceKind.Taper: t.Taper++; break;
                    case PieceKind.Sliver: t.Sliver++; break;
                    case PieceKind.Corner: t.Corner++; break;
                    case PieceKind.Stop: t.Stop++; break;
                    default: t.Cut++; break;
                }

            foreach (KeyValuePair<string, int> kv in BorderCutList.Of(list, unit))
            {
                if (kv.Key.StartsWith("Full", StringComparison.Ordinal)) continue;
                // A corner block is neither taper nor fit whatever its size looks like.
                if (kv.Key.StartsWith("Corner piece", StringComparison.Ordinal)) continue;
                t.Put(kv.Key, kv.Value);
            }
            return t;
        }

        public void Note(string label, long n) => Put(label, n);

        private void Put(string label, long n)
        {
            // Labels stay unique in CutList: a repeated label adds to its existing line rather
            // than making a new one.
            int i = CutList.FindIndex(kv => kv.Key == label);
            if (i < 0)
            {
                // A zero count never creates a line.
                if (n != 0) CutList.Add(new KeyValuePair<string, long>(label, n));
                return;
            }
            long v = CutList[i].Value + n;
            // A line whose count falls back to zero is removed, so subtracting a tally that was
            // added leaves no empty lines behind.
            if (v == 0) CutList.RemoveAt(i);
            else CutList[i] = new KeyValuePair<string, long>(label, v);
        }

        /// <summary>
        /// With sign -1 every count, the run and each cut line of o are subtracted instead of
        /// added.
        /// </summary>
        public void Add(PieceTally o, int sign = 1)
        {
            if (o == null) return;
            RunMm += sign * o.RunMm;
            Full += sign * o.Full; Cut += sign * o.Cut; Taper += sign * o.Taper;
            Fit += sign * o.Fit; Sliver += sign * o.Sliver; Corner += sign * o.Corner;
            Stop += sign * o.Stop;
            foreach (KeyValuePair<string, long> kv in o.CutList) Put(kv.Key, sign * kv.Value);
            // Snaps leftover floating-point error to zero, e.g. 1234.6 added and then subtracted,
            // so Empty can become true again.
            if (System.Math.Abs(RunMm) < 1e-6) RunMm = 0;
        }

        /// <summary>Two tallies laid end to end, as text, without saying what either was.</summary>
        public static string AddText(string a, string b)
        {
            // When one side is empty the other is returned as given, without being parsed and
            // rewritten.
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            var t = Parse(a);
            t.Add(Parse(b));
            return t.Write();
        }

        // --- Text between the compare's two sides, which live on different prompts
        public string Write()
        {
            if (Empty) return "";
            var sb = new StringBuilder();
            // A run of 1234.56 mm with 3 whole, 6 cut and 1 taper writes as
            // "r=1234.6;f=3;c=6;t=1;x=0;s=0;k=0;p=0", then one "|label=count" per cut line.
            sb.Append("r=").Append(System.Math.Round(RunMm, 1).ToString("0.#", Inv))
              .Append(";f=").Append(Full).Append(";c=").Append(Cut).Append(";t=").Append(Taper)
              .Append(";x=").Append(Fit).Append(";s=").Append(Sliver).Append(";k=").Append(Corner)
              .Append(";p=").Append(Stop);
            // Bars and equals signs in a label are replaced so they cannot be read as separators;
            // a label "a|b" is written as "a/b".
            foreach (KeyValuePair<string, long> kv in CutList)
                sb.Append('|').Append(kv.Key.Replace("|", "/").Replace("=", "-")).Append('=')
                  .Append(kv.Value.ToString(Inv));
            return sb.ToString();
        }

        public static PieceTally Parse(string s)
        {
            var t = new PieceTally();
            if (string.IsNullOrEmpty(s)) return t;
            // The first segment holds the counts, and each later segment holds one cut line.
            string[] halves = s.Split('|');
            foreach (string part in halves[0].Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string k = part.Substring(0, eq);
                // A value that fails to parse leaves v at 0, and counts are cast to long, so any
                // fraction is truncated; unknown keys are ignored.
                double.TryParse(part.Substring(eq + 1), NumberStyles.Float, Inv, out double v);
                switch (k)
                {
                    case "r": t.RunMm = v; break;
                    case "f": t.Full = (long)v; break;
                    case "c": t.Cut = (long)v; break;
                    case "t": t.Taper = (long)v; break;
                    case "x": t.Fit = (long)v; break;
                    case "s": t.Sliver = (long)v; break;
                    case "k": t.Corner = (long)v; break;
                    case "p": t.Stop = (long)v; break;
                }
            }
            for (int i = 1; i < halves.Length; i++)
            {
                // The last equals sign splits label from count, and lines with a non-integer count
                // are dropped.
                int eq = halves[i].LastIndexOf('=');
                if (eq > 0 && long.TryParse(halves[i].Substring(eq + 1), NumberStyles.Integer, Inv, out long n))
                    t.Put(halves[i].Substring(0, eq), n);
            }
            return t;
        }

        /// <summary>"10 · 3 whole · 6 cut · 1 tapered".</summary>
        public string KindsText()
        {
            // The total, whole and cut counts always appear; the other kinds appear only when
            // above zero.
            var p = new List<string> { Pieces.ToString("N0", Inv), Full.ToString("N0", Inv) + " whole",
                Cut.ToString("N0", Inv) + " cut" };
            if (Taper > 0) p.Add(Taper.ToString("N0", Inv) + " tapered");
            if (Fit > 0) p.Add(Fit.ToString("N0", Inv) + " cut to fit");
            if (Corner > 0) p.Add(Corner.ToString("N0", Inv) + " corner");
            if (Stop > 0) p.Add(Stop.ToString("N0", Inv) + " stop");
            if (Sliver > 0) p.Add(Sliver.ToString("N0", Inv) + " under a third");
            return string.Join(" · ", p);
        }

        /// <summary>
        /// Only lines with a positive count are shown, most numerous first; the sort is stable, so
        /// ties keep their insertion order.
        /// </summary>
        public string CutListText() => string.Join(" · ", CutList.Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " × " + kv.Value.ToString("N0", Inv)));

        /// <summary>The run of a border, mm, in the caller's own unit.</summary>
        public static string RunText(double mm, string unit)
        {
            // 1234.6 mm gives "1.23 m" or "4.05 ft"; any unit string not listed falls back to
            // whole millimetres with thousands separators.
            switch (unit)
            {
                case "m": return (mm / 1000.0).ToString("0.00", Inv) + " m";
                case "cm": return (mm / 10.0).ToString("0.#", Inv) + " cm";
                case "in": return (mm / 25.4).ToString("0.#", Inv) + " in";
                case "ft": return (mm / 304.8).ToString("0.00", Inv) + " ft";
                default: return mm.ToString("N0", Inv) + " mm";
            }
        }
    }
}
