/*
 * Redraws the light glows in layout spaces. Redraw first erases every hatch tagged with App, then
 * takes this drawing's code blocks, reads each one's fitting beam, throw and variant colour
 * temperature, and puts a gradient hatch under each flat reference that stands straight in a
 * layout. Each glow's XData holds the handle of the reference it lights, and EraseAll later finds
 * glows by that XData alone. The tallies go back in a PresLightReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lighting;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Presentation
{
    // What a lit presentation says — the hatch glow under each placed fitting.
    //
    // The fitting's light (BeamDeg / ThrowMm) and its colour (the variant's CCT)
    // are catalogue. This class only puts a glow under each code block that stands
    // in a layout space, sized to that fitting's own beam and throw converted to
    // this drawing's units — so a drawing in metres gets a glow in metres, and one
    // in inches does not.
    public sealed class PresLightReport
    {
        /// <summary>
        /// Lights counts glows drawn. Codes counts code blocks with at least one glow. Skipped
        /// counts references not standing straight in a layout or not lying flat.
        /// </summary>
        public int Lights, Codes, Skipped;
        public string Line()
        {
            // Empty when nothing glows, even if references were skipped; Lights 3, Codes 1,
            // Skipped 2 gives "3 lights glow (1 code) · 2 inside other blocks left plain".
            if (Lights == 0) return "";
            return Lights + (Lights == 1 ? " light glows" : " lights glow")
                   + " (" + Codes + (Codes == 1 ? " code" : " codes") + ")"
                   + (Skipped > 0 ? " · " + Skipped + " inside other blocks left plain" : "");
        }
    }

    public static class PresLightDraw
    {
        public const string App = "LS_PRES_LT";

        /// <summary>
        /// The marker's text after this prefix is the variant id Redraw looks up.
        /// </summary>
        private const string CodePrefix = "code:";

        // This drawing's own code blocks — never an outer one, never a layout.
        private static IEnumerable<KeyValuePair<ObjectId, LandscapeSuite.Core.PlacementDefs.Mark>> CodeBlocks(
            Transaction tr, BlockTable bt)
        {
            foreach (ObjectId id in bt)
            {
                BlockTableRecord b;
                try { b = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord; } catch { continue; }
                // Layouts, external references and their dependent blocks are left out, so only
                // definitions held in this drawing are read; a record that cannot be opened is
                // passed over.
                if (b == null || b.IsErased || b.IsLayout || b.IsFromExternalReference || b.IsDependent) continue;
                LandscapeSuite.Core.PlacementDefs.Mark m;
                try { m = LandscapeSuite.Core.PlacementDefs.Mark.Parse(b.Comments); } catch { m = null; }
                // The prefix match is case-sensitive, and a null Look counts as empty.
                if (m == null || !(m.Look ?? "").StartsWith(CodePrefix, StringComparison.Ordinal)) continue;
                yield return new KeyValuePair<ObjectId, LandscapeSuite.Core.PlacementDefs.Mark>(id, m);
            }
        }

        // How many placed code blocks there are — every reference of every code
        // block, wherever it stands.
        public static int Count(Database db, Transaction tr)
        {
            int n = 0;
            try
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (var kv in CodeBlocks(tr, bt))
                    try { n += ((BlockTableRecord)tr.GetObject(kv.Key, OpenMode.ForRead)).GetBlockReferenceIds(true, false).Count; }
                    catch { }
            }
            catch (Exception ex) { Fault.Note("PresLightDraw.Count — the lights were not counted", ex); }
            return n;
        }

        public static PresLightReport Redraw(Database db, Transaction tr)
        {
            var rep = new PresLightReport();
            // Erasing comes before any new glow is drawn, so the new hatches are not taken out and
            // a moved or removed fitting leaves no old glow.
            EraseAll(db, tr);
            double mmPerU = 1.0;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1.0; }
            // Zero, negative or NaN units fall back to one mm per unit.
            if (!(mmPerU > 0)) mmPerU = 1.0;

            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ObjectId glowLayer = ObjectId.Null;
            // The code blocks are gathered into a list before the loop writes anything to the
            // database.
            foreach (var kv in new List<KeyValuePair<ObjectId, LandscapeSuite.Core.PlacementDefs.Mark>>(CodeBlocks(tr, bt)))
            {
                try
                {
                    var m = kv.Value;
                    // For example "code:V2" gives the variant id "V2".
                    string vid = m.Look.Substring(CodePrefix.Length);
                    LightFitting f = LightInkDefs.FittingOf(m.Item, vid);
                    // A NaN beam or throw fails these tests as well and is skipped.
                    if (!(f.BeamDeg > 0) || !(f.ThrowMm > 0)) continue; // no beam at all
                    string cct = null;
                    try
                    {
                        var v = Db.GetLightVariants(m.Item) ?? new List<LightVariant>();
                        // The variant id is matched without regard to case; no match or a failed
                        // lookup leaves cct null for GlowRgb.
                        var lv = v.FirstOrDefault(x => string.Equals(x.Id, vid, StringComparison.OrdinalIgnoreCase));
                        cct = lv == null ? null : lv.Cct;
                    }
                    catch { cct = null; }

                    int[] rgb = LightInk.GlowRgb(cct);
                    // The throw is put in drawing units; 3000 mm in a drawing with 1000 mm per
                    // unit gives 3.
                    InkPrim shape = LightInk.BeamPrim(f.BeamDeg, f.ThrowMm / mmPerU);

                    var br0 = tr.GetObject(kv.Key, OpenMode.ForRead) as BlockTableRecord;
                    int n = 0;
                    foreach (ObjectId rid in br0.GetBlockReferenceIds(true, false))
                    {
                        var br = tr.GetObject(rid, OpenMode.ForRead) as BlockReference;
                        if (br == null || br.IsErased) continue;
                        var outer = tr.GetObject(br.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                        if (outer == null || !outer.IsLayout) { rep.Skipped++; continue; }
                        // The glow is built from the X and Y of transformed points, so a reference
                        // tilted out of plan is skipped.
                        if (!br.Normal.IsParallelTo(Vector3d.ZAxis)) { rep.Skipped++; continue; }
                        // The layer is made only when the first glow is about to be drawn, so a
                        // drawing with nothing to light gets no glow layer.
                        if (glowLayer.IsNull) glowLayer = GlowLayer(db, tr);
                        if (Glow(db, tr, outer, br, shape, rgb, glowLayer)) { n++; rep.Lights++; }
                    }
                    if (n > 0) rep.Codes++;
                }
                catch (Exception ex) { Fault.Note("PresLightDraw — a code's glow was not drawn", ex); }
            }
            return rep;
        }

        // The glows' own layer — thawed, on, and part see-through.
        private static ObjectId GlowLayer(Database db, Transaction tr)
        {
            ObjectId id = LayerState.Ensure(db, tr, "LS-PRES-LITE-GLOW", 0);
            try
            {
                var ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                if (ltr.IsFrozen) ltr.IsFrozen = false;
                ltr.IsOff = false;
                // The alpha is 255 × 0.45 = 114.75, rounded to 115.
                ltr.Transparency = new Transparency((byte)Math.Round(255 * 0.45));
            }
            catch (Exception ex) { Fault.Note("PresLightDraw — the glow layer was not set", ex); }
            return id;
        }

        private static bool Glow(Database db, Transaction tr, BlockTableRecord space,
                                 BlockReference br, InkPrim shape, int[] rgb, ObjectId layer)
        {
            Matrix3d m = br.BlockTransform;
            var pts = new Point2dCollection();
            var bulges = new DoubleCollection();
            // A circle is two points at −R and +R on the block's X axis, carried through the block
            // transform; a bulge of 1 on each makes two half-circles.
            if (shape.Kind == InkKind.Circle)
            {
                Point3d a = new Point3d(-shape.R, 0, 0).TransformBy(m);
                Point3d c = new Point3d(shape.R, 0, 0).TransformBy(m);
                pts.Add(new Point2d(a.X, a.Y)); bulges.Add(1);
                pts.Add(new Point2d(c.X, c.Y)); bulges.Add(1);
            }
            else
            {
                // Pts holds flat x, y pairs, and a trailing odd value is ignored.
                for (int i = 0; i + 1 < shape.Pts.Length; i += 2)
                {
                    Point3d q = new Point3d(shape.Pts[i], shape.Pts[i + 1], 0).TransformBy(m);
                    pts.Add(new Point2d(q.X, q.Y)); bulges.Add(0);
                }
            }
            // With fewer than two points nothing is drawn, and the false return keeps the glow out
            // of the tallies.
            if (pts.Count < 2) return false;
            // The loop is closed by repeating the first point.
            pts.Add(pts[0]); bulges.Add(0);

            var h = new Hatch();
            h.SetDatabaseDefaults(db);
            h.LayerId = layer;
            // The space is opened for read at first and is upgraded once, before anything is
            // appended to it.
            if (!space.IsWriteEnabled) space.UpgradeOpen();
            space.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            // The hatch is in the database before its gradient is set.
            h.HatchObjectType = HatchObjectType.GradientObject;
            // A spherical fade from the light's own colour out to white.
            h.SetGradient(GradientPatternType.PreDefinedGradient, "SPHERICAL");
            var gc = new GradientColor[] {
                new GradientColor(Color.FromRgb((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]), 0f),
                new GradientColor(Color.FromRgb(0xFF, 0xFF, 0xFF), 1f) };
            h.SetGradientColors(gc);
            h.GradientOneColorMode = false;
            h.AppendLoop(HatchLoopTypes.Outermost | HatchLoopTypes.Polyline, pts, bulges);
            h.EvaluateHatch(true);

            // The application name is registered before the XData that names it is written.
            LightInkDefs.EnsureApp(db, tr, App);
            // The glow carries the handle of the fitting it lights.
            h.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, br.Handle.ToString()));
            // Under the fitting, not over it.
            try { ((DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite))
                     .MoveToBottom(new ObjectIdCollection { h.ObjectId }); }
            catch (Exception ex) { Fault.Note("PresLightDraw — a glow was not sent under its fitting", ex); }
            // True even when the draw-order move failed, since the hatch already exists.
            return true;
        }

        public static int EraseAll(Database db, Transaction tr)
        {
            int n = 0;
            try
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId bid in bt)
                {
                    var b = tr.GetObject(bid, OpenMode.ForRead) as BlockTableRecord;
                    // Only layout spaces are scanned, which is where Glow draws.
                    if (b == null || !b.IsLayout) continue;
                    var stale = new List<ObjectId>();
                    foreach (ObjectId oid in b)
                    {
                        var h = tr.GetObject(oid, OpenMode.ForRead) as Hatch;
                        if (h == null || h.IsErased) continue;
                        try { if (h.GetXDataForApplication(App) != null) stale.Add(oid); } catch { }
                    }
                    // Ids are gathered first and erased afterwards, so the space is not changed
                    // while it is being enumerated.
                    foreach (ObjectId oid in stale)
                    {
                        ((Entity)tr.GetObject(oid, OpenMode.ForWrite)).Erase();
                        n++;
                    }
                }
            }
            catch (Exception ex) { Fault.Note("PresLightDraw.EraseAll — the glows were not all taken out", ex); }
            // An exception stops the scan partway, and the count covers only the hatches erased
            // before it.
            return n;
        }
    }
}
