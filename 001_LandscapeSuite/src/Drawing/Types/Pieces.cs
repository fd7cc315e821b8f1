/*
 * Reads and writes the LS_PLANT extended data on block references: first an item id, then a name,
 * then prefixed tags such as S:, V: and F:. SizeBook caches each item's domain, name and size list
 * from Db, so scanning many references reads each item only once. Read turns one reference into a
 * PlacedPiece and resolves its size from the tags through SizeStamp, and All collects such pieces
 * from every layout. Stamp rewrites a piece's tags so they carry its size. StampAll, Unstamped,
 * StampDrawing and RestampItem drive these inside a transaction, and the latter two report to the
 * command line through Say.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing.Types
{
    // ---------- les pièces des plantes : lecture et écriture des étiquettes de taille ----------
    internal static class SizePieces
    {
        // ---- les étiquettes d'une pièce ----
        // L'ordre : id, nom, puis les étiquettes (S:/V:/F:…).
        internal static bool ReadTags(DBObject o, out string id, out string name, out List<string> tags)
        {
            // The out values are set before the try, so a caller gets null id and name and an
            // empty list when the read fails or there is no data.
            id = name = null; tags = new List<string>();
            try
            {
                using (ResultBuffer xd = o.GetXDataForApplication("LS_PLANT"))
                {
                    // No LS_PLANT group on the object means it is not a placed piece.
                    if (xd == null) return false;
                    int phase = 0;
                    foreach (TypedValue tv in xd)
                    {
                        // Only string values (code 1000) count, so the leading 1001
                        // application-name entry and any other codes are skipped.
                        if (tv.TypeCode != 1000) continue;
                        string v = tv.Value as string ?? "";
                        // The phase counter assigns positions: for the strings "P12", "Oak",
                        // "S:2m" the id is P12, the name is Oak, and the tags are [S:2m].
                        if (phase == 0) { id = v; phase++; }
                        else if (phase == 1) { name = v; phase++; }
                        else tags.Add(v);
                    }
                }
                // Success needs a non-empty id, so a group whose first string is empty returns
                // false even though its tags were collected.
                return !string.IsNullOrEmpty(id);
            }
            catch { return false; }
        }

        internal static void WriteTags(Database db, Transaction tr, Entity e, string id, string name, IList<string> tags)
        {
            // The application name must be registered before extended data under it can be
            // assigned to the entity.
            HatchPlacer.EnsureRegApp(db, tr);
            // The id and name are always written, with null turned into an empty string, so the
            // positions that ReadTags relies on stay fixed.
            var vals = new List<TypedValue> { new TypedValue(1001, "LS_PLANT"), new TypedValue(1000, id ?? ""), new TypedValue(1000, name ?? "") };
            // Empty tags are dropped, so reading the data back can give fewer tags than were
            // passed in.
            if (tags != null) foreach (string t in tags) if (!string.IsNullOrEmpty(t)) vals.Add(new TypedValue(1000, t));
            // Assigning XData replaces the LS_PLANT group on the entity, and the entity must be
            // open for write.
            using (ResultBuffer xd = new ResultBuffer(vals.ToArray())) e.XData = xd;
        }

        // ---- la pièce, depuis une référence de bloc ----
        // Les tailles d'un article sont LUES UNE FOIS par article ici (non par pièce : mille plants, dix articles, dix lectures).
        internal sealed class SizeBook
        {
            /// <summary>
            /// Size lists are keyed by item id, ignoring case; an item whose read failed is still
            /// cached with an empty list.
            /// </summary>
            private readonly Dictionary<string, List<LandscapeSuite.Data.BlockSize>> _of = new Dictionary<string, List<LandscapeSuite.Data.BlockSize>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The domain is cached per item and is an empty string when no block definition is
            /// found.
            /// </summary>
            private readonly Dictionary<string, string> _dom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// This is filled only as a side effect of DomainOf finding a block definition.
            /// </summary>
            private readonly Dictionary<string, string> _name = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            internal List<LandscapeSuite.Data.BlockSize> Of(string itemId)
            {
                // An empty id gives a fresh empty list that is not cached.
                if (string.IsNullOrEmpty(itemId)) return new List<LandscapeSuite.Data.BlockSize>();
                List<LandscapeSuite.Data.BlockSize> got;
                if (_of.TryGetValue(itemId, out got)) return got;
                got = new List<LandscapeSuite.Data.BlockSize>();
                try
                {
                    string dom = DomainOf(itemId);
                    // Only the furn and soft domains have sizes; other items, lighting among them,
                    // are cached with an empty list.
                    if (dom == "furn" || dom == "soft")
                    {
                        got = Db.GetBlockSizes(itemId) ?? new List<LandscapeSuite.Data.BlockSize>();
                    }
                }
                catch (Exception ex) { Fault.Note("SizePieces — the sizes of " + itemId + " were not read", ex); }
                // The result is cached even after an exception, so a failed read is not retried
                // while this book lives.
                _of[itemId] = got;
                return got;
            }

            internal string DomainOf(string itemId)
            {
                string d;
                // A null id is stored under the empty-string key.
                if (_dom.TryGetValue(itemId ?? "", out d)) return d;
                d = "";
                try
                {
                    BlockDef b = Db.BlockJobFirst(itemId);
                    if (b != null) { d = Domain.Of(b); _name[itemId] = b.Name ?? ""; }
                }
                catch { d = ""; }
                _dom[itemId ?? ""] = d;
                return d;
            }

            internal string NameOf(string itemId)
            {
                // This call is made for its side effect of filling _name.
                DomainOf(itemId);
                string n; return _name.TryGetValue(itemId ?? "", out n) ? n : "";
            }
        }

        internal static PlacedPiece Read(Transaction tr, BlockReference br, SizeBook book)
        {
            // Null or erased references are not pieces.
            if (br == null || br.IsErased) return null;
            string id, name; List<string> tags;
            // Without an LS_PLANT group and a non-empty id the reference is ignored.
            if (!ReadTags(br, out id, out name, out tags)) return null;
            PlacedPiece p = new PlacedPiece { Id = br.ObjectId, ItemId = id, ItemName = name ?? "", Tags = tags };
            try { p.Handle = br.Handle.ToString(); } catch { p.Handle = ""; }
            try
            {
                // For a dynamic block the defining record is used rather than the anonymous one;
                // otherwise the reference's own record is used.
                BlockTableRecord rec = (BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord.IsNull ? br.BlockTableRecord : br.DynamicBlockTableRecord, OpenMode.ForRead);
                p.BlockName = rec.Name; p.BlockId = rec.ObjectId;
            }
            catch { }
            List<LandscapeSuite.Data.BlockSize> v = book == null ? null : book.Of(id);
            // When the item has no sizes, the piece is returned with a null Size and Stamped left
            // false.
            if (v == null || v.Count == 0) return p;   // pas un article-bdd : pas de taille.
            string vid = SizeStamp.TagOf(tags, "V:");
            string resolved = null;
            // A V: tag that is not one of this item's size ids is passed to
            // CountEngine.VariantResolve; if that fails, resolved stays null.
            if (!string.IsNullOrEmpty(vid) && !SizeStamp.IsSizeId(v, vid))
            {
                try { resolved = CountEngine.VariantResolve(vid); } catch { resolved = null; }
            }
            p.Size = SizeStamp.SizeOf(v, vid, resolved, SizeStamp.TagOf(tags, "S:"), SizeStamp.TagOf(tags, "F:"));
            // The piece counts as stamped only when its V: tag already equals the chosen size's
            // id, ignoring case; for example V:abc against size id ABC is stamped.
            p.Stamped = p.Size != null && string.Equals(vid, p.Size.Id, StringComparison.OrdinalIgnoreCase);
            return p;
        }

        internal static List<PlacedPiece> All(Database db, Transaction tr, SizeBook book)
        {
            List<PlacedPiece> outp = new List<PlacedPiece>();
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId rid in bt)
            {
                BlockTableRecord rec; try { rec = (BlockTableRecord)tr.GetObject(rid, OpenMode.ForRead); } catch { continue; }
                // Only layout records such as model and paper space are scanned, so references
                // nested inside block definitions are skipped.
                if (!rec.IsLayout) continue;
                foreach (ObjectId oid in rec)
                {
                    // Checking the class first avoids opening objects that are not block
                    // references.
                    if (oid.ObjectClass == null || !oid.ObjectClass.IsDerivedFrom(RXClassOf.BlockRef)) continue;
                    // A failure on one reference skips that reference only.
                    try { PlacedPiece p = Read(tr, (tr.GetObject(oid, OpenMode.ForRead) as BlockReference), book); if (p != null) outp.Add(p); } catch { }
                }
            }
            return outp;
        }

        // l'écriture : id/nom/toutes les autres étiquettes, la taille comprise.
        internal static bool Stamp(Database db, Transaction tr, PlacedPiece p)
        {
            // Returns false when there is nothing to write: no piece, no resolved size, or already
            // stamped.
            if (p == null || p.Size == null || p.Stamped) return false;
            Entity e = tr.GetObject(p.Id, OpenMode.ForWrite) as Entity;
            if (e == null) return false;
            // The id and name are rewritten unchanged, and SizeStamp.Stamped supplies the new tag
            // list.
            List<string> add = SizeStamp.Stamped(p.Tags, p.Size);
            WriteTags(db, tr, e, p.ItemId, p.ItemName, add);
            // The in-memory piece is updated so a second Stamp call on it returns false.
            p.Tags = add; p.Stamped = true; return true;
        }

        // ---------- LE LANCEUR — un geste : toutes les pièces déjà dans le dessin, estampillées ----------
        internal static void StampAll(Database db, Transaction tr, out int stamped, out int unsure)
        {
            stamped = 0; unsure = 0;
            SizeBook book = new SizeBook();
            foreach (PlacedPiece p in All(db, tr, book))
            {
                // Read already filled the book for this item, so this check reads nothing new.
                if (book.Of(p.ItemId).Count == 0) continue;
                // An unsized piece that still has an S: tag is counted as unsure, because its size
                // words matched no size.
                if (p.Size == null) { if (!string.IsNullOrEmpty(SizeStamp.TagOf(p.Tags, "S:"))) unsure++; continue; }
                if (Stamp(db, tr, p)) stamped++;
            }
        }

        // ---------- les pièces dimensionnées mais non estampillées, groupées par article ----------
        internal static List<LandscapeSuite.Core.Types.TypeFollow.Unstamped> Unstamped(Database db, Transaction tr)
        {
            // got finds an item's group, and all keeps the groups in the order they were first
            // seen.
            Dictionary<string, LandscapeSuite.Core.Types.TypeFollow.Unstamped> got = new Dictionary<string, LandscapeSuite.Core.Types.TypeFollow.Unstamped>(StringComparer.OrdinalIgnoreCase);
            List<LandscapeSuite.Core.Types.TypeFollow.Unstamped> all = new List<LandscapeSuite.Core.Types.TypeFollow.Unstamped>();
            SizeBook book = new SizeBook();
            foreach (PlacedPiece p in All(db, tr, book))
            {
                // Only pieces whose size resolved but is not yet written are grouped.
                if (p.Size == null || p.Stamped) continue;
                LandscapeSuite.Core.Types.TypeFollow.Unstamped u;
                if (!got.TryGetValue(p.ItemId, out u))
                {
                    string nm = book.NameOf(p.ItemId);
                    // The name from the block definition is preferred, with the name stored in the
                    // extended data as the fallback.
                    u = new LandscapeSuite.Core.Types.TypeFollow.Unstamped { ItemId = p.ItemId, ItemName = string.IsNullOrEmpty(nm) ? p.ItemName : nm };
                    got[p.ItemId] = u; all.Add(u);
                }
                u.Count++; u.Handles.Add(p.Handle);
            }
            return all;
        }

        // ---------- LE LANCEUR DESSIN — résumé à l'invite ----------
        internal static int StampDrawing(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            int n = 0, unsure = 0;
            // If RunInDocument returns false, the method returns 0 and prints nothing.
            if (!LandscapeSuite.Core.CommandBridge.RunInDocument(delegate(Autodesk.AutoCAD.ApplicationServices.Document d, Transaction tr)
            {
                StampAll(d.Database, tr, out n, out unsure);
            })) return 0;
            Say(doc, TypeWords.StampLine(n, unsure));
            return n;
        }

        // ---------- RE-ESTAMPER UN ARTICLE — les pièces déjà posées suivent l'article ----------
        // `unsizedToFirst` : les pièces sans taille prennent la première taille de l'article.
        internal static int RestampItem(Autodesk.AutoCAD.ApplicationServices.Document doc, string itemId, bool unsizedToFirst = false)
        {
            if (doc == null || string.IsNullOrEmpty(itemId)) return 0;
            int n = 0;
            LandscapeSuite.Data.BlockSize first = null;
            if (unsizedToFirst)
            {
                // The empty string and true ask PlantSizePick for the first size; a failure is
                // logged and unsized pieces are left as they are.
                try { first = PlantSizePick.For(Db.GetBlockSizes(itemId), "", true); }
                catch (Exception ex) { Fault.Note("SizePieces.RestampItem — the first size was not read; the unsized plants stay as drawn", ex); first = null; }
            }
            bool did = LandscapeSuite.Core.CommandBridge.RunInDocument(delegate(Autodesk.AutoCAD.ApplicationServices.Document d, Transaction tr)
            {
                Database db = d.Database;
                SizeBook book = new SizeBook();
                foreach (PlacedPiece p in All(db, tr, book))
                {
                    if (!string.Equals(p.ItemId, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                    // A piece's own resolved size wins, and first is used only for pieces without
                    // one.
                    LandscapeSuite.Data.BlockSize io = p.Size ?? first;
                    if (io == null) continue;                              // ni dimensionnée ni premier déclinable : on ne touche pas.
                    List<string> add = SizeStamp.Stamped(p.Tags, io);
                    // Pieces whose tags would not change are skipped, so n counts only the pieces
                    // that were rewritten.
                    if (System.Linq.Enumerable.SequenceEqual(add, p.Tags)) continue;
                    Entity e = tr.GetObject(p.Id, OpenMode.ForWrite) as Entity;
                    if (e == null) continue;
                    WriteTags(db, tr, e, p.ItemId, p.ItemName, add);
                    n++;
                }
            });
            // The message is printed only when the transaction ran.
            if (did) Say(doc, "LSSIZESTAMP: " + n + (n == 1 ? " plant wears" : " plants wear") + " its size's words as the project has them now — one Ctrl+Z.");
            return did ? n : 0;
        }

        internal static void Say(Autodesk.AutoCAD.ApplicationServices.Document doc, string line)
        {
            // Any error while writing to the editor is swallowed, so reporting never breaks the
            // command.
            try { if (doc != null && !string.IsNullOrEmpty(line)) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n"); } catch { }
        }
    }

    internal static class RXClassOf
    {
        private static RXClass _br;
        internal static RXClass BlockRef
        {
            // The RXClass of BlockReference is looked up once and then reused by every scan.
            get { return _br ?? (_br = RXObject.GetClass(typeof(BlockReference))); }
        }
    }
}
