/*
 * Files new keynote callout drawings onto the Callouts shelf and reads them back for drawing.
 * FileAndAdd picks a free LS-CALL code, copies or converts the harvested file into place, whitens
 * it, renders a thumbnail and records it through Db. Whiten opens one drawing in a side database,
 * resets layer colours and lineweights, moves entities to layer 0 and ByLayer, strips inline MText
 * colour codes, and saves over the file only when something changed. WhitenAll runs Whiten over
 * every recorded callout and relies on a settings marker so a pass without failures is not
 * repeated. ReadShape and GetAttributeTags read a callout's model space read-only; ReadShape
 * passes each entity to Gather, which fills a BubbleShape with outline segments, a bounding box
 * and attribute slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using AcCol = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The Callouts library: keynote label bubbles kept as drawing files on their own shelf.
    /// </summary>
    public static class CalloutLibrary
    {
        /// <summary>
        /// Settings key that WhitenAll compares with "1"; it is written only after a pass that had
        /// no failures.
        /// </summary>
        private const string WhiteMarker = "callouts_white_v2";

        /// <summary>
        /// Falls back to "Callout" for null or blank input and when nothing is left after cleaning.
        /// Each invalid file-name character becomes '-', and trailing dots are trimmed. For
        /// example, " Tree/Shrub. " trims to "Tree/Shrub.", becomes "Tree-Shrub." and ends as
        /// "Tree-Shrub".
        /// </summary>
        public static string NameFor(string blockName)
        {
            string s = (blockName ?? "").Trim();
            if (s.Length == 0) return "Callout";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
            s = s.Trim().TrimEnd('.');
            return s.Length > 0 ? s : "Callout";
        }

        /// <summary>
        /// Adds a harvested template to the library as a callout: copies (or converts) it onto the shelf,
        /// whitens it, renders its thumbnail and records it.
        /// </summary>
        public static string FileAndAdd(BlockHarvester.Harvest h, string name)
        {
            // the names already taken and the files already recorded, across every callout in the library
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Recorded relative paths are collected here, and shelf file paths are added below, so
            // NextCalloutNumber sees both the records and the files on disk.
            var have = new List<string>();
            foreach (var c in Db.GetCalloutBlocks()) { taken.Add(c.Name); have.Add(c.SourceRelPath); }

            // The file is named by its own series — callouts count up one alone, and whatever is already in
            // the folder is taken out of the gap.
            string shelf = LibraryHome.Dir(LibraryHome.Kind.Callouts);
            // The shelf must exist before the listing, the save or the copy below can write into
            // it.
            Directory.CreateDirectory(shelf);
            try { have.AddRange(Directory.GetFiles(shelf, "LS-CALL-*.*")); }
            catch { /* nothing on shelf yet */ }
            // Whatever NextCalloutNumber returns, the loop below moves on until no .dwg with that
            // code exists. Only the .dwg extension is tested.
            int number = SymbolNames.NextCalloutNumber(have);
            // skip any code whose file is already on the shelf
            while (File.Exists(Path.Combine(shelf, SymbolNames.CalloutCode(number) + ".dwg"))) number++;
            // The display name is chosen against every callout name already taken, compared
            // case-insensitively through the set built above.
            name = SymbolNames.NewCalloutName(name, number, taken);

            string stem = SymbolNames.CalloutCode(number);
            string dest = Path.Combine(shelf, stem + ".dwg");
            // A DXF source is read into a temporary side database and saved as a current-version
            // DWG. Any other source is copied byte for byte. Either way the shelf file always ends
            // in .dwg.
            if (h.NeedsDxfConvert)
            {
                using (var tmp = new Database(false, true))
                {
                    WorkingKeep.DxfIn(tmp, h.SourcePath, "CalloutLibrary");
                    tmp.SaveAs(dest, DwgVersion.Current);
                }
            }
            else File.Copy(h.SourcePath, dest, true);
            // A temporary harvest file is removed once it has been copied; a failed delete is
            // ignored.
            if (h.IsTemp) { try { File.Delete(h.SourcePath); } catch { } }

            // The bool that Whiten returns is ignored here. Only a thrown exception is logged, and
            // the callout is still recorded.
            try { Whiten(dest); }
            catch (System.Exception ex)
            {
                // the callout is still added in its own colours
                Fault.Note("CalloutLibrary.FileAndAdd - the new bubble was not whitened", ex);
            }

            string rel = LibraryHome.Rel(dest);
            string thumb = null;
            // The record has no id yet, so the thumbnail key uses a fresh GUID. A render failure
            // leaves thumb null and the callout is still added.
            try { thumb = ThumbnailService.RenderSymbolThumb(dest, "cob_" + Guid.NewGuid().ToString("N")); } catch { }
            return Db.AddCalloutBlock(name, rel, thumb);
        }

        /// <summary>
        /// Strips every hand-coloured layer and every stray entity colour out of one .dwg: layers go to
        /// colour 7 with the default lineweight, entities of model space and of the block definitions go to
        /// layer 0 and ByLayer, and inline colour codes come out of MText. The file is written back only
        /// when something changed.
        /// </summary>
        public static bool Whiten(string fullPath) { bool failed; return Whiten(fullPath, out failed); }

        /// <summary>
        /// Returns true only when something changed and the file was written back. failed is set
        /// when the file is held by another session, when the lock check throws, when any object
        /// cannot be opened for write, or when the save fails. A missing path, or a file with
        /// nothing to change, returns false with failed left false.
        /// </summary>
        public static bool Whiten(string fullPath, out bool failed)
        {
            failed = false;
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return false;
            try { if (SafeDwg.HeldElsewhere(fullPath)) { Fault.Note("CalloutLibrary.Whiten — " + Path.GetFileName(fullPath) + " is open in another session; left as it is"); failed = true; return false; } }
            catch (System.Exception ex) { Fault.Note("CalloutLibrary.Whiten — the lock file could not be checked; left as it is", ex); failed = true; return false; }
            bool changed = false;
            System.Exception kept = null;
            using (var db = new Database(false, true))
            {
                // CloseInput(true) reads the whole drawing into memory and releases the file, so
                // SaveOver can later write to the same path.
                SafeRead.Read(db, fullPath, FileOpenMode.OpenForReadAndAllShare, false, null);
                db.CloseInput(true);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // layers first
                    foreach (ObjectId lid in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                    {
                        LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForRead);
                        // A layer is rewritten when its colour is anything but ACI 7, such as a
                        // true colour or ACI 1, or when its lineweight is not the default.
                        if (ltr.Color.ColorMethod != ColorMethod.ByAci || ltr.Color.ColorIndex != 7
                            || ltr.LineWeight != LineWeight.ByLineWeightDefault)
                        {
                            // If the layer cannot be opened for write, it is skipped and only the
                            // first such exception is kept. That exception later marks the pass as
                            // failed.
                            try { ((DBObject)ltr).UpgradeOpen(); } catch (System.Exception le) { if (kept == null) kept = le; continue; }
                            // Each property is set on its own so one refused value does not stop
                            // the other. changed is set even when both sets fail.
                            try { ltr.Color = AcCol.FromColorIndex(ColorMethod.ByAci, 7); } catch { }
                            try { ltr.LineWeight = LineWeight.ByLineWeightDefault; } catch { }
                            changed = true;
                        }
                    }
                    // then the entities of model space and of every block definition; paper-space layouts,
                    // xrefs and dependent blocks are left alone
                    foreach (ObjectId bid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                    {
                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                        // Model space is itself a layout, so the name test keeps it while every
                        // paper-space layout is skipped.
                        if (btr.IsLayout && btr.Name != BlockTableRecord.ModelSpace) continue;
                        if (btr.IsFromExternalReference || btr.IsDependent) continue;
                        foreach (ObjectId eid in btr)
                        {
                            Entity ent = tr.GetObject(eid, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            // An entity counts as loose if any of four properties is off: layer
                            // other than "0" (case-sensitive), colour not ByLayer, linetype not
                            // ByLayer (case-insensitive), or lineweight not ByLayer.
                            bool loose = !string.Equals(ent.Layer, "0", StringComparison.Ordinal)
                                || ent.Color.ColorMethod != ColorMethod.ByLayer
                                || !string.Equals(ent.Linetype, "ByLayer", StringComparison.OrdinalIgnoreCase)
                                || ent.LineWeight != LineWeight.ByLayer;
                            MText mt = ent as MText;
                            AttributeDefinition ad = ent as AttributeDefinition;
                            string text = mt != null ? mt.Contents
                                : (ad != null && ad.IsMTextAttributeDefinition && ad.MTextAttributeDefinition != null ? ad.MTextAttributeDefinition.Contents : null);
                            // Matches an inline code of the form backslash, C or c, digits, then a
                            // semicolon. For example, "\C1;KEY" is coded and cleans to "KEY". Only
                            // MText and multiline attribute definitions are checked.
                            bool coded = text != null && Regex.IsMatch(text, @"\\[Cc]\d+;");
                            if (!loose && !coded) continue;
                            try
                            {
                                // The entity is reopened for write with forceOpenOnLockedLayer
                                // true, so entities on locked layers can be changed too. mt and ad
                                // are re-cast so later edits go to the write-open object.
                                ent = (Entity)tr.GetObject(eid, OpenMode.ForWrite, false, true);
                                mt = ent as MText;
                                ad = ent as AttributeDefinition;
                            }
                            catch (System.Exception we) { if (kept == null) kept = we; continue; }
                            try { ent.Layer = "0"; } catch { }
                            // Colour index 256 is ByLayer.
                            try { ent.Color = AcCol.FromColorIndex(ColorMethod.ByLayer, 256); } catch { }
                            try { ent.Linetype = "ByLayer"; } catch { }
                            try { ent.LineWeight = LineWeight.ByLayer; } catch { }
                            if (coded)
                            {
                                string clean = Regex.Replace(text, @"\\[Cc]\d+;", "");
                                try
                                {
                                    // For an attribute definition, the MText is read, edited and
                                    // assigned back, because the definition takes its contents
                                    // only through that assignment.
                                    if (mt != null) mt.Contents = clean;
                                    else if (ad != null)
                                    {
                                        MText inner = ad.MTextAttributeDefinition;
                                        inner.Contents = clean;
                                        ad.MTextAttributeDefinition = inner;
                                    }
                                }
                                catch { }
                            }
                            // Set whenever the entity was opened for write, even if every property
                            // set above silently failed.
                            changed = true;
                        }
                    }
                    // The transaction is committed before the save so the saved database holds the
                    // edits.
                    tr.Commit();
                }
                // A partial pass is still saved below. failed only tells WhitenAll to leave its
                // marker unset.
                if (kept != null)
                {
                    failed = true;
                    Fault.Note("CalloutLibrary.Whiten — " + Path.GetFileName(fullPath) + " was not whitened in full; the pass will try it again", kept);
                }
                string tmp;
                // SaveOver reports its problem through tmp. A failed save returns false even
                // though the database changed.
                if (changed && !SafeDwg.SaveOver(db, fullPath, out tmp))
                {
                    Fault.Note("CalloutLibrary.Whiten — " + Path.GetFileName(fullPath) + " not written: " + tmp);
                    failed = true;
                    return false;
                }
            }

            return changed;
        }

        /// <summary>
        /// Whitens every callout in the library and re-renders the thumbnail of each one that changed. Once a
        /// pass ends with no failures a marker is set and later calls return at once; a pass with failures
        /// leaves the marker unset so the next session tries again.
        /// </summary>
        public static void WhitenAll()
        {
            try
            {
                // After one clean pass has set the marker, every later call returns here without
                // opening any file.
                if (Db.GetSetting(WhiteMarker) == "1") return;
                int done = 0, total = 0, fail = 0;
                foreach (var w in Db.GetCalloutBlocks())
                {
                    total++;
                    try
                    {
                        // the thumbnail is drawn from the file, so it is re-drawn only when Whiten changed it
                        string full = Path.Combine(Db.LibraryRoot, (w.SourceRelPath ?? "").Replace('/', Path.DirectorySeparatorChar));
                        bool wfail;
                        bool changed = Whiten(full, out wfail);
                        if (wfail) fail++;
                        if (!changed) continue;
                        done++;
                        // The key uses the record id, so a re-render replaces the callout's own
                        // image. An empty result leaves the old thumbnail recorded.
                        string image = ThumbnailService.RenderSymbolThumb(full, "cob_" + w.Id);
                        if (!string.IsNullOrEmpty(image)) Db.SetCalloutBlockThumb(w.Id, image);
                    }
                    catch (System.Exception bad) { fail++; Fault.Note("CalloutLibrary.WhitenAll - " + w.Name + " was not whitened", bad); }
                }
                // said once, not once a file
                Fault.Act("callouts › whitened " + done + " of " + total + " bubble master(s)"
                    + (fail > 0 ? " · " + fail + " not in full — tried again next session" : ""));
                // The marker is set only with zero failures, which includes a library with no
                // callouts at all. A failed pass retries every file on the next call.
                if (fail == 0) Db.SetSetting(WhiteMarker, "1");
            }
            catch (System.Exception ex) { Fault.Note("CalloutLibrary.WhitenAll", ex); }
        }

        /// <summary>
        /// Reads a callout file's outline as line segments, plus the position and alignment of its code and
        /// quantity attributes. Null when the file is missing, unreadable or has no outline.
        /// </summary>
        public static BubbleShape ReadShape(string relPath, string codeAttr, string qtyAttr)
        {
            var shape = new BubbleShape();
            try
            {
                // Backslashes are used here, unlike WhitenAll, which uses
                // Path.DirectorySeparatorChar.
                string full = Path.Combine(Db.LibraryRoot, (relPath ?? "").Replace('/', '\\'));
                if (!File.Exists(full)) return null;
                using (var db = new Database(false, true))
                {
                    // The extension decides the loader: ".dxf", in any case, is imported, and
                    // anything else is read as DWG.
                    if (full.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(db, full, "CalloutLibrary");
                    else SafeRead.Read(db, full, FileOpenMode.OpenForReadAndAllShare, true, null);
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        // Only model space is scanned; block definitions are reached only through
                        // explosion in Gather.
                        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                        {
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent != null) Gather(shape, ent, codeAttr, qtyAttr, 0);
                        }
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("CalloutLibrary.ReadShape - the bubble is drawn as a circle instead", ex);
                return null;
            }
            // Returns null when no segments were gathered or the outline has no width. A single
            // vertical line gives MinX equal to MaxX, so it also returns null.
            return shape.Any ? shape : null;
        }

        /// <summary>
        /// Attribute definitions become slots, plain text is ignored, and lines add one segment.
        /// Other curves are sampled into chords. Anything that is not a curve, or a curve whose
        /// sampling throws, is exploded and its pieces are gathered recursively.
        /// </summary>
        static void Gather(BubbleShape sh, Entity ent, string codeAttr, string qtyAttr, int depth)
        {
            AttributeDefinition ad = ent as AttributeDefinition;
            if (ad != null)
            {
                // Constant attributes carry no value to place, so they get no slot.
                if (ad.Constant) return;
                // Only BaseLeft text is placed by Position; every other justification is placed by
                // AlignmentPoint.
                bool centred = ad.Justify != AttachmentPoint.BaseLeft;
                Point3d at = centred ? ad.AlignmentPoint : ad.Position;
                int ha, va;
                Align(ad.Justify, out ha, out va);
                double wf = 1.0;
                // A zero, negative or unreadable width factor is treated as 1.
                try { wf = ad.WidthFactor > 0 ? ad.WidthFactor : 1.0; } catch { }
                double height = ad.Height > 0 ? ad.Height : 1.0;
                // Every non-constant attribute is added to Attrs, including the code and quantity
                // ones recorded below.
                sh.Attrs.Add(new BubbleShape.Slot { Tag = ad.Tag, X = at.X, Y = at.Y, H = height, HA = ha, VA = va, Wf = wf });
                // The mapped tag wins when one is given, otherwise the literal "CODE" is used. The
                // return stops the same attribute from also counting as the quantity.
                if (Is(ad.Tag, codeAttr, "CODE"))
                {
                    sh.HasCode = true;
                    sh.CodeX = at.X;
                    sh.CodeY = at.Y;
                    sh.CodeH = height;
                    sh.CodeCentred = centred;
                    sh.CodeHA = ha;
                    sh.CodeVA = va;
                    sh.CodeWf = wf;
                    return;
                }
                // Quantity records no height of its own; BubbleShape has no field for one.
                if (Is(ad.Tag, qtyAttr, "QTY"))
                {
                    sh.HasQty = true;
                    sh.QtyX = at.X;
                    sh.QtyY = at.Y;
                    sh.QtyCentred = centred;
                    sh.QtyHA = ha;
                    sh.QtyVA = va;
                    sh.QtyWf = wf;
                }
                return;
            }
            if (ent is DBText || ent is MText) return;

            Line ln = ent as Line;
            if (ln != null)
            {
                Seg(sh, ln.StartPoint.X, ln.StartPoint.Y, ln.EndPoint.X, ln.EndPoint.Y);
                return;
            }

            Curve cv = ent as Curve;
            if (cv != null && !(ent is BlockReference))
            {
                try
                {
                    double start = cv.StartParam, end = cv.EndParam;
                    // A polyline gets 12 chords per vertex with a minimum of 8, and any other
                    // curve gets 48. For example, a 4-vertex polyline gives 48 chords and a
                    // 2-vertex one gives 24.
                    int steps = 48;
                    Polyline pl = ent as Polyline;
                    if (pl != null) steps = Math.Max(8, pl.NumberOfVertices * 12);
                    Point3d prev = cv.GetPointAtParameter(start);
                    for (int i = 1; i <= steps; i++)
                    {
                        Point3d next = cv.GetPointAtParameter(start + (end - start) * i / steps);
                        Seg(sh, prev.X, prev.Y, next.X, next.Y);
                        prev = next;
                    }
                    return;
                }
                catch { /* sampled by explosion below */ }
            }

            // Explosion runs only while depth is 3 or less, so nested blocks are followed four
            // levels deep at most.
            if (depth > 3) return;
            try
            {
                var pieces = new DBObjectCollection();
                ent.Explode(pieces);
                foreach (DBObject o in pieces)
                {
                    Entity piece = o as Entity;
                    if (piece != null) Gather(sh, piece, codeAttr, qtyAttr, depth + 1);
                    // Exploded pieces are not in any database, so each one is disposed after it is
                    // gathered.
                    o.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Is("code", null, "CODE") is true, while Is("CODE", "NUM", "CODE") is false because a
        /// mapped tag replaces the literal.
        /// </summary>
        static bool Is(string tag, string mapped, string literal)
        {
            if (!string.IsNullOrEmpty(mapped)) return string.Equals(tag, mapped, StringComparison.OrdinalIgnoreCase);
            return string.Equals(tag, literal, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The values come from the enum name. h is -1 for left, 1 for right and 0 otherwise; v is
        /// 2 for top, 1 for middle or BaseMid, and 0 otherwise. For example, TopLeft gives (-1, 2),
        /// MiddleCenter gives (0, 1) and BaseCenter gives (0, 0).
        /// </summary>
        static void Align(AttachmentPoint j, out int h, out int v)
        {
            string s = j.ToString();
            h = s.EndsWith("Left") ? -1 : s.EndsWith("Right") ? 1 : 0;
            v = s.StartsWith("Top") ? 2 : s.StartsWith("Middle") ? 1 : s == "BaseMid" ? 1 : 0;
        }

        static void Seg(BubbleShape sh, double x1, double y1, double x2, double y2)
        {
            sh.Segs.Add(new double[] { x1, y1, x2, y2 });
            // The bounds start at opposite extremes, so the first segment sets all four of them.
            if (x1 < sh.MinX) sh.MinX = x1;
            if (x2 < sh.MinX) sh.MinX = x2;
            if (x1 > sh.MaxX) sh.MaxX = x1;
            if (x2 > sh.MaxX) sh.MaxX = x2;
            if (y1 < sh.MinY) sh.MinY = y1;
            if (y2 < sh.MinY) sh.MinY = y2;
            if (y1 > sh.MaxY) sh.MaxY = y1;
            if (y2 > sh.MaxY) sh.MaxY = y2;
        }

        /// <summary>The tags of the non-constant attribute definitions in a callout file's model space,
        /// each once; empty when the file is missing or unreadable.</summary>
        public static List<string> GetAttributeTags(string relPath)
        {
            // Any exception is swallowed, and the tags found before it are still returned.
            var tags = new List<string>();
            try
            {
                string full = Path.Combine(Db.LibraryRoot, (relPath ?? "").Replace('/', '\\'));
                if (!File.Exists(full)) return tags;
                using (var db = new Database(false, true))
                {
                    if (full.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(db, full, "CalloutLibrary");
                    else SafeRead.Read(db, full, FileOpenMode.OpenForReadAndAllShare, true, null);
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                        {
                            AttributeDefinition ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                            // The duplicate test uses List.Contains, which is case-sensitive, so
                            // "Code" and "CODE" are both kept.
                            if (ad != null && !ad.Constant && !string.IsNullOrEmpty(ad.Tag) && !tags.Contains(ad.Tag))
                                tags.Add(ad.Tag);
                        }
                        tr.Commit();
                    }
                }
            }
            catch { }
            return tags;
        }

        /// <summary>A callout's outline and the placement of its attribute slots, in drawing units.</summary>
        public class BubbleShape
        {
            public double CodeX;
            public double CodeY;
            public double QtyX;
            public double QtyY;
            public bool HasCode;
            public bool HasQty;
            public bool CodeCentred;
            public bool QtyCentred;
            public int CodeHA;
            public int CodeVA;
            public int QtyHA;
            public int QtyVA;

            /// <summary>
            /// Needs at least one segment and a positive width; height is not tested.
            /// </summary>
            public bool Any { get { return Segs.Count > 0 && MaxX > MinX; } }

            public readonly List<double[]> Segs = new List<double[]>();
            public double CodeH = 1.0;
            public double CodeWf = 1.0;
            public double QtyWf = 1.0;
            public readonly List<Slot> Attrs = new List<Slot>();
            /// <summary>
            /// Sentinel bounds that Seg overwrites. They stay inverted, with Any false, when no
            /// segment is added.
            /// </summary>
            public double MinX = double.MaxValue;
            public double MinY = double.MaxValue;
            public double MaxX = double.MinValue;
            public double MaxY = double.MinValue;

            public class Slot
            {
                public string Tag;
                public double X;
                public double Y;
                public double H;
                /// <summary>
                /// HA and VA use the codes from Align: -1, 0 or 1 across and 0, 1 or 2 up.
                /// </summary>
                public int HA;
                public int VA;
                public double Wf = 1.0;
            }
        }
    }
}
