using System;
using System.Collections.Generic;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    // A row of our own in AutoCAD's right-click menu: it makes a set from the
    // objects that are picked when the menu opens.
    public static class PieceMenu
    {
        // What the item would have worked on, captured BEFORE the menu
        // closes — the queued command runs with the right-click target
        // already lost, so it reads these back instead.
        static string _doc;
        /// <summary>
        /// Null means nothing is waiting to be taken. Take sets it back to null each time it is
        /// called.
        /// </summary>
        static ObjectId[] _ids;
        static DateTime _at;

        internal static void AddTo(Autodesk.AutoCAD.Windows.MenuItem root)
        {
            var a = new Autodesk.AutoCAD.Windows.MenuItem("Make a Set From These…");
            // Sent, not called: the chooser is a modal DIALOG, and calling a
            // dialog from inside this handler — which runs on AutoCAD's own
            // message loop, while the right-click menu is still on the
            // screen — comes apart while the menu tears down. SendStringToExecute
            // returns at once; the line runs between commands, when nothing is
            // mid-flight.
            a.Click += (s, e) => Send("LSMAKESET");
            root.MenuItems.Add(a);
        }

        // Captures what is implied and queues the command for after this
        // menu item has finished running.
        static void Send(string command)
        {
            try
            {
                Document doc = Acad.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // Cleared before the new read, so a failed or empty selection never leaves an
                // earlier capture to be taken.
                _ids = null;
                try
                {
                    // The same selection set the menu was opened over.
                    var r = doc.Editor.SelectImplied();
                    // An empty or cancelled implied selection leaves _ids null, and the command
                    // still gets queued below.
                    if (r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && r.Value != null
                        && r.Value.Count > 0)
                    {
                        _ids = r.Value.GetObjectIds();
                        // Name and time are set only with a real capture. Take checks all three
                        // together.
                        _doc = doc.Name;
                        _at = DateTime.UtcNow;
                    }
                }
                catch { _ids = null; }
                QueuedCommand.Mark();
                // The trailing space ends the command name on the command line. The call returns
                // before the command runs.
                doc.SendStringToExecute(command + " ", true, false, false);
            }
            catch { }
        }

        /// <summary>The objects captured for this drawing, if any were — once,
        /// and only within ten seconds of the capture.</summary>
        public static ObjectId[] Take(Document doc)
        {
            // Reads all three fields into locals first, so the check below works on one capture
            // even though _ids is cleared straight after.
            ObjectId[] h = _ids;
            string d = _doc;
            DateTime at = _at;
            _ids = null;                           // one offer per capture
            // The drawing name is compared ignoring case, so a capture made in one drawing is
            // never handed to another.
            if (h == null || doc == null || !string.Equals(d, doc.Name, StringComparison.OrdinalIgnoreCase))
                return null;
            // A capture older than ten seconds is dropped. The command may run long after the
            // click, or from a different click.
            if ((DateTime.UtcNow - at).TotalSeconds > 10) return null;
            return h;
        }
    }

    // The ghosts MakeSet draws — one block reference per spot — and the
    // outlines and wire around them, all kept as transient graphics. No entity
    // is added to the drawing for this, so the eraser list is a plain list of
    // transient objects.
    internal sealed class PieceGhost
    {
        /// <summary>
        /// The most whole block references drawn in one redraw. Every spot past this count is drawn
        /// as a dot.
        /// </summary>
        const int Limit = 400;
        readonly BlockPlacer.Prepared _pr;   // the block's own facts
        readonly LandscapeSuite.Core.Placing.PlacingType _t;
        /// <summary>
        /// Worked out once from the placing type and passed to RotationFor for every spot.
        /// </summary>
        readonly bool _plusX;                 // does this block's front face +X?
        readonly List<DBObject> _g = new List<DBObject>();
        List<PieceSpot> _spots = new List<PieceSpot>();
        /// <summary>
        /// Outline point lists. Null, or any list with fewer than two points, is skipped when
        /// drawing.
        /// </summary>
        List<List<Point3d>> _dark;
        readonly GhostDotLayer _dots = new GhostDotLayer();   // the spots past the cap
        LandscapeSuite.Core.Placing.WireKind _wire;
        /// <summary>
        /// Also sets the outline width floor, as 6% of this value.
        /// </summary>
        double _poolU;         // a pool's basin on the ground: 0 = not a pool
        /// <summary>Whole pieces drawn; the rest are dots.</summary>
        public int Shown { get; private set; }
        /// <summary>Pieces left over, drawn as plain dots.</summary>
        public int Dots { get { return _dots.Shown; } }
        /// <summary>The keep-clear rings drawn around the spots, when set.</summary>
        public PlacingKeepClear Clearance;
        /// <summary>The scale factor the ghosts are drawn at; 1 when unset or
        /// when it fails.</summary>
        public System.Func<double> Grow;
        public PieceGhost(BlockPlacer.Prepared pr, LandscapeSuite.Core.Placing.PlacingType t)
        { _pr = pr; _t = t; _plusX = BlockPlacer.FrontPlusX(t); }

        public void Draw(List<PieceSpot> spots, List<List<Point3d>> dark, LandscapeSuite.Core.Placing.WireKind wire,
                         bool force, double poolU = 0)
        {
            // A null list is treated as no spots, so Redraw always has a list to walk.
            _spots = spots ?? new List<PieceSpot>();
            _dark = dark; _wire = wire; _poolU = poolU;
            Redraw(force);
        }

        public void Redraw(bool force)
        {
            // Each redraw removes everything the last one put up, dots included, before adding
            // anything new.
            ClearGraphics();
            Autodesk.AutoCAD.GraphicsInterface.TransientManager tm =
                Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            Autodesk.AutoCAD.Geometry.IntegerCollection ints =
                new Autodesk.AutoCAD.Geometry.IntegerCollection();
            Shown = 0;
            // The pool's round basin goes down only for a piece that is not
            // coned, or that is aimed.
            var pc = _t.Piece;
            // With no piece on the type, no basin is drawn even for a pool.
            bool oval = _poolU > 0 && pc != null && (!pc.ConeOn || pc.Aimed);
            double grow = 1;
            // A Grow callback that throws falls back to scale 1 rather than stopping the redraw.
            if (Grow != null) { try { grow = Grow(); } catch { grow = 1; } }
            // Counts the spots tried, including ones that failed to draw. The dots start after the
            // last spot tried, so a failed spot gets neither a block nor a dot.
            int asked = 0;
            foreach (var s in _spots)
            {
                // Capped in the COUNT: a long run at a tight spacing runs
                // well past that number.
                if (Shown >= Limit) break;
                // Counted before the try, so a spot that throws still moves the dot start past
                // itself.
                asked++;
                try
                {
                    var br = new BlockReference(s.P, _pr.Btr)
                    { ScaleFactors = new Scale3d(_pr.Scale * grow),
                      Rotation = LandscapeSuite.Core.Placing.RunStations.RotationFor(s.FacingDeg, _plusX) * Math.PI / 180.0 };
                    // The reference is still drawn on the current layer if setting the layer
                    // fails.
                    if (!_pr.Layer.IsNull) try { br.LayerId = _pr.Layer; } catch { }
                    Add(tm, ints, br);
                    if (oval)
                    {
                        var rim = new Circle(s.P, Vector3d.ZAxis, _poolU);
                        rim.ColorIndex = 8;
                        Add(tm, ints, rim);
                    }
                    // Counts only the block references actually added.
                    Shown++;
                }
                catch { }
            }
            // Spots past the cap get PLAIN DOTS instead of a block reference
            // each — see GhostDotLayer.
            if (_spots.Count > asked)
                _dots.Draw(_spots.GetRange(asked, _spots.Count - asked).ConvertAll(s => s.P),
                    0, _pr.GhostR * 4);
            else
                _dots.Clear();
            // The outlines, each one polyline.
            if (_dark != null)
                foreach (var outline in _dark)
                {
                    if (outline == null || outline.Count < 2) continue;
                    try
                    {
                        var pl = new Polyline();
                        for (int i = 0; i < outline.Count; i++)
                            pl.AddVertexAt(i, new Point2d(outline[i].X, outline[i].Y), 0, 0, 0);
                        pl.Elevation = outline[0].Z;
                        pl.ColorIndex = 1;
                        // Width is the larger of 6% of the basin and 15% of the ghost radius. For
                        // a non-pool (basin 0) the ghost radius alone sets it.
                        pl.ConstantWidth = Math.Max(_poolU * 0.06, _pr.GhostR * 0.15);
                        Add(tm, ints, pl);
                    }
                    catch { }
                }
            // The path the seats follow, straight or smoothed.
            if (_wire != LandscapeSuite.Core.Placing.WireKind.Off && _spots.Count >= 2)
                try
                {
                    // Smoothing changes only the drawn line. The spots passed to the rings and
                    // dots are the raw ones.
                    var pts = _wire == LandscapeSuite.Core.Placing.WireKind.Lazy
                        ? Lazy(_spots.ConvertAll(s => s.P))
                        : _spots.ConvertAll(s => s.P);
                    var pl = new Polyline();
                    for (int i = 0; i < pts.Count; i++)
                        pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                    pl.ColorIndex = 8;
                    Add(tm, ints, pl);
                }
                catch { }
            // The keep-clear rings around the spots (see Rings).
            if (Clearance != null && Clearance.Any)
                foreach (var o in Clearance.Rings(
                    _spots.ConvertAll(s => s.P), _pr.GhostR))
                    try { Add(tm, ints, o); } catch { }
            // Without force the transients wait for the next normal screen refresh.
            if (force)
                try { Acad.UpdateScreen(); } catch { }
        }

        // The lazy wire: a Catmull-Rom run through the seats, sampled for
        // drawing only — the honest step positions stay the seats themselves.
        static List<Point3d> Lazy(List<Point3d> p)
        {
            var o = new List<Point3d>();
            // Each of the n−1 gaps gives 8 samples. The end point is added once at the end, so 3
            // seats make 2×8+1 = 17 points.
            for (int i = 0; i < p.Count - 1; i++)
            {
                // At the ends the missing neighbour is clamped to the end point itself, so the
                // curve still starts and ends on the first and last seats.
                Point3d p0 = p[Math.Max(0, i - 1)], p1 = p[i], p2 = p[i + 1],
                        p3 = p[Math.Min(p.Count - 1, i + 2)];
                for (int k = 0; k < 8; k++)
                {
                    // t stops short of 1, so a seat is not doubled where two gaps meet.
                    double t = k / 8.0, t2 = t * t, t3 = t2 * t;
                    double x = 0.5 * (2 * p1.X + (-p0.X + p2.X) * t + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2
                                      + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3);
                    double y = 0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2
                                      + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3);
                    // Height is taken from the gap's starting seat. It is not interpolated.
                    o.Add(new Point3d(x, y, p1.Z));
                }
            }
            o.Add(p[p.Count - 1]);
            return o;
        }

        void Add(Autodesk.AutoCAD.GraphicsInterface.TransientManager tm,
                 Autodesk.AutoCAD.Geometry.IntegerCollection ints, Entity e)
        {
            // Every transient is listed in _g, so ClearGraphics can take it down again.
            tm.AddTransient(e, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm, 128, ints);
            _g.Add(e);
        }

        void ClearGraphics()
        {
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            var ints = new Autodesk.AutoCAD.Geometry.IntegerCollection();
            foreach (var o in _g)
                TransientGraveyard.EraseAndBury(tm, o, ints);
            // The dots are kept apart from _g (GhostDotLayer's own
            // bookkeeping), so they are cleared on their own.
            _dots.Clear();
            // Emptied only after every entry has been erased, so no transient is left unlisted.
            _g.Clear();
        }

        /// <summary>
        /// Also refreshes the screen, so the ghosts vanish at once rather than at the next redraw.
        /// </summary>
        public void Clear() { ClearGraphics(); try { Acad.UpdateScreen(); } catch { } }
    }
}
