using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.UI;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing
{
    /// <summary>SECTION's right-click leg — the command does all the editing; a right click onto a
    ///     Section block gets one menu line that opens its Drawn On… window.</summary>
    public static class SectionDrawnOn
    {
        private static ContextMenuExtension _menu;
        private static bool _registered;
        /// <summary>
        /// _doc, _id and _at hand the menu's pick to the queued command; TakePending reads them
        /// once and then clears the id.
        /// </summary>
        private static string _doc;                 // the block the menu picked last
        private static ObjectId _id;
        private static DateTime _at;

        public static readonly string Root = Brand.Product + " · Section";

        /// <summary>Adds a right-click menu on blocks with one Drawn On… line; the line shows
        ///     only while the pick is one section.</summary>
        public static void Register()
        {
            // Calling Register twice is harmless, because the menu is attached once per session.
            if (_registered) return;
            try
            {
                _menu = new ContextMenuExtension { Title = Root };
                var item = new MenuItem(Root);
                // The icon is optional; the menu still registers when it cannot be loaded.
                try { item.Icon = RibbonIcons.MenuIcon(RibbonIcons.Id.SuiteMark); } catch { }
                var go = new MenuItem("Drawn On…");
                go.Click += (s, e) =>
                {
                    try
                    {
                        var doc = Application.DocumentManager.MdiActiveDocument;
                        if (doc == null) return;
                        var picked = Picked(doc);                       // an implied pick first
                        // Only a single picked block is kept; with zero or several picked, the id
                        // is null and Run asks for the section itself.
                        _id = picked != null && picked.Length == 1 ? picked[0] : ObjectId.Null;
                        _doc = doc.Name;
                        _at = DateTime.UtcNow;
                        // QueuedCommand.Mark is called before the command is queued, so the mark
                        // is in place by the time LSSECTIONDRAWNON starts running.
                        QueuedCommand.Mark();
                        // the command opens the window and does the edit
                        doc.SendStringToExecute("_.LSSECTIONDRAWNON ", true, false, false);
                    }
                    catch (Exception x) { Fault.Note("SectionDrawnOn — Drawn On…", x); }
                };
                item.MenuItems.Add(go);
                _menu.MenuItems.Add(item);
                _menu.Popup += (s, e) =>
                {
                    // When the check itself throws, the line is shown anyway, so the entry is
                    // never lost to a read error.
                    try { item.Visible = IsSectionPicked(Application.DocumentManager.MdiActiveDocument); }
                    catch { item.Visible = true; }
                };
                Application.AddObjectContextMenuExtension(RXObject.GetClass(typeof(BlockReference)), _menu);
                _registered = true;
            }
            catch (Exception x)
            {
                // _registered stays false on failure, so a later Register call tries again.
                Fault.Note("SectionDrawnOn.Register — no right-click on sections (LSSECTIONDRAWNON typed still works)", x);
            }
        }

        /// <summary>Whether the implied pick is one section block; yes while RedoGuard is armed,
        ///     when there is no document, or when the block cannot be read.</summary>
        private static bool IsSectionPicked(Document doc)
        {
            // Any doubt makes the line visible rather than hidden. If the command then gets
            // something other than a section, it says so and changes nothing.
            if (doc == null || RedoGuard.Armed) return true;
            var picked = Picked(doc);
            if (picked == null || picked.Length != 1) return false;
            try
            {
                // This uses an open-close transaction under the read lock, because the popup needs
                // only a read and no edit.
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var br = tr.GetObject(picked[0], OpenMode.ForRead) as BlockReference;
                    var st = br == null ? null : SectionMarkDraw.ReadStamp(br);
                    tr.Commit();
                    // Only a stamp whose Part is "section" counts. Blocks in the old style or
                    // without a stamp hide the line.
                    return st != null && st.Part == "section";
                }
            }
            catch { return true; }
        }

        /// <summary>The implied pick's ids, or null — the right-click handed the block over
        ///     already; typed at the command line there is nothing and Run asks first.</summary>
        private static ObjectId[] Picked(Document doc)
        {
            try
            {
                // SelectImplied returns what was picked before the command ran; typed at the
                // command line it is usually empty, and null comes back.
                var sel = doc.Editor.SelectImplied();
                if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0)
                    return sel.Value.GetObjectIds();
            }
            catch { }
            return null;
        }

        /// <summary>The menu's pick, taken once, if it was made in this document and is fresh.</summary>
        private static ObjectId TakePending(Document doc)
        {
            var id = _id;
            var d = _doc;
            var at = _at;
            _id = ObjectId.Null;
            // The id is cleared before any check, so a pick is used at most once, even when it
            // belongs to another document or has gone stale.
            if (id.IsNull || doc == null || !string.Equals(d, doc.Name, StringComparison.OrdinalIgnoreCase))
                return ObjectId.Null;
            // A menu pick older than ten seconds is dropped, and the user is asked to pick again.
            if ((DateTime.UtcNow - at).TotalSeconds > 10) return ObjectId.Null;    // a stale menu click
            return id;
        }

        private static void Say(Editor ed, string words)
        {
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + words + "\n"); } catch { }
        }

        // ---------------- Drawn On… ----------

        /// <summary>Open the sheet list against an existing section (implied pick or asked for)
        ///     and stamp the chosen sheet on it. The block's edit moves as one Ctrl+Z group;
        ///     the choice is recorded in the settings.</summary>
        public static void Run(Document doc)
        {
            if (doc == null) return;
            var ed = doc.Editor;
            var project = Db.GetCurrentProject();
            if (project == null) { Say(ed, "Drawn On… · open the project first: the sheets are the project's."); return; }
            var id = TakePending(doc);
            if (id.IsNull)
            {
                var po = new PromptEntityOptions("\n" + Brand.LinePrefix + " Drawn On… · pick the section: ");
                po.SetRejectMessage("\nPick a section (one block).");
                po.AddAllowedClass(typeof(BlockReference), true);
                var pe = ed.GetEntity(po);
                if (pe.Status != PromptStatus.OK) return;
                id = pe.ObjectId;
            }
            SectionMarkDraw.Read1 st = null;
            // The stamp is read before the window opens. The edit further down opens the block
            // again for write inside the bridge's own transaction.
            using (UndoGroup.ReadLock(doc))                     // the block reads as the pick put it
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br != null) st = SectionMarkDraw.ReadStamp(br);
                tr.Commit();
            }
            if (st == null) { Say(ed, "Drawn On… · that is not a section: nothing changed."); return; }
            // A stamp with another Part belongs to the old multi-object section, and only the
            // one-block form can be restamped here.
            if (st.Part != "section")
            {
                Say(ed, "Drawn On… · that section is drawn the old way (two bubbles and a line): "
                      + "Health ▸ Turn Them Into Your Block makes it one block first.");
                return;
            }
            var sheets = Db.GetSheets(project.Id).OrderBy(s => s.Sort).ToList();
            SheetSet.Ctx ctx = null;
            // When the context cannot be built, ctx stays null and the sheet words are still
            // produced from it.
            try { ctx = SheetSet.CtxFor(project, sheets, null); } catch (Exception ex) { Fault.Note("SectionDrawnOn ctx", ex); }
            // Sheets without an Id are left out, because the recorded choice is keyed by sheet id
            // and an empty id means no sheet.
            var rows = SectionOld.DrawnOnRows(sheets.Where(s => !string.IsNullOrEmpty(s.Id))
                .Select(s => new KeyValuePair<string, string[]>(s.Id, new[] { SectionMarkDraw.SheetWords(s, ctx), s.Title ?? "" })));
            SectionOld.SheetRow chosen;
            try
            {
                var win = new DrawnOnWindow(st.Letter, rows, st.SheetId);
                if (win.ShowDialog() != true || win.Chosen == null) { Say(ed, "Drawn On… · nothing changed."); return; }
                chosen = win.Chosen;
            }
            catch (Exception x) { Fault.Note("SectionDrawnOn — the window did not open; nothing changed", x); return; }

            // Not yet placed, or a sheet with an empty number, both show "—", so DWG-NO never goes
            // blank.
            string words = chosen.NotYet ? "—" : (chosen.Number.Length > 0 ? chosen.Number : "—");
            // An empty sheet id is stored to mean not drawn on any sheet yet.
            string sheetId = chosen.NotYet ? "" : chosen.Id;
            // When the bridge reports failure, the record below is not written, so the settings
            // never claim a choice the block lacks.
            if (!CommandBridge.RunInDocument((d, tr) =>
            {
                var br = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
                SectionMarkDraw.Stamp(br, st.Mark, st.Letter, sheetId, "section", string.Join(",", st.SheetTags));
                // Only attributes whose tag is among the stamp's SheetTags (compared without case)
                // are rewritten, and only when the text differs.
                foreach (ObjectId aid in br.AttributeCollection)
                    if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && st.SheetTags.Contains(ar.Tag, StringComparer.OrdinalIgnoreCase)
                        && ar.TextString != words)
                    {
                        ar.UpgradeOpen();
                        ar.TextString = words;
                        // Realigning can fail on some attribute kinds; the text has already been
                        // set, so the failure is ignored.
                        try { ar.AdjustAlignment(d.Database); } catch { }
                    }
            }))
                return;                                          // the bridge already spoke
            // The setting is keyed by the mark, so choosing again for the same section overwrites
            // the earlier record.
            try { Db.SetSetting("pj_secmark_" + st.Mark, SectionMarks.PackRecord(st.Letter, sheetId)); }
            catch (Exception x) { Fault.Note("SectionDrawnOn record", x); }
            Say(ed, "Section " + st.Letter + (chosen.NotYet ? " · no sheet: its DWG-NO reads —" :
                " · drawn on " + words + " (it follows when the sheets are renumbered)") + " · one Ctrl+Z puts it back.");
        }
    }

    /// <summary>SECTION's jig — the ring stays at the head, its line runs from the ring to the
    ///     cursor and a triangle shows the look; Tab (or the Flip keyword) mirrors the look;
    ///     P (or the Partial keyword) draws the Section - Partial look. The jig never edits by
    ///     itself: while it asks for the point a key filter tells the jig, and the sampler re-draws.</summary>
    public sealed class SectionJig : DrawJig
    {
        private readonly Editor _ed;
        private readonly Point3d _head;
        private readonly double _k;
        private readonly string _letter;
        private readonly Vector3d _normal;
        private readonly Vector3d _ux;
        private Point3d _cursor;
        private bool _has;
        /// <summary>
        /// _ver goes up on every flip or Partial toggle. _drawnVer is the version the last sample
        /// drew, so a toggle forces a redraw even when the cursor has not moved.
        /// </summary>
        private int _drawnVer = -1, _ver;
        public bool Partial;

        public Point3d End { get { return _cursor; } }
        public int Side = 1;            // 1 = the section looks this way, -1 mirrors it

        public SectionJig(Editor ed, Point3d headWcs, double k, string letter, Matrix3d ucs)
        {
            // A scale of zero or below falls back to 1, so the ring and text never come out with
            // zero or negative size.
            _ed = ed; _head = headWcs; _k = k > 0 ? k : 1; _letter = letter ?? "";
            _normal = UcsPlace.NormalOfUcs(ucs);
            var ux = Vector3d.XAxis; ux = ux.TransformBy(ucs);
            _ux = ux.GetNormal();
            _cursor = headWcs;
        }

        public bool Run()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage += OnKey;
            try
            {
                while (true)
                {
                    PromptResult r = _ed.Drag(this);
                    if (r.Status == PromptStatus.Keyword)
                    {
                        // Typed keywords end the drag and the loop restarts it; the Tab and P keys
                        // change state without ending it.
                        if (r.StringResult == "Flip") { Side = -Side; _ver++; }
                        else if (r.StringResult == "Partial") { Partial = !Partial; _ver++; }
                        continue;
                    }
                    // The drag is accepted only after a real sample, and only when the end differs
                    // from the head. Otherwise the line would have no direction.
                    return r.Status == PromptStatus.OK && _has && _cursor.DistanceTo(_head) > 1e-9;
                }
            }
            finally
            {
                // The key filter is removed in finally, so it never outlives the jig, even on
                // cancel or when an exception is thrown.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage -= OnKey;
            }
        }

        // Tab mirrors, P toggles Partial: a jig's point prompt takes no screen keys, so an
        // application-wide key filter tells the jig; the cursor nudges one pixel out and back
        // when a key lands so the sampler runs again
        private const int WM_KEYDOWN = 0x100, VK_TAB = 0x09, VK_P = 0x50;
        private void OnKey(object sender, PreTranslateMessageEventArgs e)
        {
            try
            {
                if (e.Message.message != WM_KEYDOWN) return;
                long vk = e.Message.wParam.ToInt64();
                // Keys other than Tab and P fall through unhandled, so normal typing still reaches
                // the prompt.
                if (vk == VK_TAB) Side = -Side; else if (vk == VK_P) Partial = !Partial; else return;
                e.Handled = true; _ver++;
                POINT p;
                // Moving the cursor one pixel out and back makes AutoCAD sample again, so the flip
                // shows at once.
                if (GetCursorPos(out p)) { SetCursorPos(p.X + 1, p.Y); SetCursorPos(p.X, p.Y); }
            }
            catch { }
        }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT p);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opts = new JigPromptPointOptions("\n" + Brand.LinePrefix + " Section " + _letter
                + " · where its line ends — Tab flips the look · P " + (Partial ? "back to Section" : "for Section - Partial") + " [Flip/Partial]: ");
            opts.Keywords.Add("Flip");
            opts.Keywords.Add("Partial");
            opts.AppendKeywordsToMessage = false;
            opts.UseBasePoint = true; opts.BasePoint = _head;
            opts.UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.GovernedByOrthoMode;
            var r = prompts.AcquirePoint(opts);
            if (r.Status == PromptStatus.Keyword) return SamplerStatus.OK;   // a keyword ends the drag
            if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // NoChange is returned only when the point and the drawn version both match, which
            // stops flicker while the cursor rests.
            if (_has && r.Value.IsEqualTo(_cursor) && _drawnVer == _ver) return SamplerStatus.NoChange;
            _cursor = r.Value; _has = true; _drawnVer = _ver;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            try
            {
                var g = draw.Geometry;
                double r = 5.0 * _k;
                // The end is flattened to the head's Z, so the direction and lengths stay in the
                // head's plane.
                var end = new Point3d(_cursor.X, _cursor.Y, _head.Z);
                var dirv = end - _head;
                // When the cursor sits on the head, the direction falls back to X, so GetNormal is
                // never called on a zero vector.
                if (dirv.Length < 1e-9) dirv = Vector3d.XAxis;
                dirv = dirv.GetNormal();
                SectionCallout.LookVector(0, 0, dirv.X, dirv.Y, Side, out double lx, out double ly);
                var look = new Vector3d(lx, ly, 0);
                g.Circle(_head, r, _normal);                                   // the ring
                g.WorldLine(_head - dirv * r, _head + dirv * r);               // its diameter
                // The tail is drawn only once the end lies outside the ring, so it never draws
                // back inside the circle.
                if (end.DistanceTo(_head) > r) g.WorldLine(_head + dirv * r, end);  // a tail going on
                double bw = 7.0741 * _k;                                       // the band
                var band = new Point3dCollection();
                band.Add(_head - dirv * bw);          // the back edge, beyond the ring
                band.Add(_head + look * bw);          // the long edge, the way the look goes
                band.Add(_head + dirv * bw);          // the front edge, taking the arrow's head
                band.Add(_head - dirv * bw);
                g.Polyline(band, _normal, IntPtr.Zero);                        // a closed triangle
                // The partial tick needs the same condition; below the ring radius there is no
                // line for it to end.
                if (Partial && end.DistanceTo(_head) > r) g.WorldLine(end, end + look * (3 * _k));  // the partial ticks
                // The sheet number is unknown while placing, so the preview shows "—" where the
                // sheet goes.
                string words = _letter + " / —";
                g.Text(_head - _ux * (r * 0.6), _normal, _ux, 2.0 * _k, 1.0, 0.0, words);
            }
            catch { }
            return true;
        }
    }
}
