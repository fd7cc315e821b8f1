/*
 * Gathers the facts the drawing register shows for one DWG path, and makes the few header edits it
 * allows. Read takes file-system facts first (existence, size, stamp, format bytes), then settles
 * who holds the file, then fills everything else through FillFromDb and FillXrefsAndFrames. It
 * reads either the live Database of a document open in this session or a side database opened with
 * full sharing. RefreshWhoHasIt and WayFor repeat only the holder check. The three setters all
 * funnel into WriteHeader, which changes only the active open document and turns every other case
 * into an error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Reads the facts about a drawing — who holds it, its format, stamp, units, scales, layouts, xrefs and viewports —
    /// for the drawing register and the "who has this file?" check. One reader, so the two can never disagree.
    /// </summary>
    public static class DrawingFactsReader
    {
        /// <summary>
        /// True if <paramref name="a"/> and <paramref name="b"/> are the same file on disk — case-insensitive (Windows
        /// paths), by full path where possible.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            // An empty or null path never matches anything, not even another empty path.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            string fa, fb;
            // If GetFullPath throws, for example on illegal path characters, the raw string is
            // compared instead. Otherwise "C:\a\..\b.dwg" and "c:\B.DWG" both normalise and
            // compare equal.
            try { fa = Path.GetFullPath(a); } catch { fa = a; }
            try { fb = Path.GetFullPath(b); } catch { fb = b; }
            return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recompute the live "who holds it" facts (Exists / OpenHere / LockedElsewhere / LockHolder) for a register row
        /// right now. The lock check goes through <see cref="SafeDwg.HeldElsewhere"/>.
        /// </summary>
        public static void RefreshWhoHasIt(DrawingFacts f)
        {
            // A row without a path is left exactly as it was.
            if (f == null || string.IsNullOrEmpty(f.Path)) return;
            f.Exists = File.Exists(f.Path);
            // OpenHere is only looked up when the file exists, so a deleted file never reads as
            // open here.
            f.OpenHere = f.Exists && OpenDocFor(f.Path) != null;
            // The lock fields are cleared before the check, so a lock verdict from an earlier
            // refresh cannot survive a refresh that finds the file free.
            f.LockedElsewhere = false; f.LockHolder = null; f.LockUnknown = false;
            // A missing file or one open in this session skips the lock check, so this session's
            // own lock is never reported as held elsewhere.
            if (!f.Exists || f.OpenHere) return;
            try
            {
                // The .dwl path sits beside the drawing with the extension swapped, e.g.
                // "plan.dwg" gives "plan.dwl". It is only read for the holder's name once
                // HeldElsewhere has decided.
                string dwl = Path.ChangeExtension(f.Path, ".dwl");
                if (SafeDwg.HeldElsewhere(f.Path))
                {
                    f.LockedElsewhere = true;
                    f.LockHolder = HolderFromDwl(dwl);
                }
            }
            catch (Exception ex)
            {
                // A refresh must not throw — and it must not blank the row either: the verdict stays "this file is locked".
                f.LockedElsewhere = true; f.LockUnknown = true;
                f.LockHolder = "an unknown session — the lock file could not be checked (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// The open live document for this path, or null — how the register knows a drawing is already open here and
        /// its facts can be read from the live Database.
        /// </summary>
        public static Document OpenDocFor(string path)
        {
            // Any failure, including a bad path in GetFullPath, falls through to null, which
            // callers treat as "not open here".
            try
            {
                string full = Path.GetFullPath(path);
                foreach (Document d in Application.DocumentManager)
                {
                    // Each document's name is turned into its saved path first. A document for
                    // which DrawingPath.Saved gives null is skipped and so never matches.
                    string p = DrawingPath.Saved(d.Name);
                    if (p != null && string.Equals(p, full, StringComparison.OrdinalIgnoreCase)) return d;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Who has this drawing open, and what it holds — for the drawing register. <paramref name="path"/> is a full path.</summary>
        public static DrawingFacts Read(string path)
        {
            // The facts object is returned on every path, with Error set instead of throwing, so
            // the register always has a row to show.
            var f = new DrawingFacts { Path = path };
            if (string.IsNullOrWhiteSpace(path)) { f.Error = "no path"; return f; }
            f.Exists = File.Exists(path);
            if (!f.Exists) { f.Error = "the file isn't there"; return f; }
            // The size and the last-write time, taken before the file is opened.
            try { var fi = new FileInfo(path); f.FileBytes = fi.Length; f.FileStamp = Iso.Minute(fi.LastWriteTime); } catch { }
            // The file's own format, from its magic, before any open.
            f.FormatYear = FormatFromMagic(path);
            // The open-document lookup decides two things: whether the lock check runs, and which
            // database the facts are read from further down.
            Document doc = OpenDocFor(path);
            f.OpenHere = doc != null;
            // resolve where we can, don't guess: if a .dwl lock file names a holder, use it
            if (!f.OpenHere)
            {
                // This block follows the same rule as RefreshWhoHasIt. Here the failure is also
                // recorded through Fault.Note, and the row is marked locked with an unknown
                // holder.
                try
                {
                    string dwl = Path.ChangeExtension(path, ".dwl");
                    // The lock rule has one reader — SafeDwg.HeldElsewhere; the lock file's text only names the holder.
                    if (SafeDwg.HeldElsewhere(path))
                    {
                        f.LockedElsewhere = true;
                        f.LockHolder = HolderFromDwl(dwl);
                    }
                }
                catch (Exception ex)
                {
                    // A check that cannot run must not show the row as free: unknown is never rendered as free.
                    f.LockedElsewhere = true; f.LockUnknown = true;
                    f.LockHolder = "an unknown session — the lock file could not be checked ("
                                 + ex.Message + ")";
                    Fault.Note("DrawingFacts.dwlCheck", ex);
                }
            }
            // This runs even when the file is locked elsewhere. The side read opens with
            // OpenForReadAndAllShare, so another session holding the file does not stop its facts
            // being read.
            try
            {
                // An open drawing is read from its live Database under the document's read lock; a closed file
                // gets a side-database read.
                if (doc != null)
                {
                    // The read lock is held for the whole FillFromDb call, so the live drawing
                    // cannot change partway through the read.
                    using (UndoGroup.ReadLock(doc))
                        FillFromDb(f, doc.Database, false);
                }
                else using (var raw = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
                {
                    // A side database is read from the closed file. Any exception here ends up in
                    // f.Error, while the lock and file facts already set are kept.
                    SafeRead.Read(raw, path, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndAllShare, true,
                                  null);
                    // CloseInput(true) loads every object into memory before the file is let go,
                    // so FillFromDb can still read objects after the file handle is gone.
                    raw.CloseInput(true);                                  // release the raw handle at once
                    FillFromDb(f, raw, true);
                }
            }
            catch (Exception ex) { f.Error = ex.Message; }
            return f;
        }

        /// <summary>
        /// Every fact is read in its own try, so one header that fails to read leaves that single
        /// field at its default and the rest still fill. The sideDb flag is passed only to the
        /// stamp reader.
        /// </summary>
        static void FillFromDb(DrawingFacts f, Autodesk.AutoCAD.DatabaseServices.Database db, bool sideDb)
        {
            // The project stamp, off the side dictionary.
            try { f.Stamp = ProjectStamp.ReadForFacts(db, sideDb); } catch { f.Stamp = null; }
            try       // DECLARED units — the drawing's Insunits header. Null unless a real unit is set.
            {
                string u = BlockHarvester.UnitsShort(db.Insunits);
                // Both a null and "unitless" result leave DeclaredUnit null. Further down, that
                // null makes MmPerUnitOf return 0 and switches off the layout-scale pass.
                f.DeclaredUnit = (u == null || u == "unitless") ? null : u;
            }
            catch { }
            try       // CANNOSCALE — the active annotation scale.
            {
                var cs = db.Cannoscale;
                if (cs != null) f.CannoScale = cs.Name;
            }
            catch { }
            try       // the SCALE LIST — the ACDB_ANNOTATIONSCALES object-context names.
            {
                // A missing ObjectContextManager or scale collection leaves ScaleList empty
                // instead of throwing. Blank names are skipped.
                var coll = db.ObjectContextManager == null ? null : db.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
                if (coll != null)
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectContext oc in coll)
                        if (oc != null && !string.IsNullOrEmpty(oc.Name)) f.ScaleList.Add(oc.Name);
            }
            catch { }
            try { f.Created   = db.Tdcreate.ToString("yyyy-MM-dd HH:mm"); } catch { }
            try { f.LastSaved = db.Tdupdate.ToString("yyyy-MM-dd HH:mm"); } catch { }
            try                                      // who saved it (LASTSAVEDBY) — the summary info
            {
                var si = db.SummaryInfo;
                if (!string.IsNullOrWhiteSpace(si.LastSavedBy)) f.SavedBy = si.LastSavedBy.Trim();
            }
            catch { }
            try                                      // editing time (TDINDWG) — hours + minutes
            {
                var ts = db.Tdindwg;
                // TotalHours is truncated to whole hours while Minutes is only the minute part. So
                // 2h35m gives "2 h 35 m", 45 minutes gives "45 m", and 26h05m gives "26 h 5 m".
                f.EditingTime = ts.TotalHours >= 1 ? ((int)ts.TotalHours) + " h " + ts.Minutes + " m" : ts.Minutes + " m";
            }
            catch { }
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layouts = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(db.LayoutDictionaryId,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    // Layouts are collected with their TabOrder and sorted on it, so Layouts
                    // follows the tab order and not dictionary order. Tab orders 3, 1, 2 list as
                    // the layouts at 1, 2, 3.
                    var named = new List<KeyValuePair<int, string>>();
                    foreach (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry de in layouts)
                    {
                        var lay = tr.GetObject(de.Value, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                    as Autodesk.AutoCAD.DatabaseServices.Layout;
                        // Model is matched by name, case-insensitively, and left out of every
                        // per-layout list in this file.
                        if (lay == null || string.Equals(lay.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                        named.Add(new KeyValuePair<int, string>(lay.TabOrder, lay.LayoutName));
                    }
                    named.Sort(delegate(KeyValuePair<int, string> a, KeyValuePair<int, string> b) { return a.Key.CompareTo(b.Key); });
                    foreach (var kv in named) f.Layouts.Add(kv.Value);

                    // LAYOUT SCALES — the main viewport's custom scale on each sheet.
                    // The main viewport is the largest floating one.
                    double mmPerU = MmPerUnitOf(f.DeclaredUnit);
                    // With an unknown unit no scale is claimed at all. For example, "m" gives 1000
                    // mm per unit and the pass runs, while an unlisted unit gives 0 and skips
                    // every layout.
                    if (mmPerU > 0)
                        foreach (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry de in layouts)
                        {
                            try
                            {
                                var lay = tr.GetObject(de.Value, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                            as Autodesk.AutoCAD.DatabaseServices.Layout;
                                if (lay == null || string.Equals(lay.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                                var lbtr = tr.GetObject(lay.BlockTableRecordId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                             as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                                if (lbtr == null) continue;
                                // The layout's own paper-space viewport is found once per layout
                                // and skipped in the loop below, so only floating viewports
                                // compete.
                                var paper = PaperViewport.ListedFirst(lay);
                                double best = 0, scale = 0;
                                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId oid in lbtr)
                                {
                                    if (!oid.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Viewport)))) continue;
                                    var v = tr.GetObject(oid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Viewport;
                                    if (v == null || PaperViewport.Is(v, paper)) continue;
                                    double area = v.Width * v.Height;
                                    // Only a strictly larger area replaces the best, so on a tie
                                    // the first viewport met keeps its scale. A sheet with no
                                    // floating viewport keeps scale 0.
                                    if (area > best) { best = area; scale = v.CustomScale; }
                                }
                                string t = SheetSet.ScaleText(scale, mmPerU);
                                // Only a non-empty scale text is stored, so a layout whose scale
                                // SheetSet.ScaleText cannot word has no entry.
                                if (t.Length > 0) f.LayoutScales[lay.LayoutName] = t;
                            }
                            catch { }
                        }

                    // WHAT SITS ON EACH LAYOUT — the block references on each sheet, whether each covers the paper, and the suite titleblock's reading.
                    foreach (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry de in layouts)
                    {
                        try
                        {
                            var lay = tr.GetObject(de.Value, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                        as Autodesk.AutoCAD.DatabaseServices.Layout;
                            if (lay == null || string.Equals(lay.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                            var lbtr = tr.GetObject(lay.BlockTableRecordId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                         as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                            if (lbtr == null) continue;
                            double pw, ph;
                            // A paper size of 0 disables the covers test for every block on this
                            // layout, so covers stays false.
                            PaperOf(lay, out pw, out ph);
                            var bls = new List<PaperBlock>();
                            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId oid in lbtr)
                            {
                                if (!oid.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference)))) continue;
                                var br = tr.GetObject(oid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                           as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                                if (br == null) continue;
                                string nm = br.Name;
                                // A dynamic block reference is named after its dynamic definition
                                // and not its own record. If that lookup fails, the reference's
                                // own name is kept.
                                try { if (br.IsDynamicBlock)
                                {
                                    var bd = tr.GetObject(br.DynamicBlockTableRecord, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                               as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                                    if (bd != null) nm = bd.Name;
                                } } catch { }     // a dynamic block shows its definition name
                                int attrs = 0;
                                try { attrs = br.AttributeCollection.Count; } catch { attrs = 0; }
                                bool covers = false;
                                if (pw > 0 && ph > 0)
                                {
                                    Autodesk.AutoCAD.DatabaseServices.Extents3d ext;
                                    // Covers is only tested when extents can be read. It is given
                                    // the block's width and height against the paper's, e.g. a 420
                                    // × 297 block on a 420 × 297 sheet.
                                    if (SafeExtents.TryGet(br, out ext))
                                        covers = SheetSet.Covers(ext.MaxPoint.X - ext.MinPoint.X,
                                                                 ext.MaxPoint.Y - ext.MinPoint.Y, pw, ph);
                                }
                                bool suite = false; TitleBlocks.TbOnSheet tb = null;
                                // The titleblock reading is only attempted for blocks IsSuite
                                // accepts. A failure in either call leaves Suite or Tb at its
                                // initial value instead of dropping the block.
                                try { suite = TitleBlocks.TbDwg.IsSuite(br, tr); if (suite) tb = TitleBlocks.TbDwg.Read(br, tr, lay.LayoutName); } catch { }
                                bls.Add(new PaperBlock { Name = nm, Attrs = attrs, CoversPaper = covers, Suite = suite, Tb = tb });
                            }
                            // The list is stored for every layout reached, even an empty one, so a
                            // sheet with no blocks shows as an empty list and not as missing.
                            f.LayoutBlocks[lay.LayoutName] = bls;
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { }
            // This runs after the first transaction has committed. If it throws, the failure is
            // noted and the facts already filled are kept.
            try { FillXrefsAndFrames(f, db); }
            catch (Exception ex)
            {
                Fault.Note("DrawingFacts — the xrefs and viewports were not read", ex);
            }
        }

        /// <summary>
        /// The block definitions that came in as xrefs (dependent and nested ones are skipped) with the first model-space
        /// reference that places each, and the floating viewports on each layout with their model-space frame.
        /// </summary>
        static void FillXrefsAndFrames(DrawingFacts f, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // The drawing's own path anchors the search for each xref's saved path in
            // XrefPaths.Find.
            string dwg = f.Path;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId oid in
                         (Autodesk.AutoCAD.DatabaseServices.SymbolTable)
                         tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr;
                    try { btr = tr.GetObject(oid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                  as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord; }
                    catch { continue; }
                    if (btr == null || !btr.IsFromExternalReference) continue;
                    // If the dependent or nested check throws, the xref is kept, so a doubtful
                    // record shows up instead of vanishing.
                    try { if (btr.IsDependent || NestedOnly(btr, tr)) continue; } catch { }

                    // A null PathName becomes "", so SavedPath is never null.
                    string sp = btr.PathName ?? "";
                    var x = new XrefFact { Name = btr.Name, SavedPath = sp, Overlay = btr.IsFromOverlayReference,
                                           FoundPath = XrefPaths.Find(dwg, sp) };
                    try {
                        // Only direct references are walked. The first one owned by model space
                        // supplies the placement, so an xref placed only on a layout keeps T
                        // unset.
                        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId bid in btr.GetBlockReferenceIds(true, false))
                        {
                            var br = tr.GetObject(bid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                       as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                            if (br == null || br.OwnerId != Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db)) continue;
                            var M = br.BlockTransform;                              // the first model-space reference
                            // T holds the 2×2 rotation-and-scale part of the block transform
                            // followed by its X and Y translation, which is six numbers in all.
                            x.T = new[] { M[0, 0], M[0, 1], M[1, 0], M[1, 1], M[0, 3], M[1, 3] };
                            break;
                        }
                    } catch { }
                    f.Xrefs.Add(x);
                }
                var layouts = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(db.LayoutDictionaryId,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                var vpCls = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Viewport));
                foreach (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry de in layouts)
                {
                    try {
                        var lay = tr.GetObject(de.Value, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
                        if (lay == null || string.Equals(lay.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                        var ms = tr.GetObject(lay.BlockTableRecordId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                   as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                        if (ms == null) continue;
                        // On each layout the paper-space viewport is skipped, as in the scale
                        // pass. Each remaining viewport becomes a frame only when
                        // XrefPaths.FrameOf returns one.
                        var list = new List<ViewFrame>(); var skipPvp = PaperViewport.ListedFirst(lay);
                        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId vid in ms)
                            if (vid.ObjectClass.IsDerivedFrom(vpCls)) {
                                var vp = tr.GetObject(vid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                           as Autodesk.AutoCAD.DatabaseServices.Viewport;
                                if (vp == null || PaperViewport.Is(vp, skipPvp)) continue;
                                // FrameOf gets the view's centre, target, direction, twist, size
                                // and custom scale, which is everything needed to place the
                                // viewport's view in model space.
                                var fr = XrefPaths.FrameOf(vp.ViewCenter.X, vp.ViewCenter.Y, vp.ViewTarget.X, vp.ViewTarget.Y,
                                                           vp.ViewDirection.X, vp.ViewDirection.Y, vp.ViewDirection.Z,
                                                           vp.TwistAngle, vp.Width, vp.Height, vp.CustomScale);
                                if (fr != null) { fr.Layout = lay.LayoutName; list.Add(fr); }
                            }
                        // Set even at Count 0 — a layout with no floating viewports replaces any stale entry.
                        f.LayoutFrames[lay.LayoutName] = list;
                    } catch { }
                }
                // The transaction only reads, and a commit ends it normally.
                tr.Commit();
            }
        }

        /// <summary>True when a block record's only references are nested inside other xrefs — it is not placed in the drawing itself.</summary>
        static bool NestedOnly(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            try
            {
                // Direct references only, the same set FillXrefsAndFrames walks.
                var refs = btr.GetBlockReferenceIds(true, false);
                // An xref with no references is not "nested only", so an unplaced but attached
                // xref is still listed.
                if (refs == null || refs.Count == 0) return false;
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId rid in refs)
                {
                    var br = tr.GetObject(rid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                               as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    if (br == null) continue;
                    var owner = tr.GetObject(br.OwnerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                  as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                    // A single reference owned by a layout block record (model or paper space), or
                    // by a record that is not itself an xref, is enough to call the xref placed in
                    // the drawing itself.
                    if (owner == null || owner.IsLayout || !owner.IsFromExternalReference) return false;
                }
                // This is reached only when every readable reference sits inside another xref's
                // block record.
                return true;
            }
            catch { return false; }
        }

        /// <summary>The paper's size in the layout's paper units — 0,0 when it reads nothing trustworthy.</summary>
        internal static void PaperOf(Autodesk.AutoCAD.DatabaseServices.Layout lay, out double w, out double h)
        {
            // Both sizes start at 0, so every failing branch reports 0,0.
            w = 0; h = 0;
            try
            {
                var s = lay.PlotPaperSize;
                w = s.X; h = s.Y;
                // For inch layouts both sizes are divided by 25.4. For example, 420 × 297 becomes
                // about 16.54 × 11.69.
                if (lay.PlotPaperUnits == Autodesk.AutoCAD.DatabaseServices.PlotPaperUnit.Inches)
                { w /= 25.4; h /= 25.4; }
            }
            catch { w = 0; h = 0; }
            // A usable plot paper size is returned at once. Otherwise the layout's limits are
            // measured instead.
            if (w > 0 && h > 0) return;
            // no plot paper chosen — the layout's own limits stand in
            try
            {
                var lim = lay.Limits;
                w = lim.MaxPoint.X - lim.MinPoint.X;
                h = lim.MaxPoint.Y - lim.MinPoint.Y;
            }
            catch { w = 0; h = 0; }
        }

        /// <summary>The drawing's declared unit → millimetres per unit — 0 when the unit is unknown (a scale is then never claimed).</summary>
        internal static double MmPerUnitOf(string unit)
        {
            // A null unit is handled as "" and falls to the default case. Units are matched
            // exactly, so "MM" or "km" both give 0.
            switch (unit ?? "")
            {
                case "mm": return 1;
                case "cm": return 10;
                case "m":  return 1000;
                case "in": return 25.4;
                // One foot is 304.8 mm, i.e. 12 × 25.4.
                case "ft": return 304.8;
                default:   return 0;
            }
        }

        /// <summary>The DWG format, from the file's first six bytes — null when it does not read as a DWG.</summary>
        static string FormatFromMagic(string path)
        {
            try
            {
                var magic = new byte[6];
                // FileShare.ReadWrite lets the first bytes be read even while another process has
                // the drawing open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A file shorter than six bytes has no format and gives null.
                    if (fs.Read(magic, 0, 6) < 6) return null;
                }
                string code = Encoding.ASCII.GetString(magic);
                switch (code)
                {
                    case "AC1032": return "2018 format (AutoCAD 2018–2027)";
                    case "AC1027": return "2013 format (AutoCAD 2013–2017)";
                    case "AC1024": return "2010 format (AutoCAD 2010–2012)";
                    case "AC1021": return "2007 format (AutoCAD 2007–2009)";
                    case "AC1018": return "2004 format (AutoCAD 2004–2006)";
                    case "AC1015": return "2000 format (AutoCAD 2000–2002)";
                    // An unlisted six-character code starting "AC10" is returned raw instead of
                    // being dropped. Anything else reads as not a DWG.
                    default:       return code.StartsWith("AC10") ? code : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Exposes the holder parsing to other code without making the parser itself public.
        /// </summary>
        public static string HolderFromDwlPublic(string dwlPath)
        {
            return HolderFromDwl(dwlPath);
        }

        /// <summary>Who holds the lock, from the lock file's text — its first three readable fields, or null.</summary>
        static string HolderFromDwl(string dwlPath)
        {
            try
            {
                // The lock file's text comes through SafeDwg.LockFileText. A null result means no
                // holder can be named.
                string text = SafeDwg.LockFileText(dwlPath);
                if (text == null) return null;
                var parts = new List<string>();
                var cur = new StringBuilder();
                foreach (char ch in text)
                {
                    // Control characters and '|' both split fields. A field must be at least two
                    // characters long to count, so single-character fragments are dropped.
                    if (ch >= ' ' && ch != '|') cur.Append(ch);
                    else
                    {
                        if (cur.Length >= 2) parts.Add(cur.ToString().Trim());
                        cur.Length = 0;
                        // Collection stops at the third field. For example,
                        // "alpha|beta|x|gamma|delta" yields "alpha · beta · gamma", with "x"
                        // dropped as too short.
                        if (parts.Count >= 3) break;
                    }
                }
                // The last field has no separator after it, so it is added here, but only while
                // fewer than three fields have been taken.
                if (cur.Length >= 2 && parts.Count < 3) parts.Add(cur.ToString().Trim());
                return parts.Count > 0 ? string.Join(" · ", parts.ToArray()) : null;
            }
            catch { return null; }
        }

        // ---- the write paths -------------------------------------------------------------------------
        //
        // Three writes: the declared unit (Insunits), the annotation scale (CANNOSCALE) and a layout rename.
        // Each goes through WriteHeader, which writes only into a drawing that is open and active in this
        // session; a closed drawing is never written.

        public static bool SetDeclaredUnit(string path, Autodesk.AutoCAD.DatabaseServices.UnitsValue unit, out string how, out string error)
        {
            // The unit is written as given. Its effect on the register shows up at the next Read,
            // through DeclaredUnit.
            return WriteHeader(path, db => { db.Insunits = unit; }, "declared unit", out how, out error);
        }

        public static bool SetAnnoScale(string path, string scaleName, out string how, out string error)
        {
            // The scale must already exist in the drawing's scale list. The lookup is ordinal, so
            // "1:100" does not match "1:100 " or a different case.
            return WriteHeader(path, db =>
            {
                var coll = db.ObjectContextManager == null ? null : db.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
                if (coll == null) throw new InvalidOperationException("no scale list");
                Autodesk.AutoCAD.DatabaseServices.ObjectContext found = null;
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectContext oc in coll)
                    if (oc != null && string.Equals(oc.Name, scaleName, StringComparison.Ordinal)) { found = oc; break; }
                if (found == null)
                    throw new InvalidOperationException("\"" + scaleName + "\" is not in this drawing's scale list");
                // Failing to find the scale throws inside the action. WriteHeader turns that
                // message into the error instead of letting it escape.
                db.Cannoscale = (Autodesk.AutoCAD.DatabaseServices.AnnotationScale)found;
            }, "annotation scale", out how, out error);
        }

        public static bool RenameLayout(string path, string oldName, string newName, out string how, out string error)
        {
            how = null; error = null;
            // The new name is trimmed and checked before any document is looked up, so a bad name
            // is refused without touching the drawing.
            string nn = (newName ?? "").Trim();
            if (nn.Length == 0) { error = "the new name is empty."; return false; }
            if (string.Equals(oldName, "Model", StringComparison.OrdinalIgnoreCase)) { error = "Model cannot be renamed."; return false; }
            // Any one of these characters in the new name refuses the rename, and the error names
            // the character found.
            foreach (char bad in "<>/\\\":;?*|,=`")
                if (nn.IndexOf(bad) >= 0) { error = "a layout name cannot contain " + bad; return false; }
            if (nn.Length > 255) { error = "a layout name is at most 255 characters."; return false; }
            return WriteHeader(path, db =>
            {
                var prev = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
                try
                {
                    // LayoutManager.Current acts on the working database, so the target drawing is
                    // made the working one. The finally block restores the previous one even if
                    // the rename throws.
                    Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = db;
                    var lm = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;
                    // The old name is checked again against the live drawing, because the register
                    // row may be stale by the time the rename runs.
                    if (!lm.LayoutExists(oldName))
                        throw new InvalidOperationException("\"" + oldName + "\" is not a layout in this drawing any more");
                    // Renaming a layout to exactly its own name changes nothing and counts as
                    // success.
                    if (string.Equals(oldName, nn, StringComparison.Ordinal)) return;
                    // A name that differs only in case, such as "sheet1" to "Sheet1", is let
                    // through. LayoutExists would otherwise find the layout being renamed and
                    // block it.
                    if (lm.LayoutExists(nn) && !string.Equals(oldName, nn, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("\"" + nn + "\" is already a layout in this drawing");
                    lm.RenameLayout(oldName, nn);
                }
                finally
                {
                    try { Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = prev; } catch { }
                }
            }, "layout name", out how, out error);
        }

        /// <summary>How a layout rename would land on this drawing, in words; <paramref name="ok"/> is true when it can.</summary>
        public static string WayFor(string path, out bool ok)
        {
            // This follows the same order of checks as WriteHeader, in words and with no write. It
            // adds a lock check so a closed file held elsewhere can name who has it.
            ok = false;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "cannot — the file is not at its path";
            Document doc = OpenDocFor(path);
            if (doc != null)
            {
                // Only the active document can be renamed live, which matches the check
                // WriteHeader makes.
                if (IsActive(doc)) { ok = true; return "renamed live in this AutoCAD — you save"; }
                return "open behind another drawing — bring it to the front to rename its layout";
            }
            try
            {
                string dwl = Path.ChangeExtension(path, ".dwl");
                if (SafeDwg.HeldElsewhere(path))
                {
                    string holder = HolderFromDwl(dwl);
                    return "refused — " + (holder != null ? holder + " has it open" : "it is open somewhere else");
                }
            }
            catch (Exception ex)
            {
                Fault.Note("DrawingFacts.WayFor", ex);
                return "refused — could not tell whether it is open somewhere else";
            }
            // A free closed file is still refused for writing. It has to be opened first.
            return "closed — open the drawing to rename its layout (a closed drawing is never written)";
        }

        static bool IsActive(Document doc)
        {
            // If the document manager cannot be read, the drawing counts as not active, which
            // refuses the write.
            try { return doc != null && ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc); }
            catch { return false; }
        }

        /// <summary>
        /// Every write takes this single route: the file must exist, be open in this session and be
        /// the active document. Then the change runs through CommandBridge.RunInDocument.
        /// </summary>
        static bool WriteHeader(string path, Action<Autodesk.AutoCAD.DatabaseServices.Database> act, string what, out string how, out string error)
        {
            how = null; error = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { error = "the file isn't there."; return false; }
            Document doc = OpenDocFor(path);
            if (doc != null)
            {
                if (!IsActive(doc))
                {
                    error = "open behind another drawing — bring it to the front, then change its " + what + ".";
                    return false;
                }
                string failed = null;
                bool done = CommandBridge.RunInDocument((Document d, Autodesk.AutoCAD.DatabaseServices.Transaction tr) =>
                {
                    try { act(d.Database); }
                    catch (Exception ex) { failed = ex.Message; throw; }
                });
                if (!done)
                {
                    error = failed ?? "the write was refused (the command line says why).";
                    return false;
                }
                // The change stays in memory until the user saves. The success text says so and
                // nothing is saved here.
                how = "changed in the open drawing — save it to keep the new " + what + ".";
                return true;
            }
            // A file that exists but is not open here is never written. The caller gets this
            // explanation as the error.
            error = "closed — a closed drawing is never written. Open it and the change lands there (Project Health lists it with Open & Fix).";
            return false;
        }
    }
}
