using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{

    // The Mix on the tab. One row per share (the colour's name, a lock once
    // there are three, its share) and the spread, direction and seed under it.
    // Noting one colour is written into its share in the run's Mix.
    public static class LayingMix
    {
        /// <summary>
        /// Eight is also the upper bound IndexOf accepts, so share and lock keys past MaxShare8 and
        /// MaxLock8 resolve to -1.
        /// </summary>
        public const int MaxColours = 8;
        public const double ShareStep = 5;
        public const double ButtonW = 150, NameW = 120, ShareW = 36;
        public const string Shuffle = "↻ Shuffle", Even = "↺ Even", LockWord = "🔒";
        public const int BandMin = 1, BandMax = 20;

        public static readonly string[] SpreadActs = { "MixRandom", "MixNoClumps", "MixFade", "MixBands" };
        public static readonly string[] SetSpreadActs = { "MixRandom", "MixNoClumps", "MixFade", "MixBands", "MixBySize" };
        public static readonly string[] DirActs = { "MixAcross", "MixUp", "MixDiagonal" };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public const string SharePrefix = "MixShare", LockPrefix = "MixLock";

        public static string ShareKey(int i) { return SharePrefix + (i + 1).ToString(Inv); }
        public static string LockKey(int i) { return LockPrefix + (i + 1).ToString(Inv); }

        // The index a keycap key belongs to, or -1.
        public static int IndexOf(string key, string prefix)
        {
            if (key == null || !key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return -1;
            int i;
            // NumberStyles.None rejects signs, spaces and decimals, so "MixShare1" gives 0 but
            // "MixShare+1", "MixShare0" and "MixShare9" all give -1.
            return int.TryParse(key.Substring(prefix.Length), System.Globalization.NumberStyles.None, Inv, out i)
                && i >= 1 && i <= MaxColours ? i - 1 : -1;
        }

        public static bool IsShare(string key) { return IndexOf(key, SharePrefix) >= 0; }

        public static bool IsMixKey(string key)
        {
            // Every key starting with "Mix" counts, including the spread, direction, band, size
            // and share keys, plus the opener "TheMix".
            return key != null && (key.StartsWith("Mix", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "TheMix", StringComparison.OrdinalIgnoreCase));
        }

        // The spread names and lines: LayMix's, with By Size after Bands when the
        // set has a size bar.
        public static string[] SetSpreadNames
        {
            get { return LayMix.SpreadNames.Concat(new[] { "By Size" }).ToArray(); }
        }

        public static string[] SetSpreadLines
        {
            get { return LayMix.SpreadLines.Concat(new[] { "one colour for each size" }).ToArray(); }
        }

        public const string SizePrefix = "MixSz";

        // The key of a size bar's swatch: its size, then its colour (MixSz2c5).
        public static string SizeColourKey(int size, int colour)
        {
            // The size and colour are written one-based, so size 1 with colour 4 gives "MixSz2c5".
            return SizePrefix + (size + 1).ToString(Inv) + "c" + (colour + 1).ToString(Inv);
        }

        // The size and colour behind such a key, or -1 when it is none.
        private static bool ReadSizeKey(string key, out int size, out int colour)
        {
            size = colour = -1;
            if (key == null || !key.StartsWith(SizePrefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = key.Substring(SizePrefix.Length);
            var c = rest.IndexOf('c');
            int s, k;
            // The size must have at least one digit before the 'c', and both parts must be plain
            // digits, or the key is not a size key.
            if (c <= 0 || !int.TryParse(rest.Substring(0, c), System.Globalization.NumberStyles.None, Inv, out s)
                || !int.TryParse(rest.Substring(c + 1), System.Globalization.NumberStyles.None, Inv, out k)) return false;
            // Sizes run 1 to 4, matching the at most four bars that Rows draws.
            if (s < 1 || s > 4 || k < 1 || k > MaxColours) return false;
            size = s - 1; colour = k - 1;
            return true;
        }

        // Noting from the By Size bar: the colour is that size's, and the spread
        // is By Size (the run will say the same).
        public static void SetSizeColour(LayingRun r, int size, int colour)
        {
            var m = r == null ? null : r.Field.Mix;
            if (m == null) return;
            // Picking a size colour switches the spread to By Size, so the swatch press takes
            // effect on its own.
            m.Spread = "bysize";
            LayMix.SetSizeColour(m, size, colour, size + 1);
        }

        // Noting one colour's share writes that share into the run's mix.
        public static void SetShare(LayingRun r, int i, double v)
        {
            var m = r == null ? null : r.Field.Mix;
            // An index past the run's shares is ignored instead of adding a share.
            if (m == null || i < 0 || i >= m.Shares.Count) return;
            // The slider value is rounded to a whole percent before LayMix spreads the rest over
            // the other shares.
            LayMix.SetShare(m.Shares, i, (int)Math.Round(v));
        }

        // A locked share stays put while the others move round it; the Even press
        // unlocks every share. Locks only apply at three colours or more.
        public static void ToggleLock(LayingRun r, int i)
        {
            var m = r == null ? null : r.Field.Mix;
            // With one or two colours there is nothing to lock against, so a lock press does
            // nothing.
            if (m == null || m.Shares.Count < 3 || i < 0 || i >= m.Shares.Count) return;
            m.Shares[i].Locked = !m.Shares[i].Locked;
        }

        public static void SetSpread(LayingRun r, int i)
        {
            var m = r == null ? null : r.Field.Mix;
            if (m == null) return;
            // One past the last LayMix spread means By Size, which is how the MixBySize act calls
            // this. Any other index leaves the spread unchanged.
            if (i >= 0 && i < LayMix.Spreads.Length) m.Spread = LayMix.Spreads[i];
            else if (i == LayMix.Spreads.Length) m.Spread = "bysize";
        }
        public static void SetDir(LayingRun r, int i)
        {
            var m = r == null ? null : r.Field.Mix;
            if (m != null && i >= 0 && i < LayMix.Dirs.Length) m.Dir = LayMix.Dirs[i];
        }
        public static void SetBand(LayingRun r, double v)
        {
            var m = r == null ? null : r.Field.Mix;
            // The band is clamped to 1..20 whole tiles, so 0.4 becomes 1 and 25 becomes 20.
            if (m != null) m.Band = Math.Max(BandMin, Math.Min(BandMax, (int)Math.Round(v)));
        }
        public static void ShuffleSeed(LayingRun r)
        {
            var m = r == null ? null : r.Field.Mix;
            if (m != null) m.Seed = LayMix.NextSeed(m.Seed);
        }
        public static void EvenShares(LayingRun r)
        {
            var m = r == null ? null : r.Field.Mix;
            // The shares are rebuilt from their ids alone, so every lock is dropped, as the Even
            // tip says.
            if (m != null) m.Shares = LayMix.Start(m.Shares.Select(x => x.Id).ToList(), null);
        }

        // The number a press's slider drags.
        public static double NumberOf(LayingRun r, string key)
        {
            var m = r == null ? null : r.Field.Mix;
            if (m == null) return 0;
            int i = IndexOf(key, SharePrefix);
            // A share key past this mix's colour count reads as 0 instead of failing.
            if (i >= 0) return i < m.Shares.Count ? m.Shares[i].Share : 0;
            if (string.Equals(key, "MixBand", StringComparison.OrdinalIgnoreCase)) return m.Band;
            return 0;
        }

        // The Mix's fixed acts: the opener, the spreads, the directions, the band,
        // shuffle and even.
        internal static IEnumerable<LayAct> Acts(string panel)
        {
            LayPart? F = LayPart.Field;
            Func<string, string, LayActKind, Action<LayingRun, LayActContext>, bool, LayAct> A
                = (k, w, kind, ap, slide) => new LayAct { Key = k, Words = w, Part = F, Panel = panel, Kind = kind, Apply = ap, Slide = slide };
            yield return A("TheMix", "The Mix", LayActKind.Opens, null, false);
            // The loop index is copied into k so that each lambda keeps its own spread, not the
            // index's last value.
            for (int i = 0; i < SpreadActs.Length; i++) { int k = i; yield return A(SpreadActs[i], LayMix.SpreadNames[i], LayActKind.Value, (r, c) => SetSpread(r, k), true); }
            // This act passes Spreads.Length, the index SetSpread takes as By Size.
            yield return A("MixBySize", "By Size", LayActKind.Value, (r, c) => SetSpread(r, LayMix.Spreads.Length), true);
            for (int i = 0; i < DirActs.Length; i++) { int k = i; yield return A(DirActs[i], LayMix.DirNames[i], LayActKind.Value, (r, c) => SetDir(r, k), true); }
            yield return A("MixBand", "Band", LayActKind.Number, (r, c) => SetBand(r, c.Number), true);
            yield return A("MixShuffle", Shuffle, LayActKind.Value, (r, c) => ShuffleSeed(r), true);
            yield return A("MixEven", Even, LayActKind.Value, (r, c) => EvenShares(r), true);
        }

        // One colour's act by its generated key.
        public static LayAct ActOf(string key)
        {
            int s = IndexOf(key, SharePrefix), l = IndexOf(key, LockPrefix);
            if (s >= 0) return new LayAct
            {
                Key = ShareKey(s), Words = "Share " + (s + 1).ToString(Inv),
                Part = LayPart.Field, Panel = "Field", Kind = LayActKind.Number, Slide = true,
                Apply = (r, c) => SetShare(r, s, c.Number)
            };
            if (l >= 0) return new LayAct
            {
                Key = LockKey(l), Words = "Lock " + (l + 1).ToString(Inv),
                Part = LayPart.Field, Panel = "Field", Kind = LayActKind.Value, Slide = true,
                Apply = (r, c) => ToggleLock(r, l)
            };
            int sz, sc;
            if (ReadSizeKey(key, out sz, out sc)) return new LayAct
            {
                Key = SizeColourKey(sz, sc),
                Words = "Size " + (sz + 1).ToString(Inv) + " Colour " + (sc + 1).ToString(Inv),
                Part = LayPart.Field, Panel = "Field", Kind = LayActKind.Value, Slide = true,
                Apply = (r, c) => SetSizeColour(r, sz, sc)
            };
            return null;
        }

        // The colour keys a preview needs: the share and lock keys for the most
        // the mix can hold.
        public static IEnumerable<LayAct> ColourActs()
        {
            for (int i = 0; i < MaxColours; i++) yield return ActOf(ShareKey(i));
            for (int i = 0; i < MaxColours; i++) yield return ActOf(LockKey(i));
        }

        // A tab with no run still shows how the mix would look, from the colours
        // the set's pieces carry.
        public static LayMixChoice Shown(LayingRun run, LayingFacts f)
        {
            // A run mix with fewer than two shares is not shown. The preview falls back to the
            // set's colours.
            if (run != null && run.Field.Mix != null && run.Field.Mix.Shares.Count >= 2) return run.Field.Mix;
            int n = f == null ? 0 : f.MixColours;
            // Fewer than two colours gives no mix at all, and the colour ids are just "1", "2",
            // and so on.
            return n < 2 ? null
                : LayMix.StartFor(Enumerable.Range(1, n).Select(i => i.ToString(Inv)).ToList(), null);
        }

        // "41/34/25": the mix's shares, the note the circles carry; past four
        // colours, the count.
        public static string Shares(LayMixChoice m)
        {
            if (m == null) return "";
            // With three shares this gives "41/34/25". With five it gives "5 colours".
            return m.Shares.Count <= 4
                ? string.Join("/", m.Shares.Select(x => x.Share.ToString(Inv)).ToArray())
                : m.Shares.Count.ToString(Inv) + " colours";
        }

        // The Mix button's words; four colours or fewer keep the share note,
        // more colours say the count.
        public static string ButtonWords(LayMixChoice m)
        {
            if (m != null && m.Spread == "bysize") return "The Mix By Size ▾";
            // No mix gives "The Mix  ▾". Five colours give "The Mix · 5 colours ▾".
            return "The Mix" + (m == null ? "" : m.Shares.Count > 4 ? " · " : " ")
                + Shares(m) + " ▾";
        }

        // The spread as the page words it.
        public static string SpreadName(LayMixChoice m)
        {
            if (m != null && m.Spread == "bysize") return "By Size";
            // No mix shows the second spread name. An unknown spread gets -1, which is then held
            // at the first name.
            int i = m == null ? 1 : Array.IndexOf(LayMix.Spreads, LayMix.NormSpread(m.Spread));
            string w = LayMix.SpreadNames[Math.Max(0, i)];
            // Only Fade and Bands have a direction, so only they append one.
            if (m != null && (m.Spread == "fade" || m.Spread == "bands"))
                w += " " + LayMix.DirNames[Math.Max(0, Array.IndexOf(LayMix.Dirs, LayMix.NormDir(m.Dir)))];
            return w;
        }

        // The speech side this run honours, with a By Size run's actual colours:
        // "By Size: Sand left · Rosebay right · Lichen blazes".
        public static string BySizeWords(LayMixChoice m, LayingFacts f)
        {
            if (m == null || f == null || f.SetSizes == null || f.SetSizes.Count == 0) return "By Size";
            var notes = new List<string>();
            // Only the first two sizes are named. Four sizes end in "+ 2".
            for (int i = 0; i < f.SetSizes.Count && i < 2; i++)
                notes.Add(f.SetSizes[i] + " " + ColourName(f, LayMix.SizeColourIndex(m, i)));
            return "By Size: " + string.Join(" · ", notes.ToArray())
                + (f.SetSizes.Count > 2 ? " + " + (f.SetSizes.Count - 2).ToString(Inv) : "");
        }

        private static string ColourName(LayingFacts f, int k)
        {
            return f != null && f.MixNames != null && k >= 0 && k < f.MixNames.Count
                && !string.IsNullOrEmpty(f.MixNames[k]) ? f.MixNames[k] : "Colour " + (k + 1).ToString(Inv);
        }

        // The speech side's words: "mix 41/34/25 · Random".
        public static string LiveWords(LayMixChoice m)
        {
            return m == null ? "" : "mix " + Shares(m) + " · " + SpreadName(m);
        }

        // When a mix is noted, the Field's question changes too, so the record
        // reads with the set mix this same read will lay. With a set that has a
        // size bar the note is the By Size note, not the run colours'.
        public static LiveLine[] Said(LiveLine[] lines, LayingRun run, LayingFacts f = null)
        {
            var m = run == null ? null : run.Field.Mix;
            // The line must have at least three entries and the mix at least two colours, or the
            // lines go back unchanged.
            if (lines == null || lines.Length < 3 || m == null || m.Shares.Count < 2) return lines;
            // The array is cloned so the caller's lines keep their third entry. Only that entry is
            // replaced.
            var copy = (LiveLine[])lines.Clone();
            copy[2] = new LiveLine(m.Spread == "bysize" && f != null
                ? BySizeWords(m, f) : LiveWords(m), LiveTone.Plain, null);
            return copy;
        }

        // The panel's one button cell; Says names the record's words behind it.
        public static TabCell Button(LayingRun run, LayingFacts f)
        {
            var c = TabCell.Btn(ButtonWords(Shown(run, f)), ButtonW);
            c.Act = "TheMix"; c.Says = true;
            c.Tip = "The Mix: each colour's share (always 100 · a lock at three colours or more), the spread and the seed drop down under the Field; a second press closes them. Lay writes them.";
            return c;
        }

        // Each tab's panel rows: a share row per colour (its name, a lock once
        // there are three, its share), the By Size bars, the spread and direction
        // under it, and the seed. The rows are padded to a multiple of three.
        public static List<List<TabCell>> Rows(LayingRun run, LayingFacts f)
        {
            var rows = new List<List<TabCell>>();
            var m = Shown(run, f);
            // A mix with more colours than keys can address gets no rows.
            if (m == null || m.Shares.Count > MaxColours) return rows;
            bool laying = run != null && run.Field.Mix != null;
            bool three = m.Shares.Count >= 3;
            for (int i = 0; i < m.Shares.Count; i++)
            {
                var s = m.Shares[i];
                string nm = f != null && f.MixNames != null && i < f.MixNames.Count && !string.IsNullOrEmpty(f.MixNames[i])
                    ? f.MixNames[i]
                    : "Colour " + (i + 1).ToString(Inv);
                var row = new List<TabCell> { Named(nm) };
                if (three)
                {
                    var L = TabCell.Seg(new[] { LockWord }, s.Locked ? 0 : -1);
                    L.Acts = new[] { LockKey(i) };
                    L.Tip = s.Locked ? "Locked: the other shares move round it" : "Lock this share: the others make up 100";
                    row.Add(L);
                }
                // Under By Size the sizes decide the colours, so every share box is read-only.
                bool lockedShare = (three && s.Locked)
                    || m.Spread == "bysize";                 // By Size sets them all
                row.AddRange(LayingTab.NumberBox(s.Share.ToString(Inv), ShareW, ShareKey(i), ShareStep, lockedShare,
                    lockedShare ? (m.Spread == "bysize"
                        ? "By Size: the colours follow the sizes"
                        : "Locked: unlock it to move it")
                        : (three ? "Its share (%): the unlocked others make up 100" : "Its share (%): the other is what is left")));
                row.Add(TabCell.Line("%", 14, false));
                rows.Add(row);
            }
            if (f != null && f.SetSizes != null && f.SetSizes.Count >= 2)
            {
                // Four colours are too many words for a button, so the short
                // names (Sand, Rosebay, Heath) go across; the key still names the
                // slot, by size, and the picked colour lights.
                string[] shorts = Enumerable.Range(0, m.Shares.Count).Select(k =>
                {
                    string n = ColourName(f, k);
                    // Names longer than 12 characters are cut to 11 plus "…", so "Rosebay Pink"
                    // keeps all 12.
                    return n.Length <= 12 ? n : n.Substring(0, 11).TrimEnd() + "…";
                }).ToArray();
                // At most four bars are drawn, the range ReadSizeKey accepts.
                for (int si = 0; si < f.SetSizes.Count && si < 4; si++)
                {
                    var bar = TabCell.Seg(shorts,
                        m.Spread == "bysize" ? LayMix.SizeColourIndex(m, si) : -1);
                    // The bar index is copied so each bar's keys name its own size.
                    int bsi = si;
                    bar.Acts = Enumerable.Range(0, m.Shares.Count).Select(k => SizeColourKey(bsi, k)).ToArray();
                    bar.Tip = "By Size: every " + f.SetSizes[si] + " piece in this colour (a press picks By Size)";
                    rows.Add(new List<TabCell> { Named(f.SetSizes[si]), bar });
                }
            }
            int sp = Math.Max(0, Array.IndexOf(LayMix.Spreads, LayMix.NormSpread(m.Spread)));
            bool sized = f != null && f.SetSizes != null && f.SetSizes.Count >= 2;
            // The By Size choice appears only when the set has at least two sizes.
            string[] spNames = sized ? SetSpreadNames : LayMix.SpreadNames;
            string[] spLines = sized ? SetSpreadLines : LayMix.SpreadLines;
            // A By Size mix on a set without a size bar lights No Clumps, the second LayMix
            // spread.
            if (m.Spread == "bysize") sp = sized ? LayMix.Spreads.Length : 1;   // With a size bar: By Size; else No Clumps
            var spread = TabCell.Seg(spNames, sp);
            spread.Acts = sized ? SetSpreadActs : SpreadActs;
            spread.Tip = string.Join(" · ", spNames.Select((n, k) => n + ": " + spLines[k]).ToArray());
            rows.Add(new List<TabCell> { TabCell.Key("Spread", 76), spread });
            bool fade = m.Spread == "fade" || m.Spread == "bands";
            bool bands = m.Spread == "bands";
            var dir = TabCell.Seg(LayMix.DirNames, Math.Max(0, Array.IndexOf(LayMix.Dirs, LayMix.NormDir(m.Dir))));
            dir.Acts = DirActs;
            // Direction is greyed out unless the spread is Fade or Bands.
            dir.Disabled = !fade;
            dir.Tip = fade ? "Which way the colours run" : "For Fade and Bands";
            var band = new List<TabCell> { TabCell.Key("Way", 76), dir, TabCell.Gap(6), TabCell.Key("Band", 46) };
            // The band box is read-only unless the spread is Bands.
            band.AddRange(LayingTab.NumberBox(m.Band.ToString(Inv), ShareW, "MixBand", 1, !bands,
                bands ? "How many tiles wide a band of an average colour is" : "For Bands"));
            rows.Add(band);
            var shuffle = TabCell.Btn(Shuffle);
            shuffle.Act = "MixShuffle";
            shuffle.Tip = "Another spread of the same shares (a new seed)";
            var even = TabCell.Btn(Even);
            even.Act = "MixEven";
            even.Tip = "Back to even shares, nothing locked";
            rows.Add(new List<TabCell>
            {
                TabCell.Key("Seed", 76), shuffle, TabCell.Line("#" + m.Seed.ToString(Inv), 40, false),
                TabCell.Gap(6), even, TabCell.Gap(6), TabCell.Line(m.Shares.Sum(x => x.Share).ToString(Inv) + " %", 40, false)
            });
            while (rows.Count % 3 != 0) rows.Add(new List<TabCell> { TabCell.Line("", 1, false) });
            // Nothing is noted when there is no run: the cells say why
            // (the run writes them when it reads).
            if (!laying) foreach (var row in rows)
                    foreach (var cell in row)
                        if (cell.Kind != CellKind.Key && cell.Kind != CellKind.Gap && cell.Kind != CellKind.Text)
                            cell.Tip += " (the run reads the variant's colours first)";
            return rows;
        }

        // The key cell naming one share: the colour's name where there is one
        // (the first write names the share too, in the record).
        private static TabCell Named(string name)
        {
            // Names longer than 20 characters are cut to 19 plus "…". The tip keeps the full name.
            var c = TabCell.Key(name.Length > BandMax ? name.Substring(0, BandMax - 1).TrimEnd() + "…" : name, NameW);
            c.Tip = name;
            return c;
        }
    }
}
