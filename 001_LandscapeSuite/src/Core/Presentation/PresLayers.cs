using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.Presentation
{
    /// <summary>Paint, line weight, transparency and plotting for one overlay layer.</summary>
    public sealed class LayerProps
    {
        public bool On = true;
        public string Color;       // #RRGGBB
        /// <summary>
        /// Negative values here mean the current setting is left in place.
        /// </summary>
        public double Lineweight = -1; // mm; -1 = leave it
        public int Transparency = -1;  // 0-90; -1 = leave it
        public bool Frozen;
        public bool Plot = true;

        public LayerProps Set(string color, double lw = -1, int tr = -1)
        {
            Color = color; Lineweight = lw; Transparency = tr; return this;
        }
    }

    /// <summary>
    /// The tree reading posted as drawing layers — LS-PRES-*. The record drives a
    /// species' canopy: its season's leaf tone, its crown lines, its blossom wash,
    /// and a ground shadow from the session's hour.
    ///
    /// <para>There is deliberately no single tree line: what the drawing carries
    /// is the canopy FILLS and the crown lines, the blossom wash and the ground
    /// shadow.</para>
    /// </summary>
    public static class PresLayers
    {
        /// <summary>Our planting overlay layers all start here.</summary>
        public const string Prefix = "LS-PRES-";

        /// <summary>The line around a crown — the chosen line QUALITY applies here,
        /// from the chosen LINE COLOUR.</summary>
        public const string Edge = Prefix + "EDGE";
        /// <summary>Inner crown lines.</summary>
        public const string Inner = Prefix + "INNER";
        /// <summary>The canopy's branch network, on when the inside is drawn as
        /// branches.</summary>
        public const string Branch = Prefix + "BRANCH";
        /// <summary>The plus at the centre.</summary>
        public const string Centre = Prefix + "CENTRE";
        /// <summary>The scribble inside a drawn canopy.</summary>
        public const string Hatch = Prefix + "HATCH";
        /// <summary>The tuft strokes.</summary>
        public const string Cluster = Prefix + "CLUSTER";
        /// <summary>The drawn-canopy shade.</summary>
        public const string Shade = Prefix + "SHADE";
        /// <summary>The lines of a bare tree.</summary>
        public const string Bare = Prefix + "BARE";
        /// <summary>Species codes.</summary>
        public const string Code = Prefix + "CODE";
        /// <summary>The per-species bed underfill.</summary>
        public const string Tone = Prefix + "TONE";
        /// <summary>The working frame; never plotted.</summary>
        public const string Frame = Prefix + "FRAME";
        /// <summary>Placement lines, numbers and arrows.</summary>
        public const string Place = Prefix + "PLACE";
        /// <summary>Overlay-pack symbols.</summary>
        public const string Symbol = Prefix + "SYMBOL";
        /// <summary>Area wash.</summary>
        public const string Light = Prefix + "LIGHT";
        /// <summary>The dot at the centre.</summary>
        public const string CentreDot = Prefix + "CENTREDOT";
        /// <summary>Numbering bubbles.</summary>
        public const string Bubble = Prefix + "BUBBLE";
        /// <summary>Written names.</summary>
        public const string NameL = Prefix + "NAME";
        /// <summary>A per-species small-planting mark.</summary>
        public const string GcSym = Prefix + "GCSYM";
        /// <summary>The spoke lines inside a crown.</summary>
        public const string Spokes = Prefix + "SPOKES";
        /// <summary>Pen detail.</summary>
        public const string Fine = Prefix + "FINE";
        /// <summary>Strand strokes.</summary>
        public const string Strand = Prefix + "STRAND";
        /// <summary>The lawn texture — a hand-drawn tuft.</summary>
        public const string LawnTuft = Prefix + "LAWNTUFT";
        /// <summary>The lawn texture — a short dot.</summary>
        public const string LawnDot = Prefix + "LAWNDOT";

        /// <summary>The small-planting token tint.</summary>
        public static string GcDisc(string code) { return Prefix + "GCDISC-" + Safe(code); }

        /// <summary>One of the four ground shadows.</summary>
        public static string Shadow(string q) { return Prefix + "SHADOW-" + q; }
        /// <summary>The hatched shadow — one per quarter, so the plain shadow and the
        /// hatch switch without touching each other.</summary>
        public static string ShadowHatched(string q) { return Prefix + "SHADOWH-" + q; }

        /// <summary>A species' one-tone canopy fill.</summary>
        public static string Fill(string code) { return Prefix + "FILL-" + Safe(code); }

        /// <summary>A species' blossom wash — one layer per species so each flower
        /// colour switches independently.</summary>
        public static string Bloom(string code) { return Prefix + "BLOOM-" + Safe(code); }

        public static string Safe(string code)
        {
            // A null code becomes "X", and an empty or all-space one also ends as "X", so every
            // layer name gets a suffix.
            string s = (code ?? "X").Trim().ToUpperInvariant();
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                // Letters and digits are checked with the Unicode test, so accented letters pass
                // through while spaces and punctuation become underscores.
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            }
            return sb.Length == 0 ? "X" : sb.ToString();
        }

        /// <summary>True for a layer <see cref="PresWorker.Clear"/> may remove.</summary>
        public static bool IsOurs(string layer)
        {
            return layer != null && layer.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The hour's quarter: NW at hour 5, AM up to 10, NOON up to 13, PM after.
        /// </summary>
        public static string QuarterOf(int hour)
        {
            // Only hour 5 falls in NW; hours below 5 and 6 to 10 fall in AM.
            if (hour == 5) return "NW";
            if (hour <= 10) return "AM";
            if (hour <= 13) return "NOON";
            // Every hour from 14 on is PM, night hours included; Table turns the shadow off
            // separately.
            return "PM";
        }

        /// <summary>
        /// The ground shadow's DIRECTION from a quarter, as radians.
        /// </summary>
        public static double ShadowDir(string q)
        {
            switch (q)
            {
                case "NW": return -Math.PI / 4;
                case "AM": return 2.701769682087222;
                case "NOON": return Math.PI / 2;
                // Any string other than the three quarters is read as PM.
                default: return 0.4398229715025711; // PM
            }
        }

        /// <summary>
        /// The shadow LENGTH per unit of object height, from a quarter: NW 0.8,
        /// AM 0.85, NOON 0.28, PM 0.75.
        /// </summary>
        public static double ShadowKOf(string q)
        {
            switch (q)
            {
                case "NW": return 0.8;
                case "AM": return 0.85;
                case "NOON": return 0.28;
                default: return 0.75;
            }
        }

        /// <summary>The ground shadow's length factor at a suite hour.
        /// Kept for the callers and tests that take an hour; the renderers read the
        /// quarter's own <see cref="ShadowKOf"/>.</summary>
        public static double ShadowK(int hour)
        {
            return ShadowKOf(QuarterOf(hour));
        }

        /// <summary>
        /// The layer table a canopy needs from a record: the drawing's palette, the
        /// named line qualities and the fill treatment, for the month and the hour.
        /// Only our layers are returned.
        /// </summary>
        public static Dictionary<string, LayerProps> Table(PresRecord r, int month,
            int hour, IEnumerable<PresSpecies> species, double shadowDepth)
        {
            var t = new Dictionary<string, LayerProps>(StringComparer.OrdinalIgnoreCase);
            // With no fill, several line layers are forced on and the tone layers off, so the
            // drawing still reads.
            bool none = r.Fill == "none";
            // The CHOSEN line colour, bent by the line QUALITY: graphite and a pen
            // have a tone of their own.
            string ln = r.LineQuality == "graphite"
                ? PresPalette.Mix(r.Line, r.Paper, 0.3)
                : r.LineQuality == "pen" ? PresPalette.Shade(r.Line, 0.75) : r.Line;
            // Marker scales every line weight on these layers by 1.8.
            double lw = r.LineQuality == "marker" ? 1.8 : 1.0;
            string quarter = QuarterOf(hour);
            bool night = hour >= 20;

            // The edge is forced on when there is no fill, because otherwise nothing would outline
            // the crown.
            t[Edge] = new LayerProps { On = r.Edge != "none" || none }
                .Set(ln, Math.Max(0, r.LwEdge) * lw);
            t[Inner] = new LayerProps { On = r.Inside == "lobes" }.Set(ln, 0.09 * lw);
            // The spoke lines, on when the inside is drawn as spokes.
            t[Spokes] = new LayerProps { On = r.Inside == "spokes" }
                .Set(ln, Math.Max(0, r.LwBranch) * lw);
            // The branch network, on when the inside is drawn as branches.
            t[Branch] = new LayerProps { On = r.Inside == "branches" }
                .Set(none ? ln : PresPalette.Shade(ln, 0.6), Math.Max(0, r.LwBranch) * lw);
            // The hair strokes — thinner than any other line, scaled by the line
            // quality like the rest.
            t[Fine] = new LayerProps { On = true }.Set(ln, 0.06 * lw);
            t[Strand] = new LayerProps { On = true }
                .Set(none ? ln : PresPalette.Shade(ln, 0.6), 0.09 * lw, none ? 0 : 50);
            t[Centre] = new LayerProps { On = r.Centre == "plus" }
                .Set(ln, Math.Max(0, r.LwCentre) * lw);
            t[CentreDot] = new LayerProps { On = r.Centre == "dot" }.Set(ln);
            t[Hatch] = new LayerProps
                { On = r.Inside == "scribble" || (r.LineQuality == "graphite" && r.Fill == "flat") }
                .Set(ln, 0.09 * lw, none ? 0 : 60);
            t[Cluster] = new LayerProps { On = r.Splotch && !none }
                .Set(PresPalette.Shade(r.Line, 0.9), -1, 62);
            t[Shade] = new LayerProps { On = r.Half && !none }
                .Set(PresPalette.Shade(r.Shadow, 1.0), -1, 74);
            t[Bare] = new LayerProps { On = false }
                .Set(r.Line, Math.Max(0.09, r.LwBranch));
            t[Code] = new LayerProps { On = r.Labels != "names" && r.Labels != "none" }
                .Set(r.Text, 0.13 * lw);
            t[Bubble] = new LayerProps { On = r.Labels == "bubbles" }.Set(r.Text, 0.13 * lw);
            t[NameL] = new LayerProps { On = r.Labels == "names" }.Set(r.Text, 0.13 * lw);
            t[GcSym] = new LayerProps { On = r.Small == "symbols" || none }
                .Set(ln, 0.09 * lw);

            t[Tone] = new LayerProps { On = r.BedTone != "none" && !none }
                .Set(r.BedTone == "soft" ? PresPalette.Mix(r.Bed, r.Ground, 0.5) : r.Bed);
            // The lawn texture's own strokes — a soft tone between the chosen line and the
            // ground itself, so a tuft reads as part of the lawn rather than a second line
            // competing with the crowns around it.
            t[LawnTuft] = new LayerProps { On = r.LawnTex == "tufts" }
                .Set(none ? ln : PresPalette.Mix(ln, r.Ground, 0.35), 0.09 * lw);
            t[LawnDot] = new LayerProps { On = r.LawnTex == "dots" }
                .Set(none ? ln : PresPalette.Mix(ln, r.Ground, 0.35), 0.09 * lw);

            // The frame is drawn on screen but never plotted.
            t[Frame] = new LayerProps { On = true, Plot = false }.Set("#e0b45c", 0.13);
            t[Symbol] = new LayerProps { On = false };
            t[Light] = new LayerProps { On = (r.Fill == "wash" || r.Fill == "loose") && !none }
                .Set(r.Paper, -1, 62);
            t[Place] = new LayerProps { On = false }.Set(r.Accent, 0.13);

            // One shadow layer per quarter: each switches on only when its own quarter
            // is the hour's quarter, so the quarters never stack.
            int shadowTran = r.ShadowKind == "hard" ? 50
                : (int)Math.Round(100 - Math.Min(45, shadowDepth * 100)); // depth 1 - tranPct
            foreach (string q in Quarters)
            {
                // The hour's quarter and no other, and never at night: at night
                // there is no sun to throw one.
                bool on = q == quarter && r.ShadowKind != "none" && !night;
                // The plain and hatched layers of one quarter are never both on.
                t[Shadow(q)] = new LayerProps { On = on && r.ShadowKind != "hatched" }
                    .Set(r.Shadow, -1, shadowTran);
                // The hatched reading's marks are strokes in the chosen line colour.
                t[ShadowHatched(q)] = new LayerProps { On = on && r.ShadowKind == "hatched" }
                    .Set(ln, 0.09 * lw);
            }

            foreach (PresSpecies sp in species)
            {
                // A species with no code would give the same layer name as another, so it is
                // skipped.
                if (sp == null || string.IsNullOrEmpty(sp.Code)) { continue; }
                bool bare = sp.Bare(month);
                // A species canopy is drawn at its current season's colour; a bare
                // tree, or no fill, shows the paper.
                string leafHex = SeasonHex(sp, month);
                var fill = new LayerProps { On = true }
                    .Set(r.Fill == "none" || bare ? r.Paper : r.LeafTone(leafHex, sp.Form));
                t[Fill(sp.Code)] = fill;

                // Blossom wash: the species' flower colour in its bloom months, as
                // strong as the record's blossom mix.
                var bloom = new LayerProps
                {
                    On = !none && r.BloomMix > 0 && sp.Blooms(month) && !bare,
                }.Set(r.BloomTone(sp.FlowerHex ?? "#e0764a"),
                      -1, (int)Math.Round(100 - Math.Max(10, Math.Min(100, r.BloomMix * 90))));
                t[Bloom(sp.Code)] = bloom;

                // Once any species is bare this month, the bare-tree lines are switched on for all
                // of them.
                if (bare) { t[Bare].On = true; }

                // The small-planting token, when small planting is drawn as circles.
                t[GcDisc(sp.Code)] = new LayerProps
                {
                    On = r.Small == "circles" && !none && !bare,
                }.Set(PresPalette.Shade(r.LeafTone(leafHex, "gc"), 0.78));
            }
            return t;
        }

        /// <summary>
        /// The season's leaf colour for a species on a given month: start from its
        /// leaf hex, shift part-way toward its autumn hex in October / November
        /// (not for evergreens), go dull where the species dulls, and take a
        /// spring freshness in March/April.
        /// </summary>
        public static string SeasonHex(PresSpecies sp, int month)
        {
            string leaf = sp.LeafHex ?? "#4a7d3c";
            if (sp.Habit != "evergreen")
            {
                if (month == 10 || month == 11)
                {
                    // October goes 45 % toward the autumn tone, November 75 %. The sp.Habit check
                    // excludes evergreens only; semi-evergreens change too.
                    leaf = PresPalette.Mix(leaf, sp.ChangingHex ?? "#b8843a", month == 10 ? 0.45 : 0.75);
                }
            }
            // Dulling comes after the autumn shift, and spring freshness is mixed last.
            if (sp.Dull(month)) { leaf = PresPalette.Mix(leaf, "#9a8a60", 0.5); }
            // Spring freshness applies to every habit, evergreens included.
            if (month == 3 || month == 4) { leaf = PresPalette.Mix(leaf, "#bfe08a", 0.18); }
            return leaf;
        }

        public static readonly string[] Quarters = { "NW", "AM", "NOON", "PM" };

        public static string StateName(PresRecord r)
        {
            // When the record has no name, its key names the state.
            return "LS " + (r.Name ?? r.Key);
        }
    }
}
