using System;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Decides whether a native preview may run now. Every method returns a reason to refuse, or
    /// null when the preview may go ahead.
    /// </summary>
    internal static class NativePreviewGate
    {
        static bool _hooked;
        static bool _quitting;

        // Set while one of our document events is running (per thread).
        [ThreadStatic]
        static int _inEvent;

        // When a drawing began to be destroyed, and how long after that it still counts as closing.
        static DateTime _closingUtc = DateTime.MinValue;
        internal static readonly TimeSpan ClosingWindow = TimeSpan.FromSeconds(10);

        // The judgement, as a pure function so it can be tested off every Application: any
        // sign that AutoCAD is winding down, that no drawing is open, or that one is being
        // destroyed refuses the preview.
        internal static string Refuse(
            int docCount, bool hasActive, bool quitting, bool closing, int inEvent)
        {
            // Order fixes which reason is reported when several hold; quitting wins over all.
            if (quitting) return "AutoCAD is quitting";
            if (docCount <= 0 || !hasActive) return "no drawing is open";
            if (closing) return "a drawing is closing";
            if (inEvent > 0) return "inside a document event";
            return null;
        }

        internal static void Install()
        {
            // Hooks the AutoCAD events once per process, even when hooking throws part way.
            if (_hooked) return;
            _hooked = true;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.BeginQuit += delegate { _quitting = true; };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.QuitAborted += delegate
                { _quitting = false; };
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                // DocumentDestroyed clears the mark. If it never comes, the closing state still
                // lapses after ClosingWindow, e.g. 10 s after the destroy began.
                dm.DocumentToBeDestroyed += delegate
                {
                    _closingUtc = DateTime.UtcNow;
                };
                dm.DocumentDestroyed += delegate { _closingUtc = DateTime.MinValue; };
            }
            catch (Exception ex)
            {
                Fault.Note("NativePreviewGate.Install — the quit and closing marks are not"
                    + " watched; the open-drawing test still stands", ex);
            }
        }

        internal static string WhyNotNow()
        {
            try
            {
                Install();
                // Checked before the AutoCAD state, so an armed RedoGuard refuses even with a
                // drawing open.
                if (RedoGuard.Armed) return "after an undo, REDO stays possible (RedoGuard)";
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                bool closing = _closingUtc != DateTime.MinValue
                    && DateTime.UtcNow - _closingUtc < ClosingWindow;
                return Refuse(dm.Count, dm.MdiActiveDocument != null, _quitting, closing, _inEvent);
            }
            catch
            {
                // Any exception reading the state refuses rather than allows.
                return "AutoCAD's state could not be read";
            }
        }

        internal static string RefuseOutsideCommand(string commandInProgress)
        {
            // Allowed only while a command that ThumbnailService accepts is running; no command,
            // passed as "", is judged by the same test.
            if (ThumbnailService.MayFlipUcsFor(commandInProgress)) return null;
            return "outside a suite command (its lock would be a nameless undo step)";
        }

        internal static string WhyNotOutsideCommand()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument;
                if (doc == null) return "no drawing is open";
                return RefuseOutsideCommand(doc.CommandInProgress ?? "");
            }
            catch
            {
                return "AutoCAD's state could not be read";
            }
        }

        internal static bool Quitting { get { return _quitting; } }

        // Brackets work done inside one of our events; the gate refuses while it is open.
        internal static IDisposable InEvent()
        {
            // Per-thread depth, so nested events stack and each Leave undoes one step.
            _inEvent++;
            return new Leave();
        }

        sealed class Leave : IDisposable
        {
            bool _done;
            public void Dispose()
            {
                // A repeated Dispose decrements once only, and the count never goes below zero.
                if (_done) return;
                _done = true;
                if (_inEvent > 0) _inEvent--;
            }
        }
    }
}
