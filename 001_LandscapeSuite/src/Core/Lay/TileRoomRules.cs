namespace LandscapeSuite.Core.Lay;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// THE TILE ROOM'S ANSWERS — every weigh here is self-contained.
///
/// The room edits a surface's TILE in AutoCAD's Block Editor. These rules name
/// the reserved tile blocks, say whether the editor can open, decide what a
/// close means from the tile's signature, and word the lines shown to the
/// person. Pure logic only.
/// </summary>
public static class TileRoomRules
{
    /// <summary>
    /// The one reserved prefix of the suite's own tile blocks.
    /// </summary>
    public const string EditPrefix = "LS_TILE_EDIT_";

    /// <summary>The tile's own block name for a surface (no space, no colon).</summary>
    public static string EditBlockName(string tileId)
    {
        // Up to eight ASCII letters or digits of the id, upper-cased; anything else, spaces and
        // colons included, is dropped, so "ab-12 c" gives LS_TILE_EDIT_AB12C.
        var sb = new System.Text.StringBuilder();
        var s = tileId ?? "";
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (char.IsLetterOrDigit(ch) && ch < 128) sb.Append(char.ToUpperInvariant(ch));
            if (sb.Length == 8) break;
        }
        // An id with no usable character gets eight random hex digits, so the same empty id names
        // a different block on each call.
        if (sb.Length == 0) sb.Append(Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant());
        return EditPrefix + sb;
    }

    /// <summary>Is this block one the suite reserved for its Block Editor.</summary>
    public static bool IsEditBlockName(string name)
        => !string.IsNullOrEmpty(name) && name.StartsWith(EditPrefix, StringComparison.OrdinalIgnoreCase);

    private static readonly System.Globalization.CultureInfo Inv
        = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Why the Block Editor cannot open right now, or null when it can. Kept
    /// apart from the AutoCAD call so it can be weighed alone: there is no
    /// drawing, the frame was asked for, the drawing is read-only, the editor
    /// is already open, or a REFEDIT is in progress.
    /// </summary>
    public static string WhyNotTheEditor(
        bool hasDrawing, bool readOnly, bool editorAlreadyOpen, bool refEditOpen, bool frameAsked)
    {
        // The checks run in this order, and the first one that holds is the only reason given.
        if (!hasDrawing) return "no drawing is open";
        if (frameAsked) return "the frame was asked for (LS_TILE_FRAME=1)";
        if (readOnly) return "this drawing is read-only, and the Block Editor cannot open on it";
        if (editorAlreadyOpen)
            return "the Block Editor is already open on another block: close it first";
        if (refEditOpen) return "a reference is being edited in place (REFEDIT): close it first";
        return null;
    }

    /// <summary>
    /// What happens when the Tile Editor closes. `Save` is DECIDED by the
    /// drawing's own content (the tile's signature changed since it opened);
    /// otherwise a close without Save discards, and a Save with nothing
    /// changed leaves the tile unchanged.
    /// </summary>
    public static TileClose Verdict(string sigOpened, string sigNow, bool savePressed)
    {
        // A changed signature saves even when Save was not pressed; a null current signature never
        // saves, and a null opening signature counts as empty.
        if (sigNow != null && !string.Equals(sigOpened ?? "", sigNow, StringComparison.Ordinal))
            return TileClose.Save;
        // Unchanged content closed without Save is discarded; Save with nothing changed keeps the
        // tile as it is.
        if (!savePressed) return TileClose.Discard;
        return TileClose.Unchanged;
    }

    /// <summary>The tile's signature: FNV-1a over the parts, each ended by ';'.</summary>
    public static string Signature(IEnumerable<string> parts)
    {
        // The 64-bit FNV-1a offset basis; the multiplier below is the matching FNV prime.
        ulong h = 14695981039346656037UL;                        // FNV-1a, 64-bit
        foreach (var p in parts ?? Enumerable.Empty<string>())
        {
            // The ';' after each part keeps ["ab","c"] and ["a","bc"] apart; a null part hashes as
            // ";" alone.
            var s = p + ";";
            for (int i = 0; i < s.Length; i++)
            {
                // Each UTF-16 code unit is folded in whole, not byte by byte.
                h ^= s[i];
                h *= 1099511628211UL;
            }
        }
        // Always sixteen lower-case hex digits, zero-padded.
        return h.ToString("x16", Inv);
    }

    /// <summary>
    /// Three decimals at most, with trailing zeros dropped: 2.50049 gives "2.5".
    /// </summary>
    public static string P(double v)
        => Math.Round(v, 3).ToString("0.###", Inv);

    /// <summary>The neighbour cells around one tile: eight, or ten when the rows
    /// above and below run half a tile offset; empty when the size is not positive.</summary>
    public static List<double[]> Neighbours(double w, double h, double joint, bool running)
    {
        var cells = new List<double[]>();
        // The negated tests also reject NaN sizes.
        if (!(w > 0) || !(h > 0)) return cells;
        // A negative or NaN joint counts as no joint.
        var jx = joint > 0 ? joint : 0.0;
        double stepX = w + jx, stepY = h + jx;
        for (int r = -1; r <= 1; r++)
        {
            // In running bond the rows above and below shift half a step and gain one cell at c =
            // −2, which makes ten cells instead of eight.
            bool brick = running && r != 0;
            for (int c = brick ? -2 : -1; c <= 1; c++)
            {
                if (r == 0 && c == 0) continue;
                cells.Add(new[] { c * stepX + (brick ? stepX / 2 : 0.0), r * stepY });
            }
        }
        return cells;
    }

    /// <summary>
    /// The line that names the pieces of a tile against the item's sizes: the
    /// sentence, and whether SOME piece matched no size (the one amber case).
    /// Null when there are no pieces.
    /// </summary>
    public static Tuple<string, bool> SetWords(
        IList<string> matched, string itemName)
    {
        if (matched == null || matched.Count == 0) return null;
        // A null entry marks a piece that matched no size.
        int unmatched = matched.Count(x => x == null);
        var name = string.IsNullOrWhiteSpace(itemName) ? "the item" : itemName.Trim();
        return unmatched > 0
            ? Tuple.Create(unmatched + (unmatched == 1 ? " piece matches" : " pieces match")
                         + " no size of " + name + " (add it on the Variant Card) · "
                         + "the tile is kept all the same", true)
            : Tuple.Create(matched.Count + (matched.Count == 1 ? " piece · a size of " : " pieces · every one is a size of ")
                         + name, false);
    }

    /// <summary>
    /// The sentence that tells the person what to do: which tile is open
    /// (item, width and height), that inside is millimetres in World, and how
    /// to finish.
    /// </summary>
    public static string OpenLine(string itemName, double w, double h)
        => "the tile "
         + (string.IsNullOrWhiteSpace(itemName) ? "" : itemName.Trim() + " ")
         + N(w) + " × " + N(h)
         + " is open in AutoCAD's Block Editor (inside is always "
         + "millimetres, World): draw inside the outline, then Save the Tile (or Close).";

    /// <summary>
    /// One decimal, with a trailing zero dropped: 600.04 gives "600".
    /// </summary>
    private static string N(double v) => Math.Round(v, 1).ToString("0.#", Inv);
}
