/*
 * Picks the help line shown in the band under the rail for whichever row the pointer is over,
 * using simple bold tags around a lead word. A key is looked up first in the fixed table G, then
 * in the size card window's own guide text for the same key, and last in the table's "none" entry,
 * so a call always ends with some text. The table is built once and afterwards only read; nothing
 * here changes state between calls.
 */
using System.Collections.Generic;

namespace LandscapeSuite.UI
{
    // What the band under the rail says for the row under the pointer: no tooltips,
    // so a new control gets a line here.
    internal static class AssemblerGuide
    {
        private static readonly Dictionary<string, string> G = new Dictionary<string, string>
        {
            { "none", "Point at a row and this band explains it. A number that cannot be is refused here, in one line, never in a message box, and put back." },
            // placement, shape, photographs, and the numbers of the picked size
            { "shelf",    "<b>Shelf</b> — where the piece lives in the library (Furniture ▸ …). It picks the first shape and its numbers, and the rows the shelf asks for: a bin its capacity, a stand its bikes." },
            { "name",     "<b>Name</b> — what the piece is called in every drawing and schedule. Checked as you type against the pieces on this shelf." },
            { "maker",    "<b>Maker</b> — whose piece it is. A maker's piece takes its finishes from the maker's own list; Your Own has none until you type one." },
            { "shape",    "<b>Shape</b> — the picked size's shape, one of eleven. Its numbers are typed in Its Sizes and the drawing follows at true proportion. Switching keeps the overall size where it can (1800 × 600 stays 1800 × 600)." },
            { "photo",    "<b>Photographs</b> — the card's pictures, for recognising the product; the Piece photograph is the card's own. They never paint the drawing." },
            { "desc",     "<b>Description</b> — one line, read by the schedule and the bill." },
            { "type",     "<b>Type</b> — the maker's word for it (Bench, Litter Bin…)." },
            { "mat",      "<b>Materials</b> — what it is made of, in words; the parts are picked in Parts." },
            { "notes",    "<b>Your Notes</b> — yours only." },
            { "page",     "<b>Product Page</b> — the maker's page for the piece." },
            { "sheet",    "<b>Data Sheet</b> — the maker's PDF for the piece." },
            { "H",        "<b>Height</b> — overall, for the elevation and the section." },
            { "SH",       "<b>Seat Height</b> — 450 to 480 (Inclusive Mobility 2021). Kept outside it, amber." },
            { "cap",      "<b>Capacity</b> — what a bin holds, in litres, as the maker prints it." },
            { "bikes",    "<b>Bikes</b> — how many bikes the stand takes." },
            { "unit",     "<b>Typed In</b> — the unit every number in this window is typed and shown in; stored once in mm. 1.8 in metres is the same bench as 1800 in mm." },
            { "seat",     "<b>Seat Side</b> — where people sit. The amber edge in the drawing is the seat side; it decides the seats counted and which way the piece faces when placed." },
            { "seats",    "<b>Seats</b> — rounddown(Seat Edge ÷ 600), each edge on its own; a tree ring seats whole segments (12 on Ø3000 × 6, not 15). 600 mm a seat is a planning figure, marked yours until a source is given." },
            { "comp",     "<b>Computed</b> — worked out from the shape, never typed." },
            { "sizes",    "<b>Its Sizes</b> — each row is a size; with the finishes it makes the variants, each a tile in Project Items. Click a row: its shape and numbers are under the list, and only there." },
            { "picked",   "<b>The Picked Size</b> — the one place a size's numbers are typed. The drawing on the left answers as you type." },
            { "addsz",    "<b>＋ Add a Size</b> — a copy of the picked size, its first length 200 longer. Change what differs." },
            { "run",      "<b>A Run of Sizes</b> — one number stepped from–to (1500 to 2400 by 300 makes 1500, 1800, 2100, 2400). Sizes already there are skipped; twelve at most." },
            { "fin",      "<b>Finishes It Comes In</b> — the maker's list; tick the ones this piece is sold in. ＋ Other Finish… types one of yours, amber." },
            { "grid",     "<b>Which Size in Which Finish</b> — every size in every ticked finish is a variant, on by default; untick a pair the maker does not sell. Type the maker's order code in the cell." },
            { "oc",       "<b>Order Code</b> — the maker's code for this size in this finish, printed with “or equivalent”. Not its identity: the size keeps its own id for ever." },
            // parts: the picked size's own parts, the halves, and the reading
            { "parts",    "<b>Parts</b> — what the picked size is made of: a part in each slot of its shelf, with its numbers. The plan, the front and the section follow as you pick." },
            { "pshelf",   "<b>Part Shelf</b> — which of the twenty shelves' parts this size is built from. Read from the piece's shelf; change it here." },
            { "pstart",   "<b>No Parts Yet</b> — the size draws its outline with its heights. Give It Parts starts each slot at its first kind." },
            { "ptaper",   "<b>Slats on a Curve</b> — whole while the back gap stays within 3 to 12, tapered past it; Whole or Tapered overrides it for this size." },
            { "pcorner",  "<b>Corners</b> — a corner is mitred, a frame on its bisector. A click (here or on its ring in the plan) makes one leg run to the end." },
            { "ptable",   "<b>For Everyone</b> — A Wheelchair Place: the frame steps back so the top runs 500 past it, the 760 × 1220 place drawn and counted. Child Height: top 600, seat 330." },
            { "pkids",    "<b>Pieces in It</b> — a set made of other pieces (a planter with two benches): one row, tagged with its own code; each child keeps its own size and code." },
            { "pviewsrc", "<b>Views</b> — each view comes from the parts, or is drawn once by you and kept on the size. A kept view is never redrawn by itself." },
            { "plevel",   "<b>Level</b> — Coarse the outline, Medium the main parts, Fine every slat, the cut hatched, the fixing dashed." },
            { "pviews",   "<b>Plan · Front · Section</b> — at true proportion, one scale for the three. A ring is a corner: click it to change how it meets." },
            { "plines",   "<b>What the Parts Work Out</b> — counts, spacings and the cutting list, and the detail's notes written from the parts." },
            { "pswap",    "<b>Swap a Part Everywhere</b> — pick a part and its new kind; every size in the library that has it is listed, ticked, with its pieces placed here. One act; codes stay." },
            // the window's sections and shared controls
            { "mode",   "<b>Basics · Advanced</b> — Basics shows what most pieces need; Advanced every field. A field never moves between them." },
            { "rail",   "<b>Sections</b> — one screen each. Alt+1 to 4 jumps; the amber dot says you changed something there." },
            { "view",   "<b>Drawing · Photo</b> — the picked size as its made block will draw it, or the card's photograph." },
            { "twin",   "<b>A Twin</b> — the library already holds a piece of this shape with these numbers. Open It, or Keep Mine: it is said, never refused." },
            { "wt",     "<b>Weight</b> — as the maker prints it, unit and all; never converted." },
            { "fix",    "<b>Fixing</b> — how it meets the ground; the footing is drawn from it." },
            { "ownfin", "<b>Other Finish</b> — a finish the maker does not list. It is yours, shown amber." },
            { "pts",    "<b>Points</b> — the corners as x,y from any corner, in the unit you type in. Or Pick in the Drawing… a closed polyline: this window steps aside while you pick." },
            { "edges",  "<b>Seat Edges</b> — which edges are seats, by number (edge 1 runs from point 1 to point 2)." },
            { "prim",   "<b>Add the Piece · Save</b> — files it on its shelf with its sizes and finishes, in the library, in one write. Every size keeps its id." },
            { "back",   "<b>‹ Back · Next ›</b> — the sections in order; nothing is lost going back." },
            { "cancel", "<b>Cancel</b> — closes. With something typed it asks first: Keep Editing, Throw Them Away or Save and Close." },
        };

        /// <summary>
        /// Returns the table text when the key is in G. Otherwise it asks the size card for its
        /// guide line and reformats that line's lead word if it has one. If neither source has
        /// text, it returns the "none" line. For example, "seat" returns the Seat Side entry
        /// unchanged. An unknown key whose card text is "Width: across the front" comes back as
        /// "&lt;b&gt;Width&lt;/b&gt; — across the front".
        /// </summary>
        public static string For(string key, string kind)
        {
            // Receives the table text from TryGetValue; it is only read when the lookup succeeds.
            string g;
            // The null check comes first because Dictionary.TryGetValue throws on a null key. A
            // null key skips the table and falls through to the card lookup with an empty string.
            if (key != null && G.TryGetValue(key, out g)) return g;
            // Falls back to the size card's own guide text.
            string card = SizeCardWindow.Guide(key ?? "");
            // A null or empty answer from the card means it has nothing for this key. That case
            // drops straight to the "none" line rather than showing a blank band.
            if (!string.IsNullOrEmpty(card))
            {
                // A short lead word ending in a colon becomes a bold head, like G's entries.
                int colon = card.IndexOf(':');
                // The colon must sit after index 0, so the head is never empty, and before index
                // 16, so a colon deep inside a sentence is not taken as a head. For example,
                // "Width: across the front" has its colon at index 5 and gets a bold "Width".
                // "Depth measured from the front: 600" has its colon at index 29 and is returned
                // exactly as given. Only the text after the colon is trimmed, so the space after
                // the colon disappears while the head keeps its own spacing.
                return (colon > 0 && colon < 16) ? "<b>" + card.Substring(0, colon) + "</b> — " + card.Substring(1 + colon).Trim() : card;
            }
            // Reached only when the key is in neither the table nor the card's guide text. A null
            // key also ends here unless the card returns text for the empty string.
            return G["none"];
        }
    }
}
