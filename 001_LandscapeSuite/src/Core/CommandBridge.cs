using System;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Helper for running database work safely outside the .NET API command context.
    /// Fixes "eWrongApplicationContext" for standalone WPF/modeless usage.
    /// Any code path the user reaches can fail, and a failure should be readable and keep
    /// the application running. A throw inside this lock used to skip its Dispose, the
    /// drawing stayed locked, and AutoCAD then reported a 'circular reference' on the next
    /// drawing action. Every drawing edit the panels make passes through here.
    /// </summary>
    public static class CommandBridge
    {
        /// <summary>
        /// The refusal hook: true when the work about to run is REFUSED, so the refusal
        /// happens BEFORE the document lock is taken and nothing is drawn. Installed by
        /// the App's entry; null in a test harness, which runs the work unchecked.
        /// </summary>
        internal static Func<bool> Refused;

        /// <summary>
        /// Runs an action that needs the .NET API with a current document, inside a transaction.
        /// Locks the document exactly once and commits the transaction.
        ///
        /// The post-commit runs AFTER the transaction is disposed, still inside the
        /// document lock.
        ///
        /// Load-bearing PAIR — removing either one is not "cleanup": the document lock must
        /// be DISPOSED, and the transaction must be DISPOSED too (aborted on an exception,
        /// committed on the usual paths) — the commit happens INSIDE the lock's scope,
        /// never after it.
        /// </summary>
        public static bool RunInDocument(Action<Document, Transaction> action, Action<Document> afterCommit)
        {
            // The refusal is asked before the document is looked up or locked. A refused run
            // returns false with no alert shown.
            if (Refused != null && Refused()) return false;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                Application.ShowAlertDialog(Brand.Product + ":\nOpen a drawing first.");
                return false;
            }

            try
            {
                // This is worked out before the lock is taken. If the check itself throws, the run
                // counts as not held and goes ahead.
                bool held = HeldAutomatic(doc);
                using (doc.LockDocument())
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // The action runs in full even for a held pass; the abort below throws its
                        // changes away afterwards.
                        action(doc, tr);
                        // An automatic pass must not change a drawing it may not write —
                        // withdraw the action, undo's shape
                        if (held) { tr.Abort(); return false; }
                        tr.Commit();
                    }
                    // AFTER the transaction above has been disposed
                    if (afterCommit != null) afterCommit(doc);
                }
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                Fault.Note("CommandBridge.RunInDocument", ex);
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Error: {0}\n", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True when THIS verb is an automatic pass asking into a drawing it may not write.
        /// </summary>
        private static bool HeldAutomatic(Document doc)
        {
            try { return ActCommands.Automatic && !ReadOnlyGate.MayWrite(doc, "an automatic pass"); }
            catch { return false; }
        }

        /// <summary>
        /// Runs an action that only READS the drawing. Read-locks the document while it
        /// runs, so the act sees a settled database. False when there is no drawing, or
        /// the lock or the read failed.
        /// </summary>
        public static bool ReadInDocument(Action<Document, Transaction> read)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || read == null) return false;
            try
            {
                // The read lock is released by the using block, even when the read throws.
                using (UndoGroup.ReadLock(doc))
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        read(doc, tr);
                        // Nothing was written — commit the clean (empty) transaction so
                        // what the act raised on the database object is released
                        tr.Commit();
                    }
                }
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                Fault.Note("CommandBridge.ReadInDocument", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs an action that needs the .NET API with a current document, inside a transaction.
        /// Locks the document and commits the transaction. This never throws: a failure is
        /// noted and reported on the command line.
        /// Load-bearing PAIR — see the RunInDocument above: the document lock must be
        /// disposed, and the transaction disposed (aborted on an exception).
        /// </summary>
        public static bool RunInDocument(Action<Document, Transaction> action)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                Application.ShowAlertDialog(Brand.Product + ":\nOpen a drawing first.");
                return false;
            }

            try
            {
                // The same hold as the two-action form. Without afterCommit, the commit is the
                // last step taken inside the lock.
                bool held = HeldAutomatic(doc);
                using (doc.LockDocument())
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        action(doc, tr);
                        // An automatic pass must not change a drawing it may not write —
                        // withdraw the action, undo's shape
                        if (held) { tr.Abort(); return false; }
                        tr.Commit();
                    }
                }
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                Fault.Note("CommandBridge.RunInDocument", ex);
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Error: {0}\n", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Discovery test kept for reference. Draws a circle on layer 0 to confirm
        /// RunInDocument + AddNewlyCreatedDBObject works without eWrongApplicationContext.
        /// </summary>
        public static bool DrawTestCircle()
        {
            // Goes through the one-action form, so it gets the same lock, commit and error
            // handling as any panel edit.
            return RunInDocument((doc, tr) =>
            {
                BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, 5.0)
                {
                    ColorIndex = 3
                };

                ms.AppendEntity(circle);
                tr.AddNewlyCreatedDBObject(circle, true);

                doc.Editor.WriteMessage(
                    "\n" + Brand.LinePrefix + " Test circle placed at 0,0 (r=5). Command bridge OK - no lock exception.\n");
            });
        }
    }
}
