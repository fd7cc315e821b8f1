using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Put the working database back where it was.
    ///
    /// A command that changes the working database must put it back —
    /// AutoCAD does not change it back itself. Every spill and restore
    /// road that points the working database elsewhere wraps here, so no
    /// code has to remember the rule alone.
    /// </summary>
    public sealed class WorkingKeep : IDisposable
    {
        /// <summary>
        /// The working database at Hold time; null when it could not be read, and then Dispose
        /// restores nothing.
        /// </summary>
        readonly Database _was;
        readonly string _where;
        bool _done;

        WorkingKeep(string where)
        {
            // A null label becomes empty so the fault line still reads.
            _where = where ?? "";
            try { _was = HostApplicationServices.WorkingDatabase; }
            catch { _was = null; }
        }

        /// <summary>Hold the working database: it is put back when this is disposed.</summary>
        public static WorkingKeep Hold(string where) => new WorkingKeep(where);

        public void Dispose()
        {
            // A second Dispose does nothing, so nested or repeated using blocks restore only once.
            if (_done) return;
            _done = true;
            Back(_was, _where);
        }

        /// <summary>
        /// Read <paramref name="path"/> into <paramref name="db"/> with the
        /// working database held and put back afterwards.
        /// A caller's one OUTER wrap may surround this; the inner saves and
        /// restores nest. Throws what DxfIn throws.
        /// </summary>
        public static void DxfIn(Database db, string path, string where)
        {
            // Checked before Hold, so a null database never moves or touches the working database.
            if (db == null) throw new System.ArgumentNullException(nameof(db));

            // DxfIn can point the working database at db; the using puts it back even when the
            // read throws.
            using (Hold(where))
                db.DxfIn(path, null);
        }

        /// <summary>Put the working database back now, if the current one is not it (and is still alive).</summary>
        public static bool Back(Database was, string where)
        {
            try
            {
                // A disposed database is never made current; its wrapper would point at freed
                // memory.
                if (was == null || was.IsDisposed) return false;

                var now = HostApplicationServices.WorkingDatabase;
                // Compared by SameDrawing rather than by reference, because two wrappers can stand
                // for one database.
                if (now != null && SameDrawing.Is(now, was)) return false;

                // Reaching this means something moved the working database, so the move is logged
                // as an act.
                HostApplicationServices.WorkingDatabase = was;
                Fault.Act("WorkingKeep: " + where + " moved the working database — put back before its database was let go");
                return true;
            }
            catch (System.Exception ex)
            {
                // Back never throws, so it is safe to call from Dispose.
                Fault.Note("WorkingKeep.Back — " + where, ex);
                return false;
            }
        }

        /// <summary>
        /// True when the current working database is
        /// <paramref name="expected"/> — by unmanaged pointer comparison,
        /// never CLR reference equality (AutoCAD wrappers can diverge). False
        /// for null, a disposed expected, or an unreadable working database.
        /// </summary>
        public static bool Is(Database expected)
        {
            try
            {
                if (expected == null || expected.IsDisposed) return false;
                var now = HostApplicationServices.WorkingDatabase;
                // Two zero pointers would compare equal, so a zero pointer is ruled out first.
                return now != null && now.UnmanagedObject != System.IntPtr.Zero
                    && now.UnmanagedObject == expected.UnmanagedObject;
            }
            catch { return false; }
        }
    }
}
