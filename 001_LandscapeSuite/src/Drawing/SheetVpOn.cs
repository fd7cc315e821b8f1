using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// A sheet's viewport turns on the first time that sheet is shown.
    ///
    /// The tool marks a new sheet's viewport (Mark) and lists its layout under the
    /// drawing's key in the settings. A layout switch or a drawing activation
    /// queues LSSHEETVPON on the next idle when the current layout is listed; the
    /// command turns the marked viewports on, drops their mark and, when none
    /// refused, takes the layout off the list.
    /// </summary>
    public class SheetVpOn
    {
        /// <summary>The registered application name of the viewport's mark.</summary>
        public const string App = "LS_VPON";

        /// <summary>
        /// The idle handler sends this name as typed text ("_.LSSHEETVPON "), so renaming it here
        /// also means changing that string in OnIdle.
        /// </summary>
        public const string Command = "LSSHEETVPON";

        /// <summary>
        /// Prefix of the setting that lists, per drawing, the layouts whose
        /// viewport still waits for its first showing.
        /// </summary>
        const string KeyPrefix = "pj_vpon|";

        /// <summary>
        /// _installed makes Install run once, so the handlers are never attached twice. _idle is
        /// true exactly while OnIdle is attached to Application.Idle.
        /// </summary>
        static bool _installed, _idle;

        /// <summary>kept + a layout, without listing it twice.</summary>
        public static string With(string kept, string layout)
        {
            // Names are trimmed and compared without case, so With("A|B", " b ") gives "A|B" and
            // With("A", " C ") gives "A|C". A blank layout only rewrites kept in its trimmed,
            // empty-free form.
            var l = Split(kept);
            if (!string.IsNullOrWhiteSpace(layout) && !l.Any(x => string.Equals(x, layout.Trim(),
                StringComparison.OrdinalIgnoreCase))) l.Add(layout.Trim());
            return string.Join("|", l.ToArray());
        }

        /// <summary>kept, without a layout.</summary>
        public static string Without(string kept, string layout)
        {
            // A null layout becomes "". Split never yields an empty name, so nothing is removed
            // and the result is kept, normalised.
            var l = Split(kept).Where(x => !string.Equals(x, (layout ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase)).ToList();
            return string.Join("|", l.ToArray());
        }

        /// <summary>Listed — and so due the rule's first showing.</summary>
        public static bool Waits(string kept, string layout)
        {
            // A blank layout never waits, even if the list is not empty.
            return !string.IsNullOrWhiteSpace(layout) && Split(kept).Any(x =>
                string.Equals(x, layout.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        public static List<string> Split(string kept)
        {
            // Null or blank input gives an empty list. " A || B " gives [A, B].
            return (kept ?? "").Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>
        /// The drawing's key: DrawingPath.Key of the file, or the file name in
        /// upper case when that answers null.
        /// </summary>
        public static string KeyFor(string file)
        {
            // Mark, OnIdle and the command must all build the key this same way, or a listed
            // layout is never found.
            return KeyPrefix + (DrawingPath.Key(file) ?? (file ?? "").ToUpperInvariant());
        }

        // ---------- writing the note ----------

        /// <summary>Marks a new sheet's viewport and lists its layout under the
        /// drawing's key.</summary>
        internal static bool Mark(Database db, ObjectId vpId, string file, string layout)
        {
            if (db == null || vpId.IsNull) return false;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                    // The registered application must exist before any XData names it. Setting the
                    // XData first would fail.
                    if (!rat.Has(App))
                    {
                        rat.UpgradeOpen();
                        var rec = new RegAppTableRecord { Name = App };
                        rat.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                    }
                    var vp = (Viewport)tr.GetObject(vpId, OpenMode.ForWrite);
                    // The mark is the app name plus one ASCII string. Marked looks only for that
                    // string.
                    vp.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, TRACE));
                    tr.Commit();
                }
                // The setting is written only after the commit. If the transaction throws, the
                // layout is not listed.
                string key = KeyFor(file);
                Db.SetSetting(key, With(Db.GetSetting(key), layout));
                return true;
            }
            catch (Exception ex) { Fault.Note("SheetVpOn.Mark — " + layout, ex); return false; }
        }

        const string TRACE = "on at first showing";

        // ---------- the watch ----------

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            try
            {
                LayoutManager.Current.LayoutSwitched += (s, e) => Kick();
            }
            catch (Exception ex) { Fault.Note("SheetVpOn — the tab watch", ex); }
            try
            {
                Application.DocumentManager.DocumentActivated += (s, e) => Kick();
            }
            catch (Exception ex) { Fault.Note("SheetVpOn — the drawing watch", ex); }
        }

        static void Kick()
        {
            // At most one OnIdle is attached, however many switches and activations arrive before
            // the next idle.
            if (_idle) return;
            _idle = true;
            // A failure must clear the flag, or the watch is switched off for the
            // whole session: the guard at the top would turn every later Kick into
            // nothing.
            try { Application.Idle += OnIdle; }
            catch { _idle = false; }
        }

        static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) { Done(); return; }
                // While a command runs, the handler stays attached and tries again on a later
                // idle.
                if (!string.IsNullOrEmpty(doc.CommandInProgress)) return;
                // The handler is detached before the checks, so each early return below ends this
                // kick.
                Done();
                // An opened read-only never gets the turn-on — a sheet's viewport
                // turning on is a write.
                if (!ReadOnlyGate.MayWrite(doc, "a new sheet's viewport turned on")) return;
                // The file is resolved as in CmdSheetVpOn, so both compute the same key.
                string cur = Db.GetSetting(KeyFor(DrawingPath.Saved(doc.Name) ?? doc.Name));
                if (string.IsNullOrEmpty(cur)) return;
                string tab = Convert.ToString(Application.GetSystemVariable("CTAB"));
                if (!Waits(cur, tab)) return;
                QueuedCommand.Mark();
                // The trailing space ends the command's input.
                doc.SendStringToExecute("_.LSSHEETVPON ", true, false, false);
            }
            catch (Exception ex) { Done(); Fault.Note("SheetVpOn — the first showing", ex); }
        }

        static void Done()
        {
            if (!_idle) return;
            _idle = false;
            try { Application.Idle -= OnIdle; } catch { }
        }

        // ---------- the command ----------

        [CommandMethod(Command)]
        public static void CmdSheetVpOn()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            string file = DrawingPath.Saved(doc.Name) ?? doc.Name;
            string tab = Convert.ToString(Application.GetSystemVariable("CTAB"));
            int on = 0, refused = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                var lays = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                // A tab that is no layout counts nothing and refuses nothing, so it is still taken
                // off the list below.
                if (!lays.Contains(tab)) return;
                var lay = (Layout)tr.GetObject(lays.GetAt(tab), OpenMode.ForRead);
                var btr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    var vp = tr.GetObject(id, OpenMode.ForRead) as Viewport;
                    if (vp == null || !Marked(vp)) continue;
                    // Opened for read to test the mark, then upgraded only for marked viewports.
                    vp.UpgradeOpen();
                    if (!vp.On)
                    {
                        // on counts only viewports that were off. A viewport already on is not
                        // counted, but its mark is still cleared.
                        try { vp.On = true; on++; }
                        catch (Exception ex) { refused++; Fault.Note("LSSHEETVPON — " + tab, ex); continue; }
                    }
                    // XData holding only the app name removes the ASCII string, so Marked is false
                    // from now on. A refused viewport skips this step through continue and keeps
                    // its mark.
                    vp.XData = new ResultBuffer(new TypedValue(
                        (int)DxfCode.ExtendedDataRegAppName, App));
                }
            });
            // Only when every marked viewport either went on or was not there at all —
            // a refused turn-on keeps the note, so the next pass (the idle kick, or a
            // re-run) tries again.
            if (refused == 0)
            {
                try
                {
                    string key = KeyFor(file);
                    string left = Without(Db.GetSetting(key), tab);
                    if (left.Length == 0) Db.DropSetting(key); else Db.SetSetting(key, left);
                }
                catch (Exception ex) { Fault.Note("LSSHEETVPON — the kept list", ex); }
            }
            // The message appears only when a viewport actually changed state.
            if (on > 0)
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + tab + ": its"
                    + " viewport is on (a new sheet's viewport goes on the first time it is"
                    + " shown).\n");
        }

        static bool Marked(Viewport vp)
        {
            try
            {
                // The buffer is disposed here. A viewport with no XData for App is not marked.
                using (var buf = vp.GetXDataForApplication(App))
                {
                    if (buf == null) return false;
                    foreach (TypedValue v in buf)
                        if (v.TypeCode == (int)DxfCode.ExtendedDataAsciiString) return true;
                    return false;
                }
            }
            catch { return false; }
        }
    }
}
