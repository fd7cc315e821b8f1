using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.UI;
using System;
/* purpose                   Right-click a table → update it / send it to Excel / open it in Schedules. Every
 *                           entry acts on the picked table; a tool that needs a choice makes it in its own
 *                           window after the menu has closed.
 * category                  drawing platform — tables
 * depends on                LandscapeSuite.Core (Fault, QueuedCommand, Tables.WayOut); AutoCAD Windows
 * read this before          context menu extensions are defined on a DBObject *class*, so this one is
 *                           registered for Table only.
 */namespace LandscapeSuite.Drawing
{
    public static class TableContextMenu
    {
        public static readonly string Root        = Brand.Product + " · Table";
        public static readonly string UpdateThis  = "Update This Table";
        public static readonly string UpdateAll   = "Update All Tables in This Drawing";
        public static readonly string SendThis    = "Send This Table To";
        public static readonly string OpenSchedules = "Open in Schedules";

        /// <summary>Called on the UI thread after the menu has closed, with the way out and the picked table;
        /// when null, the Send entries do nothing.</summary>
        public static Action<WayOut, ObjectId> SendTo;
        static ContextMenuExtension _menu;
        static bool _registered;

        /// <summary>Once; later calls do nothing.</summary>
        public static void Register()
        {
            if (_registered) { return; }
            try
            {
                _menu = new ContextMenuExtension { Title = Root };

                var root = new MenuItem(Root);
                // A missing icon must not cost the whole menu, so icon failures are swallowed here
                // and in Add.
                try { root.Icon = RibbonIcons.MenuIcon(RibbonIcons.Id.SuiteMark); } catch { }

                Add(root, UpdateThis, () => Fire("LSTABLEUPDATE", keep: true), RibbonIcons.Id.UpdateTags);
                Add(root, UpdateAll, () => Fire("LSTABLEUPDATE", keep: false), RibbonIcons.Id.UpdateTags);

                // Send is its own submenu — it is the same act, to three different places.
                var send = new MenuItem(SendThis);
                try { send.Icon = RibbonIcons.MenuIcon(RibbonIcons.Id.Tables); } catch { }
                Add(send, "Excel Workbook…", () => Send(WayOut.Excel));
                Add(send, "CSV Files…",      () => Send(WayOut.Csv));
                Add(send, "Copy as Text",    () => Send(WayOut.Copy));
                root.MenuItems.Add(send);

                Add(root, OpenSchedules, () => Fire("LSSCHEDULE", keep: false), RibbonIcons.Id.Schedules);

                _menu.MenuItems.Add(root);
                // The extension is tied to the Table class, so this menu appears only when a table
                // is right-clicked.
                Application.AddObjectContextMenuExtension(RXObject.GetClass(typeof(Table)), _menu);
                // Set only after registration succeeds, so a failed attempt can be tried again by
                // a later call.
                _registered = true;
            }
            catch (System.Exception ex)
            {
                // Without this there is no right-click on tables, so say so.
                Fault.Note("TableContextMenu.Register — no right-click on tables (the ribbon and the strip still work)", ex);
            }
        }

        static void Add(MenuItem root, string words, Action act, RibbonIcons.Id? icon = null)
        {
            var item = new MenuItem(words);
            if (icon.HasValue) { try { item.Icon = RibbonIcons.MenuIcon(icon.Value); } catch { } }

            // Each click is wrapped so one failing entry is noted with its own label and never
            // escapes into the host.
            item.Click += (s, e) =>
            {
                try { act(); }
                catch (System.Exception ex) { Fault.Note("TableContextMenu — " + words, ex); }
            };

            root.MenuItems.Add(item);
        }

        /// <summary>The pick-first selection, or null if nothing is selected.</summary>
        static ObjectId[] Picked(Document doc)
        {
            try
            {
                // Reads the selection made before the right-click; any failure is treated the same
                // as an empty selection.
                PromptSelectionResult r = doc.Editor.SelectImplied();
                if (r.Status == PromptStatus.OK && r.Value != null && r.Value.Count > 0)
                { return r.Value.GetObjectIds(); }
            }
            catch { }
            return null;
        }

        /// <summary>The tables the menu picked for this document, or null when nothing was picked. Call it first
        /// thing in a table tool's handler — it clears the pick, so one never stays behind for a later command.
        /// </summary>
        public static ObjectId[] TakePending(Document doc)
        {
            // Reads the three hand-off fields and clears the ids before any check, so a pick is
            // consumed even when it is refused for a different document or for age.
            ObjectId[] ids = _ids; string d = _doc; var at = _at;
            _ids = null;

            // The pick belongs to the document it was made in; names are compared ignoring case,
            // and a null doc or no stored ids gives null.
            if (ids == null || doc == null
                || !string.Equals(d, doc.Name, StringComparison.OrdinalIgnoreCase)) { return null; }
            // A pick is only good for the command it was made with; after ten seconds it is dropped.
            if ((DateTime.UtcNow - at).TotalSeconds > 10) { return null; }
            return ids;
        }

        // What the menu is doing, until a command takes it.
        static ObjectId[] _ids;
        static string     _doc;
        static DateTime   _at;


        /// <summary>Remembers the pick (when asked to keep it) and sends the command — LSTABLEUPDATE or
        /// LSSCHEDULE — to the active document.</summary>
        static void Fire(string cmd, bool keep)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }

            // Update All and Open in Schedules store null, so a stale pick from an earlier Update
            // This cannot leak into them; the name and time are still stamped.
            _ids = keep ? Picked(doc) : null;
            _doc = doc.Name;
            _at  = DateTime.UtcNow;
            // Marks the queued command before sending it, so the command starts with the mark
            // already set.
            QueuedCommand.Mark();
            // The leading "_." asks for the global, unredefined command name, and the trailing
            // space ends the command line as Enter would.
            doc.SendStringToExecute("_." + cmd + " ", true, false, false);
        }

        // ── Sending this table out ──────────────────────────────────────────────────────────────────────────────

        static void Send(WayOut way)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no handler attached, or no active document, Send does nothing and shows
            // nothing.
            if (doc == null || SendTo == null) { return; }

            ObjectId[] ids = Picked(doc);
            if (ids == null || ids.Length == 0) { return; }
            // Only the first picked object is sent, even when several are selected.
            ObjectId first = ids[0];

            // Runs on the UI thread once the menu has closed.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                try { SendTo(way, first); }
                catch (System.Exception ex) { Fault.Note("TableContextMenu — Send This Table To", ex); }
            }));
        }
    }
}
