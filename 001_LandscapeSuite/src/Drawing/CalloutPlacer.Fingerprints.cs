using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // ---- Load-time facts for the tag audit, read inside the caller's transaction:
        //      fp        = the geometry pass's stored fingerprint (only when tags exist)
        //      defHashes = per bubble, the hash of its stored block definition in THIS drawing
        //                  (not the library copy).
        // Any failure leaves defHashes empty.
        public static void ReadTagDeltaFacts(Database db, Transaction tr, bool hasTags,
                                             out string fp,
                                             out List<KeyValuePair<string,string>> defHashes)
        {
            fp = null;
            // defHashes is created before the try, so callers always get a list, possibly empty,
            // and never null.
            defHashes = new List<KeyValuePair<string, string>>();
            try {
                if (hasTags) fp = ReadFpKey(db, tr, GeoFpXrecKey);
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (var cb in LandscapeSuite.Data.Db.TagBubbles()) {
                    if (cb == null || string.IsNullOrEmpty(cb.Id)) continue;
                    string def;
                    try { def = CobDefName(cb.Id); } catch { continue; }
                    // Bubbles this drawing never imported add no entry rather than an empty hash.
                    if (!bt.Has(def)) continue;                  // never imported: nothing to judge
                    BlockTableRecord btr;
                    try { btr = tr.GetObject(bt[def], OpenMode.ForRead) as BlockTableRecord; }
                    catch { continue; }
                    string h = DefHashOf(btr, tr, HashSkipTags(cb));
                    // Only a non-null hash is recorded, so a definition that cannot be hashed is
                    // treated like one that is absent.
                    if (h != null) defHashes.Add(new KeyValuePair<string, string>(cb.Id, h));
                }
            } catch { }
        }

        // ---- the ACTIVE library callout (SourceRelPath) and the hash of its master file.
        public static string LibraryCalloutHash(out string cbId, out string cbName,
                                                out string absPath)
        {
            cbId = null; cbName = null; absPath = null;
            LandscapeSuite.Data.CalloutBlock cb;
            try { cb = LandscapeSuite.Data.Db.ChosenCalloutBlock(); } catch { return null; }
            if (cb == null || string.IsNullOrEmpty(cb.SourceRelPath)) return null;
            cbId = cb.Id; cbName = cb.Name;
            return LibraryCalloutHashOf(cb, out absPath);
        }

        // Cached read of a library master's hash, keyed by path and last-write time,
        // so an unchanged master is never reopened.
        public static string LibraryCalloutHashOf(LandscapeSuite.Data.CalloutBlock cb, out string absPath)
        {
            absPath = null;
            try {
                if (cb == null || string.IsNullOrEmpty(cb.SourceRelPath)) return null;
                absPath = System.IO.Path.Combine(LandscapeSuite.Data.Db.LibraryRoot,
                                                 cb.SourceRelPath.Replace('/', '\\'));
                if (!System.IO.File.Exists(absPath)) return null;
                // The cache entry is valid only while the file's last-write ticks are unchanged.
                // Any save of the master forces a re-read.
                long ts = System.IO.File.GetLastWriteTimeUtc(absPath).Ticks;
                // The lock is held only for the lookup and the store, not during the file read.
                // Two callers may both read the same master, and the last store wins.
                lock (_libHash) {
                    KeyValuePair<long, string> hit;
                    if (_libHash.TryGetValue(absPath, out hit) && hit.Key == ts) return hit.Value;
                }
                string h = null;
                // A database with no document and no default objects, so it holds only what is
                // read from the master.
                using (var scratch = new Database(false, true)) {
                    if (absPath.ToLowerInvariant().EndsWith(".dxf"))
                        Core.WorkingKeep.DxfIn(scratch, absPath, "CalloutRefresh");
                    else {
                        Core.SafeRead.Read(scratch, absPath, FileOpenMode.OpenForReadAndAllShare, true, null);
                        // CloseInput(true) loads everything into memory and releases the file
                        // before it is used.
                        scratch.CloseInput(true);
                    }
                    using (Transaction tr = scratch.TransactionManager.StartTransaction()) {
                        var bt = (BlockTable)tr.GetObject(scratch.BlockTableId, OpenMode.ForRead);
                        h = DefHashOf((BlockTableRecord)tr.GetObject(
                                bt[BlockTableRecord.ModelSpace], OpenMode.ForRead),
                                tr, HashSkipTags(cb));
                        tr.Commit();
                    }
                }
                // A null hash is cached too, so a master that yields no hash is not reopened until
                // its timestamp changes.
                lock (_libHash) _libHash[absPath] = new KeyValuePair<long, string>(ts, h);
                return h;
            } catch { return null; }
        }

        // Drops every cached library hash.
        public static void InvalidateLibraryHash()
        {
            lock (_libHash) {
                _libHash.Clear();
            }
        }

        // The saved prefs, reduced to the fields that shape a callout (landing, arrow,
        // arrow size, bubble ident), for the load-time audit.
        // TWO FORMS: the CURRENT prefs, and the same fields taken from a stored
        // fingerprint (PrefsFpFieldsOf).
        public static string CurrentPrefsFpFields()
        {
            try {
                var p = LoadPrefs();
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // The fields are joined with U+001F, which is unlikely to occur in the values, so
                // adjacent fields cannot run together. Invariant culture with "0.####" makes 2.5
                // read "2.5" on every locale, and 1.23456 round to "1.2346".
                return p.LandingMm.ToString("0.####", inv) + "\u001F" + p.Arrow + "\u001F" +
                       p.ArrowMm.ToString("0.####", inv) + "\u001F" + BubbleIdent(p);
            } catch { return null; }
        }
        public static string LegacyPrefsFpFields()
        {
            try {
                var p = LoadPrefs();
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Same layout as CurrentPrefsFpFields, but built from the effective landing and
                // arrow sizes rather than the raw ones.
                return p.LandingMmEff.ToString("0.####", inv) + "\u001F" + p.Arrow + "\u001F" +
                       p.ArrowMmEff.ToString("0.####", inv) + "\u001F" + BubbleIdent(p);
            } catch { return null; }
        }
        public static string PrefsFpFieldsOf(string storedFp)
        {
            if (string.IsNullOrEmpty(storedFp)) return null;
            // The split limit of 6 keeps any '|' inside the sixth field in that field. For example
            // "a|b|c|d|e|f|g" gives f[5] = "f|g", so a bubble ident containing '|' survives whole.
            var f = storedFp.Split(new char[] { '|' }, 6);
            // Fields 0, 3, 4 and 5 are taken in the same order and with the same separator as
            // CurrentPrefsFpFields, so the two strings can be compared directly. A fingerprint
            // with fewer than six fields gives null.
            return f.Length < 6 ? (string)null : f[0] + "\u001F" + f[3] + "\u001F" + f[4] + "\u001F" + f[5];
        }
        // Re-import ONE drawing's copy of the LIBRARY bubble, reusing the drawing's existing
        // BlockTableRecord objectId: erase all its entities, clone the library's in, and
        // touch every tag whose block content is that record. Reusing the objectId keeps
        // the tags' associations intact.
        // returns true when the bubble was re-imported; `note` names what happened.
        // A pinned kind fetches THAT bubble; null takes the default.
        public static bool ReimportLibraryCallout(Database db, Transaction tr,
                                                  out string note, string kind = null)
        {
            note = null;
            // Cached bubble sizes are dropped first, because the definition is about to change
            // under them.
            ForgetBubbleSizes();
            var cb = LandscapeSuite.Data.Db.ChosenCalloutBlock(kind ?? "");
            if (cb == null || string.IsNullOrEmpty(cb.SourceRelPath)) {
                note = "no library callout block is set";
                return false;
            }
            string src = System.IO.Path.Combine(LandscapeSuite.Data.Db.LibraryRoot,
                cb.SourceRelPath.Replace('/', '\\'));
            if (!System.IO.File.Exists(src)) {
                note = "library master missing at " + src;
                return false;
            }
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string defName = CobDefName(cb.Id);
            if (!bt.Has(defName)) {
                note = "this drawing holds no imported copy of \"" + cb.Name + "\"";
                return false;
            }
            ObjectId existing = bt[defName];

            // 1) load the NEW library copy into a temp record
            ObjectId tempId;
            using (Database srcDb = new Database(false, true)) {
                if (src.ToLowerInvariant().EndsWith(".dxf"))
                    Core.WorkingKeep.DxfIn(srcDb, src, "CalloutRefresh");
                else {
                    Core.SafeRead.Read(srcDb, src, FileOpenMode.OpenForReadAndAllShare, true, null);
                    srcDb.CloseInput(true);
                }
                // The random eight-hex suffix keeps the temp name from clashing with an existing
                // block, including one left behind if a previous run failed before step 5.
                tempId = db.Insert("LS_COB_TMP_" + System.Guid.NewGuid().ToString("N").Substring(0, 8),
                                   srcDb, false);
            }

            // 2) erase ALL entities in the EXISTING record (reused--tags keep their objectId)
            var rec = (BlockTableRecord)tr.GetObject(existing, OpenMode.ForWrite, false, true);
            // IDs are copied to a list first, so erasing does not happen while the record itself
            // is being enumerated.
            var ents = new List<ObjectId>();
            foreach (ObjectId eid in rec) ents.Add(eid);
            foreach (var eid in ents) {
                try { tr.GetObject(eid, OpenMode.ForWrite, false, true).Erase(); }
                catch { }
            }

            // 3) deep-clone the new library entities INTO the existing record (same objectId)
            var tempRec = (BlockTableRecord)tr.GetObject(tempId, OpenMode.ForRead);
            var srcIds = new ObjectIdCollection();
            foreach (ObjectId eid in tempRec) srcIds.Add(eid);
            // An empty master clones nothing and leaves the reused record empty. The note then
            // reports 0 entities.
            if (srcIds.Count > 0)
                db.DeepCloneObjects(srcIds, existing, new IdMapping(), false);

            // 4) resolve the record's attribute definitions again
            ResolveCobAttdefs(db, tr, rec, cb, out _, out _, out _, out _);

            // 5) drop the temp record
            try { ((DBObject)tr.GetObject(tempId, OpenMode.ForWrite, false, true)).Erase(); }
            catch { }

            // 6) touch every tag whose block content is the reused record
            int n = 0;
            try {
                foreach (ObjectId id in ModelSpace(db, tr)) {
                    MLeader ml;
                    try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; }
                    catch { continue; }
                    if (ml == null || ml.ContentType != ContentType.BlockContent) continue;
                    // Matching on the reused objectId finds every tag wearing this bubble without
                    // reading any attribute.
                    if (ml.BlockContentId == existing) {
                        try {
                            var w = (MLeader)tr.GetObject(id, OpenMode.ForWrite, false, true);
                            // Marks the tag's graphics as changed so it redraws with the new
                            // content. Its data is not altered.
                            w.RecordGraphicsModified(true);
                            n++;
                        } catch { }
                    }
                }
            } catch { }

            note = "\"" + cb.Name + "\": " + srcIds.Count + " entity(ies) from the master, "
                 + n + " tag(s) wear it";
            // true means the definition was replaced, even if no tag wears it (n = 0).
            return true;
        }

        // WBLOCK the chosen callout block definition out of this drawing into a new
        // in-memory database and hand that back to the caller.
        public static Database WblockCalloutDef(Database db, out string cbName, out string err,
                                                string kind = null)
        {
            cbName = null; err = null;
            try {
                var cb = LandscapeSuite.Data.Db.ChosenCalloutBlock(kind ?? "");
                if (cb == null) { err = "no library callout block is set"; return null; }
                cbName = cb.Name;
                ObjectId defId = ObjectId.Null;
                // A short transaction that is committed before Wblock, so no transaction is open
                // on db when Wblock runs.
                using (var tr = db.TransactionManager.StartTransaction()) {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    string defName = CobDefName(cb.Id);
                    if (bt.Has(defName)) defId = bt[defName];
                    tr.Commit();
                }
                if (defId.IsNull) {
                    err = "this drawing holds no imported copy of \"" + cbName + "\"";
                    return null;
                }
                // The returned database belongs to the caller, who must dispose it.
                return db.Wblock(defId);
            } catch (System.Exception ex) { err = ex.Message; return null; }
        }

        // ---- Applies the picker's choice to tags already placed: walks the model space's
        // tags, asks ForItem() which bubble each SHOULD wear with the prefs just applied, and
        // where that differs from what is on the tag, re-bubbles it. Returns the count.
        public static int RebubbleToDefault(Database db, Transaction tr, out string note)
        {
            note = null;
            int n = 0;
            try {
                // Prefs are reloaded here rather than passed in, so the pass uses what was just
                // saved.
                var ctx = LoadCtx();     // picks up the prefs just applied
                var kit = BuildKit(db, tr, ctx.P);
                // With no buildable bubble nothing is changed and 0 is returned.
                if (kit.Bubble.IsNull) { note = "no callout bubble could be built"; return 0; }
                foreach (ObjectId id in ModelSpace(db, tr)) {
                    MLeader leader;
                    try { leader = tr.GetObject(id, OpenMode.ForRead) as MLeader; }
                    catch { continue; }
                    string codeRaw, itemRaw;
                    if (leader == null || !ReadCallout(leader, out codeRaw, out itemRaw)) continue;
                    try {
                        if (leader.ContentType != ContentType.BlockContent) continue;
                        var want = kit.ForItem(codeRaw);
                        // Tags that already wear the wanted bubble are skipped, so running this a
                        // second time changes nothing.
                        if (leader.BlockContentId == want.Bubble) continue;
                        // Capture the tag's meaning, swap the bubble, restore the meaning.
                        string vali = ReadCalloutVSlug(leader);
                        string qty  = ReadCalloutQty(leader);
                        string code = ReadCodeAttr(leader, tr);
                        var w = (MLeader)tr.GetObject(id, OpenMode.ForWrite, false, true);
                        w.ContentType = ContentType.BlockContent;
                        w.BlockContentId = want.Bubble;
                        try { w.BlockScale = new Scale3d(want.BlockScale); } catch { }
                        // A missing quantity is written as "", not skipped, so every tag gets a
                        // quantity attribute.
                        SetAttrs(w, tr, kit, CodeForRewrite(ctx, codeRaw, itemRaw, vali, code), qty ?? "");
                        try { w.RecordGraphicsModified(true); } catch { }
                        n++;
                    } catch { }     // one unwritable tag must not spoil the load
                }
                // Re-stamp the geometry fingerprint with the new bubble ident, so the next
                // load does not rescan what this pass just changed.
                if (n > 0) {
                    try {
                        string f = ReadFpKey(db, tr, GeoFpXrecKey);
                        if (!string.IsNullOrEmpty(f)) {
                            // Split into at most six fields so that only the last field (the
                            // bubble ident) is replaced. Fields 0 to 4 are written back unchanged.
                            var fl = f.Split(new char[] { '|' }, 6);
                            // A fingerprint that does not have exactly six fields is left as it is
                            // rather than rebuilt.
                            if (fl.Length == 6)
                                WriteFpKey(db, tr, GeoFpXrecKey, fl[0] + "|" + fl[1] + "|" + fl[2]
                                           + "|" + fl[3] + "|" + fl[4] + "|" + BubbleIdent(ctx.P));
                        }
                    } catch { }
                }
                note = n + " tag(s) re-bubbled";
                return n;
            } catch (System.Exception ex) { note = ex.Message; return n; }
        }

        static string Fnv(string s)
        {
            uint h = 2166136261;
            string v = s ?? "";
            // 32-bit FNV-1a over UTF-16 chars. The multiply wraps in the default unchecked
            // context, and null hashes the same as "".
            foreach (char c in v) { h ^= c; h *= 16777619; }
            // "x8" always gives eight lowercase hex digits, so stored and fresh hashes compare as
            // plain strings.
            return h.ToString("x8");
        }

        // Hash over the placed tags' (code|slug|resolved code|code attribute), order-independent.
        static string CodeFingerprint(Database db, Transaction tr, Ctx ctx)
        {
            var sb = new List<string>();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForRead)) {
                MLeader leader;
                try { leader = tr.GetObject(id, OpenMode.ForRead) as MLeader; }
                catch { continue; }
                string codeRaw, itemRaw;
                if (leader == null || !ReadCallout(leader, out codeRaw, out itemRaw)) continue;
                string slug = ReadCalloutVSlug(leader);
                string cattr = null;
                try { cattr = ReadCodeAttr(leader, tr); } catch { }
                sb.Add(codeRaw + "|" + slug + "|" + CodeBySlug(ctx, codeRaw, itemRaw, slug) + "|" + cattr);
            }
            // An empty string, not a hash, marks "no tags", so a drawing without tags never
            // matches a stored hash.
            if (sb.Count == 0) return "";     // no tags yet
            // Ordinal sort makes the hash independent of model-space order and of the current
            // culture.
            sb.Sort(StringComparer.Ordinal);  // order must not matter
            return Fnv(string.Join("\n", sb.ToArray()));
        }

        static string ReadFp(Database db, Transaction tr) { return ReadFpKey(db, tr, FpXrecKey); }

        // The prefs fingerprint fields read from the document's stored geometry fingerprint
        // (null when absent/unreadable).
        internal static string PrefsFpFieldsLive(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (doc == null) return null;
            try {
                using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction()) {
                    string fp = ReadFpKey(doc.Database, tr, GeoFpXrecKey);
                    tr.Commit();
                    return PrefsFpFieldsOf(fp);
                }
            } catch { return null; }
        }

        // The open document that holds this database, or null.
        internal static Autodesk.AutoCAD.ApplicationServices.Document DocOf(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            try {
                foreach (Autodesk.AutoCAD.ApplicationServices.Document dd in
                         Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                    if (dd != null && Core.SameDrawing.Is(dd.Database, db)) return dd;
            } catch { }
            return null;
        }

        // Fail-open: any failure reads as 'not stale'.
        internal static bool StyleIsStale(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            try {
                // Fail-open: a missing stored fingerprint or a throw reads as "not stale", so a
                // load is never blocked.
                return Core.AuditRules.PrefsStyleStale(PrefsFpFieldsLive(doc), CurrentPrefsFpFields());
            } catch { return false; }
        }
        // Fingerprints live as Xrecords in the drawing's named objects dictionary, one per key.
        private static string ReadFpKey(Database db, Transaction tr, string key)
        {
            try {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // A missing key reads as null, the same as an unreadable record.
                if (!nod.Contains(key)) return null;
                var xr = tr.GetObject(nod.GetAt(key), OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return null;
                foreach (TypedValue tv in xr.Data)
                    if (tv.TypeCode == (short)DxfCode.Text) return tv.Value as string;
            } catch { }
            return null;
        }
        private static void WriteFp(Database db, Transaction tr, string fp) { WriteFpKey(db, tr, FpXrecKey, fp); }
        private static void WriteFpKey(Database db, Transaction tr, string key, string fp)
        {
            try {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite, false, true);
                Xrecord xr;
                if (nod.Contains(key)) {
                    xr = (Xrecord)tr.GetObject(nod.GetAt(key), OpenMode.ForWrite, false, true);
                } else {
                    xr = new Xrecord();
                    // A new Xrecord must be both added to the dictionary and registered with the
                    // transaction, or it is not saved.
                    nod.SetAt(key, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                // Each write replaces the Xrecord's whole data with a single text value. A null fp
                // is stored as "".
                xr.Data = new ResultBuffer(new TypedValue((short)DxfCode.Text, fp ?? ""));
            } catch { }
        }

        // Re-asserts the callout code on every tag when a drawing is opened.
        public static int AutoRefreshOnOpen()
        {
            return RefreshCodes(null);
        }
        // Refreshes ONE item's tags; an empty id refreshes all. Returns the count of tags updated.
        public static int RefreshCodesForItem(string itemId)
        {
            // An empty id is folded into null, so "" and null both refresh every item.
            return string.IsNullOrEmpty(itemId) ? RefreshCodes(null) : RefreshCodes(itemId);
        }
        // How many tag codes the next refresh WOULD change, without writing.
        public static int CodesToRefresh() { return RefreshCodes(null, true); }
        static int RefreshCodes(string onlyItem) { return RefreshCodes(onlyItem, false); }
    }
}
