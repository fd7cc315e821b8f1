/*
 * Reads the footing of each placed furniture piece in model space against the drawing's ground
 * areas, and sorts the pieces that raise a finding into root and soft lists. It also writes
 * per-piece tag stamps that change how pieces stand fixed. Of is the shared step: it parses a
 * piece's size Construction, finds the ground under the block's insertion point, and hands both,
 * with the FR: and FX: tags, to Footings.For. Read and WordsFor both go through Of. Extend, Keep
 * and Change take handles from an argument or the editor's selection. They route every write
 * through Tag, which edits tag lists inside one CommandBridge.RunInDocument call and counts the
 * pieces actually rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Parts;
using static LandscapeSuite.Core.PlacementDefs;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Types;
using static LandscapeSuite.Drawing.Types.SizePieces;

namespace LandscapeSuite.Drawing.Parts
{
    /// <summary>
    /// The act layer under the proposal logic: reads what is planted, and writes a decided fixing back.
    /// </summary>
    internal static class FurnFixAct
    {
        /// <summary>One piece's footing, from the bytes QE wrote; null when it has none.</summary>
        internal static Footing Of(PlacedPiece p, BlockReference br,
            IList<GroundArea> areas, out Ground g)
        {
            // g is set first so that every early return hands back an unknown ground; Read relies
            // on g.Known to skip such pieces.
            g = Ground.Unknown();
            if (p == null || p.Size == null || br == null || string.IsNullOrEmpty(p.Size.Construction))
            {
                return null;
            }
            Construction c;
            try
            {
                // Parse may throw on malformed text; the catch turns that into no footing rather
                // than an exception for the caller.
                c = Construction.Parse(p.Size.Construction);
            }
            catch
            {
                return null; // a bad Construction: QE keeps it, a search does not change it
            }
            if (c == null || c.IsEmpty)
            {
                return null;
            }
            // The ground is looked up at the block's insertion point in plan only, so its Z plays
            // no part.
            g = Footings.At(areas, new LayPt(br.Position.X, br.Position.Y));
            // The extended root counts only when the FR: tag reads ext, with case ignored; any
            // other value, or no tag, means the standard root.
            bool ext = string.Equals(SizeStamp.TagOf(p.Tags, "FR:"), "ext",
                StringComparison.OrdinalIgnoreCase);
            // The FX: tag, when present, is passed on as the per-piece fixing that Change stamps.
            return Footings.For(c, DepthOf(p.Size), g, ext,
                SizeStamp.TagOf(p.Tags, "FX:"));
        }

        /// <summary>
        /// Depth comes from the size's shape spec and its geometry. A missing spec, or any failure
        /// while reading it, yields 0 instead of throwing, so Of can still return a footing.
        /// </summary>
        private static double DepthOf(BlockSize size)
        {
            try
            {
                ShapeSpec s = FurnitureShapes.ReadSpec(size);
                return s == null ? 0 : FurnitureShapes.DepthOf(s, FurnitureShapes.Geometry(s));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the footings of every piece of a proposal-worthy size that stands where one applies.
        /// A separation, never a rewrite: nothing is decided here.
        /// </summary>
        internal static Reading Read(Database db, Transaction tr)
        {
            // An empty Reading is the answer both when there are no pieces and when there is no
            // ground, so callers never get null.
            Reading read = new Reading();
            SizeBook book = new SizeBook();
            // Only pieces whose size has a Construction, and whose item the SizeBook puts in the
            // furn domain, are kept; the same book answers the domain check inside the loop.
            List<PlacedPiece> pieces = SizePieces.All(db, tr, book).Where(p => p.Size != null
                && !string.IsNullOrEmpty(p.Size.Construction)
                && book.DomainOf(p.ItemId) == "furn").ToList();
            if (pieces.Count == 0)
            {
                return read;
            }
            List<GroundArea> areas = GroundRead.Areas(db, tr); // read once for the whole pass
            if (areas.Count == 0)
            {
                return read; // no ground at all (proposed, never confirmed): nothing starts to raise yet
            }
            foreach (PlacedPiece p in pieces)
            {
                try
                {
                    if (p.Size == null || string.IsNullOrEmpty(p.Size.Construction))
                    {
                        continue;
                    }
                    if (book.DomainOf(p.ItemId) != "furn")
                    {
                        continue;
                    }
                    // The object may not be a block reference, in which case as gives null; it is
                    // opened read-only because nothing in this pass writes.
                    BlockReference br = tr.GetObject(p.Id, OpenMode.ForRead) as BlockReference;
                    if (br == null || br.OwnerId != SymbolUtilityServices.GetBlockModelSpaceId(db))
                    {
                        continue; // paper space or erased: not a piece standing on a site
                    }
                    Footing own = Of(p, br, areas, out Ground g);
                    if (own == null || !g.Known)
                    {
                        continue; // no footing to raise, or the ground was never asked
                    }
                    FurnRows.FixFinding fb = new FurnRows.FixFinding
                    {
                        ItemId = p.ItemId, ItemName = p.ItemName,
                        SizeWords = FurnitureSizes.Title(p.Size), Handle = p.Handle,
                        Footing = own, Ground = g
                    };
                    // Root wins: because of the else, a piece that raises both a root and a soft
                    // finding is listed only under Root.
                    if (FurnRows.RaisesRoot(own, g, p.Tags))
                    {
                        read.Root.Add(fb);
                    }
                    else if (FurnRows.RaisesSoft(own, g, p.Tags))
                    {
                        read.Soft.Add(fb);
                    }
                }
                catch (System.Exception ex)
                {
                    Fault.Note("FurnFixAct — a piece's footing was not worked out", ex); // one name's fixing must not silence the rest
                    continue;
                }
            }
            return read;
        }

        /// <summary>
        /// Holds the two lists that Read fills. A piece lands in at most one of them, and a piece
        /// raising neither is not listed at all.
        /// </summary>
        internal sealed class Reading
        {
            public List<FurnRows.FixFinding> Root = new List<FurnRows.FixFinding>();
            public List<FurnRows.FixFinding> Soft = new List<FurnRows.FixFinding>();
        }

        /// <summary>A piece's resolved fixing, as its words: its size as chosen, then the footing.</summary>
        internal static string WordsFor(Database db, Transaction tr, ObjectId pieceId)
        {
            // Every failure, a non-block id included, gives an empty string, which is also the
            // answer when the piece has no footing.
            try
            {
                BlockReference br = tr.GetObject(pieceId, OpenMode.ForRead) as BlockReference;
                if (br == null)
                {
                    return "";
                }
                SizeBook book = new SizeBook();
                PlacedPiece p = SizePieces.Read(tr, br, book);
                // Ground areas are read here for this one piece, where Read reads them once per
                // pass; only the footing's words are used, not the ground.
                Footing f = Of(p, br, GroundRead.Areas(db, tr), out Ground g);
                return f == null ? "" : f.Words;
            }
            catch (System.Exception ex)
            {
                Fault.Note("FurnFixAct — a piece's footing line", ex);
                return "";
            }
        }

        /// <summary>
        /// Splits a handle list on commas or semicolons, trims each entry and drops the empty ones;
        /// for example "1A, ;2B" gives 1A and 2B. Null gives an empty list.
        /// </summary>
        private static List<string> Split(string arg)
        {
            return (arg ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>
        /// Applies change to the tag list of each piece found by handle, writes the result back,
        /// and returns how many pieces were rewritten. Non-blocks, erased blocks and blocks whose
        /// tags cannot be read are skipped, and so is any piece for which change returns null.
        /// </summary>
        private static int Tag(Document doc, IEnumerable<string> handles, Func<List<string>, List<string>> change)
        {
            if (doc == null)
            {
                return 0;
            }
            int n = 0;
            // The handles are copied to a list before the document call, so the source sequence is
            // walked only once.
            List<string> hs = handles.ToList();
            CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (ObjectId id in SizeFollow.ByHandles(d.Database, hs))
                {
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null || br.IsErased || !SizePieces.ReadTags(br, out string e, out string f, out List<string> tags))
                    {
                        continue;
                    }
                    List<string> next = change(tags); // null: no change
                    if (next == null)
                    {
                        continue;
                    }
                    // The block is upgraded to write only once a change is known, so untouched
                    // pieces stay open read-only.
                    br.UpgradeOpen();
                    SizePieces.WriteTags(d.Database, tr, br, e, f, next);
                    n++;
                }
            });
            return n;
        }

        /// <summary>
        /// Puts the chosen pieces onto the extended root (F2's option): FR: ext, so the row reads the
        /// wider projection and the existing root rule does the raising. Undo puts it back.
        /// </summary>
        internal static int Extend(Document doc, string arg)
        {
            // A null argument means picking in the editor. Any given string, even an empty one, is
            // parsed as handles, and an empty one yields nothing to do.
            List<string> h = arg == null ? Picked(doc) : Split(arg);
            if (h.Count == 0)
            {
                return 0;
            }
            // Sets FR: to ext on each piece. The message follows the count; for example, 1 gives
            // "1 piece takes ... puts it back".
            int n = Tag(doc, h, t => SizeStamp.WithTag(t, "FR:", "ext"));
            SizePieces.Say(doc, n == 0 ? "No piece took the extended root."
                : n + (n == 1 ? " piece takes" : " pieces take") + " the extended root (the root × 1.5, its footing with it) — Ctrl+Z puts " + (n == 1 ? "it" : "them") + " back.");
            return n;
        }

        /// <summary>
        /// Keeps chosen pieces as they are (F3's answer): the FK: stamp is the permission F3's
        /// disagreement verdicts ask for, so the next Tier 1 pass leaves them and the row goes —
        /// project-decided, undoable.
        /// </summary>
        internal static int Keep(Document doc, string arg)
        {
            // The argument is what|handles, split at the first bar only, so "soft|1A,2B" gives the
            // answer soft and the handles 1A and 2B. With no bar, nothing is touched and 0 is
            // returned.
            string[] parts = (arg ?? "").Split(new[] { '|' }, 2);
            if (parts.Length < 2)
            {
                return 0;
            }
            string what = parts[0].Trim();
            // Only the five known answers are accepted; the comparison is case-sensitive, so any
            // other word, or Root, returns 0.
            if (what != "root" && what != "soft" && what != "mix" && what != "trunk" && what != "parts")
            {
                return 0;
            }
            // The FK: value comes from FurnRows.KeepWith, given each piece's current tags and the
            // answer, so pieces can receive different values.
            int n = Tag(doc, Split(parts[1]), t => SizeStamp.WithTag(t, "FK:",
                FurnRows.KeepWith(t, what)));
            // The message tail follows the answer; only trunk also varies its wording with the
            // count.
            string to = what == "root" ? " on the standard root"
                : (what == "soft" ? ", surface bolted on pads"
                : (what == "mix" ? ", seats as they are"
                : (what == "trunk" ? " where " + (n == 1 ? "it stands" : "they stand") + " by the trunk"
                : ", parts as they are")));
            SizePieces.Say(doc, n + (n == 1 ? " piece is" : " pieces are") + " kept as " + (n == 1 ? "it is" : "they are") + to
                + "; the row goes for " + (n == 1 ? "it" : "them") + ".");
            return n;
        }

        /// <summary>
        /// Changes how named or picked pieces stand fixed: the size's FIX PARTS choice, stamped
        /// per piece (FX:) — the size itself is untouched. "OTHER" is the param list's answer.
        /// </summary>
        internal static int Change(Document doc, string arg)
        {
            if (doc == null)
            {
                return 0;
            }
            List<string> h = arg == null ? Picked(doc) : Split(arg);
            if (h.Count == 0)
            {
                return 0;
            }
            // kinds stays null when no named piece has a size with a fix slot. The loop stops at
            // the first piece that has one, so every named piece is offered that one size's
            // choices.
            List<PartKind> kinds = null;
            string current = "";
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    SizeBook book = new SizeBook();
                    foreach (ObjectId id in SizeFollow.ByHandles(doc.Database, h))
                    {
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        PlacedPiece p = SizePieces.Read(tr, br, book);
                        if (p == null || p.Size == null || string.IsNullOrEmpty(p.Size.Construction))
                        {
                            continue;
                        }
                        Construction cons = Construction.Parse(p.Size.Construction);
                        PartSlot slot = Footings.FixSlotOf(cons);
                        if (slot == null)
                        {
                            continue;
                        }
                        // Kinds whose fixing way is Free are left out of the offer.
                        kinds = slot.Kinds.Where(k => Footings.WayOf(k) != FixWay.Free).ToList();
                        string own = SizeStamp.TagOf(p.Tags, "FX:");
                        // The current kind is the FX: stamp when present, matched by id with case
                        // ignored; otherwise it is the Construction's own kind for the slot. An
                        // FX: id that is no longer in the slot gives no current kind.
                        PartKind cur = string.IsNullOrEmpty(own)
                            ? cons.KindOf(slot.Id)
                            : slot.Kinds.FirstOrDefault(k =>
                                string.Equals(k.Id, own, StringComparison.OrdinalIgnoreCase));
                        current = cur == null ? "" : cur.Id;
                        break; // one size's choices
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("FurnFixAct.Change — the size's fixings were not read", ex);
            }
            // Fewer than two offered kinds leaves nothing to switch to. A read failure caught
            // above also ends here, with the same message.
            if (kinds == null || kinds.Count < 2)
            {
                SizePieces.Say(doc, "Its size offers no other fixing (its Construction is changed in the library's Assembler).");
                return 0;
            }
            // The current kind is removed so that the prompt offers only changes; for example,
            // with two kinds where one is current, a single choice remains and becomes the
            // default.
            List<PartKind> choices = kinds.Where(k =>
                !string.Equals(k.Id, current, StringComparison.OrdinalIgnoreCase)).ToList();
            PromptKeywordOptions opt = new PromptKeywordOptions("\n" + Brand.LinePrefix + " Fix "
                + (h.Count == 1 ? "the piece" : "the " + h.Count + " pieces") + " how?")
            {
                AllowNone = false
            };
            foreach (PartKind k in choices)
            {
                // The keyword is the kind name stripped to letters and digits, so "Bolted plate"
                // becomes Boltedplate; the full name is the display text.
                opt.Keywords.Add(KeyOf(k.Name), KeyOf(k.Name), k.Name);
            }
            opt.Keywords.Default = KeyOf(choices[0].Name);
            PromptResult res = doc.Editor.GetKeywords(opt);
            if (res.Status != PromptStatus.OK)
            {
                return 0;
            }
            // The answer is matched back to a kind through the same KeyOf form, with case ignored.
            PartKind pick = choices.FirstOrDefault(k =>
                string.Equals(KeyOf(k.Name), res.StringResult, StringComparison.OrdinalIgnoreCase));
            if (pick == null)
            {
                return 0;
            }
            // Sets FX: to the picked id and sets FR: to null on each piece, in one pass through
            // Tag.
            int n = Tag(doc, h, t => SizeStamp.WithTag(SizeStamp.WithTag(t, "FX:", pick.Id), "FR:", null));
            SizePieces.Say(doc, n + (n == 1 ? " piece is" : " pieces are") + " now " + pick.Name
                + " — its size is unchanged; Ctrl+Z puts " + (n == 1 ? "it" : "them") + " back.");
            return n;
        }

        private static string KeyOf(string name)
        {
            // A null name, or one with no letters or digits, becomes Other.
            string k = new string((name ?? "").Where(char.IsLetterOrDigit).ToArray());
            return k.Length == 0 ? "Other" : k;
        }

        private static List<string> Picked(Document doc)
        {
            List<string> hs = new List<string>();
            if (doc == null)
            {
                return hs;
            }
            try
            {
                Editor ed = doc.Editor;
                // A selection made before the command is used as it is; the user is prompted to
                // select only when there is none.
                PromptSelectionResult cur = ed.SelectImplied();
                ObjectId[] ids = cur.Status == PromptStatus.OK && cur.Value != null && cur.Value.Count > 0
                    ? cur.Value.GetObjectIds() : null;
                if (ids == null)
                {
                    PromptSelectionResult res = ed.GetSelection(new PromptSelectionOptions
                    {
                        MessageForAdding = "\n" + Brand.LinePrefix + " Select placed furniture pieces: "
                    });
                    if (res.Status != PromptStatus.OK)
                    {
                        return hs;
                    }
                    ids = res.Value.GetObjectIds();
                }
                foreach (ObjectId id in ids)
                {
                    // Handles are kept as strings, so typed arguments and picks follow the same
                    // path through SizeFollow.ByHandles.
                    hs.Add(id.Handle.ToString());
                }
            }
            catch (System.Exception ex) { Fault.Note("FurnFixAct — the pick", ex); }
            // A cancel or a failure returns the list as it stands; the callers treat an empty list
            // as nothing to do.
            return hs;
        }
    }
}
