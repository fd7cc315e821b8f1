using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using LandscapeSuite.Core;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>Ribbon support for the Block Editor where "The Tile" is open: a panel with
    /// Save the Tile and Close.
    ///
    /// The panel is added to the Block Editor's contextual tab (found by its title or its id)
    /// and, when there is one, at the front of AutoCAD's Home tab. Both are replaced, never
    /// stacked, on every show.</summary>
    public static class TileEditorPanel
    {
        /// <summary>
        /// These words are public so other code can find the panel and buttons by their text.
        /// </summary>
        public const string Title = "The Tile";
        public const string SaveWord = "Save the\nTile";
        public const string CloseWord = "Close";

        /// <summary>
        /// Each tab with the panel it got; Remove uses this to take out exactly what was added.
        /// </summary>
        static readonly List<KeyValuePair<RibbonTab, RibbonPanel>> _placed =
            new List<KeyValuePair<RibbonTab, RibbonPanel>>();

        sealed class Press : ICommand
        {
            readonly string _send;
            readonly Action _before;
            public Press(string send, Action before) { _send = send; _before = before; }
            public bool CanExecute(object parameter) => true;
            /// <summary>
            /// CanExecute is always true, so change notices are never raised and subscribers are
            /// dropped.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public void Execute(object parameter)
            {
                try
                {
                    // The save callback runs before the command is sent, and runs even when the
                    // marker check then blocks the send.
                    if (_before != null) _before();
                    Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
                    // The command is sent only when QueuedCommand.Marked() is true; the leading
                    // two Ctrl+C characters in the text cancel any command in progress first.
                    if (doc != null && QueuedCommand.Marked()) doc.SendStringToExecute(_send, true, false, false);
                }
                catch (Exception ex) { Fault.Note("TileEditorPanel — the press did not reach AutoCAD", ex); }
            }
        }

        /// <summary>Adds the panel where "The Tile" is open; false when the editor's tab is not
        /// found or the ribbon is not reachable. One panel per tab and per show: the old ones are
        /// taken out first.</summary>
        public static bool Show(Action savePressed)
        {
            // Every show first takes out earlier panels, so repeated shows never stack a second
            // panel.
            Remove();
            try
            {
                RibbonControl rc = ComponentManager.Ribbon;
                if (rc == null) return false;
                RibbonTab editorTab = null, homeTab = null;
                foreach (RibbonTab t in rc.Tabs)
                {
                    if (t == null) continue;
                    // Matching is on upper-cased title and id, so case differences in the ribbon
                    // do not matter.
                    string title = (t.Title ?? "").ToUpperInvariant();
                    string id = (t.Id ?? "").ToUpperInvariant();
                    // The Block Editor's contextual tab: by title or by its id.
                    if (title.Contains("BLOCK EDITOR") || id.Contains("BLOCKEDITOR")
                        || id.Contains("BLOCK_EDITOR") || id.Contains("BEDIT"))
                    { if (editorTab == null || (t.IsVisible && !editorTab.IsVisible)) editorTab = t; }
                    else if (!t.IsContextualTab && (id.Contains("ID_TABHOME") || title == "HOME"))
                    { if (homeTab == null || (t.IsVisible && !homeTab.IsVisible)) homeTab = t; }
                }
                // Without the editor's tab nothing is placed, not even on Home.
                if (editorTab == null) return false;   // the editor is not open in the ribbon
                Place(editorTab, NewPanel(savePressed), false);
                // On Home the panel goes first; the same tab is never used twice if it matched
                // both tests.
                if (homeTab != null && homeTab != editorTab) Place(homeTab, NewPanel(savePressed), true);
                return true;
            }
            catch (Exception ex) { Fault.Note("TileEditorPanel — the panel was not added to the Block Editor tab", ex); Remove(); }
            return false;
        }

        static void Place(RibbonTab tab, RibbonPanel panel, bool first)
        {
            try
            {
                // Insert at 0 puts the panel in front; otherwise it is appended after the tab's
                // own panels.
                if (first) tab.Panels.Insert(0, panel);
                else tab.Panels.Add(panel);
                // Recorded only after a successful add, so Remove never touches a panel that is
                // not in the tab.
                _placed.Add(new KeyValuePair<RibbonTab, RibbonPanel>(tab, panel));
            }
            catch (Exception ex) { Fault.Note("TileEditorPanel — the panel was not added to " + (tab.Title ?? "a tab"), ex); }
        }

        static RibbonPanel NewPanel(Action savePressed)
        {
            var src = new RibbonPanelSource { Title = Title };
            // Save sends BSAVE then BCLOSE in one string, so saving also closes the editor.
            src.Items.Add(Button(SaveWord, "Keeps the tile in the project, re-lays this drawing's areas wearing it, and closes the editor (one Ctrl+Z takes it back).",
                "\u0003\u0003_.BSAVE\n_.BCLOSE\n", savePressed));
            src.Items.Add(Button(CloseWord, "Closes the editor: AutoCAD asks whether to save your changes to the tile.",
                "\u0003\u0003_.BCLOSE\n", null));
            return new RibbonPanel { Source = src };
        }

        /// <summary>Takes the panel out of every tab it was added to. Forgetting the record and
        /// reopening the editor places it twice.</summary>
        public static void Remove()
        {
            foreach (var kv in _placed)
            {
                try { if (kv.Key != null && kv.Value != null && kv.Key.Panels.Contains(kv.Value)) kv.Key.Panels.Remove(kv.Value); }
                catch (Exception ex) { Fault.Note("TileEditorPanel — the panel stays until AutoCAD redraws its ribbon", ex); }
            }
            // Cleared even when a removal failed; a panel that stays then stays until the ribbon
            // is rebuilt.
            _placed.Clear();
        }

        static RibbonButton Button(string text, string tip, string send, Action before)
        {
            // A large, vertical, text-only button, so the two-line word is shown whole.
            var b = new RibbonButton
            {
                Text = text, ShowText = true, ShowImage = false,
                Size = RibbonItemSize.Large, Orientation = Orientation.Vertical,
                ToolTip = tip,
            };
            b.CommandHandler = new Press(send, before);
            return b;
        }
    }
}
