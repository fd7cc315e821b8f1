using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The grey completion of <see cref="DrawnTileCommand"/>'s live mode. The command runs in the foreground, and
    /// a foreground command in AutoCAD does not repaint on its own. A database event does fire mid-command.
    /// The grey is done in transient graphics, and the database is not touched.
    /// </summary>
    public static class DrawnTileLive
    {
        private static Database _db;
        private static string _sym = "none";
        private static TileFrame _f;

        /// <summary>The segments read from each drawn entity on the tile. An entity that is modified or erased
        /// is read again or dropped, so the grey stays right.</summary>
        private static readonly Dictionary<ObjectId, List<LayPt[]>> _in = new Dictionary<ObjectId, List<LayPt[]>>();
        private static readonly List<Line> _shown = new List<Line>();

        /// <summary>
        /// Stops any earlier run first, so one document's handlers and greys never outlive a new
        /// start. "none", null or empty sym leaves it stopped.
        /// </summary>
        public static void Start(Database db, Transaction tr, TileFrame f, string sym)
        {
            Stop();
            if (db == null || f == null || sym == "none" || string.IsNullOrEmpty(sym))
                return;
            _db = db;
            _f = f;
            _sym = sym;
            try
            {
                // What is already in the database cannot fire an event. Read it first, then listen.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                    Take(tr.GetObject(id, OpenMode.ForRead) as Entity);

                // These handlers stay on the database until Stop; a run left unstopped keeps greys
                // and events alive.
                db.ObjectAppended += OnAppended;
                db.ObjectModified += OnModified;
                db.ObjectErased += OnErased;
                Show();
            }
            catch (Exception e)
            {
                // The grey is a kindness; the answer does not need it. A failure here leaves the greys off and
                // says so, rather than ending a command a user is waiting on.
                Fault.Note("DrawnTileLive.Start — the grey completion is not shown", e);
                // Stop undoes any handlers already added, so a half-done start leaves nothing
                // listening.
                Stop();
            }
        }

        public static void Stop()
        {
            try
            {
                // _db is null when nothing runs, so Stop is safe to call any number of times.
                if (_db != null)
                {
                    _db.ObjectAppended -= OnAppended;
                    _db.ObjectModified -= OnModified;
                    _db.ObjectErased -= OnErased;
                }
            }
            catch (Exception e) { Fault.Note("DrawnTileLive.Stop", e); }
            _db = null;
            _f = null;
            _in.Clear();
            Clear();
        }

        public static bool Running => _db != null;

        private static void OnAppended(object s, ObjectEventArgs e)
        {
            try
            {
                if (Take(e.DBObject as Entity)) Show();
            }
            catch (Exception ex) { Fault.Note("DrawnTileLive.Appended", ex); }
        }

        private static void OnModified(object s, ObjectEventArgs e)
        {
            try
            {
                // The old segments are dropped first, so an entity moved off the tile loses its
                // grey. was keeps the repaint even when Take now refuses it.
                bool was = _in.Remove(e.DBObject.ObjectId);
                if (Take(e.DBObject as Entity) || was) Show();
            }
            catch (Exception ex) { Fault.Note("DrawnTileLive.Modified", ex); }
        }

        private static void OnErased(object s, ObjectErasedEventArgs e)
        {
            try
            {
                if (_in.Remove(e.DBObject.ObjectId)) Show();
            }
            catch (Exception ex) { Fault.Note("DrawnTileLive.Erased", ex); }
        }

        /// <summary>Whether this is new drawn ground to grey from: in model space, on the tile, and not one of
        /// the stamped tile entities.</summary>
        private static bool Take(Entity e)
        {
            // Entities carrying LS_TILE xdata are the stamped tile itself and would grey from
            // themselves.
            if (e == null || _f == null || e.IsErased) return false;
            if (e.GetXDataForApplication("LS_TILE") != null) return false;

            if (e.OwnerId != SymbolUtilityServices.GetBlockModelSpaceId(e.Database)) return false;

            Extents3d ext;
            if (!SafeExtents.TryGet(e, out ext)) return false;
            // The tolerance scales with the tile: for a 1000-unit tile it is about 0.001, so an
            // edge drawn exactly on the border still counts.
            double eps = 1e-6 * Math.Max(_f.Wu, _f.Hu) + 1e-9;
            if (ext.MinPoint.X < _f.X0 - eps || ext.MinPoint.Y < _f.Y0 - eps
                || ext.MaxPoint.X > _f.X0 + _f.Wu + eps || ext.MaxPoint.Y > _f.Y0 + _f.Hu + eps)
                return false;                           // on the tile or not at all

            var segs = DrawnTileDraw.SegmentsOf(e, _f, null);
            if (segs == null) return false;

            _in[e.ObjectId] = segs;
            return true;
        }

        private static void Show()
        {
            Clear();
            if (_f == null) return;
            // The drawn segments lead the completion, so indices from drawn.Count on are only the
            // added grey.
            var drawn = _in.Values.SelectMany(v => v).ToList();
            var completion = DrawnTile.Complete(drawn, _sym, _f.W, _f.H);
            // Segments are in millimetres; at 1000 mm per unit, 500 mm maps to 0.5 units. A zero
            // or negative scale falls back to 1.
            double fu = _f.MmPerUnit > 0 ? 1.0 / _f.MmPerUnit : 1.0;

            var tm = TransientManager.CurrentTransientManager;
            // At most 2000 grey lines are drawn, so a dense pattern cannot stall each repaint.
            for (int i = drawn.Count; i < completion.Count && i < drawn.Count + 2000; i++)
            {
                LayPt[] seg = completion[i];
                var ln = new Line(new Point3d(_f.X0 + seg[0].X * fu, _f.Y0 + seg[0].Y * fu, 0),
                                  new Point3d(_f.X0 + seg[1].X * fu, _f.Y0 + seg[1].Y * fu, 0)) { ColorIndex = 8 };
                // Colour index 8 is the grey; an empty IntegerCollection adds it to no listed
                // viewport.
                tm.AddTransient(ln, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                _shown.Add(ln);
            }
        }

        private static void Clear()
        {
            if (_shown.Count == 0) return;
            try
            {
                var tm = TransientManager.CurrentTransientManager;
                foreach (var l in _shown)
                {
                    tm.EraseTransient(l, new IntegerCollection());
                    // Each transient line is disposed after erasing, since it never enters the
                    // database.
                    l.Dispose();
                }
            }
            catch (Exception e) { Fault.Note("DrawnTileLive.Clear", e); }
            // Cleared even after a failure, so a later Clear does not try the same lines again.
            _shown.Clear();
        }
    }
}
