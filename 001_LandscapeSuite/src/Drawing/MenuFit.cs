/*
 * Inspects the pickfirst selection to decide whether suite items, other items, or both should be
 * offered. Of starts with both flags true and leaves them that way on any early exit.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    internal static class MenuFit
    {
        /// <summary>
        /// Selections larger than this are not inspected, and both flags stay true.
        /// </summary>
        internal const int MostRead = 400;

        internal static void Of(Document doc, out bool ours, out bool theirs)
        {
            ours = true;
            theirs = true;
            if (doc == null || RedoGuard.Armed) return;

            ObjectId[] ids = null;
            try
            {
                PromptSelectionResult r = doc.Editor.SelectImplied();
                if (r.Status == PromptStatus.OK && r.Value != null) ids = r.Value.GetObjectIds();
            }
            catch { ids = null; }
            if (ids == null || ids.Length == 0 || ids.Length > MostRead) return;

            bool o = false, t = false;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        Entity e;
                        try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                        catch { continue; }
                        if (e == null) continue;
                        // Only block references and hatches take part. A selection of just lines
                        // leaves both defaults.
                        if (!(e is BlockReference) && !(e is Hatch)) continue;
                        string bid;
                        // An entity with a non-empty block id counts as ours, and any other counts
                        // as theirs. For example, one tagged block and one untagged hatch give
                        // ours and theirs both true.
                        if (HatchPlacer.TryReadBlockId(e, out bid) && !string.IsNullOrEmpty(bid)) o = true;
                        else t = true;
                        // The loop stops once both are found, because nothing further can change
                        // the result.
                        if (o && t) break;
                    }
                    tr.Commit();
                }
            }
            catch { return; }
            if (!o && !t) return;
            ours = o;
            theirs = t;
        }
    }
}
