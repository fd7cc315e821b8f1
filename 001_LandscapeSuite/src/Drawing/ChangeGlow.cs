using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The glow after a change: what the drawing held of some items before, what it holds after,
    /// and the objects that changed lit with a line and a chip (the Changed lights, gone with the
    /// next command).
    /// </summary>
    public static class ChangeGlow
    {
        /// <summary>Every object of the current space stamped with one of the items, each with
        /// the words of how it stands now (its item, layer, block and XData).</summary>
        public static Dictionary<ObjectId, string> Snapshot(Document doc, IEnumerable<string> itemIds)
        {
            var shot = new Dictionary<ObjectId, string>();
            if (doc == null || itemIds == null) return shot;
            var items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in itemIds) if (!string.IsNullOrEmpty(id)) items.Add(id);
            if (items.Count == 0) return shot;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in space)
                    {
                        if (id.IsErased) continue;
                        Entity e;
                        try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (e == null) continue;
                        string item = CountEngine.ItemKeyFromXData(e);
                        if (item == null || !items.Contains(item)) continue;
                        shot[id] = WordsOf(e, item);
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("ChangeGlow.Snapshot", ex); }
            return shot;
        }

        /// <summary>The objects of <paramref name="toId"/> after the change that were not there
        /// before, or stand otherwise than they did.</summary>
        public static List<ObjectId> Changed(Dictionary<ObjectId, string> before,
            Dictionary<ObjectId, string> after, string toId)
        {
            var changed = new List<ObjectId>();
            if (after == null) return changed;
            foreach (var kv in after)
            {
                if (!string.IsNullOrEmpty(toId) && !kv.Value.StartsWith(toId + "|", StringComparison.OrdinalIgnoreCase))
                    continue;
                string was;
                if (before == null || !before.TryGetValue(kv.Key, out was) || !string.Equals(was, kv.Value, StringComparison.Ordinal))
                    changed.Add(kv.Key);
            }
            return changed;
        }

        /// <summary>The line on the command line, and the changed objects lit with the chip.</summary>
        public static int Show(Document doc, List<ObjectId> ids, string line, string chip)
        {
            if (doc == null) return 0;
            if (!string.IsNullOrEmpty(line))
            {
                try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n"); }
                catch { }
            }
            if (ids == null || ids.Count == 0) return 0;
            try { return Lights.Changed(doc, ids, LightCase.Changed, chip); }
            catch (Exception ex) { Fault.Note("ChangeGlow.Show — nothing glows", ex); return 0; }
        }

        private static string WordsOf(Entity e, string item)
        {
            var sb = new StringBuilder();
            sb.Append(item).Append('|').Append(e.Layer ?? "");
            var br = e as BlockReference;
            if (br != null) sb.Append('|').Append(br.BlockTableRecord.ToString());
            try
            {
                ResultBuffer xd = e.XData;
                if (xd != null)
                    foreach (TypedValue tv in xd) sb.Append('|').Append(tv.TypeCode).Append(':').Append(Convert.ToString(tv.Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { }
            return sb.ToString();
        }
    }
}
