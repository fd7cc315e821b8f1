using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Drawing.Types
{
    /// <summary>
    /// The repair of a piece that sits another size from its own code
    /// (NotAsSize.cs is the rule).  NotAsSizeRead reads the picture — every
    /// sized insert of a marked definition, the pieces that sit another size
    /// with their words and ratios, and each edited level as one finding.
    /// PutBack puts them back (one Ctrl+Z for the level, or one piece per
    /// rung), KeepAs makes what is standing the standing one, Show lights them.
    /// </summary>
    internal static class NotAsSizeRead
    {
        internal sealed class Reading
        {
            public string Path = "";
            public List<NotAsSize.Found> Found = new List<NotAsSize.Found>();
            /// <summary>key item|size is the definition the level redraws.</summary>
            public Dictionary<string, ObjectId> DefOf =
                new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Drawing-millimetres per millimetre of the drawing's unit.</summary>
        internal static double Expected(Database db)
        {
            double f = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db);
            // A factor of zero or less falls back to 1. For example, a factor of 1000 gives an
            // expected scale of 0.001.
            return f > 0 ? 1d / f : 1d;
        }

        static string Saved(Document doc)
        {
            // When the saved path cannot be found, or the lookup throws, the document name stands
            // in as the path.
            try { return DrawingPath.Saved(doc.Name) ?? doc.Name; }
            catch { return doc.Name; }
        }

        /// <summary>
        /// Read the picture.  Every marked definition of the drawing is looked
        /// up in the project's sizes; an edited definition that still has
        /// pieces placed is one finding, and each placed insert that the rule
        /// judges another size is gathered per item, size and kind.
        /// </summary>
        internal static Reading Read(Database db, Transaction tr, string path)
        {
            // A null path is stored as "".
            var r = new Reading { Path = path ?? "" };
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var book = new SizePieces.SizeBook();
            double exp = Expected(db);
            var per = new Dictionary<string, NotAsSize.Found>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in SizeBlockDefs.MarkedOf(tr, bt, null, null))
            {
                PlacementDefs.Mark m = a.Value.Mark;
                string sizeId = SizeBlocks.SizeIdOf(m.Look);
                var size = book.Of(m.Item).FirstOrDefault(
                    s => string.Equals(s.Id, sizeId, StringComparison.OrdinalIgnoreCase));
                string itemName = book.NameOf(m.Item);
                string sizeWords = size == null ? "" : FurnitureSizes.LabelOf(size);
                // The definition is recorded before it is opened, so the key exists even when the
                // open below fails and the definition is skipped.
                r.DefOf[m.Item + "|" + sizeId] = a.Key;
                BlockTableRecord def;
                try { def = (BlockTableRecord)tr.GetObject(a.Key, OpenMode.ForRead); }
                catch { continue; }
                // The master drawn as something the placed record no longer
                // says is one finding for the whole level.  Only a record the
                // level wrote is judged.
                try
                {
                    // Only a mark that carries a geometry signature was written by the level, so
                    // only such records are judged as edited.
                    if (!string.IsNullOrEmpty(m.Geo))
                    {
                        string gsig = PlacementDefinitions.GeoSignature(tr, def);
                        // An edited definition with no placed pieces is not a finding.
                        if (PlacementDefs.EditedNow(m, null, gsig, null) && a.Value.Refs > 0)
                        {
                            r.Found.Add(new NotAsSize.Found
                            {
                                Kind = NotAsSize.Kind.Edited,
                                ItemId = m.Item, ItemName = itemName,
                                SizeId = sizeId, SizeWords = sizeWords,
                                Placed = a.Value.Refs
                            });
                        }
                    }
                }
                catch { /* a broken record is Health's to name */ }
                // Only direct inserts are read; nested ones are not gathered.
                foreach (ObjectId id in def.GetBlockReferenceIds(true, false))
                {
                    try
                    {
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null || br.IsErased) continue;
                        string item, look;
                        List<string> prev;
                        SizePieces.ReadTags(br, out item, out look, out prev);
                        Scale3d s = br.ScaleFactors;
                        NotAsSize.Kind kind = NotAsSize.Judge(
                            s.X, s.Y, exp, SizeStamp.TagOf(prev, "KS:"));
                        if (kind == NotAsSize.Kind.None) continue;
                        // The kind is part of the key, so one item and size can give up to one
                        // finding per kind. Wanted matches this same key with the kind in lower
                        // case.
                        string key = m.Item + "|" + sizeId + "|" + kind;
                        NotAsSize.Found f;
                        if (!per.TryGetValue(key, out f))
                        {
                            f = new NotAsSize.Found
                            {
                                Kind = kind, ItemId = m.Item, ItemName = itemName,
                                SizeId = sizeId, SizeWords = sizeWords
                            };
                            per[key] = f;
                            r.Found.Add(f);
                        }
                        // Handles, Words and Ratios are appended together, so index n names the
                        // same insert in all three; KeepAs depends on this.
                        f.Handles.Add(br.Handle.ToString());
                        f.Words.Add(NotAsSize.DrawnWords(size, kind, s.X, s.Y, exp));
                        f.Ratios.Add(NotAsSize.Ratio(s.X, exp));
                    }
                    catch { }
                }
            }
            return r;
        }

        /// <summary>"" is every one; otherwise the key "item|size|kind"
        /// (kind in lower case) picks one finding.</summary>
        static bool Wanted(string arg, NotAsSize.Found f)
        {
            // A null arg counts as empty and selects every finding.
            if (string.IsNullOrEmpty(arg)) return true;
            return string.Equals(arg,
                f.ItemId + "|" + f.SizeId + "|" + f.Kind.ToString().ToLowerInvariant(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Put them back to what HERE means: an edited level's definition is
        /// redrawn from the project's saved size (SizeBlockDefs.Redraw); what
        /// was drawn off its level is scaled back to the level's own size.
        /// `handle` is the context-menu rung (one placed insert).  One Ctrl+Z
        /// for the level, one piece per rung.
        /// </summary>
        /// <returns>how many pieces were put back; 0 if the document could
        /// not be run.</returns>
        internal static int PutBack(Document doc, string arg, string handle)
        {
            int done = 0;
            var notes = new List<string>();
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                double exp = Expected(db);
                // The picture is read again inside this transaction, so the handles and
                // definitions acted on are the ones standing when the command runs.
                var read = Read(db, tr, Saved(d));
                var book = new SizePieces.SizeBook();
                foreach (NotAsSize.Found f in read.Found)
                {
                    // When a rung handle is given, the arg filter is skipped and only the handle
                    // picks the piece.
                    if (handle == null && !Wanted(arg, f)) continue;
                    if (f.Kind == NotAsSize.Kind.Edited)
                    {
                        // Redrawing the definition changes every insert that wears it, so a single
                        // rung never redraws the level.
                        if (handle != null) continue; // a rung, not the level
                        var size = book.Of(f.ItemId).FirstOrDefault(
                            s => string.Equals(s.Id, f.SizeId, StringComparison.OrdinalIgnoreCase));
                        ObjectId def;
                        if (size == null || !read.DefOf.TryGetValue(f.ItemId + "|" + f.SizeId, out def))
                        {
                            notes.Add(f.ItemName + ": its size is no longer the project's");
                            continue;
                        }
                        string why;
                        if (SizeBlockDefs.Redraw(db, tr, def, f.ItemId, size, out why))
                            done += f.Placed;
                        else
                            notes.Add(f.ItemName + ": " + why);
                        continue;
                    }
                    foreach (ObjectId oid in SizeFollow.ByHandles(db, f.Handles.Where(
                        h => handle == null || string.Equals(h, handle, StringComparison.OrdinalIgnoreCase))))
                    {
                        BlockReference br = tr.GetObject(oid, OpenMode.ForWrite) as BlockReference;
                        if (br == null) continue;
                        Scale3d s = br.ScaleFactors;
                        // The sign of each axis is kept so a mirrored piece stays mirrored, and a
                        // zero sign counts as positive. For example, scale (-2, 2, 2) with an
                        // expected 0.5 becomes (-0.5, 0.5, 0.5).
                        double sx = Math.Sign(s.X) == 0 ? 1 : Math.Sign(s.X);
                        double sy = Math.Sign(s.Y) == 0 ? 1 : Math.Sign(s.Y);
                        double sz = Math.Sign(s.Z) == 0 ? 1 : Math.Sign(s.Z);
                        br.ScaleFactors = new Scale3d(sx * exp, sy * exp, sz * exp);
                        string item, look;
                        List<string> prev;
                        // The KS: line is cleared only when one is there, so a piece put back no
                        // longer carries a kept ratio that would silence Health if it drifts
                        // again.
                        if (SizePieces.ReadTags(br, out item, out look, out prev)
                            && SizeStamp.TagOf(prev, "KS:") != null)
                        {
                            SizePieces.WriteTags(db, tr, br, item, look,
                                SizeStamp.WithTag(prev, "KS:", null));
                        }
                        done++;
                    }
                }
            });
            // The message is given only when the run went through; notes list the levels left as
            // they were.
            if (ok)
                SizePieces.Say(doc, "LSSIZEPUTBACK: " + TypeWords.Pieces(done, "piece", "pieces") +
                    " as " + (done == 1 ? "its" : "their") + " size again — one Ctrl+Z." +
                    (notes.Count > 0 ? " Not put back: " + string.Join("; ", notes.ToArray()) + "." : ""));
            // Returns 0 when the document could not be run, even if pieces were counted.
            return ok ? done : 0;
        }

        /// <summary>
        /// Keep what is standing, as drawn: the standing record moves to it
        /// (so an edited level stops drifting), or the piece's KS: line
        /// records the ratio it stands at — so Health keeps it silent until
        /// it drifts again.  `handle` is one placed insert.
        /// </summary>
        internal static int KeepAs(Document doc, string arg, string handle)
        {
            int done = 0;
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                var read = Read(db, tr, Saved(d));
                foreach (NotAsSize.Found f in read.Found)
                {
                    if (handle == null && !Wanted(arg, f)) continue;
                    if (f.Kind == NotAsSize.Kind.Edited)
                    {
                        if (handle != null) continue;
                        ObjectId def;
                        if (!read.DefOf.TryGetValue(f.ItemId + "|" + f.SizeId, out def)) continue;
                        BlockTableRecord bd = (BlockTableRecord)tr.GetObject(def, OpenMode.ForWrite);
                        PlacementDefs.Mark m = PlacementDefs.Mark.Parse(bd.Comments);
                        // A definition whose comment no longer parses as a mark is left alone and
                        // not counted.
                        if (m == null) continue;
                        // The kept signature becomes the current geometry, so EditedNow stops
                        // reporting this level until the geometry changes again.
                        m.Kept = PlacementDefinitions.GeoSignature(tr, bd);
                        bd.Comments = m.Format();
                        done += f.Placed;
                        continue;
                    }
                    for (int n = 0; n < f.Handles.Count; n++)
                    {
                        if (handle != null &&
                            !string.Equals(f.Handles[n], handle, StringComparison.OrdinalIgnoreCase)) continue;
                        foreach (ObjectId oid in SizeFollow.ByHandles(db, new[] { f.Handles[n] }))
                        {
                            BlockReference br = tr.GetObject(oid, OpenMode.ForWrite) as BlockReference;
                            string item, look;
                            List<string> prev;
                            if (br == null || !SizePieces.ReadTags(br, out item, out look, out prev)) continue;
                            // A ratio missing at this index falls back to 1.
                            double ratio = n < f.Ratios.Count ? f.Ratios[n] : 1d;
                            SizePieces.WriteTags(db, tr, br, item, look,
                                SizeStamp.WithTag(prev, "KS:", SizeStamp.Num(ratio)));
                            done++;
                        }
                    }
                }
            });
            if (ok)
                SizePieces.Say(doc, "LSSIZEKEEPAS: " + TypeWords.Pieces(done, "piece", "pieces") +
                    " kept as drawn; Health is silent until " + (done == 1 ? "it drifts" : "they drift") + " again — one Ctrl+Z.");
            return ok ? done : 0;
        }

        /// <summary>Light the found pieces that sit in the current space.</summary>
        internal static void Show(Document doc, string arg)
        {
            if (doc == null) return;
            var ids = new List<ObjectId>();
            var marks = new List<Point3d>();
            string name = "";
            try
            {
                // The read lock is held for the whole read so the database is not changed
                // underneath it.
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var read = Read(doc.Database, tr, Saved(doc));
                    foreach (NotAsSize.Found f in read.Found)
                    {
                        if (!Wanted(arg, f)) continue;
                        // When several findings are wanted, the label is taken from the last one.
                        name = f.ItemName + " " + f.SizeWords;
                        IEnumerable<ObjectId> refs;
                        ObjectId def;
                        if (f.Kind == NotAsSize.Kind.Edited && read.DefOf.TryGetValue(f.ItemId + "|" + f.SizeId, out def))
                            refs = PlacementDefinitions.RefsWearing(tr, doc.Database, def);
                        else
                            refs = SizeFollow.ByHandles(doc.Database, f.Handles);
                        foreach (ObjectId oid in refs)
                        {
                            BlockReference br = tr.GetObject(oid, OpenMode.ForRead) as BlockReference;
                            // Only inserts in the current space are lit; pieces in other layouts
                            // are not.
                            if (br == null || br.IsErased || br.OwnerId != doc.Database.CurrentSpaceId) continue;
                            ids.Add(oid);
                            marks.Add(br.Position);
                        }
                    }
                    // The transaction only reads, and it is committed so it ends normally.
                    tr.Commit();
                }
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("NotAsSizeRead.Show", ex); }
            // Light is called even after a failure, with whatever was gathered, which may be
            // nothing.
            SizeFollow.Light(doc, ids, marks, name);
        }
    }

    /// <summary>The verbs of the context menu and the palette for pieces
    /// that sit another size.</summary>
    internal static class NotAsSizeAct
    {
        internal static void Door(string verb, string arg)
        {
            // This document is only used by the show verb. The other verbs look up the active
            // document again when their command runs.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            switch (verb)
            {
                case "notasback": // the level, by its words
                    // The arg is the key "item|size|kind", or "" for every finding.
                    LandscapeSuite.Core.ActCommands.Run("LSSIZEPUTBACK", () =>
                        NotAsSizeRead.PutBack(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, arg, null));
                    break;
                case "notasback1": // one placed piece
                    // Here the arg is the handle of one placed insert.
                    LandscapeSuite.Core.ActCommands.Run("LSSIZEPUTBACK", () =>
                        NotAsSizeRead.PutBack(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, null, arg));
                    break;
                case "notaskeep":
                    LandscapeSuite.Core.ActCommands.Run("LSSIZEKEEPAS", () =>
                        NotAsSizeRead.KeepAs(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, arg, null));
                    break;
                case "notaskeep1":
                    LandscapeSuite.Core.ActCommands.Run("LSSIZEKEEPAS", () =>
                        NotAsSizeRead.KeepAs(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, null, arg));
                    break;
                case "notasshow":
                    NotAsSizeRead.Show(doc, arg);
                    break;
                case "makesize":
                    // The arg is "item|size|value", with the value read in invariant culture.
                    // Fewer than three fields, or a value that does not parse, does nothing.
                    string[] f = (arg ?? "").Split('|');
                    double v;
                    if (f.Length >= 3 && double.TryParse(f[2], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v))
                        LandscapeSuite.UI.AssemblerWindow.OpenToMakeASize(f[0], f[1], v);
                    break;
            }
        }
    }
}
