/*
 * Keeps the ink of lighting blocks and light strips in an AutoCAD drawing in step with the
 * drawing's plot scale. FittingOf gathers a variant's mark size, body and beam cone from the
 * database. Rebuild erases the tagged strokes and beam-layer entities in a block definition,
 * rescales what is left from the factor stamped in the block's XData to the new one, appends fresh
 * primitives and writes a new stamp plus the cone and geometry mark kept in the block's Comments.
 * Read makes one pass that lists out-of-step code blocks and strips, and Redraw rebuilds them
 * inside a single document transaction; BakeCone, RebuildNow, AfterRedefine and RedrawShelf are
 * narrower ways into Rebuild. ApplyStrip resets a strip's width and end ticks, and ties each tick
 * to its strip by handle under TickApp, with EnsureApp registering an app name before any XData
 * for it is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lighting;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Everything a lighting code draws itself with in the drawing: the marker strokes inside a
    /// code's block, the beam cone on its beam layer, and the width and end ticks of a light strip.
    /// Every stroke written here is tagged with XData so it can be found, erased and rebuilt.
    /// </summary>
    internal static class LightInkDefs
    {
        /// <summary>XData app for the ticks across a strip's ends, kept apart from the marker's own
        /// app so the ticks of a strip are found by the strip's handle.</summary>
        internal const string TickApp = "LS_LITETICK";

        /// <summary>The mark size of a shelf: its own setting when one is stored, else what its name
        /// says.</summary>
        internal static double MarkMmOf(string categoryId, string categoryName)
        {
            // The stored setting is tried first; a missing, zero or negative value read from it,
            // or any throw while reading it, falls through to the size implied by the shelf's
            // name.
            try
            {
                double mm = LightInk.ReadMm(LandscapeSuite.Data.Db.GetSetting(LightInk.MarkKey(categoryId)));
                if (mm > 0d) return mm;
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note(
                    "LightInkDefs.MarkMmOf — the shelf's mark size was not read; its words decide", ex);
            }
            return LightInk.ShelfMarkMm(categoryName);
        }

        /// <summary>
        /// Gives "" for a null or empty id, an unknown category, a null name, or any throw, so
        /// callers never receive null.
        /// </summary>
        private static string CategoryNameOf(string categoryId)
        {
            try
            {
                if (string.IsNullOrEmpty(categoryId)) return "";
                // A null list from the database is treated as empty, and null entries are skipped
                // before the ids are compared.
                var category = (LandscapeSuite.Data.Db.GetCategoriesFlat()
                        ?? new List<LandscapeSuite.Data.Category>())
                    .FirstOrDefault(x => x != null && x.Id == categoryId);
                return category != null ? (category.Name ?? "") : "";
            }
            catch { return ""; }
        }

        /// <summary>The fitting of one variant: its shelf's mark size, its body and its beam cone.</summary>
        internal static LightFitting FittingOf(string itemId, string variantId)
        {
            // The fitting is built step by step, so a throw part-way keeps whatever was already
            // filled in and is noted; the caller always gets an object back, never null.
            var fitting = new LightFitting();
            try
            {
                var blk = LandscapeSuite.Data.Db.BlockJobFirst(itemId);
                // With no block job the category id is null, CategoryNameOf gives "", and MarkMmOf
                // then falls back on the size for an empty name.
                string categoryId = blk == null ? null : blk.CategoryId;
                fitting.MarkMm = MarkMmOf(categoryId, CategoryNameOf(categoryId));
                // Variant ids are matched case-insensitively and the first match wins; with no
                // match the body sizes keep their defaults.
                var variant = (LandscapeSuite.Data.Db.GetLightVariants(itemId)
                        ?? new List<LandscapeSuite.Data.LightVariant>())
                    .FirstOrDefault(v => string.Equals(v.Id, variantId, StringComparison.OrdinalIgnoreCase));
                if (variant != null)
                {
                    // A missing width or depth is stored as 0.
                    fitting.BodyWmm = variant.WidthMm.HasValue ? variant.WidthMm.Value : 0d;
                    fitting.BodyDmm = variant.DepthMm.HasValue ? variant.DepthMm.Value : 0d;
                }
                // The cone array is read as [angle in degrees, throw in mm]; a null result leaves
                // the fitting with no beam values set.
                double[] cone = LandscapeSuite.Drawing.Types.SizeFollow.ConeOf(itemId, variantId);
                if (cone != null)
                {
                    fitting.BeamDeg = cone[0];
                    fitting.ThrowMm = cone[1];
                }
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("LightInkDefs.FittingOf — " + variantId, ex);
            }
            return fitting;
        }

        /// <summary>
        /// AutoCAD accepts XData only for registered application names, so this runs before any
        /// XData for that app is written; the table is opened for read and upgraded only when a
        /// record must be added.
        /// </summary>
        internal static void EnsureApp(Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr, string app)
        {
            var reg = (Autodesk.AutoCAD.DatabaseServices.RegAppTable)tr.GetObject(
                db.RegAppTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            if (reg.Has(app)) return;
            reg.UpgradeOpen();
            var rec = new Autodesk.AutoCAD.DatabaseServices.RegAppTableRecord { Name = app };
            reg.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>
        /// Returns the first ASCII string in the object's XData for the app, and null when there is
        /// no XData, no string in it, or any throw.
        /// </summary>
        private static string Word(Autodesk.AutoCAD.DatabaseServices.DBObject o, string app)
        {
            try
            {
                Autodesk.AutoCAD.DatabaseServices.ResultBuffer rb = o.GetXDataForApplication(app);
                if (rb == null) return null;
                foreach (Autodesk.AutoCAD.DatabaseServices.TypedValue tv in rb)
                    if (tv.TypeCode == (int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataAsciiString)
                        return tv.Value as string;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Replaces the object's XData group for this app with a single string; a null word is
        /// stored as "".
        /// </summary>
        private static void SetWord(Autodesk.AutoCAD.DatabaseServices.DBObject o, string app, string word)
        {
            o.XData = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(
                    (int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataRegAppName, app),
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(
                    (int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataAsciiString, word ?? ""));
        }

        internal static LightStamp StampOf(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord b)
        {
            return b == null ? null : LightStamp.Parse(Word(b, "LS_LITEINK"));
        }

        /// <summary>Something this place wrote, as opposed to the geometry that merely happens to be in the
        /// block — and that it must never touch.</summary>
        private static bool IsOurStroke(Autodesk.AutoCAD.DatabaseServices.Entity e)
        {
            // Any string under LS_LITEINK counts, including marker part names and the "strip|"
            // stamp that ApplyStrip writes.
            return Word(e, "LS_LITEINK") != null;
        }

        /// <summary>
        /// Erases every stroke of the light's marker and beam, rescales the fitting's own geometry to
        /// the factor it now wears, and writes the marker set for that factor.
        /// </summary>
        internal static void Rebuild(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId btrId, LightFitting f, double den,
            double mmPerUnit, Autodesk.AutoCAD.DatabaseServices.ObjectId beamLayerId)
        {
            // The definition is opened for write because strokes are erased and added and its
            // XData and Comments are rewritten.
            var btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                btrId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            var db = btr.Database;
            string geo = null, geoV1 = null;
            // Both geometry signatures are taken before anything is erased or scaled, so the mark
            // update further down can compare the block before and after; a throw leaves a
            // signature null.
            try { geo = PlacementDefinitions.GeoSignature(tr, btr); } catch { geo = null; }
            try { geoV1 = PlacementDefinitions.GeoSignatureV1(tr, btr); } catch { geoV1 = null; }

            EnsureApp(db, tr, "LS_LITEINK");
            LightStamp prev = StampOf(btr);
            // prevF is the factor the geometry already wears; with no stamp, or a zero or negative
            // factor, the geometry is taken to be at master size.
            double prevF = (prev != null && prev.Factor > 0) ? prev.Factor : 1d;
            // The negated comparisons also catch NaN, so any unusable denominator or unit size
            // becomes 1.
            if (!(den > 0)) den = 1d;
            if (!(mmPerUnit > 0)) mmPerUnit = 1d;

            var mine = new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.Entity>();
            double extent = 0d;
            bool any = false;
            Autodesk.AutoCAD.DatabaseServices.Extents3d ext =
                new Autodesk.AutoCAD.DatabaseServices.Extents3d();
            // Splits the block: strokes written here and anything on a beam layer are erased, and
            // all other live entities are the fitting's own geometry, kept in mine.
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in btr)
            {
                var e = tr.GetObject(id,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                        as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (e == null || e.IsErased) continue;
                if (IsOurStroke(e) || LandscapeSuite.Core.BeamLayers.IsBeamLayer(e.Layer))
                {
                    e.UpgradeOpen();
                    e.Erase();
                    continue;
                }
                mine.Add(e);
            }

            // The factor is about the FITTING. Attribute definitions are excluded — their "height" is
            // text height, not body.
            foreach (var e in mine)
            {
                if (e is Autodesk.AutoCAD.DatabaseServices.AttributeDefinition) continue;
                Autodesk.AutoCAD.DatabaseServices.Extents3d x;
                // Entities whose extents cannot be read are left out of the size measure but are
                // still scaled below.
                if (!LandscapeSuite.Core.SafeExtents.TryGet(e, out x)) continue;
                if (!any) { ext = x; any = true; }
                else ext.AddExtents(x);
            }
            // Dividing by prevF gives the master size: geometry at factor 2 spanning 400 by 300
            // gives an extent of 200. With nothing measured, the extent stays 0.
            if (any) extent = Math.Max(ext.MaxPoint.X - ext.MinPoint.X,
                ext.MaxPoint.Y - ext.MinPoint.Y) / prevF;

            // markScale is relative to the current size: prevF 2 and a new factor of 3 scale by
            // 1.5, so the geometry ends at three times master.
            double markFactor = LightInk.MarkFactor(f.MarkMm, den, mmPerUnit, LightInk.MasterScale(extent));
            double markScale = markFactor / prevF;
            bool ring = false;
            foreach (var e in mine)
            {
                e.UpgradeOpen();
                // Scaling is about the block's origin and is skipped when the ratio is within 1e-9
                // of 1, leaving the geometry untouched.
                if (Math.Abs(markScale - 1d) > 1e-9)
                    e.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Scaling(markScale,
                        Autodesk.AutoCAD.Geometry.Point3d.Origin));
                // After scaling, a circle counts as a ring mark when its diameter is at least 80%
                // of the scaled extent and its centre lies within 10% of it from the origin; with
                // extent 200 and factor 1 that means radius 80 or more and centre within 20 of the
                // origin.
                var c = e as Autodesk.AutoCAD.DatabaseServices.Circle;
                if (c != null && extent > 0 &&
                    c.Radius * 2 >= 0.8 * extent * markFactor &&
                    c.Center.GetAsVector().Length <= 0.1 * extent * markFactor)
                    ring = true;
            }
            // The ring flag is set before LightInk.Of so the chosen look can take it into account.
            f.RingMark = ring;
            LightPlan look = LightInk.Of(f, den);
            // Fitting geometry shows or hides according to the chosen look; attribute definitions
            // keep their own visibility.
            foreach (var e in mine)
            {
                if (e is Autodesk.AutoCAD.DatabaseServices.AttributeDefinition) continue;
                e.Visible = look.MarkShown;
            }

            // Beam primitives are dropped when no beam layer is given, and every primitive is
            // scaled by the ink factor for this denominator and unit size before it becomes an
            // entity.
            var prims = LightInk.Prims(look, f.BeamDeg);
            foreach (var p in prims)
            {
                if (p.Part == InkPart.Beam && beamLayerId.IsNull) continue;
                var e = ToEntity(p.Scaled(LandscapeSuite.Core.Ink.FactorFor(den, mmPerUnit)));
                if (e == null) continue;
                // Beam parts go on the beam layer; the rest go on layer 0 with colour index 0
                // (ByBlock), so they show in each reference's colour.
                if (p.Part == InkPart.Beam) e.LayerId = beamLayerId;
                else { e.Layer = "0"; e.ColorIndex = 0; }
                btr.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                // The part tag is written after the entity is added to the block, and it is what
                // IsOurStroke finds when the next rebuild erases these strokes.
                SetWord(e, "LS_LITEINK", p.Part.ToString().ToLowerInvariant());
            }

            // The stamp records every input the size depended on so LightScale.StaleWhy can later
            // tell whether the block is out of step; Sets is the rounded denominator, so 199.6 is
            // written as "200".
            var now = new LightStamp
            {
                Den = den, MmPerUnit = mmPerUnit, MarkMm = f.MarkMm,
                BodyW = f.BodyWmm, BodyD = f.BodyDmm, Factor = markFactor,
                Level = look.Level,
                Sets = Math.Round(den).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            };
            SetWord(btr, "LS_LITEINK", now.Format());
            // Cached extents and the placement ghost for this block no longer match its geometry,
            // so both are dropped.
            LandscapeSuite.Core.SafeExtents.Forget(btrId);
            BlockPlacer.ForgetGhost(btrId);

            try
            {
                // The Comments mark is updated only when it parses; a block without one keeps its
                // Comments as they are.
                var mk = LandscapeSuite.Core.PlacementDefs.Mark.Parse(btr.Comments);
                if (mk != null)
                {
                    // The cone stamp is written only with beam geometry (0 where there is none), so a
                    // redraw without a beam clears a stale one.
                    bool tethered = !beamLayerId.IsNull && f.BeamDeg > 0 && f.ThrowMm > 0;
                    string stamp = LandscapeSuite.Core.Types.TypeFollow.ConeStamp(
                        tethered ? f.BeamDeg : 0d, tethered ? f.ThrowMm : 0d);
                    string geoNow = null;
                    try { geoNow = PlacementDefinitions.GeoSignature(tr, btr); } catch { geoNow = null; }
                    // ConeRebaked is given the signature from before and after the rebuild along
                    // with the new cone stamp.
                    LandscapeSuite.Core.PlacementDefs.Mark now2 =
                        LandscapeSuite.Core.PlacementDefs.ConeRebaked(mk, stamp, geo, geoNow);
                    // A mark whose Geo is in the older form and equals the V1 signature taken
                    // before the rebuild is moved to the current signature so it keeps matching;
                    // when ConeRebaked gave nothing, a copy of the mark carries the change.
                    if (!LandscapeSuite.Core.PlacementDefs.IsV2(mk.Geo)
                        && !string.IsNullOrEmpty(mk.Geo) && !string.IsNullOrEmpty(geoNow)
                        && string.Equals(mk.Geo, geoV1, StringComparison.OrdinalIgnoreCase))
                    {
                        if (now2 == null) now2 = mk.Copy();
                        now2.Geo = geoNow;
                    }
                    // Comments are rewritten only when there is a changed mark to write.
                    if (now2 != null) btr.Comments = now2.Format();
                }
            }
            catch (Exception ex)
            {
                // A failure here is only noted, and the geometry already rebuilt stays in place.
                LandscapeSuite.Core.Fault.Note(
                    "LightInkDefs.Rebuild — the marker's stamps were not written", ex);
            }

            // Marking the instances graphics-dirty makes them follow the new size.
            foreach (var refId in PlacementDefinitions.RefsWearing(tr, db, btrId))
            {
                // Each reference is flagged on its own, so one that cannot be opened does not stop
                // the rest.
                try
                {
                    var br = tr.GetObject(refId,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite)
                            as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    if (br != null) br.RecordGraphicsModified(true);
                }
                catch { }
            }
        }

        /// <summary>
        /// One ink primitive as a drawing entity. A circle is exactly a circle, so the rings close
        /// instead of being resampled into chords.
        /// </summary>
        internal static Autodesk.AutoCAD.DatabaseServices.Entity ToEntity(InkPrim p)
        {
            // Every primitive becomes an entity in the block's XY plane at z = 0.
            switch (p.Kind)
            {
                case InkKind.Line:
                    // A line reads its points as x0, y0, x1, y1.
                    return new Autodesk.AutoCAD.DatabaseServices.Line(
                        new Autodesk.AutoCAD.Geometry.Point3d(p.Pts[0], p.Pts[1], 0),
                        new Autodesk.AutoCAD.Geometry.Point3d(p.Pts[2], p.Pts[3], 0));

                case InkKind.Circle:
                    // A zero, negative or NaN radius gives null, which Rebuild skips.
                    return !(p.R > 0) ? null : new Autodesk.AutoCAD.DatabaseServices.Circle(
                        new Autodesk.AutoCAD.Geometry.Point3d(p.Cx, p.Cy, 0),
                        Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, p.R);

                case InkKind.Arc:
                    // A0 and A1 go to AutoCAD as the arc's start and end angles, which it takes in
                    // radians.
                    return !(p.R > 0) ? null : new Autodesk.AutoCAD.DatabaseServices.Arc(
                        new Autodesk.AutoCAD.Geometry.Point3d(p.Cx, p.Cy, 0),
                        p.R, p.A0, p.A1);

                case InkKind.Dot:
                    // A filled dot: a short closed polyline with full-bulge, constant-width segments.
                    if (!(p.R > 0)) return null;
                    var dot = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                    // Two vertices R apart, each with bulge 1 (a half circle), trace a circle of
                    // radius R/2; with width R the band fills inward to the centre and outward to
                    // R, so the result is a solid disc of radius R. For centre (0,0) and R 2 the
                    // vertices sit at (-1,0) and (1,0).
                    dot.AddVertexAt(0, new Autodesk.AutoCAD.Geometry.Point2d(p.Cx - p.R / 2, p.Cy),
                        1, p.R, p.R);
                    dot.AddVertexAt(1, new Autodesk.AutoCAD.Geometry.Point2d(p.Cx + p.R / 2, p.Cy),
                        1, p.R, p.R);
                    dot.Closed = true;
                    return dot;

                default:
                    // Any other kind is a polyline read as x,y pairs; fewer than two points gives
                    // null, and an odd trailing value is ignored.
                    if (p.Pts.Length < 4) return null;
                    var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                    for (int i = 0; i + 1 < p.Pts.Length; i += 2)
                        pl.AddVertexAt(i / 2,
                            new Autodesk.AutoCAD.Geometry.Point2d(p.Pts[i], p.Pts[i + 1]), 0, 0, 0);
                    pl.Closed = p.Closed;
                    return pl;
            }
        }

        /// <summary>
        /// Redraws a code's block with the given beam cone, keeping the scale and fitting its stamp
        /// already carries. No cone (angle or throw of 0) draws no beam.
        /// </summary>
        internal static void BakeCone(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId btrId,
            Autodesk.AutoCAD.DatabaseServices.ObjectId beamLayerId,
            double beamDeg, double throwMm)
        {
            // Works only on a block that already carries a stamp; without one nothing is redrawn.
            var mk = StampOf((Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                btrId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead));
            if (mk == null) return;
            // The mark size, body and scale all come from the stamp, so the drawing's current
            // scale is not read and only the cone changes.
            var f = new LightFitting
            {
                MarkMm = mk.MarkMm, BodyWmm = mk.BodyW, BodyDmm = mk.BodyD,
                BeamDeg = beamDeg, ThrowMm = throwMm,
            };
            // A Null beam layer makes Rebuild draw no beam and stamp a cone of 0.
            Rebuild(tr, btrId, f, mk.Den, mk.MmPerUnit,
                (beamDeg > 0 && throwMm > 0) ? beamLayerId : Autodesk.AutoCAD.DatabaseServices.ObjectId.Null);
        }

        /// <summary>
        /// Reads the code's fitting and the drawing's current scale, and rebuilds the block's ink now.
        /// </summary>
        internal static void RebuildNow(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId btrId, string itemId, string variantId)
        {
            var db = ((Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                btrId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Database;
            // Unlike BakeCone, the fitting comes fresh from the database and the scale from the
            // drawing as it stands now.
            var f = FittingOf(itemId, variantId);
            double den, mmPerUnit;
            ScaleOf(db, out den, out mmPerUnit);
            // The beam layer is looked up or created only when the fitting has both an angle and a
            // throw.
            var beamLayerId = f.BeamDeg > 0 && f.ThrowMm > 0
                ? LandscapeSuite.Core.LayerState.Ensure(db, tr, BeamLayerOf(itemId), 8)
                : Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            Rebuild(tr, btrId, f, den, mmPerUnit, beamLayerId);
        }

        /// <summary>
        /// Brings a light's ink into step after its block was redefined in place. The geometry came in
        /// at its own size, so the stamp's factor is reset before the rebuild; the scale it was drawn
        /// at is kept, or the drawing's is read when there is no stamp.
        /// </summary>
        internal static void AfterRedefine(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId btrId)
        {
            try
            {
                var btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                    tr.GetObject(btrId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                var mark = LandscapeSuite.Core.PlacementDefs.Mark.Parse(btr.Comments);
                // Only blocks whose mark Look begins with "code:" are lighting codes; the rest are
                // left as redefined.
                if (mark == null || !(mark.Look ?? "").StartsWith("code:", StringComparison.Ordinal)) return;
                var db = btr.Database;
                LightInkDefs.EnsureApp(db, tr, "LS_LITEINK");

                var oldStamp = StampOf(btr);
                // The variant id is what follows the five-character prefix, so "code:V12" gives
                // "V12".
                string variantId = mark.Look.Substring(5);
                var fitting = FittingOf(mark.Item, variantId);
                double den, mmPerUnit;
                if (oldStamp != null)
                {
                    den = oldStamp.Den;
                    mmPerUnit = oldStamp.MmPerUnit;
                    // The factor is reset and written before Rebuild because Rebuild reads it back
                    // as prevF; the new geometry is at master size, so an old factor of 2 left in
                    // place would halve the measured extent and shrink the block to half the size
                    // it should have.
                    oldStamp.Factor = 1d;
                    SetWord(btr, "LS_LITEINK", oldStamp.Format());
                }
                else
                    ScaleOf(db, out den, out mmPerUnit);
                var beamLayerId = fitting.BeamDeg > 0 && fitting.ThrowMm > 0
                    ? LandscapeSuite.Core.LayerState.Ensure(db, tr, LightInkDefs.BeamLayerOf(mark.Item), 8)
                    : Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
                LightInkDefs.Rebuild(tr, btrId, fitting, den, mmPerUnit, beamLayerId);
            }
            catch (Exception ex)
            {
                // On failure the block keeps its redefined, master-sized geometry.
                LandscapeSuite.Core.Fault.Note(
                    "LightInkDefs.AfterRedefine — the code's block keeps its master's size until Redraw", ex);
            }
        }

        /// <summary>Which layer a code's beam belongs on — its item's own category, else the generic.</summary>
        internal static string BeamLayerOf(string itemId)
        {
            try
            {
                var blk = LandscapeSuite.Data.Db.BlockJobFirst(itemId);
                // An unknown item or category passes "" to NameFor; any throw falls back on the
                // generic beam-layer prefix.
                return LandscapeSuite.Core.BeamLayers.NameFor(CategoryNameOf(blk == null ? null : blk.CategoryId));
            }
            catch { return LandscapeSuite.Core.BeamLayers.Prefix; }
        }

        /// <summary>The drawing's plot denominator and millimetres per drawing unit — 1 and 1 where the
        /// file says nothing usable.</summary>
        internal static void ScaleOf(Autodesk.AutoCAD.DatabaseServices.Database db,
            out double den, out double mmPerUnit)
        {
            // The defaults are set first so a throw in either reader leaves 1 in place; the checks
            // at the end also turn zero, negative or NaN results into 1.
            den = 1;
            mmPerUnit = 1;
            try
            {
                string why;
                den = LandscapeSuite.Core.Ink.PlotDenominatorOf(db, out why);
            }
            catch { den = 1; }
            try { mmPerUnit = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db); }
            catch { mmPerUnit = 1; }
            if (!(den > 0)) den = 1;
            if (!(mmPerUnit > 0)) mmPerUnit = 1;
        }

        // ------------------------------------------------------------ Redraw

        /// <summary>
        /// One pass over the drawing: every placed code block and every model-space strip that is out
        /// of step with the current scale, with their handles.
        /// </summary>
        internal static Reading Read(Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            var read = new Reading();
            // The scale is read once, and every stale check in this pass is made against it.
            ScaleOf(db, out read.Den, out read.MmPerUnit);
            var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(
                db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in bt)
            {
                try
                {
                    var btr = tr.GetObject(id,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                            as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                    // Layouts, external references, dependent blocks and anonymous blocks are
                    // skipped.
                    if (btr == null || btr.IsErased || btr.IsLayout || btr.IsFromExternalReference
                        || btr.IsDependent || btr.IsAnonymous) continue;
                    var mk = LandscapeSuite.Core.PlacementDefs.Mark.Parse(btr.Comments);
                    if (mk == null || !(mk.Look ?? "").StartsWith("code:", StringComparison.Ordinal)) continue;
                    // Only direct references are counted, and a definition placed nowhere is
                    // skipped.
                    var refs = btr.GetBlockReferenceIds(true, false);
                    if (refs.Count == 0) continue;
                    string vid = mk.Look.Substring(5);
                    var fitting = FittingOf(mk.Item, vid);
                    // A null reason means the stamp matches the current scale and the fitting's
                    // mark and body sizes, so the block is left out.
                    string why = LightScale.StaleWhy(StampOf(btr), read.Den, read.MmPerUnit,
                        fitting.MarkMm, fitting.BodyWmm, fitting.BodyDmm);
                    if (why == null) continue;
                    var stale = new LightStale
                    {
                        ItemId = mk.Item, VariantId = vid, Why = why, Placed = refs.Count,
                        ItemName = NameOf(mk.Item, names), Code = CodeOf(mk.Item, vid),
                    };
                    var stamp = StampOf(btr);
                    // A block that was never stamped reports 0 as the scale it was drawn at.
                    stale.DrawnDen = stamp == null ? 0d : stamp.Den;
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId refId in refs)
                        stale.Handles.Add(refId.Handle.ToString());
                    read.Stale.Add(stale);
                    // Defs gets the definition in the same step as its Stale entry, so it lists
                    // only code blocks, never strips.
                    read.Defs.Add(id);
                }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("LightInkDefs.Read — a code's block was not read", ex);
                }
            }

            try
            {
                var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                    bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace],
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                // Strips are grouped by item and variant, so one entry counts all the runs of a
                // code; the reason kept is the one from the first run found.
                var strips = new Dictionary<string, LightStale>(StringComparer.Ordinal);
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                {
                    var crv = tr.GetObject(id,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                            as Autodesk.AutoCAD.DatabaseServices.Curve;
                    string itemId;
                    double realMm;
                    // Curves on beam layers and curves that IsLightRun rejects are not strips.
                    if (crv == null || crv.IsErased || LandscapeSuite.Core.BeamLayers.IsBeamLayer(crv.Layer)
                        || !IsLightRun(crv, out itemId, out realMm)) continue;
                    string why = StripWhy(crv, read.Den, read.MmPerUnit);
                    if (why == null) continue;
                    string vid = HatchPlacer.ReadVariantId(crv) ?? "";
                    string key = itemId + "|" + vid;
                    LightStale stale;
                    if (!strips.TryGetValue(key, out stale))
                    {
                        // Code gets " strips" appended, and Trim leaves just "strips" when the
                        // variant has no code.
                        stale = new LightStale
                        {
                            ItemId = itemId, VariantId = vid, Why = why,
                            ItemName = NameOf(itemId, names),
                            Code = (CodeOf(itemId, vid) + " strips").Trim(),
                            IsStrip = true,
                        };
                        strips[key] = stale;
                        read.Stale.Add(stale);
                    }
                    stale.Placed++;
                    stale.Handles.Add(id.Handle.ToString());
                    // Every out-of-step run goes into Runs, whether or not its group already
                    // existed.
                    read.Runs.Add(id);
                }
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("LightInkDefs.Read — the strips were not read", ex);
            }
            return read;
        }

        /// <summary>
        /// Names are cached per item id, with null stored under "", and misses or failures are
        /// cached as "" too, so each item hits the database once per pass.
        /// </summary>
        private static string NameOf(string itemId, Dictionary<string, string> cache)
        {
            string name;
            if (cache.TryGetValue(itemId ?? "", out name)) return name;
            try
            {
                var blk = LandscapeSuite.Data.Db.BlockJobFirst(itemId);
                name = blk != null ? (blk.Name ?? "") : "";
            }
            catch { name = ""; }
            cache[itemId ?? ""] = name;
            return name;
        }

        /// <summary>
        /// Returns "" when the variant is not found, has no code, or the lookup throws.
        /// </summary>
        private static string CodeOf(string itemId, string vid)
        {
            try
            {
                var variant = (LandscapeSuite.Data.Db.GetLightVariants(itemId)
                        ?? new List<LandscapeSuite.Data.LightVariant>())
                    .FirstOrDefault(v => string.Equals(v.Id, vid, StringComparison.OrdinalIgnoreCase));
                return variant != null ? (variant.Code ?? "") : "";
            }
            catch { return ""; }
        }

        /// <summary>What one pass over the scene found.</summary>
        internal sealed class Reading
        {
            /// <summary>
            /// The scale defaults to 1 and is replaced by ScaleOf when Read starts.
            /// </summary>
            public double Den = 1, MmPerUnit = 1;
            public List<LightStale> Stale = new List<LightStale>();
            public List<Autodesk.AutoCAD.DatabaseServices.ObjectId> Defs =
                new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            public List<Autodesk.AutoCAD.DatabaseServices.ObjectId> Runs =
                new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        }

        /// <summary>
        /// Redraws every out-of-step lighting code and strip in the drawing at its current scale, in
        /// one transaction from a single reading, and reports what was done.
        ///
        /// Dynamic blocks are reported and not redrawn.
        /// </summary>
        internal static int Redraw(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (doc == null) return 0;
            int codes = 0, lights = 0, runs = 0;
            double den = 1;
            var notes = new System.Collections.Generic.List<string>();
            // Everything runs in one transaction from one reading; when RunInDocument reports
            // failure, 0 is returned and no message is shown.
            if (!LandscapeSuite.Core.CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                var read = Read(db, tr);
                den = read.Den;
                // Each listed definition is rebuilt by RebuildNow, at the drawing's current scale
                // with a fitting read fresh.
                for (int i = 0; i < read.Defs.Count; i++)
                    try
                    {
                        var b = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                            read.Defs[i], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                        var mk = LandscapeSuite.Core.PlacementDefs.Mark.Parse(b.Comments);
                        // Dynamic blocks are noted and not counted in codes.
                        if (b.IsDynamicBlock)
                        {
                            notes.Add(b.Name + ": a dynamic block is redrawn only by AutoCAD's own INSERT");
                            continue;
                        }
                        // Read lists only blocks whose Look starts with "code:", and Substring(5)
                        // drops that prefix to give the variant id.
                        RebuildNow(tr, read.Defs[i], mk.Item, mk.Look.Substring(5));
                        codes++;
                    }
                    catch (Exception ex)
                    {
                        notes.Add(ex.Message);
                        LandscapeSuite.Core.Fault.Note(
                            "LightInkDefs.Redraw — a code's block was not redrawn", ex);
                    }

                // Placed lights are counted from the reading, not from the rebuilds that
                // succeeded.
                foreach (var st in read.Stale)
                    if (!st.IsStrip) lights += st.Placed;

                foreach (var id in read.Runs)
                    try
                    {
                        var crv = (Autodesk.AutoCAD.DatabaseServices.Curve)tr.GetObject(
                            id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                        string itemId;
                        double realMm;
                        // IsLightRun is run again because Read does not keep the strip's real
                        // width.
                        if (!IsLightRun(crv, out itemId, out realMm)) continue;
                        ApplyStrip(db, tr, crv, realMm);
                        runs++;
                    }
                    catch (Exception ex)
                    {
                        LandscapeSuite.Core.Fault.Note(
                            "LightInkDefs.Redraw — a strip was not redrawn", ex);
                    }
            }))
                return 0;

            LandscapeSuite.Drawing.Types.SizePieces.Say(doc, LightScale.RedrawLine(codes,
                lights, runs, den, notes));
            try { doc.Editor.Regen(); } catch { }
            // The total counts placed lights and strips; codes appear only in the message.
            return lights + runs;
        }

        /// <summary>
        /// Redraws the placed lighting codes of ONE shelf at the scale each was stamped with. Codes in
        /// other shelves and strips are untouched.
        /// </summary>
        internal static int RedrawShelf(Autodesk.AutoCAD.ApplicationServices.Document doc,
            string categoryId)
        {
            if (doc == null) return 0;
            int lights = 0;
            // Each code is rebuilt at the denominator and unit size in its own stamp, so a changed
            // shelf mark size takes effect without changing the scale a block was drawn at.
            LandscapeSuite.Core.CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in
                    (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(d.Database.BlockTableId,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                {
                    try
                    {
                        var btr = tr.GetObject(id,
                            Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                        if (btr == null || btr.IsErased || btr.IsLayout || btr.IsDependent
                            || btr.IsFromExternalReference) continue;
                        var mk = LandscapeSuite.Core.PlacementDefs.Mark.Parse(btr.Comments);
                        if (mk == null || !(mk.Look ?? "").StartsWith("code:", StringComparison.Ordinal)) continue;
                        var stamp = StampOf(btr);
                        // A code block with no stamp has no scale to keep and is skipped.
                        if (stamp == null) continue;
                        var itemBlk = LandscapeSuite.Data.Db.BlockJobFirst(mk.Item);
                        // The shelf is chosen by the item's category id, compared
                        // case-insensitively.
                        if (itemBlk == null || !string.Equals(itemBlk.CategoryId, categoryId,
                            System.StringComparison.OrdinalIgnoreCase)) continue;
                        int placed = btr.GetBlockReferenceIds(true, false).Count;
                        // Unplaced definitions are skipped, and each rebuilt block adds its number
                        // of direct references to the total.
                        if (placed == 0) continue;
                        string vid = mk.Look.Substring(5);
                        var fitting = FittingOf(mk.Item, vid);
                        var beamLayerId = fitting.BeamDeg > 0 && fitting.ThrowMm > 0
                            ? LandscapeSuite.Core.LayerState.Ensure(d.Database, tr, BeamLayerOf(mk.Item), 8)
                            : Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
                        Rebuild(tr, id, fitting, stamp.Den, stamp.MmPerUnit, beamLayerId);
                        lights += placed;
                    }
                    catch (Exception ex)
                    {
                        LandscapeSuite.Core.Fault.Note(
                            "LightInkDefs.RedrawShelf — a code's block was not redrawn", ex);
                    }
                }
            });
            try { doc.Editor.Regen(); } catch { }
            return lights;
        }

        /// <summary>
        /// A light strip: a curve that is not one of this place's own strokes or ticks, belongs to a
        /// light item, and whose item's symbol is linear. Its real width comes from that symbol.
        /// </summary>
        internal static bool IsLightRun(Autodesk.AutoCAD.DatabaseServices.Curve crv,
            out string itemId, out double realMm)
        {
            itemId = null;
            realMm = 0;
            try
            {
                // Strokes tagged here are rejected unless their tag starts with "strip|", which
                // marks a strip ApplyStrip has already stamped; ticks are always rejected.
                if (crv == null || (IsOurStroke(crv) && !(Word(crv, "LS_LITEINK") ?? "").StartsWith("strip|", StringComparison.Ordinal))
                    || Word(crv, TickApp) != null) return false;
                HatchPlacer.ReadVariantId(crv);
                // The curve must carry an item id whose block job is in the "light" domain and
                // whose symbol is linear.
                itemId = BlockPlacer.PlantIdOfEntity(crv);
                if (string.IsNullOrEmpty(itemId)) return false;
                var blk = LandscapeSuite.Data.Db.BlockJobFirst(itemId);
                if (blk == null || LandscapeSuite.Core.Domain.Of(blk) != "light") return false;
                var sym = string.IsNullOrEmpty(blk.SymbolId) ? null : LandscapeSuite.Data.Db.GetCategorySymbol(blk.SymbolId);
                if (sym == null || !sym.IsLinear) return false;
                // A symbol width that is not positive gives a real width of 0.
                realMm = sym.LinearWidth > 0 ? sym.LinearWidth : 0;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Why a strip is out of step with its own scene, for the notice only — null when
        /// it is current, never a correction.</summary>
        private static string StripWhy(Autodesk.AutoCAD.DatabaseServices.Curve crv, double den,
            double mmPerUnit)
        {
            // A missing tag, or one that is not "strip|den|mm" with two numbers, gives the fixed
            // reason for strips drawn before sizes followed the scale.
            string w = Word(crv, "LS_LITEINK");
            if (w == null) return "drawn before light sizes followed the scale";
            var p = w.Split('|');
            double d, m;
            if (p.Length < 3 || p[0] != "strip" || !double.TryParse(p[1],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d)
                || !double.TryParse(p[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out m))
                return "drawn before light sizes followed the scale";
            // "strip|200|1" becomes a stamp with Den 200, MmPerUnit 1 and factor 1; mark and body
            // sizes of 0 leave only the scale to compare.
            return LightScale.StaleWhy(
                new LightStamp { Den = d, MmPerUnit = m, Factor = 1 },
                den, mmPerUnit, 0, 0, 0);
        }

        /// <summary>Sets a strip's width for the current scale, stamps the scale it was drawn at, and
        /// redraws the ticks across its open ends.</summary>
        internal static void ApplyStrip(Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Curve crv, double realMm)
        {
            double den, mmPerUnit;
            // The strip takes the drawing's current scale, read here rather than passed in.
            ScaleOf(db, out den, out mmPerUnit);
            if (!crv.IsWriteEnabled) crv.UpgradeOpen();
            var pl = crv as Autodesk.AutoCAD.DatabaseServices.Polyline;
            // Only polylines get a width: the ground width in mm divided by mm per unit, so 50 mm
            // in a drawing in metres (1000 mm per unit) gives 0.05. Other curves only get the
            // stamp and ticks.
            if (pl != null) pl.ConstantWidth = LightInk.StripGroundMm(realMm,
                den) / mmPerUnit;
            EnsureApp(db, tr, "LS_LITEINK");
            EnsureApp(db, tr, TickApp);
            // The stamp replaces the curve's LS_LITEINK XData; numbers carry up to six decimals in
            // invariant culture, so a 1:200 drawing in millimetres gives "strip|200|1".
            var rb = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(
                    (int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataRegAppName, "LS_LITEINK"),
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(
                    (int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataAsciiString,
                    "strip|" + den.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
                    + "|" + mmPerUnit.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)));
            crv.XData = rb;

            // Ticks are regenerated, not measured into place: erase this strip's ticks and draw one
            // across each open end, square to the tangent at the end itself.
            var blk = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                crv.OwnerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            string stripHandle = crv.Handle.ToString();
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in blk)
            {
                var old = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.Line;
                if (old == null || old.IsErased) continue;
                // A tick belongs to this strip only when its TickApp string equals the strip's
                // handle; lines from other strips and untagged lines are left alone.
                if (Word(old, TickApp) != stripHandle) continue;
                old.UpgradeOpen();
                old.Erase();
            }
            // Old ticks are erased before this check, so a strip that has been closed since it was
            // last drawn loses its ticks.
            if (crv.Closed) return; // a ring has no open end to stop at

            // Each tick's length is its ground length in mm turned into drawing units; half lies
            // on each side of the end point.
            double half = LightInk.StripTickGroundMm(den)
                / mmPerUnit / 2.0;
            if (!blk.IsWriteEnabled) blk.UpgradeOpen();
            foreach (double p in new[] { crv.StartParam, crv.EndParam })
            {
                Autodesk.AutoCAD.Geometry.Point3d pt;
                Autodesk.AutoCAD.Geometry.Vector3d d;
                // An end whose point or tangent cannot be read is skipped, and so is one with a
                // zero-length tangent.
                try { pt = crv.GetPointAtParameter(p); d = crv.GetFirstDerivative(p); }
                catch { continue; }
                if (d.Length < 1e-12) continue;
                var axis = crv is Autodesk.AutoCAD.DatabaseServices.Polyline
                    ? ((Autodesk.AutoCAD.DatabaseServices.Polyline)crv).Normal
                    : Autodesk.AutoCAD.Geometry.Vector3d.ZAxis;
                // The cross product of the tangent and the plane normal lies in the plane, square
                // to the strip: a tangent along +X with normal +Z gives -Y, so that tick runs
                // along Y.
                var perp = d.GetNormal().CrossProduct(axis.GetNormal()).GetNormal();
                var tick = new Autodesk.AutoCAD.DatabaseServices.Line(
                    pt - perp * half, pt + perp * half);
                // The tick sits on the strip's layer and is tagged with the strip's handle once it
                // is in the block, so the next ApplyStrip finds and erases it.
                tick.LayerId = crv.LayerId;
                blk.AppendEntity(tick);
                tr.AddNewlyCreatedDBObject(tick, true);
                SetWord(tick, TickApp, stripHandle);
            }
        }
    }
}
