/*
 * Supplies the fixed wording and small mapping rules behind a bubble window: group and role
 * labels, guide-panel texts, and the status, size and refusal sentences. The caller holds a
 * bubble's four mappings (code, quantity, easting, northing) as tag strings. RoleOf reads which
 * slot a tag sits in, and Assign rewrites the slots so that tag ends up in at most one. GroupOf
 * sorts a bubble into one of the four group indexes declared at the foot of the class, which
 * follow the order of Groups. PrintSize scales a shape's extents to millimetres for SizeLine.
 */
using System;
using System.Globalization;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.CalloutLibrary;

namespace LandscapeSuite.UI
{
    // A bubble window's own words.
    internal static class BubbleLook
    {
        /// <summary>
        /// Invariant culture makes sizes print with a dot as the decimal separator whatever the
        /// machine's locale is.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Indexed by the Group constants at the foot of the class (0 code and quantity, 1 code
        /// only, 2 coordinates, 3 needs mapping), so reordering one without the other mislabels the
        /// groups.
        /// </summary>
        public static readonly string[] Groups = { "Code + Quantity", "Code Only", "Easting · Northing", "Needs Mapping" };
        /// <summary>
        /// These spellings are the values RoleOf returns and Assign compares against, so they must
        /// match exactly, "None" included.
        /// </summary>
        public static readonly string[] Roles = { "CODE", "QTY", "Easting", "Northing", "None" };
        /// <summary>
        /// Each key is answered by Words; bb-pic has no case of its own and falls to the default
        /// picture text.
        /// </summary>
        public static readonly string[] GuideKeys = {
            "bb-pic", "bb-find", "bb-suite", "bb-file", "bb-drawing", "bb-wall",
            "bb-switch", "bb-attr", "bb-worn", "bb-name", "bb-filepath", "bb-remove",
            "bb-size", "bb-close" };

        public const string NeedsAct = "map its CODE";
        public const string PicWords = "Click an attribute in the picture, then what it carries; the chips under it say the same and work the same.";

        // The group a bubble sits in: CODE+QTY, CODE alone, coordinates, or still unmapped.
        public static int GroupOf(bool hasCode, bool hasQty, bool isCoord)
        {
            // isCoord is checked before hasCode, so a coordinate bubble groups as coordinates even
            // when it also has a code, and a bubble with neither lands in Needs Mapping.
            if (isCoord) return GroupCoord;
            if (!hasCode) return GroupNeeds;
            // For example, hasCode true and hasQty false gives GroupCodeOnly, which is 1.
            return hasQty ? GroupCodeQty : GroupCodeOnly;
        }

        static bool Eq(string a, string b)
        {
            // A null on either side never matches, so an unmapped slot cannot claim a tag; case is
            // ignored, so "code" matches "CODE".
            return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // What one attribute of a bubble is mapped as. None when the tag is in no map.
        public static string RoleOf(string tag, string code, string qty, string east, string north)
        {
            // Slots are checked in the order CODE, QTY, Easting, Northing, so if one tag sat in
            // two slots the first of these wins.
            if (Eq(code, tag)) return "CODE";
            if (Eq(qty, tag)) return "QTY";
            if (Eq(east, tag)) return "Easting";
            if (Eq(north, tag)) return "Northing";
            return "None";
        }

        // Sets a tag's role: clears it wherever it is, then writes what the role says it is.
        public static void Assign(string tag, string role, ref string code, ref string qty, ref string east, ref string north)
        {
            // A null or empty tag changes nothing, so it can never wipe a slot.
            if (string.IsNullOrEmpty(tag)) return;
            // Clearing every slot that holds the tag first keeps one attribute to one role: tag
            // "T1" in qty assigned "CODE" leaves qty null and code "T1", and whatever tag code
            // held before simply loses its role.
            if (Eq(code, tag)) code = null;
            if (Eq(qty, tag)) qty = null;
            if (Eq(east, tag)) east = null;
            if (Eq(north, tag)) north = null;
            // Any role outside the four, "None" included, leaves the tag cleared everywhere and so
            // unmapped.
            if (role == "CODE") code = tag;
            else if (role == "QTY") qty = tag;
            else if (role == "Easting") east = tag;
            else if (role == "Northing") north = tag;
        }

        public static string Chip(string tag, string role)
        {
            // For example, Chip("T1", "QTY") gives "T1 → QTY", while "None" is shown in lower
            // case.
            return tag + " → " + (role == "None" ? "none" : role);
        }

        public static string SwitchNote(string tag)
        {
            return tag + " carries: one attribute, one role";
        }

        public static string StateLine(bool hasCode, bool hasQty)
        {
            // The quantity only matters once a code is mapped; without a code, hasQty is ignored.
            if (hasCode) return "Ready · shows a code" + (hasQty ? " and a quantity" : "; no QTY, so its tags print the code alone");
            return "Nothing mapped: tags from this block would print no code";
        }

        // The printed size in millimetres, or null when there is no shape.
        public static double[] PrintSize(BubbleShape sh, double textMm)
        {
            // Both a shape and its Any flag are needed; otherwise the result is null, which
            // SizeLine passes on.
            if (sh == null || !sh.Any) return null;
            // One factor from TagLook turns the shape's extents into millimetres at this text
            // height, so extents of 20 by 10 with k 0.5 give 10 by 5 mm.
            double k = TagLook.BubbleScale(sh, textMm);
            // The array holds the width first, then the height.
            return new[] { (sh.MaxX - sh.MinX) * k, (sh.MaxY - sh.MinY) * k };
        }

        // The bubble's width and height in millimetres on the page at this text size, with the
        // same length shown in the paper's unit, or null with nothing to show.
        public static string SizeLine(BubbleShape sh, double textMm, InkPaper paper)
        {
            double[] mm = PrintSize(sh, textMm);
            if (mm == null) return null;
            // A missing paper falls back to a new InkPaper, so the second half of the line still
            // prints.
            if (paper == null) paper = new InkPaper();
            // Millimetres show one decimal, as in "prints 10.0 × 5.0 mm", followed by the same
            // lengths through the paper's Num, Unit and Scale.
            return "prints " + mm[0].ToString("0.0", Inv) + " × " + mm[1].ToString("0.0", Inv)
                + " mm with " + TagLook.Trim0(textMm) + " mm text · "
                + paper.Num(mm[0]) + " × " + paper.Num(mm[1]) + " " + paper.Unit + " at " + paper.Scale;
        }

        public static string WidthWords(double widthMm)
        {
            return widthMm.ToString("0.0", Inv) + " mm on paper";
        }

        public static string RemoveAsk(string name, bool inUse)
        {
            // The clause about the bubble being worn appears only when inUse is true.
            return "Remove " + name + " and its DWG? " + (inUse ? "It is worn: what wears it falls back to the Default. " : "")
                + "Tags already drawn stay.";
        }

        // Why a rename was refused, in the window's own plain words.
        public static string RenameRefusal(string why, string name, string want)
        {
            // "empty" and "taken" get their own sentences; any other reason is quoted as given.
            if (why == "empty") return "A bubble needs a name, so it stays " + name + ".";
            if (why == "taken") return "“" + want + "” is another bubble’s name, so this one stays " + name + ".";
            // A null reason becomes empty, and trailing dots are trimmed so the added ". It stays"
            // does not double the full stop.
            return "It was not renamed: " + (why ?? "").TrimEnd('.') + ". It stays " + name + ".";
        }

        // The words behind each line of the guide panel.
        public static string Words(string key)
        {
            switch (key)
            {
                case "bb-find": return "Find: type part of a bubble’s name; the wall keeps its groups.";
                case "bb-suite": return "＋ The Suite's Bubbles… adds the suite's ready bubbles, ticked as you like: drawn to the Ink Law, CODE and QTY mapped, white.";
                case "bb-file": return "＋ From a File… brings in DWG or DXF files; each lands in its group, picked, its attributes ready to map.";
                case "bb-drawing": return "＋ From the Drawing steps this window aside while you pick block references, then comes back on the bubble brought in.";
                case "bb-wall": return "The bubbles, grouped by what each can show; each says who wears it. An amber one needs its CODE mapped: click it.";
                case "bb-switch": return "What the clicked attribute carries: CODE, QTY, Easting or Northing, one role each; None clears it. Kept at once.";
                case "bb-attr": return "The same mappings as chips: click one to pick that attribute, then its role. One CODE and one QTY at most.";
                case "bb-worn": return "Who wears it in this project. Read only: a kind’s bubble is picked in Tag Settings ▸ Item Tags ▸ Bubble.";
                case "bb-name": return "Name: the bubble’s and its DWG’s. Type a new one, then Enter or Rename; an empty or taken name is refused.";
                // bb-remove and bb-filepath share one text.
                case "bb-remove":
                case "bb-filepath": return "Remove takes the bubble and its DWG out of the library, after it asks here. Tags already drawn stay.";
                case "bb-size": return "How big it prints: its width on paper, a 10 mm bar at the same scale, the print line at this drawing’s scale.";
                case "bb-close": return "Close goes back to Tag Settings. Every mapping and name is already kept; nothing waits for Close.";
                // Any other key, bb-pic among them, gets the picture text.
                default: return PicWords;
            }
        }

        /// <summary>
        /// These values index Groups and are what GroupOf returns.
        /// </summary>
        public const int GroupCodeQty = 0, GroupCodeOnly = 1, GroupCoord = 2, GroupNeeds = 3;
    }
}
