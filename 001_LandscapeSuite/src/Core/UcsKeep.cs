/*
 * Keeps the user coordinate system across suite actions and wraps actions in undo groups and
 * document locks. NameNow reads the active UCS name. PutBack first restores a kept matrix, then,
 * when the document is write-locked, relinks the named UCS record to the active viewport through
 * ByRecord. UndoGroup sends UNDO Begin and End, and Close expects the result of Open; ReadLock
 * pairs a SuiteReading sentinel with a read lock. The other classes label drawing units, warn once
 * about unit mismatches, redirect user folders under a test root and hold variant size options.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Core
{
    public static class UcsKeep
    {
        public enum Way { Name, Matrix, Failed }

        /// <summary>
        /// UCSNAME belongs to the active document, so any other document gives "". The world name
        /// and read failures also give "", meaning there is no named UCS to restore.
        /// </summary>
        public static string NameNow(Document doc)
        {
            try
            {
                if (doc == null || doc != App.DocumentManager.MdiActiveDocument) return "";
                string n = (App.GetSystemVariable("UCSNAME") as string) ?? "";
                n = n.Trim();
                return string.Equals(n, UcsSame.WorldWord, StringComparison.OrdinalIgnoreCase) ? "" : n;
            }
            catch { return ""; }
        }

        /// <summary>
        /// The matrix is applied first, so later failures still leave the right axes. Failed comes
        /// back only for a null document or a throwing matrix set. An empty name or a document not
        /// locked for writing gives Matrix. After ByRecord the current UCS is compared with keep
        /// again; if they differ, keep is reapplied and Matrix reported. Name is returned only when
        /// the record was linked and the matrix still matches.
        /// </summary>
        public static Way PutBack(Document doc, string name, Matrix3d keep)
        {
            if (doc == null) return Way.Failed;
            Editor ed; try { ed = doc.Editor; ed.CurrentUserCoordinateSystem = keep; }
            catch (Exception ex) { Fault.Note("UcsKeep.PutBack", ex); return Way.Failed; }
            if (string.IsNullOrWhiteSpace(name)) return Way.Matrix;
            if (!Writable(doc)) return Way.Matrix;
            bool got = false; try { got = ByRecord(doc, name, keep, true); }
            catch (Exception ex) { Fault.Note("UcsKeep.ByRecord", ex); got = false; }
            try { if (!ed.CurrentUserCoordinateSystem.IsEqualTo(keep)) { ed.CurrentUserCoordinateSystem = keep; return Way.Matrix; } }
            catch { }
            return got ? Way.Name : Way.Matrix;
        }

        /// <summary>
        /// Links the named record without comparing axes; the Identity matrix is ignored because
        /// mustMatch is false.
        /// </summary>
        public static bool MakeCurrent(Document doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name) || !Writable(doc)) return false;
            return ByRecord(doc, name, Matrix3d.Identity, false);
        }

        /// <summary>
        /// The nine values are origin, then X axis, then Y axis, three each, which is the layout
        /// UcsSame.Same compares.
        /// </summary>
        public static double[] Nums(Point3d o, Vector3d x, Vector3d y)
        {
            return new double[] { o.X, o.Y, o.Z, x.X, x.Y, x.Z, y.X, y.Y, y.Z };
        }

        public static double[] Nums(Matrix3d m)
        {
            CoordinateSystem3d c = m.CoordinateSystem3d;
            return Nums(c.Origin, c.Xaxis, c.Yaxis);
        }

        /// <summary>
        /// A lock mode counts as writable only if it is neither NotLocked nor Read; a throwing
        /// LockMode call counts as not writable.
        /// </summary>
        private static bool Writable(Document doc)
        {
            try
            {
                DocumentLockMode m = doc.LockMode();
                return m != DocumentLockMode.NotLocked && m != DocumentLockMode.Read;
            }
            catch { return false; }
        }

        /// <summary>
        /// In a layout with CVPORT 1, paper space itself is current and has no viewport to link, so
        /// this returns false. In model space, the tiled viewports are written to the database
        /// before the change and read back after it so the editor shows the new UCS. The
        /// transaction commits only when a viewport changed; every early return leaves it
        /// uncommitted.
        /// </summary>
        private static bool ByRecord(Document doc, string name, Matrix3d keep, bool mustMatch)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            bool tile = Convert.ToInt32(App.GetSystemVariable("TILEMODE")) == 1;
            if (!tile && Convert.ToInt32(App.GetSystemVariable("CVPORT")) == 1) return false;
            if (tile) ed.UpdateTiledViewportsInDatabase();
            bool moved = false;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                UcsTable tbl = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);
                if (!tbl.Has(name)) return false;
                ObjectId id = tbl[name];
                if (id.IsNull || id.IsErased) return false;
                UcsTableRecord rec = (UcsTableRecord)tr.GetObject(id, OpenMode.ForRead);
                // With mustMatch, the record's origin and axes must equal keep within UcsSame.Rel;
                // ByName also refuses the world name.
                bool same = !mustMatch || UcsSame.Same(Nums(rec.Origin, rec.XAxis, rec.YAxis), Nums(keep));
                if (!UcsSame.ByName(name, true, same)) return false;
                ObjectId vpId = ed.ActiveViewportId;
                if (vpId.IsNull) return false;
                DBObject obj = tr.GetObject(vpId, OpenMode.ForWrite);
                ViewportTableRecord v = obj as ViewportTableRecord;
                // The active viewport is a ViewportTableRecord in tiled model space or a Viewport
                // entity in a layout; any other object leaves moved false.
                Viewport p = obj as Viewport;
                if (v != null) { v.SetUcs(id); moved = true; }
                else if (p != null) { p.SetUcs(id); moved = true; }
                if (moved) tr.Commit();
            }
            if (moved && tile) ed.UpdateTiledViewportsFromDatabase();
            return moved;
        }
    }

    /// <summary>
    /// Brackets an action with UNDO Begin and End. Callers pass Open's result to Close, so nothing
    /// is ended when the group never opened.
    /// </summary>
    internal static class UndoGroup
    {
        /// <summary>
        /// An AutoCAD runtime exception with this ErrorStatus is treated as a cancel: Open returns
        /// false without logging it.
        /// </summary>
        private const int CancelStatus = 180;

        public static async System.Threading.Tasks.Task<bool> Open(Editor ed)
        {
            try { await SuiteUndo.Async(ed, "_.UNDO", "_BEgin"); return true; }
            catch (Exception ex) when (IsCancel(ex)) { return false; }
            catch (Exception ex) { Fault.Note("UndoGroup.Open", ex); return false; }
        }

        private static bool IsCancel(Exception ex)
        { var r = ex as Autodesk.AutoCAD.Runtime.Exception; return r != null && (int)r.ErrorStatus == CancelStatus; }

        public static async System.Threading.Tasks.Task Close(Editor ed, bool open) { await CloseOk(ed, open); }

        /// <summary>
        /// End is tried twice. A cancel on the second try is not logged; other failures are. If
        /// both tries fail, the user is warned that one undo may now take more than this action,
        /// and the method returns false.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> CloseOk(Editor ed, bool open)
        {
            if (!open) return false;
            try { await SuiteUndo.Async(ed, "_.UNDO", "_End"); return true; }
            catch
            {
                try { await SuiteUndo.Async(ed, "_.UNDO", "_End"); return true; }
                catch (Exception ex) when (IsCancel(ex)) { }
                catch (Exception ex) { Fault.Note("UndoGroup.Close", ex); }
            }
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " WARNING — this action's undo group did not close. One U/Ctrl+Z may now take MORE than this action with it.\n"); }
            catch { }
            return false;
        }

        public static System.IDisposable Silent(Database db)
        {
            return new SilentScope();
        }

        private sealed class SilentScope : System.IDisposable
        {
            public void Dispose() { }
        }

        /// <summary>
        /// Returns null for a null document or any failure. When RedoGuard.Holds is true, no
        /// document lock is taken: the refusal counter rises and the scope holds only the
        /// SuiteReading sentinel. Otherwise the sentinel starts first and is disposed again if the
        /// read lock cannot be taken.
        /// </summary>
        public static System.IDisposable ReadLock(Document doc)
        {
            if (doc == null) return null;
            bool idle = false;
            try { idle = RedoGuard.Holds(); } catch { idle = false; }
            if (idle)
            {
                System.Threading.Interlocked.Increment(ref _readRefused);
                try { return new ReadScope(null, SuiteReading.Begin()); }
                catch { return null; }
            }
            try
            {
                var sentinel = SuiteReading.Begin();
                System.IDisposable dl = null;
                try { dl = doc.LockDocument(DocumentLockMode.Read, null, null, false); }
                catch (System.Exception ex) { sentinel.Dispose(); Fault.Note("UndoGroup.ReadLock", ex); return null; }
                return new ReadScope(dl, sentinel);
            }
            catch (Exception ex) { Fault.Note("UndoGroup.ReadLock", ex); return null; }
        }

        /// <summary>
        /// Counts ReadLock calls that got only the sentinel because RedoGuard.Holds was true.
        /// </summary>
        private static int _readRefused;
        public static int ReadRefused { get { return _readRefused; } }
        public static bool ReadHeld { get { try { return RedoGuard.Armed; } catch { return false; } } }

        /// <summary>
        /// The lock is disposed before the guard. The finally still releases the guard if disposing
        /// the lock throws.
        /// </summary>
        private sealed class ReadScope : System.IDisposable
        {
            private readonly System.IDisposable _lock;
            private readonly System.IDisposable _guard;
            public ReadScope(System.IDisposable l, System.IDisposable g) { _lock = l; _guard = g; }
            public void Dispose()
            {
                try { if (_lock != null) _lock.Dispose(); }
                catch { }
                finally { if (_guard != null) _guard.Dispose(); }
            }
        }

        public static System.IDisposable ActLock(Document doc)
        {
            if (doc == null) return null;
            try { return doc.LockDocument(); }
            catch (Exception ex) { Fault.Note("UndoGroup.ActLock", ex); return null; }
        }

        /// <summary>
        /// Synchronous twin of Open, with no cancel check, so every failure is logged.
        /// </summary>
        public static bool OpenSync(Editor ed)
        {
            try { SuiteUndo.Sync(ed, "_.UNDO", "_BEgin"); return true; }
            catch (Exception ex) { Fault.Note("UndoGroup.OpenSync", ex); return false; }
        }
        /// <summary>
        /// Makes the same two tries and gives the same warning as CloseOk, but returns no result.
        /// </summary>
        public static void CloseSync(Editor ed, bool open)
        {
            if (!open) return;
            try { SuiteUndo.Sync(ed, "_.UNDO", "_End"); return; }
            catch { }
            try { SuiteUndo.Sync(ed, "_.UNDO", "_End"); return; }
            catch (Exception ex) { Fault.Note("UndoGroup.CloseSync", ex); }
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " WARNING — this action's undo group did not close. One U/Ctrl+Z may now take MORE than this action with it.\n"); }
            catch { }
        }
    }

    public static class UnitLabel
    {
        /// <summary>
        /// Undefined units read as "unitless". A unit with no short name from
        /// BlockHarvester.UnitsShort comes back as "!" plus the enum name. A null database or any
        /// failure gives null.
        /// </summary>
        public static string Of(Database db)
        {
            if (db == null) return null;
            try
            {
                UnitsValue u = db.Insunits;
                if (u == UnitsValue.Undefined) return "unitless";
                return BlockHarvester.UnitsShort(u) ?? ("!" + u.ToString());
            }
            catch { return null; }
        }

        /// <summary>
        /// An empty, "?" or "unitless" drawing unit, or an empty project unit, never counts as
        /// different. Otherwise the comparison ignores case, so "mm" and "MM" match.
        /// </summary>
        public static bool Differs(string drawingUnit, string projectUnit)
        {
            if (string.IsNullOrEmpty(drawingUnit) || drawingUnit == "?" || drawingUnit == "unitless") return false;
            if (string.IsNullOrEmpty(projectUnit)) return false;
            return !string.Equals(drawingUnit, projectUnit, StringComparison.OrdinalIgnoreCase);
        }
    }
    public static class UnitWarn
    {
        /// <summary>
        /// A unitless drawing and a differing label each get their own message, and a matching unit
        /// gives null. Only the project unit is trimmed.
        /// </summary>
        public static string Line(string drawingUnit, string projectUnit)
        {
            if (string.IsNullOrWhiteSpace(projectUnit)) return null;
            string p = projectUnit.Trim();
            if (string.Equals(drawingUnit, "unitless", StringComparison.OrdinalIgnoreCase))
                return "This drawing has no unit; the suite reads it as " + p + " (the project's unit). Health ▸ Set the Drawing's Unit.";
            if (UnitLabel.Differs(drawingUnit, p))
                return "This drawing is labelled " + drawingUnit + ", the project is " + p + "; lines are read in " + p + ". Health ▸ the unit row.";
            return null;
        }
        /// <summary>
        /// Gives a short form exactly when Line gives a message.
        /// </summary>
        public static string Short(string drawingUnit, string projectUnit)
        {
            if (Line(drawingUnit, projectUnit) == null) return null;
            string p = projectUnit.Trim();
            return string.Equals(drawingUnit, "unitless", StringComparison.OrdinalIgnoreCase)
                ? "No unit: read as " + p
                : "Labelled " + drawingUnit + ", project " + p;
        }
        private static readonly object Gate = new object();
        private static readonly System.Collections.Generic.HashSet<string> Said = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// The key joins the trimmed, lower-cased drawing key with the full message, so a drawing
        /// warns again when its unit pair changes. HashSet.Add under Gate is true only the first
        /// time a key is seen; ForgetAll lets every warning show again.
        /// </summary>
        public static bool FirstTime(string drawingKey, string drawingUnit, string projectUnit)
        {
            string line = Line(drawingUnit, projectUnit);
            if (line == null) return false;
            string k = (drawingKey ?? "").Trim().ToLowerInvariant() + "|" + line;
            lock (Gate) { return Said.Add(k); }
        }
        internal static void ForgetAll()
        {
            lock (Gate) { Said.Clear(); }
        }
    }

    public static class UserFolders
    {
        /// <summary>
        /// When this environment variable is non-empty, the folders below map into that root.
        /// </summary>
        public const string TestRootVariable = "LANDSCAPESUITE_TEST_ROOT";

        public static string TestRoot
        {
            get
            {
                string v = Environment.GetEnvironmentVariable(TestRootVariable);
                return string.IsNullOrEmpty(v) ? null : v;
            }
        }
        public static string Documents { get { return Get(Environment.SpecialFolder.Personal); } }
        public static string Desktop { get { return Get(Environment.SpecialFolder.DesktopDirectory); } }
        public static string LocalAppData { get { return Get(Environment.SpecialFolder.LocalApplicationData); } }
        public static string AppData { get { return Get(Environment.SpecialFolder.ApplicationData); } }
        public static string UserProfile { get { return Get(Environment.SpecialFolder.UserProfile); } }

        /// <summary>
        /// Under a test root this is root\OneDrive. Otherwise the OneDrive environment variable is
        /// used, falling back to OneDrive under the real user profile when it is empty.
        /// </summary>
        public static string OneDrive
        {
            get
            {
                string root = TestRoot;
                if (root != null) return System.IO.Path.Combine(root, "OneDrive");
                string od = Environment.GetEnvironmentVariable("OneDrive");
                if (string.IsNullOrEmpty(od))
                    od = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive");
                return od;
            }
        }

        public static string Get(Environment.SpecialFolder folder)
        {
            string root = TestRoot;
            if (root == null) return Environment.GetFolderPath(folder);
            return InRoot(root, folder);
        }

        /// <summary>
        /// Desktop and DesktopDirectory both map to root\Desktop, and UserProfile maps to the root
        /// itself. Any other folder falls back to the real system path even under a test root.
        /// </summary>
        internal static string InRoot(string root, Environment.SpecialFolder folder)
        {
            switch (folder)
            {
                case Environment.SpecialFolder.Personal:
                    return System.IO.Path.Combine(root, "Documents");
                case Environment.SpecialFolder.Desktop:
                case Environment.SpecialFolder.DesktopDirectory:
                    return System.IO.Path.Combine(root, "Desktop");
                case Environment.SpecialFolder.LocalApplicationData:
                    return System.IO.Path.Combine(root, "LocalAppData");
                case Environment.SpecialFolder.ApplicationData:
                    return System.IO.Path.Combine(root, "AppData");
                case Environment.SpecialFolder.UserProfile:
                    return root;
                default:
                    return Environment.GetFolderPath(folder);
            }
        }
    }

    public sealed class VariantSizeOpt
    {
        public string Label;
        public double L;
        public double W;
        public double T;
        public string Src;
        /// <summary>
        /// Tiny when the smaller of L and W is under 20: L 300 with W 15 is tiny. T plays no part.
        /// </summary>
        public bool Tiny { get { return Math.Min(L, W) < 20.0; } }
    }
}
