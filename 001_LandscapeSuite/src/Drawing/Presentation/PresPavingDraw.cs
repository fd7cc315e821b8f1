using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.Drawing.Presentation
{
    /// <summary>
    /// The paving's look: each hard area poured in its own colour and finish on its own fill layer
    /// (the layer's description carries the colour, so the state's table tones it), its edge on a
    /// joint layer, and the lit and dark edges the hour throws. Everything drawn carries LS_PRES_HS
    /// with the area it stands for and the area's signature, so a redraw keeps an area that has not
    /// changed, draws again one that has, and sweeps away the look of one that is gone.
    /// </summary>
    public static class PresPavingDraw
    {
        public const string App = PresPaving.AppName;

        /// <summary>The layer made once per redraw (tracked in <paramref name="ensured"/>), with its
        /// description set when one is given.</summary>
        public static void EnsureLayer(Database db, Transaction tr, HashSet<string> ensured, string name, string desc)
        {
            if (string.IsNullOrEmpty(name) || (ensured != null && ensured.Contains(name))) return;
            ObjectId id = LayerState.Ensure(db, tr, name, 0);
            if (desc != null && !id.IsNull)
            {
                var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!string.Equals(l.Description ?? "", desc, StringComparison.Ordinal))
                {
                    l.UpgradeOpen();
                    l.Description = desc;
                }
            }
            if (ensured != null) ensured.Add(name);
        }

        /// <summary>The paving's layers in the drawing, each with its description.</summary>
        public static List<KeyValuePair<string, string>> Layers(Database db, Transaction tr)
        {
            var o = new List<KeyValuePair<string, string>>();
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId id in lt)
            {
                try
                {
                    var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // The kerbs' look shares the prefix; its layers carry no paving description and
                    // the table passes over them.
                    if (PresPaving.IsOurs(l.Name)) o.Add(new KeyValuePair<string, string>(l.Name, l.Description ?? ""));
                }
                catch { }
            }
            return o;
        }

        /// <summary>Every piece of the paving's look, in every layout.</summary>
        public static int EraseAll(Database db, Transaction tr)
        {
            int n = 0;
            foreach (var kv in Drawn(db, tr))
                foreach (ObjectId id in kv.Value)
                {
                    try { tr.GetObject(id, OpenMode.ForWrite).Erase(); n++; }
                    catch (Exception ex) { Fault.Note("PresPavingDraw.EraseAll — unlock the LS-PRES-HS layers", ex); }
                }
            return n;
        }

        /// <summary>The look of every hard area of the scene, at the hour.</summary>
        public static PresPavingReport Redraw(Database db, Transaction tr, PresScene scene, int hour)
        {
            var sw = Stopwatch.StartNew();
            var rep = new PresPavingReport();
            Dictionary<string, List<ObjectId>> drawn = Drawn(db, tr);
            Dictionary<string, string> sigs = DrawnSigs(tr, drawn);
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ensured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LayPt shift = PresPaving.EdgeShiftMm(hour);
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            foreach (PresHardArea a in scene == null ? new List<PresHardArea>() : scene.Hard)
            {
                if (a == null || a.InBlock || a.LoopsMm == null || a.LoopsMm.Count == 0) continue;
                rep.Areas++;
                live.Add(a.Handle);
                if (a.Grey) rep.Grey++;
                if (a.Mix && !a.Laid) rep.MixFirst++;
                string was;
                if (sigs.TryGetValue(a.Handle, out was) && was == a.Sig) { rep.Kept++; continue; }
                try
                {
                    Erase(tr, drawn, a.Handle);
                    Draw(db, tr, space, a, shift, ensured);
                    rep.Drawn++;
                }
                catch (Exception ex)
                {
                    rep.Left++;
                    Fault.Note("PresPavingDraw — " + (a.ItemName ?? "a hard area") + " was not drawn", ex);
                }
            }
            // The looks whose area is gone.
            foreach (var kv in drawn)
                if (!live.Contains(kv.Key)) { rep.Swept += Erase(tr, drawn, kv.Key); }
            try { rep.Blocks = CarParkBlocks(db, tr); } catch { }
            try { string lo; rep.Plot = PlotCheck(db, tr, out lo); } catch { rep.Plot = ""; }
            rep.Millis = sw.ElapsedMilliseconds;
            return rep;
        }

        /// <summary>Why the paving would not print as it shows — plot transparency off, or a table
        /// that prints black — with the first layout it is so on; "" when it prints.</summary>
        public static string PlotCheck(Database db, Transaction tr, out string layout)
        {
            layout = "";
            var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry de in dict)
            {
                var lo = tr.GetObject(de.Value, OpenMode.ForRead) as Layout;
                if (lo == null || string.Equals(lo.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                if (!lo.PlotTransparency) { layout = lo.LayoutName; return PresPaving.PlotOffWords(lo.LayoutName); }
                string ctb = lo.CurrentStyleSheet ?? "";
                if (ctb.Length > 0 && Core.Tables.TableFace.CtbPrintsBlack(ctb)) { layout = lo.LayoutName; return PresPaving.MonochromeWords(lo.LayoutName, ctb); }
            }
            return "";
        }

        /// <summary>Whether the drawing was ever given the paving's look (its layers are there).</summary>
        public static bool EverDressed(Database db)
        {
            if (db == null) return false;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    bool any = Layers(db, tr).Any(kv => kv.Key.StartsWith(PresPaving.Prefix, StringComparison.OrdinalIgnoreCase)
                        && (kv.Value ?? "").StartsWith("lshs:", StringComparison.Ordinal));
                    tr.Commit();
                    return any;
                }
            }
            catch { return false; }
        }

        /// <summary>The hard areas' health: how many are dressed, the mixes not laid (their hatches
        /// added to <paramref name="mixes"/>), the items with a typed colour only, and the plot check.</summary>
        public static PresHardHealth Health(PresScene scene, List<ObjectId> mixes)
        {
            var h = new PresHardHealth();
            if (scene == null) return h;
            foreach (PresHardArea a in scene.Hard)
            {
                if (a == null || a.InBlock) continue;
                h.Areas++;
                if (!a.TopId.IsNull) h.Dressed++;
                if (a.Mix && !a.Laid) { h.MixNotLaid++; if (mixes != null) mixes.Add(a.HatchId); }
                if (a.Grey && !h.GreyItems.Contains(a.ItemName ?? ""))
                {
                    if (h.GreyItems.Count == 0) { h.GreyFirstItemId = a.ItemId ?? ""; h.GreyFirstVariant = a.VariantKey ?? ""; }
                    h.GreyItems.Add(a.ItemName ?? "");
                }
            }
            h.PlotWords = scene.PlotWords ?? "";
            h.PlotLayout = scene.PlotLayout ?? "";
            return h;
        }

        /// <summary>The first fill drawn for each area, by the area's handle.</summary>
        internal static Dictionary<string, ObjectId> DrawnTops(Database db, Transaction tr)
        {
            var o = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Drawn(db, tr))
                foreach (ObjectId id in kv.Value)
                {
                    if (Word(tr.GetObject(id, OpenMode.ForRead), "K:") != "fill") continue;
                    o[kv.Key] = id;
                    break;
                }
            return o;
        }

        // ---------------------------------------------------------------- drawing

        private static void Draw(Database db, Transaction tr, BlockTableRecord space, PresHardArea a, LayPt shift, HashSet<string> ensured)
        {
            double k = a.MmPerU > 0 ? a.MmPerU : 1;
            PaveColour c = a.Colours != null && a.Colours.Count > 0 ? a.Colours[0] : new PaveColour();
            PaveFinish f = a.Finish ?? new PaveFinish();
            string word = PresPaving.ItemWord(a.ItemName);
            int shade = PresPavingTiles.AreaShade(a.Handle);

            string fill = PresPaving.FillLayer(word, c, f, shade);
            EnsureLayer(db, tr, ensured, fill, PresPaving.FillDesc(c, f, shade));
            var h = new Hatch();
            h.SetDatabaseDefaults(db);
            h.Layer = fill;
            h.Elevation = a.Elevation;
            space.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            for (int i = 0; i < a.LoopsMm.Count; i++)
                h.AppendLoop(Loop(a.LoopsMm[i], k, i == 0 ? HatchLoopTypes.External : HatchLoopTypes.Outermost));
            h.EvaluateHatch(true);
            Tag(db, tr, h, a, "fill");

            string joint = PresPaving.JointLayer(word, c, f);
            EnsureLayer(db, tr, ensured, joint, PresPaving.JointDesc(c, f));
            EnsureLayer(db, tr, ensured, PresPaving.EdgeLit, null);
            EnsureLayer(db, tr, ensured, PresPaving.EdgeDark, null);
            foreach (IList<LayPt> loop in a.LoopsMm)
            {
                Edge(db, tr, space, a, loop, k, new LayPt(0, 0), joint, "joint");
                // The lit edge toward the light, the dark one away from it.
                Edge(db, tr, space, a, loop, k, shift, PresPaving.EdgeLit, "lit");
                Edge(db, tr, space, a, loop, k, new LayPt(-shift.X, -shift.Y), PresPaving.EdgeDark, "dark");
            }
        }

        private static HatchLoop Loop(IList<LayPt> mm, double k, HatchLoopTypes t)
        {
            var l = new HatchLoop(t);
            foreach (LayPt p in mm) l.Polyline.Add(new BulgeVertex(new Point2d(p.X / k, p.Y / k), 0));
            l.Polyline.Add(new BulgeVertex(new Point2d(mm[0].X / k, mm[0].Y / k), 0));
            return l;
        }

        private static void Edge(Database db, Transaction tr, BlockTableRecord space, PresHardArea a, IList<LayPt> mm,
            double k, LayPt shiftMm, string layer, string kind)
        {
            if (mm == null || mm.Count < 3) return;
            var pl = new Polyline(mm.Count);
            pl.SetDatabaseDefaults(db);
            for (int i = 0; i < mm.Count; i++)
                pl.AddVertexAt(i, new Point2d((mm[i].X + shiftMm.X) / k, (mm[i].Y + shiftMm.Y) / k), 0, 0, 0);
            pl.Closed = true;
            pl.Elevation = a.Elevation;
            pl.Layer = layer;
            space.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            Tag(db, tr, pl, a, kind);
        }

        private static void Tag(Database db, Transaction tr, Entity e, PresHardArea a, string kind)
        {
            SetOut.SetOutStore.SetWords(db, tr, e, App,
                new[] { "P:" + a.Handle, "S:" + a.Sig, "K:" + kind, "V:" + PresPaving.Version }, "a hard area's look");
        }

        // ---------------------------------------------------------------- what is drawn

        /// <summary>Every entity carrying the paving's XData, in every layout, by the area it stands for.</summary>
        private static Dictionary<string, List<ObjectId>> Drawn(Database db, Transaction tr)
        {
            var o = new Dictionary<string, List<ObjectId>>(StringComparer.OrdinalIgnoreCase);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId bid in bt)
            {
                BlockTableRecord space;
                try { space = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead); } catch { continue; }
                if (!space.IsLayout) continue;
                foreach (ObjectId id in space)
                {
                    if (id.IsErased) continue;
                    string cls;
                    try { cls = id.ObjectClass.DxfName; } catch { continue; }
                    if (cls != "HATCH" && cls != "LWPOLYLINE") continue;
                    string p = Word(tr.GetObject(id, OpenMode.ForRead), "P:");
                    if (p == null) continue;
                    List<ObjectId> l;
                    if (!o.TryGetValue(p, out l)) o[p] = l = new List<ObjectId>();
                    l.Add(id);
                }
            }
            return o;
        }

        private static Dictionary<string, string> DrawnSigs(Transaction tr, Dictionary<string, List<ObjectId>> drawn)
        {
            var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in drawn)
            {
                // An area counts as drawn at a signature only when every piece of it carries that one.
                string sig = null; bool same = true;
                foreach (ObjectId id in kv.Value)
                {
                    string s = Word(tr.GetObject(id, OpenMode.ForRead), "S:") ?? "";
                    if (sig == null) sig = s; else if (sig != s) same = false;
                }
                if (same && sig != null) o[kv.Key] = sig;
            }
            return o;
        }

        private static int Erase(Transaction tr, Dictionary<string, List<ObjectId>> drawn, string handle)
        {
            List<ObjectId> l;
            if (!drawn.TryGetValue(handle ?? "", out l)) return 0;
            int n = 0;
            foreach (ObjectId id in l)
            {
                if (id.IsErased) continue;
                try { tr.GetObject(id, OpenMode.ForWrite).Erase(); n++; }
                catch (Exception ex) { Fault.Note("PresPavingDraw — an old piece of the look stayed (its layer is locked)", ex); }
            }
            return n;
        }

        /// <summary>One word of an entity's LS_PRES_HS XData, by its mark; null when it has none.</summary>
        private static string Word(DBObject o, string mark)
        {
            try
            {
                using (ResultBuffer rb = o.GetXDataForApplication(App))
                {
                    if (rb == null) return null;
                    foreach (TypedValue tv in rb)
                    {
                        string s = tv.Value as string;
                        if (s != null && s.StartsWith(mark, StringComparison.Ordinal)) return s.Substring(mark.Length);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>The car park blocks in Model: their paving is their own and is not poured here.</summary>
        private static int CarParkBlocks(Database db, Transaction tr)
        {
            int n = 0;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br != null && (br.Name ?? "").StartsWith(PresPaving.CarParkBlockPrefix, StringComparison.OrdinalIgnoreCase)) n++;
            }
            return n;
        }
    }
}
