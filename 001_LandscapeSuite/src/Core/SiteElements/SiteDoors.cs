using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>The site-element door truths (Build 19.3.D 4 DOORS), pure: which door Variant Card
    /// opens, the ＋ New Type door's honest names, the staged type's start key, and the words
    /// each door speaks. One truth the dispatcher's menus, the doors and the board-line wires
    /// all share.</summary>
    public static class SiteDoors
    {
        /// <summary>The Name row's field and label, the library door's nouns, its search hint
        /// and its all-heads word.</summary>
        public const string NameField = "type_name";
        public const string NameLabel = "Name";
        public const string Noun = "types";
        public const string Noun1 = "type";
        public const string SearchHint = "Search — name, shelf, built of, finish, colour…";
        public const string AllWords = "All Site Elements";

        /// <summary>The site's library heads, as the libraries list them.</summary>
        public static string[] Heads { get { return Libraries.Heads("site"); } }

        /// <summary>The door a Variant Card click opens.</summary>
        public enum Door { VariantCard, SiteCard, NewSiteType, NoCardYet }

        /// <summary>Which door Variant Card opens (19.4.4.1): a free-shape item → the runs door
        /// (<see cref="Door.VariantCard"/>); a staged site type → the drafting desk
        /// (<see cref="Door.NewSiteType"/>, its card named by the head — a homeless head waits);
        /// a run variant → its own card (<see cref="Door.SiteCard"/>, <see cref="Door.NoCardYet"/>
        /// when it has no card word).</summary>
        public static Door For(bool siteItem, bool makeNew, string cardOfVariant, string head)
        {
            if (!siteItem) return Door.VariantCard;
            // A new type needs a card from its head; a head with no card waits rather than opening
            // an empty desk.
            if (makeNew) return string.IsNullOrEmpty(CardOfHead(head)) ? Door.NoCardYet : Door.NewSiteType;
            // An existing run variant opens on its own card word; the head is not consulted.
            return string.IsNullOrEmpty(cardOfVariant) ? Door.NoCardYet : Door.SiteCard;
        }

        /// <summary>The head's card word (the board's own words — CardOf's twin by the family's
        /// name): Walls → Wall, Fences and Gates → Fence, Channels → Channel, Planters → Planter;
        /// "" for an unknown head (the caller's honest no).</summary>
        public static string CardOfHead(string head)
        {
            switch ((head ?? "").Trim())
            {
                case "Walls": return "Wall";
                // Fences and gates share one head, and both new types are drafted on the Fence
                // card.
                case "Fences and Gates": return "Fence";
                case "Channels": return "Channel";
                case "Planters": return "Planter";
                default: return "";
            }
        }

        /// <summary>The THING a head is about for the commands' lines (19.5.B place 8): a Walls
        /// property IS a wall, any child of Fences and Gates is a fence, Channels → channel,
        /// Planters → planter; "" for an unknown head.</summary>
        public static string ThingOfHead(string head)
        {
            // Same answer as CardOfHead for every head, Planters included.
            if ((head ?? "").Trim() == "Planters") return "Planter";
            return CardOfHead(head);
        }

        /// <summary>The ＋ New Type door's own honest NAME (19.5.B place 8): "＋ New Wall Type" ·
        /// "＋ New Fence Type" · "＋ New Channel Type" · "＋ New Planter Type"; "＋ New Type" for
        /// an unknown head.</summary>
        public static string NewTypeAct(string head)
        {
            string thing = ThingOfHead(head);
            // An unknown head drops the noun: "＋ New Type".
            return "＋ New " + (thing.Length > 0 ? thing + " " : "") + "Type";
        }

        /// <summary>The ＋ New Type door's own honest TIP (19.5.B place 19.7): names the card by
        /// its title; the unknown head gets the old honest no.</summary>
        public static string NewTypeTip(string head, string itemName)
        {
            string card = CardOfHead(head);
            if (card.Length == 0)
                return NoCardYetLine(itemName);
            return "A new type of " + (itemName ?? "this item")
                   + " on its " + SiteCards.TitleOf(card)
                   + ": made at its start values; Save keeps it, Cancel takes it back.";
        }

        /// <summary>The library door's plural (19.5.B place 15): "5 types" / "1 type".</summary>
        public static string TypesCount(int n) { return n.ToString(Inv) + (n == 1 ? " type" : " types"); }

        /// <summary>The door's foot (19.5.B place 5): '3 types · pick one' · '1 type · pick one'
        /// · 'none yet'.</summary>
        public static string CountLine(int n)
        {
            // Zero gives "none yet" instead of "0 types · pick one".
            return n == 0 ? "none yet" : TypesCount(n) + " · pick one";
        }

        /// <summary>The honest no for a door that has no card to open (19.4.C): nothing was made.</summary>
        public static string NoCardYetLine(string itemName)
        {
            return "A planter's card is not built yet (Site Elements ▸ Planters waits for its own card):"
                + " nothing was made for " + (itemName ?? "this item") + ".";
        }

        /// <summary>The New Type door's COMMIT clause (19.5.B place 8): the Save-keeps echo
        /// names the card's own word.</summary>
        public static string NewTypeLine(string card)
        {
            return "A new " + (card ?? "").ToLowerInvariant() + " type: Save keeps it; Cancel takes it back.";
        }

        /// <summary>The closed door's foot line (19.5.A): the Cancel clause, card-honest.</summary>
        public static string TakenBackLine(string card, string itemName)
        {
            return "The new " + (card ?? "").ToLowerInvariant()
                   + " type of " + (itemName ?? "the item") + " was not saved: it is taken back.";
        }

        /// <summary>The drafting desk's own honest reply (19.5.B place 7.6): say what happened
        /// plainly — "Added · a new wall type of Girder — its Wall Card is open. It takes its
        /// schedule code the first time it is drawn."</summary>
        public static string MadeLine(string card, string itemName)
        {
            return "Added · a new " + (card ?? "").ToLowerInvariant() + " type of " + (itemName ?? "the item")
                   + " — its " + SiteCards.TitleOf(card) + " is open. It takes its schedule code"
                   + " the first time it is drawn.";
        }

        /// <summary>The start size pair a new type of each card is keyed by; none for an
        /// unknown card.</summary>
        private static double[] StartSize(string card)
        {
            switch (card ?? "")
            {
                // Each pair is (first, second) of the size key; only the second number steps when
                // keys clash.
                case "Wall": return new[] { 215d, 900d }; // the wall gob
                case "Fence": return new[] { 80d, 1800d }; // the fence gob
                case "Channel": return new[] { 150d, 150d }; // the channel gob
                case "Planter": return new[] { 3000d, 1500d }; // the planter gob
                default: return new double[0]; // an unknown card: no honest start
            }
        }

        /// <summary>A free size key for a new type on the head's card: the card's start size,
        /// its second number stepped by 100 mm until a key not taken is found; null for an
        /// unknown head or when none is free.</summary>
        public static string StartKey(string head, IEnumerable<string> taken)
        {
            string card = CardOfHead(head); // the door truth's own word: the projection
            if (card.Length == 0) return null; // an unknown head: no honest start
            double[] sz = StartSize(card);
            HashSet<string> have = new HashSet<string>(taken ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // At most 200 tries, so the second number reaches start + 19 900 mm; after that, null.
            for (int k = 0; k < 200; k++) // a two-hundred-variant family is its own wall
            {
                // For example a Wall tries 215×900, then 215×1000, 215×1100 until the key is free.
                string key = CountEngine.VariantKeyOf(sz[0].ToString("0", Inv) + "×" + (sz[1] + 100 * k).ToString("0", Inv),
                                                      card, "", "", "");
                // Taken keys are compared ordinally, so they must be in the form
                // CountEngine.VariantKeyOf builds.
                if (!have.Contains(key)) return key;
            }
            return null;
        }

        /// <summary>Variant Card's dispatch for a CHANGE of this type (19.4.4.1 — mirrors
        /// <see cref="For"/>): a site type with a card word → the card; a site type without one
        /// → <see cref="Door.NoCardYet"/> (nothing changes); anything else → the runs door.</summary>
        public static Door ForChange(bool siteItem, string cardOfVariant, string head)
        {
            if (!siteItem) return Door.VariantCard;
            // Unlike For, no head is consulted: a change never makes a type, so only the variant's
            // card word counts.
            return string.IsNullOrEmpty(cardOfVariant) ? Door.NoCardYet : Door.SiteCard;
        }

        /// <summary>Health's Edit Variant's own line (18.8.C): those edits arrive with field ""
        /// (the resolver's meta door), where a FIELD name proves a stated gesture (Rename...,
        /// the ＋ door's New Type).</summary>
        public static bool IsHealthEdit(string changeFact)
        {
            // Only an empty string marks a Health edit; null is not one.
            return changeFact != null && changeFact.Length == 0;
        }

        /// <summary>The Name row's and Rename's truth (19.5.B place 9): an own (staged, typed)
        /// name stands alone; else the type's name with the item's leading word stripped off.</summary>
        public static string NameOf(string itemName, string ownName, string variantKey)
        {
            string own = (ownName ?? "").Trim();
            // A typed own name wins outright; whitespace alone counts as no name.
            if (own.Length > 0) return own;
            return GateDoor.StripName(itemName, variantKey);
        }

        /// <summary>A site type's change line (19.5.A naming pass): a Health edit and a stated
        /// Rename… each name the card and explain that the size key is not renamed there —
        /// its numbers live on the card — each with its own tail.</summary>
        public static string ChangeLine(string changeFact, string card)
        {
            string df = (card ?? "").ToLowerInvariant();
            string twin = "a " + df + " type's size key is not renamed on its " + SiteCards.TitleOf(card)
                          + " (its numbers live on the card)";
            return IsHealthEdit(changeFact)
                ? "Health's Edit Variant opened the " + SiteCards.TitleOf(card) + ": " + twin
                  + ". Give it its own name on the Name row, or change its numbers here; Save keeps them."
                : "Rename… on the " + SiteCards.TitleOf(card) + ": " + twin
                  + ", so the rename changes the name the type is shown by."
                  + " Type it on the Name row; Save keeps it.";
        }

        /// <summary>The Name row's inner tip (19.4.4.2): what an empty box means, its own words.</summary>
        public static string NameTip(string itemName)
        {
            return "The name this type is shown by. Empty: " + (itemName ?? "the item's name")
                   + ". Its size key, code, runs and tags stay as they are.";
        }

        /// <summary>Whether a staged field was COPIED by Like This: every field
        /// but the name and the library origin — Like This writes a fresh own name, and the
        /// origin is truthfully not the copy's own.</summary>
        public static bool CopiedByLikeThis(string field)
        {
            // A null field is compared as "" and so counts as copied.
            return !string.Equals(field ?? "", NameField, StringComparison.Ordinal)
                && !string.Equals(field ?? "", "from_library", StringComparison.Ordinal);
        }

        /// <summary>The library door's button face (19.5.C): the head's thing, or "Site Element"
        /// for an unknown head.</summary>
        public static string LibraryAct(string head)
        {
            string thing = ThingOfHead(head);
            return "＋ " + (thing.Length > 0 ? thing : "Site Element") + "…";
        }

        /// <summary>The library button's tip (19.5.C): where an addition goes, and how it
        /// reaches a project.</summary>
        public static string LibraryActTip(string head)
        {
            // An unknown head gives an empty noun here, unlike LibraryAct, which falls back to
            // "Site Element".
            return "A new " + ThingOfHead(head).ToLowerInvariant() + " enters the library on " + head
                   + ", on its library card: nothing is written before Save and no project is involved."
                   + " To use it on a project: Add to the Project here, or Project Items ▸ From the Library….";
        }

        /// <summary>The library book's foot (19.5.C): items · shelves · on this project.</summary>
        public static string FootCounts(int items, int shelves, int onJob)
        {
            // Each count is pluralised on its own, e.g. "1 item · 3 shelves · 0 on this project".
            return items.ToString(Inv) + (items == 1 ? " item" : " items") + " · "
                   + shelves.ToString(Inv) + (shelves == 1 ? " shelf" : " shelves") + " · "
                   + onJob.ToString(Inv) + " on this project";
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
