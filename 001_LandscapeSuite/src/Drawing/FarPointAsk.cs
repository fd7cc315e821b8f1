using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The screen in front of every placed line's points: a point too far from where the drawing is ASKS once,
    /// then moves on.
    /// The question is a keyword and the default is No: the answer a drawing that needed it would have said is
    /// Yes, and the one a mistyped coordinate needs is the one costing nothing to say first.
    /// </summary>
    public sealed class FarPointAsk
    {
        private readonly Document _doc;
        private readonly long _seed;
        private bool _yes, _read, _has;
        private double _x0, _y0, _x1, _y1;

        public FarPointAsk(Document doc)
        {
            _doc = doc;
            // Handles below the seed already existed when this ran began. With no seed,
            // long.MaxValue keeps every entity.
            try { _seed = doc != null ? doc.Database.Handseed.Value : long.MaxValue; }
            catch { _seed = long.MaxValue; }
        }

        public bool Accept(Point3d wcs)
        {
            // After one Yes nothing more is asked for this line.
            if (_yes || _doc == null) return true;
            var db = _doc.Database;
            // Millimetres per drawing unit; a failed read, zero or NaN all count as 1.
            double m; try { m = ThumbnailService.MmPerUnitOf(db); } catch { m = 1; } if (!(m > 0)) m = 1;

            // In model space, a point the header's EXTMIN/EXTMAX already take in is accepted without reading
            // the drawing. Otherwise the drawing itself is read.
            try
            {
                if (db.CurrentSpaceId == SymbolUtilityServices.GetBlockModelSpaceId(db))
                {
                    var mn = db.Extmin; var mx = db.Extmax;
                    // Fresh or empty drawings hold reversed or 1e20-scale EXTMIN/EXTMAX; those
                    // skip the fast path.
                    if (mn.X <= mx.X && mn.Y <= mx.Y && Math.Abs(mn.X) < 1e19 && Math.Abs(mx.X) < 1e19
                        && !FarPoint.IsFar(true, wcs.X, wcs.Y, mn.X, mn.Y, mx.X, mx.Y, m, out _, out _))
                        return true;
                }
            }
            catch (Exception e) { Fault.Note("FarPointAsk — EXTMIN/EXTMAX were not read; the drawing is read instead", e); }
            // The box is read once per instance; later points reuse it.
            if (!_read) { _read = true; ReadBox(db); }

            if (!FarPoint.IsFar(_has, wcs.X, wcs.Y, _x0, _y0, _x1, _y1, m, out var d, out var tol)) return true;

            var ed = _doc.Editor;
            string unit = MadeUnits.Unit();
            // Distance and tolerance are turned from drawing units into millimetres for the
            // question.
            var q = new PromptKeywordOptions("\n" + Brand.LinePrefix + " " + FarPoint.Question(d * m, tol * m, unit))
                { AllowNone = true };
            q.Keywords.Add("Yes"); q.Keywords.Add("No"); q.Keywords.Default = "No";
            PromptResult r;
            // A read that could not happen is not a point: nothing is placed without the question being asked.
            try { r = ed.GetKeywords(q); }
            catch (Exception e) { Fault.Note("FarPointAsk — the question was not asked; nothing placed", e); return false; }
            if (r.Status == PromptStatus.OK && r.StringResult == "Yes") { _yes = true; return true; }

            try { ed.WriteMessage("\n" + Brand.LinePrefix + " Not placed: click or type the point again."); }
            catch { /* cosmetic */ }
            return false;
        }

        /// <summary>
        /// The bounding box of what this drawing already holds, read once. Entities placed by THIS run are left
        /// out: a long line of them would hand the far point what its far endpoint grew to, and then no later
        /// point of the same line could ever be caught.
        /// </summary>
        /// <param name="db">The drawing; its current space is read.</param>
        private void ReadBox(Database db)
        {
            _has = false;
            _x0 = _y0 = double.MaxValue; _x1 = _y1 = double.MinValue;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        if (id.IsErased) continue;
                        // Handles at or above the seed were made during this run and are left out
                        // of the box.
                        try { if (id.Handle.Value >= _seed) continue; } catch { /* unreadable handle: kept */ }
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Viewports are left out: a layout's viewports can be sized nothing like the drawing.
                        if (e == null || e is Viewport) continue;
                        Extents3d ext;
                        if (!SafeExtents.TryGet(e, out ext)) continue;
                        // A 1e20-scale placeholder is not the drawing's shape.
                        if (Math.Abs(ext.MinPoint.X) > 1e19 || Math.Abs(ext.MaxPoint.X) > 1e19) continue;
                        _has = true;
                        if (ext.MinPoint.X < _x0) _x0 = ext.MinPoint.X;
                        if (ext.MinPoint.Y < _y0) _y0 = ext.MinPoint.Y;
                        if (ext.MaxPoint.X > _x1) _x1 = ext.MaxPoint.X;
                        if (ext.MaxPoint.Y > _y1) _y1 = ext.MaxPoint.Y;
                    }
                    tr.Commit();
                }
            }
            // Unknown extents are "not known": no box, and nothing is asked.
            catch (Exception e) { Fault.Note("FarPointAsk — the drawing's extents were not read; nothing is asked", e); _has = false; }
        }
    }
}
