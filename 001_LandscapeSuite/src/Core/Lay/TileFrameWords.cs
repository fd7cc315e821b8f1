using System;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// The TILE-FRAME BREED spoken once, here, and beside every other set this project
    /// has. It is the shape TieGateWords is for the packet gate: the DOOR's word, the
    /// ROW's words and the purge DIALOG's words are each spoken HERE and nowhere else, so
    /// the three devices that share a door can never drift apart, and so the words can be
    /// pinned word for word by tests that build on every machine, without a drawing.
    ///
    /// THE FINDING this breed answers.
    /// A layout tile drawn in
    /// MODEL SPACE left a rectangle where the tile stood and what had been drawn inside it
    /// beside it: the suite kept that geography, the scene it owns, but never the tile's
    /// own name, shape or settings, so a tile had no life of its own and every breaks set,
    /// a grid's edge made out of pieces of it, could only be rebuilt from the person's
    /// head. The guide's test: "does a tile still know what it is after a tile was drawn in
    /// model space and left beside your drawing?" NOW, for a marked frame, it does -- and a
    /// drawing full of those frames says what they hold, and offers to take them into the
    /// tile they sit beside.
    ///
    /// THE RULE this breed serves: only what the suite MARKED is counted. A frame is a
    /// LWPOLYLINE whose extended data carries the producer word "tileframes"; its marked
    /// rectangle, shading and label are counted, its open brackets never are, and lines the
    /// person drew inside it are something THEY drew, so they are offered over, never
    /// removed without their hand. The scan and the act are the HOST's, through
    /// TileFrames; this file holds only the words and the words' shapes, so it compiles
    /// beside every live class and borrows none of their room (Borrow Nothing).
    /// </summary>
    public static class TileFrameWords
    {
        /// <summary>The producer word a frame is filed under, written beside each of its parts ("detector" is taken).</summary>
        public const string Producer = "tileframes";

        /// <summary>The extended-data "what layer does this belong to" value: the shape of the device line, and the band's heading tells the three apart (BandKind).</summary>
        public const string Key = "tframe:old";

        /// <summary>The door a button sends its act through: "tframe:<act>[:arg]".</summary>
        public const string DoorPrefix = "tframe:";

        public const string Subject = "Old Tile Frames";

        /// <summary>The one act that fits silent: it only STANDS the tidy's dialog's default (App.Initialize's rule).</summary>
        public const string TidyDoor = "tframe:tidy";

        /// <summary>What a frame is, for the tooltip: the dialog says the longer version.</summary>
        public const string Tip = "Only the frames the suite drew (its marked rectangle, "
            + "shading and label) are counted. Lines left by an earlier Save are yours to "
            + "erase: they carry no mark, so the suite never guesses at them.";

        public const string TakeAct = "Take Them Into the Tile";   // the form's one NEW word: a set this project has never held (Form rung).
        public const string TidyAct = "Tidy Them";
        public const string FramesOnlyAct = "Erase the Frames Only";
        public const string LeaveAct = "Leave Them";

        /// <summary>The door that SHOWS one frame (and takes its tile): a comma list of the drawing's handles (read in place; "Materialise:" is only the breed's own label for it).</summary>
        public static string ShowDoor(string handles) => "tframe:show:" + handles;

        /// <summary>The house-style row: the breed's place plainly, and how many are there.</summary>
        public static string Row(int n) =>
            "Old Tile Frames · " + n.ToString(Inv) + " in this drawing";

        /// <summary>What one row STANDS FOR, said plain: how many, and what they mean in pounds and pence.</summary>
        public static string What(int n, int holding)
        {
            // Singular and plural are worded apart for one frame.
            string meant = n == 1
                ? "a frame left beside your drawing when tiles were drawn in model space"
                : n.ToString(Inv) + " frames left beside your drawing when tiles were drawn in model space";
            string said = holding > 0
                ? " · " + holding.ToString(Inv) + (holding == 1 ? " still holds lines you drew" : " still hold lines you drew")
                : "";
            return meant + said
                + ". The tile is now kept in the project file: Tidy Them takes the frames away (asks first, one Ctrl+Z).";
        }

        /// <summary>One sentence per frame, for the dialog's list: "Framed tile 2.4 by 1.8 · holds 1 thing". Nth in the document text, here and in every breed.</summary>
        public static string Line(string name, double w, double h, int inside)
        {
            string nm = string.IsNullOrWhiteSpace(name) ? "a tile" : name.Trim();
            string how = inside <= 0 ? "empty" : "holds " + inside.ToString(Inv) + (inside == 1 ? " thing" : " things");
            return nm + " " + N(w) + " × " + N(h) + " · " + how;
        }

        /// <summary>Which offer set stands for a drawing: frames WITH something inside are taking work; empty ones are tidying.</summary>
        public static string Offer(int holding, int holdingKnown) =>
            holding > 0 && holdingKnown > 0 ? "take" : "tidy";

        public static bool ReadDoor(string door, out string act, out string arg)
        {
            act = null; arg = null;
            if (string.IsNullOrEmpty(door) || !door.StartsWith(DoorPrefix, StringComparison.Ordinal)) return false;
            string rest = door.Substring(DoorPrefix.Length);
            // Only the first ':' after the prefix splits, so the argument may itself hold colons;
            // "tframe:show:a:b" gives act "show" and arg "a:b".
            int cut = rest.IndexOf(':');
            act = cut < 0 ? rest : rest.Substring(0, cut);
            arg = cut < 0 ? null : rest.Substring(cut + 1);
            // An empty act, as in "tframe:", is refused even though the prefix matched.
            return act.Length > 0;
        }

        /// <summary>
        /// Rounds to one decimal, culture-free, with no trailing ".0".
        /// </summary>
        private static string N(double v) => Math.Round(v, 1).ToString("0.#", Inv);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
