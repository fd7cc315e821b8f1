using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Licence;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace LandscapeSuite.UI
{
    // ONE door for the paid suite, reached two ways: a command that
    // goes through the bridge is asked first, and any other suite
    // command is vetoed when it locks the drawing, before it runs.
    //
    // A command that may not run does not open; the licence window
    // is shown instead, once the program is idle.
    public static class LicenceGate
    {
        /// <summary>
        /// _installed keeps the handlers from being attached twice; _queued keeps many refusals to
        /// one pending licence window.
        /// </summary>
        static bool _installed, _queued;

        // The Account command, the window about what the person
        // holds, the crash log, and the folder the log is kept in.
        // These stay open without a licence.
        static readonly string[] Open =
        {
            "LSACCOUNT", "LSABOUT", "LSCRASH", "LSCRASHFOLDER"
        };

        public static void Install()
        {
            // A second Install would attach OnLock again and check every command twice.
            if (_installed) return;
            _installed = true;

            // Looked at once, before anyone asks.
            Licence.Start();

            // A command through the bridge is refused, and the licence
            // window queued, whenever the licence is not fully paid.
            CommandBridge.Refused = () =>
            {
                // Only the fully licensed state passes; every other state refuses.
                if (Licence.State() == LicenceState.Ok)
                    return false;
                Queue();
                return true;
            };

            AcadApp.DocumentManager.DocumentLockModeChanged += OnLock;
        }

        static void OnLock(object sender, DocumentLockModeChangedEventArgs e)
        {
            try
            {
                // Leading '_', '.' and '#' are stripped, so "_LSPLANT" is matched as "LSPLANT".
                string g = (e.GlobalCommandName ?? "")
                    .TrimStart('_', '.', '#').ToUpperInvariant();
                // Commands outside the suite, and the listed open ones, run whatever the licence.
                if (!g.StartsWith("LS", StringComparison.Ordinal) ||
                    Array.IndexOf(Open, g) >= 0) return;
                if (Licence.State() == LicenceState.Ok) return;

                // The veto comes at the lock, before the command body runs.
                e.Veto();
                Queue();
            }
            catch (Exception ex) { Fault.Note("LicenceGate — the command check", ex); }
        }

        static void Queue()
        {
            // Many refused commands before the next idle still open only one window.
            if (_queued) return;
            _queued = true;
            EventHandler once = null;
            once = (s, a) =>
            {
                // Unhooked first, so the window opens once even if opening throws.
                AcadApp.Idle -= once;
                // Cleared before opening, so a failure here does not stop later refusals from
                // queueing again.
                _queued = false;
                try { LicenceWindows.ForState(null); }
                catch (Exception ex)
                { Fault.Note("LicenceGate — the licence window did not open", ex); }
            };
            AcadApp.Idle += once;
        }
    }
}
