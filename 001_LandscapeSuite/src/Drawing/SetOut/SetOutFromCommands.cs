using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>
    /// The document-level entry points of the from-a-line rows: follow and keep.
    /// </summary>
    public static class SetOutFromCommands
    {
        /// <summary>Put the things that moved back where they stand now; returns the count done.</summary>
        public static int Follow(Autodesk.AutoCAD.ApplicationServices.Document doc, ICollection<string> handles)
        {
            if (doc == null) return 0;
            int done = 0;
            // The UCS turn is read from the editor before the run, so the marks line up with the
            // user's view.
            double turn = SetOutMarks.UcsTurn(doc.Editor);
            // The count is set inside the document run, and Say reads it only afterwards.
            CommandBridge.RunInDocument((d, tr) => done = SetOutFromActs.Follow(d.Database, tr, handles, turn));
            SetOutActs.Say(doc, done == 0
                ? "nothing to follow: every thing stands at its setting out."
                : done + (done == 1 ? " thing is" : " things are")
                    + " back at the chainage and offset from the line as it is now; the marks are drawn again."
                    + " One Ctrl+Z takes it back.");
            return done;
        }

        /// <summary>Keep each as found: moved, the new offset stands; gone, the stamp comes off.</summary>
        public static int Keep(Autodesk.AutoCAD.ApplicationServices.Document doc, ICollection<string> handles)
        {
            if (doc == null) return 0;
            int done = 0;
            double turn = SetOutMarks.UcsTurn(doc.Editor);
            // Runs inside the document as one action, so a single Ctrl+Z takes every kept setting
            // out back.
            CommandBridge.RunInDocument((d, tr) => done = SetOutFromActs.Keep(d.Database, tr, handles, turn));
            SetOutActs.Say(doc, done == 0
                ? "nothing to keep."
                : done + " setting out" + (done == 1 ? "" : "s") + " kept as found; "
                    + "Health speaks again if the line moves on. One Ctrl+Z takes it back.");
            return done;
        }
    }
}
