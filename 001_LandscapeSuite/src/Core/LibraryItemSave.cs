using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Item Editor — save.  Files the card's drawing under its category, sets the drawing's units
    /// and writes the card back to the catalogue.
    /// </summary>
    public static class LibraryItemSave
    {
        /// <summary>
        /// The disk name for a card: its real name, with each character a file name may not hold
        /// replaced by '-'.  No "LS-" prefix is added, and dots and spaces are kept.  An empty name
        /// becomes "Item".
        /// </summary>
        internal static string FileNameFor(string cardName)
        {
            return LibraryLayout.FileName(cardName, "Item");
        }

        public class Input
        {
            public string Name, CategoryId, Description, Units;
            public Dictionary<string, string> Props;
            public Dictionary<string, string> Attrs;
            public List<BlockSize> Sizes;
            public List<string> Photos;
            /// <summary>Index into Photos of the primary; a negative value means none.</summary>
            public int PrimaryPhoto = -1;
        }

        /// <summary>
        /// Finish a save.  Refuses a name shorter than two characters and a missing category.
        /// Returns false with the reason in `error`; `note` carries the softer things — a units
        /// change that could not be written to the drawing.
        /// </summary>
        public static bool Apply(BlockDef def, Input inp, out string note, out string error)
        {
            note = null;
            error = null;
            if (def == null || inp == null) { error = "nothing to save"; return false; }

            var name = (inp.Name ?? "").Trim();
            if (name.Length < 2) { error = "The name is too short."; return false; }
            if (string.IsNullOrEmpty(inp.CategoryId)) { error = "Pick a category."; return false; }
            var units = string.IsNullOrEmpty(inp.Units) ? "unitless" : inp.Units;

            // The file first — and if the catalogue write fails after it, the file is put back.
            string moveFrom = null, moveTo = null;
            var catalogueWritten = false;

            try
            {
                // An empty SourceRelPath skips the whole file step, so rel stays empty, no units
                // are written to a drawing, and the card is still saved.
                var rel = def.SourceRelPath;
                if (!string.IsNullOrEmpty(rel))
                {
                    // The card's domain, taken from the category it lands in, and its file named
                    // after the name it lands with.
                    var cats = Db.Library.Categories();
                    var here = cats.FirstOrDefault(c => c.Id == inp.CategoryId);
                    // A category id not found in the list files the drawing under "Misc" with no
                    // sub-folder.
                    var root = "Misc"; var sub = "";
                    if (here != null)
                    {
                        var parent = here.ParentId == null ? null : cats.FirstOrDefault(c => c.Id == here.ParentId);
                        // A root category is its own folder; a child category sits one level under
                        // its parent's folder, so only two levels are ever built.
                        if (parent == null) { root = here.Name; sub = ""; }
                        else                { root = parent.Name; sub = here.Name; }
                    }
                    var srcFull = Path.Combine(Db.LibraryRoot, rel.Replace('/', '\\'));
                    var ext     = Path.GetExtension(srcFull);
                    // The file is named by the same rule as a folder: a character the disk will not
                    // take becomes '-', the rest is kept.
                    var dir = Path.Combine(Db.LibraryRoot, "Blocks", BlockHarvester.Sanitize(root), BlockHarvester.Sanitize(sub));
                    var file = FileNameFor(name);
                    var dest = Path.Combine(dir, file + ext);
                    // In the new layout the drawing goes under its domain's folder and keeps its
                    // current file name.
                    if (LibraryHome.IsNewLayout(Db.LibraryRoot))
                    {
                        dir  = Path.Combine(LibraryHome.Dir(LibraryHome.Kind.Blocks),
                                   LibraryHome.DomainFolder(LibraryHome.DomainOf(inp.CategoryId)));
                        dest = Path.Combine(dir, Path.GetFileName(srcFull));
                    }

                    // The compare ignores case, so a change of case alone in the name is not
                    // treated as a move. A source that no longer exists is left alone, and rel
                    // keeps its old value.
                    if (!string.Equals(srcFull, dest, StringComparison.OrdinalIgnoreCase) && File.Exists(srcFull))
                    {
                        Directory.CreateDirectory(dir);
                        // A file already at dest stops the save before anything is moved or
                        // written, rather than overwriting another card's drawing.
                        if (File.Exists(dest))
                        {
                            error = "A file called \"" + Path.GetFileName(dest) + "\" is already filed there.";
                            return false;
                        }
                        File.Move(srcFull, dest);
                        // These two are set only after the move succeeds, so the rollback below
                        // never tries to move back a file that never went.
                        moveFrom = srcFull; moveTo = dest;
                        rel = LibraryHome.Rel(dest);
                    }

                    // Units: only for a drawing, and only when they changed to something other
                    // than "unitless".
                    var drawing = moveTo ?? srcFull;
                    if (units != (def.Units ?? "unitless") && units != "unitless"
                        && drawing.ToLowerInvariant().EndsWith(".dwg") && File.Exists(drawing))
                    {
                        try
                        {
                            using (var db = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
                            {
                                SafeRead.Read(db, drawing, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndAllShare, true, null);
                                // The file is released before SaveOver writes over the same path.
                                db.CloseInput(true);
                                db.Insunits = BlockHarvester.UnitsFromShort(units);
                                // A refused units write is only a note; the save goes on and the
                                // card still records the new units.
                                if (!SafeDwg.SaveOver(db, drawing, out var dwgWhy)) note = dwgWhy ?? "refused";   // the file is left alone
                            }
                        }
                        catch (Exception ex)
                        {
                            // A units failure is caught here and never reaches the outer catch, so
                            // it cannot roll the file move back.
                            note = SafeDwg.HeldNow(drawing) ? SafeDwg.HeldWords(drawing) : ex.Message;
                        }
                    }
                }

                // ── Attributes: names trimmed, blank names dropped ────
                var attrs = new Dictionary<string, string>();
                if (inp.Attrs != null)
                    foreach (var kv in inp.Attrs)
                    {
                        var k = (kv.Key ?? "").Trim();
                        if (k.Length == 0) continue;
                        // Keys that trim to the same name collapse to one entry, and the last one
                        // read wins. A null value is stored as "".
                        attrs[k] = kv.Value ?? "";
                    }

                // This is the last step the rollback covers. From here on, an exception leaves the
                // moved file and the new name in place.
                Db.UpdateBlock(def.Id, inp.CategoryId, name, rel, inp.Description, units, def.IsDynamic);
                catalogueWritten = true;
                Db.SetBlockAttrs(def.Id, attrs);

                // When Props is given, the card's own dictionary is changed below by the
                // "dimensions" entry.
                var props = inp.Props ?? new Dictionary<string, string>();

                // The size table is written back too; rows without a label are dropped, and the
                // `dimensions` property is cleared in favour of the table.
                if (inp.Sizes != null)
                {
                    // Null rows and rows whose label is empty are dropped. Null Sizes leaves the
                    // stored table as it is.
                    Db.SetBlockSizes(def.Id, inp.Sizes.Where(s => s != null && FurnitureSizes.LabelOf(s).Length > 0).ToList());
                    props["dimensions"] = "";   // settled by the table above
                }
                Db.SetBlockProps(def.Id, props);

                var photos  = inp.Photos ?? new List<string>();
                // The thumbnail follows the primary photo only for a data card, a card without a
                // thumbnail, or one whose thumbnail already is its photo.
                bool thumbFollows = def.IsDataCard || string.IsNullOrEmpty(def.ThumbPath) ||
                                    string.Equals(def.ThumbPath, def.PhotoPath, StringComparison.OrdinalIgnoreCase);
                // Every photo is cleared and then rewritten, so the list given becomes the whole
                // set. An empty list, or a primary index out of range, leaves the card with no
                // photos at all.
                Db.ClearBlockPhotos(def.Id);
                if (inp.PrimaryPhoto >= 0 && inp.PrimaryPhoto < photos.Count)
                {
                    var path = photos[inp.PrimaryPhoto];
                    Db.SetBlockPhoto(def.Id, path);
                    int sort = 0;
                    foreach (var p in photos)
                        if (!string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                            Db.AddBlockPhoto(def.Id, p, ++sort);
                    if (thumbFollows) Db.SetBlockThumb(def.Id, path);
                    def.PhotoPath = path;
                }
                else
                {
                    Db.SetBlockPhoto(def.Id, null);
                    if (thumbFollows) Db.SetBlockThumb(def.Id, null);
                    def.PhotoPath = null;
                }

                // ── and now the card ─────────────────────────────────────────────────
                // Nothing above this point reports a name as saved.
                def.Name        = name;
                def.CategoryId  = inp.CategoryId;
                def.Description = inp.Description;
                def.Units       = units;
                def.SourceRelPath = rel;

                return true;
            }
            catch (Exception ex)
            {
                // A failure after the catalogue write must not be reported as "nothing happened".
                if (catalogueWritten)
                {
                    Fault.Note("LibraryItemSave.Apply — the card's name and file were saved, the rest was not", ex);
                    // Returned as an error even though the name and file are stored, so the caller
                    // does not treat the card as unchanged.
                    error = "The name and file were saved, but not everything else: " + ex.Message;
                    return false;
                }

                // Before the catalogue write nothing is saved — except a file that has already been
                // moved, which goes back.
                var back = "";
                if (moveFrom != null && moveTo != null)
                {
                    try { File.Move(moveTo, moveFrom); }
                    catch (Exception rb)
                    {
                        back = " The drawing file could not be moved back from " + moveTo + ".";
                        Fault.Note("LibraryItemSave.Apply — the moved file could not go back to " + moveFrom, rb);
                    }
                }
                // The note says whether the file was left at its new place, so the log matches
                // what is on disk.
                Fault.Note("LibraryItemSave.Apply — nothing was written" + (back.Length > 0 ? " (the file stayed moved)" : ""), ex);
                error = ex.Message + back;
                return false;
            }
        }
    }
}
