/*
 * Carries out a side drawing's sheet plan on its paper layouts in one transaction, then renumbers
 * their tabs. Apply first finds the highest tab order already in use, so that created and copied
 * layouts land after every existing tab. It then runs each step in list order, looking layouts up
 * by name through IdOf. Layouts that are kept, renamed, created or copied pass through Ready,
 * which initialises only the current layout and only when it has no viewports. Retab then closes
 * any gaps, and the transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The layouts a SIDE drawing needs: kept, renamed, created, copied or erased
    /// as the sheet plan says, then numbered in tab order.
    /// </summary>
    internal static class SideLayouts
    {
        /// <summary>The paper layouts in TAB ORDER.</summary>
        internal static List<string> PaperNames(Database db, Transaction tr)
        {
            // Each entry pairs a tab order with a layout name, so that layouts sharing a tab order
            // still sort in a fixed order.
            var orders = new List<KeyValuePair<int, string>>();
            foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
            {
                if (e.Value.IsNull || e.Value.IsErased) continue;
                var lyt = tr.GetObject(e.Value, OpenMode.ForRead) as Layout;
                // Model space is skipped both by its ModelType flag and by the name "Model" in any
                // casing.
                if (lyt == null || lyt.ModelType || string.Equals(lyt.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                orders.Add(new KeyValuePair<int, string>(lyt.TabOrder, lyt.LayoutName));
            }
            // Sorting is by tab order, with an ordinal name comparison breaking ties. For example,
            // (2,"B"), (1,"C") and (2,"A") give C, A, B.
            return orders.OrderBy(k => k.Key).ThenBy(k => k.Value, StringComparer.Ordinal).Select(k => k.Value).ToList();
        }

        /// <summary>The drawing's own layout, by name — any casing AutoCAD might hold.</summary>
        internal static ObjectId IdOf(Database db, Transaction tr, string name)
        {
            // The first pass matches dictionary keys. The second pass opens each layout and
            // compares its LayoutName, which catches a layout whose key differs from its name.
            var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry e in dict)
                if (!e.Value.IsErased && string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase)) return e.Value;
            foreach (DBDictionaryEntry e in dict)
                if (!e.Value.IsErased && tr.GetObject(e.Value, OpenMode.ForRead) is Layout lyt
                    && string.Equals(lyt.LayoutName, name, StringComparison.OrdinalIgnoreCase)) return e.Value;
            // No match gives ObjectId.Null; only Erase checks for it.
            return ObjectId.Null;
        }

        /// <summary>Do the plan, then number the paper tabs in order.</summary>
        internal static void Apply(Database db, IList<SheetLayoutPlan.Step> steps)
        {
            if (db == null || steps == null) return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // nextTab ends one past the highest tab in use. For example, tabs 1, 2 and 5 give
                // 6, so the first new layout gets 6 and the next gets 7.
                int nextTab = 1;
                foreach (string p in PaperNames(db, tr))
                {
                    Layout l = (Layout)tr.GetObject(IdOf(db, tr, p), OpenMode.ForRead);
                    if (l.TabOrder >= nextTab) nextTab = l.TabOrder + 1;
                }
                foreach (var s in steps)
                {
                    switch (s.Act)
                    {
                        // Kept layouts are opened for write so that Ready can initialise them
                        // without an upgrade.
                        case SheetLayoutPlan.Do.Keep: Ready(db, tr, (Layout)tr.GetObject(IdOf(db, tr, s.Name), OpenMode.ForWrite)); break;
                        case SheetLayoutPlan.Do.Rename:
                        {
                            var lyt = (Layout)tr.GetObject(IdOf(db, tr, s.From), OpenMode.ForWrite);
                            // The comparison is ordinal, so a casing-only change still renames,
                            // while an identical name writes nothing.
                            if (!string.Equals(lyt.LayoutName, s.Name, StringComparison.Ordinal)) lyt.LayoutName = s.Name;
                            Ready(db, tr, lyt); break;
                        }
                        // The post-increment gives each new layout its own tab number.
                        case SheetLayoutPlan.Do.Create: Ready(db, tr, New(db, tr, s.Name, nextTab++)); break;
                        case SheetLayoutPlan.Do.CopyOf:
                        {
                            // A new layout, then the source sheet's page and paper copied into it.
                            var fresh = New(db, tr, s.Name, nextTab++);
                            // Ready runs on the empty new layout before the source's page settings
                            // and entities are copied into it.
                            Ready(db, tr, fresh);
                            CopyInto(db, tr, (Layout)tr.GetObject(IdOf(db, tr, s.From), OpenMode.ForRead), fresh);
                            break;
                        }
                        // Erase takes the plan's From name, not its Name.
                        case SheetLayoutPlan.Do.Erase: Erase(db, tr, s.From); break;
                    }
                }
                // Retab runs after every step so that erased layouts leave no gaps and new tabs
                // close up behind the existing ones.
                Retab(db, tr);
                tr.Commit();
            }
        }

        /// <summary>Number the paper layouts 1, 2, 3 … in their current tab order.</summary>
        private static void Retab(Database db, Transaction tr)
        {
            // A failure here is only noted. Apply still commits the changes the steps made.
            try
            {
                int tab = 1;
                foreach (string p in PaperNames(db, tr))
                {
                    Layout l = (Layout)tr.GetObject(IdOf(db, tr, p), OpenMode.ForRead);
                    // Tabs 1, 3 and 6 become 1, 2 and 3. A layout already on its number is left
                    // read-only.
                    if (l.TabOrder != tab)
                    {
                        l.UpgradeOpen();
                        l.TabOrder = tab;
                    }
                    tab++;
                }
            }
            catch (Exception ex) { Fault.Note("SideLayouts — the tab order", ex); }
        }

        private static Layout New(Database db, Transaction tr, string name, int tab)
        {
            // The paper space block record must be in the block table before the layout is bound
            // to it. FreePaperSpaceName receives bt.Has so it can test candidate names against the
            // table.
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var btr = new BlockTableRecord { Name = SheetLayoutPlan.FreePaperSpaceName(bt.Has) };
            ObjectId btrId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            var lyt = new Layout { LayoutName = name };
            lyt.AddToLayoutDictionary(db, btrId);
            tr.AddNewlyCreatedDBObject(lyt, true);
            // The tab order is set only after the layout is in the dictionary and the transaction.
            lyt.TabOrder = tab;
            return lyt;
        }

        /// <summary>True when <paramref name="lay"/> is the layout the database is
        /// showing — i.e. its paper space is the block table's *Paper_Space record.</summary>
        internal static bool IsCurrent(Database db, Transaction tr, Layout lay)
        {
            if (db == null || tr == null || lay == null) return false;
            try
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // The layout is current when its block record is the one the table holds under the
                // *Paper_Space name.
                return bt.Has(BlockTableRecord.PaperSpace)
                    && bt[BlockTableRecord.PaperSpace] == lay.BlockTableRecordId;
            }
            catch (Exception ex) { Fault.Note("SideLayouts.IsCurrent", ex); return false; }
        }

        /// <summary>Give the layout its view scaffolding — ONLY when it has no
        /// viewports yet, and only when it is the drawing's CURRENT layout; any
        /// other layout is left for AutoCAD to initialise when it is first shown.</summary>
        private static void Ready(Database db, Transaction tr, Layout lay)
        {
            try
            {
                // An existing viewport means the layout is already set up. An error while reading
                // viewports is swallowed and falls through to the current-layout check.
                var vps = lay.GetViewports();
                if (vps != null && vps.Count > 0) return;
            }
            catch { }
            if (!IsCurrent(db, tr, lay))
            {
                Fault.Act("SideLayouts: " + lay.LayoutName + " is not the side drawing's current layout - left for AutoCAD to initialise when shown");
                return;
            }
            try
            {
                // Kept and renamed layouts arrive open for write, so the upgrade happens only when
                // needed.
                if (!lay.IsWriteEnabled) lay.UpgradeOpen();
                lay.Initialize();
            }
            catch (Exception ex) { Fault.Note("SideLayouts - Layout.Initialize on " + lay.LayoutName, ex); }
        }

        private static void CopyInto(Database db, Transaction tr, Layout from, Layout to)
        {
            // The page goes across through a PlotSettings of its own, the paper's
            // entities by a deep clone.
            try
            {
                // The PlotSettings is built with the source's ModelType flag. It takes the
                // source's page, then hands it to the target, and is disposed by the using block.
                using (var ps = new PlotSettings(from.ModelType))
                {
                    ps.CopyFrom(from);
                    to.CopyFrom(ps);
                }
            }
            catch (Exception ex) { Fault.Note("SideLayouts — the page of " + from.LayoutName + " was not copied", ex); }
            // The entity copy has its own try block, so a failed page copy does not stop it.
            try
            {
                // The viewport the paper lists first stays behind; everything else
                // is carried across.
                var front = PaperViewport.ListedFirst(from);
                var ids = new ObjectIdCollection();
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(from.BlockTableRecordId, OpenMode.ForRead))
                    if (id != front && !(tr.GetObject(id, OpenMode.ForRead) is Viewport v && PaperViewport.Is(v, front))) ids.Add(id);
                // Nothing is cloned when only the front viewport was there.
                if (ids.Count > 0)
                {
                    var map = new IdMapping();
                    // The entities are deep-cloned into the target's paper block record. The
                    // IdMapping is not used afterwards.
                    db.DeepCloneObjects(ids, to.BlockTableRecordId, map, false);
                }
            }
            catch (Exception ex) { Fault.Note("SideLayouts — the paper of " + from.LayoutName + " was not copied", ex); }
        }

        /// <summary>Erase a layout nothing is meant to keep; left in place when it is
        /// the current paper space.</summary>
        private static void Erase(Database db, Transaction tr, string name)
        {
            try
            {
                ObjectId id = IdOf(db, tr, name);
                // A name with no layout leaves the drawing as it is.
                if (id.IsNull) return;
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // If the table has no *Paper_Space record, this is Null, and no layout is
                // protected by the check below.
                ObjectId paper = bt.Has(BlockTableRecord.PaperSpace) ? bt[BlockTableRecord.PaperSpace] : ObjectId.Null;
                // The erase runs in a nested transaction. Its changes last only if Apply's outer
                // transaction also commits.
                using (var eraser = db.TransactionManager.StartTransaction())
                {
                    var lyt = (Layout)eraser.GetObject(id, OpenMode.ForWrite);
                    ObjectId btrId = lyt.BlockTableRecordId;
                    // Returning here disposes the nested transaction without a commit, so nothing
                    // is erased.
                    if (btrId == paper) { Fault.Act("SideLayouts: the spare layout " + name + " is the current paper space — kept"); return; }
                    lyt.Erase();
                    // The layout's own paper block record goes with it, unless it is null or
                    // already erased.
                    if (!btrId.IsNull && !btrId.IsErased)
                    {
                        var btr = (BlockTableRecord)eraser.GetObject(btrId, OpenMode.ForWrite);
                        if (!btr.IsErased) btr.Erase();
                    }
                    eraser.Commit();
                }
            }
            catch (Exception ex) { Fault.Act("SideLayouts: the spare layout " + name + " was kept (" + ex.Message + ")"); }
        }
    }
}
