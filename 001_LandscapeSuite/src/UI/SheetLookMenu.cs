using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// "Sheet Look ▸": the project's looks for one layout, the one it wears ticked. A pick dresses
    /// the layout as its own command (LSSHEETLOOK, one undo) through SheetLookAct. The same menu
    /// sits on the Sheets window's page and on the layout tab's own right-click menu.
    /// </summary>
    internal static class SheetLookMenu
    {
        private const string Mark = "LS.SheetLook";

        // Each layout tab is hooked once; its title is kept here, as a rename changes it.
        private static readonly ConditionalWeakTable<Control, string[]> _hooked = new ConditionalWeakTable<Control, string[]>();

        /// <summary>The look a layout of a drawing wears, as last dressed; empty when none.</summary>
        public static string Worn(string path, string layout)
        {
            try
            {
                string saved = DrawingPath.Saved(path);
                if (saved == null || string.IsNullOrEmpty(layout)) return "";
                return Db.GetSetting(SheetLooks.OnKey(saved, layout)) ?? "";
            }
            catch (Exception ex)
            {
                Fault.Note("SheetLookMenu — the worn look was not read", ex);
                return "";
            }
        }

        /// <summary>The looks that exist: the project's, else the office's. The starters the
        /// Standard offers are proposals until kept, so they are not worn from here.</summary>
        private static List<SheetLook> Looks()
        {
            bool fallback;
            List<SheetLook> all = SheetLooks.Load(out fallback);
            if (fallback && Db.SettingKeysWithPrefix(SheetLooks.OfficePrefix).Count == 0) return new List<SheetLook>();
            return all;
        }

        /// <summary>The Sheet Look item for one layout of one drawing, a row a look. A drawing
        /// that is not the one in front is dressed once it is: the rows stay off until then.</summary>
        public static MenuItem Build(string path, string layout)
        {
            var root = new MenuItem { Header = "Sheet Look", Tag = Mark };
            string worn = Worn(path, layout);
            Document doc = Application.DocumentManager.MdiActiveDocument;
            bool front = doc != null && DrawingPath.Same(doc.Name, path);
            if (!front) root.ToolTip = "Bring its drawing to the front to dress Layout " + layout + ".";

            foreach (SheetLook look in Looks())
            {
                SheetLook l = look;
                var row = new MenuItem
                {
                    Header = l.Name,
                    IsCheckable = false,
                    IsChecked = string.Equals(l.Name, worn, StringComparison.OrdinalIgnoreCase),
                    IsEnabled = front,
                    ToolTip = "Dress Layout " + layout + " as \"" + l.Name + "\": shown, grey and hidden layers in its viewports, "
                              + l.PlotStyle + ", saved as the layer state \"" + SheetLooks.StateName(l.Name) + "\".",
                };
                row.Click += (s, e) => ActCommands.Run(ActCommands.SheetLook, () => SheetLookAct.Apply(l, layout));
                root.Items.Add(row);
            }
            return root;
        }

        /// <summary>Puts the Sheet Look item at the foot of a layout tab's right-click menu, for
        /// the drawing in front, each time the menu opens.</summary>
        public static void HookTab(Control tab, string title)
        {
            if (tab == null) return;
            string[] held;
            if (_hooked.TryGetValue(tab, out held)) { held[0] = title; return; }
            held = new[] { title };
            _hooked.Add(tab, held);
            tab.ContextMenuOpening += (s, e) =>
            {
                try
                {
                    ContextMenu menu = tab.ContextMenu;
                    if (menu == null) return;
                    for (int i = menu.Items.Count - 1; i >= 0; i--)
                        if (menu.Items[i] is System.Windows.FrameworkElement fe && Equals(fe.Tag, Mark)) menu.Items.RemoveAt(i);
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null || string.IsNullOrEmpty(held[0])) return;
                    var sep = new Separator { Tag = Mark };
                    menu.Items.Add(sep);
                    menu.Items.Add(Build(doc.Name, held[0].Trim()));
                }
                catch (Exception ex) { Fault.Note("SheetLookMenu — the tab's menu", ex); }
            };
        }
    }
}
