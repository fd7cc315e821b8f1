using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.Drawing
{
    /// <summary>How an issue's PDF is made: a sheet list written with the plotting services, then run through -PUBLISH.</summary>
    public static class IssuePublish
    {
        /// <summary>Turns the issue's pages (each a drawing and the named layout on it) into a sheet list and starts -PUBLISH on it:
        /// one sheet a page, in this order, one PDF. Returns null once started, or else why not.</summary>
        public static string Publish(List<LandscapeSuite.Core.IssuePdf.Page> pages, string pdf)
        {
            // Empty input returns a reason and touches no file or setting.
            if (pages == null || pages.Count == 0) return "no sheet to publish";
            if (string.IsNullOrEmpty(pdf)) return "no file named for the PDF";
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "no drawing is open to run PUBLISH from";
            string dsd, cmd;
            try
            {
                string dir = Path.GetDirectoryName(pdf);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Only the folder of the PDF itself is created beside the output. The .dsd file is
                // written to the machine's cache folder for publishing.
                string work = Core.ThisPc.Cache("Publish");                  // the sheet list belongs here, not beside the PDF.
                Directory.CreateDirectory(work);
                dsd = Path.Combine(work, Path.GetFileNameWithoutExtension(pdf) + ".dsd");
                using (DsdData d = new DsdData())
                using (DsdEntryCollection c = new DsdEntryCollection())
                {
                    foreach (LandscapeSuite.Core.IssuePdf.Page p in pages)
                    {
                        DsdEntry e = new DsdEntry();
                        e.DwgName = p.Path;
                        e.Layout = p.Layout;
                        e.Title = p.Title;
                        e.Nps = "";                 // the plot style override and where it comes from, both empty: the drawing's own.
                        e.NpsSourceDwg = "";
                        c.Add(e);
                    }
                    d.SetDsdEntryCollection(c);
                    d.SheetType = SheetType.MultiPdf;            // one PDF, the sheets into it in order
                    d.DestinationName = pdf;
                    d.ProjectPath = Path.GetDirectoryName(pdf) ?? "";
                    // The sheets may come from different drawings and layouts, so the set is not
                    // marked as homogeneous.
                    d.IsHomogeneous = false;
                    d.NoOfCopies = 1;
                    d.SheetSetName = "";
                    // A leftover list with the same name is removed before writing, so a file from
                    // an earlier run cannot stand in.
                    if (File.Exists(dsd)) File.Delete(dsd);
                    d.WriteDsd(dsd);
                }
                // the written list without its prompt line, so -PUBLISH does not stop to ask how to name the output.
                File.WriteAllBytes(dsd, LandscapeSuite.Core.IssuePdf.NoPromptBytes(File.ReadAllBytes(dsd)));
            }
            catch (System.Exception ex) { Core.Fault.Note("IssuePublish — the sheet list", ex); return "the sheet list could not be written (" + ex.Message + ")"; }
            cmd = LandscapeSuite.Core.SendOut.PublishSend.CommandText(dsd);
            // With no command text, FILEDIA and transparency are left untouched and nothing is
            // queued.
            if (cmd == null) return "the sheet list has no path";
            object was = null;
            try { was = Application.GetSystemVariable("FILEDIA"); Application.SetSystemVariable("FILEDIA", 0); }
            catch { was = null; }                                // no FILEDIA to be sure of, so none to put back
            // Restore hooks the command's end, cancel and fail events, so FILEDIA is put back only
            // after the queued -PUBLISH has run. Setting it back here would undo it before the
            // command reads it.
            if (was != null) Restore(doc, was);                 // back when the publish ends, not when the string is sent: it runs after that
            // Transparency off for the whole of this -PUBLISH only, and only where it differs; put back when the -PUBLISH finishes.
            object plotTrans = SetTransparencyForSend();
            if (plotTrans != null) PutTransparencyBack(doc, plotTrans);
            // The mark is set before the string is queued. If queuing throws, FILEDIA is set back
            // and any hanging transparency put-back is run at once. The put-back made for this
            // send has just taken the slot, so it is the one that runs.
            try { Core.QueuedCommand.Mark(); doc.SendStringToExecute(cmd, true, false, true); }
            catch (System.Exception ex) { Core.Fault.Note("IssuePublish — -PUBLISH", ex); try { if (was != null) Application.SetSystemVariable("FILEDIA", was); } catch { } PutBackNow(); return "PUBLISH did not start (" + ex.Message + ")"; }
            return null;                                        // started: the result is not this method's to decide
        }

        /// <summary>The drawing's own value of PLOTTRANSPARENCYOVERRIDE before it is set for the send, or null to leave it alone: a value
        /// that needs no setting, or one that cannot be read. Read again after any hanging put-back has run.</summary>
        private static object SetTransparencyForSend()
        {
            object was = null;
            try { was = Application.GetSystemVariable("PLOTTRANSPARENCYOVERRIDE"); }
            catch { return null; }                               // an older drawing without the variable: nothing to set or put
            if (!Core.SendOut.PublishSend.NeedsSetting(was)) return null;
            // The same variable may still hold an earlier send's override. Running that put-back
            // first means the value read next is the user's own and not that 1, so it is never
            // saved as "the user's".
            PutBackNow();                                        // an earlier send's own put-back is still hanging: run it before reading over it
            try { was = Application.GetSystemVariable("PLOTTRANSPARENCYOVERRIDE"); }
            catch { return null; }
            if (!Core.SendOut.PublishSend.NeedsSetting(was)) return null;
            // This runs only after NeedsSetting says the current value differs. A drawing already
            // set is never written or put back.
            try { Application.SetSystemVariable("PLOTTRANSPARENCYOVERRIDE", (short)1); }   // 1: transparency off for the whole plot
            catch (System.Exception ex) { Core.Fault.Note("IssuePublish — PLOTTRANSPARENCYOVERRIDE not set for the send", ex); return null; }
            return was;
        }

        private static Action _putBack;

        /// <summary>Puts PLOTTRANSPARENCYOVERRIDE back now when a send's own put-back is still hanging; safe where none is.</summary>
        public static void PutBackNow()
        {
            Action run = _putBack;
            if (run != null) { try { run(); } catch (System.Exception ex) { Core.Fault.Note("IssuePublish — PLOTTRANSPARENCYOVERRIDE put back", ex); } }
        }

        private static void PutTransparencyBack(Document doc, object user)
        {
            LandscapeSuite.Core.SendOut.PublishSend.PutBack state = new LandscapeSuite.Core.SendOut.PublishSend.PutBack();
            Autodesk.AutoCAD.Publishing.AboutToBeginPublishingEventHandler began = null;
            Autodesk.AutoCAD.Publishing.AboutToBeginBackgroundPublishingEventHandler beganBg = null;
            Autodesk.AutoCAD.Publishing.EndPublishEventHandler ended = null;
            Autodesk.AutoCAD.Publishing.CancelledOrFailedPublishingEventHandler failed = null;
            Autodesk.AutoCAD.ApplicationServices.CommandEventHandler cmdEnded = null;
            Autodesk.AutoCAD.ApplicationServices.CommandEventHandler cmdCancelled = null;
            System.Windows.Forms.Timer last = null;
            Action put = null;
            put = delegate
            {
                // The slot is cleared only if it still holds this put-back. A later send's
                // put-back that has since taken the slot stays where it is.
                if (_putBack == put) _putBack = null;
                try { Application.SetSystemVariable("PLOTTRANSPARENCYOVERRIDE", user); }
                catch (System.Exception ex) { Core.Fault.Note("IssuePublish — PLOTTRANSPARENCYOVERRIDE not put back", ex); }
                try
                {
                    Autodesk.AutoCAD.Publishing.Publisher p = Application.Publisher;
                    if (began != null) p.AboutToBeginPublishing -= began;
                    if (beganBg != null) p.AboutToBeginBackgroundPublishing -= beganBg;
                    if (ended != null) p.EndPublish -= ended;
                    if (failed != null) p.CancelledOrFailedPublishing -= failed;
                }
                catch { }
                try { doc.CommandEnded -= cmdEnded; doc.CommandCancelled -= cmdCancelled; doc.CommandFailed -= cmdCancelled; }
                catch { }
                try { if (last != null) { last.Stop(); last.Dispose(); } } catch { }
            };
            // Only one put-back hangs at a time. A newer send replaces the slot, and an older
            // put-back still fires from its own events, since its handlers stay subscribed.
            _putBack = put;
            began = delegate { state.Began(); };
            beganBg = delegate { state.Began(); };
            // Ending and failing can both be reported. The PutBack state decides when the publish
            // is over, so put may be called more than once, and a second call sets the same value
            // again and finds its handlers already gone.
            ended = delegate { if (state.PublishOver()) put(); };
            failed = delegate { if (state.PublishOver()) put(); };
            cmdEnded = delegate(object s, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
            {
                // Every command ending in the drawing comes through here. Any name containing
                // PUBLISH counts, so -PUBLISH and PUBLISH both match.
                if (e == null || (e.GlobalCommandName ?? "").IndexOf("PUBLISH", StringComparison.OrdinalIgnoreCase) < 0) return;
                if (state.CommandEnded()) put();
            };
            cmdCancelled = delegate(object s, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
            {
                if (e == null || (e.GlobalCommandName ?? "").IndexOf("PUBLISH", StringComparison.OrdinalIgnoreCase) < 0) return;
                if (state.CommandCancelled()) put();
            };
            try
            {
                Autodesk.AutoCAD.Publishing.Publisher pub = Application.Publisher;
                pub.AboutToBeginPublishing += began;
                pub.AboutToBeginBackgroundPublishing += beganBg;
                pub.EndPublish += ended;
                pub.CancelledOrFailedPublishing += failed;
            }
            catch (System.Exception ex) { Core.Fault.Note("IssuePublish — the Publisher's events (put back at the command's end)", ex); }
            try { doc.CommandEnded += cmdEnded; doc.CommandCancelled += cmdCancelled; doc.CommandFailed += cmdCancelled; }
            catch { }
            last = new System.Windows.Forms.Timer();
            // This is the fallback when no event ever reports an end. It waits for the finish
            // watch's limit plus a minute, so the watch judges first and this fires only when the
            // state says to give up.
            last.Interval = (int)(LandscapeSuite.Core.SendOut.PdfFinish.Limit.TotalMilliseconds + 60000);   // past the finish watch's own limit
            last.Tick += delegate { if (state.GaveUp()) put(); };
            last.Start();
        }

        /// <summary>Hands back when the -PUBLISH's PDF is settled: finished, or failed. Nothing blocks: a one-second timer looks at the PDF
        /// and judges it against what the Publisher's and the command's events have reported; every handler is unsubscribed afterward.</summary>
        public static void WhenFinished(string pdf, int expected, DateTime startedUtc, Action<bool, string> done)
        {
            LandscapeSuite.Core.SendOut.PdfFinish.Watch w = new LandscapeSuite.Core.SendOut.PdfFinish.Watch();
            w.StartedUtc = startedUtc;
            w.Expected = expected;
            bool over = false;
            Autodesk.AutoCAD.Publishing.EndPublishEventHandler ended = null;
            Autodesk.AutoCAD.Publishing.CancelledOrFailedPublishingEventHandler failed = null;
            Autodesk.AutoCAD.Publishing.AboutToBeginPublishingEventHandler began = null;
            Autodesk.AutoCAD.Publishing.AboutToBeginBackgroundPublishingEventHandler beganBg = null;
            Autodesk.AutoCAD.ApplicationServices.CommandEventHandler cmdEnded = null;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
            System.Windows.Forms.Timer timer = null;
            Action<bool, string> finish = delegate(bool ok, string why)
            {
                // Finish may be reached from a tick after it has already run. The flag makes the
                // hand-back happen at most once.
                if (over) return;
                over = true;
                try { if (timer != null) { timer.Stop(); timer.Dispose(); } } catch { }
                try
                {
                    Autodesk.AutoCAD.Publishing.Publisher p = Application.Publisher;
                    if (ended != null) p.EndPublish -= ended;
                    if (failed != null) p.CancelledOrFailedPublishing -= failed;
                    if (began != null) p.AboutToBeginPublishing -= began;
                    if (beganBg != null) p.AboutToBeginBackgroundPublishing -= beganBg;
                }
                catch { }
                try { if (doc != null && cmdEnded != null) doc.CommandEnded -= cmdEnded; }
                catch { }
                // Any hanging transparency put-back runs before the hand-back, so the caller sees
                // the drawing's own value whatever the events did.
                PutBackNow();
                try { done(ok, why); } catch (System.Exception ex) { Core.Fault.Note("IssuePublish.WhenFinished — the hand-back", ex); }
            };
            try
            {
                ended = delegate { w.PublishEnded = true; };
                // Only the first failure is stamped, so FailedUtc keeps the earliest time if the
                // event repeats.
                failed = delegate { if (!w.PublishFailed) { w.PublishFailed = true; w.FailedUtc = DateTime.UtcNow; } };
                began = delegate { w.PublishBegan = true; };
                beganBg = delegate { w.PublishBegan = true; };
                Autodesk.AutoCAD.Publishing.Publisher p2 = Application.Publisher;
                p2.EndPublish += ended;
                p2.CancelledOrFailedPublishing += failed;
                p2.AboutToBeginPublishing += began;
                p2.AboutToBeginBackgroundPublishing += beganBg;
            }
            catch (System.Exception ex) { Core.Fault.Note("IssuePublish.WhenFinished — the Publisher's events (the file alone decides)", ex); }
            cmdEnded = delegate(object s, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
            {
                // Only the first PUBLISH command end is recorded, and CommandEndedUtc keeps that
                // time.
                if (e == null || w.CommandEnded || (e.GlobalCommandName ?? "").IndexOf("PUBLISH", StringComparison.OrdinalIgnoreCase) < 0) return;
                w.CommandEnded = true;
                w.CommandEndedUtc = DateTime.UtcNow;
            };
            try { if (doc != null) doc.CommandEnded += cmdEnded; }
            catch { }
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 1000;                            // one second: a non-blocking look, fast enough for the UI
            timer.Tick += delegate
            {
                try
                {
                    string why;
                    LandscapeSuite.Core.SendOut.PdfFinish.Verdict v = LandscapeSuite.Core.SendOut.PdfFinish.Judge(
                        LandscapeSuite.Core.SendOut.PdfFinish.Look(pdf), w, DateTime.UtcNow, out why);
                    // Any other verdict keeps the timer running for another look a second later.
                    if (v == LandscapeSuite.Core.SendOut.PdfFinish.Verdict.Finished) finish(true, why);
                    else if (v == LandscapeSuite.Core.SendOut.PdfFinish.Verdict.Failed) finish(false, why);
                }
                catch (System.Exception ex) { Core.Fault.Note("IssuePublish.WhenFinished — a look", ex); }
            };
            timer.Start();
        }

        /// <summary>FILEDIA back to what it was once the -PUBLISH has ended, been cancelled or failed.</summary>
        private static void Restore(Document doc, object was)
        {
            Autodesk.AutoCAD.ApplicationServices.CommandEventHandler done = null;
            done = delegate(object s, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
            {
                if (e == null || (e.GlobalCommandName ?? "").IndexOf("PUBLISH", StringComparison.OrdinalIgnoreCase) < 0) return;
                try { Application.SetSystemVariable("FILEDIA", was); } catch { }
                try { doc.CommandEnded -= done; doc.CommandCancelled -= done; doc.CommandFailed -= done; } catch { }
            };
            try { doc.CommandEnded += done; doc.CommandCancelled += done; doc.CommandFailed += done; } catch { }
        }
    }
}
