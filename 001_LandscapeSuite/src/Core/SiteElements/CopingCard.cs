/*
 * Describes one coping family and piece for a properties card and works out whether the coping is
 * wide enough for the walls it sits on. CopingCard builds its spec from the card's values (or a
 * supplied reader), then lays out the family and piece rows, their guides and warnings. CopingFit
 * turns one wall's body, face layers and overhang into the width it needs and whether the coping
 * is short. CopingCard's width row uses those fits to offer "make" and "new" presses, and
 * CopingPress encodes those presses as marks, writes the new width or builds the new coping's key
 * and values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The card for one coping piece: the family's shared settings and this piece's own.
    /// </summary>
    public sealed class CopingCard : SiteCard
    {
        public string Name = "";
        public string Code = "";
        /// <summary>
        /// Card headers use this count; one or fewer reads as "its only piece".
        /// </summary>
        public int Pieces = 1;
        /// <summary>
        /// NaN means the library's width is unknown; WidthPress then treats the pressed-from width
        /// as the library's.
        /// </summary>
        public double LibraryW = double.NaN;   //  the library's W
        /// <summary>
        /// Each use may carry a CopingFit; ShortOn and UserCodes are both read from this list.
        /// </summary>
        public List<CopingUse> Uses = new List<CopingUse>();

        /// <summary>
        /// The width the press started from. NaN when the width has not been pressed here.
        /// </summary>
        public double PressedFrom = double.NaN;

        /// <summary>
        /// Put in the family slot of the variant key when the spec is rebuilt from it.
        /// </summary>
        public const string Word = "Coping";
        /// <summary>
        /// These two must match CopingPress.Make and CopingPress.New, or CopingPress.Read rejects
        /// the marks WidthPress builds from them.
        /// </summary>
        public const string Press = "make";
        public const string PressNew = "new";

        /// <summary>
        /// Reads the coping's spec from the card's values. Null, or a null result, falls back to the variant key.
        /// </summary>
        public Func<IDictionary<string, string>, CopingSpec> Read;
        /// <summary>
        /// Cache for Spec, valid only while Read is the delegate it was built with (_specBy).
        /// </summary>
        CopingSpec _spec;
        Func<IDictionary<string, string>, CopingSpec> _specBy;
        /// <summary>
        /// Null arguments become an empty key and an empty value map, so Spec never sees null
        /// there.
        /// </summary>
        public static CopingCard Of(string variantKey, IDictionary<string, string> vals)
        {
            return new CopingCard { VariantKey = variantKey ?? "",
                Vals = vals ?? new Dictionary<string, string>() };
        }

        public override string Title { get { return "Coping Properties"; } }

        public CopingSpec Spec
        {
            get
            {
                // The cache checks only that Read is the same delegate instance; assigning another
                // delegate, or null after one, forces a rebuild.
                if (_spec != null && ReferenceEquals(_specBy, Read)) return _spec;
                _specBy = Read;
                // A null result from Read falls through to the variant key, and that fallback spec
                // is what gets cached.
                if (Read != null) { var z = Read(Vals); if (z != null) return _spec = z; }
                string ns, fa, ta, pass, rt;
                // The key's five parts are split, then rebuilt with the family part replaced by
                // "Coping"; the split-out family value is not used.
                CountEngine.SplitVariantKey(VariantKey ?? "", out ns, out fa, out ta, out pass, out rt);
                return _spec = CopingSpec.Of(KerbSpec.Of(
                    CountEngine.VariantKeyOf(ns ?? "", Word, ta ?? "", pass ?? "", rt ?? ""), Vals), Vals, 20, 15);
            }
        }

        public override string Summary
        {
            get
            {
                var s = Spec;
                // For example a 300 by 50 spec reads as the boxed 300, "×", the boxed 50, then the
                // unit word.
                return MadeUnits.Box(s.W) + " × " + MadeUnits.Box(s.T) + " " + MadeUnits.Word();
            }
        }

        public override KerbNum Num(string field)
        {
            return CopingProps.NumOf(Spec, field);
        }

        /// <summary>
        /// Only the overhang may be zero; N copies this onto each numeric row.
        /// </summary>
        public override bool ZeroOk(string field) { return field == "cop_overhang"; }

        public override string[] FamilyFields { get { return CopingProps.FamilyFields; } }

        /// <summary>
        /// Default choices for a fresh card; fields not listed start empty.
        /// </summary>
        public override string StartChoice(string field)
        {
            switch (field)
            {
                case "cop_weather": return "once";
                case "cop_drip":    return "both";
                case "cop_fixing":  return CopingVals.Fixings[0];
                case "groove_where": return "none";
                case "kerb_piece":  return "straight";
                case "kerb_bend":   return "external";
                default:            return "";
            }
        }

        /// <summary>
        /// For choice fields the spec's resolved value wins over what is stored, so the card shows
        /// what the spec actually uses; bend folds anything but "internal" to "external".
        /// </summary>
        public override string Norm(string field, string stored)
        {
            var s = Spec;
            switch (field)
            {
                case "cop_weather": return s.Weather;
                case "cop_drip":    return s.Drip;
                case "cop_fixing":  return s.Fixing;
                case "groove_where": return s.Led;
                case "kerb_piece":  return s.Piece;
                case "kerb_bend":   return s.Kerb.Bend == "internal" ? "internal" : "external";
                default:            return stored;
            }
        }

        static string[] L(params string[] k) { return k; }

        /// <summary>
        /// The tip is looked up by field in CopingProps.Rows(Spec), first match, or empty; each row
        /// built rebuilds that list.
        /// </summary>
        CardRow C(string f, string label, string[] values, string[] words, string[] lights, string guide)
        {
            return new CardRow { Field = f, Label = label, Kind = SiteRowKind.Choice,
                Values = values, Words = words, Lights = lights, Guide = guide,
                Tip = CopingProps.Rows(Spec).Where(r => r.Field == f).Select(r => r.Tip).FirstOrDefault() ?? "" };
        }
        CardRow N(string f, string label, string unit, string[] lights, string guide)
        {
            return new CardRow { Field = f, Label = label, Unit = unit, Lights = lights,
                Guide = guide, ZeroOk = ZeroOk(f),
                Tip = CopingProps.Rows(Spec).Where(r => r.Field == f).Select(r => r.Tip).FirstOrDefault() ?? "" };
        }

        /// <summary>
        /// The walls this coping falls short on, the widest need first.
        /// </summary>
        public List<CopingUse> ShortOn
        {
            // Only uses with a fit that is short, sorted by needed width, so the first entry is
            // the wall that needs the widest coping.
            get { return Uses.Where(u => u.Fit != null && u.Fit.Short).OrderByDescending(u => u.Fit.Needed).ToList(); }
        }

        /// <summary>
        /// The distinct codes of the walls using this coping, in the order the walls list them.
        /// </summary>
        public List<string> UserCodes
        {
            // Non-empty wall codes, duplicates dropped, kept in first-seen order.
            get { return Uses.Select(u => u.Who).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList(); }
        }

        /// <summary>
        /// Builds two groups: "The Family", whose settings all pieces share, then "This Piece".
        /// Rows that depend on a choice (the LED groove, radius and side) appear only when that
        /// choice makes them apply.
        /// </summary>
        public override List<CardGroup> Groups()
        {
            var s = Spec;
            string wu = MadeUnits.Word();
            var list = new List<CardGroup>();

            var family = new CardGroup("The Family", Pieces <= 1 ? "its only piece" :
                "all " + Pieces + " pieces share these");
            family.Add(C("cop_weather", "Weathering", CopingVals.Weathers, CopingVals.WeatherWords,
                L("weather"), s.Weather == "flat" ? "A flat top." : s.Weather == "twice" ? "Its top falls both ways from a ridge." : "Its top falls one way, to shed water off one face."));
            var width = new CardRow { Field = "kerb_w", Field2 = "kerb_h",
                Label = "Width × Thickness", Kind = SiteRowKind.Pair, Unit = wu,
                Lights = L("w", "t"),
                Tip = "Across the wall × top to underside. The family is read by it.",
                Guide = "Across the wall × at its thickest: " + MadeUnits.Box(s.W) + " × " + MadeUnits.Box(s.T) + "." };
            // May set the amber message, press actions and extra guide on the width row, so it
            // runs before the row is added.
            WidthPress(width, s);
            family.Add(width);
            family.Add(N("cop_overhang", "Overhang", wu + " each side", L("over"),
                "Past each face: " + MadeUnits.Box(s.Overhang.Value) + ", so it fits a wall of " + MadeUnits.Box(s.FitsWall) + " (on a wall, from its finished face)."));
            family.Add(C("cop_drip", "Drip", CopingVals.Drips, CopingVals.DripWords,
                L("drip"), s.Drip == "none" ? "No drip groove: water runs back onto the face."
                : (s.DripRoom ? "A groove under the overhang so water drops clear of the face." : "A drip needs " + MadeUnits.Words(22) + " of overhang: under it there is no room for the groove.")));
            family.Add(N("kerb_joint", "Joint", wu, L("joint"), "Between pieces on a straight: " + MadeUnits.Box(s.Kerb.Joint.Value) + "."));
            family.Add(N("kerb_cjoint", "Joint on a Curve", wu + " at most", L("jcurve"),
                "Straights may open their joints up to " + MadeUnits.Box(s.Kerb.CurveJoint.Value) + " round a curve; past that the Radius pieces take over."));
            var fixing = C("cop_fixing", "Fixing", CopingVals.Fixings, CopingVals.FixingWords, L("fix", "dpc"),
                "How it sits on the wall: " + CopingVals.Word(CopingVals.Fixings, CopingVals.FixingWords, s.Fixing).ToLowerInvariant() + ". The DPC under it is the wall's (DPC Under the Top on its Wall Card), drawn grey.");
            // The fixing row is marked Drop, unlike the other choice rows.
            fixing.Drop = true;
            family.Add(fixing);
            family.Add(C("groove_where", "LED", CopingVals.Leds, CopingVals.LedWords, L("led", "drip"),
                s.Led == "none" ? "No light." : (s.Led == "under" ? "A strip under the overhang (a Lighting item, counted there)." : "A strip in a groove in its top.")));
            // The groove size row and the lighting note appear only when some LED option other
            // than "none" is chosen.
            if (s.Led != "none")
            {
                family.Add(new CardRow { Field = "groove_w", Field2 = "groove_d", Label = "LED Groove",
                    Kind = SiteRowKind.Pair, Unit = wu, Lights = L("led"),
                    Tip = "The groove's width × depth (the Code Profile's to start with).",
                    Guide = "The groove the strip sits in: " + MadeUnits.Box(s.LedW.Value) + " × " + MadeUnits.Box(s.LedD.Value) + "." });
                family.Notes.Add("The LED itself is a Lighting item: LED Along the Groove… lays it and the Lighting schedule counts it.");
            }
            var lw = CopingProps.LedWarning(s);
            if (lw != null) family.Warnings.Add(lw);
            list.Add(family);

            var piece = new CardGroup("This Piece", (Code.Length > 0 ? Code + " " : "") + CopingVals.PieceWord(s.Piece));
            piece.Add(C("kerb_piece", "Piece", CopingVals.Pieces, CopingVals.Pieces.Select(CopingVals.PieceWord).ToArray(),
                L("piece"), "What this piece is in a run: " + CopingVals.PieceWord(s.Piece) + " (the Plan shows where each goes)."));
            // Only a radius piece shows its radius and which side of the bend its front faces.
            if (s.Piece == "radius")
            {
                piece.Add(N("kerb_r", "Radius", wu, L("curve"),
                    "The radius this piece is made to, at its front: " + MadeUnits.Words(s.Kerb.Radius.Value) + "."));
                piece.Add(C("kerb_bend", "Side", new[] { "external", "internal" }, new[] { "External", "Internal" }, L("curve"),
                    s.Kerb.Bend == "internal" ? "Internal: its front inside the bend." : "External: its front outside the bend."));
            }
            piece.Add(N("kerb_len", "Length", wu, L("len"), "One piece: " + MadeUnits.Box(s.Kerb.L.Value) + " long."));
            list.Add(piece);
            return list;
        }
        /// <summary>
        /// Fills the width row's amber state. After a press (PressedFrom set) it explains the
        /// project copy against the library width. Otherwise, if any wall is short, it describes
        /// the widest need and offers a "make" and a "new" action at that width.
        /// </summary>
        void WidthPress(CardRow row, CopingSpec s)
        {
            // Name falls back from Code to Name to "the coping", the same order as CopingFit.Who.
            string who = Code.Length > 0 ? Code : (Name.Length > 0 ? Name : "the coping");

            if (!double.IsNaN(PressedFrom))
                row.Amber = CopingFit.AfterMake(who, s.W, PressedFrom,
                    double.IsNaN(LibraryW) ? PressedFrom : LibraryW, UserCodes);
            else
            {
                var walls = ShortOn;
                if (walls.Count > 0)
                {
                    // walls[0] is the widest need because ShortOn sorts descending; the other
                    // short walls are only listed in the message.
                    var u = walls[0]; var f = u.Fit;
                    row.Amber = who + " is " + MadeUnits.Box(f.Have) + ". With " + MadeUnits.Box(f.Over)
                        + " each side of the finished face " + u.Who + " needs " + MadeUnits.Box(f.Needed)
                        + " (" + f.SumWords() + ")." + (walls.Count > 1 ? " Short on " + walls.Count + " walls: " + string.Join(", ", walls.Select(x => x.Who + " " + MadeUnits.Box(x.Fit.Needed)).ToArray()) + "." : "") + CopingFit.ReachWords(UserCodes);
                    // Marks such as "make|295" and "new|295" that CopingPress.Read parses back
                    // into act and width.
                    row.ActKeys = new[] { CopingPress.Mark(Press, f.Needed), CopingPress.Mark(PressNew, f.Needed) };
                    row.ActWords = new[] { CopingFit.MakeWordsOf(who, f.Needed), CopingFit.NewWordsOf(f.Needed) };
                    row.Guide += " " + f.EachWords() + " of " + u.Who + ".";
                }
            }
        }

        /// <summary>
        /// Three read-only rows of derived figures, each worked out by the props helpers from the
        /// current spec.
        /// </summary>
        public override List<KeyValuePair<string, string>> WorkedOut()
        {
            var s = Spec;
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Fits a Wall Of", CopingProps.FitsWords(s)),
                new KeyValuePair<string, string>("Pieces a Metre", KerbProps.PerMetreWords(s.Kerb)),
                new KeyValuePair<string, string>("Straights Whole To", CopingProps.StraightsWords(s))
            };
        }

        public override string Label(string field)
        {
            // The same key as CopingPress.Field, so the press field gets its own label.
            if (field == "~coping_press") return "Coping Width";
            return CopingProps.Label(field);
        }
    }

    /// <summary>
    /// How far a wall's finished faces fall short of the coping it sits under:
    /// needed = body + face A + face B + 2·overhang.
    /// </summary>
    public sealed class CopingFit
    {
        /// <summary>
        /// A coping may fall up to this much short of the overhang in each side before it counts as
        /// short.
        /// </summary>
        public const double Tolerance = 5.0;

        public double Have, Over, Body;
        public string Code = "", Name = "";
        public List<KeyValuePair<string, double>> A = new List<KeyValuePair<string, double>>();
        public List<KeyValuePair<string, double>> B = new List<KeyValuePair<string, double>>();
        public double FaceA { get { return A.Sum(l => l.Value); } }
        public double FaceB { get { return B.Sum(l => l.Value); } }
        public double Finished { get { return Body + FaceA + FaceB; } }
        /// <summary>
        /// Rounds up to a whole; the 1e-6 keeps an exact sum from rising by float noise. With body
        /// 215, faces 10 and 10 and overhang 30: finished 235, needed 295.
        /// </summary>
        public double Needed { get { return Math.Ceiling(Finished + 2 * Over - 1e-6); } }
        /// <summary>
        /// Per-side overhang actually achieved; with Have 280 and finished 235 this is 22.5.
        /// </summary>
        public double Each { get { return (Have - Finished) / 2; } }   //  MEASURED, no rounding inside
        /// <summary>
        /// Short when the wanted overhang beats the achieved one by more than Tolerance. Over 30:
        /// Have 280 gives 30−22.5=7.5, short; Have 285 gives 25 each, exactly 5, not short.
        /// </summary>
        public bool Short { get { return Over - Each > Tolerance + 1e-9; } }

        public const string NeverLibrary = "Never the library: Update From the Library is the only way back the other way.";

        /// <summary>The rule for one wall, or null where it has none.</summary>
        public static CopingFit Of(WallCard w)
        {
            // No rule for seats, walls without a set coping part, or a coping whose width is not
            // positive (NaN also fails this test).
            if (w == null || w.Seat || !w.CopingPart.Set || w.Coping == null || !(w.Coping.W > 0)) return null;
            // A negative overhang is clamped to zero; the body is the wall's own thickness.
            return new CopingFit { Code = w.Coping.Code ?? "", Name = w.Coping.Name ?? "", Have = w.Coping.W,
                Over = Math.Max(0, w.Coping.Overhang), Body = w.T,
                A = w.LayersOf("A"), B = w.LayersOf("B") };
        }

        public string Who
        {
            get { return Code.Length > 0 ? Code : (Name.Length > 0 ? Name : "the coping"); }
        }

        /// <summary>
        /// No layers gives "Face A 0"; one layer shows its name in brackets; several show each name
        /// and thickness joined with "+".
        /// </summary>
        static string Face(string which, List<KeyValuePair<string, double>> layers)
        {
            double t = layers.Sum(l => l.Value);
            if (layers.Count == 0) return "Face " + which + " 0";
            return "Face " + which + " " + MadeUnits.Box(t)
                + (layers.Count > 1 ? " (" + string.Join(" + ", layers.Select(l => l.Key + " " + MadeUnits.Box(l.Value)).ToArray()) + ")"
                   : " (" + layers[0].Key + ")");
        }

        /// <summary>The sum, as words.</summary>
        public string SumWords()
        {
            return "finished " + MadeUnits.Box(Finished) + " = " + Face("A", A) + " + body " + MadeUnits.Box(Body) + " + " + Face("B", B);
        }

        public string ShortWords()
        {
            return Who + " is " + MadeUnits.Box(Have) + ". With " + MadeUnits.Box(Over)
                + " each side of the finished face this wall needs " + MadeUnits.Box(Needed) + ".";
        }

        public string EachWords()
        {
            // A negative Each is reported as a positive shortfall rather than a negative overhang.
            return Each >= 0 ? MadeUnits.Words(Each) + " over each finished face"
                             : MadeUnits.Words(-Each) + " short of each finished face";
        }

        public string MakeWords() { return MakeWordsOf(Who, Needed); }
        public string NewWords() { return NewWordsOf(Needed); }

        public static string MakeWordsOf(string who, double w) { return "Make " + who + " " + MadeUnits.Box(w); }
        public static string NewWordsOf(double w) { return "A New Coping " + MadeUnits.Box(w); }
        /// <summary>
        /// Drops empty and repeated codes and joins the rest with commas and a final "and", e.g.
        /// "W1, W2 and W3"; an empty or null list adds nothing.
        /// </summary>
        public static string AlsoWords(IList<string> others, double w)
        {
            var o = (others ?? new string[0]).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (o.Count == 0) return "";
            var were = o.Count == 1 ? o[0] : string.Join(", ", o.Take(o.Count - 1).ToArray()) + " and " + o[o.Count - 1];
            return " Also on " + were + ": " + (o.Count == 1 ? "it takes " : "they take ") + MadeUnits.Box(w) + " too, each shows its own overhang.";
        }

        /// <summary>
        /// Same joining rule as AlsoWords; says which walls a Make will also change.
        /// </summary>
        public static string ReachWords(IList<string> others)
        {
            var o = (others ?? new string[0]).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (o.Count == 0) return "";
            return " Make changes it on " + (o.Count == 1 ? o[0] : string.Join(", ", o.Take(o.Count - 1).ToArray()) + " and " + o[o.Count - 1]) + " too.";
        }
        /// <summary>
        /// was is the width before the press, now the width after; Cancel restores was.
        /// </summary>
        public static string AfterMake(string who, double now, double was, double library, IList<string> others)
        {
            return who + " is " + MadeUnits.Box(now) + " in this project (your copy). The library's " + who + " keeps " + MadeUnits.Box(library) + "."
                + AlsoWords(others, now) + " Cancel gives " + MadeUnits.Box(was) + " back until you save.";
        }
        public static string AfterNew(string who, double w)
        {
            return NewWordsOf(w) + " makes a new coping for this wall only and leaves " + who + " as it is. Cancel keeps " + who + " on it until you save.";
        }
    }

    /// <summary>
    /// The press on a coping's width: its marks, the writes it makes and the new coping it keys.
    /// </summary>
    public static class CopingPress
    {
        public const string Field = "~coping_press";
        public const string Make = "make", New = "new";

        /// <summary>
        /// Invariant culture with up to three decimals, so ("make", 295.5) gives "make|295.5"
        /// whatever the user's locale.
        /// </summary>
        public static string Mark(string act, double w) { return act + "|" + w.ToString("0.###", Inv); }
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Accepts only two parts, an act of "make" or "new", and a width that parses and is
        /// positive; otherwise returns false.
        /// </summary>
        public static bool Read(string mark, out string act, out double w)
        {
            act = ""; w = 0;
            var p = (mark ?? "").Split('|');
            if (p.Length != 2 || (p[0] != Make && p[0] != New)) return false;
            act = p[0];
            return double.TryParse(p[1], System.Globalization.NumberStyles.Float, Inv, out w) && w > 0;
        }

        /// <summary>
        /// Writes the width to every member of the coping's family.
        /// </summary>
        public static List<TypeWrite> MakeWrites(IEnumerable<string> familyVids, double w)
        {
            // One write of kerb_w per distinct non-empty variant id, compared ordinally; a null
            // list gives no writes.
            return (familyVids ?? new string[0]).Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal)
                .Select(v => new TypeWrite(v, "kerb_w", KerbVals.Text(w))).ToList();
        }

        /// <summary>
        /// The new coping's variant key: the same family's pass and profile with the new width.
        /// </summary>
        public static string NewKey(string fromKey, double w)
        {
            string ns, fam, tag, pass, rt;
            CountEngine.SplitVariantKey(fromKey ?? "", out ns, out fam, out tag, out pass, out rt);
            // The spec is read from the key alone (no values) to get its H and L.
            var s = KerbSpec.Of(CountEngine.VariantKeyOf(ns ?? "", "Coping", tag ?? "", pass ?? "", rt ?? ""), null);
            // Only the first part changes, rebuilt as new width × H × L; the original family, tag,
            // pass and route parts are kept as they were.
            return CountEngine.VariantKeyOf(KerbVals.Text(w) + "×" + KerbVals.Text(s.H.Value) + "×" + KerbVals.Text(s.L.Value),
                fam ?? "", tag ?? "", pass ?? "", rt ?? "");
        }

        /// <summary>The width of the coping a variant key names.</summary>
        public static double WidthOf(string key)
        {
            string ns, fam, tag, pass, rt;
            CountEngine.SplitVariantKey(key ?? "", out ns, out fam, out tag, out pass, out rt);
            // Parsed the same way as NewKey, without values, so only what the key itself carries
            // counts.
            return KerbSpec.Of(CountEngine.VariantKeyOf(ns ?? "", "Coping", tag ?? "", pass ?? "", rt ?? ""), null).W.Value;
        }

        /// <summary>
        /// The values a new coping carries over: every set value but the width and the press, and the piece's own
        /// (piece, radius, bend) only when asked to keep them.
        /// </summary>
        public static Dictionary<string, string> NewVals(IDictionary<string, string> from, bool keepPiece = false)
        {
            var vals = new Dictionary<string, string>(StringComparer.Ordinal);
            if (from == null) return vals;
            foreach (var kv in from)
            {
                // Empty values, the width and the press marker never carry over, so the new coping
                // takes its width only from its key.
                if (string.IsNullOrEmpty(kv.Value) || kv.Key == "kerb_w" || kv.Key == Field) continue;
                // Piece, radius and bend are per-piece; they are dropped unless keepPiece is set.
                if (!keepPiece && (kv.Key == "kerb_piece" || kv.Key == "kerb_r" || kv.Key == "kerb_bend")) continue;
                vals[kv.Key] = kv.Value;
            }
            return vals;
        }

        /// <summary>
        /// Adds a note for each reach that closed something to the notes already had.
        /// </summary>
        public static List<TypePropsHealth.Note> ClosedNotes(IList<TypePropsHealth.Note> had, IEnumerable<Reach> reaches, string title)
        {
            // Works on a copy, so the caller's list is not changed; null reaches leave that copy
            // as it was.
            var notes = (had ?? new List<TypePropsHealth.Note>()).ToList();
            foreach (var r in reaches ?? new Reach[0])
                if (r != null && !string.IsNullOrEmpty(r.ItemId) && r.Closed.Count > 0)
                    notes = TypePropsHealth.Add(notes, r.Closed, r.ItemId, title, r.Codes, r.Keys);
            return notes;
        }

        /// <summary>
        /// One item a press reached: its id, codes, keys and the entries it closed, as ClosedNotes
        /// reads them.
        /// </summary>
        public sealed class Reach
        {
            public string ItemId = "";
            public string Codes = "";
            public List<string> Keys = new List<string>();
            public List<string> Closed = new List<string>();
        }
    }
}
