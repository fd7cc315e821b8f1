using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// What decides what a card offers, and to whom.
    /// </summary>
    public static class CardLaw
    {
        public const string OwnReadNote = "Typed on the Project Card.";
        public const string OwnDoor = "Typed on the Project Card ›";
        public const string OwnAddWord = "＋ Add a Property";

        public static bool IsPriceField(string key)
        {
            // Price keys match after trimming and without regard to case, so " Unit_Price " is a
            // price field.
            return !string.IsNullOrEmpty(key) && PriceKeys.Contains(key.Trim());
        }

        /// <summary>A price field is offered only in the soft domain; every other field is always shown.</summary>
        public static bool CardShowsField(string domain, string key)
        {
            if (!IsPriceField(key)) return true;
            // The domain must be exactly "soft", in lower case; any other value hides price
            // fields.
            return domain == "soft";
        }

        /// <summary>The rate is never shown on the card.</summary>
        public static bool CardShowsRate(string domain)
        {
            return false;
        }

        /// <summary>Only a Project card's own column is editable.</summary>
        public static bool OwnEditable(Tier tier)
        {
            return tier == Tier.Project;
        }

        /// <summary>The Own column is never shown on a Library card, always on a Project card, and
        /// otherwise only when there are columns to show.</summary>
        public static bool OwnShown(Tier tier, int columns)
        {
            if (tier == Tier.Library) return false;
            if (tier == Tier.Project) return true;
            // For Third and Placed cards the Own column shows only when at least one column
            // exists.
            return columns > 0;
        }

        /// <summary>"7 of 9", or "none yet" when there are no columns.</summary>
        public static string OwnCount(int filled, int columns)
        {
            // A zero or negative column count never prints "0 of 0".
            if (columns <= 0) return "none yet";
            return filled.ToString() + " of " + columns.ToString();
        }

        /// <summary>Off for every variant.</summary>
        public static bool PlantHasDrawingRow(Tier tier)
        {
            return false;
        }

        /// <summary>Plant's footnote: the values filled on a Library card, the project's own values (or
        /// where it was opened from) on a Placed or Third card, and the placement count otherwise.</summary>
        public static string PlantFoot(Tier tier, int filled, int total, int onProject, int amber)
        {
            // The plural ending is dropped only for exactly one, giving "1 value" but "2 values".
            string drift = amber > 0 ? amber + " value" + (amber == 1 ? "" : "s") + " this project's (amber)" : "";
            switch (tier)
            {
                case Tier.Library: return filled.ToString() + " of " + total.ToString() + " values";
                // Placed and Third cards fall back to "Opened from the drawing" only when no amber
                // values are present.
                case Tier.Placed: case Tier.Third: return drift.Length > 0 ? drift : "Opened from the drawing";
                default: return onProject.ToString() + " placed on the project" + (drift.Length > 0 ? " · " + drift : "");
            }
        }

        /// <summary>Only a Placed master reads "On the project"; every other tier reads "In this project".</summary>
        public static string PlantProjectLabel(Tier tier)
        {
            return tier == Tier.Placed ? "On the project" : "In this project";
        }

        /// <summary>A hard master's empty draw-ready side opens the hatch picker, every other one the
        /// symbol picker.</summary>
        public static string NothingToDrawOpens(string domain)
        {
            return domain == "hard" ? "hatch picker" : "symbol picker";
        }

        /// <summary>The confirm sentence for the same two doors, worded per domain. The caller owns any
        /// prefix and newline, so the sentence stays one line of text.</summary>
        public static string NothingToDrawAsk(string domain, string what)
        {
            // An empty name falls back to "It"; the sentence holds no newline, as the caller
            // relies on.
            return domain == "hard"
                ? (string.IsNullOrEmpty(what) ? "It" : what) + " has no plan hatch yet. Pick its Background Hatch."
                : (string.IsNullOrEmpty(what) ? "It" : what) + " has no symbol yet. Pick one to draw it with.";
        }

        /// <summary>Placement is never offered on a card.</summary>
        public static bool CardPlaces(Tier tier)
        {
            return false;
        }

        private static readonly HashSet<string> PriceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "unit_price", "price", "rate", "unit_rate"
        };

        /// <summary>The drawing rows a variant offers.</summary>
        public static readonly string[] VariantDrawsRows = new string[] { "Background Hatch", "Overlay Hatch", "Section" };

        /// <summary>The preview views a variant offers.</summary>
        public static readonly string[] VariantPreviewViews = new string[] { "Photo", "Hatch" };

        public enum Tier { Library, Project, Third, Placed }
    }
}
