using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.Drawing.Walkways;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>
    /// A ramp or a flight of steps, laid between two clicks.
    ///
    /// Each end is a level. Each end's level comes from the level label
    /// beside the click (read back and reported), or else from a level you
    /// TYPE; the last typed level is offered again as the default. The
    /// lower click is the start: low→high.
    ///
    /// The flight's item is a hardscape item of the project, with a
    /// variant. It is picked from the project's list, taken from the
    /// selection already made, or remembered per kind from last time.
    /// Obstacles lists the hatches and identified blocks near the run.
    /// </summary>
    public static class AccessPlace
    {
        // The level you typed last time, offered as the default at the next prompt.
        static double _lastMm = double.NaN;

        // Messages go to the command line, prefixed with the command.
        public static string Len(double mm, double mmPerU, string unit) => CarParkPlacer.Len(mm, mmPerU, unit, true);
        public static string Lv(double mm, double mmPerU, string unit) => WalkwayLevels.LevelWord(mm, mmPerU, unit);
        internal static void Say(Editor ed, string cmd, string s)
        {
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + cmd + " › " + s); }
            catch { }
        }

        public sealed class Level { public double Mm; public string From = "typed"; public string Word = ""; }

        /// <summary>The level where a click is: the label beside it (read), else what you
        /// type. Null when you declined (the click is not laid).</summary>
        public static Level LevelAt(Document doc, Point3d wcs, double mmPerU, string unit,
            string cmd, string which)
        {
            var ed = doc.Editor; var db = doc.Database;
            double ink; try { ink = Ink.FactorOf(db); } catch { ink = 1.0; }
            // The search radius is the larger of five ink units and 300 mm in drawing units; with
            // 10 mm per unit and an ink factor of 2 that is max(10, 30) = 30 units. A non-positive
            // ink factor counts as 1.
            double search = Math.Max(5.0 * (ink > 0 ? ink : 1), 300.0 / mmPerU);
            string labelTxt; double mm;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // NaN from the label read means no label was found, and that is the only case
                // where the user is asked to type.
                mm = WalkwayEdit.LabelAt(db, tr, ed, wcs, search, mmPerU, out labelTxt);
                tr.Commit();
            }
            if (!double.IsNaN(mm))
            {
                Say(ed, cmd, "the " + which + ": " + Lv(mm, mmPerU, unit)
                    + " · read from the label \"" + labelTxt + "\" beside the click (in the drawing's unit unless it names its own).");
                return new Level { Mm = mm, From = "label", Word = labelTxt };
            }
            var po = new PromptDoubleOptions("\nNo level label at the " + which + " — type its level, in " + unit
                + (double.IsNaN(_lastMm) ? "" : " <" + Lv(_lastMm, mmPerU, unit) + ">") + ": ");
            // Enter is allowed only when a typed level is remembered; negative and zero levels are
            // real levels and stay allowed.
            po.AllowNone = !double.IsNaN(_lastMm); po.AllowNegative = true; po.AllowZero = true;
            var pr = ed.GetDouble(po);
            double mmt;
            // Enter reuses the remembered level, which is already in mm and so is not scaled
            // again.
            if (pr.Status == PromptStatus.None && !double.IsNaN(_lastMm)) mmt = _lastMm;
            else if (pr.Status == PromptStatus.OK) mmt = pr.Value * mmPerU;
            else { Say(ed, cmd, "no level at the " + which + " — nothing laid (a level is never guessed)."); return null; }
            // Only typed levels are remembered. A level read from a label never changes the
            // default.
            _lastMm = mmt;
            return new Level { Mm = mmt, From = "typed" };
        }

        public sealed class Clicks
        {
            public LayPt A, B;                // low end, high end
            public Level LA, LB;              // the levels of A and B
            /// <summary>
            /// A and B hold the corrected order, so Swapped is the only trace of which click came
            /// first.
            /// </summary>
            public bool Swapped;              // true when B is the lower
            /// <summary>
            /// Z is the first click's elevation even after a swap, since it is set before A and B
            /// are exchanged.
            /// </summary>
            public double Z;
        }

        /// <summary>Two clicks and their levels: click the bottom (or pick the item with
        /// Item), then its level; click the top, then its level. The low end is the click
        /// whose level is lower; the flight runs from it to the other. Null when a click
        /// was cancelled or a level was declined.</summary>
        public static Clicks TwoClicks(Document doc, string kind, string cmd, double mmPerU,
            string unit, ref Item item)
        {
            var ed = doc.Editor;
            bool steps = kind == "steps";
            string n1 = steps ? "bottom of the flight" : "low end of the ramp";
            string n2 = steps ? "top of the flight" : "high end of the ramp";
            Point3d p1;
            {
                PromptPointResult r;
                // Each Item keyword opens the chooser and then asks for the bottom click again, so
                // the user can change the item more than once.
                while (true)
                {
                    // The keyword is written into the message by hand, which is why
                    // AppendKeywordsToMessage is turned off.
                    var o = new PromptPointOptions("\nClick the " + n1 + (item == null ? " (no item yet: Item picks one)" : " (" + item.Words + ")") + " [Item]: ");
                    o.Keywords.Add("Item"); o.AppendKeywordsToMessage = false;
                    r = ed.GetPoint(o);
                    // Any status other than Keyword ends the loop. A cancelled Choose keeps the
                    // current item.
                    if (r.Status != PromptStatus.Keyword) break;
                    var nx = Choose(kind, item, ed, cmd);
                    if (nx != null) { item = nx; Say(ed, cmd, KindWord(kind) + " item: " + item.Words + "."); }
                }
                if (r.Status != PromptStatus.OK) return null;
                // GetPoint returns UCS coordinates, and the transform moves them into WCS so the
                // level lookup and LayPt use world X and Y.
                p1 = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            }
            Level l1 = LevelAt(doc, p1, mmPerU, unit, cmd, n1);
            if (l1 == null) return null;
            Point3d p2;
            {
                // The base point is given in UCS, so the WCS first click is mapped back for the
                // rubber-band line.
                var o = new PromptPointOptions("\nClick the " + n2 + ": ")
                {
                    UseBasePoint = true,
                    BasePoint = p1.TransformBy(ed.CurrentUserCoordinateSystem.Inverse())
                };
                var r = ed.GetPoint(o);
                if (r.Status != PromptStatus.OK) { Say(ed, cmd, "nothing laid."); return null; }
                p2 = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            }
            Level l2 = LevelAt(doc, p2, mmPerU, unit, cmd, n2);
            if (l2 == null) return null;

            var c = new Clicks
            {
                A = new LayPt(p1.X * mmPerU, p1.Y * mmPerU), B = new LayPt(p2.X * mmPerU, p2.Y * mmPerU),
                LA = l1, LB = l2, Z = p1.Z
            };
            // The low click is the start of the thing — the lay-between rule.
            if (l2.Mm < l1.Mm - 0.5)
            {
                var t = c.A; c.A = c.B; c.B = t;
                var tl = c.LA; c.LA = c.LB; c.LB = tl;
                c.Swapped = true;
                Say(ed, cmd, "your second click is the lower (" + Lv(l2.Mm, mmPerU, unit)
                    + " under " + Lv(l1.Mm, mmPerU, unit) + ") — it runs up from it to your first click.");
            }
            return c;
        }

        // ---------- the item ----------

        public sealed class Item
        {
            public string BlockId = "", VariantKey = "", VariantId = "", Name = "", Variant = "";
            public Dictionary<string, string> Vals = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// The Key is "block|variant" and is what Last later splits at the first '|'.
            /// </summary>
            public string Key { get { return BlockId + "|" + VariantKey; } }
            public string Words { get { return Name + (string.IsNullOrEmpty(Variant) ? "" : " " + Variant); } }
        }

        // The last item is remembered per kind.
        static string Setting(string kind) { return "pj_acc_last_" + (kind == "steps" ? "steps" : "ramp"); }
        public static string KindWord(string kind) { return HardKind.FlightWords[kind == "steps" ? 0 : 1]; }
        // Whether an item (with its variant) can never be a flight: HardKind decides.
        public static bool NeverAFlight(string itemId) { return NeverAFlight(itemId, null); }
        public static bool NeverAFlight(string itemId, string variantKey)
        {
            return HardKind.NeverAFlight(itemId, variantKey);
        }
        public static Item ItemOf(string blockId, string variantKey)
        {
            // A null or empty id gives no item, and this method never throws; database faults are
            // noted and give null.
            if (string.IsNullOrEmpty(blockId)) return null;
            try
            {
                var d = Db.BlockJobFirst(blockId);
                if (d == null) return null;
                var it = new Item { BlockId = d.Id, VariantKey = variantKey ?? "", Name = d.Name ?? "",
                                    Variant = HatchReplacer.VariantLabel(variantKey ?? "") };
                // Vals holds the variant's stored values, and VariantId is empty when none was
                // returned.
                it.Vals = Db.VariantValsOf(it.BlockId, it.VariantKey, out var vid); it.VariantId = vid ?? "";
                return it;
            }
            catch (Exception ex) { Fault.Note("AccessPlace.ItemOf", ex); return null; }
        }

        /// <summary>The item already selected when the command starts: the first
        /// selected hatch carrying an item id, when that item is a hardscape item
        /// that can be a flight. The selection is cleared.</summary>
        public static Item PickFirst(Document doc)
        {
            try
            {
                var r = doc.Editor.SelectImplied();
                if (r.Status != PromptStatus.OK || r.Value == null || r.Value.Count == 0) return null;
                string block = null; string variantKey = null;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in r.Value.GetObjectIds())
                    {
                        var hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                        if (hatch == null) continue;
                        using (var rb = hatch.GetXDataForApplication("LS_PLANT"))
                        {
                            if (rb == null) continue;
                            foreach (TypedValue tv in rb)
                                if (tv.TypeCode == 1000) { block = tv.Value as string; break; }
                        }
                        // The variant key comes from the same hatch as the id, because the loop
                        // stops on the first hatch that carries one.
                        variantKey = CountEngine.VariantKey(CountEngine.PlacementTags(hatch));
                        if (!string.IsNullOrEmpty(block)) break;
                    }
                    tr.Commit();
                }
                // The pre-selection is cleared even when it yields no item, so it does not carry
                // over to the next prompt.
                doc.Editor.SetImpliedSelection(new ObjectId[0]);
                if (string.IsNullOrEmpty(block)) return null;
                var def = Db.BlockJobFirst(block);
                if (def == null) return null;
                // The selected item must pass the same filters as the project's list.
                if (!string.IsNullOrEmpty(def.Domain)
                    && !string.Equals(def.Domain, "hard", StringComparison.OrdinalIgnoreCase))
                    return null;
                if (NeverAFlight(block, variantKey)) return null;
                return ItemOf(block, variantKey);
            }
            catch (Exception ex) { Fault.Note("AccessPlace.PickFirst", ex); return null; }
        }

        public static Item Last(string kind)
        {
            try
            {
                string k = Db.GetSetting(Setting(kind)) ?? "";
                // Returns null when there is no bar or the bar is first, so an empty block id is
                // never looked up.
                int i = k.IndexOf('|'); if (i <= 0) return null;
                return ItemOf(k.Substring(0, i), k.Substring(i + 1));
            }
            catch { return null; }
        }

        public static void Keep(string kind, Item it)
        {
            // Nothing is saved when no project is open, because the setting belongs to the
            // project.
            if (it == null || Db.CurrentProjectId().Length == 0) return;
            try { Db.SetSettingIfChanged(Setting(kind), it.Key); }
            catch (Exception ex) { Fault.Note("AccessPlace.Keep", ex); }
        }

        /// <summary>The project's hardscape items of this kind: a flight offers only
        /// the variants whose application is the kind's. When the project declares
        /// no variant of the kind, it says so and offers every hardscape look
        /// instead. Null when nothing was picked.</summary>
        public static Item Choose(string kind, Item now, Editor ed, string cmd)
        {
            SuitePalette view = PluginEntry.View;
            if (view == null)
            {
                Say(ed, cmd, "the project's items cannot be read here (the suite's engine is not running) — open Project Items once, then " + cmd + " again.");
                return null;
            }
            List<BlockDef> hard;
            try
            {
                hard = Db.GetJobBlocks().Where(b => b != null
                    && string.Equals(string.IsNullOrEmpty(b.Domain) ? "hard" : b.Domain, "hard", StringComparison.OrdinalIgnoreCase)
                    && !NeverAFlight(b.Id)).ToList();
            }
            catch (Exception ex)
            {
                Fault.Note("AccessPlace.Choose — the project's items", ex);
                hard = new List<BlockDef>();
            }
            string word = KindWord(kind);
            // Zero items can also come from a read failure, since the catch above leaves the list
            // empty.
            if (hard.Count == 0)
            {
                Say(ed, cmd, "No hardscape item is on this project. Make one on its card (Libraries ▸ Hardscape ▸ ＋ Add), add it to the project, give it a variant with the application " + word + ", then " + cmd + " again.");
                return null;
            }
            bool declared = false;
            foreach (var def in hard)
            {
                try
                {
                    // The first variant whose application matches the kind switches the picker to
                    // filtered mode for every item.
                    foreach (string vk in Db.GetDeclaredVariants(def.Id))
                        if (FlightOf(def.Id, vk) == word) { declared = true; break; }
                }
                catch { }
                if (declared) break;
            }
            if (!declared)
                Say(ed, cmd, "No hardscape variant on this project has the application " + word + " — every hardscape look is offered (give one the application " + word + " on its card to see only those).");
            // In filtered mode only variants of this kind are offered. Otherwise every variant
            // that is not excluded from flights is offered.
            Func<BlockDef, string, bool> offer = declared
                ? new Func<BlockDef, string, bool>((d, vk) => FlightOf(d.Id, vk) == word)
                : new Func<BlockDef, string, bool>((d, vk) => d != null && !NeverAFlight(d.Id, vk));
            var pick = view.PickFromProject("hard", word + " — Its Hardscape Item",
                "The " + word.ToLowerInvariant() + "'s hardscape item and variant (AP6): counted in the Hardscape schedule, its sizes the variant's (riser, going, width, landing, gradient, rails, groove), else the Code Profile's.",
                now == null ? "" : "Now: " + now.Words, "Use This " + word, null, offer);
            if (pick == null) return null;
            // The returned Item1 is the definition and Item2 the variant key.
            return ItemOf(pick.Item1.Id, pick.Item2);
        }

        static string FlightOf(string itemId, string vk) { return HardKind.FlightSort(itemId, vk); }

        public static List<AccessObstacle> Obstacles(Database db, LayPt a, LayPt b, double reachMm, double mmPerU)
        {
            var list = new List<AccessObstacle>();
            try
            {
                // The box around the run is padded by the reach and converted from mm back to
                // drawing units to compare with extents.
                double minX = (Math.Min(a.X, b.X) - reachMm) / mmPerU, minY = (Math.Min(a.Y, b.Y) - reachMm) / mmPerU;
                double maxX = (Math.Max(a.X, b.X) + reachMm) / mmPerU, maxY = (Math.Max(a.Y, b.Y) + reachMm) / mmPerU;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    int scanned = 0;
                    foreach (ObjectId id in ms)
                    {
                        if (id.IsErased) continue;
                        string dxf = id.ObjectClass.DxfName;
                        if (dxf != "HATCH" && dxf != "INSERT") continue;
                        // The scan stops after 20000 hatches and inserts, so very large drawings
                        // are judged on a partial list.
                        if (++scanned > 20000) break;
                        Entity e;
                        try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (e == null) continue;
                        // The add-in's own flight entities are skipped so the run does not block
                        // itself.
                        if (AccessDraw.IdOf(e).Length > 0) continue;                 // our own staging
                        if (!SafeExtents.TryGet(e, out var ext)) continue;
                        if (ext.MaxPoint.X < minX || ext.MinPoint.X > maxX
                            || ext.MaxPoint.Y < minY || ext.MinPoint.Y > maxY) continue;
                        string nm = NameOf(e);
                        var h = e as Hatch;
                        if (h != null)
                        {
                            // Each hatch loop with at least three points becomes its own obstacle,
                            // with points in mm.
                            try { foreach (var loop in LayHatch.Loops(h, mmPerU, null))
                                    if (loop != null && loop.Count >= 3)
                                        list.Add(new AccessObstacle { Name = nm, Loop = new List<LayPt>(loop) }); }
                            catch { }
                            continue;
                        }
                        // A block counts only when it carries an identity; its extents are the obstacle.
                        if (!HasIdentity(e)) continue;
                        list.Add(new AccessObstacle
                        {
                            Name = nm,
                            Loop = new List<LayPt> { new LayPt(ext.MinPoint.X * mmPerU, ext.MinPoint.Y * mmPerU),
                                new LayPt(ext.MaxPoint.X * mmPerU, ext.MinPoint.Y * mmPerU),
                                new LayPt(ext.MaxPoint.X * mmPerU, ext.MaxPoint.Y * mmPerU),
                                new LayPt(ext.MinPoint.X * mmPerU, ext.MaxPoint.Y * mmPerU) }
                        });
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("AccessPlace.Obstacles — the side with room is judged on what was read", ex); }
            return list;
        }

        static bool HasIdentity(Entity e)
        {
            try { using (var rb = e.GetXDataForApplication("LS_PLANT")) return rb != null; }
            catch { return false; }
        }

        static string NameOf(Entity e)
        {
            try
            {
                using (var rb = e.GetXDataForApplication("LS_PLANT"))
                    if (rb != null)
                    {
                        int seen = 0;
                        foreach (TypedValue tv in rb)
                            if (tv.TypeCode == 1000) { if (++seen == 2) { string nm = tv.Value as string; if (!string.IsNullOrEmpty(nm)) return nm; } }
                    }
            }
            catch { }
            // Blocks without a name also get this hatch wording.
            return "a hatch on " + e.Layer;
        }
    }
}
