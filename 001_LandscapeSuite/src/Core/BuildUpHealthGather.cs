using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace LandscapeSuite.Core
{
    /// <summary>The I/O half of <see cref="BuildUpHealth"/>: the live count of the drawing in front and every drawing saved
    /// this session.</summary>
    public static class BuildUpHealthGather
    {
        /// <summary>Areas of one placing line: the stored figure; the row's handle list when the figure is gone; the piece's
        /// count, floor 1, when the list names none either.</summary>
        public static int AreasOf(int areas, int qty, string handles)
        {
            if (areas > 0) return areas;
            // Handles are space-separated, and extra spaces are ignored: "1A 2B  3C" gives 3.
            int n = string.IsNullOrWhiteSpace(handles) ? 0 : handles.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
            // Max(1, qty) still counts a piece whose qty is 0 or negative as one area, so it is
            // never dropped as unplaced.
            return n > 0 ? n : Math.Max(1, qty);
        }

        public static List<BuildUpHealth.Facts> Drawn()
        {
            var by = new Dictionary<string, BuildUpHealth.Facts>(StringComparer.Ordinal);
            var cats = Data.Db.GetCategoriesFlat();
            var hard = new Dictionary<string, Data.BlockDef>(StringComparer.Ordinal);
            Func<string, Data.BlockDef> hardDef = id =>   // only hardscape items qualify
            {
                if (string.IsNullOrEmpty(id)) return null;
                if (hard.TryGetValue(id, out var have)) return have;
                Data.BlockDef def = null;
                // Reads each id at most once. A miss or a read failure is cached as null, so a bad
                // id is not read again.
                try { var j = Data.Db.BlockJobFirst(id); if (j != null && string.Equals(Domain.RootName(j.CategoryId, cats), "Hardscape", StringComparison.OrdinalIgnoreCase)) def = j; }
                catch (Exception ex) { Fault.Note("BuildUpHealth — an item was not read", ex); }
                hard[id] = def;
                return def;
            };
            Action<string, string, string, int> add = (path, id, vk, n) =>
            {
                if (n <= 0 || string.IsNullOrEmpty(path)) return;
                var def = hardDef(id);
                if (def == null) return;                            // soft and site work have no stacks to read
                string key = id + "|" + vk;
                if (!by.TryGetValue(key, out var f)) { f = new BuildUpHealth.Facts { ItemId = id, VariantKey = vk ?? "", Name = BuildUpHealth.NameOf(def.Name, vk) }; by[key] = f; }
                // Adds rather than replaces, so several count rows for the same variant in one
                // drawing add up.
                f.AreasByPath[path] = (f.AreasByPath.TryGetValue(path, out var cur) ? cur : 0) + n;
            };
            string current = null;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // current stays null when no document is open or its name gives no path. Then no
                // saved row is skipped as the one in front.
                if (doc != null) current = DrawingPath.Saved(doc.Name);
                // The live count, not Db.GetDrawingCounts, for the drawing in front — the saved rows are what a placement last
                // wrote; the engine's survey is what is drawn.
                if (!string.IsNullOrEmpty(current))
                    foreach (var r in LiveCount.Rows() ?? new List<CountRow>())
                        if (r != null && r.IsArea && r.Registered && !string.IsNullOrEmpty(r.Id))
                            add(current, r.Id, CountEngine.VariantKey(r.Variant) ?? "", AreasOf(r.Areas, r.Qty, null));
            }
            catch (Exception ex) { Fault.Note("BuildUpHealth — the drawing in front was not read", ex); }
            foreach (var row in Data.Db.GetDrawingCounts(null))
            {
                // AreaM2 only gates the row here. The figure passed on is 0, so AreasOf falls back
                // to handles, then qty.
                if (row == null || string.IsNullOrEmpty(row.Path) || string.IsNullOrEmpty(row.ItemId) || row.AreaM2 <= 0) continue;
                // Normalising lets the skip below and the per-path keys match the live path,
                // however the row spelled it.
                string p; try { p = Path.GetFullPath(row.Path); } catch { p = row.Path; }   // one drawing, one spelling of its path
                if (current != null && string.Equals(p, current, StringComparison.OrdinalIgnoreCase)) continue;   // the live survey knows better
                add(p, row.ItemId, row.VariantKey ?? "", AreasOf(0, row.Qty, row.Handles));
            }
            var list = new List<BuildUpHealth.Facts>(by.Values);
            foreach (var f in list)
            {
                // Build-ups are read once per variant after merging, not once per drawing row.
                f.Stacks = BuildUpReads.Of(f.ItemId, f.VariantKey);
                var a = BuildUpReads.SectionHatchOf(f.ItemId, f.VariantKey);
                f.SectionPattern = a == null ? "" : a.Pattern ?? "";
                f.PlanPattern = BuildUpReads.PlanHatchOf(f.ItemId, f.VariantKey);
            }
            return list;
        }

        public static void Problems(ProblemList list)
        {
            if (list == null) return;
            // The section verdict on a band uses the same rule and material reads as the build-up card. Palette off: Bare.
            Func<Data.BuildUpLayer, string> sectionOf = l =>
            {
                var sec = BuildUps.SectionOf(l, null, Data.Db.FindBuildUpMaterial, BuildUps.MmPerUnit());
                // A section that is unset counts as no pattern, so the band is checked as having
                // none.
                return sec == null || !sec.IsSet ? null : sec.Pattern;
            };
            foreach (var p in BuildUpHealth.Rows(Drawn(), BuildUpReads.HasSection, BuildUpReads.InList, sectionOf, BuildUpHealth.IsHatchNotFound)) list.Add(p);
        }
    }
}
