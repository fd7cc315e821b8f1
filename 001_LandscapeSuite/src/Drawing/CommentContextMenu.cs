/*
 * Adds an entry named after the product to the AutoCAD right-click menu, which sends LSCOMMENT to
 * the active drawing. Register runs once, and _registered is set only after the extension is
 * added, so a failed attempt can be retried. The menu is kept in a static field, and each time it
 * pops up the entry's visibility is set again from ManySeats.On.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;          // the drawing, and Application's right-click door
using AcMenuItem = Autodesk.AutoCAD.Windows.MenuItem; // AutoCAD has a menu of its own

namespace LandscapeSuite.Drawing
{
    /// <summary>One item for the right-click menu: it arms LSCOMMENT and fires it — the
    /// same code the keyboard door runs.</summary>
    public static class CommentContextMenu
    {
        public static readonly string Root = Core.Brand.Product;
        public static readonly string Snap = "Snap a Comment Here";
        private static Autodesk.AutoCAD.Windows.ContextMenuExtension _menu;
        private static bool _registered;

        public static void Register()
        {
            if (_registered) return;
            try
            {
                _menu = new Autodesk.AutoCAD.Windows.ContextMenuExtension { Title = Root };
                var root = new AcMenuItem(Root);
                // A missing icon is ignored, so the item is still added.
                try { root.Icon = UI.RibbonIcons.MenuIcon(UI.RibbonIcons.Id.SuiteMark); } catch { }
                var item = new AcMenuItem(Snap);
                item.Click += (s, e) =>
                {
                    try
                    {
                        var doc = Application.DocumentManager.MdiActiveDocument;
                        // The two Ctrl+C characters cancel any command in progress. "_." runs the
                        // built-in English command name, and the trailing space acts as Enter.
                        // Nothing is sent unless QueuedCommand.Marked() returns true.
                        if (doc != null && Core.QueuedCommand.Marked()) doc.SendStringToExecute("\x03\x03_.LSCOMMENT ", true, false, true);
                    }
                    catch (Exception ex) { Core.Fault.Note("CommentContextMenu — Snap a Comment Here", ex); }
                };
                root.MenuItems.Add(item);
                _menu.MenuItems.Add(root);
                _menu.Popup += (s, e) =>
                {
                    // This is set on every popup, so a change to ManySeats.On shows up the next
                    // time the menu opens.
                    try { root.Visible = Core.ManySeats.On; } catch { }
                };
                Application.AddDefaultContextMenuExtension(_menu);
                _registered = true;
            }
            catch (Exception ex) { Core.Fault.Note("CommentContextMenu.Register — no right-click door (the ribbon and LSCOMMENT still work)", ex); }
        }
    }
}
