using System;
using System.Globalization;

namespace LandscapeSuite.Core
{
    /// <summary>One name, one place, for what Select What Is On It is
    /// called and what it may refuse — the reason a press is refused
    /// is here where it is testable.</summary>
    public static class LayerSelectWords
    {
        /// <summary>The command's name.</summary>
        public const string Name = "Select What Is On It";

        /// <summary>Said where an undo is in step, so the command waits.</summary>
        public const string AfterUndo =
            Name + " waits: an undo is in step (REDO would be lost). Try again after your next command.";

        /// <summary>
        /// The tip and the command's messages share the word "light" for the selection highlight;
        /// keep them matching when editing either.
        /// </summary>
        public const string Tip = "Select every object on this layer in the "
            + "space you are in, lit as a Show (Esc clears the light). Nothing is changed.";

        /// <summary>Whether two layer names are the same, ignoring case
        /// and spaces at the ends.</summary>
        public static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Why the layer's things will not be selected — null
        /// where selectable.</summary>
        public static string Why(bool xref, bool empty, bool frozen, bool off)
        {
            // The checks run in this order so only the first reason shown applies: an xref layer
            // is refused before it is tested as empty, frozen or off.
            if (xref) return "an xref's layer: its things live inside the xref";
            if (empty) return "nothing is on it";
            if (frozen) return "it is frozen: Show the Hidden Ones (or thaw it) first";
            if (off) return "it is turned off: Show the Hidden Ones (or turn it on) first";
            return null;
        }

        /// <summary>What the command says it did: the count here, the
        /// count elsewhere, named in words the user already reads.</summary>
        public static string Said(int here, int elsewhere,
            string layer, string space)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            string lay = (layer ?? "").Trim();
            string sp = string.IsNullOrWhiteSpace(space) ? "Model" : space.Trim();
            // A count of zero or below in other spaces adds nothing.
            string further = elsewhere <= 0 ? ""
                : " · " + elsewhere.ToString(c) + " more in other spaces (open one to select them there)";
            // When nothing is here, the elsewhere count is folded into the main sentence instead
            // of the trailing clause.
            if (here <= 0)
                return "Nothing on " + lay + " in " + sp
                    + (elsewhere > 0
                        ? " · " + elsewhere.ToString(c) + " in other spaces: open one to select them there."
                        : ".");
            // Example: (3, 2, "LS-L-STRIP", null) reads "3 things on LS-L-STRIP selected in Model
            // · 2 more in other spaces (open one to select them there). Esc clears the light;
            // nothing was changed."
            return here.ToString(c) + (here == 1 ? " thing" : " things")
                + " on " + lay + " selected in " + sp + further + ". Esc clears the light; nothing was changed.";
        }
    }
}
