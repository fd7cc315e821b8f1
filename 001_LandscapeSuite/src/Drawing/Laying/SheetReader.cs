using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// Reads the open drawing into a <see cref="SheetRead"/> for On Paper.
    ///
    /// <para>What it reads, and with what:</para>
    /// <list type="bullet">
    ///   <item>Model space, through <see cref="LensPrintRead"/>, with linked drawings
    ///   skipped there and carried in on their own.</item>
    ///   <item>The block references that place a symbol, and every xref inserted in
    ///   model space with where it sits and what clips it.</item>
    ///   <item>The model's scale list and its own scale.</item>
    ///   <item>Every paper-space layout: its sheet, what is drawn on its paper, the
    ///   viewports on it and the blocks on it, from which the title block rule
    ///   judges whether the layout is a sheet.</item>
    ///   <item>The drawing's tags and their spacing settings.</item>
    /// </list>
    ///
    /// <para>The database is read under the drawing's read lock, in an open-close
    /// transaction of its own.</para>
    /// </summary>
    internal static class SheetReader
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Read one drawing into a <see cref="SheetReading"/>. Null if the
        /// drawing could not be read.</summary>
        public static SheetReading ReadAll(Document doc)
        {
            if (doc == null) return null;
            var sw = Stopwatch.StartNew();
            var db = doc.Database;
            var r = new SheetReading { Doc = doc, Path = DrawingPath.Saved(doc.Name) ?? doc.Name ?? "" };
            var sr = new SheetRead { Path = r.Path, Name = Path.GetFileNameWithoutExtension(r.Path) };

            try { sr.Mm = ThumbnailService.MmPerUnitOf(db); }
            catch { sr.Mm = 1.0; }
            if (!(sr.Mm > 0)) sr.Mm = 1.0;

            string scaleName;
            sr.ModelDen = LensPrintCommand.ScaleOf(db, out scaleName);

            sr.OfficeCtb = OfficePlotStyle.Chosen();
            sr.PresentationCtb = "LS-Presentation.ctb";

            PlotStyleFile ctb = null;
            try { ctb = OfficePlotStyle.Read(sr.OfficeCtb); }
            catch { ctb = null; }

            int lwd = 25;
            try { lwd = Convert.ToInt32(Application.GetSystemVariable("LWDEFAULT"), Inv); }
            catch { lwd = 25; }

            var ltscale = 1.0;
            var psltscale = true;
            var mslt = false;
            try { ltscale = db.Ltscale; } catch { ltscale = 1.0; }
            try { psltscale = db.Psltscale; } catch { psltscale = true; }
            try { mslt = Convert.ToInt32(Application.GetSystemVariable("MSLTSCALE"), Inv) == 1; }
            catch { mslt = false; }
            var s = LandscapeSuite.Core.Ink.ModelScale(db);
            var scaleFactor = s != null && s.DrawingUnits > 0 ? s.PaperUnits / s.DrawingUnits : 1.0;
            sr.Ltscale = ltscale;
            sr.Psltscale = psltscale;
            sr.LtFactorModel = LensPrint.LtFactor(ltscale, mslt, scaleFactor);

            var den = sr.ModelDen > 0 ? sr.ModelDen : 100.0;
            var mmPerUnit = PaperPane.PaperMmPerUnit(sr.Mm, den);

            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    r.ModelId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                    var annos = new List<AnnotationScale>();
                    AnnotationScale current;
                    ReadScales(db, sr, annos, out current);
                    ReadLayouts(tr, db, sr, ctb, lwd, ltscale, annos, r.PaperIds);

                    r.Model = new LensPrintRead(db, ctb, lwd, 0.10 / mmPerUnit, mmPerUnit, sr.LtFactorModel, false);
                    r.Model.AnnoScales = annos;
                    r.Model.CurrentScale = current;
                    r.Model.SkipXrefs = true;
                    r.Model.Seen = e => SeenTop(r, e, tr);
                    r.Model.ReadSpace(tr, r.ModelId);

                    Carry(r, doc, tr, sr, ctb, lwd);

                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("SheetReader — the drawing was not read for On Paper", ex);
                return null;
            }

            ReadTags(r, doc, sr);

            r.Read = sr;
            Finish(r);
            r.Ms = sw.ElapsedMilliseconds;
            r.At = DateTime.Now;

            if (PaperReadPlan.Logs(r.Ms))
                HatchTagLog.Line("paper › " + sr.Name + " read for On Paper: "
                    + sr.Layouts.Count + " layouts, "
                    + sr.Layouts.Sum(l => l.Vps.Count) + " viewports, "
                    + r.Model.PrimCount + " strokes, " + sr.Tags.Count + " tags in "
                    + r.Ms + " ms");

            return r;
        }

        /// <summary>Read again only what changed since the reading was made. A null id
        /// among the changes asks for the layouts to be read again as well. False if
        /// the drawing could not be read.</summary>
        public static bool Update(SheetReading r, ICollection<ObjectId> changed)
        {
            if (r == null || r.Doc == null || r.Model == null) return false;
            var sw = Stopwatch.StartNew();
            var doc = r.Doc;
            var db = doc.Database;
            var sr = r.Read;

            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // Null ids are dropped here, because a null id among the changes is not an
                    // object but the request to read the layouts again, which is checked against
                    // the unfiltered list further down.
                    var ids = changed.Where(id => !id.IsNull).ToList();

                    // What was changed is forgotten first, so it is found again as it now is.
                    bool xrefsGone = false;
                    foreach (var id in ids)
                    {
                        try
                        {
                            var h = id.Handle.ToString();
                            // A changed symbol and a changed xref are removed by handle before the
                            // model is read again, so that SeenTop adds back only those still in
                            // model space. An erased one then stays gone.
                            r.Symbols.Remove(h);
                            // Only an xref that was removed marks the linked set as changed. Its
                            // kept database goes with it, so Carry never reads an xref that has
                            // left the drawing.
                            if (r.Xrefs.Remove(h))
                            {
                                xrefsGone = true;
                                r.XrefDbs.Remove(h);
                            }
                        }
                        catch { }
                    }
                    // The xref count is taken after the removals and before the model is read
                    // again. A count that differs afterwards means SeenTop found an xref that was
                    // not there before.
                    int xrefCount = r.Xrefs.Count;

                    var annos = new List<AnnotationScale>();
                    // The scale list is cleared before it is read again, because ReadScales only
                    // appends. Without the clear, every update would add each scale once more.
                    sr.Scales.Clear();
                    AnnotationScale current;
                    ReadScales(db, sr, annos, out current);
                    r.Model.AnnoScales = annos;
                    r.Model.CurrentScale = current;
                    // The callback is set again so that it captures this transaction. The one from
                    // the earlier read belongs to a transaction that has already closed.
                    r.Model.Seen = e => SeenTop(r, e, tr);
                    r.Model.Update(tr, r.ModelId, ids);

                    // The linked drawings are carried in again only when the set of them changed.
                    if (xrefsGone || r.Xrefs.Count != xrefCount)
                        Carry(r, doc, tr, sr, ReadOfficeCtb(sr), Lwd());

                    PlotStyleFile ctb = null;
                    try { ctb = OfficePlotStyle.Read(sr.OfficeCtb); }
                    catch { ctb = null; }

                    int lwd = 25;
                    try { lwd = Convert.ToInt32(Application.GetSystemVariable("LWDEFAULT"), Inv); }
                    catch { lwd = 25; }

                    // This tests the full list of changes, not the filtered ids, since a null id
                    // is the marker for the layouts.
                    if (changed.Any(id => id.IsNull))
                    {
                        // The layouts and paper-space ids are cleared before they are read again,
                        // because ReadLayouts appends to both.
                        sr.Layouts.Clear();
                        r.PaperIds.Clear();
                        ReadLayouts(tr, db, sr, ctb, lwd, sr.Ltscale, annos, r.PaperIds);
                    }

                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("SheetReader — what changed was not read again", ex);
                return false;
            }

            // Tags are read again only when a multileader may have changed.
            if (changed.Any(id =>
            {
                // An id whose class cannot be read counts as a multileader, so on doubt the tags
                // are read again rather than left out of date.
                try { return !id.IsNull && id.ObjectClass != null && id.ObjectClass.DxfName == "MULTILEADER"; }
                catch { return true; }
            }))
                ReadTags(r, doc, sr);

            Finish(r);
            r.Ms = sw.ElapsedMilliseconds;
            r.At = DateTime.Now;
            return true;
        }

        private static void Finish(SheetReading r)
        {
            var sr = r.Read;
            // Finish rebuilds every list in the read from the reading's own stores, so it gives
            // the same result after a full read and after an update.
            sr.Model = r.Model.All();

            // What the drawing carries in from its linked drawings, drawn like its own.
            sr.Model.AddRange(r.Carried);

            sr.Symbols.Clear();
            sr.Symbols.AddRange(r.Symbols.Values);
            sr.Symbols.AddRange(r.CarriedSymbols);

            sr.Tags.Clear();
            sr.TagIsArea.Clear();
            sr.TagLayers.Clear();
            sr.TagDen.Clear();
            sr.TagXref.Clear();
            // The drawing's own notes first, then every file it carries across.
            foreach (var t in r.HostTags)
            {
                sr.Tags.Add(t);
                sr.TagIsArea.Add(t.Area);
                sr.TagLayers.Add(t.Layer ?? "");
                // A host tag is measured against the model's own scale. A carried tag keeps the
                // scale of the file it came from.
                sr.TagDen.Add(sr.ModelDen);
                // The five tag lists are parallel and must stay the same length, one entry per
                // tag. An empty xref name marks a tag as the drawing's own.
                sr.TagXref.Add("");
            }
            var ct = r.CarriedTags;
            for (int i = 0; i < ct.Tags.Count; i++)
            {
                sr.Tags.Add(ct.Tags[i]);
                sr.TagIsArea.Add(ct.TagIsArea[i]);
                sr.TagLayers.Add(ct.TagLayers[i]);
                sr.TagDen.Add(ct.TagDen[i]);
                sr.TagXref.Add(ct.TagXref[i]);
            }

            // The inserted pictures themselves — where they sit, and what clips each one.
            sr.Xrefs.Clear();
            sr.Xrefs.AddRange(r.Xrefs.Values);

            // And where each linked file lies on the disk.
            sr.XrefPaths.Clear();
            // Paths from model space are written first and win. The carried paths and the paths on
            // each xref record fill only names not yet present.
            foreach (var kv in r.Model.XrefFiles) sr.XrefPaths[kv.Key] = kv.Value;

            foreach (var kv in ct.XrefPaths) if (!sr.XrefPaths.ContainsKey(kv.Key)) sr.XrefPaths[kv.Key] = kv.Value;
            foreach (var g in r.Xrefs.Values) if (!string.IsNullOrEmpty(g.Path) && !sr.XrefPaths.ContainsKey(g.Name)) sr.XrefPaths[g.Name] = g.Path;

            // Theirs needs the finished XrefPaths, and Types needs the model that was gathered
            // above, so these three run last and in this order.
            Theirs(sr);
            LandscapeSuite.Core.Laying.SheetPrefs.Apply(sr);
            Types(sr);
        }

        /// <summary>
        /// What is carried in from the drawing's linked drawings — their linework, their
        /// symbols and their tags — read fresh on every call.
        /// </summary>
        private static void Carry(SheetReading r, Document doc, Transaction tr, SheetRead s, PlotStyleFile ctb, int lwd)
        {
            r.Carried.Clear();
            r.CarriedSymbols.Clear();
            // The carried tags go into a read of their own, with only the path set, so that they
            // cannot mix with the host's lists until Finish joins them.
            var carried = new LandscapeSuite.Core.Laying.SheetRead { Path = s.Path };
            try
            {
                SheetXrefs.CarryAll(doc, tr, carried, r.Xrefs.Values.ToList(), r.XrefDbs, ctb, lwd, r.Carried, r.CarriedSymbols);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SheetReader — the work files were not carried in", ex); }
            r.CarriedTags = carried;
        }

        private static PlotStyleFile ReadOfficeCtb(SheetRead s)
        {
            try { return LandscapeSuite.Core.OfficePlotStyle.Read(s.OfficeCtb); } catch { return null; }
        }

        private static int Lwd()
        {
            try { return Convert.ToInt32(Application.GetSystemVariable("LWDEFAULT"), Inv); }
            catch { return 25; }
        }

        /// <summary>An inserted xref's crop — the filter set on its block reference — as a
        /// polygon in the space the reference sits in. Null when there is nothing to clip by,
        /// or when the clip is inverted.</summary>
        public static List<LayPt> ClipOf(BlockReference br, Transaction tr)
        {
            try
            {
                // Every failure in this method gives null, the same as having no clip, so a bad
                // clip leaves the xref unclipped rather than stopping the read.
                if (br == null || br.ExtensionDictionary.IsNull) return null;
                var xrd = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                if (xrd == null || !xrd.Contains("ACAD_FILTER")) return null;
                var filters = tr.GetObject(xrd.GetAt("ACAD_FILTER"), OpenMode.ForRead) as DBDictionary;
                if (filters == null || !filters.Contains("SPATIAL")) return null;
                var sf = tr.GetObject(filters.GetAt("SPATIAL"), OpenMode.ForRead) as SpatialFilter;
                if (sf == null) return null;
                var def = sf.Definition;
                if (!def.Enabled) return null;
                bool inverted = false;
                try { inverted = sf.Inverted; } catch { inverted = false; }
                if (inverted) return null; // a hole, not a shape to paper over

                var pts = def.GetPoints();
                if (pts == null || pts.Count < 2) return null;

                // The clip points are in the clip's own space. This chain takes them back through
                // the block's transform at the time the clip was made, then forward through its
                // transform now, so a clipped xref that was moved or rotated later still clips in
                // the right place.
                var toWorld = br.BlockTransform * sf.OriginalInverseBlockTransform * sf.ClipSpaceToWorldCoordinateSystemTransform;
                var raw = new List<Point2d>();
                // Two points are the opposite corners of a rectangle. Given (0,0) and (10,5), they
                // become (0,0), (10,0), (10,5) and (0,5).
                if (pts.Count == 2)
                {
                    // A rectangular boundary is held as its two opposite corners.
                    var p0 = pts[0]; var p2 = pts[1];
                    raw.Add(new Point2d(p0.X, p0.Y));
                    raw.Add(new Point2d(p2.X, p0.Y));
                    raw.Add(new Point2d(p2.X, p2.Y));
                    raw.Add(new Point2d(p0.X, p2.Y));
                }
                else
                {
                    foreach (Point2d p in pts) raw.Add(p);
                }

                var outPts = new List<LayPt>();
                foreach (var p in raw)
                {
                    var w = new Point3d(p.X, p.Y, 0).TransformBy(toWorld);
                    outPts.Add(new LayPt(w.X, w.Y));
                }
                return outPts;
            }
            catch { return null; }
        }

        /// <summary>Which linked drawings are not drawings of the current project.</summary>
        private static void Theirs(SheetRead s)
        {
            s.Theirs.Clear();
            try
            {
                var del = Db.GetCurrentProject();
                if (del == null) return;
                // Drawings with no path are left out, so an empty path never matches an xref.
                var own = Db.GetProjectDrawings(del.Id).Select(d => d.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
                foreach (var xr in s.XrefPaths)
                    if (!DrawingPath.AnySame(own, xr.Value)) s.Theirs.Add(xr.Key);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SheetReader — theirs and ours were not told apart", ex); }
        }

        /// <summary>Tell each viewport what it is, in terms of what is in it.</summary>
        internal static void Types(SheetRead s)
        {
            bool isSection = false;
            try { isSection = LandscapeSuite.Core.DrawingKind.Of(s.Path) == "Detail"; }
            catch { isSection = false; }

            // What is on the key plan's own layers, found once for every viewport.
            var plan = s.Model.Where(p => ToolLayers.Is(ToolLayers.KeyPlan, p.Layer)).ToList();

            foreach (var lay in s.Layouts)
            {
                // The presentation master prints from its own style sheet.
                bool presentation = string.Equals((lay.StyleSheet ?? "").Trim(),
                    s.PresentationCtb, StringComparison.OrdinalIgnoreCase);
                foreach (var vp in lay.Vps)
                {
                    vp.AskEnlargement = false;
                    // The order of the tests sets priority: a key plan wins over a section, a
                    // section over a presentation, and a presentation over a remembered or asked
                    // enlargement.
                    if (plan.Any(p => !vp.Frozen.Contains(p.Layer ?? "")
                        && SheetJudge.InWindow(vp, p)))
                    {
                        vp.Type = SheetType.KeyPlan;
                        continue;
                    }
                    if (isSection) { vp.Type = SheetType.Section; continue; }
                    if (presentation) { vp.Type = SheetType.Presentation; continue; }

                    // What was decided of it before holds; a larger scale than the model's is asked about.
                    var recalled = LandscapeSuite.Core.Laying.SheetPrefs.Enlargement(s.Path, lay.Name, vp.Handle);
                    // A remembered answer other than "1" leaves the viewport a plan and is not
                    // asked again. Only a null answer, meaning nothing was recalled, can raise the
                    // question.
                    if (recalled == "1") { vp.Type = SheetType.Enlargement; continue; }
                    vp.Type = SheetType.Plan;
                    // The factor 0.99 allows for rounding. With a model at 1:200, a viewport at
                    // 1:198 is not asked about, but one at 1:100 is.
                    if (recalled == null && s.ModelDen > 0 && vp.Den > 0 && vp.Den < s.ModelDen * 0.99)
                        vp.AskEnlargement = true;
                }
            }
        }

        /// <summary>What a model-space block reference is: an inserted xref, kept with where
        /// it sits and what clips it, or a symbol placed from the library, kept with its
        /// plant name and its corners. Anything else is left alone.</summary>
        private static void SeenTop(SheetReading r, Entity e, Transaction tr)
        {
            var br = e as BlockReference;
            if (br == null) return;
            string h = "";
            // The handle keys both dictionaries, so a reference without one is not recorded at
            // all.
            try { h = e.Handle.ToString(); } catch { return; }

            BlockTableRecord def = null;
            try { def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord; }
            catch { def = null; }

            // ---- an xref block is not a symbol, and is not read as one --------------
            if (def != null && def.IsFromExternalReference)
            {
                var rec = new XrefRec { Name = def.Name ?? "", At = new LayPt(br.Position.X, br.Position.Y) };
                // Any status other than Resolved or Unloaded is reported as "Not Found".
                try { rec.Resolved = def.XrefStatus == XrefStatus.Resolved; rec.Status = def.XrefStatus == XrefStatus.Unloaded ? "Unloaded" : (def.XrefStatus == XrefStatus.Resolved ? "" : "Not Found"); }
                catch { rec.Status = "Not Found"; }
                try
                {
                    rec.Path = def.PathName ?? "";
                    // PathName is the path as the drawing holds it, which may be relative. A loaded
                    // xref gives its database's full file name instead, and the database is kept.
                    if (rec.Resolved)
                    {
                        var xdb = def.GetXrefDatabase(false);
                        if (xdb != null)
                        {
                            if (!string.IsNullOrEmpty(xdb.Filename)) rec.Path = xdb.Filename;
                            // The xref's database is kept under the reference's handle for Carry.
                            // Update removes it together with the xref record.
                            r.XrefDbs[h] = xdb;
                        }
                    }
                }
                catch { }
                rec.Handle = h;
                // When the transform cannot be read, identity is used, so the xref is still
                // placed, at its untransformed position.
                try { rec.M = SheetXrefs.XfOf(br.BlockTransform); } catch { rec.M = Xf2.Identity; }
                rec.Clip = ClipOf(br, tr);
                r.Xrefs[h] = rec;
                return;
            }

            string symName;
            // Only references that carry a library block id count as symbols. Any other block is
            // ignored.
            if (!HatchPlacer.TryReadBlockId(br, out symName)) return;
            Extents3d ext;
            // A symbol without readable extents is skipped, since its corners are built from those
            // extents.
            if (!LandscapeSuite.Core.SafeExtents.TryGet(br, out ext)) return;

            string name = "";
            try
            {
                ResultBuffer xd = br.GetXDataForApplication("LS_PLANT");
                if (xd != null)
                {
                    int k = 0;
                    foreach (TypedValue tv in xd)
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString && k++ == 1)
                        { name = tv.Value as string ?? ""; break; }
                }
            }
            catch { name = ""; }
            // A library symbol with no plant name is still a symbol — its block's name is
            // what the list would say.
            if (string.IsNullOrEmpty(name))
                try { name = def != null ? def.Name : ""; } catch { name = ""; }

            r.Symbols[h] = new SymbolRec
            {
                Handle = h, Name = name,
                Layer = e.Layer ?? "",
                Corners = new[]
                {
                    new LayPt(ext.MinPoint.X, ext.MinPoint.Y),
                    new LayPt(ext.MaxPoint.X, ext.MinPoint.Y),
                    new LayPt(ext.MaxPoint.X, ext.MaxPoint.Y),
                    new LayPt(ext.MinPoint.X, ext.MaxPoint.Y),
                },
            };
        }


        private static void ReadScales(Database db, SheetRead s, List<AnnotationScale> annos, out AnnotationScale current)
        {
            current = null;
            try
            {
                foreach (ObjectContext oc in db.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES"))
                {
                    var a = oc as AnnotationScale;
                    // A scale with a zero or negative unit is skipped, so each ratio is finite and
                    // positive.
                    if (a == null || a.DrawingUnits <= 0 || a.PaperUnits <= 0) continue;
                    annos.Add(a);
                    var ratio = a.PaperUnits / a.DrawingUnits;
                    s.Scales.Add(new StdScale { Name = a.Name ?? "", Ratio = ratio });
                    // Also against millimetres, since a drawing is often held in metres.
                    if (Math.Abs(s.Mm - 1.0) > 1e-9)
                        s.Scales.Add(new StdScale { Name = a.Name ?? "", Ratio = ratio * s.Mm });
                }

                // The drawing's current scale, if it is on the list.
                var m = LandscapeSuite.Core.Ink.ModelScale(db);
                // The current scale is found by name, ignoring case. It stays null when the
                // model's scale is not on the list.
                if (m != null) current = annos.FirstOrDefault(a => string.Equals(a.Name, m.Name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SheetReader — the scale list was not read", ex); }
        }

        /// <summary>Whether a viewport is the layout's own overall one. Its number says so
        /// when it has one (1 is the overall viewport, higher numbers are not); without
        /// one, the first viewport on the layout counts when it is at least nine tenths
        /// as wide as the paper.</summary>
        public static bool IsOverall(int number, bool first, double wPaperUnits, double paperWUnits)
        {
            if (number == 1) return true;
            if (number > 1) return false;
            // A viewport number of 0 or below counts as unknown. With a paper 420 units wide, a
            // first viewport 380 wide is the overall one, since 380 ≥ 378, while one 370 wide is
            // not.
            return first && paperWUnits > 0 && wPaperUnits >= paperWUnits * 0.9;
        }

        private static void ReadLayouts(Transaction tr, Database db, SheetRead s, PlotStyleFile ctb, int lwd,
            double lts, List<AnnotationScale> annos, HashSet<ObjectId> paperIds)
        {
            // Every layout of the drawing, read inside this transaction.
            DBDictionary de;
            try { de = tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary; }
            catch { de = null; }
            if (de == null) return;

            // Every layer the drawing has, once — each viewport's own overrides are asked of these.
            var layers = new List<LayerTableRecord>();
            try
            {
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt != null)
                    foreach (ObjectId id in lt)
                    {
                        var lr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                        if (lr != null) layers.Add(lr);
                    }
            }
            catch { }

            // The office title block name is asked once; whether the drawing belongs to a
            // sheet set decides whether any layout can be a sheet.
            string officeSheetTb = null;
            bool holdsSheets = LandscapeSuite.Core.SheetSet.HoldsSheets(s.Path);

            foreach (DBDictionaryEntry en in de)
            {
                Layout lo;
                try { lo = tr.GetObject(en.Value, OpenMode.ForRead) as Layout; }
                catch { lo = null; }
                if (lo == null || lo.ModelType) continue;

                double unit = 1.0;
                // Inch sheets are turned into millimetres, because 25.4 mm make one inch. Sizes
                // are kept in millimetres, and vp.Width is divided by unit again below to compare
                // it in paper units.
                try { unit = lo.PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1.0; } catch { unit = 1.0; }

                var sl = new SheetLayout { Name = lo.LayoutName ?? en.Key, MmPerPaperUnit = unit };
                try { sl.Tab = lo.TabOrder; } catch { sl.Tab = 0; }
                try { var sz = lo.PlotPaperSize; sl.PaperW = sz.X; sl.PaperH = sz.Y; } catch { }
                try { sl.Media = lo.CanonicalMediaName ?? ""; } catch { sl.Media = ""; }
                try { sl.StyleSheet = lo.CurrentStyleSheet ?? ""; } catch { sl.StyleSheet = ""; }
                try { sl.PlotStyles = lo.PlotPlotStyles; } catch { sl.PlotStyles = true; }

                BlockTableRecord ps;
                try { ps = tr.GetObject(lo.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord; }
                catch { ps = null; }
                if (ps == null) continue;
                // The id is recorded only for layouts whose paper block could be opened.
                paperIds.Add(lo.BlockTableRecordId);

                // ---- what is drawn straight on the layout's paper ----------------------
                // Read with the same reader as model space, and not clipped, because it
                // is drawn on the sheet outside every viewport.
                try
                {
                    // The linetype scale passed here is the drawing's LTSCALE, not a model factor,
                    // because paper is drawn at 1:1.
                    var r = new LensPrintRead(db, ctb, lwd, 0.10 / unit, unit, lts, false);
                    r.ReadSpace(tr, lo.BlockTableRecordId);
                    foreach (var p in r.All())
                    {
                        if (p.Kind == PaperKind.Line && IsViewportBorder(p)) continue;
                        sl.Paper.Add(p);
                    }
                    // The reader is disposed only when ReadSpace succeeds. When it throws, the
                    // catch below is reached without that call.
                    r.Dispose();
                }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("SheetReader — a layout's paper was not read", ex);
                }

                // ---- the blocks and viewports on the paper ------------------------------
                var blocks = new List<LandscapeSuite.Core.PaperBlock>();
                // rightSide is true only for the first viewport met. It is cleared whether or not
                // that viewport turns out to be the overall one.
                bool rightSide = true;
                int index = 0;
                double pw0 = 0, ph0 = 0;
                try { LandscapeSuite.Core.DrawingFactsReader.PaperOf(lo, out pw0, out ph0); }
                catch { pw0 = ph0 = 0; }
                foreach (ObjectId bid in ps)
                {
                    DBObject bdb;
                    try { bdb = tr.GetObject(bid, OpenMode.ForRead); }
                    catch { bdb = null; }
                    var br = bdb as BlockReference;
                    if (br != null)
                    {
                        var pb = PaperBlockOf(tr, br, pw0, ph0);
                        if (pb != null) blocks.Add(pb);
                        continue;
                    }
                    var vp = bdb as Viewport;
                    if (vp == null) continue;
                    int num0 = -1;
                    try { num0 = vp.Number; } catch { num0 = -1; }
                    bool ov0 = IsOverall(num0, rightSide, vp.Width, sl.PaperW / unit);
                    rightSide = false;
                    // The overall viewport is the layout's paper-space view itself and is not
                    // listed. Index counts only the viewports that are kept, starting from 1.
                    if (ov0) continue;
                    var v0 = ReadViewport(tr, db, vp, unit, s, layers);
                    if (v0 == null) continue;
                    v0.Index = ++index;
                    sl.Vps.Add(v0);
                }
                try
                {
                    if (officeSheetTb == null)
                        officeSheetTb = LandscapeSuite.Core.SheetSet.OfficeTitleBlockName() ?? "";

                    var f = new LandscapeSuite.Core.DrawingFacts();
                    f.LayoutBlocks[sl.Name] = blocks;
                    // A drawing outside a sheet set never has a sheet layout, whatever blocks it
                    // holds.
                    sl.IsSheet = holdsSheets
                        && LandscapeSuite.Core.SheetSet.CarriesTitleBlock(sl.Name, f, officeSheetTb) != null;
                }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SheetReader — the title block rule was not asked; the layout is not judged", ex); sl.IsSheet = false; }
                s.Layouts.Add(sl);
            }
            // Ordered as the drawing's tabs are.
            s.Layouts.Sort((a, b) => a.Tab.CompareTo(b.Tab));
        }

        /// <summary>What one paper-space block reference says of itself: its name (the
        /// dynamic block's own for a dynamic one), how many attributes it has, whether it
        /// covers the paper, and whether it is one of the suite's title blocks. Null if it
        /// could not be read.</summary>
        private static LandscapeSuite.Core.PaperBlock PaperBlockOf(Transaction tr, BlockReference br,
            double pw, double ph)
        {
            try
            {
                string bname = br.Name;
                try
                {
                    if (br.IsDynamicBlock)
                    {
                        // A dynamic reference's own name can be an anonymous block. The dynamic
                        // definition gives the name the title-block rule knows.
                        var d0 = tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (d0 != null) bname = d0.Name;
                    }
                }
                catch { }
                int attrs = 0;
                try { attrs = br.AttributeCollection.Count; } catch { attrs = 0; }
                bool covers = false;
                // Without a known paper size nothing is judged to cover the paper.
                if (pw > 0 && ph > 0)
                {
                    Extents3d ext;
                    if (LandscapeSuite.Core.SafeExtents.TryGet(br, out ext))
                        covers = LandscapeSuite.Core.SheetSet.Covers(
                            ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y, pw, ph);
                }
                bool suite = false;
                try { suite = LandscapeSuite.Core.TitleBlocks.TbDwg.IsSuite(br, tr); }
                catch { suite = false; }
                return new LandscapeSuite.Core.PaperBlock { Name = bname, Attrs = attrs, CoversPaper = covers, Suite = suite };
            }
            catch { return null; }
        }



        private static bool IsViewportBorder(PaperPrim p)
        {
            return false;
        }

        private static LandscapeSuite.Core.Laying.SheetVp ReadViewport(Transaction tr, Database db, Viewport vp,
            double unit, SheetRead s, List<LayerTableRecord> layers)
        {
            var r = new LandscapeSuite.Core.Laying.SheetVp { MmPerPaperUnit = unit };
            try { r.Handle = vp.Handle.ToString(); } catch { r.Handle = ""; }
            try { r.CustomScale = vp.CustomScale; } catch { r.CustomScale = 0; }
            try { r.On = vp.On; } catch { r.On = true; }
            try { r.Locked = vp.Locked; } catch { r.Locked = false; }
            try { r.Layer = vp.Layer ?? ""; } catch { r.Layer = ""; }
            // A viewport is a plan view only when it looks straight down +Z with perspective off.
            try { var n = vp.ViewDirection.GetNormal(); r.Plan = Math.Abs(n.Z - 1) < 1e-6 && !vp.PerspectiveOn; }
            catch { r.Plan = false; }

            // The viewport's twist, in radians.
            try { r.TwistRad = vp.TwistAngle; } catch { r.TwistRad = 0; }
            // Den is the scale's denominator in drawing terms. With Mm = 1, unit = 1 and a custom
            // scale of 0.01, Den is 100, that is 1:100. It is 0 when the scale is unknown.
            r.Den = r.CustomScale > 0 ? s.Mm / (r.CustomScale * unit) : 0;

            // ---- whether the viewport's own layer prints ----------------------
            try
            {
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt != null && lt.Has(r.Layer))
                {
                    var layer = tr.GetObject(lt[r.Layer], OpenMode.ForRead) as LayerTableRecord;
                    // LayerPrints keeps its default when the layer is missing from the table.
                    if (layer != null) r.LayerPrints = !layer.IsOff && !layer.IsFrozen && layer.IsPlottable;
                }
            }
            catch { r.LayerPrints = true; }
            try
            {
                // The model point at the viewport's centre: its view centre turned back by
                // the twist, about its view target.
                var vc = vp.ViewCenter;
                var vt = vp.ViewTarget;
                // The view centre is measured in the twisted view, so it is rotated back by minus
                // the twist before it is added to the target.
                r.ModelCentre = new LandscapeSuite.Core.Lay.LayPt(
                    vt.X + vc.X * Math.Cos(-r.TwistRad) - vc.Y * Math.Sin(-r.TwistRad),
                    vt.Y + vc.X * Math.Sin(-r.TwistRad) + vc.Y * Math.Cos(-r.TwistRad));
                var pc = vp.CenterPoint;
                r.PaperCentre = new LandscapeSuite.Core.Lay.LayPt(pc.X * unit, pc.Y * unit);
                double w = vp.Width / 2 * unit, h = vp.Height / 2 * unit;
                r.WidthMm = vp.Width * unit;
                r.HeightMm = vp.Height * unit;
                r.Clip = new List<LandscapeSuite.Core.Lay.LayPt>
                {
                    r.PaperCentre + new LandscapeSuite.Core.Lay.LayPt(-w, -h), r.PaperCentre + new LandscapeSuite.Core.Lay.LayPt(w, -h),
                    r.PaperCentre + new LandscapeSuite.Core.Lay.LayPt(w, h),  r.PaperCentre + new LandscapeSuite.Core.Lay.LayPt(-w, h),
                };
            }
            catch { return null; }
            try
            {
                // The viewport's non-rectangular clip, when it has one, replaces the rectangle.
                if (vp.NonRectClipOn && !vp.NonRectClipEntityId.IsNull)
                {
                    var clip = Sample(tr.GetObject(vp.NonRectClipEntityId, OpenMode.ForRead) as Curve);
                    // A clip with fewer than three points does not bound an area, so the rectangle
                    // is kept instead.
                    if (clip != null && clip.Count >= 3)
                        r.Clip = clip.Select(p => new LandscapeSuite.Core.Lay.LayPt(p.X * unit, p.Y * unit)).ToList();
                }
            }
            catch { }

            // ---- what the viewport freezes itself ------------------------------
            try
            {
                foreach (ObjectId fid in vp.GetFrozenLayers())
                {
                    var lf = tr.GetObject(fid, OpenMode.ForRead) as LayerTableRecord;
                    if (lf != null) r.Frozen.Add(lf.Name);
                }
            }
            catch { }

            // ---- what the viewport prints grey ---------------------------------
            // A layer whose viewport override is a grey colour, a strong transparency,
            // or a grey-looking plot style.
            foreach (var lr in layers)
            {
                try
                {
                    if (!lr.HasViewportOverrides(vp.ObjectId)) continue;
                    var vpr = lr.GetViewportOverrides(vp.ObjectId);
                    bool grey = false;
                    try { if (vpr.IsColorOverridden && IsGreyColour(vpr.Color)) grey = true; } catch { }
                    // An alpha below 230 out of 255 counts as strong, meaning the layer is at
                    // least about 10% transparent.
                    try { if (!grey && vpr.IsTransparencyOverridden && vpr.Transparency.IsByAlpha && vpr.Transparency.Alpha < 230) grey = true; } catch { }
                    try { if (!grey && vpr.IsPlotStyleOverridden && LooksGrey(vpr.PlotStyleName)) grey = true; } catch { }
                    if (grey) r.Greyed.Add(lr.Name);
                }
                catch { }
            }

            // ---- the viewport's annotation scale --------------------------------
            try
            {
                var anno = vp.AnnotationScale;
                if (anno != null) { r.AnnoScale = anno.Scale; r.AnnoName = anno.Name ?? ""; }
            }
            catch { r.AnnoScale = 0; }
            return r;
        }

        /// <summary>Whether an ACI index is one of the greys.</summary>
        public static bool IsGreyAci(int aci) { return aci == 8 || aci == 9 || (aci >= 250 && aci <= 254); }

        /// <summary>Whether a colour is a grey, whether it is set by colour number or by
        /// its own red, green and blue.</summary>
        private static bool IsGreyColour(Autodesk.AutoCAD.Colors.Color c)
        {
            if (c == null) return false;
            try
            {
                if (c.IsByAci) return IsGreyAci(c.ColorIndex);
                int r = c.Red, g = c.Green, b = c.Blue;
                // A true colour is grey when its channels differ by less than 8 and red lies
                // strictly between 96 and 250. That leaves out near-black and near-white. For
                // example, (128,130,125) is grey, and (255,255,255) is not.
                return Math.Abs(r - g) < 8 && Math.Abs(g - b) < 8 && r > 96 && r < 250;
            }
            catch { return false; }
        }

        /// <summary>Whether a plot style's name says it screens grey.</summary>
        public static bool LooksGrey(string plotStyle)
        {
            var n = (plotStyle ?? "").ToLowerInvariant();
            return n.Contains("grey") || n.Contains("gray") || n.Contains("screen") || n.Contains("half");
        }

        /// <summary>A curve as a polygon of points. A polyline is sampled along its own
        /// bulges; any other curve is walked along its length in 96 equal steps.</summary>
        private static List<LayPt> Sample(Curve c)
        {
            if (c == null) return null;
            var pts = new List<LayPt>();
            var poly = c as Polyline;
            if (poly != null)
            {
                var verts = new List<LayPt>();
                var bulges = new List<double>();
                for (int i = 0; i < poly.NumberOfVertices; i++)
                {
                    var q = poly.GetPoint2dAt(i);
                    verts.Add(new LayPt(q.X, q.Y));
                    bulges.Add(poly.GetBulgeAt(i));
                }
                return LayShapes.SampleBulges(verts, bulges,
                    Math.Max(1e-6, c.GetDistanceAtParameter(c.EndParam) / 400.0));
            }
            double len = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam);
            // A curve of zero or NaN length gives null, and the caller then keeps the rectangular
            // clip.
            if (!(len > 0)) return null;
            for (int i = 0; i < 96; i++)
            {
                // i stops at 95, so the end point is not sampled again. For a closed curve it
                // would repeat the start point.
                var q = c.GetPointAtDist(len * i / 96.0);
                pts.Add(new LayPt(q.X, q.Y));
            }
            return pts;
        }

        /// <summary>The drawing's own tags, and the spacing settings for plain and area tags.</summary>
        private static void ReadTags(SheetReading r, Document doc, SheetRead s)
        {
            r.HostTags.Clear();
            try
            {
                var spacing = CalloutPlacer.ReadSpacing(doc, false);
                // Failing to read the tags leaves the host tag list empty, because it was cleared
                // above.
                r.HostTags.AddRange(spacing.Tags);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SheetReader — the tags were not read for On Paper", ex); }

            try
            {
                s.TagGapMm = LandscapeSuite.Annotation.AnnoSettings.GapMm(false);
                s.TagCorridorMm = LandscapeSuite.Annotation.AnnoSettings.CorridorMmOf(false);
            }
            catch
            {
                // When the settings cannot be read, a 2 mm gap and no corridor are used. Area tags
                // then follow the plain values.
                s.TagGapMm = 2.0;
                s.TagCorridorMm = 0;
            }
            try
            {
                s.TagGapMmArea = LandscapeSuite.Annotation.AnnoSettings.GapMm(true);
                s.TagCorridorMmArea = LandscapeSuite.Annotation.AnnoSettings.CorridorMmOf(true);
            }
            catch
            {
                s.TagGapMmArea = s.TagGapMm;
                s.TagCorridorMmArea = s.TagCorridorMm;
            }
        }
    }
}
