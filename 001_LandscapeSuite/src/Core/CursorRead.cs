using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The <b>cursor preview</b>'s window onto the drawing.  It answers whether the preview
    /// may touch the drawing right now.  It is asked often, so every check is a cheap read.
    ///
    /// <para>It refuses while a transaction is open.  The checks on an
    /// <see cref="ObjectId"/> take no argument and open nothing.</para>
    /// </summary>
    internal static class CursorRead
    {
        /// <summary>
        /// Whether the cursor's hover may read the drawing.  It passes the command in
        /// progress and whether a transaction is open to the hover gate.
        /// </summary>
        public static bool Free(Document doc)
        {
            try
            {
                if (doc == null) return false;
                // A null command name becomes empty so the gate never receives null.
                string cmd = doc.CommandInProgress ?? "";
                var db = doc.Database;
                if (db == null) return false;
                // Any exception, such as a document being closed, answers false, so the preview
                // never reads on doubt.
                return HoverGate.MayReadDrawing(cmd, db.TransactionManager.TopTransaction != null);
            }
            catch { return false; }
        }

        /// <summary>
        /// Whether no transaction is open <i>right now</i>.  Nothing of the drawing is read,
        /// so this is cheap to ask again between steps.
        /// </summary>
        public static bool NoTransaction(Document doc)
        {
            try
            {
                // Only reads TopTransaction; nothing is opened or started.
                return doc != null && doc.Database != null
                    && doc.Database.TransactionManager.TopTransaction == null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Whether <paramref name="id"/> may be handed to <c>tr.GetObject</c>: not null,
        /// valid and not erased.
        /// </summary>
        public static bool Openable(ObjectId id)
        {
            // A throwing check counts as not openable.
            try { return !id.IsNull && id.IsValid && !id.IsErased; }
            catch { return false; }
        }
    }
}
