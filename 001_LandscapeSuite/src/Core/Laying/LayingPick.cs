using System;
using System.Linq;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// Pure: the wording of a pick from the project items, by what the pick is for. The pick
    /// for <see cref="TheArea"/> sets what the run lays; any other pick is named by what it is
    /// for, "the Band" when nothing is given.
    /// </summary>
    public static class LayingPick
    {
        /// <summary>
        /// The pick setting what the run LAYS. Prompt, answer and foot all follow it.
        /// </summary>
        public const string TheArea = "the Area";

        /// <summary>
        /// No purpose given means the pick is for the band.
        /// </summary>
        private static string For(string forWhat)
        {
            return string.IsNullOrWhiteSpace(forWhat) ? "the Band" : forWhat.Trim();
        }

        private static bool What(string forWhat)
        {
            // Matching the area ignores case, so "the area" also sets what the run lays.
            return string.Equals(For(forWhat), TheArea, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The preview line's title while picking, by what the pick will be for.</summary>
        public static string Title(string forWhat)
        {
            if (What(forWhat)) return "Project Items · Pick What Lays";
            return "Project Items · Pick " + For(forWhat);
        }

        /// <summary>The line's pick button, by what the pick will be for.</summary>
        public static string Button(string forWhat)
        {
            if (What(forWhat)) return "Lay With This";
            return "Use as " + For(forWhat);
        }

        /// <summary>
        /// The line's promise while picking, by what the pick will be for: for the area a
        /// paving and its variant, else a plant or a paving for what the pick is for.
        /// </summary>
        public static string Line(string forWhat, string drawing, string keeps, bool plant)
        {
            string at = string.IsNullOrWhiteSpace(drawing) ? "" : " on " + drawing.Trim();
            if (What(forWhat))
                return "Picking what this run lays: click a paving and its variant, then Lay With This. The new area and every area in this run take it. Cancel keeps "
                       + (string.IsNullOrWhiteSpace(keeps) ? "what it lays now" : keeps.Trim()) + ".";
            string what = For(forWhat);
            // "the Edge Band" becomes "the edge band"; a name without "the " is used as given.
            string is_ = what.StartsWith("the ", StringComparison.OrdinalIgnoreCase)
                ? "the " + what.Substring(4).ToLowerInvariant() : what;
            return "Picking " + is_ + " for the run" + at + ": click "
                   + (plant ? "a plant (and its size)" : "a paving and its variant")
                   + ", then " + Button(forWhat) + ". Cancel leaves "
                   + (string.Equals(what, "the Band", StringComparison.OrdinalIgnoreCase) ? "the band" : "it") + " as it is.";
        }

        /// <summary>The footer, naming what the pick is for.</summary>
        public static string Foot(string picked, string forWhat, string drawing)
        {
            string w = string.IsNullOrWhiteSpace(picked) ? "Nothing" : picked.Trim();
            if (What(forWhat)) return w + " picked · for the run"
                                      + (string.IsNullOrWhiteSpace(drawing) ? "" : " on " + drawing.Trim());
            string what = For(forWhat);
            return w + " picked · for " + (what.StartsWith("the ", StringComparison.OrdinalIgnoreCase)
                ? "the " + what.Substring(4).ToLowerInvariant() : what);
        }

        /// <summary>"the Area" → "the area" (the replies' noun).</summary>
        private static string Lower(string forWhat)
        {
            string what = For(forWhat);
            return what.StartsWith("the ", StringComparison.OrdinalIgnoreCase)
                ? "the " + what.Substring(4).ToLowerInvariant() : what;
        }

        /// <summary>Your first pick arrived but the run is waiting on something else: only the item counts.</summary>
        public static string PickFirst(string forWhat, bool plant)
        {
            if (What(forWhat)) return "Pick a paving and one of its variants first";
            return plant ? "Pick a plant for " + Lower(forWhat) + " first"
                         : "Pick a variant for " + Lower(forWhat) + " first";
        }

        /// <summary>
        /// The pick just taken is already what it is for: that is no pick.
        /// </summary>
        public static string AlreadyIt(string picked, string forWhat)
        {
            return (string.IsNullOrWhiteSpace(picked) ? "That" : picked.Trim())
                   + " is " + Lower(forWhat) + " now: pick another variant, or Cancel";
        }

        /// <summary>
        /// Whether the item chosen at the command line is taken as the pick: only of the right
        /// kind, and, while the run waits on an open item, only when item or variant differ from it.
        /// </summary>
        public static bool UseLive(bool kindOk, bool waits, string item, string vk, string openItem, string openVk)
        {
            if (!kindOk) return false;
            // With no open item there is nothing to repeat, so a right-kind pick always counts.
            if (!waits || string.IsNullOrEmpty(openItem)) return true;
            // The same item and variant as the open one is no change; null variants are compared
            // as empty.
            return !string.Equals(item ?? "", openItem, StringComparison.Ordinal)
                   || !string.Equals(vk ?? "", openVk ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// The pick names a variant this run's band list cannot carry, with the reason when given.
        /// </summary>
        public static string NotOnBandList(string code, string reason)
        {
            return (string.IsNullOrWhiteSpace(code) ? "That variant" : code.Trim())
                   + " is not on this run's band list"
                   + (string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason.Trim());
        }

        /// <summary>
        /// The pick names a variant with nothing to size off: a band needs one.
        /// </summary>
        public static string NoSize(string name, string code)
        {
            return (string.IsNullOrWhiteSpace(name) ? "That item" : name.Trim())
                   + (string.IsNullOrWhiteSpace(code) ? "" : " " + code.Trim()) + " has no size: a band needs a variant with a size";
        }
    }
}
