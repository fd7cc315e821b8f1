using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Δ doors that act on more than one drawing (Fix All, Open &amp; Fix All, the unit of
    /// one drawing or of all), the data-only fix, and Name It on the things no item answers.
    /// </summary>
    public partial class SuitePalette : UserControl
    {
        private bool DoorFixAll(string key) { return FixEveryLeg(key, false); }

        private bool DoorOpenFixAll(string key) { return FixEveryLeg(key, true); }

        /// <summary>
        /// One row in every drawing it is found in, one after another through the batch: the
        /// open ones first, fixed and left open; with opening, the closed ones too — opened,
        /// fixed, saved and closed. Legs that wait (their unit first, a stale decision) stay out.
        /// </summary>
        private bool FixEveryLeg(string key, bool opening)
        {
            if (_unitBatch != null) { Flash("a batch is running — Esc stops it after the current drawing."); return false; }
            Problem pr = FindingFor(key);
            if (pr == null || pr.Drawings == null) { Flash("already done — nothing left to fix here."); return false; }
            var openNow = new List<string>();
            var toOpen = new List<string>();
            var waiting = new List<string>();
            foreach (DeltaLeg leg in pr.Drawings)
            {
                if (leg == null || string.IsNullOrEmpty(leg.Path)) continue;
                if (leg.IsOpen && leg.CanFix) openNow.Add(leg.Path);
                else if (!leg.IsOpen && opening && leg.CanOpenFix) toOpen.Add(leg.Path);
                else if (!string.IsNullOrEmpty(leg.Why)) waiting.Add(Path.GetFileName(leg.Path) + " (" + leg.Why + ")");
            }
            if (openNow.Count + toOpen.Count == 0)
            {
                Flash(waiting.Count > 0 ? "nothing can be fixed now: " + string.Join("; ", waiting.ToArray()) + "." : "nothing to do.");
                return false;
            }
            var text = new StringBuilder();
            text.Append(pr.Subject ?? pr.Text ?? "This row").Append(" — ").Append(openNow.Count + toOpen.Count).Append(" drawing")
                .Append(openNow.Count + toOpen.Count == 1 ? "" : "s").Append("\n\n");
            foreach (string p in openNow) text.Append("  · ").Append(Path.GetFileName(p)).Append("  (open — done and left open, not saved)\n");
            foreach (string p in toOpen) text.Append("  · ").Append(Path.GetFileName(p)).Append("  (opened, done, saved, closed)\n");
            if (waiting.Count > 0) text.Append("\nLeft out: ").Append(string.Join("; ", waiting.ToArray())).Append(".\n");
            text.Append("\nOne Ctrl+Z each. Esc stops after the current one. Go ahead?");
            if (MessageBox.Show(text.ToString(), Brand.Product, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            var order = new List<string>(openNow);
            order.AddRange(toOpen);
            _batchCommand = CommandFor(pr);
            _batchPrep = delegate(string path)
            {
                // The drawing just opened is read, so its leg says it is open.
                try { RefreshDeltaMap(true); } catch { }
                _deltaLast = null;
            };
            _batchAct = delegate(Document doc, string path)
            {
                Problem finding = FindingFor(key);
                DeltaLeg leg = LegOf(finding, path);
                if (finding == null || leg == null || !leg.IsOpen || !leg.CanFix) return 0;
                using (UndoGroup.ActLock(doc))
                    return FixOne(finding, doc, false, true) >= 0 ? 1 : 0;
            };
            _batchSay = n => n > 0 ? "fixed" : "nothing left to do";
            _batchZeroIsNothing = true;
            return BeginBatch(order, opening ? "Open & Fix All" : "Fix All");
        }

        /// <summary>The project's unit set on one drawing, opened when it is closed: the batch's own act.</summary>
        private bool DoorUnit(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (_unitBatch != null) { Flash("a batch is running — Esc stops it after the current drawing."); return false; }
            if (DrawingFactsReader.OpenDocFor(path) == null && !File.Exists(path))
            { Flash(Path.GetFileName(path) + " is missing — the file is not where the list says."); return false; }
            return BeginBatch(new List<string> { path }, "Set the Drawing's Unit");
        }

        /// <summary>Every drawing with a unit row set to the project's unit, one after another.</summary>
        private bool DoorUnitAll()
        {
            if (_unitBatch != null) { Flash("a batch is running — Esc stops it after the current drawing."); return false; }
            var paths = new List<string>();
            foreach (Problem p in _deltaLast ?? new List<Problem>())
            {
                if (p == null || p.Family != "unit") continue;
                var all = new List<string>();
                if (!string.IsNullOrEmpty(p.Path)) all.Add(p.Path);
                if (p.Drawings != null) all.AddRange(p.Drawings.Where(l => l != null && !string.IsNullOrEmpty(l.Path)).Select(l => l.Path));
                foreach (string path in all)
                    if (!paths.Any(x => DrawingFactsReader.SamePath(x, path))) paths.Add(path);
            }
            if (paths.Count == 0) { Flash("every drawing is in the project's unit ✓"); return false; }
            string list = string.Join("\n", paths.Select(x => "  · " + Path.GetFileName(x)).ToArray());
            if (MessageBox.Show("Set the project's unit on " + paths.Count + " drawing" + (paths.Count == 1 ? "" : "s") + ":\n\n" + list
                    + "\n\nEach is opened in front of you, its unit written and its tags re-measured, then saved and closed; nothing is rescaled. Esc stops after the current one. Go ahead?",
                    Brand.Product, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            var order = paths.Where(x => DrawingFactsReader.OpenDocFor(x) != null).ToList();
            order.AddRange(paths.Where(x => !order.Contains(x)));
            return BeginBatch(order, "Set the Unit");
        }

        /// <summary>
        /// A row fixed in the project's data alone: a shared mark opens the item's card to pick
        /// again; a style the drawings alone wear becomes the project's; with several, the tile
        /// is picked under it.
        /// </summary>
        private bool DoorFixData(string key)
        {
            Problem pr = FindingFor(key);
            if (pr == null) { Flash("already done — nothing left to fix here."); return false; }
            if (pr.Kind == "share")
            {
                BlockDef def = DefById(pr.ItemId);
                if (def == null) { Flash("the item is not in this project any more."); return false; }
                ShowDataSheet(def, true, null, true, true);
                return true;
            }
            if (pr.Drawn != null && pr.Drawn.Count == 1 && pr.Drawn[0] != null)
                return DoorUseThis(key, pr.Drawn[0].Style);
            Flash(pr.Drawn != null && pr.Drawn.Count > 1 ? "the drawings wear more than one — Use This under a tile makes it the project's." : "nothing to decide from here.");
            return false;
        }

        /// <summary>Name It: the things no item answers, in that drawing, go to the one Change Item window; closed, it is opened first.</summary>
        private bool DoorNameIt(string key, string path)
        {
            Problem pr = FindingFor(key);
            if (pr == null) { Flash("already done — nothing left to name here."); return false; }
            Document doc = string.IsNullOrEmpty(path) ? null : DrawingFactsReader.OpenDocFor(path);
            if (doc == null)
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Flash(Path.GetFileName(path ?? "") + " is missing — the file is not where the list says."); return false; }
                return DoorOpenThen(path, "dname:" + key + "|" + path);
            }
            var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            if (!ReferenceEquals(docs.MdiActiveDocument, doc)) docs.MdiActiveDocument = doc;
            bool done = NameItIn(pr, doc);
            if (done) AfterDeltaDoor(key);
            return done;
        }

        /// <summary>
        /// Things no item answers, named: the row's own things in the drawing (by its leg's
        /// handles, else the plain blocks of its name) go to the one Change Item window, where
        /// the item is picked or a name typed; they keep their places, one Ctrl+Z.
        /// </summary>
        private bool NameItIn(Problem pr, Document doc)
        {
            if (pr == null || doc == null) return false;
            DeltaLeg leg = LegOf(pr, doc.Name);
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> hits = leg != null && leg.Handles != null && leg.Handles.Count > 0
                ? IdsOfHandles(doc, leg.Handles) : new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            if (hits.Count == 0 && !string.IsNullOrEmpty(pr.Subject))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                { hits = LandscapeSuite.Drawing.AssignEngine.ForeignNamed(doc.Database, tr, pr.Subject); tr.Commit(); }
            if (hits.Count == 0)
            { Log("Δ › nothing of " + (pr.Subject ?? "this row") + " is left unnamed in " + Path.GetFileName(doc.Name ?? "") + "."); return false; }
            var sv = ReadPick(doc, hits, out var ids, out int lockedAll);
            if (sv.Refusal != null) { Cmd(doc, "Name It — " + sv.Refusal); return false; }
            return AssignOrReplace(doc, sv, ids, lockedAll, pr.ItemId, null, 1);
        }

        /// <summary>
        /// A code-style row: only the codes of its library that are off today's rule move to the
        /// next free numbers, after the one question; every correct code stays and the tags follow.
        /// </summary>
        private bool RenumberToRule(Problem pr)
        {
            if (pr == null) return false;
            string lib = (pr.Key ?? "").StartsWith("codestyle:", StringComparison.Ordinal) ? pr.Key.Substring("codestyle:".Length) : null;
            var f = ReadCodeRuleFacts(true);
            if (f == null) { Flash("this project's codes could not be read."); return false; }
            var pick = f.Off.Where(o => !o.Issued && (lib == null || o.Library == lib)
                                     && (pr.ItemIds == null || pr.ItemIds.Count == 0 || (o.Def != null && pr.ItemIds.Contains(o.Def.Id)))).ToList();
            if (pick.Count == 0) { Flash("every code already follows today's rule ✓"); return false; }
            return MoveCodes(pick, f, "they take the next free numbers under today's rule.");
        }
    }
}
