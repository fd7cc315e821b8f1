using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.UI
{
    // A pane on AutoCAD's status bar that tells when the job, or the front drawing, is held by
    // another PC and so is only read here. It shows nothing when there is nothing to say; a press
    // asks the holder to hand it over.
    internal static class ReadingStatusPane
    {
        private static Pane _pane;
        private static string _shown;

        internal static System.Action<string> Say;

        // The front drawing, when it is open read-only and held elsewhere. Read live, and only
        // while Many Seats is on.
        private static Core.DrawingAsk.Reading FrontDrawing()
        {
            try
            {
                if (!Core.ManySeats.On) return null;
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null || !doc.IsReadOnly) return null;
                string path = Core.DrawingPath.Saved(doc.Name);
                return string.IsNullOrEmpty(path) ? null : Core.DrawingAsk.Now(path);
            }
            catch { return null; }
        }

        internal static void Update()
        {
            try
            {
                Core.JobAskDoor.Reading r = Core.JobAskDoor.Now();
                // The job reading takes precedence; the front drawing is only read when no job
                // reading exists.
                Core.DrawingAsk.Reading d = r == null ? FrontDrawing() : null;
                string wanted = r != null ? r.Pane : d != null ? d.Pane : null;
                // A repeat of the text already shown does nothing, so the bar is not redrawn on
                // every call.
                if (wanted == _shown) return;
                StatusBar bar = AcadApp.StatusBar;
                if (bar == null) return;
                if (_pane == null)
                {
                    // No pane is created until there is something to show.
                    if (wanted == null) { _shown = null; return; }
                    // The pane starts hidden and is only shown below, once its text is set.
                    _pane = new Pane { Enabled = true, Visible = false };
                    _pane.MouseDown += OnClick;
                    bar.Panes.Add(_pane);
                }
                if (r != null)
                    _pane.ToolTipText = r.PaneAsks
                        ? r.HolderName + " holds " + r.Code + ", so this PC reads it. A press asks them to hand it over (LSASKJOB)."
                        : r.Band + (r.Asked ? " Take Back My Ask: LSASKBACK." : "");
                else if (d != null)
                    // The tip is drawn from the same reading as the pane, so the two always agree.
                    _pane.ToolTipText = d.Asks ? d.HolderName + " has " + d.Short + " open, so it is read-only here. A press asks them to save and close it (LSASKDWG)."
                        : Core.DrawingAsk.CardWords(d) + ". Take Back My Ask: LSASKBACK.";
                else
                    _pane.ToolTipText = "";
                _pane.Text = Core.StatusPaneWords.Framed(wanted) ?? "";
                // The pane stays on the bar once added and is hidden when there is nothing to say.
                _pane.Visible = wanted != null;
                _shown = wanted;
                bar.Update();
            }
            catch (Exception ex) { Core.Fault.Note("ReadingStatusPane.Update", ex); }
        }

        private static void OnClick(object sender, StatusBarMouseDownEventArgs e)
        {
            try
            {
                // Say is copied once, so a change to it mid-click cannot leave one message sent
                // and the next dropped.
                Action<string> say = Say;
                Core.JobAskDoor.Reading r = Core.JobAskDoor.Now();
                if (r == null)
                {
                    Core.DrawingAsk.Reading d = FrontDrawing();
                    if (d == null) return;
                    if (!d.Asks) { if (say != null) say("seat › " + Core.DrawingAsk.CardWords(d) + "."); return; }
                    bool also;
                    string answer = Core.DrawingAsk.AskFor(Data.Db.CurrentProjectId(), d.Path, out also);
                    if (say != null) say("seat › " + answer);
                    DrawingsWindow.SeatsChanged();
                    // Clearing the shown text forces Update to rewrite the pane even when its text
                    // has not changed.
                    _shown = null;
                    Update();
                    return;
                }
                if (!r.PaneAsks) { if (say != null) say("seat › " + r.Band); return; }
                string answer2 = Core.JobAskDoor.AskNow();
                if (say != null) say("seat › " + answer2);
                JobsWindow.RefreshIfOpen();
                _shown = null;
                Update();
            }
            catch { }
        }
    }
}
