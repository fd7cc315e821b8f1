using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;

namespace LandscapeSuite.Core.Types
{
    /// <summary>
    /// What a Kerb's or Edging's Properties page shows and checks: its rows, each
    /// row's state, what typing stages, the writes a save fans out, and the words
    /// the page shows beside them.
    /// </summary>
    public static class KerbProps
    {
        /// The applications this page takes.
        public const string Kerb = "Kerb";
        /// <summary>
        /// Edging shares this page; Rows swaps upstand and matches for stakes when the application
        /// is Edging.
        /// </summary>
        public const string Edging = "Edging";
        /// <summary>
        /// Button word for writing family fields to the selected variant only.
        /// </summary>
        public const string OnlyWord = "Only This One";

        public static string Title(string application)
        {
            // A blank application titles the page as a Kerb.
            return (string.IsNullOrEmpty(application) ? Kerb : application.Trim()) + " Properties";
        }

        public static bool Takes(string application)
        {
            return string.Equals(application, Kerb, StringComparison.OrdinalIgnoreCase)
                || string.Equals(application, Edging, StringComparison.OrdinalIgnoreCase);
        }

        /// The fields every variant of a family shares.
        public static readonly string[] FamilyFields = new[]
        {
            "kerb_profile", "kerb_w", "kerb_h", "kerb_joint", "kerb_cjoint", "kerb_upstand",
            "kerb_matches", "edge_stakes"
        };

        public static bool IsFamily(string field)
        {
            return Array.IndexOf(FamilyFields, field) >= 0;
        }

        /// The rows the page draws. Measured rows carry the drawing's unit; an edging
        /// takes stakes in place of upstand and matches; a radius piece shows its
        /// radius and side.
        public static List<TypeRow> Rows(string application, KerbSpec s)
        {
            // Any application but Edging, ignoring case, gets the kerb rows.
            bool edging = string.Equals(application, Edging, StringComparison.OrdinalIgnoreCase);
            var rows = new List<TypeRow>
            {
                new TypeRow { Field = "kerb_profile", Label = "Profile", Kind = TypeRowKind.Profile,
                    Tip = "The face's top edge, drawn in the section on the left." },
                new TypeRow { Field = "kerb_w", Label = "Section", Unit = "×",
                    Tip = "Width × height, face to back and top to bottom. The family is read by its section." },
                new TypeRow { Field = "kerb_h", Label = "", Tip = "The height, top to bottom." },
                new TypeRow { Field = "kerb_joint", Label = "Joint", Tip = "The joint between two units on a straight." + (edging ? " An edging is butted: 0." : "") },
                new TypeRow { Field = "kerb_cjoint", Label = "Joint on a Curve", Unit = "at most", Tip = "How wide a joint may open at the back of a straight round a curve; past it the run takes a Radius Unit, then the Half, then cut straights." }
            };
            if (!edging)
            {
                rows.Add(new TypeRow { Field = "kerb_upstand", Label = "Upstand to Start",
                    Tip = "How far the kerb stands above the road when a run starts: each run keeps its own from then on." });
                rows.Add(new TypeRow { Field = "kerb_matches", Label = "Matches", Kind = TypeRowKind.Matches,
                    Tip = "The paving this kerb matches: its colour and finish read from it." });
            }
            else
            {
                rows.Add(new TypeRow { Field = "edge_stakes", Label = "Stakes a Length", Kind = TypeRowKind.Count,
                    Unit = "a length · counted", Tip = "How many stakes hold each length of edging: counted on the schedule." });
            }
            rows.Add(new TypeRow { Field = "kerb_piece", Label = "Piece", Group = "This Piece", Kind = TypeRowKind.Piece,
                Tip = "What this variant is for in a run: every piece its own variant with its own code." });
            if (s != null && KerbVals.HasRadius(s.Piece))
            {
                rows.Add(new TypeRow { Field = "kerb_r", Label = "Radius", Group = "This Piece",
                    Tip = "The radius this piece is made to, at its face." });
                rows.Add(new TypeRow { Field = "kerb_bend", Label = "Side", Group = "This Piece", Kind = TypeRowKind.Side,
                    Tip = "External: the face outside the bend. Internal: the face inside it." });
            }
            rows.Add(new TypeRow { Field = "kerb_len", Label = "Length", Group = "This Piece",
                Tip = "One unit's length along the run." });
            // Size rows without a unit take the drawing's unit word.
            foreach (TypeRow r in rows)
            {
                if (r.Kind == TypeRowKind.Size && r.Unit.Length == 0) r.Unit = MadeUnits.Word();
            }
            // Height and curve joint get the unit word here, the joint on a curve adding "at
            // most".
            foreach (TypeRow r in rows)
            {
                if (r.Field == "kerb_h" || r.Field == "kerb_cjoint")
                {
                    r.Unit = r.Field == "kerb_cjoint" ? MadeUnits.Word() + " at most" : MadeUnits.Word();
                }
            }
            return rows;
        }

        /// The field's value and where it came from.
        public static KerbNum NumOf(KerbSpec s, string field)
        {
            switch (field)
            {
                case "kerb_r": return s.Radius;
                case "kerb_w": return s.W;
                case "kerb_h": return s.H;
                case "kerb_len": return s.L;
                case "kerb_joint": return s.Joint;
                case "kerb_cjoint": return s.CurveJoint;
                case "kerb_upstand": return s.Upstand;
                // Stakes are a count with no own/size source, so they always carry "start"; State
                // works out their own-ness from the draft.
                case "edge_stakes": return new KerbNum(s.Stakes, "start");
            }
            // An unknown field reads as zero to start with, not as a throw.
            return new KerbNum(0, "start");
        }

        public static string SourceWord(KerbNum n)
        {
            if (n.Own) return null;
            switch (n.Whence)
            {
                case "size": return "its Size's";
                default: return "to start with";
            }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// What a row shows: the value, the source word where it is not its own, and
        /// the amber where the field is staged.
        public static TypeRowState State(TypeDraft draft, KerbSpec now, string field)
        {
            var s = new TypeRowState();
            if (field == "edge_stakes")
            {
                // Counted from what the draft would leave stored, so a staged blank already reads
                // as not its own.
                bool own = draft.Now().ContainsKey("edge_stakes");
                s.Text = now.Stakes.ToString(Inv);
                s.Source = own ? null : "to start with";
                s.Amber = draft.IsTyped(field);
                s.GiveBack = own;
                return s;
            }
            if (field == "kerb_profile")
            {
                s.Text = KerbProfile.Word(now.Profile);
                s.Source = now.ProfileOwn ? null : "to start with";
                s.Amber = draft.IsTyped(field);
                s.GiveBack = now.ProfileOwn;
                return s;
            }
            KerbNum n = NumOf(now, field);
            s.Text = MadeUnits.Box(n.Value);
            s.Source = SourceWord(n);
            s.Amber = draft.IsTyped(field);
            s.GiveBack = n.Own;
            return s;
        }

        /// <summary>
        /// Returns false where what is typed cannot be worked: a negative, a word, a
        /// stakes count that is not whole, or a zero the field does not allow.
        /// Blank gives the field back.
        /// </summary>
        public static bool TypeInto(TypeDraft draft, string field, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { draft.GiveBack(field); return true; }
            double val;
            if (field == "edge_stakes")
            {
                int n;
                // Stakes must be a whole, non-negative count in invariant digits. Zero is allowed,
                // so "2.5" and "-1" are refused.
                if (!int.TryParse(text.Trim(), NumberStyles.Integer, Inv, out n) || n < 0) return false;
                draft.Stage(field, n.ToString(Inv));
                return true;
            }
            if (!MadeUnits.Parse(text, out val) || val < 0) return false;
            // Upstand and joint may be zero (a flush kerb, a butted edging); other measures must
            // be above zero.
            if (val == 0 && field != "kerb_upstand" && field != "kerb_joint") return false;
            draft.Type(field, Math.Round(val, 3));
            return true;
        }

        /// <summary>
        /// A family field goes to every distinct variant of the family, the selected
        /// one included; a piece field to the selected variant alone.
        /// </summary>
        /// <param name="draft">What the page has staged.</param>
        /// <param name="thisVid">The selected variant, "" where there is none.</param>
        /// <param name="familyVids">The family's variants, in any order.</param>
        public static List<TypeWrite> Writes(TypeDraft draft, string thisVid, IEnumerable<string> familyVids)
        {
            return Writes(draft, thisVid, familyVids, false);
        }

        /// <summary>
        /// Where the onlyThis flag is set, a family field writes only the selected
        /// variant.
        /// </summary>
        public static List<TypeWrite> Writes(TypeDraft draft, string thisVid, IEnumerable<string> familyVids, bool onlyThis)
        {
            // Only This One empties the family list, so family fields reach the selected variant
            // alone through the insert below.
            if (onlyThis) familyVids = new string[0];
            var outp = new List<TypeWrite>();
            var fam = (familyVids ?? new string[0])
                .Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal).ToList();
            if (!string.IsNullOrEmpty(thisVid) && !fam.Contains(thisVid)) fam.Insert(0, thisVid);
            // Fields not in KerbVals.Fields get index -1 and sort first.
            foreach (string f in draft.Fields.OrderBy(f => Array.IndexOf(KerbVals.Fields, f)))
            {
                string v = draft.Draft(f) ?? "";
                if (IsFamily(f))
                {
                    foreach (string vid in fam) outp.Add(new TypeWrite(vid, f, v));
                }
                else if (!string.IsNullOrEmpty(thisVid))
                    outp.Add(new TypeWrite(thisVid, f, v));
            }
            return outp;
        }

        /// Whether Save asks first: a family field is staged and the family has more
        /// than one piece.
        public static bool AsksFamily(TypeDraft draft, int pieces)
        {
            // A one-piece family has no one else to change, so Save asks only when there are two
            // or more pieces.
            return pieces > 1 && draft != null && draft.Fields.Any(IsFamily);
        }

        /// The question naming the staged family rows once, in field order; the code
        /// is the piece's where there is one.
        public static string FamilyQuestion(TypeDraft draft, int pieces, string code)
        {
            // Distinct on the labels, so two fields sharing a label are named once.
            string[] names = draft.Fields.Where(IsFamily)
                .OrderBy(f => Array.IndexOf(KerbVals.Fields, f)).Select(Label).Distinct().ToArray();
            return string.Join(", ", names) + (names.Length == 1 ? " is a Family row" : " are Family rows")
                + ": every piece of the family shares " + (names.Length == 1 ? "it" : "them")
                + ". Change all " + pieces + " pieces, or only " + (string.IsNullOrEmpty(code) ? "this one" : code)
                + " (it then stands as a family of its own when its section differs)?";
        }

        public static string AllWord(int pieces)
        {
            return "All " + pieces + " Pieces";
        }

        /// Where an upstand is past the profile's greatest, the words saying so; null
        /// otherwise.
        public static string PastProfile(string field, double valueMm, double upstandMaxMm)
        {
            // No check for other fields, for a profile with no greatest (zero or less), or for a
            // value that is NaN.
            if (field != "kerb_upstand" || upstandMaxMm <= 0 || double.IsNaN(valueMm)) return null;
            // The 1e-6 slack keeps a value equal to the greatest, give or take rounding, from
            // being flagged.
            return valueMm > upstandMaxMm + 1e-6 ? "past the profile's " + MadeUnits.Words(upstandMaxMm) : null;
        }

        /// How many units a straight metre holds along the run, beside its working.
        public static string PerMetreWords(KerbSpec s)
        {
            // `!(Pitch > 0)` also catches NaN, giving a dash rather than a figure.
            if (s == null || !(s.Pitch > 0)) return "—";
            // E.g. a pitch of 915 shows "1.093 (1000 ÷ 915)".
            return s.PerMetre.ToString("0.000", Inv)
                 + " (1000 ÷ " + Math.Round(s.Pitch, 1).ToString("0.#", Inv) + ")";
        }

        /// The smallest radius straights take, beside its working; "any radius" where
        /// no joint on a curve is set.
        public static string StraightsWords(KerbSpec s)
        {
            if (s == null) return "—";
            if (double.IsInfinity(s.StraightsDownTo)) return "any radius (no joint on a curve set)";
            // The working shown is length × width ÷ curve joint: 914 × 125 ÷ 5 gives R 22850.
            return "R " + MadeUnits.Words(s.StraightsDownTo) + " (" + MadeUnits.Box(s.L.Value) + " × " + MadeUnits.Box(s.W.Value) + " ÷ " + MadeUnits.Box(s.CurveJoint.Value) + ")";
        }

        /// The catalogue answer for a kerb: profile · pieces.
        public static string Summary(KerbSpec s, int pieces)
        {
            return (s == null ? "" : KerbProfile.Word(s.Profile)) + " · " + Math.Max(1, pieces) + (Math.Max(1, pieces) == 1 ? " piece" : " pieces");
        }

        /// The foot line naming each staged field once, in field order; empty where
        /// nothing is staged.
        public static string FootWords(TypeDraft draft, Func<string, string> label)
        {
            var names = new List<string>();
            foreach (string f in draft.Fields.OrderBy(f => Array.IndexOf(KerbVals.Fields, f)))
            {
                string name = label == null ? f : label(f);
                // Labels are de-duplicated, so fields sharing a label make one change in the
                // count.
                if (!names.Contains(name)) names.Add(name);
            }
            if (names.Count == 0) return "";
            return names.Count + (names.Count == 1 ? " change not saved: " : " changes not saved: ") + string.Join(" · ", names.ToArray());
        }

        /// The Save button's words, naming how many runs it redraws.
        public static string SaveWords(int runs)
        {
            // Zero or fewer runs leaves the button as plain "Save".
            return runs <= 0 ? "Save" : "Save · Redraws " + runs + (runs == 1 ? " Run" : " Runs");
        }

        /// <summary>
        /// The field's name as a row draws it.
        /// </summary>
        public static string Label(string field)
        {
            switch (field)
            {
                case "kerb_profile": return "Profile";
                case "kerb_w": return "Width";
                case "kerb_h": return "Height";
                case "kerb_joint": return "Joint";
                case "kerb_cjoint": return "Joint on a Curve";
                case "kerb_upstand": return "Upstand";
                case "kerb_matches": return "Matches";
                case "edge_stakes": return "Stakes a Length";
                case "kerb_piece": return "Piece";
                case "kerb_r": return "Radius";
                case "kerb_bend": return "Side";
                case "kerb_len": return "Length";
            }
            return field ?? "";
        }
    }

    /// <summary>
    /// One row a flight's page draws.
    /// </summary>
    public sealed class FlightRow
    {
        public string Field = "";
        public string Label = "";
        public string Group = "";
        public string Tip = "";
        public FlightRowKind Kind;
    }

    /// <summary>
    /// The worked figures of a steps run, in millimetres.
    /// </summary>
    public sealed class StepsWorked
    {
        public double RiseMm;
        public double RiserMm;
        public int Risers;
        public double GoingMm;
        public double WidthMm;
        public double TwoRG;
        /// <summary>
        /// 2R + G, from one riser and the going, is within bounds from 550 to 700 mm. The
        /// millionths of slack let 550 and 700 pass despite floating-point rounding.
        /// </summary>
        public bool TwoRGOk // 549.999999 ≤ 2R + G ≤ 700.000001.
        {
            get { return TwoRG >= 549.999999 && TwoRG <= 700.000001; }
        }
        public double TreadMm;
        public double NosingMm;
        public int Treads;
        public double RailMm;
        public int Flights;
        public int RailSides;
    }

    /// <summary>
    /// The worked figures of a ramp run, in millimetres.
    /// </summary>
    public sealed class RampWorked
    {
        public double RiseMm;
        public double N;
        public double GoingMm;
        public double LongestMm;
        public double FlightMm;
        public int Flights;
        public double BetweenMm;
        public int Between;
        public double EndMm;
        public double LengthMm;
        public double UpstandMm;
        public double RailMm;
        public int RailSides;
        public double LedMm;
        public int LedRuns;
    }
}
