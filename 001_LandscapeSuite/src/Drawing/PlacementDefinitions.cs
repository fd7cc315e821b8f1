/*
 * Reads and writes the block definitions a placement puts into an AutoCAD drawing, each carrying a
 * Mark that is parsed from and formatted into the block record's Comments. Ensure reuses a marked
 * definition or imports a new one from its library symbol file. Read walks the block table once
 * and fills a Reading: the definitions, their ids by name, the Changed and Edited Health rows and
 * a tidy plan. UpdateThem, KeepOldLook, PutBack, KeepEdit and Tidy each run Read first and then
 * act on that Reading in the same transaction from CommandBridge.RunInDocument. Geometry strings
 * (GeoSignature, its older V1 form and the Tidy Signature) compare a block with the library's
 * file, and Restamp writes the symbol into each reference's LS_PLANT XData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using static LandscapeSuite.Core.PlacementDefs;
using Verdict = LandscapeSuite.Core.PlacementDefs.Verdict;

namespace LandscapeSuite.Drawing
{
    // The block definitions a placement writes into the drawing. Each one
    // carries a mark in its comments (item, look, symbol, units, version,
    // geometry) that speaks for it later: reuse, redefinition from the
    // library, edit detection, merging of copies and the Health rows.
    internal static class PlacementDefinitions
    {
        /// <summary>
        /// True only for a real, live, local, named block: null, erased, layout, xref, dependent
        /// and anonymous records all fail, so layouts and a dynamic block's anonymous copies are
        /// never read as placement definitions.
        /// </summary>
        private static bool Plain(BlockTableRecord b)
        {
            return b != null && !b.IsErased && !b.IsLayout && !b.IsFromExternalReference
                && !b.IsDependent && !b.IsAnonymous;
        }

        /// <summary>
        /// Collects every plain record whose Comments parse as a Mark. `count` decides, mark by
        /// mark, whether references are counted; Ensure counts only the item and look it is after,
        /// and Show passes null so every Refs stays 0. A record that throws is skipped.
        /// </summary>
        private static List<KeyValuePair<ObjectId, Found>> Marked(
            Transaction tr, BlockTable bt, Func<Mark, bool> count)
        {
            var list = new List<KeyValuePair<ObjectId, Found>>();
            foreach (ObjectId id in bt)
            {
                try
                {
                    BlockTableRecord b = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (!Plain(b)) continue;
                    Mark m = Mark.Parse(b.Comments);
                    if (m == null) continue;
                    int refs = 0;
                    if (count != null && count(m))
                    {
                        // Direct references only, without forcing validity; a failure counts as 0
                        // rather than dropping the definition from the list.
                        try { refs = b.GetBlockReferenceIds(true, false).Count; } catch { refs = 0; }
                    }
                    list.Add(new KeyValuePair<ObjectId, Found>(id,
                        new Found { Name = b.Name, Mark = m, Refs = refs }));
                }
                catch { }
            }
            return list;
        }

        // Whether a name is free, held by one of our placement definitions,
        // or held by something else.
        internal static NameUse Use(Transaction tr, BlockTable bt, string name)
        {
            // Any failure answers His, so a name that cannot be checked is treated as taken, not
            // free.
            try
            {
                if (!bt.Has(name)) return NameUse.Free;
                // Opened with erased records allowed, so a name still held by an erased record is
                // found here and reported as His on the next line.
                BlockTableRecord btr = tr.GetObject(bt[name], OpenMode.ForRead, true) as BlockTableRecord;
                if (btr == null || btr.IsErased) return NameUse.His;
                // Ours only when PresNames classifies the record as a placement definition; a Look
                // or any other block holding the name is His.
                return PresNames.KindOf(btr) == PresNames.DefKind.Placement ? NameUse.Ours : NameUse.His;
            }
            catch { return NameUse.His; }
        }

        // The readable name of a placed block: domain and shelf letters, the
        // item's name and the look's own word, made unique in the block table;
        // a coded name stands in when AutoCAD refuses the readable one.
        internal static string NameFor(Transaction tr, BlockTable bt, string itemId, string categoryId,
            string domainHint, string look, string code, string symId)
        {
            // Failures reading the item or the shelves are noted and fall back: the shelf comes
            // from the categoryId argument, the domain from the hint or "hard", the item name from
            // "Item".
            BlockDef def = null;
            List<Category> cats = null;
            try { def = Db.BlockJobFirst(itemId); } catch (Exception ex) { Fault.Note("PlacementDefinitions — the item's name was not read", ex); }
            try { cats = Db.GetCategoriesFlat(); } catch (Exception ex) { Fault.Note("PlacementDefinitions — the shelves were not read", ex); }
            // The item record's own shelf wins over the categoryId passed in; the argument counts
            // only when the record has none.
            string catId = def != null && !string.IsNullOrEmpty(def.CategoryId) ? def.CategoryId : categoryId;
            Category cat = cats == null ? null : cats.FirstOrDefault(c => c != null && c.Id == catId);
            string dom = domainHint;
            if (string.IsNullOrEmpty(dom))
            {
                // Without a hint the domain is worked out from the item record, or from a BlockDef
                // built from the two ids when the record was not read; an error gives "hard".
                try { dom = Domain.Of(def ?? new BlockDef { Id = itemId, CategoryId = categoryId }, cats ?? new List<Category>()); }
                catch { dom = "hard"; }
            }
            // The look's word: a "code:" look or a sized look uses `code`, a "sym:" look uses its
            // symbol's name, and any other look gets no word.
            string word = null;
            look = look ?? "";
            if (look.StartsWith("code:", StringComparison.Ordinal)) word = code;
            else if (SizeBlocks.IsSizeLook(look)) word = code;       // a sized copy says its size
            else if (look.StartsWith("sym:", StringComparison.Ordinal))
            {
                try
                {
                    var s = string.IsNullOrEmpty(symId) ? null : Db.GetCategorySymbol(symId);
                    word = s == null ? null : s.Name;
                }
                catch { word = null; }
            }
            string baseName = PlacementDefs.TaxonomyName(PlacementDefs.DomainLetters(dom),
                PlacementDefs.ShelfLetters(cat),
                def != null && !string.IsNullOrEmpty(def.Name) ? def.Name : "Item", word);
            // UniqueName tries candidate names against Use, so the result is judged against this
            // transaction's block table.
            string name = PlacementDefs.UniqueName(baseName, n => Use(tr, bt, n));
            // Only a name AutoCAD takes.
            try { SymbolUtilityServices.ValidateSymbolName(name, false); }
            catch
            {
                // ValidateSymbolName threw, so the readable name is replaced by "LS-" and the
                // first eight upper-cased hex digits of a new GUID, made unique the same way.
                ThumbnailService.LogLine("blocknames", "'" + name + "' is no block name AutoCAD takes; a coded one stands in");
                name = PlacementDefs.UniqueName("LS-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(),
                    n => Use(tr, bt, n));
            }
            return name;
        }

        private static string DomainOf(BlockDef def)
        {
            // Unlike Read, which falls back to "soft" for an item it cannot find, a failure here
            // counts as "hard".
            try { return Domain.Of(def); } catch { return "hard"; }
        }

        // An item's definition: reused when a marked one speaks for the item
        // and the look, else imported new from its library symbol with the
        // mark that speaks for it later.
        internal static ObjectId Ensure(Database db, Transaction tr, BlockDef def, string look, out bool reused)
        {
            // Returns the definition id, or ObjectId.Null when nothing could be found or imported;
            // `reused` is true only when an existing marked definition was picked.
            reused = false;
            if (db == null || tr == null || def == null) return ObjectId.Null;
            // An item with no record gets a coded name and no mark.
            if (string.IsNullOrEmpty(def.Id))
            {
                // The coded name is "LS_P_" and eight hex digits; Import gets no mark, so it
                // writes no comments and Marked will not find this definition again.
                def.Name = "LS_P_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                return Import(db, tr, def, def.Name, null);
            }
            // A null look is built from the item's domain, symbol and light variant; an empty
            // string is a look of its own and is used as given.
            if (look == null) look = PlacementDefs.LookKey(DomainOf(def), def.SymbolId, def.PlacementLightVariantId);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // References are counted only for marks of this item (case-insensitive) with exactly
            // this look; the others are listed with Refs 0.
            var marked = Marked(tr, bt, mk => string.Equals(mk.Item, def.Id, StringComparison.OrdinalIgnoreCase)
                                              && (mk.Look ?? "") == look);
            // Choose sees every marked definition in the drawing, with the item id and look, and
            // returns null when none may be reused.
            Found pick = PlacementDefs.Choose(marked.Select(f => f.Value), def.Id, look);
            if (pick != null)
            {
                reused = true;
                def.Name = pick.Name;                 // rewritten even when the table holds it already
                // The picked Found is matched by reference, so this is the id of that very entry
                // in `marked`.
                ObjectId reusedId = marked.First(f => f.Value == pick).Key;
                // The record follows the symbol the block actually draws; a
                // mark that records another symbol leaves the placement unstamped.
                def.SymbolUnknown = false;
                if (!string.IsNullOrEmpty(pick.Mark.Sym))
                {
                    // The mark's symbol is taken only when RecordHolds agrees; otherwise SymbolId
                    // is emptied and SymbolUnknown set, so the caller places the block unstamped.
                    if (RecordHolds(tr, reusedId, pick.Mark)) def.SymbolId = pick.Mark.Sym;
                    else
                    {
                        def.SymbolId = "";
                        def.SymbolUnknown = true;
                        ThumbnailService.LogLine("blocknames", "Ensure — " + pick.Name
                            + " records a symbol its block does not draw: placed unstamped, the symbol row speaks");
                    }
                }
                // An empty Units in the mark leaves the item's own Units as they were.
                if (!string.IsNullOrEmpty(pick.Mark.Units)) def.Units = pick.Mark.Units;
                return reusedId;
            }
            def.SymbolUnknown = false;
            // PlacementSize is passed as the code word, and no domain hint is given, so NameFor
            // works the domain out itself.
            string name = NameFor(tr, bt, def.Id, def.CategoryId, null, look, def.PlacementSize, def.SymbolId);
            Mark mark = new Mark { Item = def.Id, Look = look,
                Sym = def.SymbolId ?? "", Units = def.Units ?? "" };
            ObjectId id = Import(db, tr, def, name, mark);
            // def.Name changes only when the import succeeded; on a missing file the caller gets
            // Null and the old name stays.
            if (!id.IsNull) def.Name = name;
            if (!id.IsNull && look.StartsWith("code:", StringComparison.Ordinal))
                LightInkDefs.RebuildNow(tr, id, def.Id, look.Substring(5));
            return id;
        }

        private static ObjectId Import(Database db, Transaction tr, BlockDef def, string name, Mark mark)
        {
            // Without a readable source file nothing is inserted and Null is returned, so every
            // caller tests IsNull.
            string path = BlockPlacer.SourcePathOf(def);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return ObjectId.Null;
            ObjectId id;
            // A side database without a document is read (DXF through WorkingKeep, anything else
            // through SafeRead), and its model space becomes a new block named `name`; the side
            // database is disposed once the insert is done.
            using (Database src = new Database(false, true))
            {
                if (path.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(src, path, "PlacementDefinitions");
                else SafeRead.Read(src, path, FileOpenMode.OpenForReadAndAllShare, true);
                id = db.Insert(name, src, false);
            }
            // The mark carries the symbol file's version and the block's own geometry.
            if (mark != null && !id.IsNull)
            {
                // The version stored is that of the file the block was actually made from.
                mark.Ver = LandscapeSuite.Core.SymbolVersion.Of(path, true) ?? "";
                try
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                    // Geo is taken from the inserted block itself, so a fresh mark and the block
                    // match until the block is edited; Kept is cleared. A failure here is noted,
                    // and the id is still returned with the comments unwritten.
                    mark.Geo = GeoSignature(tr, btr);
                    mark.Kept = "";
                    btr.Comments = mark.Format();
                }
                catch (Exception ex) { Fault.Note("PlacementDefinitions — the marker was not written on " + name, ex); }
            }
            return id;
        }

        // ── Make this current ─────────────────────────────────────────────

        // Redefine the item's placed block from its library symbol when the
        // mark records another symbol; every reference wearing it is
        // restamped with the symbol.
        internal static ObjectId Wear(Database db, Transaction tr, BlockDef def)
        {
            if (def == null) return ObjectId.Null;
            // Symbol and units are held here because Ensure, when it reuses a block, overwrites
            // def.SymbolId and def.Units from that block's mark.
            string sym = def.SymbolId;
            string units = def.Units;
            bool reused;
            ObjectId id = Ensure(db, tr, def, null, out reused);
            // Nothing more to do when nothing was found, when the block was just imported from the
            // current symbol, or when the item has no symbol.
            if (id.IsNull || !reused || string.IsNullOrEmpty(sym)) return id;
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            Mark m = Mark.Parse(btr.Comments);
            // Stops when the mark already records this symbol (case-insensitive) and Ensure did
            // not flag the recorded symbol as one the block does not draw.
            if (m == null || (string.Equals(m.Sym, sym, StringComparison.OrdinalIgnoreCase) && !def.SymbolUnknown)) return id;
            // Only the item's own source paths decide the file, so the redefinition draws from the
            // item's symbol file.
            string path = BlockPlacer.SourcePathOf(new BlockDef { SourceRelPath = def.SourceRelPath, SourceAbsPath = def.SourceAbsPath });
            string why;
            // A refused redefinition is logged and the block is still returned for placing, with
            // its mark unchanged.
            if (!Redefine(db, tr, id, path, out why))
            {
                ThumbnailService.LogLine("blocknames", "Wear — " + btr.Name + " was not redefined: " + why);
                return id;
            }
            // The mark now speaks for the new symbol and file version; Keep is cleared so an
            // earlier "keep the old look" no longer silences Health.
            m.Sym = sym; m.Units = units ?? ""; m.Ver = LandscapeSuite.Core.SymbolVersion.Of(path, true) ?? ""; m.Keep = "";
            // Geo is read after Redefine, so it reflects the library content now in the block.
            m.Geo = GeoSignature(tr, btr); m.Kept = "";
            // The record was opened for read before Redefine; it is upgraded only when not already
            // writable.
            if (!btr.IsWriteEnabled) btr.UpgradeOpen();
            btr.Comments = m.Format();
            // References are restamped only after the mark is written, using the symbol held
            // before Ensure ran.
            Restamp(tr, RefsWearing(tr, db, id), sym);
            // The values held before Ensure are put back on the item, since Ensure may have
            // replaced them with the old mark's.
            def.SymbolId = sym;
            def.Units = units;
            def.SymbolUnknown = false;
            return id;
        }

        // Re-make a placed block's definition in place from a library symbol
        // file: the file is inserted under a temporary name, its entities are
        // cloned over the emptied target, the temporary is erased, and every
        // live reference is marked modified so it draws the new geometry.
        internal static bool Redefine(Database db, Transaction tr, ObjectId targetId, string path, out string why)
        {
            // Returns false with `why` set and the target left as it was when the file is missing,
            // the target is dynamic, or the inserted symbol turns out to be dynamic.
            why = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { why = "the symbol file is not there (" + (path ?? "no path") + ")"; return false; }
            BlockTableRecord target = (BlockTableRecord)tr.GetObject(targetId, OpenMode.ForRead);
            if (target.IsDynamicBlock) { why = "a dynamic block is redefined only by AutoCAD's own INSERT"; return false; }
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // The temporary name is "LS_TMP_" and eight hex digits, made unique against this block
            // table.
            string tempName = PlacementDefs.UniqueName("LS_TMP_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(),
                n => Use(tr, bt, n));
            ObjectId tempId;
            using (Database src = new Database(false, true))
            {
                if (path.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(src, path, "PlacementDefinitions");
                else SafeRead.Read(src, path, FileOpenMode.OpenForReadAndAllShare, true);
                tempId = db.Insert(tempName, src, false);
            }
            BlockTableRecord temp = (BlockTableRecord)tr.GetObject(tempId, OpenMode.ForWrite);
            if (temp.IsDynamicBlock)
            {
                // A dynamic library symbol is not cloned over a plain block; the temporary copy is
                // erased and the target keeps its old content.
                temp.Erase();
                why = "the library's symbol is now a dynamic block";
                return false;
            }
            if (!target.IsWriteEnabled) target.UpgradeOpen();
            // Every live entity of the target is erased first, so after the clone the target holds
            // only the library's content; entities already erased are skipped.
            foreach (ObjectId e in target) { Entity ent = tr.GetObject(e, OpenMode.ForWrite, true) as Entity; if (ent != null && !ent.IsErased) ent.Erase(); }
            // The library content is cloned within this database into the target.
            var moveIds = new ObjectIdCollection();
            foreach (ObjectId e in temp) moveIds.Add(e);
            if (moveIds.Count > 0)
            {
                var map = new IdMapping();
                // DeepCloneObjects with the target as owner copies the temporary block's entities
                // into the target within this database.
                db.DeepCloneObjects(moveIds, targetId, map, false);
            }
            // The base point and insertion units follow the library; a failure to set either is
            // ignored and the target keeps its own.
            try { target.Origin = temp.Origin; } catch { }
            try { target.Units = temp.Units; } catch { }
            temp.Erase();                                 // the cloned entities stay
            // Cached extents and previews for the target are dropped, as they describe the
            // geometry just replaced.
            SafeExtents.Forget(targetId);
            BlockPlacer.ForgetGhost(targetId);
            foreach (ObjectId refId in RefsWearing(tr, db, targetId))
            {
                try
                {
                    BlockReference rf = tr.GetObject(refId, OpenMode.ForWrite) as BlockReference;
                    // Each reference is told its graphics changed so it redraws with the new
                    // content; a reference that cannot be opened is skipped.
                    if (rf != null) rf.RecordGraphicsModified(true);
                }
                catch { }
            }
            // Called last, once the target holds its new content.
            LightInkDefs.AfterRedefine(tr, targetId);
            return true;
        }

        // Every reference that wears this definition: direct and nested ones,
        // those of a dynamic block's anonymous copies, and those of the
        // Presentation Looks drawn from it.
        internal static List<ObjectId> RefsWearing(Transaction tr, Database db, ObjectId defId)
        {
            // Any failure is noted and the ids gathered so far are returned, so a caller may get a
            // partial list.
            var ids = new List<ObjectId>();
            try
            {
                BlockTableRecord b = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
                // Nested references are included, so a placement inside another block is counted
                // and restamped too.
                foreach (ObjectId id in b.GetBlockReferenceIds(true, true)) ids.Add(id);   // direct + nested
                ids.AddRange(AnonRefs(tr, b));                                              // plus a dynamic block's copies
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Looks are matched by this block's name as recorded in each Look's comments, and
                // their references are added too.
                foreach (ObjectId look in LooksOf(tr, bt, b.Name))
                {
                    foreach (ObjectId id in ((BlockTableRecord)tr.GetObject(look, OpenMode.ForRead))
                        .GetBlockReferenceIds(true, true)) ids.Add(id);
                }
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.RefsWearing", ex); }
            return ids;
        }

        // A dynamic block's anonymous copies, by the ids the block reports.
        private static List<ObjectId> AnonCopies(BlockTableRecord b)
        {
            // Empty for a null or non-dynamic block; null and erased ids reported by the block are
            // left out.
            var list = new List<ObjectId>();
            try
            {
                if (b == null || !b.IsDynamicBlock) return list;
                foreach (ObjectId id in b.GetAnonymousBlockIds())
                    if (!id.IsNull && !id.IsErased) list.Add(id);
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.AnonCopies", ex); }
            return list;
        }

        private static List<ObjectId> AnonRefs(Transaction tr, BlockTableRecord b)
        {
            var ids = new List<ObjectId>();
            // A copy that cannot be opened adds nothing; the others still count.
            foreach (ObjectId anonId in AnonCopies(b))
            {
                try
                {
                    BlockTableRecord ar = (BlockTableRecord)tr.GetObject(anonId, OpenMode.ForRead);
                    foreach (ObjectId id in ar.GetBlockReferenceIds(true, true)) ids.Add(id);
                }
                catch { }
            }
            return ids;
        }

        // How many placed references a dynamic block's copies carry.
        private static int AnonPlaced(Transaction tr, ObjectId defId)
        {
            // Used by the Health rows so a dynamic block's count includes references that point at
            // its anonymous copies.
            try { return AnonRefs(tr, (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead)).Count; }
            catch { return 0; }
        }

        // Whether the symbol a mark records may stamp the placements: judged
        // against the library's symbol and the block's own geometry.
        internal static bool RecordHolds(Transaction tr, ObjectId defId, Mark m)
        {
            // Holds when there is nothing to judge: no mark or no recorded symbol. Coded and sized
            // looks also hold, on the next line.
            if (m == null || string.IsNullOrEmpty(m.Sym)) return true;
            string look = m.Look ?? "";
            if (look.StartsWith("code:", StringComparison.Ordinal) || SizeBlocks.IsSizeLook(look))
                return true;                                          // no symbol file of their own
            try
            {
                Lib lib = LibraryOf(m);
                // Without a library entry the verdict is Unknown, and SymbolTruth makes the final
                // call.
                Verdict v = lib == null ? Verdict.Unknown : VerdictOf(tr, defId, m, lib);
                bool same = lib != null && string.Equals(lib.Sym ?? "", m.Sym, StringComparison.OrdinalIgnoreCase);
                bool edited = false;
                // Editing can be judged only when the mark carries a geometry value; otherwise
                // `edited` stays false.
                if (!string.IsNullOrEmpty(m.Geo))
                {
                    string v1, v2; GeoNow(tr, (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead), m, out v1, out v2);
                    // The library's geometry joins the comparison only when the library still has
                    // the recorded symbol in the same units; otherwise EditedNow is given null.
                    string now = same && UnitsSame(m.Units, lib.Units)
                        ? SymbolGeo(lib.Path, lib.Ver) : null;
                    edited = EditedNow(m, v1, v2, now);
                }
                return SymbolTruth.RecordHolds(m, v, same, edited);
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.RecordHolds", ex); return true; }
        }

        // The block's geometry now: always in the current form, and in the
        // old form only when the mark still holds an old-form value.
        private static void GeoNow(Transaction tr, BlockTableRecord btr, Mark m,
            out string v1, out string v2)
        {
            // Example: a mark whose Geo already has the current form and no Kept value gets only
            // v2; one whose Geo has the old form also gets v1, so the comparison is made in the
            // form the mark holds.
            v1 = null;
            v2 = GeoSignature(tr, btr);
            if (m != null && (!IsV2(m.Geo) || (!string.IsNullOrEmpty(m.Kept) && !IsV2(m.Kept))))
                v1 = GeoSignatureV1(tr, btr);
        }

        private static Verdict VerdictOf(Transaction tr, ObjectId defId, Mark m, Lib lib)
        {
            // Judge compares the mark with the library's symbol and version; only a Changed
            // verdict is examined further.
            Verdict v = PlacementDefs.Judge(m, lib.Sym, lib.Ver);
            if (v != Verdict.Changed) return v;
            // The library's version moved: the geometry decides.
            string a = SymbolGeo(lib.Path, lib.Ver);
            // With no library geometry the verdict stays Changed.
            if (string.IsNullOrEmpty(a)) return v;
            string b = null;
            // a current-form mark carries its own shape; no block is read
            if (!IsV2(m.Geo))
            {
                try { b = GeoSignature(tr, (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead)); }
                catch { b = null; }
            }
            // ByGeometry settles a Changed verdict from the library's shape, its units and the
            // block's shape.
            return PlacementDefs.ByGeometry(v, m, lib.Units, a, b);
        }

        // Every Presentation Look whose source name is this one.
        private static List<ObjectId> LooksOf(Transaction tr, BlockTable bt, string name)
        {
            var list = new List<ObjectId>();
            foreach (ObjectId id in bt)
            {
                try
                {
                    BlockTableRecord b = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    // Only plain records that PresNames classes as Looks are considered; the
                    // source name in their comments is compared case-insensitively.
                    if (!Plain(b) || PresNames.KindOf(b) != PresNames.DefKind.Look) continue;
                    if (string.Equals(PresNames.SourceNameOf(b.Comments), name, StringComparison.OrdinalIgnoreCase))
                        list.Add(id);
                }
                catch { }
            }
            return list;
        }

        // Point the Looks drawn from a definition at its new name (in the
        // Look's mark only).
        internal static int RepointLooks(Transaction tr, BlockTable bt, string oldName, string newName)
        {
            // Returns how many Look records were rewritten; each Look is opened for write, and a
            // Look whose comments hold no "src:" entry for the old name is skipped.
            int n = 0;
            foreach (ObjectId id in LooksOf(tr, bt, oldName))
            {
                try
                {
                    BlockTableRecord b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                    string c = b.Comments ?? "";
                    // The search ignores case and takes the first occurrence only.
                    int at = c.IndexOf("src:" + oldName, StringComparison.OrdinalIgnoreCase);
                    if (at < 0) continue;
                    // The 4 is the length of "src:". Example: comments "k src:Old x" with oldName
                    // "Old" and newName "New" become "k src:New x"; the rest of the comments is
                    // kept.
                    b.Comments = c.Substring(0, at) + "src:" + newName + c.Substring(at + 4 + oldName.Length);
                    n++;
                }
                catch (Exception ex) { Fault.Note("PlacementDefinitions — a Look's source was not renamed", ex); }
            }
            return n;
        }

        // Every reference with an LS_PLANT record gets the library's symbol
        // on its Y: line; several Y: lines collapse into one, and a reference
        // without a record is left alone.
        private static void Restamp(Transaction tr, IEnumerable<ObjectId> refs, string symId)
        {
            // An empty symbol id leaves every reference untouched.
            if (string.IsNullOrEmpty(symId)) return;
            foreach (ObjectId id in refs)
            {
                try
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased) continue;
                    // A reference without LS_PLANT XData is not one of ours to stamp and is
                    // skipped.
                    ResultBuffer xd = e.GetXDataForApplication("LS_PLANT");
                    if (xd == null) continue;
                    var vals = new List<TypedValue>();
                    bool have = false;
                    // Other values keep their order. Example: [app, "A:1", "Y:s1", "Y:s2"] with
                    // symbol S becomes [app, "A:1", "Y:S"]: the first Y: line is replaced in place
                    // and later ones are dropped.
                    foreach (TypedValue t in xd)
                    {
                        string s = t.Value as string;
                        if (t.TypeCode == (int)DxfCode.ExtendedDataAsciiString && s != null && s.StartsWith("Y:", StringComparison.Ordinal))
                        {
                            if (!have) { vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "Y:" + symId)); have = true; }
                            continue;                               // later Y: lines collapse into the one
                        }
                        vals.Add(t);
                    }
                    // A record with no Y: line gets one at the end.
                    if (!have) vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "Y:" + symId));
                    if (!e.IsWriteEnabled) e.UpgradeOpen();
                    // Writing XData replaces this application's data on the entity; errors are
                    // noted per reference and the rest go on.
                    e.XData = new ResultBuffer(vals.ToArray());
                }
                catch (Exception ex) { Fault.Note("PlacementDefinitions.Restamp", ex); }
            }
        }

        // The library symbol a mark speaks for now: a coded look asks its
        // light's mark, a plain look the item's current symbol; hatches,
        // linear and made symbols have no block file.
        internal static Lib LibraryOf(Mark m)
        {
            // Returns null for a null mark, for a symbol that is not a plain block file (hatch,
            // linear or made), for an unknown symbol, or on any error.
            if (m == null) return null;
            try
            {
                string sym = m.Sym;
                string look = m.Look ?? "";
                // A coded look follows its light's mark: the text after "code:" is the variant,
                // and the mark's symbol stays when the light has none.
                if (look.StartsWith("code:", StringComparison.Ordinal))
                {
                    string light = Db.LightMarkOf(look.Substring(5));
                    if (!string.IsNullOrEmpty(light)) sym = light;
                }
                else if (look.Length == 0)
                {
                    BlockDef def = Db.BlockJobFirst(m.Item);
                    if (def != null && !string.IsNullOrEmpty(def.SymbolId))
                    {
                        CategorySymbol now = Db.GetCategorySymbol(def.SymbolId);
                        if (now != null && !now.IsHatch && !now.IsLinear && now.Made == null) sym = now.Id;
                    }
                }
                CategorySymbol s = string.IsNullOrEmpty(sym) ? null : Db.GetCategorySymbol(sym);
                if (s == null || s.IsHatch || s.IsLinear || s.Made != null) return null;
                // The path comes from the symbol's relative path only, and the version is read
                // with false, unlike the true used when a mark is written.
                string path = BlockPlacer.SourcePathOf(new BlockDef { SourceRelPath = s.SourceRelPath });
                return new Lib { Sym = s.Id, SymName = s.Name, Units = s.Units, Path = path,
                    Ver = LandscapeSuite.Core.SymbolVersion.Of(path, false) };
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.LibraryOf — " + m.Item, ex); return null; }
        }

        // ----- The reading of the drawing's placed blocks -------------------

        internal static Reading Read(Database db, Transaction tr, string path, bool allSigs)
        {
            // With one flag, the same value asks both for every signature and for forced reference
            // validity.
            return Read(db, tr, path, allSigs, allSigs);
        }

        // One pass over the block table: every placement definition (and
        // legacy sized one) with its item, look, references and signature,
        // the tidy plan, and the Health rows of changed and edited blocks.
        internal static Reading Read(Database db, Transaction tr, string path, bool allSigs, bool forceRefs)
        {
            // Three passes follow: sort the table into placed definitions and Looks, describe each
            // placed one, then build the Health rows and item names. All reads happen in the
            // caller's transaction.
            var rd = new Reading { Path = path ?? "" };
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Keyed by the source name a Look records; the first Look seen for a source is kept
            // and later ones are ignored.
            var lookOf = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);   // source name -> its Look
            var placed = new List<KeyValuePair<ObjectId, BlockTableRecord>>();
            foreach (ObjectId id in bt)
            {
                try
                {
                    BlockTableRecord b = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (!Plain(b)) continue;
                    PresNames.DefKind kind = PresNames.KindOf(b);
                    // Legacy sized blocks are read by their name even when PresNames does not
                    // class them as placements.
                    if (kind == PresNames.DefKind.Placement || SizeBlocks.IsLegacyName(b.Name))
                        placed.Add(new KeyValuePair<ObjectId, BlockTableRecord>(id, b));
                    else if (kind == PresNames.DefKind.Look)
                    {
                        string source = PresNames.SourceNameOf(b.Comments);
                        if (!string.IsNullOrEmpty(source) && !lookOf.ContainsKey(source)) lookOf[source] = id;
                    }
                }
                catch { }
            }
            // Domain per item, so each item's record is read once however many unmarked blocks it
            // has.
            var domains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in placed)
            {
                BlockTableRecord b = p.Value;
                bool legacySize = SizeBlocks.IsLegacyName(b.Name);
                // Legacy is true for a legacy placement name or a legacy sized name.
                var x = new DefInfo { Name = b.Name, Legacy = PresNames.IsLegacyPlacementName(b.Name) | legacySize,
                    Mark = Mark.Parse(b.Comments) };
                x.LookSource = lookOf.ContainsKey(b.Name);
                try { x.Dynamic = b.IsDynamicBlock; } catch { x.Dynamic = false; }
                ObjectIdCollection refs = null;
                // forceRefs is passed as forceValidity; a failure counts as no references.
                try { refs = b.GetBlockReferenceIds(true, forceRefs); } catch { refs = null; }
                x.Refs = refs == null ? 0 : refs.Count;
                if (x.Mark != null)
                {
                    x.Item = x.Mark.Item;
                    x.Look = x.Mark.Look ?? "";
                    x.Sym = x.Mark.Sym;
                }
                else
                {
                    // An unmarked block speaks through the record of one of its
                    // first few references (or of its Look's references).
                    var sample = new List<ObjectId>();
                    if (refs != null)
                        foreach (ObjectId r in refs) { sample.Add(r); if (sample.Count >= 6) break; }
                    ObjectId lookId;
                    if (sample.Count == 0 && x.LookSource && lookOf.TryGetValue(b.Name, out lookId))
                    {
                        try
                        {
                            foreach (ObjectId r in ((BlockTableRecord)tr.GetObject(lookId, OpenMode.ForRead)).GetBlockReferenceIds(true, true))
                            { sample.Add(r); if (sample.Count >= 6) break; }
                        }
                        catch { }
                    }
                    foreach (ObjectId r in sample)
                    {
                        try
                        {
                            Entity e = tr.GetObject(r, OpenMode.ForRead) as Entity;
                            if (e == null || e.IsErased) continue;
                            string item = BlockPlacer.PlantIdOfEntity(e);
                            // The first sampled reference with an item id decides item, symbol and
                            // look, and the loop stops there (the break below); a block whose
                            // samples carry no item id keeps an empty Item.
                            if (string.IsNullOrEmpty(item)) continue;
                            x.Item = item;
                            x.Sym = CountEngine.SymbolIdFromXData(e) ?? "";
                            string vid = HatchPlacer.ReadVariantId(e);
                            string dom;
                            if (!domains.TryGetValue(item, out dom))
                            {
                                try
                                {
                                    BlockDef bd = Db.BlockJobFirst(item);
                                    // An item no longer in the database counts as "soft".
                                    dom = bd == null ? "soft" : DomainOf(bd);
                                }
                                catch { dom = "soft"; }
                                domains[item] = dom;
                            }
                            // Only the "light" domain passes the variant id into the look key.
                            x.Look = PlacementDefs.LookKey(dom, x.Sym, dom == "light" ? vid : null);
                            if (legacySize)
                            {
                                List<BlockSize> sizes = null;
                                try { sizes = Db.GetBlockSizes(item); } catch { sizes = null; }
                                // The size is the reference's variant when it is one of the item's
                                // sizes, otherwise one worked out from the legacy name; without
                                // either, the look is keyed "LS_T_" plus the code from the name.
                                BlockSize size = sizes != null && SizeStamp.IsSizeId(sizes, vid)
                                    ? sizes.First(s => string.Equals(s.Id, vid, StringComparison.OrdinalIgnoreCase))
                                    : SizeBlocks.SizeOfLegacy(b.Name, sizes);
                                string code, tail;
                                SizeBlocks.LegacyParts(b.Name, out code, out tail);
                                x.Look = SizeBlocks.LookOf(size != null ? size.Id : "LS_T_" + code);
                                // A sized look has no symbol file of its own, so Sym is emptied.
                                x.Sym = "";
                            }
                            break;
                        }
                        catch { }
                    }
                }
                rd.Defs.Add(x);
                // Names are keys without regard to case, so a later record whose name differs only
                // in case would replace the earlier id.
                rd.IdOf[b.Name] = p.Key;
            }
            // Signatures: every copy when asked, else only where an item's
            // look has more than one copy.
            var copies = rd.Defs.Where(x => !string.IsNullOrEmpty(x.Item))
                .GroupBy(x => x.Item.ToUpperInvariant() + "\n" + x.Look)
                .ToDictionary(g => g.Key, g => g.Count());
            foreach (DefInfo x in rd.Defs)
            {
                // Dynamic definitions and ones with no item never get a signature.
                if (string.IsNullOrEmpty(x.Item) || x.Dynamic) continue;
                int n;
                copies.TryGetValue(x.Item.ToUpperInvariant() + "\n" + x.Look, out n);
                if (allSigs || n >= 2)
                {
                    try { x.Sig = Signature(tr, (BlockTableRecord)tr.GetObject(rd.IdOf[x.Name], OpenMode.ForRead)); }
                    catch { x.Sig = null; }
                }
            }
            // The plan is made without a library probe; Tidy makes its own with one.
            rd.Tidy = PlacementDefs.Plan(rd.Defs, null);
            // Library entries are cached per item, look and symbol; a null result is cached too,
            // so a missing library is asked for only once.
            var libs = new Dictionary<string, Lib>(StringComparer.OrdinalIgnoreCase);
            var changedRows = new Dictionary<string, BlockNameRows.Changed>(StringComparer.OrdinalIgnoreCase);
            foreach (DefInfo x in rd.Defs)
            {
                if (x.Mark == null) continue;
                Lib lib;
                string key = x.Mark.Item + "\n" + x.Mark.Look + "\n" + x.Mark.Sym;
                if (!libs.TryGetValue(key, out lib))
                {
                    lib = LibraryOf(x.Mark);
                    libs[key] = lib;
                }
                if (lib == null) continue;
                Verdict v = VerdictOf(tr, rd.IdOf[x.Name], x.Mark, lib);
                // Only Changed and OtherSymbol verdicts make a row.
                if (v != Verdict.Changed && v != Verdict.OtherSymbol) continue;
                BlockNameRows.Changed row;
                // One row per item (case-insensitive); each further block of the item adds its
                // name and its references to that row.
                if (!changedRows.TryGetValue(x.Mark.Item, out row))
                {
                    row = new BlockNameRows.Changed { Item = x.Mark.Item, NowSymName = lib.SymName, NowSym = lib.Sym,
                        MarkSym = x.Mark.Sym, MarkVer = x.Mark.Ver };
                    changedRows[x.Mark.Item] = row;
                    rd.Changed.Add(row);
                }
                row.Blocks.Add(x.Name);
                // Placed counts direct references, those of a dynamic block's anonymous copies
                // and, further down, the references of its Look.
                row.Placed += x.Refs + (x.Dynamic ? AnonPlaced(tr, rd.IdOf[x.Name]) : 0);
                if (v == Verdict.OtherSymbol)
                {
                    row.OtherSymbol = true;
                    try
                    {
                        CategorySymbol was = Db.GetCategorySymbol(x.Mark.Sym);
                        if (was != null) row.WasSymName = was.Name;
                    }
                    catch { }
                }
                if (x.Dynamic) row.Dynamic = true;
                if (x.LookSource)
                {
                    row.Dressed = true;
                    ObjectId lookId;
                    if (lookOf.TryGetValue(x.Name, out lookId))
                    {
                        try { row.Placed += ((BlockTableRecord)tr.GetObject(lookId, OpenMode.ForRead)).GetBlockReferenceIds(true, true).Count; }
                        catch { }
                    }
                }
            }
            var editedRows = new Dictionary<string, BlockNameRows.Edited>(StringComparer.OrdinalIgnoreCase);
            foreach (DefInfo x in rd.Defs)
            {
                // Blocks without a recorded geometry and sized looks are never reported as edited.
                if (x.Mark == null || string.IsNullOrEmpty(x.Mark.Geo) || SizeBlocks.IsSizeLook(x.Mark.Look)) continue;
                string v2 = null;
                string v1 = null;
                try { GeoNow(tr, (BlockTableRecord)tr.GetObject(rd.IdOf[x.Name], OpenMode.ForRead), x.Mark, out v1, out v2); }
                catch { v2 = null; v1 = null; }
                // The first test, without library geometry, drops unedited blocks before any
                // library file is read.
                if (!EditedNow(x.Mark, v1, v2, null)) continue;
                Lib lib;
                string key = x.Mark.Item + "\n" + x.Mark.Look + "\n" + x.Mark.Sym;
                if (!libs.TryGetValue(key, out lib))
                {
                    lib = LibraryOf(x.Mark);
                    libs[key] = lib;
                }
                string now = null;
                // Library geometry joins the second test only when the library still holds the
                // recorded symbol in the same units; that test alone decides whether a row is
                // made.
                if (lib != null && string.Equals(lib.Sym ?? "", x.Mark.Sym ?? "", StringComparison.OrdinalIgnoreCase)
                    && UnitsSame(x.Mark.Units, lib.Units))
                    now = SymbolGeo(lib.Path, lib.Ver);
                if (!EditedNow(x.Mark, v1, v2, now)) continue;
                BlockNameRows.Edited row;
                if (!editedRows.TryGetValue(x.Mark.Item, out row))
                {
                    row = new BlockNameRows.Edited { Item = x.Mark.Item };
                    editedRows[x.Mark.Item] = row;
                    rd.Edited.Add(row);
                }
                row.Blocks.Add(x.Name);
                row.Placed += x.Refs + (x.Dynamic ? AnonPlaced(tr, rd.IdOf[x.Name]) : 0);
                if (x.Dynamic) row.Dynamic = true;
            }
            // Names are looked up once per distinct item (case-insensitive); an item whose record
            // is gone or nameless gets a fixed wording.
            foreach (string item in rd.Defs.Select(x => x.Item).Where(i => !string.IsNullOrEmpty(i))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string name = null;
                try
                {
                    BlockDef bd = Db.BlockJobFirst(item);
                    name = bd == null ? null : bd.Name;
                }
                catch { name = null; }
                rd.Names[item] = string.IsNullOrEmpty(name) ? "An item no longer in the project" : name;
            }
            // Rows made before the names were known take them now, falling back to the item id.
            foreach (BlockNameRows.Changed c in rd.Changed)
            {
                string n;
                c.Name = rd.Names.TryGetValue(c.Item, out n) ? n : c.Item;
            }
            foreach (BlockNameRows.Edited e in rd.Edited)
            {
                string n;
                e.Name = rd.Names.TryGetValue(e.Item, out n) ? n : e.Item;
            }
            return rd;
        }

        // The signature Tidy compares copies by: each entity's kind, layer,
        // colour, linetype, weight, extents and its own few facts.
        internal static string Signature(Transaction tr, BlockTableRecord b)
        {
            // Unlike GeoSignature, this string includes layer, colour, linetype and lineweight, so
            // two copies drawn alike on other layers differ here. An entity that throws adds "?",
            // so the part count still matches the entity count.
            var parts = new List<string>();
            foreach (ObjectId id in b)
            {
                try
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased) continue;
                    string s = e.GetType().Name + "|" + e.Layer + "|" + e.Color + "|" + e.Linetype + "|" + (int)e.LineWeight;
                    Extents3d ext;
                    if (SafeExtents.TryGet(e, out ext))
                        s += "|" + Num(ext.MinPoint.X) + "," + Num(ext.MinPoint.Y) + "," + Num(ext.MaxPoint.X) + "," + Num(ext.MaxPoint.Y);
                    BlockReference br = e as BlockReference;
                    if (br != null)
                    {
                        string inner = "";
                        try { inner = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name; }
                        catch { }
                        // A nested block is described by its name, position, rotation and X scale,
                        // not by its content.
                        s += "|in:" + inner + "@" + Num(br.Position.X) + "," + Num(br.Position.Y) + "," + Num(br.Rotation) + "," + Num(br.ScaleFactors.X);
                    }
                    AttributeDefinition ad = e as AttributeDefinition;
                    // An attribute definition gives its tag and default text; the else keeps it
                    // from being read a second time as DBText, which it derives from.
                    if (ad != null) s += "|tag:" + ad.Tag + "=" + ad.TextString;
                    else
                    {
                        DBText t = e as DBText;
                        if (t != null) s += "|t:" + t.TextString;
                    }
                    MText mt = e as MText;
                    if (mt != null) s += "|m:" + mt.Contents;
                    Hatch h = e as Hatch;
                    if (h != null) s += "|h:" + h.PatternName + "," + h.NumberOfLoops;
                    Polyline pl = e as Polyline;
                    if (pl != null) s += "|v:" + pl.NumberOfVertices + (pl.Closed ? "c" : "");
                    Circle c = e as Circle;
                    if (c != null) s += "|r:" + Num(c.Radius);
                    parts.Add(s);
                }
                catch { parts.Add("?"); }
            }
            // PlacementDefs.Signature combines the parts into one string.
            return PlacementDefs.Signature(parts);
        }

        // The block's own geometry in the current form ("g2-"); null when
        // the block could not be read.
        internal static string GeoSignature(Transaction tr, BlockTableRecord b)
        {
            // Null when the block could not be walked, so a caller can tell an unreadable block
            // from an empty one.
            List<string> parts = GeoParts(tr, b, 0);
            return parts == null ? null : "g2-" + PlacementDefs.Signature(parts);
        }

        private static string P2(Point3d p)
        {
            return Num(p.X) + "," + Num(p.Y);
        }

        private static List<string> GeoParts(Transaction tr, BlockTableRecord b, int depth)
        {
            // Only geometry goes in, no layer, colour or linetype, so a block moved to another
            // layer still has the same geometry.
            var parts = new List<string>();
            try
            {
                foreach (ObjectId id in b)
                {
                    try
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null || e.IsErased) continue;
                        string s = e.GetType().Name;
                        BlockReference br = e as BlockReference;
                        DBText t = e as DBText;
                        MText mt = e as MText;
                        if (br != null)
                        {
                            string inner = "";
                            try
                            {
                                BlockTableRecord ib = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                                // A name starting with "*" is handled like an anonymous block, so
                                // anonymous nested blocks are compared by content, not by their
                                // drawing-specific names.
                                if (ib.IsAnonymous || (ib.Name ?? "").StartsWith("*", StringComparison.Ordinal))
                                {
                                    // an anonymous insert speaks by its content, three levels deep at most
                                    List<string> sub = depth < 3 ? GeoParts(tr, ib, depth + 1) : null;
                                    // Past three levels the sub-block is just "*", so deeply
                                    // nested anonymous content no longer counts.
                                    inner = "*" + (sub == null ? "" : PlacementDefs.Signature(sub));
                                }
                                else inner = ib.Name;
                            }
                            catch { inner = "?"; }
                            s += "|in:" + inner + "@" + P2(br.Position) + "," + Num(br.Rotation) + "," + Num(br.ScaleFactors.X) + "," + Num(br.ScaleFactors.Y);
                        }
                        else if (t != null)
                        {
                            // Left-baseline, aligned and fit text are placed by Position; any
                            // other justification is placed by its AlignmentPoint, and aligned or
                            // fit text adds the second point.
                            bool leftBase = t.HorizontalMode == TextHorizontalMode.TextLeft && t.VerticalMode == TextVerticalMode.TextBase;
                            bool aligned = t.HorizontalMode == TextHorizontalMode.TextAlign || t.HorizontalMode == TextHorizontalMode.TextFit;
                            s += "|@" + P2(leftBase || aligned ? t.Position : t.AlignmentPoint);
                            if (aligned) s += ">" + P2(t.AlignmentPoint);
                            s += "|h:" + Num(t.Height) + "," + Num(t.Rotation) + "," + Num(t.WidthFactor);
                            AttributeDefinition ad = e as AttributeDefinition;
                            // An attribute definition adds only its tag, so a changed default
                            // value is not an edit; plain text adds its string.
                            s += ad != null ? "|tag:" + ad.Tag : "|t:" + t.TextString;
                        }
                        else if (mt != null)
                        {
                            s += "|@" + P2(mt.Location) + "|m:" + mt.Contents + "@" + Num(mt.TextHeight) + "," + Num(mt.Width) + "," + Num(mt.Rotation);
                        }
                        else
                        {
                            Extents3d ext;
                            // Other entities give their X and Y extents, plus the facts of their
                            // own kind below.
                            if (SafeExtents.TryGet(e, out ext)) s += "|" + P2(ext.MinPoint) + "," + P2(ext.MaxPoint);
                            Hatch h = e as Hatch;
                            if (h != null)
                                s += "|h:" + h.PatternName + "," + h.NumberOfLoops + "," + Num(h.PatternScale) + "," + Num(h.PatternAngle);
                            Polyline pl = e as Polyline;
                            if (pl != null)
                            {
                                s += "|v:" + pl.NumberOfVertices + (pl.Closed ? "c" : "");
                                for (int i = 0; i < pl.NumberOfVertices; i++)
                                {
                                    Point2d v = pl.GetPoint2dAt(i);
                                    s += ";" + Num(v.X) + "," + Num(v.Y) + "," + Num(pl.GetBulgeAt(i));
                                }
                            }
                            Circle c = e as Circle;
                            if (c != null) s += "|r:" + Num(c.Radius) + "@" + P2(c.Center);
                            Arc a = e as Arc;
                            if (a != null) s += "|a:" + Num(a.Radius) + "@" + P2(a.Center) + "," + Num(a.StartAngle) + "," + Num(a.EndAngle);
                            Line ln = e as Line;
                            if (ln != null) s += "|l:" + P2(ln.StartPoint) + "," + P2(ln.EndPoint);
                            Ellipse el = e as Ellipse;
                            if (el != null) s += "|e:" + P2(el.Center) + "," + Num(el.MajorAxis.X) + "," + Num(el.MajorAxis.Y) + "," + Num(el.RadiusRatio);
                        }
                        parts.Add(s);
                    }
                    catch { parts.Add("?"); }
                }
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.GeoSignature — " + b.Name, ex); return null; }
            return parts;
        }

        // The geometry of a library symbol file's model space, cached per
        // file version (a file without a version is read every time).
        internal static string SymbolGeo(string path, string ver)
        {
            // Path and version form the key. Example: "a.dwg" at version "3" is cached as
            // "a.dwg|3"; an empty version is never cached and the file is read again on each call.
            if (string.IsNullOrEmpty(path)) return null;
            string key = path + "|" + ver;
            lock (_symGeo)
            {
                string hit;
                // A cached null is returned as a hit too, so a file that once failed to read is
                // not read again at that version.
                if (!string.IsNullOrEmpty(ver) && _symGeo.TryGetValue(key, out hit)) return hit;
            }
            if (!File.Exists(path)) return null;
            string geo = null;
            try
            {
                using (Database src = new Database(false, true))
                {
                    if (path.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(src, path, "PlacementDefinitions");
                    else SafeRead.Read(src, path, FileOpenMode.OpenForReadAndAllShare, true);
                    using (Transaction rtr = src.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = (BlockTable)rtr.GetObject(src.BlockTableId, OpenMode.ForRead);
                        // The file's model space is read, the same content Insert turns into a
                        // block, so the result compares with GeoSignature of a placed block.
                        BlockTableRecord ms = (BlockTableRecord)rtr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                        geo = GeoSignature(rtr, ms);
                        rtr.Commit();
                    }
                }
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.SymbolGeo — " + path + " was not read", ex); geo = null; }
            if (!string.IsNullOrEmpty(ver))
            {
                // Only the dictionary access is locked; the file is read outside the lock.
                lock (_symGeo) _symGeo[key] = geo;
            }
            return geo;
        }

        /// <summary>
        /// Shared by every document for the session, keyed case-insensitively by path and version.
        /// </summary>
        private static readonly Dictionary<string, string> _symGeo =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The block's geometry in the old form, still read for marks that
        // hold an old-form value.
        internal static string GeoSignatureV1(Transaction tr, BlockTableRecord b)
        {
            // The older form: extents for every entity, text with its height, arcs without their
            // centre, no ellipse facts. The string has no form prefix, and null is returned when
            // the block cannot be walked.
            var parts = new List<string>();
            try
            {
                foreach (ObjectId id in b)
                {
                    try
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null || e.IsErased) continue;
                        string s = e.GetType().Name;
                        Extents3d ext;
                        if (SafeExtents.TryGet(e, out ext))
                            s += "|" + Num(ext.MinPoint.X) + "," + Num(ext.MinPoint.Y) + "," + Num(ext.MaxPoint.X) + "," + Num(ext.MaxPoint.Y);
                        BlockReference br = e as BlockReference;
                        if (br != null)
                        {
                            string inner = "";
                            try { inner = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name; }
                            catch { }
                            s += "|in:" + inner + "@" + Num(br.Position.X) + "," + Num(br.Position.Y) + "," + Num(br.Rotation)
                                + "," + Num(br.ScaleFactors.X) + "," + Num(br.ScaleFactors.Y);
                        }
                        AttributeDefinition ad = e as AttributeDefinition;
                        if (ad != null) s += "|tag:" + ad.Tag;
                        else
                        {
                            DBText t = e as DBText;
                            if (t != null) s += "|t:" + t.TextString + "@" + Num(t.Height);
                        }
                        MText mt = e as MText;
                        if (mt != null) s += "|m:" + mt.Contents + "@" + Num(mt.TextHeight);
                        Hatch h = e as Hatch;
                        if (h != null) s += "|h:" + h.PatternName + "," + h.NumberOfLoops + "," + Num(h.PatternScale);
                        Polyline pl = e as Polyline;
                        if (pl != null)
                        {
                            s += "|v:" + pl.NumberOfVertices + (pl.Closed ? "c" : "");
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                Point2d v = pl.GetPoint2dAt(i);
                                s += ";" + Num(v.X) + "," + Num(v.Y) + "," + Num(pl.GetBulgeAt(i));
                            }
                        }
                        Circle c = e as Circle;
                        if (c != null) s += "|r:" + Num(c.Radius) + "@" + Num(c.Center.X) + "," + Num(c.Center.Y);
                        Arc a = e as Arc;
                        if (a != null) s += "|a:" + Num(a.Radius) + "," + Num(a.StartAngle) + "," + Num(a.EndAngle);
                        Line ln = e as Line;
                        if (ln != null)
                            s += "|l:" + Num(ln.StartPoint.X) + "," + Num(ln.StartPoint.Y) + "," + Num(ln.EndPoint.X) + "," + Num(ln.EndPoint.Y);
                        parts.Add(s);
                    }
                    catch { parts.Add("?"); }
                }
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.GeoSignature — " + b.Name, ex); return null; }
            return PlacementDefs.Signature(parts);
        }

        private static string Saved(Document doc)
        {
            // The saved path when DrawingPath knows one, else the document's own name.
            try { return DrawingPath.Saved(doc.Name) ?? doc.Name; }
            catch { return doc.Name; }
        }

        private static void Say(Document doc, string line)
        {
            try
            {
                // Written with the brand prefix on a line of its own; a failure to write is
                // ignored.
                if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n");
            }
            catch { }
        }

        // Move every reference from `fromId` to `intoId` (re-pointing only,
        // nothing moves), repoint the Looks, and purge `fromId` when no
        // reference wears it. `moved` counts the re-pointed references; true
        // when `fromId` was erased.
        internal static bool MergeInto(Transaction tr, BlockTable bt,
            ObjectId fromId, ObjectId intoId, string intoName, ref int moved)
        {
            // The name is read first because Purge may erase the record before the Looks are
            // repointed.
            BlockTableRecord from = (BlockTableRecord)tr.GetObject(fromId, OpenMode.ForRead);
            string fromName = from.Name;
            // Direct references are re-pointed; each one that changes adds one to `moved`, and a
            // failure is noted and skipped.
            foreach (ObjectId refId in from.GetBlockReferenceIds(true, true))
            {
                try
                {
                    BlockReference rf = tr.GetObject(refId, OpenMode.ForWrite) as BlockReference;
                    if (rf == null || rf.IsErased) continue;
                    rf.BlockTableRecord = intoId;       // re-pointing only: nothing moves
                    rf.RecordGraphicsModified(true);
                    moved++;
                }
                catch (Exception ex) { Fault.Note("PlacementDefinitions — a reference was not moved to " + intoName, ex); }
            }
            // Looks are repointed by name whether or not every reference moved.
            RepointLooks(tr, bt, fromName, intoName);
            // Purge erases `fromId` only when nothing references it, so a reference that failed to
            // move keeps it alive.
            return Purge(tr, fromId);
        }

        // Erase a definition only when no reference remains.
        private static bool Purge(Transaction tr, ObjectId id)
        {
            try
            {
                // Erased references are not counted, so only live ones keep a definition.
                BlockTableRecord b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (b.GetBlockReferenceIds(true, true).Count > 0) return false;
                if (!b.IsWriteEnabled) b.UpgradeOpen();
                b.Erase();
                return true;
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions — a copy was not purged", ex); return false; }
        }

        // "Update them": each changed item's keeper copy per look is
        // redefined from the library, the other copies merge into it, and the
        // references wearing it are restamped.
        internal static int UpdateThem(Document doc, string itemId)
        {
            // `changed` counts references restamped, `items` counts the Health rows handled; a
            // null itemId handles every changed item.
            int changed = 0, items = 0;
            var notes = new List<string>();
            bool dressed = false;
            if (!CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                Database db = d.Database;
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Signatures are not needed, but reference counts are forced valid, since the
                // keeper is picked by reference count.
                Reading rd = Read(db, tr, Saved(d), false, true);
                foreach (BlockNameRows.Changed ch in rd.Changed)
                {
                    if (itemId != null && !string.Equals(ch.Item, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var look in rd.Defs.Where(x => x.Mark != null
                        && string.Equals(x.Item, ch.Item, StringComparison.OrdinalIgnoreCase))
                        .GroupBy(x => x.Look ?? ""))
                    {
                        // The keeper speaks this look for the item: most
                        // referenced, then first name (deterministic).
                        DefInfo keep = look.OrderByDescending(x => x.Refs)
                            .ThenBy(x => x.Name, StringComparer.Ordinal).First();
                        Lib lib = LibraryOf(keep.Mark);
                        // Without a library file this look is skipped and said in the closing
                        // line; the other looks still run.
                        if (lib == null) { notes.Add(ch.Name + ": its symbol's file was not found"); continue; }
                        ObjectId keepId = rd.IdOf[keep.Name];
                        Verdict v = VerdictOf(tr, keepId, keep.Mark, lib);
                        // A keeper whose verdict is Same is not redefined but still takes in its
                        // other copies.
                        if (v != Verdict.Same)
                        {
                            string why;
                            if (Redefine(db, tr, keepId, lib.Path, out why))
                            {
                                Mark m = keep.Mark.Copy();
                                m.Sym = lib.Sym; m.Units = lib.Units ?? "";
                                m.Ver = LandscapeSuite.Core.SymbolVersion.Of(lib.Path, true) ?? lib.Ver;
                                m.Keep = "";
                                // The mark is written after Redefine so its Geo describes the
                                // library content now in the keeper; Keep and Kept are cleared.
                                BlockTableRecord k = (BlockTableRecord)tr.GetObject(keepId, OpenMode.ForWrite);
                                m.Geo = GeoSignature(tr, k); m.Kept = "";
                                k.Comments = m.Format();
                            }
                            else { notes.Add(ch.Name + ": " + why); continue; }
                        }
                        // The other plain copies of this look merge into the keeper.
                        int clouds = 0;
                        // Dynamic copies are never merged, since their references point at
                        // anonymous copies; the list is taken before merging starts.
                        foreach (DefInfo src in look.Where(x => x != keep && !x.Dynamic).ToList())
                            MergeInto(tr, bt, rd.IdOf[src.Name], keepId, keep.Name, ref clouds);
                        // Restamping runs only when the keeper was redefined or had copies to
                        // merge; `changed` counts every reference wearing the keeper afterwards.
                        if (v != Verdict.Same || look.Any(x => x != keep && !x.Dynamic))
                        {
                            var wearing = RefsWearing(tr, db, keepId);
                            Restamp(tr, wearing, lib.Sym);
                            changed += wearing.Count;
                            // A dressed item keeps its Look drawing the old copy — said.
                            if (keep.LookSource || look.Any(x => x.LookSource)) dressed = true;
                        }
                    }
                    // Counted for each row handled, even when each of its looks was skipped.
                    items++;
                }
            })) return 0;
            // When the run in the document fails, 0 is returned with no message.
            Say(doc, "LSBLOCKUPDATE: " + changed + " placed "
                + (changed == 1 ? "one wears" : "ones wear") + " the project's symbol now"
                + (items > 1 ? " (" + items + " items)" : "")
                + " — one Ctrl+Z."
                + (dressed ? " The Presentation Look keeps its copy until Library Look (LSLIBLOOK) takes the new one in." : "")
                + (notes.Count > 0 ? " Not changed: " + string.Join("; ", notes.ToArray()) + "." : ""));
            Regen(doc);
            return changed;
        }

        // "Keep this version": the marked blocks keep the library version
        // they differ from, so Health speaks again only when the library's
        // symbol changes again.
        internal static int KeepOldLook(Document doc, string itemId)
        {
            // Every marked block of the item (or of every item) gets a Keep for the library symbol
            // and version, not only those in a Changed row.
            int n = 0;
            bool ok = CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                Reading rd = Read(d.Database, tr, Saved(d), false, true);
                foreach (DefInfo x in rd.Defs)
                {
                    if (x.Mark == null) continue;
                    if (itemId != null && !string.Equals(x.Item, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                    Lib lib = LibraryOf(x.Mark);
                    // A block whose library is missing or has no version is left alone and not
                    // counted.
                    if (lib == null || string.IsNullOrEmpty(lib.Ver)) continue;
                    Mark m = x.Mark.Copy();
                    // KeepOf builds the Keep value from the library's symbol and version.
                    m.Keep = LandscapeSuite.Core.PlacementDefs.KeepOf(lib.Sym, lib.Ver);
                    ((BlockTableRecord)tr.GetObject(rd.IdOf[x.Name], OpenMode.ForWrite)).Comments = m.Format();
                    n++;
                }
            });
            // When the run fails, no message is written and 0 is returned.
            if (ok) Say(doc, "LSBLOCKKEEP: " + (n == 1 ? "the block keeps" : n + " blocks keep")
                + " the old look; Health speaks again when the library's symbol changes again — one Ctrl+Z.");
            return ok ? n : 0;
        }

        // "Take the new one" for edited blocks: a plain block is redefined in
        // place, a dynamic one is rebuilt from the library symbol.
        internal static int PutBack(Document doc, string itemId)
        {
            // `said` collects lines from dynamic rebuilds about copies that stay or values not
            // carried; `notes` collects blocks not changed.
            int changed = 0;
            var notes = new List<string>();
            var said = new List<string>();
            if (!CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                Database db = d.Database;
                Reading rd = Read(db, tr, Saved(d), false, true);
                foreach (BlockNameRows.Edited e in rd.Edited)
                {
                    if (itemId != null && !string.Equals(e.Item, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string bn in e.Blocks)
                    {
                        // Names are matched exactly here, while Read keys IdOf without regard to
                        // case.
                        DefInfo x = rd.Defs.FirstOrDefault(d2 => d2.Name == bn);
                        if (x == null || x.Mark == null) continue;
                        Lib lib = LibraryOf(x.Mark);
                        if (lib == null) { notes.Add(e.Name + ": its symbol's file was not found"); continue; }
                        ObjectId id = rd.IdOf[bn];
                        if (x.Dynamic)
                        {
                            string why;
                            // A negative count means nothing was rebuilt and `why` says why;
                            // otherwise it counts the new references.
                            int n = RebuildFromSymbol(db, tr, id, x.Mark, lib, e.Name, said, out why);
                            if (n < 0) notes.Add(e.Name + ": " + why);
                            else changed += n;
                        }
                        else
                        {
                            string why;
                            // A failed redefinition leaves the block and its mark as they were and
                            // is said in the closing line.
                            if (!Redefine(db, tr, id, lib.Path, out why)) { notes.Add(e.Name + ": " + why); continue; }
                            Mark m = x.Mark.Copy();
                            m.Sym = lib.Sym; m.Units = lib.Units ?? "";
                            m.Ver = LandscapeSuite.Core.SymbolVersion.Of(lib.Path, true) ?? lib.Ver;
                            m.Keep = "";
                            BlockTableRecord b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                            // Kept is cleared, so an earlier "keep my version" no longer applies.
                            m.Geo = GeoSignature(tr, b); m.Kept = "";    // the library's own shape is the new truth
                            b.Comments = m.Format();
                            var wearing = RefsWearing(tr, db, id);
                            Restamp(tr, wearing, lib.Sym);
                            // Counts every reference wearing the block after the restamp, Look
                            // references included.
                            changed += wearing.Count;
                        }
                    }
                }
            })) return 0;
            Say(doc, "LSBLOCKPUTBACK: " + changed + " placed "
                + (changed == 1 ? "one wears" : "ones wear") + " the project's symbol again — one Ctrl+Z."
                + (said.Count > 0 ? " " + string.Join(" ", said.ToArray()) : "")
                + (notes.Count > 0 ? " Not changed: " + string.Join("; ", notes.ToArray()) + "." : ""));
            Regen(doc);
            return changed;
        }

        // Rebuild an edited dynamic placed block from the library symbol: the
        // old record is renamed aside, the symbol is inserted under the old
        // name with a fresh mark, every reference is replaced by a new one
        // carrying its position, normal, rotation, scale, attribute values,
        // matching dynamic properties and XData, the old record and its
        // anonymous copies are purged when nothing wears them, and the tags
        // follow the new references.
        private static int RebuildFromSymbol(Database db, Transaction tr, ObjectId oldId,
            Mark mark, Lib lib, string itemName, List<string> said, out string why)
        {
            // Returns -1 with `why` set when the library file is missing; otherwise the number of
            // new references made.
            why = null;
            if (lib == null || string.IsNullOrEmpty(lib.Path) || !File.Exists(lib.Path))
            { why = "the symbol file is not there (" + (lib == null || lib.Path == null ? "no path" : lib.Path) + ")"; return -1; }
            BlockTableRecord old = (BlockTableRecord)tr.GetObject(oldId, OpenMode.ForRead);
            string name = old.Name;
            var refIds = new List<ObjectId>();
            // The references are gathered before the rename, from the old record and from its
            // anonymous copies alike.
            foreach (ObjectId rid in old.GetBlockReferenceIds(true, true)) refIds.Add(rid);
            refIds.AddRange(AnonRefs(tr, old));                              // other dynamic copies of this source
            List<ObjectId> oldCopies = AnonCopies(old);
            // Rename the source aside and insert the symbol under its name.
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ObjectId freshId;
            using (Database src = new Database(false, true))
            {
                if (lib.Path.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(src, lib.Path, "PlacementDefinitions");
                else SafeRead.Read(src, lib.Path, FileOpenMode.OpenForReadAndAllShare, true);
                // The old record takes the name "LS_OLD_" and eight hex digits; the source file is
                // read before the rename, so a read that throws leaves the old record under its
                // own name.
                string tmp = PlacementDefs.UniqueName("LS_OLD_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(),
                    n => Use(tr, bt, n));
                if (!old.IsWriteEnabled) old.UpgradeOpen();
                // The rename must come before Insert, which would otherwise meet the name still
                // taken.
                old.Name = tmp;
                freshId = db.Insert(name, src, false);
            }
            BlockTableRecord fresh = (BlockTableRecord)tr.GetObject(freshId, OpenMode.ForWrite);
            Mark m = mark.Copy();
            m.Sym = lib.Sym; m.Units = lib.Units ?? "";
            m.Ver = LandscapeSuite.Core.SymbolVersion.Of(lib.Path, true) ?? lib.Ver;
            m.Keep = "";
            // The fresh block's own geometry becomes the mark's Geo, with Keep and Kept cleared.
            m.Geo = GeoSignature(tr, fresh); m.Kept = "";
            fresh.Comments = m.Format();
            // Cached extents and previews are dropped for both records, as both names now point at
            // other content.
            SafeExtents.Forget(freshId); SafeExtents.Forget(oldId);
            BlockPlacer.ForgetGhost(freshId); BlockPlacer.ForgetGhost(oldId);
            // The new block's variable attribute tags, for the value carry.
            BlockDef def = null;
            // The item record is read for FillAttributes; when it is missing, an empty BlockDef is
            // passed.
            try { def = Db.BlockJobFirst(mark.Item); } catch (Exception ex) { Fault.Note("PlacementDefinitions.RebuildFromSymbol — the item was not read", ex); }
            var stepTags = new List<string>();
            foreach (ObjectId idd in fresh)
            {
                try
                {
                    AttributeDefinition ad = tr.GetObject(idd, OpenMode.ForRead) as AttributeDefinition;
                    // Constant attribute definitions carry no value per reference, so only the
                    // other tags take part.
                    if (ad != null && !ad.Constant) stepTags.Add(ad.Tag);
                }
                catch { }
            }
            var tagMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var made = new List<ObjectId>();
            var unmatched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId roId in refIds)
            {
                BlockReference ob = tr.GetObject(roId, OpenMode.ForRead) as BlockReference;
                // References erased since they were gathered are skipped.
                if (ob == null || ob.IsErased) continue;           // erased mid-operation: skipped
                // The old reference's facts are read before it is erased below.
                LandscapeSuite.Core.PlacementDefs.RefFacts facts = FactsOf(tr, ob);
                BlockTableRecord owner = (BlockTableRecord)tr.GetObject(ob.OwnerId, OpenMode.ForWrite);
                var nr = new BlockReference(ob.Position, freshId);
                // SetPropertiesFrom copies the common entity properties such as layer and colour
                // from the old reference.
                nr.SetPropertiesFrom(ob);                           // layer, color…
                // Only a non-default Normal is carried, so a mirrored
                // reference is not flipped a second time.
                if (!ob.Normal.IsEqualTo(Vector3d.ZAxis))
                {
                    nr.Normal = ob.Normal;
                    nr.Position = ob.Position;
                }
                nr.Rotation = ob.Rotation;
                nr.ScaleFactors = ob.ScaleFactors;
                owner.AppendEntity(nr);
                // The new reference is in the database before its attributes and dynamic
                // properties are set.
                tr.AddNewlyCreatedDBObject(nr, true);
                // PlanRebuild matches the old facts against the new reference's properties and the
                // fresh block's tags, giving the attribute values, the properties to set and the
                // names it dropped.
                LandscapeSuite.Core.PlacementDefs.RebuildPlan plan = LandscapeSuite.Core.PlacementDefs.PlanRebuild(
                    facts, DynPropsOf(nr), stepTags);
                if (fresh.HasAttributeDefinitions)
                    BlockPlacer.FillAttributes(tr, fresh, nr, def ?? new BlockDef(), plan.Attrs);
                if (plan.Props.Count > 0 && nr.IsDynamicBlock)
                {
                    foreach (var kv in plan.Props)
                    {
                        bool ok = false;
                        // A property is matched by name (case-insensitive); a name with no match
                        // or a value the block refuses is said afterwards.
                        foreach (DynamicBlockReferenceProperty dp in nr.DynamicBlockReferencePropertyCollection)
                            if (string.Equals(dp.PropertyName, kv.Key, StringComparison.OrdinalIgnoreCase))
                            { try { dp.Value = kv.Value; ok = true; } catch { ok = false; } break; }
                        if (!ok) unmatched.Add(kv.Key);
                    }
                }
                foreach (string d2 in plan.Dropped) unmatched.Add(d2);
                // The reference's own XData travels to the new one.
                ResultBuffer rxd = ob.XData;
                if (rxd != null) nr.XData = rxd;
                // Old handle to new handle, as strings, for the tags, runs and callouts; a handle
                // that cannot be read leaves that pair out.
                try { tagMap[ob.Handle.ToString()] = nr.Handle.ToString(); } catch { }
                ((Entity)tr.GetObject(roId, OpenMode.ForWrite, false, true)).Erase();
                made.Add(nr.ObjectId);
            }
            // Only the new references are restamped with the library's symbol.
            Restamp(tr, made, lib.Sym);
            // The copies nobody references go too; a copy still referenced
            // survives and is said.
            bool clean = true;
            foreach (ObjectId cid in oldCopies) if (!Purge(tr, cid)) clean = false;
            // The old record is tried only when every anonymous copy went; if one stays or the
            // record is still referenced, it is said under its temporary name.
            if (!clean || !Purge(tr, oldId))
                said.Add(itemName + ": the edited block stays as " + old.Name + " — something the rebuild could not reach still wears it.");
            // Names are listed in case-insensitive order, with "is" or "are" following the count.
            if (unmatched.Count > 0)
                said.Add(itemName + ": " + String.Join(", ", unmatched.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray()) + (unmatched.Count == 1 ? " is" : " are") + " not in the project's symbol (or not a value it allows); the rebuilt ones take its default.");
            // Tags, runs and callouts follow the old→new handle map.
            if (tagMap.Count > 0)
            {
                // Each follower runs in its own try, so a failure in one still lets the others
                // run.
                try { LandscapeSuite.Annotation.BlockTagPlacer.Rehome(db, tr, tagMap); }
                catch (Exception ex) { Fault.Note("PlacementDefinitions.RebuildFromSymbol — tags", ex); }
                try { PieceRuns.Rehome(db, tr, tagMap); } catch { }
                try
                {
                    // The callouts speak when AutoFix does not ask about "replaced", and only then
                    // is an entry recorded when any tag followed.
                    bool speak = !LandscapeSuite.Core.AutoFix.Asks("replaced");
                    int f = CalloutPlacer.FollowReplaced(db, tr, tagMap,
                        mark.Item, def != null ? def.Name : itemName, speak);
                    if (f > 0 && speak) LandscapeSuite.Core.AutoFix.Record("replaced", LandscapeSuite.Core.DrawingOf.Path(db),
                        itemName + " — " + f + " tag" + (f == 1 ? "" : "s") + " followed the rebuilt block", tagMap.Values);
                }
                catch (Exception ex) { Fault.Note("PlacementDefinitions.RebuildFromSymbol — tags follow", ex); }
            }
            return made.Count;
        }

        // A reference's facts: transform, layer, attribute values (first per
        // tag) and dynamic properties.
        private static LandscapeSuite.Core.PlacementDefs.RefFacts FactsOf(Transaction tr, BlockReference ob)
        {
            // Position, rotation, the three scale factors and the layer are copied as plain
            // values.
            var f = new LandscapeSuite.Core.PlacementDefs.RefFacts
            {
                X = ob.Position.X, Y = ob.Position.Y, Z = ob.Position.Z, Rotation = ob.Rotation,
                SX = ob.ScaleFactors.X, SY = ob.ScaleFactors.Y, SZ = ob.ScaleFactors.Z,
                Layer = ob.Layer
            };
            try
            {
                foreach (ObjectId aid in ob.AttributeCollection)
                {
                    AttributeReference ar = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                    // Erased attributes are skipped and the first value per tag is kept, so a
                    // duplicate tag does not override it.
                    if (ar != null && !ar.IsErased && !f.Attrs.ContainsKey(ar.Tag)) f.Attrs[ar.Tag] = ar.TextString;
                }
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.FactsOf — attributes", ex); }
            f.Props = DynPropsOf(ob);
            return f;
        }

        private static List<LandscapeSuite.Core.PlacementDefs.DynProp> DynPropsOf(BlockReference br)
        {
            var list = new List<LandscapeSuite.Core.PlacementDefs.DynProp>();
            try
            {
                // A null or non-dynamic reference has no dynamic properties, and an empty list is
                // returned.
                if (br == null || !br.IsDynamicBlock) return list;
                foreach (DynamicBlockReferenceProperty dp in br.DynamicBlockReferencePropertyCollection)
                {
                    var p = new LandscapeSuite.Core.PlacementDefs.DynProp { Name = dp.PropertyName, ReadOnly = dp.ReadOnly };
                    // A value that cannot be read marks the property read-only so the rebuild does
                    // not try to set it.
                    try { p.Value = dp.Value; } catch { p.ReadOnly = true; }
                    try
                    {
                        object[] allowed = dp.GetAllowedValues();
                        if (allowed != null) p.Allowed.AddRange(allowed);
                    }
                    catch { }
                    list.Add(p);
                }
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.DynPropsOf", ex); }
            return list;
        }

        // "Keep my version": the edited blocks keep their current geometry in
        // the mark, so Health speaks again only when they are edited again.
        internal static int KeepEdit(Document doc, string itemId)
        {
            // `n` counts the blocks whose mark was rewritten; a null itemId covers every edited
            // item.
            int n = 0;
            bool ok = CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                Reading rd = Read(d.Database, tr, Saved(d), false, true);
                foreach (BlockNameRows.Edited e in rd.Edited)
                {
                    if (itemId != null && !string.Equals(e.Item, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string bn in e.Blocks)
                    {
                        DefInfo x = rd.Defs.FirstOrDefault(d2 => d2.Name == bn);
                        if (x == null || x.Mark == null) continue;
                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(rd.IdOf[bn], OpenMode.ForWrite);
                        Mark m = x.Mark.Copy();
                        // Kept holds the block's geometry now, or "" when it cannot be read.
                        m.Kept = GeoSignature(tr, btr) ?? "";
                        btr.Comments = m.Format();
                        n++;
                    }
                }
            });
            if (ok) Say(doc, "LSBLOCKKEEPEDIT: " + (n == 1 ? "the edited block stays" : n + " edited blocks stay")
                + " as they are; Health speaks again only if they are edited again — one Ctrl+Z.");
            return ok ? n : 0;
        }

        // ----- Tidy ---------------------------------------------------------

        public static string Tidy(Document doc)
        {
            // `moved` counts re-pointed references, `stayed` the copies drawn differently; the
            // returned line is null when the run fails.
            int merged = 0, renamed = 0, purged = 0, moved = 0, stayed = 0;
            if (!CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                Database db = d.Database;
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Read with signatures for every copy and forced reference counts, since merging
                // compares copies by signature.
                Reading rd = Read(db, tr, Saved(d), true);             // every copy gets its signature
                // The library symbol and its probed signature, per item and look.
                var libSig = new Dictionary<string, KeyValuePair<Lib, string>>(StringComparer.OrdinalIgnoreCase);
                // Caches per item and look the library entry and the signature of the library
                // symbol inserted into this drawing. The symbol is the first non-empty one
                // recorded on a definition of that item and look.
                Func<string, string, KeyValuePair<Lib, string>> lib = delegate(string item, string look)
                {
                    string K = item + "\n" + look;
                    KeyValuePair<Lib, string> pair;
                    if (libSig.TryGetValue(K, out pair)) return pair;
                    string sym = rd.Defs.Where(x => string.Equals(x.Item, item, StringComparison.OrdinalIgnoreCase)
                        && (x.Look ?? "") == look).Select(x => x.Sym).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
                    Lib l = LibraryOf(new Mark { Item = item, Look = look, Sym = sym });
                    pair = new KeyValuePair<Lib, string>(l, l == null ? null : ProbeSignature(db, tr, bt, l.Path));
                    libSig[K] = pair; return pair;
                };
                // The plan asks for the library signature only where no marked definition of the
                // item and look exists; where one does, the probe answers null.
                TidyPlan plan = PlacementDefs.Plan(rd.Defs, delegate(string item, string look)
                {
                    if (!rd.Defs.Any(x => x.Mark != null && string.Equals(x.Item, item, StringComparison.OrdinalIgnoreCase) && (x.Look ?? "") == look))
                        return lib(item, look).Value;
                    return null;
                });
                foreach (TidyGroup g in plan.Groups)
                {
                    ObjectId intoId = rd.IdOf[g.Into.Name];
                    string intoName = g.Into.Name;
                    // A sized look is renamed by SizeBlockDefs first; only when it does not handle
                    // the group is a readable name and mark made here.
                    if (g.Rename && Types.SizeBlockDefs.TidyOne(tr, bt, g.Item, g.Look, intoId, ref intoName)) renamed++;
                    else if (g.Rename)
                    {
                        var pair = lib(g.Item, g.Look);
                        BlockTableRecord into = (BlockTableRecord)tr.GetObject(intoId, OpenMode.ForWrite);
                        // A coded look is named by its light code.
                        string code = g.Look.StartsWith("code:", StringComparison.Ordinal)
                            ? CodeOf(g.Item, g.Look.Substring(5)) : null;
                        // No shelf is passed, so NameFor reads it from the item record.
                        string name = NameFor(tr, bt, g.Item, null, null, g.Look, code, g.Into.Sym);
                        into.Name = name;
                        // The new mark: the library's symbol when the copy draws
                        // it (by the probe), else the old one stamped "old".
                        bool currentNow = pair.Key != null && pair.Value != null && g.Into.Sig == pair.Value;
                        into.Comments = new PlacementDefs.Mark { Item = g.Item, Look = g.Look,
                            Sym = currentNow ? pair.Key.Sym : (g.Into.Sym ?? ""),
                            Units = currentNow ? (pair.Key.Units ?? "") : "",
                            Ver = currentNow ? (pair.Key.Ver ?? "") : "old", Geo = GeoSignature(tr, into) }.Format();
                        // Looks are repointed from the old name, still in intoName, before
                        // intoName takes the new one for the merges below.
                        RepointLooks(tr, bt, intoName, name);
                        intoName = name;
                        renamed++;
                    }
                    foreach (DefInfo src in g.Merge)
                    {
                        // `merged` counts only copies purged afterwards; `moved` counts every
                        // re-pointed reference.
                        if (MergeInto(tr, bt, rd.IdOf[src.Name], intoId, intoName, ref moved)) merged++;
                    }
                    // Copies drawn differently stay; an unmarked one gets a
                    // mark the same way as the renamed keeper.
                    foreach (DefInfo x in g.Differ)
                    {
                        stayed++;
                        // An unmarked copy gets a mark unless MarkLegacy marks it as a sized one;
                        // a copy already marked keeps its mark.
                        if (x.Mark == null && !Types.SizeBlockDefs.MarkLegacy(tr, g.Item, g.Look, rd.IdOf[x.Name]))
                        {
                            var pair = lib(g.Item, g.Look);
                            bool h = pair.Key != null && pair.Value != null && x.Sig == pair.Value;
                            BlockTableRecord b = (BlockTableRecord)tr.GetObject(rd.IdOf[x.Name], OpenMode.ForWrite);
                            b.Comments = new PlacementDefs.Mark
                            {
                                Item = g.Item, Look = g.Look,
                                Sym = h ? pair.Key.Sym : (x.Sym ?? ""),
                                Units = h ? (pair.Key.Units ?? "") : "",
                                Ver = h ? (pair.Key.Ver ?? "") : "old", Geo = GeoSignature(tr, b) }.Format();
                        }
                    }
                }
                foreach (DefInfo x in plan.Unused)
                {
                    // Unused copies are purged only when no reference wears them.
                    if (Purge(tr, rd.IdOf[x.Name])) purged++;
                }
            })) return null;
            string line = "LSBLOCKTIDY: " + (renamed + merged == 0 && purged == 0 ? "nothing to tidy"
                : renamed + " readable " + (renamed == 1 ? "name" : "names") + " given, "
                + merged + (merged == 1 ? " copy" : " copies") + " merged (" + moved + " placed ones re-pointed, nothing moved)"
                + (purged > 0 ? ", " + purged + " unused " + (purged == 1 ? "copy" : "copies") + " purged" : "")
                + (stayed > 0 ? ", " + stayed + (stayed == 1 ? " copy drawn differently stays" : " copies drawn differently stay")
                    + " (the symbol row speaks for them)" : ""))
                + " — one Ctrl+Z.";
            Say(doc, line);
            Regen(doc);
            return line;
        }

        // The light code of a coded look's variant.
        private static string CodeOf(string itemId, string variantId)
        {
            // Returns the code of the item's light variant with this id (case-insensitive), or
            // null when none matches or the variants cannot be read.
            try
            {
                foreach (LightVariant lv in Db.GetLightVariants(itemId))
                    if (lv != null && string.Equals(lv.Id, variantId, StringComparison.OrdinalIgnoreCase))
                        return lv.Code;
            }
            catch { }
            return null;
        }

        // The library symbol's signature, read by inserting it under a
        // temporary name and erasing it again.
        private static string ProbeSignature(Database db, Transaction tr, BlockTable bt, string path)
        {
            // Uses the Tidy Signature, not GeoSignature, so the result compares with the
            // DefInfo.Sig of the copies; the temporary block is erased and null is returned on any
            // failure.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                string tempName = PlacementDefs.UniqueName("LS_TMP_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(),
                    n => Use(tr, bt, n));
                ObjectId tempId;
                using (Database src = new Database(false, true))
                {
                    if (path.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(src, path, "PlacementDefinitions");
                    else SafeRead.Read(src, path, FileOpenMode.OpenForReadAndAllShare, true);
                    tempId = db.Insert(tempName, src, false);
                }
                BlockTableRecord temp = (BlockTableRecord)tr.GetObject(tempId, OpenMode.ForWrite);
                string sig = Signature(tr, temp);
                temp.Erase();
                return sig;
            }
            catch (Exception ex)
            {
                Fault.Note("PlacementDefinitions — the library's symbol was not read for Tidy", ex);
                return null;
            }
        }

        // ----- "Show on the drawing" ----------------------------------------

        // Light every reference in the current space that wears one of the
        // item's marked definitions; references elsewhere are counted by
        // where they are, and the line says both.
        internal static void Show(Document doc, string itemId)
        {
            // A null document or an empty item id does nothing.
            if (doc == null || string.IsNullOrEmpty(itemId)) return;
            var bufPts = new List<Point3d>();
            var lit = new List<ObjectId>();
            var elsewhere = new Dictionary<string, int>(StringComparer.Ordinal);
            string itemName = null;
            try
            {
                // The transaction only reads and runs under a read lock; it is committed at the
                // end.
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Database db = doc.Database;
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    ObjectId mid = db.CurrentSpaceId;
                    var seen = new HashSet<ObjectId>();
                    var ownerWords = new Dictionary<ObjectId, string>();
                    // Every marked definition of the item counts, whatever its look; references
                    // are not counted for them.
                    foreach (var M in Marked(tr, bt, null))
                    {
                        if (!string.Equals(M.Value.Mark.Item, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                        foreach (ObjectId id in RefsWearing(tr, db, M.Key))
                        {
                            // A reference reached through more than one definition is taken once.
                            if (!seen.Add(id)) continue;
                            BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (br == null || br.IsErased) continue;
                            // Only references owned directly by the current space are lit; the
                            // others are counted under the wording for their space.
                            if (br.OwnerId == mid)
                            {
                                lit.Add(id);
                                bufPts.Add(br.Position);
                                Extents3d fence;
                                if (SafeExtents.TryGet(br, out fence)) { bufPts.Add(fence.MinPoint); bufPts.Add(fence.MaxPoint); }
                            }
                            else
                            {
                                string ow;
                                if (!ownerWords.TryGetValue(br.OwnerId, out ow))
                                {
                                    ow = SpaceWords(tr, br.OwnerId);
                                    ownerWords[br.OwnerId] = ow;
                                }
                                int k; elsewhere.TryGetValue(ow, out k);
                                elsewhere[ow] = k + 1;
                            }
                        }
                    }
                    tr.Commit();
                }
                try { BlockDef bd = Db.BlockJobFirst(itemId); itemName = bd == null ? null : bd.Name; }
                catch { itemName = null; }
            }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.Show", ex); }
            // With nothing in the current space, the line still says where the item's references
            // are.
            if (lit.Count == 0) { Say(doc, PlacementDefs.ShowLine(itemName, 0, 0, elsewhere)); return; }
            int paused = 0;
            // Lights.Show returns the number of references it paused; a failure leaves it 0 and
            // the line is still written.
            try { paused = Lights.Show(doc, lit, LightCase.HealthShow, LightLook.ShowChip(itemName, lit.Count), null); }
            catch (Exception ex) { Fault.Note("PlacementDefinitions.Show — nothing is lit", ex); }
            Say(doc, PlacementDefs.ShowLine(itemName, lit.Count, paused, elsewhere));
        }

        // Where a non-current space is, in words for the Health line.
        private static string SpaceWords(Transaction tr, ObjectId ownerId)
        {
            try
            {
                BlockTableRecord owner = (BlockTableRecord)tr.GetObject(ownerId, OpenMode.ForRead);
                if (owner.IsLayout)
                {
                    // A layout record named for model space reads "in model space"; other layouts
                    // give their layout's name.
                    if (string.Equals(owner.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase)) return "in model space";
                    try { return "in layout " + ((Layout)tr.GetObject(owner.LayoutId, OpenMode.ForRead)).LayoutName; }
                    catch { return "in a layout"; }
                }
                // A reference nested in another block is said by that block's name; any error
                // reads "elsewhere".
                return "inside the block " + owner.Name;
            }
            catch { return "elsewhere"; }
        }

        private static void Regen(Document doc)
        {
            // Called after each command's work so the drawing shows the new definitions.
            try { if (doc != null) doc.Editor.Regen(); }
            catch { }
        }

        /// <summary>
        /// What LibraryOf finds for a mark: the symbol's id and name, its units, the resolved file
        /// path and the file's version.
        /// </summary>
        internal sealed class Lib
        {
            public string Sym;
            public string SymName;
            public string Units;
            public string Path;
            public string Ver;
        }

        /// <summary>
        /// What Read gathers: the definitions in table order, ids by name, the Health rows, the
        /// tidy plan and item names by item id.
        /// </summary>
        internal sealed class Reading
        {
            public string Path;
            public List<DefInfo> Defs = new List<DefInfo>();
            /// <summary>
            /// Keyed by block name, case-insensitive, so the commands reach each definition's
            /// record by the name in a DefInfo or row.
            /// </summary>
            public Dictionary<string, ObjectId> IdOf = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            public List<BlockNameRows.Changed> Changed = new List<BlockNameRows.Changed>();
            public List<BlockNameRows.Edited> Edited = new List<BlockNameRows.Edited>();
            public TidyPlan Tidy = new TidyPlan();
            /// <summary>
            /// Keyed by item id, case-insensitive; an item whose record is gone reads "An item no
            /// longer in the project".
            /// </summary>
            public Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
