using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Reads the open drawing's model space and its paper spaces as a CutLook drawing: every entity as a line of facts,
    /// and where each of them is. The drawing is the source of every answer.
    /// </summary>
    public static class CutLookReader
    {
        /// <summary>
        /// A cached reading and the UTC moment it was taken; entries are replaced whole, never
        /// edited in place.
        /// </summary>
        private sealed class Cached { public DateTime At; public CutLook.Drawing D; }
        /// <summary>
        /// Keyed by path without regard to case, so the same file reached through differently cased
        /// paths shares one reading.
        /// </summary>
        private static readonly Dictionary<string, Cached> _cache = new Dictionary<string, Cached>(StringComparer.OrdinalIgnoreCase);
        private const double FreshSeconds = 3;    // repeated gestures reuse one walk

        /// <summary>The drawing open in AutoCAD NOW — what it holds right this minute, unsaved edits included.</summary>
        public static CutLook.Drawing Live(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Document doc = null;
            try { doc = DrawingFactsReader.OpenDocFor(path); } catch { doc = null; }
            if (doc == null) return null;
            lock (_cache)
            {
                Cached hit;
                // Within three seconds of the last walk the same reading is returned, so edits
                // made in that window do not show until it lapses.
                if (_cache.TryGetValue(path, out hit) && (DateTime.UtcNow - hit.At).TotalSeconds < FreshSeconds) return hit.D;
            }
            // Admission: the drawing is walked only when no redo is under way and the document is quiet; otherwise the
            // last reading (if any) stands.
            bool admitted = true;
            // A failure asking about redo leaves the walk admitted, while a failure asking about
            // quiet below refuses it.
            try { if (RedoGuard.Holds()) admitted = false; } catch { }
            try { if (!Quiescence.Quiet(doc)) admitted = false; } catch { admitted = false; }
            if (!admitted)
            {
                // Refused admission returns the last reading regardless of its age, or null when
                // the drawing was never read.
                lock (_cache) { Cached prior; return _cache.TryGetValue(path, out prior) ? prior.D : null; }
            }

            CutLook.Drawing d = null;
            try
            {
                // The read lock is taken before the transaction starts and released after it ends,
                // since the using blocks nest.
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // Any failure inside the walk discards the whole reading rather than keeping a
                    // partial one.
                    d = Walk(doc.Database, tr, path);
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("CutLookReader.Live — " + System.IO.Path.GetFileName(path), ex); d = null; }
            // Only a successful walk is cached, so a failed one leaves the earlier reading in
            // place.
            if (d != null) lock (_cache) { _cache[path] = new Cached { At = DateTime.UtcNow, D = d }; }
            return d;
        }

        /// <summary>Records the drawing as it stands at save against the current project's sheets.</summary>
        public static int RecordAtSave(string path, Database db)
        {
            if (string.IsNullOrEmpty(path) || db == null) return 0;
            try
            {
                var p = Db.GetCurrentProject();
                if (p == null) return 0;
                // This runs on AutoCAD's save event, so the walk is an ordinary read of the open drawing.
                CutLook.Drawing d;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    d = Walk(db, tr, path);
                    tr.Commit();
                }
                // Dropping the entry forces the next Live call to walk again instead of returning
                // a reading from before the save.
                lock (_cache) { _cache.Remove(path); }     // the drawing moved on — its old reading is no longer true
                // The save is stamped to the minute of local time, not UTC.
                return CutLook.RecordAtSave(d, Db.GetSheets(p.Id), Iso.Minute(DateTime.Now));
            }
            catch (System.Exception ex) { Fault.Note("CutLookReader.RecordAtSave — " + System.IO.Path.GetFileName(path), ex); return 0; }
        }

        /// <summary>The drawing as a CutLook drawing. Model space is READ IN FULL; each layout other than Model gives its
        /// own entities and the frames of its viewports.</summary>
        public static CutLook.Drawing Walk(Database db, Transaction tr, string path)
        {
            var d = new CutLook.Drawing { Path = path ?? "" };

            // Drawing units first, from the drawing itself.
            double u = 1;
            // Units that cannot be read, or that come out as zero, negative or NaN, count as one
            // millimetre per unit.
            try { u = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db); }
            catch { u = 1; }
            if (!(u > 0)) u = 1;
            // With 25.4 mm per unit this gives about 0.0394, so model facts are rounded to roughly
            // a millimetre whatever the units.
            double perMm = 1 / u;            // the caller's own figure of "one millimetre" in its own units

            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in modelSpace)
            {
                CutLook.Thing t = ThingOf(tr, id, perMm, false);
                if (t != null) d.Model.Add(t);
            }

            // Paper spaces — every named layout the drawing has.
            DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            RXClass vpClass = RXObject.GetClass(typeof(Viewport));
            foreach (DBDictionaryEntry e in layouts)
            {
                try
                {
                    Layout layout = tr.GetObject(e.Value, OpenMode.ForRead) as Layout;
                    // Model is skipped by name because model space was read above; its layout must
                    // not be read twice.
                    if (layout == null || string.Equals(layout.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                    BlockTableRecord btr = tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null) continue;
                    // The layout's own paper viewport is found once per layout and excluded from
                    // the frames below.
                    ObjectId layVp = PaperViewport.ListedFirst(layout);

                    var written = new List<CutLook.Thing>();
                    // Every viewport other than the layout's own, with its frame in WCS; a frame that cannot be
                    // computed is dropped.
                    var frames = new List<ViewFrame>();
                    foreach (ObjectId id in btr)
                    {
                        // The class test is made on the id, so only viewports are opened here;
                        // everything else is opened once, in ThingOf.
                        if (id.ObjectClass.IsDerivedFrom(vpClass))
                        {
                            Viewport vp = tr.GetObject(id, OpenMode.ForRead) as Viewport;
                            if (vp == null || PaperViewport.Is(vp, layVp)) continue;
                            try
                            {
                                ViewFrame vf = XrefPaths.FrameOf(vp.ViewCenter.X, vp.ViewCenter.Y, vp.ViewTarget.X, vp.ViewTarget.Y,
                                    vp.ViewDirection.X, vp.ViewDirection.Y, vp.ViewDirection.Z, vp.TwistAngle, vp.Width, vp.Height,
                                    vp.CustomScale);
                                // The frame is tagged with its layout so frames from different
                                // sheets stay apart.
                                if (vf != null) { vf.Layout = layout.LayoutName; frames.Add(vf); }
                            }
                            catch { }
                        }
                        // Viewports also pass through here, so each one is both a frame and a
                        // written thing on its sheet.
                        CutLook.Thing t = ThingOf(tr, id, 0.5, true);       // a paper sheet is a few hundred mm wide — its own step
                        if (t != null) written.Add(t);
                    }
                    // Layouts are keyed by name, so a later layout with the same name overwrites
                    // the earlier one.
                    d.Paper[layout.LayoutName] = written;
                    d.Frames[layout.LayoutName] = frames;
                }
                catch { /* a layout that will not open is one sheet's gap */ }
            }
            return d;
        }

        private static string N(double v, double step) { return CutLook.Round(v, step); }

        /// <summary>An angle in radians, as degrees rounded to a tenth.</summary>
        private static string Deg(double rad) { return CutLook.Round(rad * 180 / Math.PI, 0.1); }

        /// <summary>One object, as a line of facts — or null for something that cannot be read or placed. The class, the
        /// place, the colour, the linetype, and the few properties that say what a thing IS.</summary>
        private static CutLook.Thing ThingOf(Transaction tr, ObjectId id, double step, bool paper)
        {
            Entity e;
            try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { return null; }
            if (e == null) return null;

            try
            {
                // A title block carrying the suite's own xdata tag on a sheet never enters the reading.
                if (paper) { try { using (ResultBuffer xd = e.GetXDataForApplication("LS_TB")) { if (xd != null) return null; } } catch { } }

                // Nor does the suite's own title block reference.
                if (paper)
                {
                    BlockReference tb = e as BlockReference;
                    if (tb != null && LandscapeSuite.Core.TitleBlocks.TbDwg.IsSuite(tb, tr)) return null;
                }

                double x0, y0, x1, y1;
                if (!Box(e, out x0, out y0, out x1, out y1)) return null;   // no extents and no known shape: it cannot be placed

                string kind = "thing";
                var parts = new List<string> { e.GetRXClass().Name, e.Layer ?? "", ColourOf(e), LinetypeOf(e) };
                // Text height is rounded at a tenth of the step, finer than position, because
                // height is small beside extents.
                if (e is DBText t) { kind = "note"; parts.Add(t.TextString ?? ""); parts.Add(N(t.Height, step / 10)); parts.Add(Deg(t.Rotation)); }
                else if (e is MText m) { kind = "note"; parts.Add(m.Contents ?? ""); parts.Add(N(m.TextHeight, step / 10)); parts.Add(Deg(m.Rotation)); }
                else if (e is AttributeDefinition ad) { kind = "note"; parts.Add(ad.Tag ?? ""); parts.Add(ad.TextString ?? ""); }
                else if (e is Hatch h) { kind = "hatch"; parts.Add(h.PatternName ?? ""); parts.Add(N(h.PatternScale, 0.0001)); parts.Add(Deg(h.PatternAngle)); try { parts.Add(h.NumberOfLoops.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { } }
                else if (e is Dimension dim) { kind = "dimension"; parts.Add(dim.DimensionText ?? ""); parts.Add(dim.DimensionStyleName ?? ""); }
                else if (e is Table tbl) { kind = "table"; parts.Add(tbl.Rows.Count + "x" + tbl.Columns.Count);
                        // r counts cells across every row and stops at 400, so a large table
                        // contributes at most its first 400 cells, read row by row.
                        for (int r = 0, k = 0; k < tbl.Rows.Count && r < 400; k++) for (int c2 = 0; c2 < tbl.Columns.Count && r < 400; c2++, r++) { try { parts.Add(tbl.Cells[k, c2].TextString ?? ""); } catch { } } }
                else if (e is MLeader || e is Leader) kind = "leader";
                else if (e is Viewport vp2) { kind = "viewport"; parts.Add(N(vp2.CustomScale, 0.000000001)); parts.Add(Deg(vp2.TwistAngle)); parts.Add(N(vp2.ViewCenter.X, step)); parts.Add(N(vp2.ViewCenter.Y, step)); parts.Add(N(vp2.ViewTarget.X, step)); parts.Add(N(vp2.ViewTarget.Y, step)); parts.Add(vp2.On ? "on" : "off"); parts.Add(vp2.Locked ? "locked" : ""); }
                else if (e is RasterImage) kind = "image";
                else if (e is BlockReference br) { kind = "block"; string bname = br.Name ?? ""; try { if (br.IsDynamicBlock) { BlockTableRecord rec = tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord; if (rec != null) bname = rec.Name; } } catch { } parts.Add(bname); parts.Add(Deg(br.Rotation)); try { parts.Add(N(br.ScaleFactors.X, 0.0001) + "," + N(br.ScaleFactors.Y, 0.0001)); } catch { } try { foreach (ObjectId ar in br.AttributeCollection) { AttributeReference a = tr.GetObject(ar, OpenMode.ForRead) as AttributeReference; if (a != null) parts.Add(a.Tag + "=" + a.TextString); } } catch { } }
                else if (e is Curve)
                {
                    kind = "line";
                    var c = (Curve)e;
                    // Arc length from start to end parameter; a curve that cannot report it is
                    // described without a length.
                    try { parts.Add(N(c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam), step)); } catch { }
                    Polyline pl = e as Polyline; if (pl != null) parts.Add(pl.NumberOfVertices.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                // The handle identifies the thing between readings; P and B are the rounded place
                // and the signature of its facts, and they change when it moves or is edited.
                return new CutLook.Thing { H = e.Handle.ToString(), K = kind, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, P = CutLook.Place(x0, y0, x1, y1, step), B = CutLook.Sig(parts.ToArray()) };
            }
            catch { return null; }
        }

        /// <summary>The entity's plan box: its extents, or for a dimension its text position, or for a table its
        /// position, width and height.</summary>
        private static bool Box(Entity e, out double x0, out double y0, out double x1, out double y1)
        {
            // Outputs are zeroed so every path, false included, leaves them assigned.
            x0 = y0 = x1 = y1 = 0;
            Extents3d ext;
            if (SafeExtents.TryGet(e, out ext))
            {
                x0 = ext.MinPoint.X; y0 = ext.MinPoint.Y;
                x1 = ext.MaxPoint.X; y1 = ext.MaxPoint.Y;
                return true;
            }
            try
            {
                Dimension dim = e as Dimension;
                if (dim != null)
                {
                    // A dimension with no extents is placed as a zero-size box at its text
                    // position.
                    x0 = x1 = dim.TextPosition.X;
                    y0 = y1 = dim.TextPosition.Y;
                    return true;
                }
                Table tbl = e as Table;
                if (tbl != null)
                {
                    x0 = tbl.Position.X;
                    // A table's position is its top-left corner, so the box extends right by its
                    // width and down by its height.
                    y1 = tbl.Position.Y;
                    x1 = x0 + tbl.Width;
                    y0 = y1 - tbl.Height;
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static string ColourOf(Entity e)
        {
            try
            {
                if (e.Color.IsByLayer) return "BL";
                if (e.Color.IsByBlock) return "BB";
                // A true colour or ACI colour is written as its ARGB value in lower-case hex.
                int argb = e.Color.ColorValue.ToArgb();
                return argb.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        private static string LinetypeOf(Entity e)
        {
            try { return e.Linetype ?? ""; } catch { return ""; }
        }
    }
}
