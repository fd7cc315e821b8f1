using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Wires LandscapeSuite's drawing health hooks into every open drawing.
    ///
    /// Each drawing's SaveComplete records a real save for the file, and a
    /// drawing about to be destroyed has any heals noted for it marked final.
    /// Close requests are logged for diagnosis.
    /// </summary>
    internal static class AutoFixHooks
    {
        private static bool _installed;

        internal static void Install()
        {
            if (_installed) return;   // may be called more than once;
            _installed = true;        // must never double-wire.

            try
            {
                // Before anything else: anti-aliasing preview-buffer leftovers in
                // open drawings get detached (see PreviewLeftovers).
                PreviewLeftovers.Install();

                foreach (Document doc in Application.DocumentManager)
                    HookSave(doc);
                Application.DocumentManager.DocumentCreated += (s, e) =>
                {
                    // Wiring a new drawing must not throw out of the DocumentManager event, so any
                    // failure is swallowed and that drawing simply goes unhooked.
                    try { HookSave(e.Document); }
                    catch { }
                };
                // Closing = DONE. Any heal noted for the file (detach, hatch
                // tag) is final, never a STALE warning.
                Application.DocumentManager.DocumentToBeDestroyed += (s, e) =>
                {
                    // The name is read inside try because the document may already be partly torn
                    // down; an unreadable or empty name skips marking rather than calling
                    // MarkDiscarded with nothing.
                    string n = null;
                    try { n = e != null && e.Document != null ? e.Document.Name : null; }
                    catch { }
                    if (!string.IsNullOrEmpty(n))
                        using (LandscapeSuite.Core.Perf.Watch("drawing closing · heals marked"))
                            AutoFix.MarkDiscarded(n);
                };
            }
            catch (System.Exception ex)
            {
                // A failure partway leaves _installed true, so a later call will not retry the
                // remaining wiring.
                Fault.Note("AutoFixHooks.Install", ex);
            }
        }

        private static void HookSave(Document doc)
        {
            if (doc == null) return;
            Database db;
            // A document whose Database cannot be read gets no hooks at all, neither the close log
            // nor save recording.
            try { db = doc.Database; } catch { return; }
            if (db == null) return;

            // Diagnostic only: log every close request for the drawing.
            try
            {
                doc.BeginDocumentClose += (a, b) =>
                {
                    string fn = null;
                    // The close log keeps only the file name; if reading it fails the line is
                    // still written, with an empty name.
                    try { fn = Path.GetFileName(doc.Name); } catch { }
                    HatchTagLog.Line("close · asked · " + fn);
                };
            }
            catch { }

            db.SaveComplete += (s, e) =>
            {
                string file = null;
                try { file = e != null ? e.FileName : null; }
                catch { }
                if (string.IsNullOrEmpty(file))
                {
                    // SaveComplete can arrive without a file name; the drawing's own name is the
                    // fallback, so a save is still recorded under that drawing.
                    try { file = doc.Name; }
                    catch { file = null; }
                }
                if (!string.IsNullOrEmpty(file))
                    AutoFix.MarkSaved(file);   // REAL save
            };
        }
    }
}
