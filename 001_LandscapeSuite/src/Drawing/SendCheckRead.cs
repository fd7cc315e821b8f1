/*
 * Reads package drawings for the Send check without opening them as documents, and serves repeat
 * checks from a cache. Check turns the listed paths into normalized keys and passes SendCheck.Run
 * the Read function plus tests for "is this ours", "does this plot style exist" and "does this
 * file exist". Read stamps each file by last-write ticks and length and hands back the kept
 * reading while the stamp is unchanged. Otherwise ReadNow opens a side database, and Fill collects
 * xrefs, blocks, layers, text styles and fonts, paper layouts and image or underlay paths. _kept
 * is shared across calls and guarded by its own lock.
 */
namespace LandscapeSuite.Drawing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using LandscapeSuite.Core;
    using SendCheck = LandscapeSuite.Core.SendOut.SendCheck;

    // Reading the drawings of a package the Send check inspects (the Core
    // does the working out - SendOut/SendCheck).
    public static class SendCheckRead
    {
        // The readings kept by path (at most Most, then all cleared), so a
        // repeated check re-reads only the drawings that changed.
        static readonly Dictionary<string, KeyValuePair<string, SendCheck.DwgRead>> _kept =
            new Dictionary<string, KeyValuePair<string, SendCheck.DwgRead>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The cache is not trimmed entry by entry: at 64 kept readings the next new one clears it
        /// first, leaving one entry.
        /// </summary>
        const int Most = 64;

        // Cached by the drawing's own last-write date and size (one stat, no
        // open): a drawing unchanged since the last look hands over its
        // reading kept; only what changed is re-opened.
        public static SendCheck.Result Check(IList<SendCheck.SheetIn> sheets, ICollection<string> listed, SendCheck.Send send)
        {
            // Keys, not raw paths, so differences of case, surrounding spaces or a trailing
            // backslash still match; paths that give an empty key are dropped.
            var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in listed ?? new List<string>())
            {
                var k = Key(p);
                if (k.Length > 0) ours.Add(k);
            }
            // If the plot-style folder cannot be found, the plot-style test answers null (unknown)
            // rather than false.
            string ctbDir = null;
            try { ctbDir = OfficePlotStyle.AcadDir(); } catch { ctbDir = null; }
            return SendCheck.Run(sheets, Read, p => ours.Contains(Key(p)),
                ctb => ctbDir == null ? (bool?)null : File.Exists(Path.Combine(ctbDir, ctb)),
                File.Exists, send);
        }

        public static SendCheck.DwgRead Read(string path)
        {
            // A blank or null path comes back as not existing, with a null path recorded as "".
            if (string.IsNullOrWhiteSpace(path)) return new SendCheck.DwgRead { Path = path ?? "", Exists = false };
            if (!File.Exists(path)) return new SendCheck.DwgRead { Path = path, Exists = false };
            var stamp = "";
            // The stamp is "ticks|length"; if the stat throws it stays empty, so the cache is
            // neither consulted nor filled for this file.
            try { var inf = new FileInfo(path); stamp = inf.LastWriteTimeUtc.Ticks + "|" + inf.Length; }
            catch { stamp = ""; }
            var key = Key(path);
            // The lock covers only the lookup; ReadNow runs outside it.
            lock (_kept) { KeyValuePair<string, SendCheck.DwgRead> was; if (stamp.Length > 0 && _kept.TryGetValue(key, out was) && was.Key == stamp) return was.Value; }
            var d = ReadNow(path);
            // A reading that carries an Error is never kept, so the next check tries that file
            // again.
            if (stamp.Length > 0 && d.Error == null)
                lock (_kept)
                {
                    if (_kept.Count >= Most) _kept.Clear();
                    _kept[key] = new KeyValuePair<string, SendCheck.DwgRead>(stamp, d);
                }
            return d;
        }

        /// <summary>
        /// Empties the cache so the next check re-opens every drawing.
        /// </summary>
        public static void Forget() { lock (_kept) _kept.Clear(); }

        static SendCheck.DwgRead ReadNow(string path)
        {
            var d = new SendCheck.DwgRead { Path = path };
            // A file that fails the DWG check gets an Error and is never opened.
            if (!SafeDwg.LooksLikeDwg(path)) { d.Error = "it does not read as a DWG"; return d; }
            try
            {
                // A bare database with no default objects and no document; it is disposed once
                // Fill has copied out what it needs.
                using (var db = new Database(false, true))
                {
                    SafeRead.Read(db, path, FileOpenMode.OpenForReadAndAllShare);
                    // Loads the whole drawing into memory and lets go of the file, so the read
                    // does not keep it locked.
                    db.CloseInput(true);
                    Fill(d, db);
                }
            }
            catch (Exception e) { d.Error = e.Message; Fault.Note("SendCheckRead — " + Path.GetFileName(path) + " was not read", e); }
            return d;
        }

        static void Fill(SendCheck.DwgRead d, Database db)
        {
            // Read-only pass; each record sits in its own try so one unreadable record does not
            // stop the rest.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    BlockTableRecord btr;
                    try { btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord; }
                    catch { continue; }
                    if (btr == null) continue;
                    try
                    {
                        if (btr.IsFromExternalReference)
                        {
                            // Xrefs of xrefs and xrefs only reached through other blocks are
                            // skipped; only those placed on a layout are listed.
                            if (btr.IsDependent || NestedOnly(btr, tr)) continue;
                            var unloaded = false; try { unloaded = btr.IsUnloaded; } catch { unloaded = false; }
                            d.Xrefs.Add(new SendCheck.XrefIn
                            {
                                Name = btr.Name ?? "",
                                SavedPath = btr.PathName ?? "",
                                Overlay = btr.IsFromOverlayReference,
                                Unloaded = unloaded
                            });
                            continue;
                        }
                        // Layout, anonymous and dependent blocks are left out; each named block is
                        // paired with a content fingerprint.
                        if (btr.IsLayout || btr.IsAnonymous || btr.IsDependent) continue;
                        d.Blocks.Add(new SendCheck.NamedIn(btr.Name, BlockLike(btr, tr)));
                    }
                    catch { }
                }
                foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    try
                    {
                        var lr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                        if (lr == null || lr.IsDependent) continue;
                        string lt = ""; try { var l = tr.GetObject(lr.LinetypeObjectId, OpenMode.ForRead) as LinetypeTableRecord; lt = l != null ? l.Name : ""; } catch { lt = ""; }
                        // Layer signature is "colorIndex/argb|linetype|lineweight|p or np", so two
                        // layers of the same name compare by look and plot setting.
                        d.Layers.Add(new SendCheck.NamedIn(lr.Name,
                            lr.Color.ColorIndex + "/" + lr.Color.ColorValue.ToArgb() + "|" + lt + "|" + (int)lr.LineWeight + "|" + (lr.IsPlottable ? "p" : "np")));
                    }
                    catch { }
                }
                foreach (ObjectId id in (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))
                {
                    try
                    {
                        var tsr = tr.GetObject(id, OpenMode.ForRead) as TextStyleTableRecord;
                        // Shape-file styles and styles from xrefs are not text styles to compare.
                        if (tsr == null || tsr.IsDependent || tsr.IsShapeFile) continue;
                        string face = "";
                        try { var fd = tsr.Font; face = fd.TypeFace ?? ""; } catch { face = ""; }
                        var file = (tsr.FileName ?? "").Trim();
                        var big = (tsr.BigFontFileName ?? "").Trim();
                        // TrueType when a typeface is set or the file ends in .ttf, .ttc or .otf.
                        var trueType = face.Length > 0
                            || file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                            || file.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)
                            || file.EndsWith(".otf", StringComparison.OrdinalIgnoreCase);
                        var f = new SendCheck.FontIn { Style = tsr.Name ?? "" };
                        // Named by typeface, else by file stem: a style with no typeface and file
                        // "arial.ttf" is named "arial".
                        if (trueType) f.TrueType = face.Length > 0 ? face : Path.GetFileNameWithoutExtension(file);
                        else if (file.Length > 0) { f.File = file; f.BigFont = big; f.Found = Finds(file, db) && (big.Length == 0 || Finds(big, db)); }
                        // A style with neither TrueType face nor font file still gets a TextStyles
                        // entry but no Fonts entry.
                        if (trueType || file.Length > 0) d.Fonts.Add(f);
                        // Signature is the lower-cased font part plus height, width factor and
                        // oblique angle rounded to 4 places, e.g. "shx:txt.shx+" then "|0|1|0" for
                        // a default-looking style.
                        d.TextStyles.Add(new SendCheck.NamedIn(tsr.Name,
                            ((trueType ? "tt:" + f.TrueType : "shx:" + file + "+" + big)).ToLowerInvariant()
                            + "|" + Math.Round(tsr.TextSize, 4) + "|" + Math.Round(tsr.XScale, 4) + "|" + Math.Round(tsr.ObliquingAngle, 4)));
                    }
                    catch { }
                }
                try
                {
                    foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
                    {
                        try
                        {
                            var lo = tr.GetObject(e.Value, OpenMode.ForRead) as Layout;
                            // The Model layout is skipped; only paper layouts and their plot style
                            // tables are listed.
                            if (lo == null || lo.ModelType) continue;
                            d.Layouts.Add(new SendCheck.LayoutIn { Name = lo.LayoutName ?? "", StyleSheet = lo.CurrentStyleSheet ?? "" });
                        }
                        catch { }
                    }
                }
                catch { }
                try
                {
                    var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    // Images and PDF, DWF and DGN underlays keep their definitions in these named
                    // dictionaries; a missing dictionary is skipped.
                    foreach (var dn in new[] { "ACAD_IMAGE_DICT", "ACAD_PDFDEFINITIONS", "ACAD_DWFDEFINITIONS", "ACAD_DGNDEFINITIONS" })
                    {
                        if (!nod.Contains(dn)) continue;
                        var idd = tr.GetObject(nod.GetAt(dn), OpenMode.ForRead) as DBDictionary;
                        if (idd == null) continue;
                        foreach (DBDictionaryEntry e in idd)
                        {
                            try
                            {
                                var obj = tr.GetObject(e.Value, OpenMode.ForRead);
                                string path = null;
                                var ri = obj as RasterImageDef; if (ri != null) path = ri.SourceFileName;
                                var ud = obj as UnderlayDefinition; if (ud != null) path = ud.SourceFileName;
                                // Each source path is listed once, whichever definition first
                                // names it.
                                if (!string.IsNullOrWhiteSpace(path) && !d.Images.Contains(path)) d.Images.Add(path);
                            }
                            catch { }
                        }
                    }
                }
                catch { }
                tr.Commit();
            }
        }

        static string BlockLike(BlockTableRecord btr, Transaction tr)
        {
            // Ordinal sorting makes the fingerprint independent of drawing order, so the same
            // contents always give the same string.
            var m = new SortedDictionary<string, int>(StringComparer.Ordinal);
            int n = 0;
            foreach (ObjectId id in btr)
            {
                // Counting stops after 4000 entities, so a very large block is fingerprinted from
                // its first 4000 only.
                if (++n > 4000) break;
                string t; try { t = id.ObjectClass.DxfName ?? "?"; } catch { t = "?"; }
                int c; m.TryGetValue(t, out c); m[t] = c + 1;
            }
            var sb = new StringBuilder();
            // A block of three lines and one circle gives "CIRCLE:1;LINE:3;".
            foreach (var kv in m) sb.Append(kv.Key).Append(':').Append(kv.Value).Append(';');
            return sb.ToString();
        }

        static bool Finds(string file, Database db)
        {
            // Searches with the font-file hint; any failure counts as not found.
            try { return !string.IsNullOrEmpty(HostApplicationServices.Current.FindFile(file, db, FindFileHint.FontFile)); }
            catch { return false; }
        }

        // An xref record that nothing references, or whose references all sit
        // inside other blocks (none placed straight on a layout), is nested
        // only; false when it cannot be told.
        public static bool NestedOnly(BlockTableRecord btr, Transaction tr)
        {
            try
            {
                // Direct references only; an xref with none at all is treated as nested only.
                var refs = btr.GetBlockReferenceIds(true, false);
                if (refs == null || refs.Count == 0) return true;
                foreach (ObjectId rid in refs)
                {
                    var br = tr.GetObject(rid, OpenMode.ForRead) as BlockReference;
                    // Ids that do not open as a block reference are ignored rather than deciding
                    // the answer.
                    if (br == null) continue;
                    var owner = tr.GetObject(br.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                    if (owner != null && owner.IsLayout) return false;
                }
                return true;
            }
            catch { return false; }
        }

        static string Key(string p)
        {
            // E.g. " c:\jobs\a.dwg\ " gives "C:\JOBS\A.DWG"; if GetFullPath throws, the trimmed
            // path is upper-cased as it stands.
            try { return string.IsNullOrWhiteSpace(p) ? "" : Path.GetFullPath(p.Trim()).TrimEnd(new[] { '\\' }).ToUpperInvariant(); }
            catch { return (p ?? "").Trim().ToUpperInvariant(); }
        }
    }
}
