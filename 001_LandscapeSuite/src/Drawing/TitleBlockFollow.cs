using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using SdfDwg = System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.KeyValuePair<string, bool>>;

namespace LandscapeSuite.Drawing
{
    public static class TitleBlockFollow
    {
        // ----- the title block, said the way the commands say it --------------------------------

        private static TbTemplate _tpl;
        // The template as last parsed, and the key (row, content hash, line count) it was parsed under
        private static string _tplKey = "";
        private static int _parts = 1;
        private static TbTemplate Template(out int parts, out string key)
        {
            parts = 1; key = "";
            var row = TbStore.CurrentRow(); if (row == null) return null;
            LandscapeSuite.Core.SheetSet.Naming names = null;
            // A naming read that throws falls back to null, and the parts count is then whatever
            // ConventionParts gives for null.
            try { names = LandscapeSuite.Core.SheetSet.LoadNaming(); } catch { names = null; }
            parts = TbValues.ConventionParts(names);
            key = row.Id + "|" + TbFollow.Hash(row.Name + "\n" + row.Body) + "|" + parts;
            // A matching key returns the cached parse, including a null one, so a template that
            // failed to parse or check is not parsed again until its row, content or naming parts
            // change.
            if (key == _tplKey) { parts = _parts; return _tpl; }
            TbTemplate tpl = null;
            try
            {
                tpl = TbStore.Parse(row);
                // A template the grid check rejects is treated as no template, which leaves every
                // drawing with no old sheets.
                if (tpl != null && TbGrid.Check(tpl) != null) tpl = null;
            }
            catch (Exception ex) { Fault.Note("TitleBlockFollow — the project's title block was not read", ex); tpl = null; }
            // The failed result is cached under the key too, so the fault is noted once per key
            // rather than on every settle.
            _tplKey = key; _tpl = tpl; _parts = parts;
            return tpl;
        }
        private static string Extra() { int p; string k; Template(out p, out k); return k; }

        // ----- one drawing's title-block situation, read once per settle -------------------------

        /** One drawing's situation: `Old` is the layouts whose title block is not the one the template
      names for their paper, `Wearing` the layouts that already wear it — both in tab order. */
        internal sealed class Kept
        {
            public List<string> Old = new List<string>();
            public List<string> Wearing = new List<string>();
        }
        private static readonly KeptReads<Kept> _kept = new KeptReads<Kept>("tbfollow");
        // The last answer for each drawing, used while a command is replaying
        private static readonly Dictionary<string, List<string>> _last = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _tried = new HashSet<string>(StringComparer.Ordinal);
        // Drawings whose waiting record was already dropped for this template
        private static readonly HashSet<string> _dropped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The template key each drawing was last read under
        private static readonly Dictionary<string, string> _extraOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static Kept Read(Document doc)
        {
            var kept = new Kept();
            int parts; string extra;
            var tpl = Template(out parts, out extra);
            // The key is recorded even when there is no template, so the cache compares against
            // the key actually used for this read.
            _extraOf[doc.Name ?? ""] = extra;
            if (tpl == null) return kept;
            var found = new List<SdfDwg>();
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (DBDictionaryEntry de in (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead))
                {
                    var lo = tr.GetObject(de.Value, OpenMode.ForRead) as Layout;
                    // The model tab never carries a sheet title block.
                    if (lo == null || string.Equals(lo.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                    var stamps = TbDwg.OnLayout(tr, lo);
                    // Layouts with no stamp are neither old nor wearing and are left out of both
                    // lists.
                    if (stamps.Count == 0) continue;
                    TitleBlockWriter.Paper(lo, out double w, out double h, out Point3d _, out double _);
                    var want = TbFollow.BlockName(tpl, TbFollow.PaperWords(tpl, w, h), parts, out var _);
                    int tab;
                    // A layout whose tab order cannot be read sorts last.
                    try { tab = lo.TabOrder; } catch { tab = int.MaxValue; }
                    found.Add(new KeyValuePair<int, KeyValuePair<string, bool>>(tab,
                        new KeyValuePair<string, bool>(lo.LayoutName, TbFollow.Wears(stamps[0].BlockName, want))));
                }
                tr.Commit();
            }
            // OrderBy is stable, so layouts with equal tab order keep dictionary order.
            foreach (var f in found.OrderBy(x => x.Key))
                (f.Value.Value ? kept.Wearing : kept.Old).Add(f.Value.Key);
            return kept;
        }
        private static Kept Now(Document doc, out bool queued)
        {
            // The current key is taken once, before the read, so the cached answer is judged
            // against the template as it stands now.
            var extraNow = Extra();
            // The first function gives the key wanted now, the second the key the stored answer
            // was read under; a mismatch makes the answer stale.
            return _kept.Get(doc,
                new Func<Kept, string>(_ => extraNow),
                new Func<Kept, string>(old => _extraOf.TryGetValue(doc.Name ?? "", out var e) ? e : ""),
                Read, out queued);
        }

        // ----- the manual path the dashboard's Title office reads ---------------------------------

        /** Every drawing with sheets behind the project's title block: the drawing in front from this
      session's answer, the rest from the waiting records. `savedAt` says when those were saved. */
        public static List<TbFollow.Dwg> OldSheets(out DateTime savedAt)
        {
            savedAt = default;
            var rows = new List<TbFollow.Dwg>();
            if (LandscapeSuite.Data.Db.GetCurrentProject() == null) return rows;
            string front = null;
            bool unsaved = false;
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null) front = DrawingPath.Saved(doc.Name);
                bool ro = false; try { ro = doc != null && doc.IsReadOnly; } catch { ro = true; }
                if (doc != null && front != null && !ro && !DrawingLock.LockedHere())
                {
                    List<string> oldOnes;
                    // While a command replays, no fresh read is made; only the last stored answer
                    // is used, and with none the front drawing falls through to its waiting
                    // record.
                    if (RedoGuard.Holds())
                        lock (_last) if (_last.TryGetValue(doc.Name ?? "", out var rem)) oldOnes = rem;
                        else oldOnes = null;
                    else
                    {
                        var answered = Now(doc, out var queued);
                        // A queued read has no answer yet, so the previous answer stands in until
                        // it arrives.
                        oldOnes = queued || answered == null ? null : answered.Old;
                        if (oldOnes != null) lock (_last) _last[doc.Name ?? ""] = oldOnes;
                        else lock (_last) if (_last.TryGetValue(doc.Name ?? "", out var rem)) oldOnes = rem;
                    }
                    if (oldOnes != null)
                    {
                        // Set even when no layout is old, so an empty answer still hides the front
                        // drawing's waiting record below.
                        unsaved = true;   // the mark is on THIS front drawing's own row
                        if (oldOnes.Count > 0) rows.Add(new TbFollow.Dwg { Path = front, State = "open", Sheets = new List<string>(oldOnes) });
                    }
                }
            }
            catch (Exception ex) { if (!(ex is HealthLive.Again)) Fault.Note("TitleBlockFollow — the drawing in front was not read", ex); unsaved = false; }
            foreach (var s in TbFollow.Waiting(out savedAt))
            {
                // The drawing in front was already answered above
                if (unsaved && front != null && DrawingPath.Same(s.Path, front)) continue;
                bool open = false;
                try { open = DrawingFactsReader.OpenDocFor(s.Path) != null; } catch { open = false; }
                s.State = open ? "open" : "closed";
                rows.Add(s);
            }
            return rows;
        }

        /** The actions surface's door: `tbfollow:update` writes the saved title block on the drawing
            in front, unless it is open read-only. */
        public static void Door(string door)
        {
            // Only doors with the tbfollow: prefix belong here; other doors are ignored.
            if (string.IsNullOrEmpty(door) || !door.StartsWith("tbfollow:", StringComparison.Ordinal)) return;
            try
            {
                if (door == "tbfollow:update")
                {
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    bool ro = false; try { ro = doc.IsReadOnly; } catch { ro = true; }
                    // Read-only drawings get a notice instead of a write.
                    if (ro) { Brand.Say(doc.Editor, Path.GetFileNameWithoutExtension(doc.Name ?? "") + " is open read-only — not written; it takes the saved title block when it opens for writing."); return; }
                    Core.ActCommands.Run("LSTBUPDATE", () => TitleBlockAct.Update(false, false));
                }
            }
            catch (Exception ex) { Fault.Note("TitleBlockFollow.Door " + door, ex); }
        }

        // ----- the block office's assignments follow their project, and so do its pages -------

        /** Whether the words written on this drawing's sheets have moved since they were last written:
            returns the new signatures ("id=sig;" per sheet), or null when nothing moved or the office's
            block is not the one in front. */
        private static string OfficeWordsMoved(string path)
        {
            try
            {
                var prj = LandscapeSuite.Data.Db.GetCurrentProject();
                var tpl = LandscapeSuite.Core.TitleBlocks.TbStore.Current(); if (prj == null || tpl == null || tpl.Teach == null || tpl.Teach.Boxes.Count == 0) return null;
                if (LandscapeSuite.Core.TitleBlocks.TbFrame.Shared() && !LandscapeSuite.Core.TitleBlocks.TbFrame.Record().Ready) return null;
                var ts = LandscapeSuite.Core.TitleBlocks.TbFrame.ForSheets(tpl.Teach);
                var sheets = (LandscapeSuite.Data.Db.GetSheets(prj.Id) ?? new List<LandscapeSuite.Data.ProjectSheet>())
                    .Where(s => s != null && !string.IsNullOrEmpty(s.Id) && LandscapeSuite.Core.DrawingFactsReader.SamePath(s.Path ?? "", path)).ToList();
                if (sheets.Count == 0) return null;
                var sb = new StringBuilder();
                bool moved = false;
                foreach (var sh in sheets)
                {
                    // The stored setting holds the previous signature and the values last written,
                    // which feed the context for the new plan.
                    TbWrite.SigRead(LandscapeSuite.Data.Db.GetSetting("pj_tb_wsig_" + sh.Id), out var prev, out var written);
                    var now = TbWrite.Plan(ts, TbContext.For(prj, sh, written), null, null, null, null).Sig;
                    // Every sheet's signature is still appended after one moves, so the result
                    // describes the whole drawing.
                    if (prev != now) moved = true;
                    sb.Append(sh.Id).Append('=').Append(now).Append(';');
                }
                // Moved words on a block that is not in front give null, and the block check below
                // runs instead.
                if (!moved || !OfficeBlockHealth.OfficeInFront()) return null;
                return sb.ToString();
            }
            catch (Exception ex) { Fault.Note("TitleBlockFollow.OfficeWordsMoved", ex); return null; }
        }

        /** Called once a sheet's words were saved: forgets the office's block health for that sheet and,
            when the sheet lives on the drawing in front and that drawing may be written, writes the
            saved title block there. */
        public static void WordsChanged(LandscapeSuite.Data.ProjectSheet s)
        {
            try
            {
                if (s == null) return;
                OfficeBlockHealth.Forget(s.Id);
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null || string.IsNullOrEmpty(s.Path)) return;
                string front = DrawingPath.Saved(doc.Name);
                if (front == null || !DrawingFactsReader.SamePath(s.Path, front)) return;
                bool ro = false;
                try { ro = doc.IsReadOnly; } catch { ro = true; }
                // Any of these conditions leaves the drawing as it is; the settle handler or the
                // dashboard picks it up later.
                if (ro || RedoGuard.Holds() || DrawingLock.LockedHere() || !OfficeBlockHealth.OfficeInFront()) return;
                Core.ActCommands.Run("LSTBUPDATE", () => TitleBlockAct.Update(false, false));
            }
            catch (Exception ex) { Fault.Note("TitleBlockFollow.WordsChanged", ex); }
        }

        public static void OnSettle()
        {
            try
            {
                if (LandscapeSuite.Data.Db.GetCurrentProject() == null) return;
                // The settle our own write caused is never its own question back
                if (TbFollow.Writing) return;
                if (Quiescence.Busy() || Quiescence.SuiteRunOn() || RedoGuard.Holds()) return;
                OfficeBlockWriteThem.RetryWaiting();
                TitleFrame.OnSettle();
                // The frame settle runs before the lock and write checks, so it is not held back
                // by them.
                if (LandscapeSuite.Core.DrawingLock.LockedHere() || !LandscapeSuite.Core.ReadOnlyGate.MayWriteFront("the shared frame and title block follow")) return;
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // A drawing open read-only keeps what it wore
                bool ro = false; try { ro = doc.IsReadOnly; } catch { ro = true; }
                if (ro) return;
                string path = DrawingPath.Saved(doc.Name);
                if (string.IsNullOrEmpty(path)) return;
                // The sheets' own words first, then the block they wear
                string moved = OfficeWordsMoved(path);
                if (moved != null)
                {
                    // Once per drawing and set of signatures
                    if (_tried.Add("office|" + path + "#" + RuntimeHelpers.GetHashCode(doc.Database) + "|" + moved))
                        Core.ActCommands.Run("LSTBUPDATE", () => TitleBlockAct.Update(false, false));
                    return;
                }
                var answered = Now(doc, out var queued);
                if (queued || answered == null) return;       // not asked this settle
                if (answered.Old.Count == 0)
                {
                    // The drop happens once per drawing and template key; a later template change
                    // makes a new key and drops again.
                    if (_dropped.Add(path + "|" + _tplKey)) TbFollow.Drop(path);     // all taken — the Dashboard row for it clears
                    return;
                }

                // When automatic fixes ask first, nothing is written here and the dashboard row
                // stays.
                if (LandscapeSuite.Core.AutoFix.Asks("tbfollow")) return;

                // The key holds the database instance, the exact list of old layouts and the
                // template key, so the same drawing state under the same template is written at
                // most once per session; a new template, a reopened drawing or a different old set
                // asks again.
                if (!_tried.Add(path + "#" + RuntimeHelpers.GetHashCode(doc.Database) + "|" + string.Join(";", answered.Old) + "|" + _tplKey)) return;
                // The list is copied because the cached answer may be replaced before the command
                // runs.
                var wasOld = new List<string>(answered.Old);
                Core.ActCommands.Run("LSTBUPDATE", () =>
                {
                    int n = TitleBlockAct.Update(false, false);
                    // A negative count means the update refused, so no record or notice is
                    // written.
                    if (n < 0) return;       // refused — already named there
                    LandscapeSuite.Core.AutoFix.Record("tbfollow", path, "the saved title block on " + string.Join(", ", wasOld) + " · " + n + (n == 1 ? " cell" : " cells") + " written", null);
                    try { Brand.Say(Application.DocumentManager.MdiActiveDocument.Editor, "Sheets Follow Their Title Block (Automatic): " + Path.GetFileNameWithoutExtension(path) + " now wears the saved title block on " + string.Join(", ", wasOld) + " — one Ctrl+Z puts the old one back."); } catch { }
                });
            }
            catch (Exception ex) { if (!(ex is HealthLive.Again)) Fault.Note("TitleBlockFollow.OnSettle", ex); }
        }
    }
}
