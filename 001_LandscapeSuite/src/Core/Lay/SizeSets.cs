using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// SIZE SETS. A pattern's size now reads the way the chief reads it: a set;
    /// two squares, a rectangle with a square, four rectangles on one unit. This class owns
    /// the one model WITH its word: the kind, places, rules, fit, storage and saved pattern.
    /// Every surface ASKS it: the size box, a card, the limits line, Make a Variant, the
    /// saved name. A set is the storage; a tile is the word.
    /// </summary>
    public static class SizeSets
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The tolerance, in millimetres, within which two sizes are the same.</summary>
        public const double Tol = 2d;

        /// <summary>The patterns that take two or four sizes, as they are drawn and as they are asked for.</summary>
        public static readonly string[] Names = { "Hopscotch", "Pinwheel", "Versailles" };

        // ------------------------------------------------------------------ kind

        /// <summary>What kind of set a pattern name is. A word read from a spec, a instance or a saved pattern.</summary>
        public static SetKind KindOf(string patternName)
        {
            // A null name reads as empty and falls through to None; the three set names match
            // whatever their case, and anything else is left to RandomLength.Is.
            string p = (patternName ?? "").Trim();
            if (p.Equals("Hopscotch", StringComparison.OrdinalIgnoreCase)) return SetKind.Hopscotch;
            if (p.Equals("Pinwheel", StringComparison.OrdinalIgnoreCase)) return SetKind.Pinwheel;
            if (p.Equals("Versailles", StringComparison.OrdinalIgnoreCase)) return SetKind.Versailles;
            if (RandomLength.Is(p)) return SetKind.RandomLength;
            return SetKind.None;
        }

        /// <summary>The pattern a kind makes. None a one-size tile's.</summary>
        public static string NameOf(SetKind k)
        {
            // The inverse of KindOf for the named kinds; None gives the empty string, so a
            // one-size tile has no pattern name.
            switch (k)
            {
                case SetKind.Hopscotch: return "Hopscotch";
                case SetKind.Pinwheel: return "Pinwheel";
                case SetKind.Versailles: return "Versailles";
                case SetKind.RandomLength: return "Random Length";
                default: return "";
            }
        }

        /// <summary>What kind of set a bond is.</summary>
        public static SetKind KindOf(LayBond b)
        {
            switch (b)
            {
                case LayBond.Hopscotch: return SetKind.Hopscotch;
                case LayBond.Pinwheel: return SetKind.Pinwheel;
                case LayBond.Versailles: return SetKind.Versailles;
                case LayBond.RandomLength: return SetKind.RandomLength;
                default: return SetKind.None;
            }
        }

        /// <summary>The bond a kind lays.</summary>
        public static LayBond BondOf(SetKind k)
        {
            // None and Versailles both map to Versailles here, so BondOf never returns a one-size
            // bond; callers needing that distinction go through BondCodeOf.
            switch (k)
            {
                case SetKind.Hopscotch: return LayBond.Hopscotch;
                case SetKind.Pinwheel: return LayBond.Pinwheel;
                case SetKind.RandomLength: return LayBond.RandomLength;
                default: return LayBond.Versailles;
            }
        }

        /// <summary>The bond code a kind is saved under; empty for a one-size tile.</summary>
        public static string BondCodeOf(SetKind k)
        {
            // Guarding on None is what keeps a one-size tile from being saved under the Versailles
            // code that BondOf would give it.
            if (k != SetKind.None) return LayPattern.BondCode(BondOf(k));
            return "";
        }

        // --------------------------------------------------------- places

        /// <summary>The places a kind takes, in this order: Hopscotch Large and Small, Pinwheel rectangle then square, Versailles A to D.</summary>
        public static string[] Roles(SetKind k)
        {
            // The index into this array is the role number used by Fixed, Needed and RoleProblem,
            // so the order must not change; None and RandomLength have no fixed places.
            switch (k)
            {
                case SetKind.Hopscotch: return new[] { "Large", "Small" };
                case SetKind.Pinwheel: return new[] { "Rectangle", "Square" };
                case SetKind.Versailles: return new[] { "A", "B", "C", "D" };
                default: return new string[0];
            }
        }

        /// <summary>
        /// The size a pattern TAKES, as its own sentence ("…takes two squares…"). No
        /// pattern takes its pieces as they come: it takes their sizes-one Pinwheel takes a
        /// Rectangle and a Square of its length less its width, never two named squares.
        /// A Pinwheel whose rectangle is known shows the sum.
        /// </summary>
        public static string Takes(SetKind k, IList<string> parts)
        {
            switch (k)
            {
                case SetKind.Hopscotch: return "Hopscotch takes two squares, a large and a small. This project's sizes, drawn to one scale.";
                case SetKind.Pinwheel:
                    double l, w, t;
                    // The sum is shown only when the first piece reads and is more than 2 mm off
                    // square; e.g. 600×400 gives "600 − 400 = 200".
                    if (parts != null && parts.Count > 0 && ReadPart(parts[0], out l, out w, out t) && Math.Abs(l - w) > 2)
                        return "Pinwheel takes a rectangle and a square of its length less its width: "
                            + N(Math.Max(l, w)) + " − " + N(Math.Min(l, w)) + " = " + N(Math.Abs(l - w)) + ".";
                    return "Pinwheel takes a rectangle and a square of its length less its width.";
                case SetKind.Versailles: return "Versailles takes four sizes on one unit u: A 3u × 2u, B 2u × 2u, C 2u × u, D u × u.";
                default: return "";
            }
        }

        // --------------------------------------------------------- the label

        /// <summary>One word names the set: the pieces set by a plus, an empty spot by a question mark.</summary>
        public const string Sep = " + ";
        public const string Missing = "?";

        /// <summary>
        /// Any '+' makes a set, even "300×300 +" with an empty second spot.
        /// </summary>
        public static bool IsSet(string label) =>
            !string.IsNullOrEmpty(label) && label.IndexOf('+') >= 0;

        /// <summary>Its pieces, each as it stands: a size, or a question mark. Nothing is moved, chosen or corrected.</summary>
        public static List<string> Parts(string label)
        {
            var parts = new List<string>();
            if (string.IsNullOrWhiteSpace(label)) return parts;
            // Empty spots stay as empty strings and are not dropped, so piece positions keep
            // matching the roles.
            foreach (var p in label.Split(new[] { '+' })) parts.Add(p.Trim());
            return parts;
        }

        /// <summary>The pieces back to one word; trailing empty spots past the first are dropped.</summary>
        public static string Join(IEnumerable<string> parts)
        {
            // Blank pieces become "?" so a set never loses a place in the middle; only the
            // trailing "?"s go, and one is always kept.
            var list = (parts ?? new string[0])
                .Select(p => string.IsNullOrWhiteSpace(p) ? Missing : p.Trim()).ToList();
            while (list.Count > 1 && list[list.Count - 1] == Missing) list.RemoveAt(list.Count - 1);
            return string.Join(Sep, list.ToArray());
        }

        /// <summary>
        /// A "?" or an unreadable piece counts as not chosen, so a role holding only a "?" is
        /// treated as still open.
        /// </summary>
        public static bool Chosen(string part) => !string.IsNullOrWhiteSpace(part)
            && part.Trim() != Missing && ReadPart(part, out _, out _, out _);

        /// <summary>One piece's length and width, as a number each way it is wrote. Reported, never changed.</summary>
        public static bool ReadPart(string part, out double l, out double w, out double t)
        {
            l = w = t = 0;
            // A '+' means a whole set label, never one piece, so it is refused here.
            if (string.IsNullOrWhiteSpace(part) || part.IndexOf('+') >= 0) return false;
            // "x", "X", "*" and "×" all separate dimensions: "600x400", "600*400" and "600 × 400"
            // read the same.
            var nums = part.Replace('x', '×').Replace('X', '×').Replace('*', '×').Split(new[] { '×' });
            Func<string, double> num = s =>
            {
                double v;
                // The "mm" suffix is stripped and a decimal comma read as a point, so "600,5mm" is
                // 600.5; any unparseable number becomes 0, which fails the check below.
                return double.TryParse((s ?? "").Trim().ToLowerInvariant().Replace("mm", "").Replace(',', '.').Trim(),
                    NumberStyles.Float, Inv, out v) ? v : 0;
            };
            if (nums.Length > 0) l = num(nums[0]);
            if (nums.Length > 1) w = num(nums[1]);
            if (nums.Length > 2) t = num(nums[2]);
            // A thickness is optional; only a positive length and width make a readable piece.
            return l > 0 && w > 0;
        }

        /// <summary>The piece of a set's name and size (the largest).</summary>
        public static string Biggest(string label)
        {
            if (!IsSet(label)) return label ?? "";
            string best = null;
            double bestA = -1;
            foreach (var p in Parts(label))
            {
                double l, w, t; if (!ReadPart(p, out l, out w, out t)) continue;
                // Ties keep the first piece, because a later one must be larger by more than 1e-9
                // to win.
                if (l * w > bestA + 1e-9) { bestA = l * w; best = p; }
            }
            return best ?? "";
        }

        /// <summary>The smallest of the widths a pattern's limits see, so no set is measured by its best piece.</summary>
        public static string Second(string label)
        {
            if (!IsSet(label)) return "";
            var big = Biggest(label);
            string best = null;
            double bestA = -1;
            bool skipped = false;
            foreach (var p in Parts(label))
            {
                double l, w, t; if (!ReadPart(p, out l, out w, out t)) continue;
                // Only the first piece equal to the biggest is skipped, so a set with two
                // identical largest pieces returns that size again.
                if (!skipped && p == big) { skipped = true; continue; }
                if (l * w > bestA + 1e-9) { bestA = l * w; best = p; }
            }
            return best ?? "";
        }

        /// <summary>Each piece's length and width, in order; null for a one-size tile or if any piece is unreadable.</summary>
        public static double[][] SizesOf(string label)
        {
            var parts = Parts(label);
            // Fewer than two pieces is a one-size tile, which has no per-piece sizes.
            if (parts.Count < 2) return null;
            var sizes = new double[parts.Count][];
            for (int i = 0; i < parts.Count; i++)
            {
                // One unreadable piece, a "?" included, voids the whole array so callers never see
                // a partial set.
                double l, w, t; if (!ReadPart(parts[i], out l, out w, out t)) return null;
                sizes[i] = new[] { l, w };
            }
            return sizes;
        }

        /// <summary>Each piece named, its length times its width: "300×300 + 150×150" for the records and the words to read.</summary>
        public static string Words(string label)
        {
            if (!IsSet(label)) return label ?? "";
            return string.Join(Sep, Parts(label).Select(p =>
            {
                double l, w, t; return ReadPart(p, out l, out w, out t) ? N(l) + "×" + N(w) : p;
            }).ToArray());
        }

        /// <summary>The card's on-cut words: just the pieces' sizes, one to a place, no badges and no sets.</summary>
        public static string ShortWords(double[][] sizes)
        {
            if (sizes == null) return "";
            // A key past two is its own words: the card belongs to one screen wide.
            if (sizes.Length > 2)
                return ShortWords(new[] { sizes[0] }) + Sep + (sizes.Length - 1) + " more";
            return string.Join(Sep, sizes.Select(s =>
            {
                double l = Math.Max(s[0], s[1]), w = Math.Min(s[0], s[1]);
                // Pieces within 2 mm of square show a single number: 300×299 shows "300".
                return Math.Abs(l - w) <= 2 ? N(l) : N(l) + " × " + N(w);
            }).ToArray());
        }

        /// <summary>
        /// Rounds to one decimal, culture-free, with no trailing ".0": 299.96 gives "300".
        /// </summary>
        private static string N(double v) => (Math.Round(v * 10) / 10).ToString("0.#", Inv);
        private static string Label(double l, double w, double t) => N(l) + "×" + N(w) + (t > 0 ? "×" + N(t) : "");

        // --------------------------------------------------------- sizes

        /// <summary>Whether two sizes are the same, either way about, within two millimetres and half a millimetre thick.</summary>
        public static bool SameSize(string a, string b)
        {
            double al, aw, at, bl, bw, bt;
            if (!ReadPart(a, out al, out aw, out at) || !ReadPart(b, out bl, out bw, out bt)) return false;
            // Length and width may be swapped: 600×400 matches 401×599.
            bool wh = (Math.Abs(al - bl) <= 2 && Math.Abs(aw - bw) <= 2)
                   || (Math.Abs(al - bw) <= 2 && Math.Abs(aw - bl) <= 2);
            // A missing thickness on either side matches any thickness.
            bool th = at <= 0 || bt <= 0 || Math.Abs(at - bt) <= 0.5;
            return wh && th;
        }

        /// <summary>
        /// Whether a place is the one that has been FIGURED out of a pattern's nature. A set
        /// figures its pieces out of the first and the project: a Pinwheel or Versailles is
        /// one model beside its set, never its own. A Hopscotch pattern's
        /// two models are both its own, so every place of it is until a name says otherwise.
        /// </summary>
        public static bool Fixed(SetKind k, int role) =>
            role > 0 && (k == SetKind.Pinwheel || k == SetKind.Versailles);

        /// <summary>
        /// The size a place must be, by a set's nature: a Pinwheel's square, which goes with
        /// the pattern the length less the width; a Versailles' A is 3u by 2u, so its u comes
        /// out of A, and its B, C and D come out of u. Null when nothing has been said yet
        /// (the second is not told), or a place is the one the project must supply.
        /// </summary>
        public static string Needed(SetKind k, int role, IList<string> parts)
        {
            if (!Fixed(k, role) || parts == null || parts.Count == 0) return null;
            double al, aw, at;
            if (!ReadPart(parts[0], out al, out aw, out at)) return null;
            double l = Math.Max(al, aw), w = Math.Min(al, aw);
            if (k == SetKind.Pinwheel)
            {
                double s = l - w;                       // Rule.Pinwheel: length less width.
                // The test needs a rectangle more than 2 mm off square; a 600×400 lead gives a
                // 200×200 square carrying the lead's thickness.
                return s > 0 && l - w > 2 ? Label(s, s, at) : null;
            }
            // Returns null when the lead is not 3:2 within 2 mm, so nothing is derived from a bad
            // A.
            if (Math.Abs(l / 3.0 - w / 2.0) > 2) return null;
            // u averages the two readings of A; for 600×400 both are 200, so B is 400×400, C
            // 400×200 and D 200×200.
            double u = (l / 3.0 + w / 2.0) / 2.0;       // the size, on a universe of sizes.
            switch (role)
            {
                case 1: return Label(2 * u, 2 * u, at); // B
                case 2: return Label(2 * u, u, at);     // C
                case 3: return Label(u, u, at);         // D
                default: return null;
            }
        }

        /// <summary>
        /// What is wrong with a place's size, in the chief's words: the click of a X by
        /// Random Length naming two of the same length.
        /// </summary>
        public static string RoleProblem(SetKind k, int role, IList<string> parts)
        {
            // Returns null for an empty or unchosen place, so a "?" is never itself reported as a
            // problem.
            if (parts == null || role < 0 || role >= parts.Count) return null;
            var part = parts[role];
            if (!Chosen(part)) return null;
            // Chosen already proved the piece reads, so the result is not checked again.
            double l, w, t; ReadPart(part, out l, out w, out t);
            string set = NameOf(k), place = role < Roles(k).Length ? Roles(k)[role] : "", dims = N(l) + " × " + N(w);
            bool square = Math.Abs(l - w) <= 2;
            switch (k)
            {
                case SetKind.Hopscotch:
                    if (!square)
                        return "Hopscotch takes two squares: " + dims + " is not one.";
                    if (role == 1 && Chosen(parts[0]))
                    {
                        double L, W, T; ReadPart(parts[0], out L, out W, out T);
                        // Small must be more than 2 mm under the Large; a Small within 2 mm of it,
                        // or larger, is refused.
                        if (l >= L - 2) return "Hopscotch's Small square must be smaller than its Large: "
                            + N(l) + " is not under " + N(L) + ".";
                    }
                    return null;
                case SetKind.Pinwheel:
                    if (role == 0)
                        if (square) return "Pinwheel's Rectangle cannot be a square: " + dims + ".";
                        else return null;
                    // Pinwheel's square and Versailles' B to D break out to the derived-size check
                    // below.
                    break;
                case SetKind.Versailles:
                    if (role == 0)
                    {
                        double hi = Math.Max(l, w), lo = Math.Min(l, w);
                        return Math.Abs(hi / 3.0 - lo / 2.0) <= 2 ? null
                            : "Versailles' A is 3u × 2u: " + dims + " is not 3 : 2.";
                    }
                    break;
            }
            string need = Needed(k, role, parts);
            if (need != null && !SameSize(part, need))
                return set + " needs a " + Dims(need) + " " + (k == SetKind.Pinwheel ? "square" : "for its " + place)
                    + ": " + dims + " is not one.";
            return null;
        }

        /// <summary>
        /// What is wrong with the candidate for a place, in one short word for the card: the
        /// size by itself, to set out a slot's misfit four ways over.
        /// </summary>
        public static string RoleMisfit(SetKind k, int role, string candidate, IList<string> parts)
        {
            // The parts are copied and padded with "?" so the candidate can be tried in its place
            // without changing the caller's list.
            var p = new List<string>(parts ?? new string[0]);
            while (p.Count <= role) p.Add(Missing);
            p[role] = candidate;
            // Reuses RoleProblem's judgement, then only shortens it to a card word.
            if (RoleProblem(k, role, p) == null) return null;
            double l, w, t; ReadPart(candidate, out l, out w, out t);
            bool square = Math.Abs(l - w) <= 2;
            switch (k)
            {
                case SetKind.Hopscotch: return square ? "not under the Large" : "not a square";
                case SetKind.Pinwheel: return role == 0 ? "a square" : "not the square it needs";
                case SetKind.Versailles: return role == 0 ? "not 3 : 2" : "not the size it needs";
            }
            return "does not fit";
        }

        // --------------------------------------------------------- example

        /// <summary>One key full of an example, until the person chooses: Hopscotch's large is the page's longer side and its small half of that.</summary>
        public static double[][] Example(SetKind k, double l, double w)
        {
            // Returns L (the longer side) then W.
            double L = Math.Max(l, w), W = Math.Min(l, w);
            switch (k)
            {
                case SetKind.Hopscotch: return new[] { new[] { L, L }, new[] { L / 2.0, L / 2.0 } };
                // A square page has no length-less-width, so the example falls back to a rectangle
                // L by L/2, giving a square of L/2.
                case SetKind.Pinwheel: return SizesFromLead(k, L, L - W > 2 ? W : L / 2.0);
                case SetKind.Versailles:
                    // When the page is not 3:2 the lead becomes L by 2L/3, which is 3:2.
                    return Math.Abs(L / 3.0 - W / 2.0) <= 2 ? SizesFromLead(k, L, W) : SizesFromLead(k, L, L * 2.0 / 3.0);
                // The Random Length example keeps the width and steps the length: 600×200 gives
                // 600, 450 and 300 long.
                case SetKind.RandomLength: return new[] { new[] { L, W }, new[] { Math.Round(L * 0.75), W }, new[] { Math.Round(L * 0.5), W } };
                default: return null;
            }
        }

        private static string Dims(string label)
        {
            double l, w, t; if (!ReadPart(label, out l, out w, out t)) return label;
            return N(l) + " × " + N(w) + (t > 0 ? " × " + N(t) : "");
        }

        // --------------------------------------------------------- rules

        /// <summary>
        /// A set's place RULES in the chief's order, as rules so Make a
        /// Variant reads the same list as the card, at the size boxes and the saving line.
        /// </summary>
        public static List<VariantRule> Rules(SetKind k, IList<string> parts, Func<string, bool> onProject = null)
        {
            var outp = new List<VariantRule>();
            // None yields an empty rule list rather than an ok line.
            if (k == SetKind.None) return outp;
            string[] roles = Roles(k);
            var p = new List<string>(parts ?? new string[0]);
            while (p.Count < roles.Length) p.Add(Missing);
            bool all = true;
            for (int i = 0; i < roles.Length; i++)
            {
                string need = Needed(k, i, p);
                // A derived size not on the project is reported in place of the role's other
                // checks, and the loop moves on.
                if (need != null && !Chosen(p[i]) && onProject != null && !onProject(need))
                {
                    outp.Add(new VariantRule("bad",
                        "No " + Dims(need) + " on this project: " + NameOf(k) + " cannot be added yet.",
                        NameOf(k) + " needs a " + Dims(need) + " this project does not have") { Field = "size" });
                    all = false;
                    continue;
                }
                string problem = RoleProblem(k, i, p);
                if (problem != null)
                {
                    outp.Add(new VariantRule("bad", problem, problem.TrimEnd('.')) { Field = "size" });
                    all = false;
                }
                // An empty place blocks the ok line without adding a "bad" rule of its own.
                if (!Chosen(p[i])) all = false;
            }
            if (all)
            {
                var shown = p.Take(roles.Length).ToList();
                outp.Add(new VariantRule("ok",
                    (roles.Length == 2 ? "Both sizes are" : "All " + roles.Length + " sizes are")
                    + " on this project: " + string.Join(" and ", shown.ToArray()) + ".", null) { Field = "size" });
            }
            return outp;
        }

        // --------------------------------------------------------- a set in use

        /// <summary>
        /// Whether pieces of sizes TAKE a set's places together. A set is four tiles sharing
        /// one universe of sizes: A each, its B being half its A on the long side and on the
        /// short side, its C two of its B end to end, its D a quarter of its A. A Pinwheel's
        /// two are one A and its B and C made square. A Random Length's are any two, longest
        /// first; and a key too small for it still lays the pinwheel modules. The worst miss
        /// says why, in the chief's words.
        /// </summary>
        public static SetFit Fit(SetKind k, double[][] sizes, double j)
        {
            var outp = new SetFit();
            if (k == SetKind.RandomLength)
            {
                // Random Length only needs two lengths; their sizes are not checked against each
                // other.
                outp.Fits = sizes != null && sizes.Length >= 2;
                if (!outp.Fits) { outp.Short = "Random Length has not two lengths"; outp.Fix = "its lengths: the Variant Card"; }
                return outp;
            }
            if (sizes == null || sizes.Length < Roles(k).Length)
            {
                outp.Fits = false; outp.Short = NameOf(k) + " has not all its sizes"; outp.Fix = "its sizes: the Variant Card";
                return outp;
            }
            Func<double[], double> big = s => Math.Max(s[0], s[1]);
            Func<double[], double> small = s => Math.Min(s[0], s[1]);
            switch (k)
            {
                case SetKind.Hopscotch:
                    // Worst here is how far each piece is from square.
                    outp.Worst = Math.Max(Math.Abs(sizes[0][0] - sizes[0][1]), Math.Abs(sizes[1][0] - sizes[1][1]));
                    outp.Fits = outp.Worst <= 2 && big(sizes[1]) < big(sizes[0]);
                    if (!outp.Fits) { outp.Short = "Hopscotch takes two squares, the second smaller"; outp.Fix = "its sizes: the Variant Card"; }
                    return outp;
                case SetKind.Pinwheel:
                    double A = big(sizes[0]), W = small(sizes[0]);
                    // The square must be length less width less one joint: 600×400 with j = 10
                    // needs 190.
                    double need = A - W - j, got = big(sizes[1]);
                    outp.Worst = Math.Max(Math.Abs(got - need), Math.Abs(sizes[1][0] - sizes[1][1]));
                    outp.Fits = need > 0 && outp.Worst <= 2;
                    if (!outp.Fits)
                    {
                        outp.Need = Label(need, need, 0);
                        outp.Short = "Pinwheel · " + MadeUnits.Said(j) + " needs a " + MadeUnits.Plain(need) + " square";
                        // When the square matches the gap-free size, only the joint is out, so One
                        // Line is offered.
                        outp.Fix = j > 0 && Math.Abs(got - (A - W)) <= 2
                            ? "yours is " + N(got) + ": One Line, or a " + N(need) + " × " + N(need)
                            : "yours is " + N(got) + ": a " + N(need) + " × " + N(need);
                    }
                    return outp;
                default:
                    // u is taken from A with the joint added back, so each piece should measure
                    // its multiple of u less one joint.
                    double u = VersaillesPitch(sizes[0], j);
                    // Rows are the A, B, C and D multiples of u, long side then short, matching
                    // sizes[0..3].
                    int[,] m = { { 3, 2 }, { 2, 2 }, { 2, 1 }, { 1, 1 } };
                    for (int i = 0; i < 4; i++)
                    {
                        outp.Worst = Math.Max(outp.Worst, Math.Abs(big(sizes[i]) - (m[i, 0] * u - j)));
                        outp.Worst = Math.Max(outp.Worst, Math.Abs(small(sizes[i]) - (m[i, 1] * u - j)));
                    }
                    // u must exceed the joint, or the D piece would come out zero or negative.
                    outp.Fits = u > j && outp.Worst <= 2;
                    if (!outp.Fits)
                    {
                        outp.Short = "Versailles · " + MadeUnits.Said(j) + ": its sizes miss the module by " + MadeUnits.Said(outp.Worst);
                        outp.Fix = j > 0 ? "One Line lays it, or sizes on " + MadeUnits.Plain(u - j) + " + " + MadeUnits.Said(j) : "sizes on one unit: the Variant Card";
                    }
                    return outp;
            }
        }

        /// <summary>
        /// A Versailles set's u, the size on the twelfth of the module: from its A's width
        /// and its C's length, either way about. The module is six u either way about.
        /// </summary>
        public static double VersaillesPitch(double[] a, double j)
        {
            double L = Math.Max(a[0], a[1]), W = Math.Min(a[0], a[1]);   // A is 3u by 2u; its C is 2u by u.
            // Averages the two readings of u from A's long and short sides, each with a joint
            // added back; e.g. 590×390 with j = 10 gives u = 200.
            return ((L + j) / 3.0 + (W + j) / 2.0) / 2.0;
        }

        /// <summary>
        /// The repeat of a set's pattern, as rectangles (x0,y0,x1,y1,role) and the vectors of
        /// the period: six cells to either way, so no grid line is cut and one tiling lays it
        /// across every page. sizes[i] is the place ROLES(k)[i]; free sizes (Random Length)
        /// lay nothing.
        /// </summary>
        public static List<double[]> Repeat(SetKind k, double[][] sizes, double j, out LayPt A, out LayPt B)
        {
            var shapes = new List<double[]>();
            // The unit vectors are returned even when there is nothing to lay, so callers always
            // get a period.
            A = new LayPt(1, 0); B = new LayPt(0, 1);
            if (sizes == null || sizes.Length == 0) return shapes;
            Func<double[], double> big = s => Math.Max(s[0], s[1]);
            Func<double[], double> small = s => Math.Min(s[0], s[1]);
            switch (k)
            {
                case SetKind.Hopscotch:
                    double lg = big(sizes[0]) + j;
                    // A single size makes the small half the large.
                    double sm = (sizes.Length > 1 ? big(sizes[1]) : big(sizes[0]) / 2) + j;
                    // The Hopscotch lattice vectors are (lg, sm) and (−sm, lg), which step a large
                    // tile and its small together.
                    A = new LayPt(lg, sm); B = new LayPt(-sm, lg);
                    shapes.Add(new[] { 0, 0, lg, lg, 0 });                       // the large, top left
                    shapes.Add(new[] { lg, 0, lg + sm, sm, 1 });                 // the small, on its corner
                    return shapes;
                case SetKind.Pinwheel:
                    double rc = big(sizes[0]) + j;               // a module cell is l + w along the diagonal
                    double rd = small(sizes[0]) + j;
                    double cl = rc + rd;
                    A = new LayPt(cl, 0); B = new LayPt(0, cl);
                    shapes.Add(new[] { 0, 0, rc, rd, 0 });                       // the four sit around one centre
                    shapes.Add(new[] { rc, 0, rc + rd, rc, 0 });
                    shapes.Add(new[] { rd, rc, rd + rc, rc + rd, 0 });
                    shapes.Add(new[] { 0, rd, rd, rd + rc, 0 });
                    // The square sits in the middle, between the four rectangles, and is rc − rd
                    // each way.
                    shapes.Add(new[] { rd, rd, rc, rc, 1 });                     // the square, on the shared corner
                    return shapes;
                case SetKind.RandomLength:
                    return shapes;
                default:
                    double u = VersaillesPitch(sizes[0], j);
                    // Coordinates are in whole u, so each module cell runs six u square.
                    double cell = 6 * u;                              // six u either way: the module tiles square
                    A = new LayPt(cell, 0); B = new LayPt(0, cell);
                    foreach (var m in VersaillesModule)
                        shapes.Add(new[] { m[0] * u, m[1] * u, m[2] * u, m[3] * u, m[4] });
                    return shapes;
            }
        }

        /// <summary>
        /// Where Versailles' twelve places sit on the universe of sizes, by pitch. Six lines
        /// either way make the grid alternate, so the modules tile square and one repeat lays
        /// the whole page. Each cell is in u on its own corner; C and D each come in two
        /// turns, the horizontal first.
        /// </summary>
        public static readonly int[][] VersaillesModule = new[]
        {
            new[] { 0, 0, 3, 2, 0 }, new[] { 3, 0, 5, 2, 1 }, new[] { 5, 0, 6, 2, 2 },
            new[] { 0, 2, 2, 4, 1 }, new[] { 2, 2, 4, 5, 0 }, new[] { 4, 2, 6, 3, 2 },
            new[] { 4, 3, 6, 5, 1 }, new[] { 0, 4, 2, 5, 2 }, new[] { 0, 5, 2, 6, 2 },
            new[] { 2, 5, 4, 6, 2 }, new[] { 4, 5, 5, 6, 3 }, new[] { 5, 5, 6, 6, 3 },
        };

        /// <summary>
        /// One repeat's lines, per family, in the compiled repeat's shape (OneLineAuthor):
        /// offset 0 for the joints (with the repeat word), -e/2 for the gap middles, and each
        /// family's phases one gap longer than its period, so the header's minus-period
        /// reading reaches both branches. Two interleaved sets of joints are two families one
        /// period apart, so they are never one offset chain-linked to the fiftieth.
        /// </summary>
        public static List<PatFamily> Families(LaySpec s)
        {
            var outp = new List<PatFamily>();
            LayPt A, B;
            var shapes = LayPattern.RepeatRects(s, out A, out B);
            if (shapes.Count == 0) return outp;
            // The repeat's vectors along and across a pass: the pattern's own repeat, from
            // the family's vectors, the way Progress decomposes.
            LayPt hp, hv, vp, vv;
            // Returns no families if either axis has no usable period.
            if (!Steps(A, B, true, out hp, out hv) || !Steps(A, B, false, out vp, out vv)) return outp;
            // With a gap, lines run down the middle of each joint at half the gap in from the tile
            // edge.
            double g = s.EffGap / 2.0;
            Action<double, double, double> passH = (x0, x1, y) =>
            {
                double len = x1 - x0; if (len <= 1e-6) return;
                // The second phase is the segment length less the period along the pass.
                outp.Add(new PatFamily(0, x0, y, hv.X, hv.Y, new[] { len, len - hp.X }));
            };
            Action<double, double, double> passV = (y0, y1, x) =>
            {
                double len = y1 - y0; if (len <= 1e-6) return;
                outp.Add(new PatFamily(90, x, y0, vv.Y, -vv.X, new[] { len, len - vp.Y }));
            };
            foreach (var r in shapes)
            {
                if (g > 0)
                {
                    passH(r[0] + g, r[2] - g, r[1] + g); passH(r[0] + g, r[2] - g, r[3] - g);
                    passV(r[1] + g, r[3] - g, r[0] + g); passV(r[1] + g, r[3] - g, r[2] - g);
                }
                else
                {
                    // With no gap only one horizontal and one vertical edge per rectangle is
                    // drawn; the neighbouring tile supplies the others.
                    passH(r[0], r[2], r[1]); passV(r[1], r[3], r[0]);
                }
            }
            return outp;
        }

        /// <summary>A pattern part's vector set down itself for a period along one axis: period measured along it, step across it, the step shortened to keep its foot (LaySpec.Progress's rule).</summary>
        private static bool Steps(LayPt A, LayPt B, bool alongX, out LayPt period, out LayPt step)
        {
            period = step = new LayPt(0, 0);
            // Components are scaled to integer thousandths so Gcd and Egcd work on whole numbers;
            // 0.001 mm smaller differences are lost.
            long va = (long)Math.Round((alongX ? A.Y : A.X) * 1000.0);
            long vb = (long)Math.Round((alongX ? B.Y : B.X) * 1000.0);
            if (va == 0 && vb == 0) return false;
            long g = Gcd(Math.Abs(va), Math.Abs(vb));
            // The combination pa·A + pb·B cancels the cross-axis part, giving the shortest lattice
            // vector along this axis.
            long pa = vb / g, pb = -va / g;
            period = A * pa + B * pb;
            if ((alongX ? period.X : period.Y) < 0) period = period * -1;
            long p, q; Egcd(va, vb, out p, out q);
            // Bézout's coefficients give the smallest positive step across the axis.
            step = A * p + B * q;
            if ((alongX ? step.Y : step.X) < 0) step = step * -1;
            double along = alongX ? period.X : period.Y, across = alongX ? step.X : step.Y;
            // The step is slid back by whole periods so its along-axis offset lies in [0, period).
            if (along > 1e-9) step = step - period * Math.Floor(across / along);
            return along > 1e-9 && (alongX ? step.Y : step.X) > 1e-9;
        }

        private static long Gcd(long a, long b) { while (b != 0) { long t = a % b; a = b; b = t; } return a; }

        private static void Egcd(long a, long b, out long x, out long y)
        {
            long x0 = 1, y0 = 0, x1 = 0, y1 = 1, ra = a, rb = b;
            while (rb != 0)
            {
                long quo = ra / rb;
                long r = ra - quo * rb;
                ra = rb; rb = r;
                long t1 = x0 - quo * x1; x0 = x1; x1 = t1;
                long t2 = y0 - quo * y1; y0 = y1; y1 = t2;
            }
            // Fixes the sign so the gcd comes out positive.
            if (ra < 0) { x0 = -x0; y0 = -y0; }
            x = x0; y = y0;
        }

        /// <summary>
        /// TWO sizes laying a set STENCILLED: a hopscotch tile is
        /// its large and its small; a pinwheel's rectangle and the lead square the pattern
        /// names; a Versailles' A, from which its u and so B, C and D all come. Free sizes
        /// (Random Length): a shuffle of whatever sizes are there, and never the stencil corner.
        /// </summary>
        public static double[][] SizesFromLead(SetKind k, double l, double w)
        {
            switch (k)
            {
                case SetKind.Hopscotch: return new[] { new[] { l, l }, new[] { w, w } };
                case SetKind.Pinwheel:
                    double long_ = Math.Max(l, w), short_ = Math.Min(l, w);
                    // The second piece is a square of length less width: 600×400 gives 200×200.
                    return new[] { new[] { long_, short_ }, new[] { long_ - short_, long_ - short_ } };
                case SetKind.Versailles:
                    double A = Math.Max(l, w), B = Math.Min(l, w);
                    // Both readings of u from A are averaged, so an A slightly off 3:2 still gives
                    // a consistent B, C and D.
                    double u = (A / 3.0 + B / 2.0) / 2.0;            // A is 3u by 2u, on any unit.
                    return new[] { new[] { A, B }, new[] { 2 * u, 2 * u }, new[] { 2 * u, u }, new[] { u, u } };
                default: return null;
            }
        }

        // --------------------------------------------------------- storage

        /// <summary>
        /// The pattern's OWN vector, in millimetres: the large D for a hopscotch; a pinwheel,
        /// hopscotch's Large and Small both and its diagonal module apart; a Versailles, the
        /// width and the depth its twelve tiles pull up as one pitch. Named beside LaySpec's
        /// name attributes, so every surface that once read its own is reading this one.
        /// </summary>
        public static double NameSecond(SetKind k, double[][] sizes)
        {
            // Returns 0 for an empty set.
            if (sizes == null || sizes.Length == 0) return 0;
            // A hopscotch calls its DEPTH its large (the house logs say so), a pinwheel and
            // a Versailles their depth: pattern by pattern, one small wording to read back.
            if (k == SetKind.Hopscotch && sizes.Length > 1) return Math.Max(sizes[1][0], sizes[1][1]);
            return Math.Min(sizes[0][0], sizes[0][1]);
        }

        /// <summary>
        /// A set's pieces to one storage line: each size's length and width either way about,
        /// separated by semicolons; decimal points and no decimal-comma dependence reason to
        /// differ from a one-size tile's two numbers. Empty when there are no sizes.
        /// </summary>
        public static string SizesText(double[][] sizes)
        {
            if (sizes == null) return "";
            // "R" format keeps the full double, culture-free, so the text parses back to the same
            // values.
            return string.Join(";", sizes.Select(s => s[0].ToString("R", Inv) + "x" + s[1].ToString("R", Inv)).ToArray());
        }

        /// <summary>
        /// A set's pieces back: NO piece may be missing its size, so a set is two sizes or
        /// more or it is not one at all. 1 × 1 is wrong in the storage as at a size
        /// box: a one-by-one is a one-size pattern still waiting for its second number.
        /// </summary>
        public static double[][] ParseSizesText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var outp = new List<double[]>();
            foreach (var piece in text.Split(new[] { ';' }))
            {
                // Only a lower-case 'x' separates, matching what SizesText writes.
                var wh = piece.Split(new[] { 'x' });
                double l, w;
                if (wh.Length != 2 || !double.TryParse(wh[0], NumberStyles.Float, Inv, out l)
                    || !double.TryParse(wh[1], NumberStyles.Float, Inv, out w) || l <= 0 || w <= 0)
                    return null;
                outp.Add(new[] { l, w });
            }
            // Fewer than two pieces is not a set, so null is returned.
            return outp.Count < 2 ? null : outp.ToArray();
        }
    }
}
