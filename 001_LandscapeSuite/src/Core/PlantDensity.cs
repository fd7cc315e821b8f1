using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// PLANT DENSITY — how many plants to the square metre of a planting bed.
    /// Every plant in this suite is a "block" (a drawn symbol); the designer
    /// knows the spacing, never the plants-per-square-metre. The honest rule:
    ///     plants on a triangular lattice  D = K / s²        K = 2/√3 = 1.15470053838
    ///     square grid stays available     D = 1/s²          K = 1
    /// </summary>
    public static class PlantDensity
    {
        public const string FieldKey = "spacing_per_m2";
        public const double TriangularK = 1.1547005383792515; // 2 / √3
        public const double SquareK = 1.0;
        public enum Lattice { Staggered, Square }

        /// <summary>
        /// The spacing mode property on a plant card. A card set to touching derives its density
        /// from the crown spread; any other card is read from its own density or spacing figure.
        /// </summary>
        public const string ModeKey = "spacing_mode";
        public const string Touching = "touching";

        public static bool IsTouching(string mode)
            => string.Equals((mode ?? "").Trim(), Touching, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The density of a plant read from its card; when the card has nothing, the caller asks.
        /// </summary>
        public static Reading Resolve(string blockId)
            => Resolve(blockId, null);

        /// <summary>
        /// Same, but when the drawn symbol's own crown spread is known it is used as the
        /// installation spread for a card set to touching.
        /// </summary>
        public static Reading Resolve(string blockId, string sizeSpreadM)
        {
            // A missing block returns an unknown reading with a reason instead of touching the
            // database.
            if (string.IsNullOrEmpty(blockId)) return new Reading { Why = "no plant" };

            // The spacing mode is consulted FIRST.
            Dictionary<string, string> ip = null;
            // Any failure reading the card counts as no card, so the session figure or asking
            // takes over.
            try { ip = Db.ItemProps(blockId); } catch { }

            if (ip != null && !string.IsNullOrWhiteSpace(sizeSpreadM))
            {
                // The spread goes into a new case-insensitive dictionary rather than into the one
                // ItemProps returned. Because of the key, CrownSpread then prefers it as the
                // installation spread.
                ip = new Dictionary<string, string>(ip, StringComparer.OrdinalIgnoreCase);
                ip["install_spread_m"] = sizeSpreadM.Trim();
            }

            string mode;
            // Touching mode is checked before the density field, so a card with both reads the
            // crown spread.
            if (ip != null && ip.TryGetValue(PlantDensity.ModeKey, out mode) && PlantDensity.IsTouching(mode))
            {
                var r = FromCrown(ip);
                if (r.Known) return r;

                // touching with no spread — fall back to a figure given earlier this session
                if (_session.TryGetValue(blockId, out var sess) && sess != null && sess.Known)
                    return sess;
                // This returns FromCrown's reason and does not fall through to the card's density
                // field or to asking.
                return r;           // touching is declared but the spread is missing —
                                    // so SAY that, never a silent trip to asking
            }

            string raw = null;
            if (ip != null) ip.TryGetValue(PlantDensity.FieldKey, out raw);
            var cardR = Parse(raw);
            if (cardR.Known) return cardR;

            // a figure given earlier this session for this block
            if (_session.TryGetValue(blockId, out var fallback) && fallback != null && fallback.Known)
                return fallback;

            // The card's own reason is returned so the caller can show why it is asking.
            return cardR;           // nothing on the card — the caller asks
        }

        /// <summary>
        /// The density a set of card properties speaks for: touching reads the crown spread,
        /// anything else reads the card's own density or spacing figure.
        /// </summary>
        public static Reading FromProps(IDictionary<string, string> props)
        {
            string mode = null, raw = null;
            if (props != null)
            {
                props.TryGetValue(PlantDensity.ModeKey, out mode);
                props.TryGetValue(PlantDensity.FieldKey, out raw);
            }
            // A null props gives null mode and raw, which is not touching, so Parse reports "no
            // density on the plant card".
            return PlantDensity.IsTouching(mode) ? FromCrown(props) : Parse(raw);
        }

        /// <summary>
        /// Which spread the card speaks for. The installation spread wins when declared; otherwise
        /// the mature spread (or its minimum) is used. A card with no crown figure at all gives 0.
        /// </summary>
        public static double CrownSpread(IDictionary<string, string> props, out string which)
        {
            which = null;
            if (props == null) return 0.0;

            // The installation spread wins even when a mature spread is also present. Zero,
            // negative or unparseable values count as absent.
            double snm = Metres(props, "install_spread_m");
            if (snm > 0) { which = "installation"; return snm; }

            double mmx = Metres(props, "mature_spread_m");
            // The minimum mature spread is used only when the plain mature spread is absent or not
            // positive.
            if (!(mmx > 0)) mmx = Metres(props, "mature_spread_min_m");
            if (mmx > 0) { which = "mature"; return mmx; }

            return 0.0;
        }

        static double Metres(IDictionary<string, string> props, string key)
        {
            string raw;
            if (!props.TryGetValue(key, out raw) || raw == null) return 0.0;
            double v;
            // This uses the invariant culture with no comma handling, so "0,5" fails to parse and
            // counts as no spread, unlike Num.
            if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0.0;
            return v > 0 ? v : 0.0;
        }

        public static Reading FromCrown(IDictionary<string, string> props)
        {
            string which; double spread = CrownSpread(props, out which);
            Reading r = new Reading { From = Source.Crown };
            if (!(spread > 0))
            {
                r.Why = "touching, but no installation or mature spread on the plant card to work the density out from";
                return r;
            }
            // Touching always uses the staggered lattice: a 0.5 m spread gives 1.1547 / 0.25 =
            // 4.62 /m².
            double d = DensityPerM2For(spread, Lattice.Staggered);
            if (!Sane(d))
            {
                r.Why = "touching at a spread of " + Fmt(spread) + " m reads as " + Fmt(d) + " /m², " +
                        "which is not a planting — ignored";
                return r;
            }
            r.PerM2 = d; r.Raw = PlantDensity.Touching;
            r.Why = "density " + Fmt(d) + " /m² — touching: the crowns just meet at the " + which +
                    " spread, " + Fmt(spread) + " m" +
                    (which == "mature" ? " (no installation spread)" : "");
            return r;
        }

        /// <summary>A short "≈ x" text for a density, or empty when there is none.</summary>
        public static string Approx(double perM2)
            => perM2 <= 0 ? "" : "≈ " + perM2.ToString(perM2 >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture);

        /// <summary>Blocks the designer has declined to give a density for in this session.</summary>
        static readonly HashSet<string> _declined = new HashSet<string>();

        static readonly Dictionary<string, Reading> _session = new Dictionary<string, Reading>();

        public static bool Declined(string blockId)
            => blockId != null && _declined.Contains(blockId);

        public static void RememberDeclined(string blockId)
        {
            if (!string.IsNullOrEmpty(blockId)) _declined.Add(blockId);
        }

        public static void RememberForSession(string blockId, Reading r)
        {
            // Only known readings are kept, so a failed reading never shadows a later ask.
            if (!string.IsNullOrEmpty(blockId) && r != null && r.Known) _session[blockId] = r;
        }

        /// <summary>Write a density figure onto the block's card, so the next resolve reads it
        /// from the card.</summary>
        public static bool SaveToCard(string blockId, double perM2)
        {
            if (string.IsNullOrEmpty(blockId) || perM2 <= 0) return false;
            try
            {
                var props = new Dictionary<string, string>();
                props[FieldKey] = perM2.ToString("0.###", CultureInfo.InvariantCulture);

                // A saved value on a card set to touching would leave both live side by side;
                // the value wins, so the mode is written blank in the same write.
                string m;
                var cur = Db.ItemProps(blockId);
                if (cur != null && cur.TryGetValue(PlantDensity.ModeKey, out m) && PlantDensity.IsTouching(m))
                    props[PlantDensity.ModeKey] = "";   // blank, never a remove

                // Job copies are written to their own properties, not to the catalogue source.
                if (Db.IsJobCopy(blockId))
                    Db.SetJobItemProps(blockId, props);
                else
                    Db.SetBlockProps(blockId, props);
                // Both memories are cleared so a stale session figure or a decline cannot mask
                // what was just written. For a touching card with no spread, Resolve would
                // otherwise return the session figure.
                _declined.Remove(blockId);
                _session.Remove(blockId);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Set the card's spacing mode to touching, so the next resolve reads the
        /// crown spread. Job copies are written to their own properties.</summary>
        public static bool SaveTouchingToCard(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return false;
            try
            {
                var props = new Dictionary<string, string>();
                props[ModeKey] = PlantDensity.Touching;

                if (Db.IsJobCopy(blockId))
                    Db.SetJobItemProps(blockId, props);
                else
                    Db.SetBlockProps(blockId, props);

                _declined.Remove(blockId);
                _session.Remove(blockId);
                return true;
            }
            catch { return false; }
        }

        // -------------------------------------------------------------------------
        // THE MATHS (densities, lattices, counts)
        // -------------------------------------------------------------------------

        // plants per m² on a staggered lattice at spacing s:   D = K / s²
        public static double SpacingMetresFor(double perM2) => SpacingMetresFor(perM2, Lattice.Staggered);

        public static double SpacingMetresFor(double perM2, Lattice lat)
        {
            if (perM2 <= 0) return 0.0;
            // This is the inverse of DensityPerM2For. 8 /m² staggered gives √(1.1547 / 8) = 0.38
            // m; zero or negative gives 0.
            return Math.Sqrt(KFor(lat) / perM2);
        }

        public static double DensityPerM2For(double spacingMetres, Lattice lat)
        {
            if (spacingMetres <= 0) return 0.0;
            return KFor(lat) / (spacingMetres * spacingMetres);
        }

        public static double KFor(Lattice lat) => lat == Lattice.Square ? SquareK : TriangularK;

        public static string LatticeName(Lattice lat) => lat == Lattice.Square ? "square grid" : "staggered";

        /// <summary>
        /// Anything starting "sq", in any case, is square; null, empty or any other text is
        /// staggered.
        /// </summary>
        public static Lattice ParseLattice(string s)
            => s != null && s.Trim().ToLowerInvariant().StartsWith("sq") ? Lattice.Square : Lattice.Staggered;

        public static string LatticeKey(Lattice lat) => lat == Lattice.Square ? "square" : "staggered";

        public static long CountFor(double areaM2, double perM2)
        {
            if (areaM2 <= 0 || perM2 <= 0) return 0;
            // The small subtraction absorbs floating error, so an exact product such as
            // 12.000000000000002 still gives 12, not 13. For example, 2.6 m² at 4 /m² is 10.4,
            // which gives 11 plants.
            return (long)Math.Ceiling(areaM2 * perM2 - 1e-9);
        }

        /// <summary>Metres per drawing unit. Returns false, with 1.0, when the drawing is
        /// unitless or its units cannot be read.</summary>
        public static bool ProjectMetersPerUnit(Database db, out double mPerU)
        {
            mPerU = 1.0;
            try
            {
                string unit = ThumbnailService.UnitShortOf(db);
                // A unitless or unreadable drawing returns false with 1.0, so callers can still
                // scale but know the units were not confirmed.
                if (unit == null || unit == "unitless")
                    return false;
                mPerU = CountEngine.MetersPer(unit);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Turn the card's text into a density. If the text holds no usable number it
        /// returns Known=false and names why, so the caller asks instead.</summary>
        public static Reading Parse(string raw)
        {
            Reading r = new Reading {Raw = raw, From = Source.None};
            if (string.IsNullOrEmpty(raw) || raw.Trim().Length == 0)
            {
                r.Why = "no density on the plant card";
                return r;
            }

            // normalise the stuff cards actually carry: "no/m²", "No. / m2", "8 /m"², "300mm c/c"
            string s = raw.Trim().ToLowerInvariant()
                          .Replace("²", "2").Replace("m^2", "m2").Replace("no.", "no")
                          .Replace("–", "-");
            // This is checked before FirstValue because the number pattern carries no sign, so
            // "-5/m2" would otherwise read as 5. An en dash was already turned into "-", so a
            // leading en dash is caught too.
            if (s.StartsWith("-")) { r.Why = "card density \"" + raw + "\" is negative — not a density"; return r; }

            double firstNum;
            if (!FirstValue(Regex.Replace(s, @"m2(?!\d)", "m"), out firstNum) || firstNum <= 0)
            {
                r.Why = "card density \"" + raw + "\" has no number in it";
                return r;
            }

            // A per-square-metre marker is tested before the centres words, so a card carrying
            // both reads as a density.
            bool perM  = s.Contains("/m2") || s.Contains("per m2") || s.Contains("perm2")
                      || s.Contains("no/m") || s.Contains("nos/m") || s.Contains("pcs/m");
            bool isCen = s.Contains("c/c") || s.Contains("cc") || s.Contains("centre")
                      || s.Contains("center") || s.Contains("o.c") || s.Contains(" oc")
                      || s.Contains("spacing at") || s.Contains("apart");

            // 8/m² is a density. "300 mm c/c" is a spacing and is converted — in MILLIMETRES unless
            // the card says otherwise, when a bare centres figure is 20 or more.
            if (perM)
            {
                if (!Sane(firstNum)) { r.Why = Absurd(raw, firstNum); return r; }
                r.PerM2 = firstNum; r.From = Source.Card;
                r.Why = "density " + Fmt(firstNum) + " /m² — from the plant card";
                return r;
            }

            double centresMetres = ExplicitUnit(s);
            if (isCen || centresMetres > 0)
            {
                if (centresMetres <= 0)
                    centresMetres = firstNum >= 20.0 ? 0.001 /*mm (IMPLICIT — stated, not guessed)*/ : 1.0;
                double s_ = firstNum * centresMetres;
                if (s_ <= 1e-6) { r.Why = Absurd(raw, firstNum); return r; }
                // Centres from a card are always worked on a square grid (K = 1), while touching
                // uses the staggered K. So 0.3 m gives 11.11 /m² here, but 12.83 /m² from
                // DensityPerM2For with Lattice.Staggered.
                double d  = 1.0 / (s_ * s_);
                if (!Sane(d)) { r.Why = Absurd(raw, firstNum); return r; }
                r.PerM2 = d; r.From = Source.CardCentres;
                r.Why = "density " + Fmt(d) + " /m² — card says \"" + raw.Trim() + "\", read as " +
                        Fmt(s_) + " m centres (square grid)";
                return r;
            }

            // No /m and nothing that says centres, but a figure of 20 or more is taken as a
            // spacing written with its unit dropped, READ AS mm and SAID SO.
            if (firstNum >= 20.0)
            {
                // A bare "300" becomes 0.3 m centres and 11.11 /m², and the Why says plainly that
                // it is not 300 /m².
                double s2 = firstNum * 0.001;            // IMPLICIT mm — stated in Why below
                double d2 = 1.0 / (s2 * s2);
                if (!Sane(d2)) { r.Why = Absurd(raw, firstNum); return r; }
                r.PerM2 = d2; r.From = Source.CardCentres;
                r.Why = "density " + Fmt(d2) + " /m² — card says \"" + raw.Trim() + "\", read as " +
                        Fmt(s2) + " m centres, NOT " + Fmt(firstNum) + "/m²";
                return r;
            }
            // a bare small number ("8", "0.1") is a density per m² with the unit dropped too
            if (!Sane(firstNum)) { r.Why = Absurd(raw, firstNum); return r; }
            // A bare figure under 20, such as "8", is taken as a density. "8" and "20" therefore
            // land on opposite sides of the rule.
            r.PerM2 = firstNum; r.From = Source.Card;
            r.Why = "density " + Fmt(firstNum) + " /m² — from the plant card";
            return r;
        }

        // A figure the designer typed, read with the same words a card uses ("8 /m²", "300 c/c")
        // but filed as asked, never as a card.
        public static Reading ParseTyped(string typed)
        {
            Reading r = Parse(typed);
            if (r.Known)
            {
                bool centres = r.From == Source.CardCentres;
                r.From = Source.Asked;
                r.Why = centres
                    ? "density " + Fmt(r.PerM2) + " /m² — you typed \"" + (typed == null ? "" : typed.Trim()) + "\", read as centres"
                    : "density " + Fmt(r.PerM2) + " /m² — you typed it";
            }
            return r;
        }

        /// <summary>
        /// Both bounds are exclusive; anything at or outside 0.0001 and 100000 is treated as no
        /// planting.
        /// </summary>
        static bool Sane(double d) => d > 0.0001 && d < 100000.0;

        static string Absurd(string raw, double v) =>
            "density \"" + (raw == null ? "" : raw.Trim()) + "\" reads as " + Fmt(v) + ", which is neither a plant count nor a spacing — ignored";

        // "300 mm", "0.3m", "30 cm", "1.5 m" — returns the multiplier to metres, or 0 if none present.
        static double ExplicitUnit(string s)
        {
            if (Regex.IsMatch(s, @"\d\s*mm")) return 0.001;
            if (Regex.IsMatch(s, @"\d\s*cm")) return 0.01;
            // The lookahead keeps "8m2" from counting as metres. "mm" and "cm" were tested first,
            // so their "m" never reaches here.
            if (Regex.IsMatch(s, @"\d\s*m(?![a-z2])")) return 1.0;   // "m", but not "m" of "mm" or a text
            return 0.0;
        }

        // the FIRST number on a line — a range ("100-300 mm centres") averages, otherwise the first number is taken
        static bool FirstValue(string s, out double v)
        {
            v = 0.0;
            // A range is tried before a single number, or "100-300 mm centres" would read as 100.
            // It averages to 200, then 0.2 m, then 25 /m². Both "-" and "to" join a range.
            var range = Regex.Match(s, @"((?:\d+(?:[.,]\d+)?|[.,]\d+))\s*(?:-|to)\s*((?:\d+(?:[.,]\d+)?|[.,]\d+))");
            if (range.Success && Num(range.Groups[1].Value, out double a) && Num(range.Groups[2].Value, out double b))
            { v = (a + b) / 2.0; return true; }
            var m = Regex.Match(s, @"(?:\d+(?:[.,]\d+)?|[.,]\d+)");
            return m.Success && Num(m.Value, out v);
        }

        static bool Num(string t, out double d)
            => double.TryParse(t.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out d);

        public static string Fmt(double d)
        {
            if (d <= 0) return "0";
            // Precision drops as values grow: 12.83 shows as 12.8, 150.4 as 150, and 0.3846 as
            // 0.385.
            string f = d >= 100 ? "0" : (d >= 10 ? "0.#" : "0.###");
            return d.ToString(f, CultureInfo.InvariantCulture);
        }

        public class Reading
        {
            public double PerM2;
            public Source From;
            public string Raw;
            public string Why;

            /// <summary>
            /// Known depends only on PerM2; Why carries a reason whether or not the reading is
            /// known.
            /// </summary>
            public bool Known => PerM2 > 0;
        }

        public enum Source { None, Card, CardCentres, Asked, Crown }
    }
}
