using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using PlanterTab = LandscapeSuite.Core.SiteElements.PlanterTab;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// What the stairs' laying tab shows: the levels the flight climbs between, the run of treads
    /// (risers, going, width, landings, rails), and where the flight stands on your path — from the
    /// bottom click, centred, or reaching the top click — and at what facing.
    /// </summary>
    public sealed class StepsTabFacts
    {
        public string Name = "";
        public string CodeLine = "";
        public string Bottom = "";
        public string Top = "";
        public string Climb = "";
        public string Risers = "";
        public string Going = "";
        public string Width = "";
        public string Landings = "";
        public string Rails = "";
        public string Where = "bottom";
        public bool FacingFixed;
        public double FixedDeg;
        public string Warning;
    }

    public static class StepsTab
    {
        public const string TabId = "LS_STEPS_TAB";

        public const string TheLevels = "The Levels";
        public const string TheFlight = "The Flight";
        public const string WidthAct = "StWidth";
        public const string AngleAct = "StDeg";
        public const string PropertiesAct = "StProps";
        public const string FinishAct = "StFinish";
        public const string CancelAct = "StCancel";

        // The facing card's tips, one per setting: each says what the flight does with it.
        public const string FacePathTip =
            "Face Path: the flight goes up along your two clicks, from the lower to the higher.";

        public const string FixedTip =
            "Fixed: the flight goes up at one angle, typed in degrees from the UCS's X, from your first click.";

        public const string NoAlongTip =
            "Along and None do not apply: a flight always has an up.";

        public static readonly string[] WayWords = { "Levels" };
        public static readonly string[] WayActs = { "StWay" };
        public static readonly string[] WayTips =
        {
            "Between Two Levels: click the bottom, then the top; the flight is laid between them."
        };

        public static readonly string[] StandsWords = { "From the Bottom", "Centred", "To the Top" };
        public static readonly string[] StandsActs = { "StStandBottom", "StStandMiddle", "StStandTop" };

        public static readonly string[] FacingActs = { "StFacePath", "StFaceAlong", "StFaceFixed", "StFaceNone" };

        /// <summary>The Stands cell to the engine's where word; a cell out of range is clamped to the nearest.</summary>
        public static string WhereOf(int cell) => StepsEngine.Wheres[Math.Max(0, Math.Min(2, cell))];

        /// <summary>The where word back to its Stands cell; an unknown word gives the first cell.</summary>
        public static int StandsCell(string where)
        {
            // The lookup is exact and case-sensitive. A null where is searched as the empty string
            // and falls to cell 0.
            var i = Array.IndexOf(StepsEngine.Wheres, where ?? "");
            return i >= 0 ? i : 0;
        }

        /// <summary>
        /// Where a flight's up runs to from its start: the second click, or, when fixed, a point at
        /// the angle typed from the UCS's X axis. Fixed, the direction keeps the clicks' length, so
        /// the fixed flight is as far as the lay was dragged.
        /// </summary>
        public static LayPt UpEnd(LayPt a, LayPt b, bool fixedAngle, double deg, double ucsXRad)
        {
            // Facing the path, the up simply runs to the second click and the angle is ignored.
            if (!fixedAngle) return b;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // The length is the clicks' distance, so only the direction changes when fixed. With
            // clicks (0,0) and (3,4), len is 5; at 90° with the UCS's X at 0, the end is (0,5).
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Degrees are measured from the UCS's X axis, which arrives in radians, so both are
            // summed as radians here.
            double r = ucsXRad + deg * Math.PI / 180.0;
            return new LayPt(a.X + len * Math.Cos(r), a.Y + len * Math.Sin(r));
        }

        /// <summary>
        /// A null facts object is replaced by an empty one, so every row still draws with blank
        /// text and the "bottom" stance.
        /// </summary>
        public static List<TabPanel> Panels(StepsTabFacts f, int laid)
        {
            f = f ?? new StepsTabFacts();
            // Name · code · count, with no picture action.
            var what = LayingTab.WhatPanel(new[] { f.Name, f.CodeLine, laid.ToString(CultureInfo.InvariantCulture) + (laid == 1 ? " flight" : " flights") });
            what.PicAct = null;

            var panels = new List<TabPanel> { what, PlanterTab.Strip(WayWords, 0, WayActs, WayTips) };

            var levels = new TabPanel { Title = TheLevels };
            levels.Rows.Add(new List<TabCell> { TabCell.Key("Bottom", 48), TabCell.Line(f.Bottom) });
            levels.Rows.Add(new List<TabCell> { TabCell.Key("Top", 48), TabCell.Line(f.Top) });
            levels.Rows.Add(new List<TabCell> { TabCell.Line("= " + f.Climb + " to climb") });
            panels.Add(levels);

            var flight = new TabPanel { Title = TheFlight };
            flight.Rows.Add(new List<TabCell> { TabCell.Key("Risers", 52), TabCell.Line(f.Risers) });
            flight.Rows.Add(new List<TabCell>
            {
                TabCell.Key("Going", 52), TabCell.Line(f.Going),
                TabCell.Gap(6), TabCell.Key("Landings", 58), TabCell.Line(f.Landings)
            });
            // Width belongs with the flight it describes, and Properties..., where riser, going and
            // the rest live, joins it on this card.
            var widthBox = TabCell.Box(f.Width, 44);
            widthBox.Act = WidthAct; widthBox.Tip = "Width: this flight's width, in the drawing's unit (the variant's to start with).";
            var propsBtn = TabCell.Btn("Properties…", 0);
            propsBtn.Act = PropertiesAct; propsBtn.Tip = "Properties…: Steps Properties — riser, going, nosing, rails, the groove.";
            flight.Rows.Add(new List<TabCell>
            {
                TabCell.Key("Width", 52),
                widthBox,
                TabCell.Gap(6), propsBtn
            });
            panels.Add(flight);

            var side = new TabPanel { Title = "Side & Offset" };
            // An unknown or null Where lands on the first cell, "From the Bottom", rather than
            // leaving no cell picked.
            var standsSeg = TabCell.Seg(StandsWords, StandsCell(f.Where));
            standsSeg.Acts = StandsActs;
            standsSeg.Tip = "Stands: where the flight stands on your path — from the bottom click, centred, or reaching the top click (Tab too).";
            side.Rows.Add(new List<TabCell>
            {
                TabCell.Key("Stands", 52), standsSeg
            });
            // Only two facings are ever shown as picked: Fixed (cell 2) or Face Path (cell 0). The
            // 1 and 3 passed here are the Along and None cells, which carry NoAlongTip below.
            var facingSeg = TabCell.Seg(PlacingFrame.FacingWords, f.FacingFixed ? 2 : 0, 1, 3);
            facingSeg.Acts = FacingActs; facingSeg.Tips = new[] { FacePathTip, NoAlongTip, FixedTip, NoAlongTip };
            side.Rows.Add(new List<TabCell>
            {
                TabCell.Key("Facing", 52), facingSeg
            });

            var angle = new List<TabCell> { TabCell.Key("Angle", 52) };
            // The angle is written with at most one decimal (for example 22.5 or 90), invariant,
            // whatever the culture. Its tip follows the facing, so the user is told which rule the
            // number feeds.
            angle.AddRange(LayingTab.NumberBox(f.FixedDeg.ToString("0.#", CultureInfo.InvariantCulture), 44, AngleAct,
                15, !f.FacingFixed, f.FacingFixed ? FixedTip : FacePathTip));
            angle.Add(TabCell.Line("°"));
            side.Rows.Add(angle);
            panels.Add(side);

            // The second line shows either the run summary or the warning, never both, so a
            // warning hides the riser, going and width while it stands. A Rails line, when given,
            // takes the place of the key hints.
            panels.Add(LayingTab.LivePanel(new[]
            {
                new LiveLine("Click or Enter lays the flight", LiveTone.Live, null),
                string.IsNullOrEmpty(f.Warning)
                    ? new LiveLine(f.Risers + " · going " + f.Going + " · " + f.Width + " wide", LiveTone.Plain, null)
                    : new LiveLine(f.Warning, LiveTone.Delta, null),
                new LiveLine(string.IsNullOrEmpty(f.Rails) ? "Esc ends · Tab flips" : f.Rails, LiveTone.Hint, null)
            }));
            panels.Add(LayingTab.ActPanel("Finish", "Cancel", laid.ToString(CultureInfo.InvariantCulture) + " laid"));
            return LayingTab.Framed(panels);
        }
    }

    /// <summary>
    /// The names of the settings a variant may carry, their labels, and how their written values
    /// are read: lengths, unit-free numbers and words.
    /// </summary>
    public static class VariantVals
    {
        /// <summary>
        /// These are the keys a variant's values are looked up by. The string constants below must
        /// keep the same spelling, or a lookup silently falls back to the profile.
        /// </summary>
        public static readonly string[] Fields = { "riser", "going", "width", "landing",
            "landing_between", "gradient", "longest_flight", "open_edge", "upstand", "rails",
            "nosing", "tread_item", "riser_item", "surface_item", "rail_item", "groove_where", "groove_w", "groove_d" };

        public static readonly string[] Grooves = { "none", "nosing", "riser", "rail" };
        /// <summary>
        /// Steps and ramps offer different groove places: a ramp has edges, and steps have nosing
        /// and riser.
        /// </summary>
        public static readonly string[] StepsGrooves = { "none", "nosing", "riser", "rail" };
        public static readonly string[] RampGrooves = { "none", "edges", "rail" };

        public const string Riser = "riser", Going = "going", Width = "width", Landing = "landing";
        public const string Gradient = "gradient", Rails = "rails", GrooveWhere = "groove_where";
        public const string GrooveW = "groove_w", GrooveD = "groove_d";
        public const string Nosing = "nosing";
        public const string TreadItem = "tread_item", RiserItem = "riser_item", RailItem = "rail_item";
        public const string SurfaceItem = "surface_item";
        public const string LandingBetween = "landing_between", LongestFlight = "longest_flight";
        public const string OpenEdge = "open_edge";
        public const string Upstand = "upstand";

        public const string GrooveNone = "none", GrooveNosing = "nosing", GrooveRiser = "riser",
            GrooveRail = "rail", GrooveEdges = "edges";

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public static string Label(string field)
        {
            switch (field)
            {
                case Riser: return "Riser";
                case Going: return "Going";
                case Width: return "Width";
                case Landing: return "Landing";
                case Gradient: return "Gradient";
                case Rails: return "Rails";
                case GrooveWhere: return "Groove";
                case GrooveW: return "Groove Width";
                case GrooveD: return "Groove Depth";
                case Nosing: return "Nosing";
                case TreadItem: return "Tread";
                case RiserItem: return "Riser Face";
                case RailItem: return "Handrail";
                case SurfaceItem: return "Surface";
                case LandingBetween: return "Landing Between";
                case LongestFlight: return "Longest Flight";
                case OpenEdge: return "Open Edge";
                case Upstand: return "Upstand";
                default: return field ?? "";
            }
        }

        /// <summary>
        /// Only these fields carry a length. The gradient and rails are unit-free numbers and are
        /// not listed.
        /// </summary>
        public static bool IsLength(string field) =>
            field == Riser || field == Going || field == Width || field == Landing
            || field == GrooveW || field == GrooveD || field == LandingBetween || field == LongestFlight || field == Upstand;

        /// <summary>A setting the variant writes as a word, not a number.</summary>
        public static bool IsWord(string field) =>
            field == GrooveWhere || field == Nosing || field == OpenEdge
            || field == TreadItem || field == RiserItem || field == RailItem || field == SurfaceItem;

        /// <summary>The groove word a variant carries, judged by its first letters.</summary>
        public static string GrooveParse(string s)
        {
            // Order matters. "nos" is tested before the others, "ri" catches riser before "ra"
            // catches rail, and "ha" also maps to rail. Anything else, "none" included, and null
            // or blank, gives none.
            var w = (s ?? "").Trim().ToLowerInvariant();
            if (w.StartsWith("nos", StringComparison.Ordinal)) return GrooveNosing;
            if (w.StartsWith("ri", StringComparison.Ordinal)) return GrooveRiser;
            if (w.StartsWith("ed", StringComparison.Ordinal)) return GrooveEdges;
            if (w.StartsWith("ra", StringComparison.Ordinal) || w.StartsWith("ha", StringComparison.Ordinal)) return GrooveRail;
            return GrooveNone;
        }

        /// <summary>A groove word, for the panel's one sentence.</summary>
        public static string GrooveWord(string g)
        {
            switch (GrooveParse(g))
            {
                case GrooveNosing: return "Nosing";
                case GrooveRiser: return "Riser";
                case GrooveRail: return "Handrail";
                case GrooveEdges: return "Edges";
                default: return "None";
            }
        }

        /// <summary>
        /// A written value, in the variant's hand — unit-free and exact; words, blanks and what
        /// does not read as a number give NaN.
        /// </summary>
        public static double Parse(string field, string text)
        {
            // Word fields always give NaN, even when their text looks numeric, so a word never
            // becomes a length.
            if (IsWord(field) || string.IsNullOrWhiteSpace(text)) return double.NaN;
            double v;
            // Reading is invariant with Float style, so "1.5" reads but "1,5" gives NaN whatever
            // the user's culture. Thousands separators are not allowed either.
            return double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, Inv, out v)
                ? v : double.NaN;
        }

        /// <summary>
        /// The "R" format writes a value that reads back to the same double through Parse.
        /// </summary>
        public static string Text(string field, double v) => v.ToString("R", Inv);
    }

    /// <summary>
    /// One setting's working value and where it came from: the variant's own value when it holds
    /// a good one, else the profile's value for that key, or the profile defaults' when the
    /// profile has none.
    /// </summary>
    public sealed class AccessVal
    {
        public string Whence = "profile";
        public string Field = "";
        public string Key = "";
        public double Value;
        public double Profile;
        public bool FromVariant => Whence == "variant";

        public static AccessVal Of(System.Collections.Generic.IDictionary<string, string> vals,
            string field, AccessNumbers p, string key)
        {
            // With no profile or no key, the profile value starts at 0, which makes the defaults
            // lookup below the only source.
            var v = new AccessVal { Field = field ?? "", Key = key ?? "",
                Profile = p == null || string.IsNullOrEmpty(key) ? 0 : p[key] };
            double profileD;
            // A profile value of 0 or below counts as missing and is replaced by the defaults'
            // value for the key when one exists. Otherwise it stays as it is.
            if (v.Profile <= 0 && !string.IsNullOrEmpty(key)
                && AccessProfile.Defaults().TryGetValue(key, out profileD)) v.Profile = profileD;
            string raw;
            var present = vals != null && vals.TryGetValue(field ?? "", out raw)
                ? VariantVals.Parse(field, raw) : double.NaN;
            // Rails alone accepts 0, meaning no sides, and up to 2. Every other field must be
            // above zero, so a 0 or a negative falls back to the profile.
            bool good = !double.IsNaN(present) && (field == VariantVals.Rails
                ? present >= 0 && present <= 2 : present > 0);
            v.Value = good ? present : v.Profile;
            // Whence is only ever "variant" or "profile" here. "start" comes only from
            // RampSpec.Start.
            v.Whence = good ? "variant" : "profile";
            return v;
        }
    }

    /// <summary>
    /// A ramp's settings: the profile's numbers, with whatever the variant holds in their place —
    /// width, landing, gradient, rails, the groove, the open edge and the rest. Unit-free.
    /// </summary>
    public sealed class RampSpec
    {
        public AccessVal Width;
        public AccessVal Landing;
        public AccessVal Gradient;
        public AccessVal LandingBetween;
        public AccessVal Upstand;
        /// <summary>
        /// This stays NaN unless the variant gave a positive longest_flight. NaN or 0 and below
        /// defer to LongestByGradient.
        /// </summary>
        public double LongestOwn = double.NaN; // > 0 overrides the gradient band (longest_flight)
        public const string OpenUpstand = "upstand", OpenRails = "rails", OpenNone = "none";
        public const double StartLandBetween = 1200, StartUpstand = 100;
        public string OpenEdge = OpenUpstand;
        public string SurfaceItem = "";
        public string RailItem = "";
        public AccessVal GrooveW;
        public AccessVal GrooveD;
        /// <summary>
        /// The landing is never narrower than the flight: with a 1500 ramp and a 1200 profile
        /// width, it is 1500.
        /// </summary>
        public double LandW; // the landing's own width — the wider of the flight and the profile's
        public double TurnL;
        public double FoldGap; // the gap at the inner corner of a fold
        public double LandRise; public double LandAfter;

        /// <summary>The landing between two flights: the variant's or the starting length, else the landing's.</summary>
        public double LandBetweenL => LandingBetween != null ? LandingBetween.Value : LandL;

        /// <summary>The longest flight a gradient allows: two metres up to 1:12, widening to five at
        /// 1:15 and ten at 1:20 and gentler.</summary>
        public static double LongestByGradient(double n)
        {
            // A gradient that is zero, negative or NaN is given the longest run, 10000.
            if (!(n > 0)) return 10000.0;
            if (n >= 20) return 10000.0;
            // This is linear from 5000 at 1:15 to 10000 at 1:20. At 1:17.5 it gives 5000 + 2.5/5 ×
            // 5000 = 7500.
            if (n >= 15) return 5000.0 + (n - 15) / 5.0 * 5000.0;
            // This is linear from 2000 at 1:12 to 5000 at 1:15. At 1:13.5 it gives 2000 + 1.5/3 ×
            // 3000 = 3500. The bands meet at 12, 15 and 20, so the length never jumps.
            if (n >= 12) return 2000.0 + (n - 12) / 3.0 * 3000.0;
            return 2000.0;
        }

        public double LongestAt(double n)
        {
            return double.IsNaN(LongestOwn) || LongestOwn <= 0 ? LongestByGradient(n) : LongestOwn;
        }
        /// <summary>A rail rises above the pad across the whole flight for these sides (0 none, 1 one, 2
        /// both): the variant's own choice when it made one, else the profile's rule — a flight from
        /// <c>RailsFrom</c> aloft flies with both sides.</summary>
        public int RailSides = -1;

        public double RailsFrom, RailOver, RailInset;

        public double Gentle;
        public double RampMax;
        public AccessNumbers Numbers;

        /// <summary>The groove word a variant carries — none, edges or rail on a ramp.</summary>
        public string GrooveWhere = "none";

        public double W => Width.Value;
        public double LandL => Landing.Value;

        /// <summary>
        /// The gradient(s) to fit: the one the variant named, else those the profile fits.
        /// </summary>
        public System.Collections.Generic.List<double> Gradients = new System.Collections.Generic.List<double>();

        public static RampSpec Of(System.Collections.Generic.IDictionary<string, string> vals, AccessNumbers p)
        {
            // A null profile is replaced by the built-from-nothing profile, so every p[...] below
            // has a source.
            if (p == null) p = AccessProfile.From(null, null);
            var r = new RampSpec { Numbers = p };
            r.Width = AccessVal.Of(vals, VariantVals.Width, p, "ramp_w");
            r.Landing = AccessVal.Of(vals, VariantVals.Landing, p, "walk_land_l");
            r.Gradient = AccessVal.Of(vals, VariantVals.Gradient, p, "walk_gentle");
            r.GrooveW = AccessVal.Of(vals, VariantVals.GrooveW, p, VariantVals.GrooveW);
            r.GrooveD = AccessVal.Of(vals, VariantVals.GrooveD, p, VariantVals.GrooveD);
            string gw;
            // With no groove_where the ramp has no groove. Any text is read by its first letters.
            r.GrooveWhere = vals != null && vals.TryGetValue(VariantVals.GrooveWhere, out gw) ? VariantVals.GrooveParse(gw) : OpenNone;
            // A ramp has no nosing or riser; such a groove runs along its edges.
            if (r.GrooveWhere == VariantVals.GrooveNosing || r.GrooveWhere == VariantVals.GrooveRiser) r.GrooveWhere = VariantVals.GrooveEdges;
            // The empty key means rails never draw a profile value. Only a variant value of 0 to 2
            // counts.
            var rl = AccessVal.Of(vals, VariantVals.Rails, p, "");
            // Rounding makes a variant 1.4 one side and 1.6 two. A value of -1 means no choice,
            // and RailsFor then applies the height rule.
            r.RailSides = rl.FromVariant ? (int)Math.Round(rl.Value) : -1;
            r.LandingBetween = Start(vals, VariantVals.LandingBetween, StartLandBetween);
            r.Upstand = Start(vals, VariantVals.Upstand, StartUpstand);
            double lo = VariantVals.Parse(VariantVals.LongestFlight, Word(vals, VariantVals.LongestFlight));
            r.LongestOwn = lo > 0 ? lo : double.NaN;
            string oe = Word(vals, VariantVals.OpenEdge).ToLowerInvariant();
            // Only "rails" and "none" are kept, in any case. Any other word, or a blank, gives the
            // upstand edge.
            r.OpenEdge = oe == OpenRails || oe == OpenNone ? oe : OpenUpstand;
            r.SurfaceItem = Word(vals, VariantVals.SurfaceItem);
            r.RailItem = Word(vals, VariantVals.RailItem);
            r.LandW = Math.Max(r.W, p.LandW);
            r.TurnL = p["ramp_turn_l"];
            r.FoldGap = p["ramp_fold_gap"];
            r.LandRise = p.LandRise; r.LandAfter = p.LandAfter;
            r.RailsFrom = p["ramp_rails_from"]; r.RailOver = p["rail_over"]; r.RailInset = p["rail_inset"];
            r.Gentle = p.Gentle;
            r.RampMax = p.RampMax;
            // A gradient the variant named is the one the lay holds; an unspecified one follows
            // the gradients the profile fits.
            if (r.Gradient.FromVariant)
            {
                r.Gradients.Add(r.Gradient.Value);
            }
            else
            {
                r.Gradients.AddRange(p.FitGradients());
            }
            return r;
        }

        /// <summary>The flight's sides at a height: the variant's own choice, else both once the
        /// rise reaches <c>RailsFrom</c>.</summary>
        public int RailsFor(double riseMm)
        {
            return RailSides >= 0 ? RailSides
                : riseMm >= RailsFrom - 1e-6 ? 2 : 0;
        }

        /// <summary>
        /// A starting value the variant may replace with a positive number of its own.
        /// </summary>
        internal static AccessVal Start(System.Collections.Generic.IDictionary<string, string> vals, string field, double start)
        {
            // The starting value is recorded as both profile and value, with the "start" whence,
            // so FromVariant stays false until a positive variant number replaces it.
            var v = new AccessVal { Field = field, Key = "", Profile = start, Value = start, Whence = "start" };
            double n = VariantVals.Parse(field, Word(vals, field));
            if (!double.IsNaN(n) && n > 0) { v.Value = n; v.Whence = "variant"; }
            return v;
        }

        internal static string Word(System.Collections.Generic.IDictionary<string, string> vals, string field)
        {
            string t;
            // A missing dictionary, key or value all read as the empty string, trimmed, so callers
            // never see null.
            return vals != null && vals.TryGetValue(field ?? "", out t) ? (t ?? "").Trim() : "";
        }

        /// <summary>A human line for the dialog, every length named by the picked unit: what the
        /// variant set, and how it differs from the profile.</summary>
        public string Said(Func<double, string> len)
        {
            var bits = new System.Collections.Generic.List<string>();
            if (Width.FromVariant)
            {
                // The profile's width is shown only when it differs from the variant's by more
                // than half a unit, so small rounding goes unmentioned.
                bits.Add("width " + len(Width.Value) + " (variant)" + ( Math.Abs(Width.Value - Width.Profile) > 0.5 ? ", the profile's " + len(Width.Profile) : "" ));
            }
            if (Landing.FromVariant)
            {
                // A landing is flagged only when it is shorter than the profile's by more than
                // half a unit. A longer landing is shown without comment.
                bits.Add("landing " + len(Landing.Value) + " (variant)" + ( Landing.Value < Landing.Profile - 0.5 ? ", under the profile's " + len(Landing.Profile) : "" ));
            }
            if (Gradient.FromVariant)
            {
                // A larger n is gentler, so a value below RampMax is steeper. For example, 1:10
                // against 1:12.
                bits.Add("gradient 1:" + N(Gradient.Value) + " (variant)" + ( Gradient.Value < RampMax - 1e-6 ? ", steeper than the profile's 1:" + N(RampMax) : "" ));
            }
            if (RailSides >= 0)
            {
                bits.Add("rails " + RailWord(RailSides) + " (variant)");
            }
            // The groove line takes its width from the variant or the profile, but the tag follows
            // the width only. A variant depth with a profile width still reads "(profile)".
            if (GrooveWhere != OpenNone)
            {
                bits.Add("a groove along the " + VariantVals.GrooveWord(GrooveWhere).ToLowerInvariant() + " " + len(GrooveW.Value) + " × " + len(GrooveD.Value)
                    + (GrooveW.FromVariant ? " (variant)" : " (profile)"));
            }
            return string.Join(" · ", bits);
        }

        internal static string N(double n)
        {
            // Within 0.05 of a whole number, n is shown whole: 12.02 gives "12", and 12.5 gives
            // "12.5".
            return n.ToString(Math.Abs(n - Math.Round(n)) < 0.05 ? "0" : "0.#",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string RailWord(int sides)
        {
            // Any value of 0 or below reads "none", 1 reads "one side", and anything above 1 reads
            // "both sides".
            return sides <= 0 ? "none" : sides == 1 ? "one side" : "both sides";
        }
    }

    /// <summary>
    /// A flight of steps' settings: the profile's numbers, with whatever the variant holds in
    /// their place — riser, going, width, landing, rails, nosing, the groove and the items for
    /// tread, riser face and handrail. Unit-free.
    /// </summary>
    public sealed class StepsSpec
    {
        public AccessVal Riser;
        public double RiserMin;
        public AccessVal Going;
        public AccessVal Width;
        public AccessVal Landing;

        public const string NosingSquare = "square", NosingPencil = "pencil", NosingBullnose = "bullnose",
            NosingStrip = "strip", NosingInsert = "insert", NosingMetal = "metal";
        public static readonly string[] Nosings = { NosingSquare, NosingPencil, NosingBullnose,
            NosingStrip, NosingInsert, NosingMetal };
        public static string NosingWord(string n)
        {
            switch (NosingParse(n))
            {
                case NosingPencil: return "Pencil Round";
                case NosingBullnose: return "Bullnose";
                case NosingStrip: return "Contrasting Strip 55 mm";
                case NosingInsert: return "Anti-slip Insert";
                case NosingMetal: return "Metal Nosing";
                default: return "Square";
            }
        }
        public static string NosingParse(string n)
        {
            var w = (n ?? "").Trim().ToLowerInvariant();
            // An exact word wins first. Then prefixes are tested, so "contrasting", "anti-slip"
            // and "metal nosing" map too, and anything else, blank included, is square.
            foreach (var m in Nosings) if (w == m) return m;
            if (w.StartsWith("pen", StringComparison.Ordinal)) return NosingPencil;
            if (w.StartsWith("bull", StringComparison.Ordinal)) return NosingBullnose;
            if (w.StartsWith("con", StringComparison.Ordinal) || w.StartsWith("str", StringComparison.Ordinal)) return NosingStrip;
            if (w.StartsWith("anti", StringComparison.Ordinal) || w.StartsWith("ins", StringComparison.Ordinal)) return NosingInsert;
            if (w.StartsWith("met", StringComparison.Ordinal)) return NosingMetal;
            return NosingSquare;
        }
        public double FlightRise;

        public double RailsFrom, RailOver, RailInset;

        public AccessVal GrooveW;
        public AccessVal GrooveD;
        public double ProfileRiser;

        public double W => Width.Value;
        /// <summary>A rail rises above the pad across the whole flight for these sides (0 none, 1 one, 2
        /// both): the variant's own choice when it made one, else the profile's rule — a flight from
        /// <c>RailsFrom</c> aloft flies with both sides.</summary>
        public int RailSides = -1;

        /// <summary>The groove word a variant carries — none, nosing, riser or rail on steps.</summary>
        public string GrooveWhere = "none";
        public string Nosing = NosingSquare;
        public string TreadItem = "", RiserItem = "", RailItem = "";
        public AccessNumbers Numbers;

        public static StepsSpec Of(System.Collections.Generic.IDictionary<string, string> vals, AccessNumbers p)
        {
            if (p == null) p = AccessProfile.From(null, null);
            var s = new StepsSpec { Numbers = p };
            s.Riser = AccessVal.Of(vals, VariantVals.Riser, p, "walk_step_rise");
            s.Going = AccessVal.Of(vals, VariantVals.Going, p, "walk_step_going");
            s.Width = AccessVal.Of(vals, VariantVals.Width, p, "step_w");
            s.Landing = AccessVal.Of(vals, VariantVals.Landing, p, "step_land_l");
            s.GrooveW = AccessVal.Of(vals, VariantVals.GrooveW, p, VariantVals.GrooveW);
            s.GrooveD = AccessVal.Of(vals, VariantVals.GrooveD, p, VariantVals.GrooveD);
            string gw;
            // With no groove_where, the steps have no groove.
            s.GrooveWhere = vals != null && vals.TryGetValue(VariantVals.GrooveWhere, out gw) ? VariantVals.GrooveParse(gw) : VariantVals.GrooveNone;
            // Steps have no edges, so an edges groove is moved to the nosing.
            if (s.GrooveWhere == VariantVals.GrooveEdges) s.GrooveWhere = VariantVals.GrooveNosing;
            var rl = AccessVal.Of(vals, VariantVals.Rails, p, "");
            s.RailSides = rl.FromVariant ? (int)Math.Round(rl.Value) : -1;
            s.Nosing = NosingParse(RampSpec.Word(vals, VariantVals.Nosing));
            s.TreadItem = RampSpec.Word(vals, VariantVals.TreadItem);
            s.RiserItem = RampSpec.Word(vals, VariantVals.RiserItem);
            s.RailItem = RampSpec.Word(vals, VariantVals.RailItem);
            s.RiserMin = p["step_riser_min"];
            s.FlightRise = p["step_flight_rise"];
            s.RailsFrom = p["step_rails_from"];
            s.RailOver = p["rail_over"];
            s.RailInset = p["rail_inset"];
            // The riser is compared against the profile's maximum riser, not against the riser
            // value above.
            s.ProfileRiser = p.RiserMax;
            return s;
        }

        /// <summary>The flight's sides at a height: the variant's own choice, else the profile
        /// rule — none until the rise reaches <c>RailsFrom</c>, then both.</summary>
        public int RailsFor(double riseMm)
        {
            return RailSides >= 0 ? RailSides
                : riseMm >= RailsFrom - 1e-6 ? 2 : 0;
        }

        /// <summary>A human line for the dialog: what the variant set, and where it moves a
        /// profile value.</summary>
        public string Said(Func<double, string> len)
        {
            var bits = new List<string>();
            if (Riser.FromVariant)
            {
                // Riser and going are always written through Mm, not the picked unit. A difference
                // of half a unit or less is left unsaid.
                bits.Add("riser " + Mm(Riser.Value) + " (variant)"
                    + (Riser.Value > Riser.Profile + 0.5 ? " · over the profile's " + Mm(Riser.Profile) : Riser.Value < Riser.Profile - 0.5 ? " · under the profile's " + Mm(Riser.Profile) : ""));
            }
            if (Going.FromVariant)
            {
                bits.Add("going " + Mm(Going.Value) + " (variant)" + ( Math.Abs(Going.Value - Going.Profile) > 0.5 ? " · the profile's " + Mm(Going.Profile) : "" ));
            }
            if (Width.FromVariant)
            {
                bits.Add("width " + len(Width.Value) + " (variant)");
            }
            if (Landing.FromVariant)
            {
                bits.Add("landing " + len(Landing.Value) + " (variant)");
            }
            if (RailSides >= 0)
            {
                bits.Add("rails " + RampSpec.RailWord(RailSides) + " (variant)");
            }
            if (GrooveWhere != VariantVals.GrooveNone)
            {
                // The width is written through Mm and the depth through MadeUnits.Said, which are
                // different formatters, and neither uses the picked unit.
                bits.Add("a groove along the " + VariantVals.GrooveWord(GrooveWhere).ToLowerInvariant() + " " + Mm(GrooveW.Value) + " × " + MadeUnits.Said(GrooveD.Value)
                    + (GrooveW.FromVariant ? " (variant)" : " (profile)"));
            }
            return string.Join(" · ", bits);
        }

        internal static string Mm(double v) { return MadeUnits.Plain(v); }
    }
}
