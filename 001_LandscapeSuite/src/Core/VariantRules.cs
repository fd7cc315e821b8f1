using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The rules a variant obeys, wherever you type one. Not styling.
    ///
    /// A variant validates when it is made, stored or inserted, so every
    /// caller goes through here.
    /// Advice only: nothing here blocks a save.
    /// </summary>
    public static class VariantRules
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>the patterns that lay several sizes in one variant</summary>
        public static readonly string[] SizeSets = new string[] { "Hopscotch", "Pinwheel", "Versailles", "Random Length" };

        /// <summary><paramref name="v"/> rounded to a tenth, in the invariant
        /// culture's number format: a 500 must not turn into 500.0.</summary>
        public static string N(double v) => (System.Math.Round(v * 10.0) / 10.0).ToString("0.#", Inv);

        /// <summary>
        /// the set kinds that are built: several sizes in one variant, a
        /// recipe rather than a bond.
        /// </summary>
        public static bool SetBuilt(
            string patternName) => Lay.SizeSets.KindOf(patternName) != SetKind.None;

        /// soon: named, but not built yet
        public static bool SetToCome(string patternName) =>
            SizeSets.Contains(patternName) && !SetBuilt(patternName);

        /// <summary>a soldier course is laid along an edge.</summary>
        public static bool IsBorderCourse(string patternName) =>
            !string.IsNullOrEmpty(patternName)
            && patternName.IndexOf("soldier", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// the modular rule, for every pattern the project knows by its bond:
        /// the recipe is built from the tile's own sizes and tells whether the
        /// tile fits it.
        ///
        /// One authority, one implementation: LaySource.SpecFromBondCode and
        /// LayPattern.Module; a bond that is not a generated recipe has no
        /// opinion.
        /// </summary>
        public static bool Fits(PatternFact p, double l, double w)
        {
            // Missing pattern, bond or size gives no opinion (true), so a variant still being
            // typed never shows a misfit on top of its own size or pattern advice.
            if (p == null || string.IsNullOrEmpty(p.Bond) || l <= 0 || w <= 0) return true;
            // A built set's sizes are checked by its own rules, not against a single bond recipe.
            if (SetBuilt(p.Name)) return true;   // a set's parts are the variant's
            var spec = LaySource.SpecFromBondCode(p.Bond, l, w, "one", 0);
            return spec == null || LayPattern.Module(spec).Fits; // no recipe, no opinion
        }

        public static List<VariantRule> For(double l, double w, double t, PatternFact pattern,
            IList<PatternFact> all, string duplicateOf, string code)
        {
            var rules = new List<VariantRule>();
            // The size rule looks at the short and long sides, whichever order they were typed:
            // under 20 on the short side or over 3000 on the long side draws a warning.
            double lo = Math.Min(l, w), hi = Math.Max(l, w);
            string pair = MadeUnits.PlainSet(l, w);
            // A metric figure gets its unit written after it; imperial sizes show no unit suffix
            // here.
            string us = MadeUnits.Imperial() ? "" : " " + MadeUnits.Unit();
            // Only one size rule is ever added: no size, too small, too large, or ok, in that
            // order.
            if (l <= 0 || w <= 0)
                rules.Add(new VariantRule("bad", "Type a length and a width, in " + MadeUnits.Word() + ".", "has no size")
                { Field = "size" });
            else if (lo < 20)
                rules.Add(new VariantRule("warn", pair + us + " is very small. Typed in cm? Then it is "
                    + (t > 0 ? MadeUnits.PlainSet(l * 10.0, w * 10.0, t * 10.0) : MadeUnits.PlainSet(l * 10.0, w * 10.0)) + ".",
                    pair + us + " — typed in cm?") { Field = "size" });
            else if (hi > 3000)
                rules.Add(new VariantRule("warn", pair + us + " is very large. Typed in metres?",
                    pair + us + " — typed in metres?") { Field = "size" });
            else
                rules.Add(new VariantRule("ok", (t > 0 ? MadeUnits.PlainSet(l, w, t) : pair) + us + ".") { Field = "size" });

            // Order matters: set kinds are checked before Fits, since Fits returns true for every
            // built set and a not-yet-built set would otherwise reach the bond check.
            if (pattern == null || string.IsNullOrWhiteSpace(pattern.Name))
                rules.Add(new VariantRule("bad", "Pick a laying pattern.", "has no laying pattern")
                { Field = "pat" });
            else if (SetBuilt(pattern.Name))
                // a set's build names its roles, so how many sizes and where
                // they are said is the pattern's DATA, never a hardcoded count
                rules.Add(new VariantRule("ok", RandomLength.Is(pattern.Name)
                    ? pattern.Name + ": one width, mixed lengths, by count."
                    : pattern.Name + ": " + Lay.SizeSets.Roles(Lay.SizeSets.KindOf(pattern.Name)).Length
                        + " sizes in one variant, each by its role.") { Field = "pat" });
            else if (SizeSets.Contains(pattern.Name))
                rules.Add(new VariantRule("bad", pattern.Name + " lays two or more sizes in one variant."
                    + " That arrives with Phase D (size sets); until then a variant holds one size.",
                    pattern.Name + " — size sets come with Phase D") { Field = "pat" });
            else if (!Fits(pattern, l, w))
            {
                // The recipe is rebuilt only to word the misfit; spec can be null here only if
                // Fits said false without one, so the fallback text covers that.
                var spec = LaySource.SpecFromBondCode(pattern.Bond, l, w, "one", 0);
                string why = spec != null
                    ? LaySource.MisfitShort(spec)
                    : pattern.Name + " can't lay a " + pair + " tile.";
                rules.Add(new VariantRule("bad", why, pattern.Name + " cannot lay a " + pair + " tile")
                { Field = "pat" });
            }
            else if (IsBorderCourse(pattern.Name))
                rules.Add(new VariantRule("info", "Soldier course runs along an edge (Borders).") { Field = "pat" });
            else if (string.IsNullOrEmpty(pattern.Bond))
                rules.Add(new VariantRule("info", pattern.Name + " has no true-size lay: its areas stay a Hatch, counted in m².") { Field = "pat" });
            else
                rules.Add(new VariantRule("ok", pattern.Name + (pattern.Bond == "HERR" || pattern.Bond == "BASK" || pattern.Bond == "DHERR"
                    ? ": the tile fits its ratio." : ": any tile.")) { Field = "pat" });

            // The duplicate rule has no Field, so it belongs to the whole variant rather than to
            // the size or pattern input.
            if (!string.IsNullOrEmpty(duplicateOf))
                rules.Add(new VariantRule("bad", "Same as " + duplicateOf + ".", "the same as " + duplicateOf));

            // A digit, a dot, a digit anywhere in the code, such as "50.5", reads as a fraction of
            // a cm.
            if (!string.IsNullOrEmpty(code) && Regex.IsMatch(code, @"\d\.\d"))
                rules.Add(new VariantRule("warn", "Code " + code + " has a fraction of a cm. Typed in cm?",
                    "its code has a fraction of a cm"));
            return rules;
        }

        /// <summary>the same advice for the drawing's variants (the library's
        /// health list), where the size is a label "500x50"</summary>
        public static List<VariantRule> ForHealth(string size, string patternName, IList<PatternFact> all, string code)
        {
            // An unreadable label leaves l, w and t at 0; the "has no size" advice it would raise
            // is filtered out below, so the health list stays quiet on a blank size instead of
            // flagging it.
            ReadSize(size, out double l, out double w, out double t);
            // A name not found in the list still becomes a fact with an empty bond, so For gives
            // its set or named-size advice; with no bond, Fits has no opinion.
            var p = string.IsNullOrWhiteSpace(patternName) ? null
                : (all ?? new List<PatternFact>()).FirstOrDefault(q =>
                    string.Equals(q.Name, patternName.Trim(), StringComparison.OrdinalIgnoreCase))
                  ?? new PatternFact(patternName.Trim(), "", 0);
            // Only bad and warn survive: the health list shows problems, never the ok and info
            // lines that For always adds for size and pattern.
            var rs = For(l, w, t, p, all, null, code)
                .Where(r => (r.Tone == "bad" || r.Tone == "warn")
                    && r.Short != "has no size" && r.Short != "has no laying pattern")
                .ToList();
            // a set's own size check, from ITS data
            var setKind = Lay.SizeSets.KindOf(patternName);
            // Random Length checks its own label format, so it takes the raw size string; other
            // built sets get the label split into their parts first.
            if (setKind == SetKind.RandomLength)
                rs.AddRange(RandomLength.Rules(size).Where(r => r.Tone == "bad"));
            else if (setKind != SetKind.None)
                rs.AddRange(Lay.SizeSets.Rules(setKind,
                    Lay.SizeSets.Parts(size)).Where(r => r.Tone == "bad"));
            return rs;
        }

        /// <summary>
        /// Null or empty input counts as "ok"; "bad" outranks "warn", and every other tone counts
        /// as ok.
        /// </summary>
        public static string Worst(IEnumerable<VariantRule> rs)
        {
            var list = rs == null ? new List<VariantRule>() : rs.ToList();
            return list.Any(r => r.Tone == "bad") ? "bad" : list.Any(r => r.Tone == "warn") ? "warn" : "ok";
        }

        /// <summary>a variant's size label is "L x W [x T]": one place that
        /// knows how to read it back, so every rule that needs it shares the
        /// reader</summary>
        public static bool ReadSize(string label, out double l, out double w, out double t)
        {
            l = w = t = 0;
            VariantCode.SplitSize(label, out string L, out string W, out string T);
            double No(string s)
            {
                // Accepts "500 mm" or "50,5": the mm suffix is dropped and a decimal comma read as
                // a point; text that still won't parse counts as 0.
                var c = (s ?? "").Trim().ToLowerInvariant().Replace("mm", "").Replace(',', '.').Trim();
                return double.TryParse(c, NumberStyles.Float, Inv, out double v) ? v : 0.0;
            }
            l = No(L); w = No(W); t = No(T);
            // Thickness is optional: a label is readable with only a positive length and width.
            return l > 0 && w > 0;
        }

        public static string SizeLabel(double l, double w, double t) =>
            N(l) + "×" + N(w) + (t > 0 ? "×" + N(t) : "");

        /// <summary>the same size, already characterised: two variants of one
        /// geometry are the same product under two names, and the library
        /// should say so instead of storing both. Null when nothing matches.
        /// The comparison is the size, not the full variant key: the pattern
        /// is not what makes two entries the same product.</summary>
        public static string SizeUsedBy(string label, IEnumerable<string> variantKeys)
        {
            if (!ReadSize(label, out double l, out double w, out double t)) return null;
            // Both sides go through the same rounding and formatting, so "500 x 50" and "500.0x50"
            // compare as equal.
            string one = SizeLabel(l, w, t);
            foreach (var k in variantKeys ?? new string[0])
            {
                CountEngine.SplitVariantKey(k, out string sizeKey, out _, out _, out _);
                // a set's key holds SEVERAL sizes: the check reads each size in the key
                var parts = Lay.SizeSets.IsSet(sizeKey)
                    ? Lay.SizeSets.Parts(sizeKey) : new List<string> { sizeKey };
                // The first key with any matching part wins; sizes are compared in the order
                // typed, so 500x50 does not match 50x500.
                foreach (var part in parts)
                    if (ReadSize(part, out double pl, out double pw, out double pt)
                        && string.Equals(SizeLabel(pl, pw, pt), one, StringComparison.OrdinalIgnoreCase))
                        return k;
            }
            return null;
        }
    }
}
