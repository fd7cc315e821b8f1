using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Laying;

namespace LandscapeSuite.Drawing
{
    /// <summary>LSTILEEDIT: the person draws the tile, then writes what was just drawn into the
    /// variant. It opens on the variant's size (L × W): picking a laid area, or typing an item.
    /// A tile already drawn for that size opens to be edited; otherwise a new one opens on a
    /// frame of the size, and the pattern the variant asked for (or the one typed, named at the
    /// prompt) owns it. The Block Editor is the room: one click to draw, one to save; Edit the
    /// Tile… re-enters.</summary>
    public static class TileRoom
    {
        public const string EditWord = "Edit the Tile…";
        public const string DrawWord = "Draw the Tile…";
        public const string SetWord = "Draw the Laying Pattern…";

        /// <summary>The drawing door: open the tile of the variant at L × W, with the given size
        /// and kind taking the place of the variant's own.</summary>
        public static bool Open(string blockId, string variantKey, LaySpec size, string kind)
        {
            // Without the variant's own ask (no item id, or the ask was not read), a bare ask
            // still carries the ids. The size and kind given below then stand alone.
            var a = ForVariant(blockId, variantKey) ?? new TileAsk { BlockId = blockId ?? "", VariantKey = variantKey ?? "" };
            // A null size or empty kind keeps what the variant already has. Only a given value
            // overrides it.
            if (size != null) a.Size = size;
            if (!string.IsNullOrEmpty(kind)) a.Kind = kind;
            return Open(a);
        }

        public static bool Open(TileAsk a)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || a == null) return false;
            var ed = doc.Editor;
            try
            {
                // a second editor is refused while one is open
                if (TileEditorRoom.EditorOpenNow)
                {
                    Say(ed, "the Block Editor is open: close it first (Save the Tile or Close), then open the tile again.");
                    return false;
                }

                // the item's name for the tile's book: a tile book is filed under it
                if (string.IsNullOrEmpty(a.ItemName) && !string.IsNullOrEmpty(a.BlockId))
                    try { var blk = Db.BlockJobFirst(a.BlockId); if (blk != null) a.ItemName = blk.Name ?? ""; } catch { }

                // A look needs the variant's size and never asks for a pattern. Only a new tile
                // that is not frame-only goes to the pattern prompt.
                if (a.IsLook)
                {
                    // LOOK: drawn on the variant's own size — no laying pattern is asked, no
                    // frame is typed
                    if (a.Size == null || a.Size.L <= 0 || a.Size.W <= 0)
                    {
                        Say(ed, "a tile is drawn on the variant's size: this variant has none. Give it a size on its card.");
                        return false;
                    }
                }
                else if (a.Existing == null && !a.FrameOnly)
                {
                    // a new tile asks for its laying pattern's name and repeat
                    if (!AskNewSet(ed, a)) return false;
                }

                // the Block Editor is the room: when it cannot open here, the frame path below is
                // the way in
                if (!a.FrameOnly)
                {
                    string editorWhy;
                    // Success here ends the open. On failure the editor's reason is kept, so the
                    // frame path can say why it was taken.
                    if (TileEditorRoom.TryOpen(a, out editorWhy)) return true;
                    a.FrameWhy = editorWhy;
                }
                // A block left named by a failed editor open is dropped before the frame starts,
                // then cleared so it is dropped only once.
                if (!string.IsNullOrEmpty(a.DropBlock))
                {
                    TileEditorRoom.DropBlock(a.DropBlock);
                    a.DropBlock = "";
                }
                if (!string.IsNullOrEmpty(a.FrameWhy))
                    Say(ed, "the Block Editor did not open (" + a.FrameWhy + "): the tile's frame instead.");
                // These are reset so a later open of the same ask tries the Block Editor again,
                // with no stale reason left.
                a.FrameOnly = false;
                a.FrameWhy = "";
                return PieceRun.Start(a);     // the frame of the size: draw in, Enter, then write
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("TileRoom.Open — the tile did not open", ex);
                Say(ed, "the tile did not open: " + ex.Message);
                return false;
            }
        }

        /// <summary>Safe from a Tile Panel button: while a modal window is up, the tile is parked
        /// and LSTILEEDIT queued on the command line, and the command's next word finds it;
        /// otherwise the tile opens through the command runner.</summary>
        public static bool Request(TileAsk a)
        {
            if (a == null) return false;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            // While a modal window is up, the tile cannot open directly. The ask is parked and the
            // command is queued to run once the window closes.
            if (ActCommands.ModalNow)
            {
                // The ask is parked before queuing so the queued command finds it. If queuing
                // throws, it is cleared again so no later LSTILEEDIT picks up a stale ask.
                _pending = a;
                try { QueuedCommand.Mark(); doc.SendStringToExecute("_.LSTILEEDIT ", true, false, true); }
                catch (System.Exception ex)
                {
                    _pending = null;
                    Core.Fault.Note("TileRoom.Request — LSTILEEDIT was not queued behind the window", ex);
                    return false;
                }
                return true;
            }
            ActCommands.Run("LSTILEEDIT", () => { Open(a); });
            return true;
        }

        /// <summary>Parks the tile and queues LSTILEEDIT; the command's next word finds the tile.</summary>
        internal static void QueueFrame(TileAsk a)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || a == null) return;
            _pending = a;
            try { QueuedCommand.Mark(); doc.SendStringToExecute("_.LSTILEEDIT ", true, false, true); }
            catch (System.Exception ex)
            {
                _pending = null;
                Core.Fault.Note("TileRoom.QueueFrame — the frame was not queued", ex);
            }
        }

        /// <summary>
        /// Holds one parked ask at most. A second park before the command runs replaces the first.
        /// </summary>
        private static TileAsk _pending;

        /// <summary>The tile a button parked, for the next LSTILEEDIT to find; taken once.</summary>
        public static TileAsk TakePending()
        {
            var a = _pending;
            // The parked ask is taken once: clearing it means a later, unrelated LSTILEEDIT never
            // reopens it.
            _pending = null;
            return a;
        }

        /// <summary>The ask for one variant of one item: the size the variant's card has, the
        /// pattern it has asked for, and a tile already drawn at that size — a DRAWN pattern makes
        /// the kind pieces. Null without the item.</summary>
        public static TileAsk ForVariant(string blockId, string variantKey)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            var a = new TileAsk { BlockId = blockId, VariantKey = variantKey ?? "" };
            try { var blk = Db.BlockJobFirst(blockId); if (blk != null) a.ItemName = blk.Name ?? ""; } catch { }
            try
            {
                var lay = LaySource.For(blockId, variantKey ?? "");
                if (lay == null) return a;
                a.BondName = lay.PatternName ?? "";
                var pat = string.IsNullOrWhiteSpace(lay.PatternName) ? null : Db.LayingPatternByName(lay.PatternName);
                // A DRAWN pattern returns early. Its size comes from the drawn pieces (W × H), not
                // from the variant's lay spec. With no pieces drawn yet, the size is left unset.
                if (pat != null && string.Equals(pat.Bond, "DRAWN", StringComparison.OrdinalIgnoreCase))
                {
                    // a DRAWN pattern wins the kind: its pieces follow it, whatever the variant's fabric asks
                    a.Kind = "pieces";
                    a.Existing = Db.DrawnPiecesFor(pat.Id);
                    if (a.Existing != null)
                        a.Size = new LaySpec(LayBond.Stack, a.Existing.W, a.Existing.H, LayJoint.OneLine, 0);
                    return a;
                }
                a.Size = lay.Spec;
                // A drawn look is looked up only when both sides are positive. A zero or missing
                // size leaves Existing null, so the door reads "Draw".
                if (lay.Spec != null && lay.Spec.L > 0 && lay.Spec.W > 0)
                    a.Existing = Db.DrawnLookFor(blockId, lay.Spec.L, lay.Spec.W);
            }
            catch (System.Exception ex) { Core.Fault.Note("TileRoom.ForVariant — the variant's tile was not read", ex); }
            return a;
        }

        /// <summary>The tile door's wording: "Edit", not "Draw", wherever the size has a tile already</summary>
        public static string DoorWord(TileAsk a)
        {
            return a != null && a.Existing != null ? EditWord : DrawWord;
        }

        /// <summary>Ask a new tile's laying pattern: its name (the item's name taken for the
        /// default when it has none) and its repeat. False is the escape to the prompt.</summary>
        private static bool AskNewSet(Editor ed, TileAsk a)
        {
            // The default name is, in order: the ask's pattern name, else the item's name plus "
            // Pattern", else "Drawn Pattern". For example, the item "Granite Sett" gives "Granite
            // Sett Pattern".
            var def = string.IsNullOrWhiteSpace(a.PatternName)
                ? ((a.ItemName ?? "").Trim().Length > 0 ? a.ItemName.Trim() + " Pattern" : "Drawn Pattern")
                : a.PatternName.Trim();
            var nameOpt = new PromptStringOptions("\nName the laying pattern <" + def + ">: ") { AllowSpaces = true };
            var nameRes = ed.GetString(nameOpt);
            if (nameRes.Status != PromptStatus.OK) return false;
            // An empty answer takes the default. Escape or cancel returns false, and nothing is
            // set.
            a.PatternName = string.IsNullOrWhiteSpace(nameRes.StringResult) ? def : nameRes.StringResult.Trim();

            // The prompt's default repeat is the variant's size, or 600 on any side that is
            // missing or not positive.
            double w = a.Size != null && a.Size.L > 0 ? a.Size.L : 600;
            double h = a.Size != null && a.Size.W > 0 ? a.Size.W : 600;
            while (true)
            {
                var opt = new PromptStringOptions("\nIts repeat in mm, width x height <" + N(w) + " x " + N(h) + ">: ") { AllowSpaces = true };
                var r = ed.GetString(opt);
                if (r.Status != PromptStatus.OK) return false;
                // An empty answer keeps the default shown. A bad entry asks again, so the loop
                // ends only on a valid repeat, an empty answer, or escape.
                if (string.IsNullOrWhiteSpace(r.StringResult)) break;
                double nw, nh;
                if (ParseRepeat(r.StringResult, out nw, out nh)) { w = nw; h = nh; break; }
                Say(ed, "type the repeat as 600 x 600 (millimetres), or one number for a square.");
            }
            // Whatever bond the variant had, a new tile's size is always a stack bond at the
            // chosen repeat.
            a.Size = new LaySpec(LayBond.Stack, w, h, LayJoint.OneLine, 0);
            return true;
        }

        public static bool ParseRepeat(string s, out double w, out double h)
        {
            w = h = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // "×", "X" and "*" all count as the separator. For example, "600*300" gives 600 × 300,
            // and "450" gives 450 × 450.
            var parts = s.Replace("×", "x").Replace("X", "x").Replace("*", "x")
                         .Split(new[] { 'x' }, StringSplitOptions.RemoveEmptyEntries);
            // Anything with three or more parts, such as "600x300x50", is refused.
            if (parts.Length < 1 || parts.Length > 2) return false;
            if (!double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, Inv, out w)) return false;
            h = w;
            if (parts.Length == 2 && !double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, Inv, out h)) return false;
            // Each side must lie between 20 and 3000 mm, inclusive. For example, "10 x 600" is
            // refused.
            return w >= 20 && h >= 20 && w <= 3000 && h <= 3000;
        }

        /// <summary>The command's open: pick a laid area — its variant's tile opens — or Item names it.</summary>
        public static void Typed()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            var sel = ed.SelectImplied();
            // A selection made before the command runs is used as is. The prompt appears only when
            // nothing was preselected.
            var ids = (sel.Status == PromptStatus.OK && sel.Value != null) ? new List<ObjectId>(sel.Value.GetObjectIds()) : null;
            if (ids == null || ids.Count == 0)
            {
                var kwO = new PromptKeywordOptions("\nEdit the Tile of [Area/Item] <Area>: ") { AllowNone = true };
                kwO.AppendKeywordsToMessage = false;
                kwO.Keywords.Add("Area");
                kwO.Keywords.Add("Item");
                var kw = ed.GetKeywords(kwO);
                if (kw.Status == PromptStatus.Cancel) return;
                // An empty answer or the default falls through to Area. Only Cancel ends the
                // command.
                if (kw.Status == PromptStatus.OK && kw.StringResult == "Item") { TypedItem(ed); return; }
                ids = LayPlacer.Pick(ed, "\nSelect a laid area: its variant's tile opens: ");
            }
            if (ids.Count == 0) return;

            List<LayPlacer.Target> targets;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                targets = LayPlacer.Resolve(tr, doc.Database, ids, LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(doc.Database), null);
                tr.Commit();
            }
            // Only the first picked area with a positive length is used. Other picked areas are
            // ignored.
            var t = targets.FirstOrDefault(x => x.Facts != null && x.Facts.Spec != null && x.Facts.Spec.L > 0);
            if (t == null) { Say(ed, "no hardscape area with a sized variant picked."); return; }
            var a = ForVariant(t.BlockId, t.VariantKey) ?? new TileAsk { BlockId = t.BlockId };
            // For a look, the area's own size and pattern take the place of the variant card's,
            // and the existing look is looked up again at that size.
            if (a.IsLook)
            {
                // the look is drawn on the area's size
                a.Size = t.Facts.Spec;
                // the area's pattern names the look's book when it has one
                a.BondName = t.Facts.PatternName ?? a.BondName;
                a.Existing = Db.DrawnLookFor(t.BlockId, t.Facts.Spec.L, t.Facts.Spec.W);
            }
            Open(a);
        }

        private static void TypedItem(Editor ed)
        {
            var r = ed.GetString(new PromptStringOptions("\nThe item's name (or part of it): ") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(r.StringResult)) return;
            var q = r.StringResult.Trim();
            List<BlockDef> items;
            try { items = Db.GetJobBlocks().Where(b => (b.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList(); }
            catch (System.Exception ex) { Core.Fault.Note("TileRoom.TypedItem — the project's items were not read", ex); items = new List<BlockDef>(); }

            // every matching item, every declared or allocated variant: between more than one,
            // one is chosen
            var cands = new List<Tuple<BlockDef, string>>();
            foreach (var b in items)
            {
                var keys = new List<string>();
                try
                {
                    // Declared variants come first, then allocated ones, with duplicates and empty
                    // keys dropped. This order sets the numbering in the list shown.
                    foreach (var v in Db.GetDeclaredVariants(b.Id)) if (!string.IsNullOrEmpty(v) && !keys.Contains(v)) keys.Add(v);
                    foreach (var v in Db.GetAllocatedVariants(b.Id)) if (!string.IsNullOrEmpty(v) && !keys.Contains(v)) keys.Add(v);
                }
                catch (System.Exception ex) { Core.Fault.Note("TileRoom.TypedItem — " + b.Name + "'s variants were not read", ex); }
                // If reading one item's variants fails, only that item is skipped. The other items
                // still give candidates.
                foreach (var v in keys) cands.Add(Tuple.Create(b, v));
            }
            if (cands.Count == 0) { Say(ed, "no item of this project matching \"" + q + "\" has a variant."); return; }

            int pick = 0;
            if (cands.Count > 1)
            {
                // At most 20 are listed, so only these can be chosen. Narrowing the name is the
                // way to reach the rest.
                int show = Math.Min(cands.Count, 20);
                for (int i = 0; i < show; i++) ed.WriteMessage("\n  " + (i + 1) + "  " + cands[i].Item1.Name + " · " + cands[i].Item2);
                if (cands.Count > show) ed.WriteMessage("\n  … " + (cands.Count - show) + " more: type more of the name");
                var ikw = new PromptIntegerOptions("\nWhich one (1–" + show + ") <1>: ") { AllowNone = true, LowerLimit = 1, UpperLimit = show, DefaultValue = 1, UseDefaultValue = true };
                var ir = ed.GetInteger(ikw);
                if (ir.Status == PromptStatus.Cancel) return;
                // An empty answer takes the first candidate, as the prompt's default shows.
                pick = ir.Status == PromptStatus.OK ? ir.Value - 1 : 0;
            }
            var a = ForVariant(cands[pick].Item1.Id, cands[pick].Item2);
            if (a != null) Open(a);
        }

        private static void Say(Editor ed, string s)
        {
            // Writing to the command line never throws out of here, so a failed message cannot
            // abort the command.
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " The Tile › " + s); } catch { }
        }

        /// <summary>
        /// One decimal at most, with a trailing zero dropped, in invariant culture. For example,
        /// 600 gives "600" and 412.35 gives "412.4".
        /// </summary>
        private static string N(double v) { return Math.Round(v, 1).ToString("0.#", Inv); }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
