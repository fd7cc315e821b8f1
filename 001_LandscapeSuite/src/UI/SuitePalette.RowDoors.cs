using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A Δ row's Show and Tag Them in one drawing, the tags' codes re-taken when a drawing comes
    /// to the front, and what the Change Item window is told before it keeps a look.
    /// </summary>
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// Show: the row's things in that drawing lit where they stand (by the leg's handles, else
        /// the item's placed ones); nothing is changed. False: the list needs no refill.
        /// </summary>
        private bool DoorShow(string key, string path)
        {
            Problem pr = KeyIn(_deltaLast, key);
            Document doc = string.IsNullOrEmpty(path) ? AcApp.DocumentManager.MdiActiveDocument : DrawingFactsReader.OpenDocFor(path);
            if (doc == null) { Flash(Path.GetFileName(path ?? "") + " is not open — Open & Fix opens it."); return false; }
            var docs = AcApp.DocumentManager;
            if (!ReferenceEquals(docs.MdiActiveDocument, doc)) docs.MdiActiveDocument = doc;
            var ids = new List<ObjectId>();
            DeltaLeg leg = pr == null ? null : LegOf(pr, doc.Name);
            if (leg != null && leg.Handles != null && leg.Handles.Count > 0) ids = IdsOfHandles(doc, leg.Handles);
            if (ids.Count == 0 && pr != null)
            {
                var parts = pr.Parts != null && pr.Parts.Count > 0 ? pr.Parts : new List<Problem> { pr };
                foreach (Problem p in parts) ids.AddRange(InstancesOf(doc, p, null));
            }
            if (ids.Count == 0)
            {
                Log("Δ › nothing of this row is in " + Path.GetFileName(doc.Name ?? "") + " any more — the list re-reads on the next settle.");
                return false;
            }
            string what = pr == null ? "this row" : (pr.Subject ?? "this row");
            Lights.Show(doc, ids.Distinct().ToList(), LightCase.HealthShow, LightLook.ShowChip(what, ids.Count), null);
            FocusDrawing();
            Log("Δ › " + ids.Count + " lit in " + Path.GetFileName(doc.Name ?? "") + " — Esc clears.");
            return false;
        }

        /// <summary>
        /// Tag Them: the untagged things of the row's item (of each item, for a folded row) in
        /// the drawing go to one Tag Selected run — its own preview and one undo.
        /// </summary>
        private bool DoorTagThem(Problem pr, Document doc)
        {
            if (pr == null || doc == null) return false;
            var docs = AcApp.DocumentManager;
            if (!ReferenceEquals(docs.MdiActiveDocument, doc)) docs.MdiActiveDocument = doc;
            var blocks = new HashSet<ObjectId>();
            var hatches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parts = pr.Parts != null && pr.Parts.Count > 0 ? pr.Parts : new List<Problem> { pr };
            var ids = new List<ObjectId>();
            foreach (Problem p in parts) ids.AddRange(InstancesOf(doc, p, null));
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    DBObject o = tr.GetObject(id, OpenMode.ForRead);
                    if (o is BlockReference) blocks.Add(id);
                    else if (o is Hatch) hatches.Add(o.Handle.ToString());
                }
                tr.Commit();
            }
            if (blocks.Count == 0 && hatches.Count == 0)
            {
                Log("Δ › nothing of this row is in " + Path.GetFileName(doc.Name ?? "") + " any more — the list re-reads on the next settle.");
                return true;
            }
            TagSelectedDoor(blocks, hatches);
            return false;
        }

        /// <summary>
        /// A drawing come to the front takes the project's codes on its tags when any tag wears
        /// another; while the drawing or a run is busy it is re-armed for the next settle.
        /// </summary>
        private void TagAutoRefreshOnActivate(Database db, string path)
        {
            if (db == null || string.IsNullOrEmpty(path)) return;
            if (Quiescence.Busy() || Quiescence.SuiteRunOn())
            {
                _tagRefreshRearm = path;
                ArmTagHealthTrail();
                return;
            }
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null || !ReferenceEquals(doc.Database, db)) return;
            string why;
            if (!ProjectStamp.ActiveDrawingIsJobs(out why)) return;
            int waiting;
            try { waiting = CalloutPlacer.CodesToRefresh(); }
            catch (Exception ex) { Fault.Note("SuitePalette.TagAutoRefreshOnActivate — the codes were not compared", ex); return; }
            if (waiting <= 0) return;
            ActCommands.Run(ActCommands.Recode, () =>
            {
                int n = CalloutPlacer.AutoRefreshOnOpen();
                if (n > 0) Log("tags › " + n + " tag" + (n == 1 ? "" : "s") + " in " + Path.GetFileName(path) + " took the project's codes.");
                RefreshCoverage(false);
            });
        }

        /// <summary>
        /// Why Keep (the blocks keep the look they wear, and it becomes the item's) must wait:
        /// the placed ones wear more than one block, so Health decides which first. Else the
        /// caller's own reason, or null when Keep may go ahead.
        /// </summary>
        private string KeepRefusal(BlockDef from, string otherwise)
        {
            if (from == null) return otherwise;
            var worn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (StyleConflict c in _conflicts ?? new List<StyleConflict>())
                if (c != null && c.Kind == "sym" && !c.Notice && string.Equals(c.DefId, from.Id, StringComparison.Ordinal) && !string.IsNullOrEmpty(c.Observed))
                    worn.Add(c.Observed);
            if (worn.Count > 1)
                return from.Name + "'s blocks wear " + worn.Count + " different symbols across the drawings — Health picks the one to keep";
            return otherwise;
        }

        /// <summary>The refusal when the symbol draws another way than the things it would go on; null when they agree.</summary>
        private string KindRefusal(BlockDef from, CategorySymbol sym)
        {
            if (from == null || sym == null) return null;
            CategorySymbol own = null;
            try { own = string.IsNullOrEmpty(from.SymbolId) ? null : Db.GetCategorySymbol(from.SymbolId); } catch { }
            if (own == null) return null;
            string placed = own.IsHatch ? ChangeItemKinds.Hatch : "block";
            string look = sym.IsHatch ? ChangeItemKinds.Hatch : "block";
            string crossed = ChangeItemKinds.CrossedWords(placed, look);
            return crossed == null ? null : (sym.Name ?? "the symbol") + " " + crossed + ". Pick one that draws as "
                + (placed == "block" ? "symbols" : "an area") + ", or change how it draws on its card first.";
        }
    }
}
