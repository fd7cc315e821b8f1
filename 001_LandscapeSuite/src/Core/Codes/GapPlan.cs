using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Codes
{
    // One issued sheet and the revision it carries.
    public sealed class SheetCarry
    {
        public string Number = "";
        public string Title = "";
        public string Rev = "";

        public override string ToString() => Number + (Rev.Length > 0 ? " Rev " + Rev : "");
    }

    public static class GapPlan
    {
        // "PNL- 02" stays a prefix: two different libraries must never share one.
        public static bool Split(string code, out string prefix, out int n, out int width)
        {
            // The outs are cleared first so every false return leaves them null and zero.
            prefix = null; n = 0; width = 0;
            if (string.IsNullOrWhiteSpace(code)) return false;
            code = code.Trim();
            int d = code.LastIndexOf('-');
            // A dash at the start or the end leaves no prefix or no number, so the code is not
            // numbered.
            if (d <= 0 || d == code.Length - 1) return false;
            // Only ASCII digits may follow the last dash; anything else, a space included, rejects
            // the code.
            for (int i = d + 1; i < code.Length; i++) if (code[i] < '0' || code[i] > '9') return false;
            prefix = code.Substring(0, d);
            // Width counts the digits as written, so "PNL-007" has width 3 and Make writes 7 back
            // as "007".
            width = code.Length - d - 1;
            // NumberStyles.None refuses signs and spaces; zero and numbers past int.MaxValue both
            // return false.
            return int.TryParse(code.Substring(d + 1), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0;
        }

        /// <summary>
        /// A width below 1 still writes one digit, and a number wider than the width is never cut
        /// short.
        /// </summary>
        public static string Make(string prefix, int n, int width) =>
            prefix + "-" + n.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, width), '0');

        // What the item has done: issued, erased by Let It Go, or neither.
        public static ChipState StateOf(CodeRow r)
        {
            // An erased row that went out on an issue keeps its number as Omitted; any other
            // erased row is a gap to close.
            if (r.Erased) return r.Issued && !r.LetGo ? ChipState.Omitted : ChipState.Gap;
            if (r.Typed) return ChipState.Pinned;     // hand-set: it stands, Slide can never move it
            // Let It Go turns an issued code back into a live one, so it can slide again.
            return r.Issued && !r.LetGo ? ChipState.Pinned : ChipState.Live;
        }

        // A code the work can no longer change: one printed on a sheet out there,
        // or a hand-set override.
        static bool Fixed(CodeRow r) { var s = StateOf(r); return s == ChipState.Pinned || s == ChipState.Omitted; }

        // Every code that starts with "<sektion>-", from the whole drawing.
        static Dictionary<string, List<Slot>> ByPrefix(IEnumerable<CodeRow> rows, Dictionary<string, int> widths)
        {
            // Prefixes match without regard to case, so "pnl" and "PNL" are one list.
            var map = new Dictionary<string, List<Slot>>(StringComparer.OrdinalIgnoreCase);
            if (rows == null) return map;
            foreach (var r in rows)
            {
                if (r == null || !Split(r.Code, out var p, out int n, out int w)) continue;
                if (!map.TryGetValue(p, out var list)) { list = new List<Slot>(); map[p] = list; }
                list.Add(new Slot { Row = r, N = n });
                // The widest spelling seen wins: "PNL-4" and "PNL-004" give the prefix width 3.
                if (!widths.TryGetValue(p, out var cur) || w > cur) widths[p] = w;
            }
            foreach (var list in map.Values)
                list.Sort((a, b) => a.N != b.N ? a.N.CompareTo(b.N) : string.CompareOrdinal(a.Row.Key, b.Row.Key));
            return map;
        }

        // What closing the gaps will, and will not, do to this library.
        // typedCodes: every code set by hand in this drawing, so a filled-in number
        // can hand out "PNL-04" without ever giving a number a second name.
        public static LibraryPlan Build(string library, string libraryName,
                                        IEnumerable<CodeRow> rows,
                                        IEnumerable<string> typedCodes,
                                        IEnumerable<Remembered> remembered)
        {
            // With no name given, the library's id is shown in its place.
            var lp = new LibraryPlan { Library = library ?? "", LibraryName = string.IsNullOrWhiteSpace(libraryName) ? (library ?? "") : libraryName };

            var widths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var all = new List<CodeRow>();
            if (rows != null) foreach (var r in rows) if (r != null) all.Add(r);
            var byPrefix = ByPrefix(all, widths);

            // Numbers a hand-set code stands on, per prefix.
            var typed = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            if (typedCodes != null) foreach (var t in typedCodes)
            {
                // Typed codes that are not numbered reserve nothing and are skipped.
                if (!Split(t, out var p, out int n, out _)) continue;
                if (!typed.TryGetValue(p, out var set)) { set = new HashSet<int>(); typed[p] = set; }
                set.Add(n);
            }

            var prefixes = new List<string>(byPrefix.Keys);
            // Prefixes are planned in name order, so the palette lists them the same way every
            // time.
            prefixes.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var p in prefixes)
            {
                // taken stays null when no hand-set code uses this prefix; PlanPrefix allows for
                // that.
                typed.TryGetValue(p, out var taken);
                var pp = PlanPrefix(p, widths[p], byPrefix[p], taken);
                lp.Prefixes.Add(pp);
                // Gaps in the library count both erased rows and empty numbers below the top code.
                lp.Gaps += pp.Gaps + pp.Holes;
                lp.Slides += pp.Slides.Count;
                lp.Placed += pp.Placed;
                lp.Issued += pp.Issued;
                lp.Omitted += pp.Omitted;
            }

            BuildReturning(lp, all, remembered);
            Words(lp);
            return lp;
        }

        // ----- one prefix ------------------------------------------------------------

        static PrefixPlan PlanPrefix(string prefix, int width, List<Slot> slots,
                                     HashSet<int> typedNums)
        {
            var pp = new PrefixPlan { Prefix = prefix, Width = width };

            // Where each live item will stand. Numbers already printed on a sheet,
            // and numbers a hand-set code stands on, do not move and nobody else is
            // given them.
            var taken = new HashSet<int>();
            // Hand-set numbers count as taken even when no row of this prefix holds them.
            if (typedNums != null) foreach (var n in typedNums) taken.Add(n);

            var movers = new List<Slot>();
            var fixedUp = new HashSet<int>();
            int top = 0;

            string issuedRev = null;
            foreach (var s in slots)
            {
                var st = StateOf(s.Row);
                // Only the first row on a number counts; later duplicates only keep that number
                // away from movers.
                if (!fixedUp.Add(s.N))
                {
                    // A second code on a number already seen: nobody is given
                    // that number, and the row is not shown.
                    taken.Add(s.N);
                    continue;
                }
                switch (st)
                {
                    case ChipState.Pinned:
                        taken.Add(s.N); pp.Placed++;
                        // The first issued row met, in number order, supplies the revision shown
                        // on the summary line.
                        if (s.Row.Issued) { pp.Issued++; if (issuedRev == null) issuedRev = s.Row.IssuedRev.Trim(); }
                        // Only placed codes raise top; gaps and omitted rows above the last placed
                        // code are never counted as holes.
                        if (s.N > top) top = s.N;
                        break;
                    case ChipState.Omitted:
                        taken.Add(s.N); pp.Omitted++;
                        break;
                    case ChipState.Live:
                        movers.Add(s); pp.Placed++;
                        if (s.N > top) top = s.N;
                        break;
                    case ChipState.Gap:
                        pp.Closing.Add(s.Row);
                        pp.Gaps++;
                        break;
                }
                pp.Now.Add(new GapChip
                {
                    Number = s.N, Code = s.Row.Code.Trim(), Key = s.Row.Key, ItemName = s.Row.ItemName ?? "",
                    IssuedRev = (s.Row.IssuedRev ?? "").Trim(), State = st,
                    Closes = (st == ChipState.Gap)
                });
            }

            // A number below the highest placed code that no code holds is a
            // hole too; it shows, and closes.
            for (int i = 1; i < top; i++)
            {
                // A number that any row holds, erased ones included, is not a hole.
                if (fixedUp.Contains(i)) continue;
                if (typedNums != null && typedNums.Contains(i)) continue;   // a hand-set code stands here
                pp.Holes++;
                pp.Now.Add(new GapChip { Number = i, Code = Make(prefix, i, width), State = ChipState.Hole, Closes = true });
            }
            // Holes were appended after the rows, so this puts them back in number order.
            pp.Now.Sort((a, b) => a.Number.CompareTo(b.Number));

            // After. The standing codes first, then each live item where closing
            // up would put it.
            var after = new Dictionary<int, GapChip>();
            foreach (var s in slots)
            {
                var st = StateOf(s.Row);
                // Standing codes enter After first, so a mover can never land on them.
                if (st == ChipState.Pinned || st == ChipState.Omitted)
                    after[s.N] = new GapChip { Number = s.N, Code = s.Row.Code.Trim(), Key = s.Row.Key, ItemName = s.Row.ItemName ?? "", IssuedRev = (s.Row.IssuedRev ?? "").Trim(), State = st };
            }
            int cursor = 1;
            foreach (var s in movers)
            {
                while (taken.Contains(cursor)) cursor++;
                // A mover never goes up. With 1 and 3 free and codes at 2 and 4, the 2 stays and
                // the 4 goes to 3.
                int dest = Math.Min(cursor, s.N);      // closing space never costs a number
                taken.Add(dest);
                string dc = dest == s.N ? s.Row.Code.Trim() : Make(prefix, dest, width);
                after[dest] = new GapChip { Number = dest, Code = dc, Key = s.Row.Key, ItemName = s.Row.ItemName ?? "", State = ChipState.Live, Slides = dest != s.N };
                if (dest != s.N)
                {
                    pp.Slides.Add(new Slide { Key = s.Row.Key, ItemName = s.Row.ItemName ?? "", From = s.Row.Code.Trim(), To = dc, FromNumber = s.N, ToNumber = dest });
                    // Marks the same item's chip in Now so the before view shows it will move.
                    foreach (var c in pp.Now) if (c.Key == s.Row.Key) c.Slides = true;
                }
                // Movers are in number order, so the search for the next one starts just past this
                // destination.
                cursor = dest + 1;
            }
            var nums = new List<int>(after.Keys);
            nums.Sort();
            foreach (var n in nums) pp.After.Add(after[n]);

            // The line above the button, in the palette's own words, for this prefix.
            var bits = new List<string> { pp.Placed + " placed" };
            // Both kinds of gap are summed, matching the library total.
            int g = pp.Gaps + pp.Holes;
            bits.Add(g == 0 ? "no gaps" : g + (g == 1 ? " gap" : " gaps"));
            if (pp.Issued > 0) bits.Add(pp.Issued + " on Rev " + issuedRev);
            if (pp.Omitted > 0) bits.Add(pp.Omitted + " omitted");
            pp.Line = string.Join(" · ", bits.ToArray());
            return pp;
        }

        // ----- a code that came back ---------------------------------------------

        // An item that now stands under another number of the same prefix than the
        // one remembered for it: offer to put it back there.
        static void BuildReturning(LibraryPlan lp, List<CodeRow> all, IEnumerable<Remembered> remembered)
        {
            if (remembered == null) return;
            var byKey = new Dictionary<string, CodeRow>(StringComparer.Ordinal);
            // Erased rows are left out, so only a placed item can come back; a later row with the
            // same Key replaces an earlier one.
            foreach (var r in all) if (!r.Erased && !string.IsNullOrEmpty(r.Key)) byKey[r.Key] = r;
            var rem = new Dictionary<string, Remembered>(StringComparer.Ordinal);
            foreach (var r in remembered) if (r != null && !string.IsNullOrEmpty(r.Key)) rem[r.Key] = r;

            foreach (var kv in rem)
            {
                if (!byKey.TryGetValue(kv.Key, out var now)) continue;
                if (!Split(now.Code, out var p1, out int n1, out _)) continue;
                if (!Split(kv.Value.OldCode, out var p0, out int n0, out int w0)) continue;
                // Only a return within the same prefix, to a different number, is offered.
                if (!StringComparer.OrdinalIgnoreCase.Equals(p1, p0) || n1 == n0) continue;

                // The plan is worked out now, so a blocked put-back shows its reason instead of a
                // button.
                var plan = PutBack(all, now.Key, n0);
                string name = string.IsNullOrWhiteSpace(now.ItemName) ? now.Code.Trim() : now.ItemName.Trim();
                lp.Returning.Add(new Returning
                {
                    Key = now.Key,
                    ItemName = now.ItemName ?? "",
                    NowCode = now.Code.Trim(),
                    OldCode = kv.Value.OldCode.Trim(),
                    OldNumber = n0,
                    CanPutBack = plan.Ok,
                    Why = plan.Blocked,
                    Line = name + " came back · now " + now.Code.Trim() + " · it was " + kv.Value.OldCode.Trim(),
                    Button = "Put It Back at " + n0.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, w0), '0')
                });
            }
            // Ordinal order on the old code keeps the list stable.
            lp.Returning.Sort((a, b) => string.CompareOrdinal(a.OldCode, b.OldCode));
        }

        // ----- the words the boxes and the palette say -------------------------------

        static void Words(LibraryPlan lp)
        {
            string name = lp.LibraryName;
            int gaps = lp.Gaps, slides = lp.Slides;

            if (lp.Prefixes.Count == 0)
            {
                lp.Tab = name + " · Nothing Placed";
                lp.Headline = name + " has no codes yet.";
                lp.Button = ""; lp.Foot = "";
                return;
            }
            // A library can have gaps and still nothing placed, when every row is erased.
            lp.Tab = name + " · " + (gaps == 0 ? "None" : gaps + (gaps == 1 ? " Gap" : " Gaps")) +
                     (lp.NothingPlaced ? " · Nothing Placed" : "");
            if (gaps == 0)
            {
                lp.Headline = name + " has no gaps: its codes run without a break" +
                              (lp.Omitted > 0 ? "; the " + lp.Omitted + " omitted after an issue keep their numbers." : ".");
                lp.Button = ""; lp.Foot = "";
                return;
            }
            lp.Headline = name + " has " + gaps + (gaps == 1 ? " gap" : " gaps") + " left by items placed nowhere. " +
                (slides == 0 ? "Close " + (gaps == 1 ? "it" : "them") + "; no code slides."
                             : "Close " + (gaps == 1 ? "it" : "them") + " and " + slides + (slides == 1 ? " code slides down." : " codes slide down."));
            lp.Button = "Close " + gaps + (gaps == 1 ? " Gap" : " Gaps");
            // A count of 1 still reads "1 slide", as the palette words it.
            lp.Foot = slides == 0 ? "nothing slides" : slides + " slide · tags in this drawing follow";
        }

        // ----- Let It Go ---------------------------------------------------------

        public static LetGoPlan LetGo(IEnumerable<CodeRow> rows, string code)
        {
            var lp = new LetGoPlan { Code = (code ?? "").Trim() };
            // Anything without a valid number is refused before the drawing is searched.
            if (!Split(lp.Code, out var p, out int n, out int w)) { lp.Blocked = lp.Code + " is not a numbered code."; return lp; }

            var widths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byPrefix = ByPrefix(rows, widths);
            if (!byPrefix.TryGetValue(p, out var slots)) { lp.Blocked = "No item holds " + lp.Code + "."; return lp; }

            Slot holder = null;
            // On a duplicate number the first row in sort order is taken as the holder.
            foreach (var s in slots) if (s.N == n) { holder = s; break; }
            if (holder == null) { lp.Blocked = "No item holds " + lp.Code + "."; return lp; }

            lp.Key = holder.Row.Key;
            lp.ItemName = holder.Row.ItemName ?? "";
            lp.IssuedRev = (holder.Row.IssuedRev ?? "").Trim();

            if (holder.Row.Typed) { lp.Blocked = lp.Code + " is a typed code; change it with Override Code…"; return lp; }
            // Only an issued code that has not been let go can be let go.
            if (!holder.Row.Issued || holder.Row.LetGo) { lp.Blocked = lp.Code + " never went out on an issue; Close the Gaps moves it."; return lp; }

            // A code that is still placed keeps its number; only an erased one frees it and starts
            // a slide.
            lp.Releases = holder.Row.Erased;
            lp.Title = "Let " + lp.Code + " Go?";
            string what = lp.Code + (string.IsNullOrWhiteSpace(lp.ItemName) ? "" : " " + lp.ItemName.Trim());

            if (!lp.Releases)
            {
                lp.Body = what + " went out on Rev " + lp.IssuedRev + ". Let go, it may slide at the next Close the Gaps.";
                return lp;
            }

            // Releasing it opens the number. The unbroken run of codes above it
            // each slides down one, up to the first erased or hand-set code.
            var byNum = new Dictionary<int, Slot>();
            // On a duplicate number only the first row in sort order counts.
            foreach (var s in slots) if (!byNum.ContainsKey(s.N)) byNum[s.N] = s;

            int to = n;
            // Each code in the unbroken run above takes the number of the one below: with 02 let
            // go, 03 goes to 02 and 04 goes to 03.
            for (int t = n + 1; ; t++)
            {
                // The first empty number ends the run.
                if (!byNum.TryGetValue(t, out var up)) break;
                // An erased or hand-set code also stops the run, and what stands above it stays
                // put.
                if (up.Row.Erased || up.Row.Typed) break;
                string dest = Make(p, to, widths[p]);
                lp.Slides.Add(new Slide { Key = up.Row.Key, ItemName = up.Row.ItemName ?? "", From = up.Row.Code.Trim(), To = dest, FromNumber = t, ToNumber = to, IssuedRev = (up.Row.IssuedRev ?? "").Trim() });
                to = t;
            }

            var r = new List<string>();
            // The numbers named are the ones that move, padded to the prefix width.
            foreach (var sl in lp.Slides) r.Add(sl.FromNumber.ToString(CultureInfo.InvariantCulture).PadLeft(widths[p], '0'));
            lp.Body = what + " went out on Rev " + lp.IssuedRev + ". " +
                      (r.Count == 0 ? "Nothing slides." : Join(r) + (r.Count == 1 ? " slides down." : " slide down."));
            return lp;
        }

        // "01" or "01 and 04" or "01, 04 and 05".
        static string Join(List<string> l)
        {
            // One item has no "and"; an empty list is never passed here.
            if (l.Count == 1) return l[0];
            return string.Join(", ", l.GetRange(0, l.Count - 1).ToArray()) + " and " + l[l.Count - 1];
        }

        // The sheets of an issued set with a revision not earlier than the one in which
        // a slide's codes were introduced, that revision's own sheets included, so the
        // Slide button can name the sheets before it moves anything.
        public static List<SheetCarry> SheetsCarrying(string issuedRev, IEnumerable<SheetCarry> issuedSheets)
        {
            var list = new List<SheetCarry>();
            if (string.IsNullOrWhiteSpace(issuedRev) || issuedSheets == null) return list;
            foreach (var s in issuedSheets)
                if (s != null && !string.IsNullOrWhiteSpace(s.Rev) && RevCompare(s.Rev, issuedRev) >= 0)
                    list.Add(s);
            // Sheets are listed in number order, ignoring case.
            list.Sort((a, b) => string.Compare(a.Number, b.Number, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        // Revisions rank as numbers when both are numbers; otherwise the shorter
        // label comes first, then they rank character by character.
        public static int RevCompare(string a, string b)
        {
            a = (a ?? "").Trim().ToUpperInvariant();
            b = (b ?? "").Trim().ToUpperInvariant();
            int ia, ib;
            bool na = int.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out ia);
            bool nb = int.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out ib);
            // Two numbers compare by value, so 10 comes after 9 and not after 1.
            if (na && nb) return ia.CompareTo(ib);
            // A number beside a label, or two labels, compare by length first: "9" before "AA",
            // "Z" before "AA".
            if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
            return string.CompareOrdinal(a, b);
        }

        // The line a changed sheet needs for its health block: "<old> became <new>",
        // and "after Rev Z" when the slides were issued in a revision.
        public static string HealthLine(string from, string to, string rev)
        { return from + " became " + to + (string.IsNullOrWhiteSpace(rev) ? "" : " after Rev " + rev.Trim()); }

        // ----- Put It Back -----------------------------------------------------------

        // Give a live code its old number. Like closing the gaps, this refuses to
        // move a code that went out on an issue: its number is printed in the
        // deliverables.
        public static PutBackPlan PutBack(IEnumerable<CodeRow> rows, string key, int number)
        {
            var p = new PutBackPlan { Key = key ?? "" };

            var all = new List<CodeRow>();
            if (rows != null) foreach (var r in rows) if (r != null) all.Add(r);

            CodeRow row = null;
            // Erased rows are skipped; the first placed row with the key is the one moved.
            foreach (var r in all) if (!r.Erased && r.Key == p.Key) { row = r; break; }
            if (row == null) { p.Blocked = "That item is not placed."; return p; }

            p.ItemName = row.ItemName ?? "";
            p.From = row.Code.Trim();
            if (!Split(row.Code, out var prefix, out int now, out int width))
                { p.Blocked = row.Code + " is not a numbered code."; return p; }
            // Numbers start at 1, as Split requires.
            if (number < 1) { p.Blocked = "No such number."; return p; }

            var widths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byPrefix = ByPrefix(all, widths);
            // The widest spelling of the prefix sets the new code's width, as closing the gaps
            // does.
            int width2 = widths[prefix];
            p.To = Make(prefix, number, width2);

            if (number == now) { p.Blocked = row.Code.Trim() + " is already at " + number.ToString() + "."; return p; }
            // Issued or typed codes are refused, as the closing does.
            if (Fixed(row)) { p.Blocked = row.Code.Trim() + (row.Typed ? " is a typed code." : " went out on Rev " + row.IssuedRev.Trim() + "; Let It Go first."); return p; }

            // The codes as they stand, one per number.
            var byNum = new Dictionary<int, CodeRow>();
            foreach (var s in byPrefix[prefix])
                if (!byNum.ContainsKey(s.N)) byNum[s.N] = s.Row;

            // A code that is fixed at the target blocks the move until it is let go.
            if (byNum.TryGetValue(number, out var taken) && taken != row && Fixed(taken))
                { p.Blocked = taken.Code.Trim() + (taken.Erased ? " was omitted after Rev " : " went out on Rev ") + (taken.IssuedRev ?? "").Trim() + (taken.Typed ? " (a typed code)" : "") + "; Let It Go first."; return p; }

            if (number > now)
            {
                // To a higher number. Only an empty number or an erased row will
                // do; nothing else moves.
                if (taken != null && !taken.Erased) { p.Blocked = taken.Code.Trim() + " stands at " + number.ToString() + "."; return p; }
                // The erased row at the target gives its number up to this item.
                if (taken != null) p.Absorbs = taken;
                return p;
            }

            // To a lower number. The code standing there moves up, handing each
            // number on and stepping past codes that cannot move, until one lands
            // on a free number, on the item's own, or on an erased row it takes over.
            if (taken == null) return p;
            if (taken.Erased) { p.Absorbs = taken; return p; }

            CodeRow fromRow = taken;
            int fromNum = number;
            // Each code the chain meets is pushed up to the next number, stepping over fixed
            // codes.
            for (int n = number + 1; ; n++)
            {
                bool hasAbove = byNum.TryGetValue(n, out var above);
                // A fixed code stays where it is and is not given the number.
                if (hasAbove && above != row && Fixed(above)) continue;
                string dest = Make(prefix, n, width2);
                p.Slides.Add(new Slide { Key = fromRow.Key, ItemName = fromRow.ItemName ?? "", From = fromRow.Code.Trim(), To = dest, FromNumber = fromNum, ToNumber = n });
                // The chain ends on an empty number or on the item's own, which it vacates.
                if (!hasAbove || above == row) break;
                // An erased row ends the chain and gives up its number.
                if (above.Erased) { p.Absorbs = above; break; }
                fromRow = above; fromNum = n;
            }
            return p;
        }

        // "Omitted", or "Omitted · Rev 6" when the revision it was omitted in is
        // known. Words only.
        public static string OmittedWords(string omittedIn)
        {
            string on = (omittedIn ?? "").Trim();
            return "Omitted" + (string.IsNullOrWhiteSpace(on) ? "" : " · Rev " + on);
        }

        sealed class Slot
        {
            public CodeRow Row;
            public int N;
        }
    }
}
