using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace LandscapeSuite.Drawing
{
    // Right-clicking a tag offers Mirror Left–Right and Mirror Up–Down on the tags the user
    // right-clicked. The mirror asks for the right-clicked tags back (TakePending), as the
    // hatch menu's commands do, and prompts only when there are none.
    public static class TagContextMenu
    {
        private static ContextMenuExtension _menu;
        private static bool _registered;
        private static string _doc;
        private static ObjectId[] _ids;
        private static DateTime _at;

        public static void Register()
        {
            if (_registered) return;
            try
            {
                _menu = BuildMenu();
                Application.AddObjectContextMenuExtension(RXClass.GetClass(typeof(MLeader)), _menu);
                _registered = true;
            }
            catch { }
        }

        public static void Unregister()
        {
            if (!_registered) return;
            try { Application.RemoveObjectContextMenuExtension(RXClass.GetClass(typeof(MLeader)), _menu); } catch { }
            _registered = false;
        }

        private static ContextMenuExtension BuildMenu()
        {
            var m = new ContextMenuExtension { Title = Core.Brand.Product };
            var root = new MenuItem(Core.Brand.Product);
            try { root.Icon = UI.RibbonIcons.MenuIcon(UI.RibbonIcons.Id.SuiteMark); } catch { }
            var lr = new MenuItem("Mirror Left–Right");
            lr.Click += (s, e) => Mirror(true);
            root.MenuItems.Add(lr);
            var ud = new MenuItem("Mirror Up–Down");
            ud.Click += (s, e) => Mirror(false);
            root.MenuItems.Add(ud);
            m.MenuItems.Add(root);
            return m;
        }

        // The right-clicked tags go into the slot, then the mirror runs on them under the
        // document's lock (a menu click runs outside any command).
        private static void Mirror(bool horizontal)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                _ids = null;
                try
                {
                    PromptSelectionResult r = doc.Editor.SelectImplied();
                    if (r.Status == PromptStatus.OK && r.Value != null && r.Value.Count > 0)
                    {
                        _ids = r.Value.GetObjectIds();
                        _doc = doc.Name;
                        _at = DateTime.UtcNow;
                    }
                }
                catch { _ids = null; }
                using (doc.LockDocument())
                    CalloutPlacer.MirrorTags(horizontal);
            }
            catch (System.Exception ex) { Core.Fault.Note("TagContextMenu.Mirror", ex); }
        }

        /// <summary>The tags a right-click left behind, for this document only, handed out once
        /// and only while fresh (ten seconds).</summary>
        public static ObjectId[] TakePending(Document doc)
        {
            var ids = _ids; string d = _doc; DateTime at = _at;
            _ids = null;
            if (ids == null || doc == null || !string.Equals(d, doc.Name, StringComparison.OrdinalIgnoreCase)) return null;
            if ((DateTime.UtcNow - at).TotalSeconds > 10) return null;
            return ids;
        }
    }
}
