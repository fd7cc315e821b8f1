using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The health check for the block-names rule. It reads the drawing in front, reports blocks
    /// whose symbol has changed in the library, blocks whose look was edited, and duplicate or
    /// unused definitions to tidy, and it carries out the matching repairs — from a problem's
    /// door or, when Auto-fix asks for it, on settle.
    /// </summary>
    public static class BlockNamesHealth
    {
        /// <summary>the producer name of this check's problems and doors</summary>
        public const string Producer = "blocknames";

        /// <summary>
        /// The library stamp, added to the drawing's fingerprint so that a library change with no
        /// visible change in the drawing still makes a fresh read. An unreadable stamp counts as
        /// an empty one.
        /// </summary>
        private static string Extra() {
            // Any failure reading the stamp yields "", so the fingerprint falls back to the
            // drawing alone.
            try { return Db.LibraryStamp.ToString(); } catch { return ""; }
        }

        private static readonly KeptReads<PlacementDefinitions.Reading> _kept =
            new KeptReads<PlacementDefinitions.Reading>("blocknames");

        private static readonly Dictionary<string, List<Problem>> _last =
            new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>the library stamp each drawing's kept reading was taken against</summary>
        private static readonly Dictionary<string, string> _extraOf =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per drawing key, the items whose placed blocks the last read found changed against the
        /// library. Written by <see cref="Remember"/>, read by <see cref="SpeaksFor"/>.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> _speaksAt =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per drawing key: item id → (the block name of its most-used definition, the version
        /// stamp that definition's marker wears). What <see cref="PlacedPictureOf"/> previews.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, KeyValuePair<string, string>>> _blockAt =
            new Dictionary<string, Dictionary<string, KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The automatic repairs already fired, keyed by kind, drawing and what they were fired
        /// for, so the same repair is not fired twice for the same state.
        /// </summary>
        private static readonly HashSet<string> _tried = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Reads the drawing's placement definitions and remembers what the read found.</summary>
        private static PlacementDefinitions.Reading Read(Document doc)
        {
            // The read lock is held for the whole transaction. Committing only ends the read,
            // since nothing is written here.
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // A drawing that is not yet saved has no saved path and falls back to its document
                // name, which then serves as its key in Remember and SpeaksFor.
                var reading = PlacementDefinitions.Read(doc.Database, tr, DrawingPath.Saved(doc.Name) ?? doc.Name, false);
                tr.Commit();
                // The stamp is stored after the read, so the next Now compares against the library
                // state this reading reflects. It is keyed by document name, while Remember keys
                // by drawing path.
                _extraOf[doc.Name ?? ""] = Extra();
                Remember(reading);
                return reading;
            }
        }

        /// <summary>Keeps the changed items and each item's most-used block of one reading, per drawing.</summary>
        private static void Remember(PlacementDefinitions.Reading r)
        {
            if (r == null) return;
            try
            {
                // The same DrawingPath.Key normalisation is used by SpeaksFor and PlacedPictureOf,
                // so their lookups match what is stored here.
                string key = DrawingPath.Key(r.Path);
                var speaks = new HashSet<string>(
                    r.Changed.Where(c => c != null && !string.IsNullOrEmpty(c.Item)).Select(c => c.Item),
                    StringComparer.OrdinalIgnoreCase);
                var blocks = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
                // Definitions are visited most-referenced first, so the first one kept per item is
                // its most-used block. Ties keep whichever comes first in the ordered sequence.
                foreach (var d in r.Defs.Where(x => !string.IsNullOrEmpty(x.Item)).OrderByDescending(x => x.Refs))
                {
                    // Only the first, most-used definition per item is kept. A definition without
                    // a marker, or with a marker that has no version, stores "" as its stamp.
                    if (!blocks.ContainsKey(d.Item))
                        blocks[d.Item] = new KeyValuePair<string, string>(d.Name, d.Mark != null ? d.Mark.Ver ?? "" : "");
                }
                lock (_speaksAt)
                {
                    // Each read replaces the drawing's entries as a whole, so items no longer
                    // changed drop out.
                    _speaksAt[key] = speaks;
                    _blockAt[key] = blocks;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("BlockNamesHealth.Remember", ex);
            }
        }

        /// <summary>Whether the last read of the drawing found the item's placed blocks changed.</summary>
        public static bool SpeaksFor(string path, string itemId)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(itemId)) return false;
            try
            {
                lock (_speaksAt)
                {
                    HashSet<string> items;
                    return _speaksAt.TryGetValue(DrawingPath.Key(path), out items) && items.Contains(itemId);
                }
            }
            catch { return false; }
        }

        /// <summary>The preview of the item's most-used placed block in the drawing, as of its last read.</summary>
        public static string PlacedPictureOf(string path, string itemId)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(itemId)) return null;
            try
            {
                Dictionary<string, KeyValuePair<string, string>> blocks;
                KeyValuePair<string, string> block;
                // This one lock guards both _speaksAt and _blockAt, which Remember replaces
                // together, so a reader never sees one drawing's changed items paired with another
                // read's blocks.
                lock (_speaksAt)
                {
                    if (!_blockAt.TryGetValue(DrawingPath.Key(path), out blocks) || !blocks.TryGetValue(itemId, out block))
                        return null;
                }
                // The picture is fetched outside the lock, because PlacedPicture may touch the
                // file system and queue work.
                return PlacedPicture(path, block.Key, block.Value);
            }
            catch { return null; }
        }

        /// <summary>The reading in front of us, and whether a fresh one is still queued. Never blocks.</summary>
        private static PlacementDefinitions.Reading Now(Document doc, out bool queued)
        {
            // The library stamp is part of the fingerprint, so a library change alone
            // makes the kept reading stale.
            string extra = Extra();
            // The first function gives the current stamp and the second the stamp the kept reading
            // was taken against. When they differ, the kept reading counts as stale and a fresh
            // Read is queued rather than run here.
            return _kept.Get(doc, r => extra, r =>
            {
                string v;
                // A drawing never read has no stored stamp and compares as "", the same value
                // Extra gives when the stamp cannot be read.
                return _extraOf.TryGetValue(doc.Name ?? "", out v) ? v : "";
            }, Read, out queued);
        }

        /// <summary>The problem rows a reading serves. Fills in every changed block's pictures first.</summary>
        private static List<Problem> RowsOf(PlacementDefinitions.Reading r)
        {
            foreach (var c in r.Changed)
                Pictures(r.Path, c);
            return BlockNameRows.Rows(r.Path, r.Changed, r.Edited, r.Tidy,
                id => r.Names.TryGetValue(id ?? "", out var n) ? n : null);
        }

        /// <summary>One changed block's pictures — the library's symbol, the marker's symbol and the placed block.</summary>
        private static void Pictures(string path, BlockNameRows.Changed c)
        {
            if (c == null) return;
            try
            {
                c.NowPicture = SymbolPicture(c.NowSym);
                // The marker's picture is shown only when the marker's symbol differs from the
                // library's current one. Otherwise the row shows just two pictures.
                c.MarkerPicture = BlockNameRows.OtherThanNow(c) ? SymbolPicture(c.MarkSym) : null;
                // The first placed block stands for the whole group in the preview.
                c.DrawingPicture = c.Blocks.Count > 0 ? PlacedPicture(path, c.Blocks[0], c.MarkVer) : null;
            }
            catch (Exception ex) { Fault.Note("BlockNamesHealth — the row's two pictures", ex); }
        }

        /// <summary>A symbol's cached preview, if it has one.</summary>
        private static string SymbolPicture(string symId)
        {
            if (string.IsNullOrEmpty(symId)) return null;
            try
            {
                var sym = Db.GetCategorySymbol(symId);
                var f = sym == null ? null : ThumbnailService.SymbolThumbCached(sym);
                // A cached path whose file has gone counts as having no preview.
                return !string.IsNullOrEmpty(f) && File.Exists(f) ? f : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The preview of one placed block, by its name and version stamp. Returns the cached file
        /// when it exists; otherwise queues its generation
        /// (<see cref="ThumbnailService.EnsureBlockNamePreview"/>) and returns null.
        /// </summary>
        internal static string PlacedPicture(string path, string block, string ver)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(block)) return null;
            // The cache key is per drawing, per block name and per stamp, so an edited or updated
            // block gets a fresh preview instead of a stale one.
            string key = PlacedKey(path, block, ver);
            string f = ThumbnailService.BlockPreviewFile(key);
            if (!string.IsNullOrEmpty(f) && File.Exists(f)) return f;
            // The closure captures these locals, and the request is keyed by the cache key, so a
            // second call for the same block can name the same work.
            string dwg = path, name = block;
            ThumbQueue.Request(key, () => ThumbnailService.EnsureBlockNamePreview(name, key, dwg));
            // A null result means the preview is not ready yet. A later call finds the file once
            // the queued generation has written it.
            return null;
        }

        /// <summary>The preview-cache key of one placed block — per drawing, per block, per stamp.</summary>
        internal static string PlacedKey(string path, string block, string ver)
            => BlockNameRows.PlacedKey(DrawingPath.Key(path), block, ver);

        /// <summary>Every problem in the drawing in front of us — never blocks, never draws.</summary>
        public static void Problems(Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Problem> rows;
                // In mid-undo the last rows are served as they were.
                if (RedoGuard.Holds())
                {
                    // Under the redo guard no read is started; the drawing's last rows, or none,
                    // are served unchanged.
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                else
                {
                    var r = Now(doc, out bool redo);
                    // A read that is still queued yields no new rows. The rows kept from the last
                    // settled read are served instead, so the list does not blank out while a read
                    // is pending.
                    rows = !redo && r != null ? RowsOf(r) : null;   // new rows only from a settled read
                    if (rows != null) lock (_last) _last[doc.Name] = rows;
                    else { lock (_last) _last.TryGetValue(doc.Name, out rows); }
                }
                if (rows != null) foreach (var pr in rows) list.Add(pr);
            }
            catch (Exception ex)
            {
                // Any failure, including the expected abort, still adds a blocking "could not run"
                // problem so the check never reports a clean drawing by silence.
                if (!(ex is HealthLive.Again))  // an expected abort, not worth noting
                    Fault.Note("BlockNamesHealth — the drawing in front was not read", ex);
                list.Add(new Problem { Producer = Producer, Family = "fault", Key = "err:blocknames",
                    Sev = Severity.Blocks, CouldNotRun = true, Rank = 90,
                    Icon = "⛔", Text = "the block names check could not read this drawing — " + ex.Message });
            }
        }

        /// <summary>
        /// Carries out a door of this check's problems: "blocknames:&lt;action&gt;[:&lt;argument&gt;]",
        /// where the action is update, keep, tidy, putback, keepedit or show.
        /// </summary>
        public static void Door(string door)
        {
            if (string.IsNullOrEmpty(door) || !door.StartsWith(Producer + ":", StringComparison.Ordinal)) return;
            // Split into at most three parts so the argument, usually a drawing path, keeps any
            // colons of its own; for "blocknames:update:C:\a.dwg" the path is "C:\a.dwg". The
            // prefix check above guarantees a colon, so there is always a second part.
            var b = door.Split(new[] { ':' }, 3);
            string path = b.Length > 2 ? b[2] : null;
            try
            {
                switch (b[1])
                {
                    case "update":
                        ActCommands.Run("LSBLOCKUPDATE", () => PlacementDefinitions.UpdateThem(Application.DocumentManager.MdiActiveDocument, path));
                        break;
                    case "keep":
                        ActCommands.Run("LSBLOCKKEEP", () => PlacementDefinitions.KeepOldLook(Application.DocumentManager.MdiActiveDocument, path));
                        break;
                    case "tidy":
                        ActCommands.Run("LSBLOCKTIDY", () => PlacementDefinitions.Tidy(Application.DocumentManager.MdiActiveDocument));
                        break;
                    case "putback":
                        ActCommands.Run("LSBLOCKPUTBACK", () => PlacementDefinitions.PutBack(Application.DocumentManager.MdiActiveDocument, path));
                        break;
                    case "keepedit":
                        ActCommands.Run("LSBLOCKKEEPEDIT", () => PlacementDefinitions.KeepEdit(Application.DocumentManager.MdiActiveDocument, path));
                        break;
                    case "show":
                        // Show runs directly, outside ActCommands.Run, unlike the repairs above.
                        PlacementDefinitions.Show(Application.DocumentManager.MdiActiveDocument, path);
                        break;
                }
            }
            catch (Exception ex)
            {
                // An unknown action matches no case and does nothing. Errors from a repair are
                // noted and not rethrown to the caller.
                Fault.Note("BlockNamesHealth.Door " + door, ex);
            }
        }

        /// <summary>The automatic repairs of the block rules, run on settle when Auto-fix asks for them.
        /// <para>
        /// <c>blocktidy</c> tidies duplicate and unused definitions (<see cref="PlacementDefinitions.Tidy"/>),
        /// <c>blockedit</c> puts edited blocks back to the project's symbol
        /// (<see cref="PlacementDefinitions.PutBack"/>), and <c>symlook</c> updates blocks whose
        /// symbol changed in the library (<see cref="PlacementDefinitions.UpdateThem"/>). At most one
        /// of tidy and put-back is fired per settle, each once per state.
        /// </para>
        /// <para>
        /// Nothing runs while the drawing is busy, in mid-undo, locked, read-only, or while a fresh
        /// read is still queued.
        /// </para>
        /// </summary>
        public static void OnSettle()
        {
            try
            {
                bool follow = !AutoFix.Asks("symlook");
                bool tidy = !AutoFix.Asks("blocktidy");
                bool edits = !AutoFix.Asks("blockedit");
                // When none of the three repairs is wanted, nothing further is checked and no
                // reading is taken.
                if (!follow && !tidy && !edits) return;

                if (Db.GetCurrentProject() == null) return;
                // A repair is fired only when the drawing is idle, out of undo, unlocked here and
                // writable. Otherwise nothing is attempted this settle.
                if (Quiescence.Busy() || RedoGuard.Holds() || DrawingLock.LockedHere()
                    || !ReadOnlyGate.MayWriteFront("the block rules")) return;

                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var r = Now(doc, out bool queued);
                // Nothing is repaired from a kept or partial reading. A queued read means a later
                // settle will see the fresh one.
                if (queued || r == null) return;     // the sweep's next wake is the settled one
                string path = r.Path;

                if (tidy && !r.Tidy.Nothing)
                {
                    // The key names the drawing, each group's item and copy count, and the unused
                    // count, for example "tidy|p|a=3;b=2|4". The same tidy state never fires
                    // twice, while any change in groups or unused definitions fires again.
                    string tkey = "tidy|" + path + "|" + string.Join(";", r.Tidy.Groups.Select(g => g.Item + "=" + g.Copies))
                        + "|" + r.Tidy.Unused.Count;
                    // HashSet.Add returns false for a key already present. The key is recorded
                    // before the repair runs, so a failed repair is not retried for the same
                    // state.
                    if (_tried.Add(tkey))
                    {
                        ActCommands.Run("LSBLOCKTIDY", () =>
                        {
                            string made = PlacementDefinitions.Tidy(
                                Application.DocumentManager.MdiActiveDocument);
                            if (!string.IsNullOrEmpty(made)) AutoFix.Record("blocktidy", path, made);
                        });
                        // Only one repair is fired per settle. The put-back and update wait for a
                        // later settle, which reads the drawing as the tidy left it.
                        return;
                    }
                }

                // Edited blocks whose symbol also changed are left to the update below.
                var edited = r.Edited.Where(e => !r.Changed.Any(c => string.Equals(c.Item, e.Item, StringComparison.OrdinalIgnoreCase))).ToList();
                if (edits && edited.Count > 0)
                {
                    // The key lists each edited item with its placed block names, for example
                    // "putback|p|tree@T1,T2", so a new edited block or item fires again.
                    string pkey = "putback|" + path + "|" + string.Join(";",
                        edited.Select(e => e.Item + "@" + string.Join(",", e.Blocks.ToArray())));
                    if (_tried.Add(pkey))
                    {
                        ActCommands.Run("LSBLOCKPUTBACK", () =>
                        {
                            // Passing null as the path argument puts back every edited block. The
                            // record is written only when at least one block changed.
                            int n = PlacementDefinitions.PutBack(Application.DocumentManager.MdiActiveDocument, null);
                            if (n > 0) AutoFix.Record("blockedit", path,
                                n + (n == 1 ? " placed block wears" : " placed blocks wear") + " the project's symbol again");
                        });
                        return;
                    }
                }

                // Dynamic blocks are not updated automatically; the key carries the library stamp,
                // so a later library change fires the update again.
                var changed = r.Changed.Where(c => !c.Dynamic).ToList();
                if (follow && changed.Count > 0)
                {
                    // The library stamp closes the key, so an identical set of changed blocks
                    // fires again after any later library change.
                    string fkey = "follow|" + path + "|" + string.Join(";",
                        changed.Select(c => c.Item + "@" + string.Join(",", c.Blocks.ToArray()))) + "|" + Extra();
                    if (_tried.Add(fkey))
                        ActCommands.Run("LSBLOCKUPDATE", () =>
                        {
                            // Passing null as the path argument updates every changed block. This
                            // mirrors the put-back above.
                            int n = PlacementDefinitions.UpdateThem(Application.DocumentManager.MdiActiveDocument, null);
                            if (n > 0) AutoFix.Record("symlook", path,
                                n + (n == 1 ? " placed block wears" : " placed blocks wear") + " the project's symbol now");
                        });
                }
            }
            catch (Exception ex)
            {
                Fault.Note("BlockNamesHealth.OnSettle", ex);
            }
        }
    }
}
