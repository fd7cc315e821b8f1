using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Kerbs;

namespace LandscapeSuite.Drawing.Presentation
{
    /// <summary>
    /// Kerb presentation redraw, tied to its own layers and XData app name so a redraw can find and
    /// remove exactly what it drew before.
    /// </summary>
    public static class PresKerbDraw
    {
        public const string App          = "LS_PRES_KB";
        public const string Band         = "LS-PRES-HS-KERB";
        public const string Shadow       = "LS-PRES-HS-KERB-SHADOW";
        public const string Joints       = "LS-PRES-HS-KERB-JOINTS";
        public const string ShadowHex    = "#3C3C3A";

        // Redraws every kerb run's look from the model — the bands, the
        // drawn shadow off each face, and the joints under a close plot. Erased and
        // made again each time, so a run resized, restyled or re-laid is drawn as it
        // stands and a run that is gone leaves no line behind. Never touches the rows.
        public static int Redraw(Database db, Transaction tr)
        {
            EraseAll(db, tr);
            double mmPerU = 1.0;
            // A drawing whose units cannot be read is treated as one unit per millimetre, and a
            // zero, negative or NaN scale is reset to 1 the same way, so no point is divided by
            // zero.
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1.0; }
            if (!(mmPerU > 0)) mmPerU = 1.0;
            double den = 0;
            // Without a readable plot scale the denominator stays 0, and KerbPresentation.JointsAt
            // decides what that means for joints.
            try { den = PresStates.PlotDen(db); } catch { den = 0; }
            bool joints = KerbPresentation.JointsAt(den);

            int done = 0;
            // Only rows of kind "kerb" are drawn, and each is wrapped on its own so one bad run is
            // noted and skipped while the rest still draw.
            foreach (RunRecord r in RunRecords.ReadAll(db, tr).Where(rr => rr.Kind == "kerb"))
            {
                try
                {
                    ObjectId id = RunRecords.ByHandle(db, r.EdgeHandle);
                    Curve edge = id.IsNull ? null : tr.GetObject(id, OpenMode.ForRead) as Curve;
                    // A run whose edge handle no longer resolves to a curve draws nothing and is
                    // not counted.
                    if (edge == null) continue;

                    KerbRule rule = KerbRule.Parse(r.Extra);
                    KerbFamily fam = KerbRun.FamilyOf(rule.ItemId, KerbRun.KeyNow(rule.PickedVid, rule.PickedKey));
                    KerbLine line = KerbRun.LineOf(edge, mmPerU);
                    if (fam == null || line == null) continue;
                    List<KerbTally> tally;
                    KerbLaid laid = KerbRunParts.Lay(line, fam, rule, out tally);
                    // A run that lays out to no pieces is skipped before any layer is made or the
                    // space is opened for write.
                    if (laid.Pieces.Count == 0) continue;

                    KerbSpec sp = fam.StraightOr(rule.PickedKey).Spec;
                    string hex = ColourOf(rule.ItemId, rule.PickedKey);
                    // The look goes into whichever space owns the edge curve, not always model
                    // space, although EraseAll only sweeps model space.
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(edge.OwnerId, OpenMode.ForWrite);
                    double up0 = rule.UpstandAt(0, sp.Upstand.Value);
                    // The shadow offset follows the upstand at the start of the run, and with no
                    // upstand above zero no shadow is drawn at all.
                    LayPt sh = KerbPresentation.ShadowShift(up0);

                    EnsureLayer(db, tr, Shadow); EnsureLayer(db, tr, Band);
                    if (joints) EnsureLayer(db, tr, Joints);

                    // The whole shadow first, the bands after it — a band ahead of
                    // the shadow would have the shadow painted over it, against the
                    // front, where the kerb stands on the ground.
                    foreach (KerbPiece pc in laid.Pieces.Where(x => x.Poly != null && x.Poly.Count >= 3))
                        if (up0 > 0) Solid(db, tr, space,
                            pc.Poly.Select(q => q + sh).ToList(), mmPerU, ShadowHex, Shadow, r.Id, transparency: 60);

                    // Pieces with fewer than three points cannot close an area, so the same filter
                    // applies to shadow, band and joints alike.
                    foreach (KerbPiece pc in laid.Pieces.Where(x => x.Poly != null && x.Poly.Count >= 3))
                        Solid(db, tr, space, pc.Poly, mmPerU, hex, Band, r.Id, 0);

                    // The joints, close only — every piece's own outline.
                    if (joints) foreach (KerbPiece pc in laid.Pieces.Where(x => x.Poly != null && x.Poly.Count >= 3))
                    {
                        Polyline pl = new Polyline();
                        pl.SetDatabaseDefaults(db);
                        for (int v = 0; v < pc.Poly.Count; v++)
                            pl.AddVertexAt(v, new Point2d(pc.Poly[v].X / mmPerU, pc.Poly[v].Y / mmPerU), 0, 0, 0);
                        pl.Closed = true;
                        pl.Layer = Joints;
                        space.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        Tag(db, tr, pl, r.Id, "joint");
                    }
                    done++;
                }
                catch (Exception ex) { Fault.Note("PresKerbDraw — a kerb run's look was not drawn", ex); }
            }
            // Counts runs drawn in full; runs skipped or faulted are left out.
            return done;
        }

        // Takes out every hatch and outline in model space that this drawing's
        // kerb look put there, found by its own XData.
        public static int EraseAll(Database db, Transaction tr)
        {
            int n = 0;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId oid in ms)
            {
                // Model space can still list erased objects, so those are passed over before their
                // class is read.
                if (oid.IsErased) continue;
                string dxf;
                try { dxf = oid.ObjectClass.DxfName; } catch { continue; }
                // Only hatches and light polylines are looked at, which are the only two kinds
                // this class makes.
                if (dxf != "HATCH" && dxf != "LWPOLYLINE") continue;
                DBObject o = tr.GetObject(oid, OpenMode.ForRead);
                try
                {
                    using (ResultBuffer rb = o.GetXDataForApplication(App))
                    {
                        // An entity with no XData under this app is not ours and stays; anything
                        // carrying it is erased.
                        if (rb == null) continue;
                    }
                }
                catch { continue; }
                o.UpgradeOpen();
                o.Erase();
                n++;
            }
            return n;
        }

        // The fill is the item's own colour for the picked variant's slot; none,
        // or one that cannot be read, falls back to the neutral.
        private static string ColourOf(string itemId, string vk)
        {
            try
            {
                var colours = VariantColours.Of(ItemColours.Of(Db.ItemProps(itemId)), VariantColours.SlotOf(vk));
                if (colours != null && colours.Count > 0 && !string.IsNullOrEmpty(colours[0].Hex))
                    return colours[0].Hex;
            }
            catch (Exception ex)
            {
                Fault.Note("PresKerbDraw — the kerb's colour", ex);
            }
            // Neutral fill used when the item has no colour for the slot, or its colour cannot be
            // read.
            return "#8A8A86";
        }

        // A closed outline in real-world mm, poured as a solid hatch on one of
        // this drawing's own layers.
        private static void Solid(Database db, Transaction tr, BlockTableRecord space,
                                  List<LayPt> poly, double mmPerU, string hex, string layer, string runId,
                                  byte transparency)
        {
            Polyline pl = new Polyline();
            pl.SetDatabaseDefaults(db);
            // Points come in millimetres and are divided by mm per unit to land in drawing units,
            // e.g. 1500 mm at 1000 mm per unit becomes 1.5.
            for (int i = 0; i < poly.Count; i++)
                pl.AddVertexAt(i, new Point2d(poly[i].X / mmPerU, poly[i].Y / mmPerU), 0, 0, 0);
            pl.Closed = true;

            var h = new Hatch();
            h.SetDatabaseDefaults(db);
            h.Layer = layer;
            // The hatch is added to the space before its pattern and loop are set.
            space.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

            var loop = new HatchLoop(HatchLoopTypes.Polyline);
            for (int i = 0; i < pl.NumberOfVertices; i++)
                loop.Polyline.Add(new BulgeVertex(pl.GetPoint2dAt(i), 0));
            // The first vertex is repeated so the hatch loop closes on itself.
            loop.Polyline.Add(new BulgeVertex(pl.GetPoint2dAt(0), 0));
            h.AppendLoop(loop);
            h.EvaluateHatch(true);
            // The helper polyline only supplies vertices and is never added to the database, so it
            // is disposed here.
            pl.Dispose();

            var c = HatchImporter.SpecToColor(hex);
            if (c != null) h.Color = c;
            if (transparency > 0)
                try { h.Transparency = new Transparency((byte)(255 - (transparency * 255 / 100))); } catch { }
            // The kind tag is taken from the layer, so a hatch on the shadow layer is tagged
            // "shadow" and every other one "band".
            Tag(db, tr, h, runId, layer == Shadow ? "shadow" : "band");
        }

        private static void Tag(Database db, Transaction tr, Entity e, string runId, string kind)
        {
            SetOut.SetOutStore.SetWords(db, tr, e, App,
                new[] { "RUN:" + runId, "K:" + kind }, "a kerb's look");
        }

        private static void EnsureLayer(Database db, Transaction tr, string name)
            => LayerState.Ensure(db, tr, name, 0);
    }
}
