using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    // Keeps AutoCAD from quitting while a guarded window still holds unsaved work.
    //
    // Two hooks stop the quit:
    //   - DocumentLockModeChanged sees QUIT / EXIT lock a document and vetoes that lock;
    //   - BeginDocumentClose, while a quit is under way (BeginQuit until QuitAborted), vetoes the
    //     document's close.
    // When a quit is stopped, a line at the command line says why, and the first window with
    // changes is brought forward and asked to close, so it can put its own question.
    //
    // Everything here stays quiet and never throws — a failure in a guard must not become a
    // failure to close.
    internal static class QuitGuard
    {
        // Switches the guard for every window at once.
        internal static bool On = true;

        private static bool _installed, _quitting, _asking;
        private static readonly HashSet<Document> _hooked = new HashSet<Document>();

        internal static void Install()
        {
            // A second call returns at once, so each handler is attached only once.
            if (_installed) return;
            // An environment switch turns the guard off.
            try { if (System.Environment.GetEnvironmentVariable("LS_NO_QUITGUARD") == "1") { On = false; return; } }
            catch { }
            // The flag is set only after the environment check, so a switched-off guard never
            // marks itself installed.
            _installed = true;

            DocumentCollection dm = AcadApp.DocumentManager;
            dm.DocumentLockModeChanged += OnLockModeChanged;
            dm.DocumentCreated += (s, e) => Hook(e.Document);
            dm.DocumentToBeDestroyed += (s, e) => { lock (_hooked) _hooked.Remove(e.Document); };
            // Documents already open are hooked here; later ones arrive through DocumentCreated.
            foreach (Document d in dm) Hook(d);

            AcadApp.BeginQuit += (s, e) => { _quitting = true; };
            AcadApp.QuitAborted += (s, e) => { _quitting = false; };
        }

        private static void Hook(Document d)
        {
            if (d == null) return;
            // The set prevents the same document from getting its close handler twice.
            lock (_hooked) { if (!_hooked.Add(d)) return; }
            d.BeginDocumentClose += OnBeginDocumentClose;
        }

        private static void OnLockModeChanged(object sender, DocumentLockModeChangedEventArgs e)
        {
            if (!On) return;
            // Leading underscores, dots and dashes are stripped, so "_QUIT" and ".EXIT" are
            // matched as QUIT and EXIT.
            string cmd = (e.GlobalCommandName ?? "").Trim().TrimStart('_', '.', '-').ToUpperInvariant();
            if (cmd != "QUIT" && cmd != "EXIT") return;
            List<CloseGuard> edited = Edited();
            if (edited.Count == 0) return;
            try { e.Veto(); }
            catch (Exception ex)
            {
                // AutoCAD would not hold the document, so the quit goes on — note the miss and leave.
                Core.Fault.Note("QuitGuard — AutoCAD would not hold " + cmd
                    + "; it closes as before and the windows' work is lost", ex);
                // The lock was not vetoed, so the quit is not reported as stopped.
                return;
            }
            Stop(edited);
        }

        private static void OnBeginDocumentClose(object sender, DocumentBeginCloseEventArgs e)
        {
            // Only a close that is part of quitting AutoCAD is held here.
            if (!On || !_quitting) return;
            List<CloseGuard> edited = Edited();
            if (edited.Count == 0) return;
            try { e.Veto(); }
            catch (Exception ex)
            {
                Core.Fault.Note("QuitGuard — AutoCAD would not hold its closing; it closes as before and the windows' work is lost", ex);
                return;
            }
            // The flag is cleared after a veto, because the quit has now stopped and the next
            // close may not be part of one.
            _quitting = false;
            Stop(edited);
        }

        private static List<CloseGuard> Edited()
        {
            try { return CloseGuard.Edited(); }
            catch (Exception ex) { Core.Fault.Note("QuitGuard — reading the open windows", ex); return new List<CloseGuard>(); }
        }

        private static void Stop(List<CloseGuard> edited)
        {
            CloseGuard g = edited[0];
            int n = g.Changes().Count;
            // With 3 edited windows the line reads " (and 2 more windows)"; with 2 it reads " (and
            // 1 more window)".
            string more = edited.Count > 1 ? " (and " + (edited.Count - 1) + " more window" + (edited.Count > 2 ? "s" : "") + ")" : "";
            Say(Core.Brand.Product + ": AutoCAD stays open. " + CloseGuard.Sentence(g.Thing, n) + more
                + ". Answer its question, then close AutoCAD again.");
            // While a window is already being asked, a second quit attempt only prints the line
            // instead of queuing another close.
            if (_asking) return;
            try
            {
                // The window is touched through its own dispatcher, and later, so the close does
                // not run inside AutoCAD's event.
                g.Window.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _asking = true;
                    try
                    {
                        if (!g.Window.IsVisible) return;
                        if (g.Window.WindowState == WindowState.Minimized) g.Window.WindowState = WindowState.Normal;
                        g.Window.Activate();
                        // Close lets the window raise its own unsaved-changes question; the guard
                        // never closes AutoCAD itself.
                        g.Window.Close();
                    }
                    catch (Exception ex) { Core.Fault.Note("QuitGuard — bringing " + g.Thing + " forward", ex); }
                    finally { _asking = false; }
                }));
            }
            catch (Exception ex) { Core.Fault.Note("QuitGuard — bringing " + g.Thing + " forward", ex); }
        }

        private static void Say(string line)
        {
            try
            {
                Document d = AcadApp.DocumentManager.MdiActiveDocument;
                if (d != null) d.Editor.WriteMessage("\n" + line + "\n");
            }
            catch { }
        }
    }
}
