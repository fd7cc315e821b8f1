using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core
{
    /// <summary>A per-database change counter for live reads. Adds, erases and
    /// modifications made during a command advance the count, so a cache keyed
    /// on it is dropped once the drawing has changed. Changes made while the
    /// suite itself is reading are not counted.</summary>
    public static class DrawingChange
    {
        static readonly Dictionary<IntPtr, Box> _boxes = new Dictionary<IntPtr, Box>();
        sealed class Box { public long N; }
        static long _next;

        public static long Of(Database db)
        {
            if (db == null) return 0;
            IntPtr key;
            // Reading the native pointer can throw once the wrapper is disposed; zero is returned
            // then and never cached, so such a database has no count of its own.
            try { key = db.UnmanagedObject; } catch { return 0; }
            if (key == IntPtr.Zero) return 0;
            lock (_boxes)
            {
                Box b;
                if (_boxes.TryGetValue(key, out b)) return b.N;
                // Every count comes from one shared sequence, so a fresh entry never repeats a
                // value any other database has handed out, even after an entry is removed.
                b = new Box { N = Interlocked.Increment(ref _next) };
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Document owner = null;
                    try
                    {
                        owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                            .GetDocument(db);
                    }
                    catch { owner = null; }
                    ObjectEventHandler add = delegate
                    {
                        // Changes made while the suite is reading are skipped, so reading a
                        // drawing never makes its own cache stale.
                        if (SuiteReading.Active) return;
                        b.N = Interlocked.Increment(ref _next);
                    };
                    ObjectEventHandler bump = delegate
                    {
                        if (SuiteReading.Active) return;
                        // a modification only counts while a command is in
                        // progress; with no command running it is not an edit.
                        if (owner != null)
                        {
                            string c;
                            try { c = owner.CommandInProgress; }
                            catch { c = "?"; }
                            // An empty command name means no command is running, so the change is
                            // ignored; a failed read yields "?" and the change is counted.
                            if (string.IsNullOrEmpty(c)) return;
                        }
                        b.N = Interlocked.Increment(ref _next);
                    };
                    db.ObjectAppended += add;
                    db.ObjectModified += bump;
                    db.ObjectUnappended += add;
                    db.ObjectReappended += add;
                    db.ObjectErased += delegate { if (!SuiteReading.Active) b.N = Interlocked.Increment(ref _next); };

                    // forget the entry when the database goes away, so a later
                    // database at the same address does not inherit its count.
                    db.DatabaseToBeDestroyed += delegate { lock (_boxes) { _boxes.Remove(key); } };
                }
                catch { return 0; }
                // The entry is stored only after every handler is attached, under the same lock as
                // the lookup, so two threads cannot attach handlers twice for one database.
                _boxes[key] = b;
                return b.N;
            }
        }
    }

    public class DrawingFacts
    {
        public string Path;
        public bool Exists;
        public string Error;
        public bool OpenHere;
        public bool LockedElsewhere;
        public string LockHolder;
        public bool LockUnknown;
        public string DeclaredUnit;
        public List<string> ScaleList = new List<string>();
        public List<string> Layouts = new List<string>();
        /// <summary>
        /// Layout names are matched without regard to case.
        /// </summary>
        public Dictionary<string, string> LayoutScales
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<PaperBlock>> LayoutBlocks
            = new Dictionary<string, List<PaperBlock>>(StringComparer.OrdinalIgnoreCase);
        public List<XrefFact> Xrefs = new List<XrefFact>();
        public Dictionary<string, List<ViewFrame>> LayoutFrames
            = new Dictionary<string, List<ViewFrame>>(StringComparer.OrdinalIgnoreCase);
        public string CannoScale;
        public string FormatYear;
        public string Created;
        public string LastSaved;
        public string SavedBy;
        public string EditingTime;
        public string Stamp;
        public long FileBytes;
        public string FileStamp;
        public DrawingFacts() { }
    }

    /// <summary>One xref as the drawing names it and where it was found, with
    /// the linear map that places its coordinates in the host drawing.</summary>
    public sealed class XrefFact
    {
        public string Name;
        public string SavedPath;      // as written in the database
        public string FoundPath;      // where the xref was found, '' when none
        public bool Overlay;
        /// <summary>
        /// Affine map from xref coordinates to host coordinates; for example T = {2,0,0,2,10,5}
        /// sends (1,1) to (12,7).
        /// </summary>
        public double[] T;            // x' = T0*x+T1*y+T4 ; y' = T2*x+T3*y+T5
        public bool Found { get { return !string.IsNullOrEmpty(FoundPath); } }
        public bool FullPath { get { return XrefPaths.IsFull(SavedPath); } }
        public void ToHost(double x, double y, out double hx, out double hy)
        {
            // A missing or short map leaves the point unchanged, as if the xref sat at the host
            // origin with no scale or rotation.
            if (T == null || T.Length < 6) { hx = x; hy = y; return; }
            hx = T[0] * x + T[1] * y + T[4];
            hy = T[2] * x + T[3] * y + T[5];
        }
    }

    /// <summary>A floating viewport's frame in model space as a quadrilateral,
    /// with the layout it belongs to, its scale and its printed area.</summary>
    public sealed class ViewFrame
    {
        public string Layout;
        /// <summary>
        /// The four corners run in order around the quadrilateral; Contains tests the point against
        /// them.
        /// </summary>
        public double[] Xs = new double[4];
        public double[] Ys = new double[4];
        public double Scale;
        public double PaperArea;
        public bool Contains(double x, double y) { return XrefPaths.InQuad(Xs, Ys, x, y); }
    }

    public sealed class PaperBlock
    {
        public string Name;
        public int Attrs;
        public bool CoversPaper;
        public bool Suite;
        public TitleBlocks.TbOnSheet Tb;
    }
}
