using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Draw More Like This (LSDRAWMORE): the thing picked — a plant, an area or a feature the suite
    /// placed — is read for its item, size and the run it was laid in, DrawMore decides the way the
    /// next one is placed, and that way starts on the same item (with the run's rule for a path).
    /// </summary>
    public static class DrawMoreRun
    {
        public static void Typed(Document doc, ObjectId[] pending)
        {
            if (doc == null) return;
            Editor ed = doc.Editor;
            ObjectId id = ObjectId.Null;
            if (pending != null)
                foreach (ObjectId p in pending) if (!p.IsNull && !p.IsErased) { id = p; break; }
            if (id.IsNull)
            {
                var o = new PromptEntityOptions("\n" + Brand.LinePrefix + " " + DrawMore.MenuWords + " — pick a plant, an area or a feature: ");
                PromptEntityResult r = ed.GetEntity(o);
                if (r.Status != PromptStatus.OK) return;
                id = r.ObjectId;
            }

            string itemId = null, name = null, size = "", variantKey = "", ruleText = null;
            bool hedge = false;
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                DBObject e = tr.GetObject(id, OpenMode.ForRead);
                if (CountEngine.PlantIdentity(e, out itemId, out name))
                {
                    Dictionary<string, string> tags = CountEngine.PlacementTags(e);
                    variantKey = CountEngine.VariantKey(tags) ?? "";
                    string s;
                    if (tags.TryGetValue("dimensions", out s)) size = s ?? "";
                    // The run it was laid in says the way it was laid: its rule, and whether it was a hedge.
                    PieceTag.Record pt = PieceTag.Read(e);
                    if (pt != null && !string.IsNullOrEmpty(pt.RunId))
                    {
                        RunRecord rec = RunRecords.Read(doc.Database, tr, pt.RunId);
                        if (rec != null)
                        {
                            hedge = string.Equals(rec.Kind, PlacingWays.Hedge, StringComparison.OrdinalIgnoreCase);
                            ruleText = rec.Rule;
                        }
                    }
                }
                tr.Commit();
            }
            if (string.IsNullOrEmpty(itemId))
            {
                Brand.Say(ed, DrawMore.Cmd + ": that was not placed by the suite — pick one of its plants, areas or features.");
                return;
            }

            PlacingType t = null;
            try { if (PlacingRun.TypeFor != null) t = PlacingRun.TypeFor(itemId, size, variantKey); }
            catch (Exception ex) { Fault.Note("DrawMoreRun — the item's type was not found", ex); }
            if (t == null)
            {
                t = new PlacingType { ItemId = itemId, Name = name ?? "", Size = size };
                try { if (PlacingRun.Resolve != null) t = PlacingRun.Resolve(t) ?? t; }
                catch (Exception ex) { Fault.Note("DrawMoreRun — the item was not resolved", ex); }
            }
            string kind = Core.Placing.PlacingKinds.Of(t);
            DrawMoreAnswer answer = DrawMore.Decide(kind, ruleText, hedge);
            Brand.Say(ed, DrawMore.Cmd + ": " + (t.Name ?? name ?? "") + " · " + answer.Why + ".");
            PlacingRun.DrawMoreOf(doc, answer.WayId, t, answer.Rule);
        }
    }
}
