/*
 * Builds the Properties page for a Coping and carries its edits through to storage writes. Rows
 * lists what the grid draws, State fills each row from a CopingSpec and the open TypeDraft, and
 * TypeInto or Choose stage typed or clicked values into that draft. TypeDraft keeps the stored
 * values beside the staged ones; an empty staged value means the field goes back to its starting
 * value. On save, Writes turns the staged fields into TypeWrite cells: family fields go to each
 * variant and piece fields to the selected one. Saved must come after Writes, because it empties
 * the draft.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;

namespace LandscapeSuite.Core.Types
{
    /// <summary>
    /// What a Coping's Properties page shows and checks: its rows, each row's state,
    /// what typing or a click stages, and the writes a save fans out to the family's
    /// variants or to this piece alone.
    /// </summary>
    public static class CopingProps
    {
        /// <summary>
        /// The application name Takes matches, ignoring case.
        /// </summary>
        public const string Coping = "Coping";

        /// <summary>
        /// Fields every variant of the family shares; their order here is the order Writes emits
        /// them in.
        /// </summary>
        public static readonly string[] FamilyFields = new[]
        {
            "cop_weather", "kerb_w", "kerb_h", "cop_overhang", "cop_drip",
            "kerb_joint", "kerb_cjoint", "cop_fixing", "groove_where", "groove_w", "groove_d"
        };

        /// <summary>
        /// Fields that belong to one variant only; Order sorts them after every family field.
        /// </summary>
        public static readonly string[] PieceFields = new[]
        {
            "kerb_piece", "kerb_r", "kerb_bend", "kerb_len"
        };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool Takes(string application)
        {
            // Null or any other word gives false; "coping" and "COPING" both match.
            return string.Equals(application, Coping, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFamily(string field)
        {
            // Matching is exact and case-sensitive, so "KERB_W" is not a family field.
            return Array.IndexOf(FamilyFields, field) >= 0;
        }

        private static int Order(string f)
        {
            int i = Array.IndexOf(FamilyFields, f);
            // Sort key for Writes: a family field gets its index, 0 to 10, and a piece field gets
            // 100 plus its index, so kerb_piece is 100 and kerb_len 103. A field in neither list
            // gets 99, which places it after the family fields and before the piece fields.
            return i >= 0 ? i : 100 + Array.IndexOf(PieceFields, f);
        }

        /// The page's rows, in its grid's order. A radius piece shows its radius and
        /// side; the groove's width and depth show only where there is a groove.
        public static List<TypeRow> Rows(CopingSpec c)
        {
            // The unit word is read once and reused for every measured row below.
            string u = MadeUnits.Word();
            var rows = new List<TypeRow>
            {
                new TypeRow { Field = "cop_weather", Label = "Weathering", Kind = TypeRowKind.Profile,
                    Tip = "Flat, or its top falling to the front (Once) or both ways (Twice) to throw the rain off." },
                new TypeRow { Field = "kerb_w", Label = "Width × Thickness", Unit = "×",
                    Tip = "Across the wall × top to underside. The family is read by it." },
                new TypeRow { Field = "kerb_h", Label = "", Unit = u, Tip = "The thickness." },
                new TypeRow { Field = "cop_overhang", Label = "Overhang", Unit = u + " each side",
                    Tip = "How far it stands past the wall's face, each side: the wall it fits is the width less twice this." },
                new TypeRow { Field = "cop_drip", Label = "Drip", Kind = TypeRowKind.Side,
                    Tip = "A throat under the overhang so water drips clear of the wall (it needs 22 of overhang)." },
                new TypeRow { Field = "kerb_joint", Label = "Joint", Unit = u,
                    Tip = "The joint between two units on a straight." },
                new TypeRow { Field = "kerb_cjoint", Label = "Joint on a Curve", Unit = u + " at most",
                    Tip = "How wide a joint may open round a curve; past it the run takes the Radius piece, then cut straights." },
                new TypeRow { Field = "cop_fixing", Label = "Fixing", Kind = TypeRowKind.Matches,
                    Tip = "How it is held to the wall." },
                new TypeRow { Field = "groove_where", Label = "LED", Kind = TypeRowKind.Side,
                    Tip = "A groove for an LED strip: under the front overhang (lighting the wall's face) or in the top (lighting up)." }
            };
            // With no spec, neither the groove rows nor the radius rows are added.
            if (c != null && c.Led != "none")
            {
                rows.Add(new TypeRow { Field = "groove_w", Label = "LED Groove", Unit = "×",
                    Tip = "The groove's width × depth (the Code Profile's to start with)." });
                rows.Add(new TypeRow { Field = "groove_d", Label = "", Unit = u,
                    Tip = "The groove's depth." });
            }
            // Piece rows are added after all family rows, so the This Piece group follows The
            // Family in the grid.
            rows.Add(new TypeRow { Field = "kerb_piece", Label = "Piece", Group = "This Piece", Kind = TypeRowKind.Piece,
                Tip = "What this variant is for in a run: Straight, the Corner where it turns, the Stop End at an open end, the Radius round a curve." });
            if (c != null && c.Piece == "radius")
            {
                rows.Add(new TypeRow { Field = "kerb_r", Label = "Radius", Group = "This Piece", Unit = u,
                    Tip = "The radius this piece is made to, at its front." });
                rows.Add(new TypeRow { Field = "kerb_bend", Label = "Side", Group = "This Piece", Kind = TypeRowKind.Side,
                    Tip = "External: the front outside the bend. Internal: inside it." });
            }
            rows.Add(new TypeRow { Field = "kerb_len", Label = "Length", Group = "This Piece", Unit = u,
                Tip = "One unit's length along the run." });
            return rows;
        }

        public static KerbNum NumOf(CopingSpec c, string field)
        {
            // Overhang and the groove's size are read from the coping itself; every other field is
            // looked up on its kerb spec. The spec is dereferenced, so c must not be null.
            switch (field)
            {
                case "cop_overhang": return c.Overhang;
                case "groove_w": return c.LedW;
                case "groove_d": return c.LedD;
                default: return KerbProps.NumOf(c.Kerb, field);
            }
        }

        public static string SourceWord(KerbNum n)
        {
            // A value set on this variant itself carries no source word; otherwise the word names
            // where the value came from, and any unknown source reads "to start with".
            if (n.Own) return null;
            switch (n.Whence)
            {
                case "size": return "its Size's";
                case "profile": return "the profile's";
                default: return "to start with";
            }
        }

        public static TypeRowState State(TypeDraft draft, CopingSpec c, string field)
        {
            // Amber marks a field that has anything staged in the draft, whatever its value.
            var s = new TypeRowState { Amber = draft.IsTyped(field) };
            switch (field)
            {
                // The four choice fields show a word for their code and count as own only where
                // the spec's flag says so; every other field is shown as a number.
                case "cop_weather":
                    return Word(s, CopingVals.Word(CopingVals.Weathers, CopingVals.WeatherWords, c.Weather), c.WeatherOwn);
                case "cop_drip":
                    return Word(s, CopingVals.Word(CopingVals.Drips, CopingVals.DripWords, c.Drip), c.DripOwn);
                case "cop_fixing":
                    return Word(s, CopingVals.Word(CopingVals.Fixings, CopingVals.FixingWords, c.Fixing), c.FixingOwn);
                case "groove_where":
                    return Word(s, CopingVals.Word(CopingVals.Leds, CopingVals.LedWords, c.Led), c.LedOwn);
                default:
                    KerbNum n = NumOf(c, field);
                    s.Text = MadeUnits.Box(n.Value);
                    s.Source = SourceWord(n);
                    // GiveBack is offered only where the value is the variant's own, since
                    // otherwise there is nothing to give back.
                    s.GiveBack = n.Own;
                    return s;
            }
        }

        private static TypeRowState Word(TypeRowState s, string text, bool own)
        {
            s.Text = text;
            // Choice fields have no size or profile source, so a value that is not their own
            // always reads "to start with".
            s.Source = own ? null : "to start with";
            s.GiveBack = own;
            return s;
        }

        /// Returns false where what was typed cannot be worked: a negative, a word, or
        /// a zero the field does not allow. Blank gives the field back.
        public static bool TypeInto(TypeDraft draft, string field, string text)
        {
            // Blank or whitespace stages "", so on save the override is removed.
            if (string.IsNullOrWhiteSpace(text)) { draft.GiveBack(field); return true; }
            double val;
            // A failed parse or a negative leaves the draft untouched and reports false.
            if (!MadeUnits.Parse(text, out val) || val < 0) return false;
            // Only the overhang may be zero, a coping that does not stand past the wall's face;
            // zero for any other field is refused.
            if (val == 0 && field != "cop_overhang") return false;
            // Rounded to three decimals before staging, so 12.34567 stages as 12.346.
            draft.Type(field, Math.Round(val, 3));
            return true;
        }

        /// The value a click stages: picking the value to start with stages a blank.
        public static void Choose(TypeDraft draft, string field, string value)
        {
            // Each choice field's starting value; a field not listed here has "" as its baseline.
            string baseline =
                field == "cop_weather" ? "once"
                : field == "cop_drip" ? "both"
                : field == "cop_fixing" ? CopingVals.Fixings[0]
                : field == "groove_where" ? "none"
                : "";
            // These two piece fields are set after the chain and replace its "" result.
            if (field == "kerb_piece") baseline = "straight";
            if (field == "kerb_bend") baseline = "external";
            // Clicking the starting value stages "", so the override is dropped on save; clicking
            // "both" on cop_drip, for example, stages "". If nothing is stored for the field,
            // Stage unstages it instead.
            draft.Stage(field, value == baseline ? "" : value);
        }

        /// What the draft becomes, fanned out: a family field to a cell in every
        /// variant of the family (this variant included); a piece field to this
        /// variant alone.
        public static List<TypeWrite> Writes(TypeDraft draft, string thisVid, IEnumerable<string> familyVids)
        {
            var out_ = new List<TypeWrite>();
            // The family list drops null and empty ids and duplicates, then puts this variant
            // first when it is missing: thisVid "B" with family "A", "", "A", "C" gives B, A, C.
            var fam = (familyVids ?? new string[0])
                .Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal).ToList();
            if (!string.IsNullOrEmpty(thisVid) && !fam.Contains(thisVid)) fam.Insert(0, thisVid);
            // Fields are written family first, in FamilyFields order, then the piece fields, as
            // Order sorts them.
            foreach (string f in draft.Fields.OrderBy(f => Order(f)))
            {
                string v = draft.Draft(f) ?? "";
                // An empty value is written too, so each target cell has its override removed.
                // With no selected variant, a piece field writes nothing.
                if (IsFamily(f))
                    foreach (string vid in fam) out_.Add(new TypeWrite(vid, f, v));
                else if (!string.IsNullOrEmpty(thisVid))
                    out_.Add(new TypeWrite(thisVid, f, v));
            }
            return out_;
        }

        /// <summary>
        /// A missing spec reads as a dash.
        /// </summary>
        public static string FitsWords(CopingSpec c) { return c == null ? "—" : c.FitsWords(); }

        public static string StraightsWords(CopingSpec c)
        {
            if (c == null) return "—";
            var k = c.Kerb;
            // An infinite StraightsDownTo is read as no joint on a curve being set, so straights
            // serve any radius.
            if (double.IsInfinity(k.StraightsDownTo)) return "any radius (no joint on a curve set)";
            return "R " + MadeUnits.Words(k.StraightsDownTo) + ", then the Radius piece";
        }

        /// The catalogue's line for a Coping: its weathering and its pieces.
        public static string Summary(CopingSpec c, int pieces)
        {
            // Pieces is clamped to at least one: 0 or a negative reads "1 piece", and 3 reads "3
            // pieces".
            int p = Math.Max(1, pieces);
            // With no spec the line falls back to "Once Weathered", matching "once", the
            // weathering Choose treats as the starting value.
            return (c == null ? "Once Weathered" : CopingVals.WeatherWord(c.Weather))
                + " · " + p + (p == 1 ? " piece" : " pieces");
        }

        public static string Label(string field)
        {
            // The names here are whole even where Rows leaves a row's label blank, as it does for
            // kerb_h and groove_d.
            switch (field)
            {
                case "cop_weather": return "Weathering";
                case "kerb_w": return "Width";
                case "kerb_h": return "Thickness";
                case "cop_overhang": return "Overhang";
                case "cop_drip": return "Drip";
                case "kerb_joint": return "Joint";
                case "kerb_cjoint": return "Joint on a Curve";
                case "cop_fixing": return "Fixing";
                case "groove_where": return "LED";
                case "groove_w": return "Groove Width";
                case "groove_d": return "Groove Depth";
                case "kerb_piece": return "Piece";
                case "kerb_r": return "Radius";
                case "kerb_bend": return "Side";
                case "kerb_len": return "Length";
            }
            // An unknown field comes back as itself, and null as "".
            return field ?? "";
        }

        /// Where the groove takes the front drip's place under the overhang, the
        /// words saying so; null otherwise.
        public static string LedWarning(CopingSpec c)
        {
            // Null when there is no spec or the groove leaves the front drip in place.
            if (c == null || !c.LedTakesFrontDrip) return null;
            // The 45 is a fixed figure, passed through the same Box formatting as the overhang.
            return "Under a " + MadeUnits.Box(c.Overhang.Value) + " overhang the groove takes the front drip's place. "
                + MadeUnits.Box(45) + " or more keeps both.";
        }
    }

    /// One row the page draws: its field, label, unit, tip, kind and group.
    public sealed class TypeRow
    {
        public TypeRowKind Kind;
        public string Field = "";
        public string Label = "";
        /// <summary>
        /// Group decides Family below: any group other than "The Family" is read as a piece row.
        /// </summary>
        public string Group = "The Family";       // "The Family" or "This Piece"
        public bool Family { get { return Group == "The Family"; } }
        public string Unit = "";
        public string Tip = "";
    }

    public sealed class TypeRowState
    {
        public string Text = "";
        /// <summary>
        /// Null where the value is the variant's own.
        /// </summary>
        public string Source;
        public bool Amber;
        /// <summary>
        /// True where the row has an own value it can give back.
        /// </summary>
        public bool GiveBack;
    }

    /// What the page holds while it is open: the stored values and what has been
    /// staged over them.
    public sealed class TypeDraft
    {
        /// <summary>
        /// Stored values, copied on construction with ordinal keys, so later changes to the
        /// caller's dictionary are not seen.
        /// </summary>
        private readonly Dictionary<string, string> _stored;
        /// <summary>
        /// Staged values by field; "" means the override is removed on save.
        /// </summary>
        private readonly Dictionary<string, string> _draft =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public TypeDraft(IDictionary<string, string> stored)
        {
            _stored = new Dictionary<string, string>(stored ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        }

        /// <summary>
        /// True while any field is staged.
        /// </summary>
        public bool Changed { get { return _draft.Count > 0; } }
        public IEnumerable<string> Fields { get { return _draft.Keys; } }

        /// <summary>
        /// A null field is checked as "".
        /// </summary>
        public bool IsTyped(string field) { return _draft.ContainsKey(field ?? ""); }

        public string Stored(string field)
        {
            string v;
            // A missing field and a stored null both read as "".
            return _stored.TryGetValue(field ?? "", out v) ? (v ?? "") : "";
        }

        /// Null where nothing is staged for the field.
        public string Draft(string field)
        {
            string v;
            return _draft.TryGetValue(field ?? "", out v) ? v : null;
        }

        /// Stages a value; one equal to the stored value unstages the field.
        public void Stage(string field, string text)
        {
            if (string.IsNullOrEmpty(field)) return;
            // Staging the stored value again unstages the field; null text counts as "".
            if (string.Equals(Stored(field), text ?? "", StringComparison.Ordinal)) _draft.Remove(field);
            else _draft[field] = text ?? "";
        }

        /// <summary>
        /// Stages the number's text form through the same comparison, so typing the stored value
        /// again unstages the field.
        /// </summary>
        public void Type(string field, double mm) { Stage(field, KerbVals.Text(mm)); }
        /// <summary>
        /// Stages "": the field is unstaged when nothing is stored, and otherwise its override is
        /// removed on save.
        /// </summary>
        public void GiveBack(string field) { Stage(field, ""); }

        /// The stored set this draft would leave behind.
        public Dictionary<string, string> Now()
        {
            // Works on a copy, so neither the draft nor the stored set changes.
            var now = new Dictionary<string, string>(_stored, StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> kv in _draft)
            {
                if (string.IsNullOrEmpty(kv.Value)) now.Remove(kv.Key);
                else now[kv.Key] = kv.Value;
            }
            return now;
        }

        /// Saved: the stored set moves on, the draft empties.
        public void Saved()
        {
            // Applies the draft the same way Now does, then clears it, so Writes or Fields must be
            // read before this call.
            foreach (KeyValuePair<string, string> kv in _draft)
            {
                if (string.IsNullOrEmpty(kv.Value)) _stored.Remove(kv.Key);
                else _stored[kv.Key] = kv.Value;
            }
            _draft.Clear();
        }
    }

    /// <summary>
    /// One cell to write: a variant's field to a value, "" removing an override.
    /// </summary>
    public struct TypeWrite
    {
        public string VariantId;
        public string Field;
        public string Value;
        /// <summary>
        /// A Value of "" removes the variant's override for the field.
        /// </summary>
        public TypeWrite(string vid, string f, string v) { VariantId = vid; Field = f; Value = v; }
    }
}
