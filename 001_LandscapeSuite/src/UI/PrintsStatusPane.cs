using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing.Laying;

namespace LandscapeSuite.UI;

/// <summary>The Status Bar Pane for As It Prints: the open drawing judged on its own, in the words
/// that As It Prints gives for it. Shown only while there is something to say; the pane is added
/// the first time there is, and repaints only when the words change.</summary>
internal static class PrintsStatusPane
{
    private static Pane _pane;
    private static string _shown;

    // Two tips over the one pane, by what front end a press gets: over a drawing's sheets the press
    // opens the first reading row; over any other drawing the press lists the sheets that show it.
    // Tip only: the pane is the same pane.
    private const string SheetTip = "As It Prints: rows on this drawing's sheets that will not read on paper. A press opens the first of them with As It Prints on.";
    private const string WorkTip = "As It Prints judges sheets: the sheets that show this drawing, and what they have to look at. A press lists them; pick one to open it with As It Prints on.";

    internal static void Update()
    {
        try
        {
            string shown = AsItPrints.StatusWords();
            // Equal wording means nothing to repaint, so this returns before touching the status
            // bar; null equal to null also returns here, so a drawing with nothing to say never
            // adds the pane.
            if (shown == _shown) return;
            StatusBar bar = Application.StatusBar;
            if (bar == null) return;
            if (_pane == null)
            {
                // The pane is added only once there are words; until then the cache stays null.
                if (shown == null) { _shown = null; return; }
                _pane = new Pane { Enabled = true, Visible = false, ToolTipText = SheetTip };
                _pane.MouseDown += OnClick;
                bar.Panes.Add(_pane);
            }
            bool onWork = false;
            // A failure reading the front drawing falls back to the sheet tip instead of dropping
            // the whole update.
            try { onWork = AsItPrints.FrontIsWork(); } catch { onWork = false; }
            _pane.ToolTipText = onWork ? WorkTip : SheetTip;
            // Null words become empty text while the pane is hidden.
            _pane.Text = StatusPaneWords.Framed(shown) ?? "";
            _pane.Visible = shown != null;
            // Stored only after the pane is set, so a throw above retries on the next call.
            _shown = shown;
            bar.Update();
        }
        catch (Exception ex) { Fault.Note("PrintsStatusPane.Update", ex); }
    }

    private static void OnClick(object sender, StatusBarMouseDownEventArgs e)
    {
        // A failing press is swallowed so it never reaches the status bar's event handler.
        try { AsItPrints.PanePress(); } catch { }
    }
}
