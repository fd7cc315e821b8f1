using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The health rows the block-name matter writes — pure. <b>Blocks this drawing has wearing a symbol
    /// the project no longer gives its item</b> get Update Them (LSBLOCKUPDATE) or Keep the Old Look
    /// (LSBLOCKKEEP); <b>blocks whose definition was edited in this drawing</b> get Put It Back
    /// (LSBLOCKPUTBACK) or Keep It (LSBLOCKKEEPEDIT); <b>coded block names</b> get one Tidy Block Names
    /// row (LSBLOCKTIDY) that gives each item one readable block and purges the copies.
    /// </summary>
    public static class BlockNameRows
    {
        /// <summary>The registered block-name row producer.</summary>
        public const string Producer = "blocknames";
        /// <summary>The changed-symbol row's key prefix.</summary>
        public const string KeyChanged = "blocknames:changed";
        /// <summary>Tidy Block Names' own row key (also its fix door).</summary>
        public const string KeyTidy = "blocknames:tidy";
        /// <summary>The edited-block row's key prefix.</summary>
        public const string KeyEdited = "blocknames:edited";
        /// <summary>The words for a look the drawing holds no picture of.</summary>
        public const string OldLook = "the old look";

        /// <summary>
        /// Edited Blocks: a block this drawing names for an item whose drawn shapes have been edited
        /// (Block Editor / grips) — Put It Back rebuilds it from the project's symbol, Keep It leaves the
        /// edit. Null when there is no item.
        /// </summary>
        public static Problem EditedRow(string path, Edited e)
        {
            // No item means no key and no door to act on, so the row is dropped rather than built
            // half-empty.
            if (e == null || string.IsNullOrEmpty(e.Item)) return null;
            var p = new Problem
            {
                Producer = Producer, Family = "style", Key = KeyEdited + ":" + e.Item + ":" + path,
                Sev = Severity.Decide, Rank = 51, Icon = "≡", ItemId = e.Item, Subject = e.Name,
                What = "its block was edited in this drawing",
                Text = PlacementDefs.EditedHead(e.Name, e.Placed) + " Put It Back"
                       + " gives the block the project's symbol again: every one placed here changes at once, nothing moves, one Ctrl+Z (LSBLOCKPUTBACK). "
                       + "Keep It leaves the edit as it is; Health stays quiet until the block is edited again (LSBLOCKKEEPEDIT).",
                Fix = "Put It Back", FixDoor = "blocknames:putback:" + e.Item, FixWord = "Put It Back",
                Fix2Word = "Keep It", Fix2Door = "blocknames:keepedit:" + e.Item,
                Fix2Tip = "the edit stays; the row is silent until the block is edited again",
                Go = "Show", Door = "blocknames:show:" + e.Item, Path = path,
                Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Times = e.Placed,
            };
            // The dynamic note is appended to the text only; Put It Back keeps its fix door here,
            // unlike the changed-symbol row, which loses its fix for a dynamic block.
            if (e.Dynamic)
                p.Text += " It is a dynamic block: Put It Back rebuilds each one placed from the project's symbol where it stands — its turn, scale, layer, attributes and dynamic settings (a visibility state…) carried, its tags following — one Ctrl+Z.";
            return p;
        }

        /// <summary>
        /// Drawing outranks Marker: a picture of the block as drawn here is preferred over the
        /// recorded marker picture.
        /// </summary>
        public enum PlacedFrom { Drawing, Marker, None }

        /// <summary>
        /// Where the WAS tile's picture comes from — pure: the block as drawn in this drawing first; else,
        /// only when the placed look is another symbol than the project's now, the recorded marker
        /// picture; else nothing.
        /// </summary>
        public static PlacedFrom PlacedSource(Changed c)
        {
            if (c == null) return PlacedFrom.None;
            // A picture taken from this drawing wins even when the symbol was swapped, because it
            // shows what is actually placed.
            if (!string.IsNullOrEmpty(c.DrawingPicture)) return PlacedFrom.Drawing;
            // The marker picture is used only when the placed symbol differs from the project's
            // current one; otherwise it would show the same look as the NOW tile.
            if (OtherThanNow(c) && !string.IsNullOrEmpty(c.MarkerPicture)) return PlacedFrom.Marker;
            return PlacedFrom.None;
        }

        /// <summary>OtherSymbol set, or the recorded symbol differs from the project's symbol now (case-insensitive, ordinal) — pure.</summary>
        public static bool OtherThanNow(Changed c)
        {
            // A null record never counts as different, so PlacedSource falls through to None.
            if (c == null) return false;
            // Both names must be present to compare; a missing name counts as "same" unless
            // OtherSymbol is set. Example: "TREE-A" vs "tree-a" is the same symbol.
            return c.OtherSymbol || (!string.IsNullOrEmpty(c.MarkSym) && !string.IsNullOrEmpty(c.NowSym)
                && !string.Equals(c.MarkSym, c.NowSym, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The row's WAS tile heading — pure.</summary>
        public static string PlacedLabel(Changed c)
        {
            if (c == null) return "Placed: " + LandscapeSuite.Core.BlockNameRows.OldLook;
            // With a swapped symbol the heading names the old symbol, not the project's, because
            // that picture belongs to the other symbol.
            if (c.OtherSymbol) return "Placed: " + (string.IsNullOrEmpty(c.WasSymName) ? "its old symbol" : c.WasSymName); // the OTHER symbol owns this picture, said plainly
            // Without a swap the placed look is the current symbol's earlier drawing, so it is
            // labelled by the current name plus ", its old drawing".
            return "Placed: " + (string.IsNullOrEmpty(c.NowSymName) ? OldLook : c.NowSymName + ", its old drawing");
        }
        /// <summary>The row's NOW tile heading — pure.</summary>
        public static string NowLabel(Changed c) { return "Now: " + (c == null || string.IsNullOrEmpty(c.NowSymName) ? "the project's symbol" : c.NowSymName); }

        /// <summary>The row's WAS tile — pure; see PlacedSource for which picture fills it.</summary>
        public static DeltaTile WasTile(Changed c)
        {
            // PlacedSource already tolerates null; the null checks below keep Count at 0 and
            // Picture unset for a null record.
            var from = PlacedSource(c);
            return new DeltaTile
            {
                Style = "placed", Label = PlacedLabel(c), Count = c == null ? 0 : c.Placed,
                Picture = from == PlacedFrom.Marker ? c.MarkerPicture : from == PlacedFrom.Drawing ? c.DrawingPicture : null,
                Note = from == PlacedFrom.Marker ? "its recorded symbol"
                     : from == PlacedFrom.Drawing ? "as drawn here" : OldLook,
            };
        }

        /// <summary>One placement's pin key — deterministic FNV-1a over the drawing, the block and the record's version (never CLR hashing; must match across processes and restarts).</summary>
        public static string PlacedKey(string drawingKey, string block, string ver)
        {
            // Unchecked lets the FNV multiply wrap modulo 2^32 instead of throwing when the build
            // checks overflow.
            unchecked
            {
                // FNV-1a 32-bit offset basis; 16777619 below is the 32-bit FNV prime. Changing
                // either changes every stored key.
                uint h = 2166136261u;
                // Drawing and block are upper-cased so case alone never makes a new key; ver is
                // hashed as given, so a new version gives a new pin. A null ver hashes the same as
                // an empty one.
                var s = (drawingKey ?? "").ToUpperInvariant() + "|" + (block ?? "").ToUpperInvariant() + "|" + ver;
                // XOR first, then multiply, over UTF-16 chars: that order is what makes it FNV-1a
                // rather than FNV-1.
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
                // "x8" pads to eight hex digits, so every key is the prefix plus exactly eight
                // characters.
                return "bnplaced_" + h.ToString("x8");
            }
        }

        /// <summary>The row's NOW tile — pure.</summary>
        public static DeltaTile NowTile(Changed c)
        {
            // The NOW tile always agrees and carries no count; a null record still gets a tile
            // with no picture.
            return new DeltaTile { Style = "now", Label = NowLabel(c), Picture = c == null ? null : c.NowPicture, Agrees = true,
                Note = "the project's symbol" };
        }

        /// <summary>The folded line — pure; counts per block, never whole dwgs.</summary>
        public static string ChangedLine(int placed, bool dynamic)
        {
            // Zero or a negative count still reads as one block rather than "0 placed"; the count
            // is per block name, never per drawing.
            string head = placed <= 0 ? "The block here wears the old symbol"
                        : placed == 1 ? "1 placed wears the old symbol" : placed + " placed wear the old symbol";
            // A dynamic block gets guidance instead of a redraw promise, matching Rows, which
            // removes its fix.
            if (dynamic)
                return head + " · a dynamic block: " + "Update Them"
                                          + " cannot redraw it, AutoCAD's INSERT can";
            return head + " · " + "Update Them" + " redraws "
                   + (placed == 1 ? "it" : "all") + ", one Ctrl+Z";
        }

        /// <summary>The row's tip (pure words) — leads with which symbol now wears the item when the symbol was swapped.</summary>
        public static string ChangedTip(Changed c)
        {
            // An empty tip for a null record keeps callers free of null checks when concatenating.
            if (c == null) return "";
            // Missing names fall back to generic words so the sentence still reads whole.
            string swap = c.OtherSymbol
                ? " Placed here as " + (c.WasSymName ?? "its old symbol") + "; the project's item now wears " + (c.NowSymName ?? "another symbol") + "."
                : "";
            string t = PlacementDefs.ChangedHead(c.Name) + swap + " "
                       + "Update Them"
                       + " redefines the block from the project's symbol: every one placed here changes at once, nothing moves, one Ctrl+Z ("
                       + "LSBLOCKUPDATE" + "). " + "Keep the Old Look"
                       + " leaves them as they are until its symbol changes again ("
                       + "LSBLOCKKEEP" + ").";
            // A dressed drawing keeps its old copy after an update, so the tip warns that the
            // Presentation Look will lag behind.
            if (c.Dressed)
                t += " This drawing is dressed: its " + "Presentation Look"
                                          + " keeps the old copy until " + "Library Look"
                                          + " takes the new one in.";
            if (c.Dynamic)
                t += " It is a dynamic block: " + "Update Them"
                                          + " cannot redefine it — insert the library's block over it with "
                                          + "AutoCAD's INSERT" + ".";
            return t;
        }

        // the dwg a path names, without folder or extension
        static string Dwg(string path)
        {
            // GetFileNameWithoutExtension throws on a path with invalid characters in .NET
            // Framework; the raw path is shown instead of failing the whole row set.
            try { return Path.GetFileNameWithoutExtension(path ?? ""); } catch { return path ?? ""; }
        }

        /// <summary>The rows — pure (one per changed symbol + the Tidy row), without edited blocks.</summary>
        public static List<Problem> Rows(string path, IList<Changed> changed, PlacementDefs.TidyPlan tidy, Func<string, string> nameOf)
        {
            // Passing null for edited means no Edited Blocks rows are produced.
            return Rows(path, changed, null, tidy, nameOf);
        }

        /// <summary>The rows — pure. An edited definition without a changed symbol gets its own row; then one row per changed symbol; then the Tidy row when there is something to tidy.</summary>
        public static List<Problem> Rows(string path, IList<Changed> changed, IList<Edited> edited, PlacementDefs.TidyPlan tidy, Func<string, string> nameOf)
        {
            var rows = new List<Problem>();
            // An edited block whose item also has a changed-symbol row is skipped (item compared
            // case-insensitively), so one item never shows two competing rows.
            if (edited != null) foreach (var e in edited)
                if (e != null && (changed == null || !changed.Any(c => c != null && string.Equals(c.Item, e.Item, StringComparison.OrdinalIgnoreCase))))
                { var r = EditedRow(path, e); if (r != null) rows.Add(r); }
            // Taken once; the tidy row uses it as its subject and lead.
            string dwg = Dwg(path);
            if (changed != null) foreach (var c in changed)
            {
                // A record with no item gives no key or door, so it is skipped, as in EditedRow.
                if (c == null || string.IsNullOrEmpty(c.Item)) continue;
                var p = new Problem
                {
                    Producer = Producer, Family = "style", Key = KeyChanged + ":" + c.Item + ":" + path,
                    Sev = Severity.Decide, Rank = 50, Icon = "≡", ItemId = c.Item, Subject = c.Name,
                    What = "its symbol changed",
                    Text = ChangedLine(c.Placed, c.Dynamic),
                    Tip = ChangedTip(c),
                    WasTile = WasTile(c), NowTile = NowTile(c),
                    Fix = "Update Them", FixDoor = "blocknames:update:" + c.Item, FixWord = "Update Them",
                    Fix2Word = "Keep the Old Look", Fix2Door = "blocknames:keep:" + c.Item,
                    Fix2Tip = "they keep the look they wear; the row goes until its symbol changes again",
                    Go = "Show", Door = "blocknames:show:" + c.Item, Path = path,
                    Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Times = c.Placed,
                };
                // Clearing all three fix fields removes the Update Them button; the Keep the Old
                // Look choice stays.
                if (c.Dynamic) // a dynamic block cannot be redrawn: no fix, the guidance rides the line
                { p.Fix = null; p.FixDoor = null; p.FixWord = null; }
                rows.Add(p);
            }
            // The tidy row appears only when the plan holds something; its key is per drawing, not
            // per item.
            if (tidy != null && !tidy.Nothing)
            {
                var lines = PlacementDefs.TidyLines(tidy, nameOf);
                // Count of coded names: every copy in every group plus every unused name. Example:
                // groups with 2 and 3 copies plus 1 unused gives "6 coded blocks".
                int names = tidy.Groups.Sum(g => g.Copies) + tidy.Unused.Count;
                rows.Add(new Problem
                {
                    Producer = Producer, Family = "style", Key = KeyTidy + ":" + path,
                    Sev = Severity.Decide, Rank = 52, Icon = "≡", Subject = dwg,
                    What = "Tidy Block Names · " + names + (names == 1 ? " coded block" : " coded blocks"),
                    Text = dwg + " · " + string.Join("; ", lines.ToArray()) + ". "
                           + "Tidy Block Names" + " gives each item one readable block (" + Example(tidy, nameOf)
                           + ") and purges the copies; nothing moves, nothing is counted again, one Ctrl+Z ("
                           + "LSBLOCKTIDY" + ").",
                    Fix = "Tidy Block Names", FixDoor = KeyTidy, FixWord = "Tidy Block Names",
                    Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                    Lines = lines.Select(l => new ProblemLine { Text = l }).ToList(),
                });
            }
            return rows;
        }

        /// <summary>One honest example of what the row's names read like — pure.</summary>
        static string Example(PlacementDefs.TidyPlan tidy, Func<string, string> nameOf)
        {
            // Only the first group is used as the example.
            var g = tidy.Groups.FirstOrDefault();
            // With no groups (only unused names) a fixed sample name stands in.
            if (g == null) return "SS-TR-Ficus-Nitida";
            // A target block carrying a mark already has its final name, so that name is shown as
            // is.
            if (g.Into != null && g.Into.Mark != null) return g.Into.Name;       // its range block's own name
            string n = null;
            // A failing name lookup must not stop the row; it falls back to the sample plant name.
            try { n = nameOf == null ? null : nameOf(g.Item); } catch { n = null; }
            return "…-" + PlacementDefs.Words(string.IsNullOrEmpty(n) ? "Ficus nitida" : n);
        }

        /// <summary>One item whose block definition in this drawing has had its drawn shapes edited.</summary>
        public sealed class Edited
        {
            public string Item, Name;
            public int Placed; public bool Dynamic;
            public List<string> Blocks = new List<string>();     // the edited definitions' names
        }

        /// <summary>One item whose placed blocks wear a symbol the project no longer gives it.</summary>
        public sealed class Changed
        {
            public string Item, Name;
            public int Placed;
            public bool OtherSymbol;
            public string WasSymName, NowSymName;
            public bool Dynamic, Dressed;
            public string MarkSym, NowSym, MarkVer;
            public string DrawingPicture, MarkerPicture, NowPicture;
            public List<string> Blocks = new List<string>();
        }
    }
}
