using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>The dialogs' half of a site-element card (Build 19.4.0) — pure, test-proven.
    /// <para>Which card a run draws on and how a typed box reaches the draft are decided here;
    /// the command wires only call CardOf and TypeInto.</para></summary>
    public static class SiteCards
    {
        /// <summary>The word a KeyWord column names a planter by (Kerb.drawing = "Planter") —
        /// a second cast after the Gate's: the KeyWord column and the size-key settings each may
        /// name a thing their own way, so the card of a run may be told either.</summary>
        public const string PlanterCardWord = "Planter";

        /// <summary>Where a run's own size came from, for the truth strip: the
        /// card's shelf status at lift time — blank (a client type's own), "its Size's" (a shelf
        /// a designer wrote), "the profile's" (the profile's own), "worked out" (worked out from
        /// the shelf), else "to start with". Whence words are stored raw; the worded answer
        /// lives here.</summary>
        public static string SourceWord(KerbNum n)
        {
            // A client type's own number has no source word, so the strip shows nothing for it.
            if (n.Own) return null;
            switch (n.Whence)
            {
                case "size": return "its Size's";
                case "profile": return "the profile's";
                case "worked": return "worked out";
                default: return "to start with";
            }
        }

        /// <summary>The look of one box: mint when the draft knows it, the
        /// looked-up shelf's number, and the word the source is told by (the shelf's life —
        /// free weave, blank).</summary>
        public static TypeRowState State(TypeDraft draft, SiteCard card, string field)
        {
            // Amber marks a box the draft has typed over; with no draft, nothing is amber.
            TypeRowState s = new TypeRowState { Amber = draft != null && draft.IsTyped(field) };
            KerbNum n = card.Num(field);
            s.Text = MadeUnits.Box(n.Value);
            s.Source = SourceWord(n);
            // Only a number the card holds as its own can be given back to its shelf.
            s.GiveBack = n.Own;
            return s;
        }

        /// <summary>
        /// A count box's state: it is the card's own when the card stores any text for the field;
        /// otherwise it shows the start count, worded "to start with".
        /// </summary>
        public static TypeRowState CountState(TypeDraft draft, SiteCard card, string field, int start)
        {
            bool own = card.Stored(field).Length > 0;
            return new TypeRowState
            {
                Text = card.Count(field, start).ToString(Inv),
                Source = own ? null : "to start with",
                Amber = draft != null && draft.IsTyped(field),
                GiveBack = own,
            };
        }

        /// <summary>Type a number INTO the draft: a number keeps; an empty box gives the field
        /// back to its shelf; a bad reading is NOT a giving-back — the draft keeps what it had
        /// (the 19.3.A rule). Returns false on a bad reading.</summary>
        public static bool TypeInto(TypeDraft draft, SiteCard card, string field, string text)
        {
            if (draft == null) return false;
            // An empty or blank box is a deliberate giving-back, not a bad reading, so it reports
            // success.
            if (string.IsNullOrWhiteSpace(text)) { draft.GiveBack(field); return true; }
            double v;
            // Negative numbers are refused like unreadable text, and the draft keeps its old
            // value.
            if (!MadeUnits.Parse(text, out v) || v < 0) return false;
            // Zero passes only where the card allows it; with no card, zero is always refused.
            if (v == 0 && (card == null || !card.ZeroOk(field))) return false;
            // Kept to three decimals, so 12.34567 is staged as 12.346.
            draft.Type(field, Math.Round(v, 3));
            return true;
        }

        /// <summary>Type a (non-negative) count INTO the draft: empty gives it back; a bad
        /// reading keeps what the draft had. Returns false on a bad reading.</summary>
        public static bool CountInto(TypeDraft draft, string field, string text)
        {
            if (draft == null) return false;
            if (string.IsNullOrWhiteSpace(text)) { draft.GiveBack(field); return true; }
            int v;
            // Parsed with the invariant culture after trimming, so " 12 " reads as 12; signs are
            // allowed by the style, but a negative count is refused.
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, Inv, out v) || v < 0) return false;
            draft.Stage(field, v.ToString(Inv));
            return true;
        }

        /// <summary>Type a word INTO the draft (the Specification box, the import-update rule's
        /// freedom): the trimmed text is staged as it is. Never refuses — the closet's
        /// discipline starts in the desk's word list.</summary>
        public static void WordsInto(TypeDraft draft, string field, string text)
        {
            if (draft != null) draft.Stage(field, (text ?? "").Trim());
        }

        /// <summary>A chip chosen: the card's own start word stages as "", a different word is
        /// kept as it is.</summary>
        public static void Choose(TypeDraft draft, SiteCard card, string field, string value)
        {
            if (draft == null) return;
            // A card with no start word for the field compares against "", so choosing "" stages
            // "".
            string cardWord = card == null ? "" : card.StartChoice(field) ?? "";
            // Choosing the card's own start word stages "" rather than the word, so the draft
            // never holds a copy of the default.
            draft.Stage(field, string.Equals(value ?? "", cardWord, StringComparison.Ordinal) ? "" : (value ?? ""));
        }

        /// <summary>One wearer: a run wears an item of its card's own bill (the
        /// shell's profile/surface/fixing — the line is the wall), picked from the project's
        /// library. Item "" takes the type's own field back; otherwise the item and its variant
        /// key are staged together.</summary>
        public static void SetPart(TypeDraft draft, string role, string itemId, string variantKey)
        {
            // With no role there is no field name to stage under, so nothing is written.
            if (draft == null || string.IsNullOrEmpty(role)) return;
            // A cleared item stages "" for the role; otherwise the field holds "item|variant",
            // e.g. "C12|215×900".
            draft.Stage("part_" + role,
                string.IsNullOrEmpty(itemId) ? "" : itemId + "|" + variantKey);
        }

        /// <summary>The draft as KerbType writes: a field the family umbrella
        /// holds its own writes to EVERY sibling the row is sold in (the same box on all of them —
        /// the skin); any other field is its own VID's (size.dat — a length is true of the family,
        /// a first-class check tests this). Distinct ordered.</summary>
        public static List<TypeWrite> Writes(TypeDraft draft, SiteCard card, string thisVid, IEnumerable<string> familyVids)
        {
            List<TypeWrite> writes = new List<TypeWrite>();
            if (draft == null) return writes;
            string[] family = card == null ? new string[0] : card.FamilyFields;
            // Blank and repeated family VIDs are dropped, keeping the first appearance of each.
            List<string> vids = (familyVids ?? new string[0]).Where(v => !string.IsNullOrEmpty(v))
                .Distinct(StringComparer.Ordinal).ToList();
            // This VID goes first when the family list lacks it, so a family field always reaches
            // the open type too.
            if (!string.IsNullOrEmpty(thisVid) && !vids.Contains(thisVid)) vids.Insert(0, thisVid);
            // Fields are written in ordinal name order, so the write list is the same from run to
            // run.
            foreach (string f in draft.Fields.OrderBy(x => x, StringComparer.Ordinal))
            {
                // A null draft value is written as "", the giving-back form.
                string value = draft.Draft(f) ?? "";
                if (Array.IndexOf(family, f) >= 0)
                {
                    // A family field is written once per sibling VID, e.g. two siblings give two
                    // writes for one field.
                    foreach (string vid in vids) writes.Add(new TypeWrite(vid, f, value));
                    continue;
                }
                // A non-family field needs a VID of its own; with none, it is not written.
                if (!string.IsNullOrEmpty(thisVid)) writes.Add(new TypeWrite(thisVid, f, value));
            }
            return writes;
        }

        /// <summary>The one-line list a card's own door foots from: ALL fields
        /// the draft holds — staged client boxes and part wears too — labelled by their cards.
        /// Empty when the draft holds nothing.</summary>
        public static string FootWords(TypeDraft draft, SiteCard card)
        {
            if (draft == null) return "";
            List<string> words = new List<string>();
            foreach (string f in draft.Fields)
            {
                // Two fields with the same card label are listed once, so the count is of labels,
                // not fields.
                string w = f == "type_name" ? "Name" : (card == null ? f : card.Label(f));
                if (!words.Contains(w)) words.Add(w);
            }
            if (words.Count == 0) return "";
            // For example, two labels give "2 changes not saved: Height · Name".
            return words.Count + (words.Count == 1 ? " change not saved: " : " changes not saved: ")
                   + string.Join(" · ", words.ToArray());
        }

        /// <summary>The card word a run's own variant shows its card by:
        /// the KeyWord column's word first (Kerb.drawing's door — "Gate"; "Planter"; an empty
        /// KeyWord is no instruction), else the line's kind's word: Wall, Fence, Channel. "" =
        /// the requested-but-empty kind — the runs door's job.</summary>
        public static string CardOf(string runSort, string keyWord)
        {
            string kw = (keyWord ?? "").Trim();
            // The KeyWord wins over the run's kind: a Wall run keyed "Gate" opens the Gate card.
            if (string.Equals(kw, "Gate", StringComparison.OrdinalIgnoreCase)) return "Gate";
            if (string.Equals(kw, PlanterCardWord, StringComparison.OrdinalIgnoreCase)) return PlanterCardWord;
            string s = (runSort ?? "").Trim();
            if (string.Equals(s, "Wall", StringComparison.OrdinalIgnoreCase)) return "Wall";
            if (string.Equals(s, "Fence", StringComparison.OrdinalIgnoreCase)) return "Fence";
            if (string.Equals(s, "Channel", StringComparison.OrdinalIgnoreCase)) return "Channel";
            // "" for any other kind; Coping is never returned here, though Of accepts it.
            return "";
        }

        /// <summary>"Is this item's member on the runs": the role's part is
        /// set and is the same item, and — when <paramref name="keys"/> is non-empty — its
        /// variant key is one of them.</summary>
        public static bool WearsPart(IDictionary<string, string> vals, string role, string itemId,
                                     IEnumerable<string> keys)
        {
            LandscapeSuite.Core.Kerbs.RunPart set = LandscapeSuite.Core.Kerbs.RunParts.PartOf(vals, role);
            // A part that is set but belongs to another item never matches; a null itemId is
            // compared as "".
            if (!set.Set || !string.Equals(set.ItemId, itemId ?? "", System.StringComparison.Ordinal)) return false;
            List<string> keyList = keys == null ? new List<string>() : keys.ToList();
            // No keys given means any variant of the item counts.
            if (keyList.Count == 0) return true;
            // A part with no variant key matches only when "" is one of the keys.
            return keyList.Contains(set.VariantKey ?? "");
        }

        /// <summary>The card's window title: "{Word} Card" — a second
        /// Landscape Suite window naming itself for what it edits.</summary>
        public static string TitleOf(string card) { return string.IsNullOrEmpty(card) ? "" : card + " Card"; }

        /// <summary>The card a run variant's own vals draw on: the Wall, Fence, Gate, Channel,
        /// Planter or Coping card (null for any word unheard of).</summary>
        public static SiteCard Of(string card, string variantKey, IDictionary<string, string> vals)
        {
            // Matching is ordinal and case-sensitive, unlike CardOf; pass CardOf's canonical
            // words.
            switch (card ?? "")
            {
                case "Wall": return WallCard.Of(variantKey, vals);
                case "Fence": return FenceCard.Of(variantKey, vals);
                case "Gate": return GateCard.Of(variantKey, vals);
                case "Channel": return ChannelCard.Of(variantKey, vals);
                case PlanterCardWord: return PlanterCard.Of(variantKey, vals);
                case "Coping": return CopingCard.Of(variantKey, vals);
                default: return null;
            }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
