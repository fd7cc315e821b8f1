/*
 * Reads and rebuilds a Usage Plan overlay in the active drawing. Now counts model-space hatches on
 * the fill layer and polylines on the zone layer, and checks for a layout named Usage Plan. Each
 * of the three acts passes a delegate to Run, which runs it as a named command under the document
 * lock and reports one line through said. ColourAct and ZonesAct first erase everything on their
 * layer with Clear, then, when switched on, build solid hatches per area or closed outlines per
 * zone loop from the reading Site returns, coloured through Paint. SheetAct adds a layout with a
 * viewport centred by Middle and scaled from the site's millimetres per unit, plus an MText legend
 * built by Legend.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SiteUse;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>What the drawing holds of the Usage Plan now.</summary>
    internal sealed class PlanState
    {
        /// <summary>The areas coloured by their usage.</summary>
        public int Fills;
        /// <summary>The zones drawn dashed.</summary>
        public int Zones;
        /// <summary>A layout named Usage Plan is in the drawing.</summary>
        public bool HasSheet;
    }

    /// <summary>
    /// The Usage Plan over the drawing in front: each area coloured in its usage's colour (a
    /// solid fill of its outline on its own layer, under everything, nothing drawn changed),
    /// the usage zones drawn dashed on a printing layer of their own, and a layout of its own,
    /// 1:200 on A3, with the legend. Each act runs as LSUSAGEPLAN, so one Ctrl+Z takes it back,
    /// and says what it did through <c>said</c>.
    /// </summary>
    internal static class UsagePlan
    {
        /// <summary>
        /// The layer names are compared case-insensitively throughout, and Clear erases every
        /// model-space entity on these layers whatever its type.
        /// </summary>
        public const string FillLayer = "L-USAGE-PLAN";
        public const string ZoneLayer = "L-USAGE-PLAN-ZONE";
        public const string SheetName = "Usage Plan";
        /// <summary>
        /// This is the scale denominator and the A3 landscape paper size in millimetres; the
        /// viewport and legend positions in SheetAct are worked out from PaperW and PaperH.
        /// </summary>
        public const double SheetDen = 200, PaperW = 420, PaperH = 297;

        /// <summary>
        /// The invariant culture keeps the hex parsing and percentage text the same in any user
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static PlanState Now()
        {
            // When no document is open, a state of zero counts with no sheet is returned.
            var st = new PlanState();
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return st;
            try
            {
                Database db = doc.Database;
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        // Only hatches count as fills and only polylines as zones; other entity
                        // types on these layers are skipped here, though Clear still erases them.
                        if (e is Hatch && string.Equals(e.Layer, FillLayer, StringComparison.OrdinalIgnoreCase)) st.Fills++;
                        else if (e is Polyline && string.Equals(e.Layer, ZoneLayer, StringComparison.OrdinalIgnoreCase)) st.Zones++;
                    }
                    var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    st.HasSheet = layouts.Contains(SheetName);
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("UsagePlan.Now", ex); }
            return st;
        }

        /// <summary>Colour the areas by their usage, or take the colours off.</summary>
        public static void ColourAct(bool on, Action<string, bool> said)
        {
            Run(ActCommands.UsagePlan, said, doc =>
            {
                // Clear runs and commits its own transaction before the on/off branch, so
                // switching on replaces earlier fills rather than stacking new ones over them.
                int gone = Clear(doc.Database, FillLayer);
                if (!on) return gone == 0 ? "No colours were on the areas." : "The colours are off " + gone + " area" + (gone == 1 ? "" : "s") + ". Ctrl+Z puts them back.";
                var site = Site();
                // By this point the old fills are already erased, inside the same command.
                if (site == null) return "The site could not be read: nothing coloured.";
                int n = 0;
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Ensure(doc.Database, tr, FillLayer, false);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                    foreach (SiteArea a in site.Reading.Input.Areas)
                    {
                        // RoleOnly areas are skipped.
                        if (a == null || a.Shape == null || a.RoleOnly) continue;
                        // An area's own UsageId wins over RoleUsageId; an area with neither, or
                        // whose usage is not found, gets NoUsageColour.
                        string id = !string.IsNullOrEmpty(a.UsageId) ? a.UsageId : a.RoleUsageId;
                        Usage u = string.IsNullOrEmpty(id) ? null : Db.FindUsage(id);
                        string hex = u != null ? u.Colour : UsagePlanLegend.NoUsageColour;
                        // Fill returns false when no loop has at least three points, so n counts
                        // only the hatches actually made.
                        if (Fill(tr, ms, a.Shape.Loops, hex)) n++;
                    }
                    // Every entity on the fill layer, and not only the new hatches, is sent to the
                    // bottom of the draw order.
                    if (n > 0) DrawOrder(tr, ms, FillLayer);
                    tr.Commit();
                }
                return n + " area" + (n == 1 ? "" : "s") + " coloured by usage on " + FillLayer + " · nothing drawn changed · Ctrl+Z takes it back.";
            });
        }

        /// <summary>Draw the usage zones dashed, or take them off.</summary>
        public static void ZonesAct(bool on, Action<string, bool> said)
        {
            Run(ActCommands.UsagePlan, said, doc =>
            {
                int gone = Clear(doc.Database, ZoneLayer);
                if (!on) return gone == 0 ? "No zones were drawn." : "The dashed zones are off (" + gone + "). Ctrl+Z puts them back.";
                var site = Site();
                if (site == null) return "The site could not be read: no zone drawn.";
                int n = 0;
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The layer gets the DASHED linetype only when this call creates it; an
                    // existing layer is left as it is.
                    Ensure(doc.Database, tr, ZoneLayer, true);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                    foreach (SiteZone z in site.Reading.Input.Zones)
                    {
                        if (z == null || z.Shape == null) continue;
                        Usage u = string.IsNullOrEmpty(z.UsageId) ? null : Db.FindUsage(z.UsageId);
                        foreach (var loop in z.Shape.Loops)
                        {
                            // Each loop of three or more points becomes its own closed polyline,
                            // so a zone with two loops adds 2 to n, which counts outlines and not
                            // zones.
                            if (loop == null || loop.Count < 3) continue;
                            var pl = new Polyline();
                            // A bulge of 0 gives straight segments, and Closed joins the last
                            // vertex back to the first without that vertex being repeated.
                            for (int i = 0; i < loop.Count; i++) pl.AddVertexAt(i, new Point2d(loop[i].X, loop[i].Y), 0, 0, 0);
                            pl.Closed = true;
                            pl.Layer = ZoneLayer;
                            pl.Color = Paint(u != null ? u.Colour : UsagePlanLegend.NoUsageColour);
                            ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                            n++;
                        }
                    }
                    tr.Commit();
                }
                return n == 0 ? "No usage zone in this drawing yet — LSZONE draws one on L-USAGE."
                    : n + " zone outline" + (n == 1 ? "" : "s") + " drawn dashed on " + ZoneLayer + " · Ctrl+Z takes them back.";
            });
        }

        /// <summary>Make the Usage Plan layout: the site at 1:200 on A3, with the legend in the mode asked for.</summary>
        public static void SheetAct(int legendMode, Action<string, bool> said)
        {
            Run(ActCommands.UsageSheet, said, doc =>
            {
                Database db = doc.Database;
                // Now opens its own read transaction, and a second Usage Plan layout is refused.
                if (Now().HasSheet) return "A layout named " + SheetName + " is already in this drawing.";
                var site = Site();
                var lm = LayoutManager.Current;
                string legend;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    ObjectId lid = lm.CreateLayout(SheetName);
                    var lay = (Layout)tr.GetObject(lid, OpenMode.ForWrite);
                    var paper = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
                    // A null site or a non-positive MmPerU falls back to 1000 millimetres per
                    // unit; a null site also leaves the legend empty and lets Middle use the
                    // drawing extents.
                    double mmPerUnit = site != null && site.Reading.MmPerU > 0 ? site.Reading.MmPerU : 1000;
                    // The viewport: the site's middle at 1:200, filling the sheet left of the legend.
                    double vw = PaperW - 130, vh = PaperH - 20;
                    Point2d mid = Middle(site, db);
                    var vp = new Viewport
                    {
                        CenterPoint = new Point3d(10 + vw / 2, 10 + vh / 2, 0), Width = vw, Height = vh,
                        ViewCenter = mid, ViewTarget = Point3d.Origin, ViewDirection = Vector3d.ZAxis,
                    };
                    paper.AppendEntity(vp); tr.AddNewlyCreatedDBObject(vp, true);
                    // CustomScale is paper millimetres per drawing unit; with 1000 mm per unit,
                    // 1000 / 200 = 5 mm of paper per unit, which is 1:200. It and On are set only
                    // after the viewport has been appended.
                    vp.CustomScale = mmPerUnit / SheetDen;
                    vp.On = true;
                    // The legend, right of the plan.
                    legend = Legend(site, legendMode);
                    if (legend.Length > 0)
                    {
                        // The legend's top-left corner is at (305, 282) and its width is 105, so
                        // it ends 10 mm from the right edge of the paper.
                        var m = new MText { Contents = legend, Location = new Point3d(PaperW - 115, PaperH - 15, 0), TextHeight = 2.5, Width = 105,
                                            Attachment = AttachmentPoint.TopLeft };
                        paper.AppendEntity(m); tr.AddNewlyCreatedDBObject(m, true);
                    }
                    tr.Commit();
                }
                return "The layout " + SheetName + " is made: the site at 1:" + SheetDen.ToString("0", Inv) + " on A3"
                       + (legend.Length == 0 ? ", no legend" : ", with its legend") + " · the working sheets are not touched.";
            });
        }

        // The act run as its command (LSUSAGEPLAN, or LSUSAGESHEET for the sheet) in the drawing in front; its line goes to said.
        static void Run(string command, Action<string, bool> said, Func<Document, string> act)
        {
            // A null said becomes a no-op, so every later call can report without a check.
            Action<string, bool> say = said ?? ((s, b) => { });
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            // The flag passed to say is true for failures and false for the line an act returns.
            if (doc == null) { say("No drawing is open.", true); return; }
            try
            {
                ActCommands.Run(command, () =>
                {
                    try
                    {
                        // The active document is read again inside the command, falling back to
                        // the one captured before it started.
                        Document d = AcApp.DocumentManager.MdiActiveDocument ?? doc;
                        string line;
                        // The lock is held only while the act runs, and the act opens and commits
                        // its own transactions inside it.
                        using (d.LockDocument()) line = act(d);
                        // The site reading is dropped once more after the act has changed the
                        // drawing.
                        SiteNow.Forget();
                        say(line, false);
                    }
                    catch (Exception ex) { Fault.Note("UsagePlan", ex); say("The Usage Plan stopped: " + ex.Message, true); }
                });
            }
            catch (Exception ex) { Fault.Note("UsagePlan — " + command + " did not start", ex); say("It did not start: " + ex.Message, true); }
        }

        static SiteNow Site()
        {
            SiteNow.Forget();
            var s = SiteNow.Get(0);
            // Null is returned unless the reading and its input are both present, so callers test
            // only for null.
            return s != null && s.Reading != null && s.Reading.Input != null ? s : null;
        }

        // What is on the plan's layer is erased; the count of it.
        static int Clear(Database db, string layer)
        {
            // Model space is opened for read, and each entity on the layer is upgraded and erased
            // one by one in this transaction, which commits before the caller goes on.
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || !string.Equals(e.Layer, layer, StringComparison.OrdinalIgnoreCase)) continue;
                    e.UpgradeOpen(); e.Erase(); n++;
                }
                tr.Commit();
            }
            return n;
        }

        static bool Fill(Transaction tr, BlockTableRecord ms, List<List<LayPt>> loops, string hex)
        {
            // Null or short loops are dropped; the first remaining loop is made outermost and the
            // rest are default loops.
            var good = (loops ?? new List<List<LayPt>>()).Where(l => l != null && l.Count >= 3).ToList();
            if (good.Count == 0) return false;
            var h = new Hatch();
            h.SetDatabaseDefaults();
            h.Layer = FillLayer;
            h.Color = Paint(hex);
            // 255 × 0.55 rounds to an alpha of 140 out of 255.
            h.Transparency = new Transparency((byte)Math.Round(255 * 0.55));
            ms.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
            h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            h.Associative = false;
            for (int i = 0; i < good.Count; i++)
            {
                var verts = new Point2dCollection();
                var bulges = new DoubleCollection();
                foreach (var p in good[i]) { verts.Add(new Point2d(p.X, p.Y)); bulges.Add(0); }
                // Each loop is closed by repeating its first point with a zero bulge, which keeps
                // the vertex and bulge counts equal.
                verts.Add(new Point2d(good[i][0].X, good[i][0].Y)); bulges.Add(0);
                h.AppendLoop(i == 0 ? HatchLoopTypes.Outermost : HatchLoopTypes.Default, verts, bulges);
            }
            // The fill is computed from the loops once they have all been appended.
            h.EvaluateHatch(true);
            return true;
        }

        // The fills go under everything else drawn.
        static void DrawOrder(Transaction tr, BlockTableRecord ms, string layer)
        {
            // An empty layer returns before the draw-order table is opened for write.
            var ids = new ObjectIdCollection();
            foreach (ObjectId id in ms)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e != null && string.Equals(e.Layer, layer, StringComparison.OrdinalIgnoreCase)) ids.Add(id);
            }
            if (ids.Count == 0) return;
            var dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
            dot.MoveToBottom(ids);
        }

        static void Ensure(Database db, Transaction tr, string name, bool dashed)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer of that name is returned untouched, whatever its linetype.
            if (lt.Has(name)) return;
            lt.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name };
            if (dashed)
            {
                var lts = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                // A failed linetype load is swallowed, and the layer is then made without DASHED.
                if (!lts.Has("DASHED")) { try { db.LoadLineTypeFile("DASHED", "acadiso.lin"); } catch { } }
                if (lts.Has("DASHED")) rec.LinetypeObjectId = lts["DASHED"];
            }
            lt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
        }

        static Color Paint(string hex)
        {
            // A colour that NormHex cannot read falls back to NoUsageColour; the first character
            // is dropped before parsing, so "#336699" gives red 51, green 102 and blue 153.
            string h = ItemColours.NormHex(hex) ?? UsagePlanLegend.NoUsageColour;
            int v = int.Parse(h.Substring(1), NumberStyles.HexNumber, Inv);
            return Color.FromRgb((byte)(v >> 16 & 0xFF), (byte)(v >> 8 & 0xFF), (byte)(v & 0xFF));
        }

        // The middle of the plot, else of the areas, else of the drawing.
        static Point2d Middle(SiteNow site, Database db)
        {
            // The bounding-box centre is used, not the centroid: points (0,0) and (40,10) give
            // (20,5). Area points are used only when the plot gave none.
            var pts = new List<LayPt>();
            if (site != null)
            {
                var inp = site.Reading.Input;
                if (inp.Plot != null) foreach (var l in inp.Plot.Loops) pts.AddRange(l);
                if (pts.Count == 0) foreach (var a in inp.Areas) if (a != null && a.Shape != null) foreach (var l in a.Shape.Loops) pts.AddRange(l);
            }
            if (pts.Count > 0)
                return new Point2d((pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, (pts.Min(p => p.Y) + pts.Max(p => p.Y)) / 2);
            // When reading the extents throws, the view is centred on the origin.
            try { return new Point2d((db.Extmin.X + db.Extmax.X) / 2, (db.Extmin.Y + db.Extmax.Y) / 2); } catch { return Point2d.Origin; }
        }

        // The legend as MText: each usage with its area (and share of the open space), then the zones.
        static string Legend(SiteNow site, int mode)
        {
            // The legend is empty with no site, with the legend mode off, or when the figures are
            // missing or flagged NoPlot.
            if (site == null || mode == UsagePlanLegend.ModeOff || site.Figures == null || site.Figures.NoPlot) return "";
            var rows = UsagePlanLegend.Rows(site.Figures, Db.FindUsage);
            var zones = UsagePlanLegend.Zones(site.Figures, Db.FindUsage);
            // Shares are taken against the sum of the rows, so rows of 300 and 100 read 75.0% and
            // 25.0%; they are added only in ModePct and when that sum is above zero.
            double all = rows.Sum(r => r.Raw);
            var lines = new List<string> { "USAGE PLAN" };
            foreach (var r in rows)
                lines.Add((r.Code ?? "") + "  " + (r.Name ?? "") + "  " + site.Text(r.Raw) + " " + site.AreaUnit
                          + (mode == UsagePlanLegend.ModePct && all > 0 ? "  " + (r.Raw / all * 100).ToString("0.0", Inv) + "%" : ""));
            if (zones.Count > 0)
            {
                lines.Add("");
                foreach (var z in zones) lines.Add((z.Name ?? "") + "  " + site.Text(z.Raw) + " " + site.AreaUnit);
            }
            lines.Add("");
            lines.Add(UsagePlanLegend.Summary(site.Figures));
            // Lines are joined by the MText paragraph break \P, and backslashes are escaped before
            // the braces so that the escapes added for braces are not doubled; names then cannot
            // act as MText formatting codes.
            return string.Join("\\P", lines.Select(l => l.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}")).ToArray());
        }
    }
}
