using System;
using Autodesk.AutoCAD.ApplicationServices;

namespace LandscapeSuite.UI
{
    // One pane in AutoCAD's own StatusBar.
    // - Clicking the words jumps to Project Health's Leaders view. The text is
    //   set *after* the pane is added.

    internal static class TagStatusPane
    {
        private static Autodesk.AutoCAD.Windows.Pane _pane;
        /// <summary>
        /// -1 means nothing has been set yet, so the first Set always goes through.
        /// </summary>
        private static int _shown = -1;

        internal static void Set(int n)
        {
            try
            {
                if (n < 0) n = 0;
                // Repeated calls with the same count cost nothing and leave the status bar as it
                // is.
                if (n == _shown) return;   // a quiet no-op while nothing changed

                string words = LandscapeSuite.Core.TagRuns.StatusText(n);
                var bar = Application.StatusBar;
                if (bar == null) return;

                if (_pane == null)
                {
                    // With no words to show, no pane is added until there are some.
                    if (words == null) { _shown = 0; return; }   // never shown, never made
                    // Added hidden; Visible follows the words once they are set after the add.
                    _pane = new Autodesk.AutoCAD.Windows.Pane { Enabled = true, Visible = false };
                    // The pane's tip, set before the add.
                    _pane.ToolTipText = "Leader Too Long: tag leaders laid outside your Leader Length (there was no other room). Click for Project Health — Show finds them, Select puts grips on them.";
                    _pane.MouseDown += OnClick;
                    bar.Panes.Add(_pane);
                }

                // Text is set after the add; with no words, the pane stays but is hidden.
                _pane.Text = LandscapeSuite.Core.StatusPaneWords.Framed(words) ?? "";
                _pane.Visible = words != null;
                _shown = n;
                bar.Update();
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("TagStatusPane.Set", e);
            }
        }

        private static void OnClick(object sender, Autodesk.AutoCAD.Windows.StatusBarMouseDownEventArgs e)
        {
            try
            {
                // An open palette opens Project Health at its Leaders reading.
                SuitePalette view = PluginEntry.View;
                if (view != null)
                {
                    view.ShowHealthAt(LandscapeSuite.Core.HealthLanding.OnGroup("leaders"));
                    return;
                }

                // With no palette open, the health command is queued when allowed.
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // The two leading control characters cancel any command in progress. The health
                // command is sent only when QueuedCommand allows it.
                if (doc != null && LandscapeSuite.Core.QueuedCommand.Marked())
                    doc.SendStringToExecute("\u0003\u0003_.LSHEALTH ", true, false, true);
            }
            catch { }
        }
    }
}
