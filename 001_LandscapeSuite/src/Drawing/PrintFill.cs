using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Prints As — the realised fills. A hatch whose item prints in more than one colour is
    /// drawn as sub-fills over the very same area, taken from LayHatch.ColourTiles: the region
    /// each print colour owns. The fills are ordinary hatches, each remembered on its own
    /// XData as "A:&lt;handle&gt;" of its area. An area's fills are erased before new ones are
    /// drawn, and fills whose area is gone are swept away.
    /// </summary>
    public static class PrintFill
    {
        public const string AppName = "LS_PRINT";

        /// <summary>The fills remembered for an area, whether or not its tiled hatch still exists.</summary>
        public static List<ObjectId> Of(Transaction tr, Database db, Handle area)
        {
            List<ObjectId> hits = new List<ObjectId>();
            // One pass over the model space's hatches, matching the remembered handle exactly.
            string want = "A:" + area.ToString();
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Checking the DXF name on the ObjectId avoids opening every entity in model
                // space.
                if (id.IsErased || id.ObjectClass.DxfName != "HATCH") continue;
                try
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    ResultBuffer rb = e == null ? null : e.GetXDataForApplication(AppName);
                    if (rb == null) continue;
                    // The match is exact and ordinal, so "A:1F" never matches the fills of
                    // "A:1F0".
                    foreach (TypedValue tv in rb)
                        if (tv.TypeCode == 1000 && string.Equals(tv.Value as string, want, StringComparison.Ordinal))
                        { hits.Add(id); break; }
                }
                catch { }
            }
            return hits;
        }

        /// <summary>Erase every fill remembered for this area; the erased count.</summary>
        public static int Erase(Transaction tr, Database db, Hatch area)
        {
            int n = 0;
            foreach (ObjectId id in Of(tr, db, area.Handle))
            {
                // One locked layer must not stop the rest.
                try { ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase(); n++; }
                catch (System.Exception ex)
                { Fault.Note("PrintFill — a fill of " + area.Handle.ToString() + " was not erased (a locked layer?)", ex); }
            }
            return n;
        }

        /// <summary>
        /// Fills whose area no longer exists, or is no longer a laid hatch — the orphans.
        /// Erased; the erased count.
        /// </summary>
        public static int SweepOrphans(Transaction tr, Database db)
        {
            int n = 0;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            List<ObjectId> orphans = new List<ObjectId>();
            foreach (ObjectId id in ms)
            {
                // Only hatches carrying this application's XData are ever treated as fills.
                if (id.IsErased || id.ObjectClass.DxfName != "HATCH") continue;
                try
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    ResultBuffer rb = e == null ? null : e.GetXDataForApplication(AppName);
                    if (rb == null) continue;
                    string a = null;
                    foreach (TypedValue tv in rb)
                    {
                        string s = tv.Value as string;
                        // Only the first "A:" string counts; the rest of the XData is not read.
                        if (tv.TypeCode == 1000 && s != null && s.StartsWith("A:", StringComparison.Ordinal))
                        { a = s.Substring(2); break; }
                    }
                    bool alive = false;
                    long ah;
                    // The handle is parsed as hex, because Handle.ToString writes it as hex;
                    // unparsable text leaves the fill counted as an orphan.
                    if (!string.IsNullOrEmpty(a) && long.TryParse(a, NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out ah))
                    {
                        ObjectId aid;
                        if (db.TryGetObjectId(new Handle(ah), out aid) && !aid.IsNull && !aid.IsErased)
                        {
                            Hatch h = tr.GetObject(aid, OpenMode.ForRead) as Hatch;
                            LayRecord rec;
                            // A hatch that still exists but is no longer laid also counts as gone,
                            // so its fills are swept.
                            if (h != null && LayHatch.IsLaid(h, out rec)) alive = true;
                        }
                    }
                    if (!alive) orphans.Add(id);
                }
                catch { }
            }
            // Erasing starts only after the walk over model space ends, so the collection is not
            // changed while it is being enumerated.
            foreach (ObjectId id in orphans)
                try { ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase(); n++; }
                catch (System.Exception ex)
                { Fault.Note("PrintFill — a leftover fill was not erased (a locked layer?)", ex); }
            return n;
        }

        /// <summary>
        /// Erase this hatch's own fills and, when its item prints in more than one colour,
        /// draw new ones under it. One colour is all one colour either way, so no fills are
        /// drawn at all. Returns a note for the status line, "" when there is nothing to say,
        /// beginning " · " otherwise.
        /// </summary>
        public static string Redraw(Transaction tr, Database db, Hatch h, LayRecord rec,
            string blockId, string variantKey, double mmPerU)
        {
            // The old fills are erased before any early return, so a hatch that drops to one
            // colour or to all plain loses its stale fills.
            Erase(tr, db, h);
            // Best-effort: a locked leftover layer must not spoil the act that called this.
            try { SweepOrphans(tr, db); }
            catch (System.Exception ex)
            { Fault.Note("PrintFill — the leftover fills were not swept", ex); }
            List<ItemColour> colours = PrintsAsRead.Colours(blockId, variantKey);
            // With fewer than two colours the signature is cleared, so the record no longer claims
            // a Prints As.
            if (colours.Count < 2)
            {
                rec.PrintsAs = null;
                return "";
            }
            string assignment = Db.GetVariantPrintsAs(blockId, variantKey ?? "");
            List<KeyValuePair<ItemColour, string>> resolved = PrintsAs.Resolve(colours, assignment);
            // The signature is stored before drawing, so it is recorded even when tiling fails
            // below.
            rec.PrintsAs = PrintsAs.Signature(colours, assignment);
            string line = PrintsAs.Line(colours, assignment);
            // Everything came out plain: no fills are drawn.
            if (resolved.All(kv => kv.Value == "plain")) return " · prints " + line;

            List<IList<LayPt>> regionPts, tilePts;
            int[] idx;
            string why;
            if (!LayHatch.ColourTiles(h, rec, colours, mmPerU, out regionPts, out tilePts, out idx, out why))
                return " · its colours are not printed: " + why + " — it prints as its tiles";
            double factor = Ink.FactorOf(db);
            ObjectIdCollection made = new ObjectIdCollection();
            int n = 0;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            for (int k = 0; k < resolved.Count; k++)
            {
                // The fill of every tile a colour owns is one region (an empty region is
                // exactly the colour that prints nothing).
                string key = resolved[k].Value;
                if (key == "plain") continue;
                // The loop variable is copied, so the lambda in Where sees this pass's value.
                int kk = k;
                // Tiles beyond the index array are never picked, so a short idx drops them rather
                // than throwing.
                IEnumerable<IList<LayPt>> pick = tilePts.Where((t, i) => i < idx.Length && idx[i] == kk);
                List<List<LayPt>> region = PrintsAs.Region(regionPts, pick);
                // A colour that owns no tiles draws nothing.
                if (region.Count == 0) continue;
                try
                {
                    Hatch frill = Fill(tr, db, ms, h, region, key, resolved[k].Key.Id, mmPerU, factor);
                    if (frill == null) continue;
                    made.Add(frill.ObjectId);
                    n++;
                }
                catch (System.Exception ex)
                { Fault.Note("PrintFill — " + (resolved[k].Key.Name ?? "a colour") + "'s fill was not drawn", ex); }
            }
            // MoveBelow is called only when at least one fill was made.
            if (made.Count > 0)
            {
                // All fills go under the area in one move.
                try { ((DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite)).MoveBelow(made, h.ObjectId); }
                catch (System.Exception ex)
                { Fault.Note("PrintFill — the fills were not put under the joints", ex); }
            }
            return " · prints " + line;
        }

        private static Hatch Fill(Transaction tr, Database db, BlockTableRecord ms, Hatch area,
            List<List<LayPt>> region, string key, string colourId, double mmPerU, double factor)
        {
            // The registered application must exist before XData with its name is written.
            EnsureRegApp(db, tr);
            Hatch h = new Hatch();
            h.SetDatabaseDefaults(db);
            // The hatch is appended and added to the transaction before its loops are set.
            ms.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            // Each fill takes the area's layer, normal and elevation, so it lies in the same plane
            // as the area.
            h.Layer = area.Layer;
            h.Normal = area.Normal;
            h.Elevation = area.Elevation;
            // The fill is not associative, so it does not follow later edits to the area; Redraw
            // rebuilds it instead.
            h.Associative = false;

            // The OcsUcs scope is taken to hold while the loops are appended in the area's own
            // plane.
            try
            {
            using (LayHatch.OcsUcs(db, new double[] { area.Normal.X, area.Normal.Y, area.Normal.Z }))
            {
                if (PrintsAs.IsGrey(key))
                {
                    h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    byte g = PrintsAs.GreyLevel(key);
                    h.Color = Color.FromRgb(g, g, g);
                }
                else
                {
                    string pattern = PrintsAs.PatternName(key);
                    // The pattern's body is written to the cache before the hatch names it.
                    PatternCache.Generated(pattern, PrintsAs.PatternText(key));
                    try { HatchImporter.EnsureSupportPath(); }
                    catch (System.Exception ex)
                    { Fault.Note("PrintFill — the Hatches folder may not be on the support path", ex); }
                    // The ink factor first, then the custom pattern.
                    h.PatternScale = factor > 0.0 ? factor : 1.0 / mmPerU;
                    h.SetHatchPattern(HatchPatternType.CustomDefined, pattern);
                    // And again after it: setting the pattern resets the scale and the angle.
                    h.PatternScale = factor > 0.0 ? factor : 1.0 / mmPerU;
                    h.PatternAngle = 0.0;
                }

                foreach (List<LayPt> loop in region)
                {
                    Point2dCollection pl = new Point2dCollection();
                    DoubleCollection bu = new DoubleCollection();
                    foreach (LayPt p in loop)
                    {
                        // Points are in millimetres and are turned into drawing units; with mmPerU
                        // 1000, 2500 mm becomes 2.5.
                        pl.Add(new Point2d(p.X / mmPerU, p.Y / mmPerU));
                        bu.Add(0.0);
                    }
                    // The first point is repeated to close the loop, with a zero bulge of its own,
                    // so every edge stays straight.
                    pl.Add(pl[0]);
                    bu.Add(0.0);
                    h.AppendLoop(HatchLoopTypes.Polyline, pl, bu);
                }
                h.EvaluateHatch(true);
            }
            }
            catch
            {
                // A fill that could not be built is taken out again, so no unmarked hatch is left.
                try { h.Erase(); } catch { }
                throw;
            }

            // The "A:" entry is what Of and SweepOrphans use to find this fill again.
            XDataGuard.Set(h, new ResultBuffer(new TypedValue[]
            {
                new TypedValue(1001, AppName),
                new TypedValue(1000, "v1"),
                new TypedValue(1000, "A:" + area.Handle),
                new TypedValue(1000, "C:" + colourId),
                new TypedValue(1000, "K:" + key)
            }), "a Prints As fill");
            return h;
        }

        /// <summary>The application's name exists once per database, or the write is refused (eAmbiguousOutput).</summary>
        private static void EnsureRegApp(Database db, Transaction tr)
        {
            // The table is upgraded to write only when the name is missing.
            RegAppTable ra = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (ra.Has(AppName)) return;
            ra.UpgradeOpen();
            RegAppTableRecord nr = new RegAppTableRecord();
            nr.Name = AppName;
            ra.Add(nr);
            tr.AddNewlyCreatedDBObject(nr, true);
        }
    }

    /// <summary>
    /// A rectangle dragged into place with a jig.
    /// </summary>
    public class RectangleJig : EntityJig
    {
        private readonly double _w;
        private readonly double _h;
        private Point3d _pos = Point3d.Origin;

        public RectangleJig(double width, double height) : base(NewRect(width, height))
        { _w = width; _h = height; }

        public Entity Result { get { return Entity; } }

        private static Polyline NewRect(double w, double h)
        {
            Polyline p = new Polyline(4);
            p.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            p.AddVertexAt(1, new Point2d(w, 0), 0, 0, 0);
            p.AddVertexAt(2, new Point2d(w, h), 0, 0, 0);
            p.AddVertexAt(3, new Point2d(0, h), 0, 0, 0);
            p.Closed = true;
            p.ColorIndex = 3;
            return p;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions o = new JigPromptPointOptions("\n" + Brand.LinePrefix + " Move to preview, click to place (Esc cancels): ");
            o.UserInputControls = UserInputControls.Accept3dCoordinates;
            PromptPointResult r = prompts.AcquirePoint(o);
            if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // An unchanged point returns NoChange, so Update is not called again.
            if (r.Value.IsEqualTo(_pos)) return SamplerStatus.NoChange;
            _pos = r.Value;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            Polyline p = (Polyline)Entity;
            // The point's Z is dropped; the rectangle keeps its own elevation.
            double x = _pos.X, y = _pos.Y;
            p.SetPointAt(0, new Point2d(x, y));
            p.SetPointAt(1, new Point2d(x + _w, y));
            p.SetPointAt(2, new Point2d(x + _w, y + _h));
            p.SetPointAt(3, new Point2d(x, y + _h));
            return true;
        }

        /// <summary>
        /// Places a rectangle through the jig in the active document, in the bridge's own
        /// transaction. True once the drag completes and the rectangle is placed.
        /// </summary>
        public static bool RunTest()
        {
            bool placed = false;
            CommandBridge.RunInDocument(delegate (Autodesk.AutoCAD.ApplicationServices.Document doc, Transaction tr)
            {
                // Bring the drawing view to the front before prompting; best-effort.
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                RectangleJig jig = new RectangleJig(2.0, 1.0);
                PromptResult r = doc.Editor.Drag(jig);
                // A cancelled drag appends nothing, and the jig's polyline is never added to the
                // database.
                if (r.Status != PromptStatus.OK) return;
                BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                ms.AppendEntity(jig.Result);
                tr.AddNewlyCreatedDBObject(jig.Result, true);
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Jig OK - rectangle placed.\n");
                placed = true;
            });
            return placed;
        }
    }
}
