using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// The laying run's ghost shown in the drawing itself, redrawn at every settled
    /// view from the geometry's own projection. Core/Laying/LayCanvasCore.cs decides
    /// what is drawn; this owns the AutoCAD side of the picture: the view frame, the
    /// ink, the view and document events, and the hand-over of the ghost's prims to
    /// As It Prints.
    /// </summary>
    public sealed class LayCanvas : ILayCanvas, ILayCanvasNotes
    {
        // === switch ============================================================
        // The ink the core draws with: the transient engine first, the Lines
        // engine once the transient engine has been found not to draw.
        private sealed class SwitchInk : ILayInk
        {
            public readonly LayInkOverrule Overrule;
            public readonly LayInkLines Lines;
            public bool OnLines;
            public SwitchInk(LayInkFrame f) { Overrule = new LayInkOverrule(f); Lines = new LayInkLines(f); }
            private ILayInk Now { get { return OnLines ? (ILayInk)Lines : Overrule; } }
            public void Show(LayPicture p) { Now.Show(p); }
            public void Clear()
            {
                // Both engines are cleared whichever one is active. Each sits in its own try so a
                // failure in one still clears the other.
                try { Overrule.Clear(); } catch { }
                try { Lines.Clear(); } catch { }
            }
            /// <summary>
            /// Counts both engines, so anything left on the inactive one still counts as live.
            /// </summary>
            public int Live { get { return Overrule.Live + Lines.Live; } }
        }

        private readonly SwitchInk _ink;
        private readonly LayCanvasCore _core;
        private readonly bool _log;

        private Document _doc;
        private LayingRun _run;
        private LayCanvasScene _scene;
        private string _sig;
        private bool _busy;
        private bool _hooked, _docHooked, _suspended;
        private bool _firstLogged;
        private readonly LayInkFrame _frame = new LayInkFrame();
        private LayCanvasRead _read = new LayCanvasRead();
        private readonly LayGhostGate _gate = new LayGhostGate();

        private System.Windows.Forms.Timer _timer;
        private PointMonitorEventHandler _mon;
        private Editor _monEd;
        /// <summary>Asked after a refined run's picture is drawn, so the
        /// tightened picture can be handed to As It Prints at once and not
        /// only at the next view.</summary>
        public Action AfterRefined;
        private Point3d _cursor;
        private bool _cursorNew;
        private bool _lensLogged;
        private bool _kerbSaid;

        public LayCanvas()
        {
            _ink = new SwitchInk(_frame);
            _core = new LayCanvasCore(_ink);
            _log = LayCanvasLog.Enabled();
            // Refinement results come back through Rebuild, checked against the gate's current
            // generation.
            _read.Refined = j => Rebuild(j);
            _read.Generation = () => _gate.Generation;
            LayGhostRegistry.NewCanvas(this);
        }

        /// <summary>What the last redraw chose and cost.</summary>
        public string LastRedraw { get { return _core.LastRedraw; } }

        /// <summary>What was refused going to the ghost — from the scene and from
        /// the picture. Core/Laying/LayCanvasCore.cs.</summary>
        public IList<string> Notes
        {
            get
            {
                var n = new System.Collections.Generic.List<string>();
                if (_scene != null) n.AddRange(_scene.Notes);
                var pic = _core.Picture;
                // Picture notes already present are skipped. Scene notes are added as they come,
                // duplicates included.
                if (pic != null) { foreach (var p in pic.Notes) if (!n.Contains(p)) n.Add(p); }
                return n;
            }
        }

        /// <summary>The notes as one line, for a caption.</summary>
        public string LastNote { get { return string.Join(" · ", Notes); } }

        // === start =============================================================
        public void Show(LayingRun run)
        {
            if (run == null) return;
            if (!MayDraw) return;
            try
            {
                Document doc = null;
                try { doc = AcAp.DocumentManager.MdiActiveDocument; } catch { return; }
                if (doc == null) return;
                // A new drawing first takes the ghost, hooks and scene off the old one.
                if (_doc != null && !ReferenceEquals(_doc, doc)) ClearNow();
                _doc = doc; _run = run; _suspended = false;
                var sw = Stopwatch.StartNew();
                _scene = _read.Scene(doc, run);
                _frame.Normal = _read.Normal;
                _frame.Elevation = _read.Elevation;
                HookDocs();
                Hook();
                // Nulled so the first pass is drawn even if the view matches the last one.
                _sig = null;
                Refresh("show", true);
                // How long the first show took to read and draw, noted once per canvas;
                // later shows go to the canvas trace when it is on.
                if (!_firstLogged)
                {
                    _firstLogged = true;
                    HatchTagLog.Line("laying › ghost first shown in " + sw.ElapsedMilliseconds + " ms: " +
                        _read.Times + ", plan " + _core.LastMs.ToString("0") + " ms · " + _core.LastRedraw);
                }
                else if (_log) LayCanvasLog.Line("show: " + sw.ElapsedMilliseconds + " ms: " + _read.Times);
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas.Show — the ghost was not shown", ex); }
        }

        // === follow the view ===================================================
        public void ViewChanged()
        {
            Refresh("run", false);
        }

        // === lighting the interpretation ========================================
        /// <summary>The band's pick, lit on the screen.</summary>
        public void Highlight(LayClick hit)
        {
            try { _core.Highlight(hit); }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas.Highlight", ex); }
        }

        /// <summary>What a viewport point is, for the click: the loupe, a chip over
        /// the hatch, a field edge, or the field underneath. The view is refreshed
        /// first, then the point is answered in the ghost's own frame.</summary>
        public LayClick Hit(double wcsX, double wcsY, double wcsZ)
        {
            try
            {
                Refresh("hit", false);
                // A click point is turned into the ghost's frame with the same normal the ink
                // draws with, so hits line up with what is shown.
                var f = LayViewFrame.WorldToFrame(new double[] { wcsX, wcsY, wcsZ }, _frame.Normal);
                var hit = _core.Hit(f);
                if (_log) LayCanvasLog.Line("hit WCS " + wcsX.ToString("0.###") + ", " + wcsY.ToString("0.###") +
                    " → frame " + f + " → " + Words(hit));
                return hit;
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas.Hit", ex); return new LayClick(); }
        }

        // === stop ==============================================================
        public void Clear() { LogLens(); _gate.End(); ClearNow(); }

        /// <summary>Where the lens sits in world coordinates, when the picture shows one.</summary>
        internal bool LensSpot(out double x, out double y)
        {
            x = y = 0;
            var pic = _core.Picture;
            // The negated test also returns false for a NaN radius.
            if (pic == null || !(pic.LoupeRadius > 0)) return false;
            var w = LayViewFrame.FrameToWorld(pic.LensAt, _frame.Normal, _frame.Elevation);
            x = w[0]; y = w[1];
            return true;
        }

        // === what As It Prints takes from the ghost =============================
        /// <summary>The current area's outline and its courses as world lines, for
        /// As It Prints. Empty when the ghost is not showing.</summary>
        internal System.Collections.Generic.List<LandscapeSuite.Core.Laying.PaperPrim> GhostAsPrinted(double outlineMm, double jointMm)
        {
            var o = new System.Collections.Generic.List<LandscapeSuite.Core.Laying.PaperPrim>();
            try
            {
                var ca = _scene != null ? _scene.CurrentArea : null;
                // With no current area or an empty field, the list goes back empty rather than
                // null.
                if (ca == null || ca.Field.Count == 0) return o;
                Func<LayPt, LayPt> toWorld = q => { var w = LayViewFrame.FrameToWorld(q, _frame.Normal, _frame.Elevation); return new LayPt(w[0], w[1]); };
                foreach (var ring in ca.Outline)
                    if (ring != null && ring.Count >= 2) o.Add(new LandscapeSuite.Core.Laying.PaperPrim
                        { Kind = LandscapeSuite.Core.Laying.PaperKind.Line, Pts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ring, toWorld)), Closed = true, WeightMm = outlineMm, Rgb = 0 }.Boxed());
                System.Collections.Generic.IEnumerable<LayPt[]> segs = null;
                // Courses already followed take precedence; only without them is a fresh plan made
                // from the spec.
                if (ca.Followed != null) segs = ca.Followed;
                else if (ca.Spec != null)
                {
                    double l, b, r, t; LayMath.Bounds(ca.Field[0], out l, out b, out r, out t);
                    // Pixels per drawing unit chosen so the smallest tile side spans 12 px. For
                    // example, a 200 × 100 mm tile at 1000 mm per unit has a smallest side of 0.1
                    // units, so px = 12 / 0.1 = 120. A zero or negative MmPerUnit counts as 1, and
                    // the 1e-9 floor keeps a zero-sized tile from dividing by zero.
                    double px = 12 / Math.Max(1e-9, Math.Min(ca.Spec.L, ca.Spec.W) / (ca.MmPerUnit > 0 ? ca.MmPerUnit : 1));
                    // The plan is made for a view that is exactly the bounding box of the first
                    // field ring, so every course in that ring is planned without clipping to the
                    // screen.
                    var view = new GhostView { Corners = new[] { new LayPt(l, b), new LayPt(r, b), new LayPt(r, t), new LayPt(l, t) }, PxPerUnit = px };
                    var plan = LayGhostRule.Plan(ca.Spec, ca.Field, ca.Place, ca.MmPerUnit, view);
                    if (plan != null) segs = plan.Segments;
                }
                if (segs != null) foreach (var s in segs)
                    if (s != null && s.Length >= 2) o.Add(new LandscapeSuite.Core.Laying.PaperPrim
                        { Kind = LandscapeSuite.Core.Laying.PaperKind.Line, Pts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(s, toWorld)), WeightMm = jointMm, Rgb = 0 }.Boxed());
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("LayCanvas — the lay's ghost was not handed to As It Prints", ex); }
            return o;
        }

        internal void Kill() { Clear(); }

        internal bool DrawsOn(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // True only for the very drawing instance this canvas is on, and never after an
            // emergency stop.
            return !_gate.Dead && _doc != null && ReferenceEquals(_doc, doc);
        }

        private void ClearNow()
        {
            // The gate is reset and events are unhooked before anything is cleared, so no monitor
            // or timer pass redraws halfway through.
            _gate.Reset();
            Unhook();
            UnhookDocs();
            try { _core.Clear(); } catch (System.Exception ex) { Core.Fault.Note("LayCanvas.Clear — the core", ex); }
            try { _read.Stop(); } catch { }
            try { _ink.Clear(); } catch (System.Exception ex) { Core.Fault.Note("LayCanvas.Clear — the ink", ex); }
            // The fields are dropped last; a canvas cleared this way draws nothing until Show is
            // called again.
            _run = null; _scene = null; _doc = null; _sig = null; _suspended = false;
        }

        /// <summary>Whether the canvas may draw now: not after an emergency stop,
        /// and only while the gate lets this canvas draw for the current run.</summary>
        private bool MayDraw
        {
            get
            {
                if (_gate.Dead) return false;
                // If reading the current run throws, the canvas does not draw.
                try { var r = LayRun.Now; return _gate.MayDraw(r != null ? r.Canvas : null, this); }
                catch { return false; }
            }
        }

        // === a refined picture ==================================================
        /// <summary>The refinement hands its finished shapes here to be re-read and
        /// shown, when they belong to the current generation (or when the timer
        /// finds the best result arrived).</summary>
        private void Rebuild(int gen)
        {
            // A generation of -1 comes from the timer and skips the generation check; any other
            // generation must still be current.
            if (gen >= 0 && !_gate.Current(gen)) return;
            if (_run == null || _doc == null || _suspended || !MayDraw) return;
            try
            {
                // The drawing may have changed under a refining run; re-read rather than
                // re-place shapes against a scene that has stopped being true.
                Document now = null;
                try { now = AcAp.DocumentManager.MdiActiveDocument; } catch { }
                // Nothing is read or drawn while another drawing is active; the reactivation path
                // redraws when this drawing returns.
                if (!ReferenceEquals(now, _doc)) return; // another drawing is active: nothing to draw here
                _scene = _read.Scene(_doc, _run);
                _sig = null;
                Refresh("refined", true);
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas — drawing what was refined", ex); return; }
            // The picture is drawn: whoever listens is told at once, ahead of the run's end.
            try { var a = AfterRefined; if (a != null) a(); }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas — the run was not told what was refined", ex); }
        }

        private static string Words(LayClick c)
        {
            if (c == null || c.Nothing) return "nothing";
            if (c.ChipKey.Length > 0) return "chip " + c.ChipKey;
            if (c.Loupe) return "the loupe";
            if (c.Edge != null && (c.Edge.Kind == EdgeHitKind.Corner || c.Edge.Kind == EdgeHitKind.Edge)) return c.Edge + " of area " + c.Area;
            if (c.Shape >= 0) return "shape " + c.Shape;
            return "the field of area " + c.Area;
        }

        // === the view ==========================================================
        private void Refresh(string via, bool force)
        {
            // The point monitor and the timer can both call in while a redraw is running; the flag
            // drops such re-entrant passes instead of drawing twice.
            if (_busy) return;
            // The run can be stopped or taken over between passes: every pass looks
            // again rather than trusting that what was true when it began still is.
            if (!MayDraw)
            {
                // When drawing is no longer allowed, whatever is still on screen is taken down,
                // not just left unredrawn.
                if (_scene != null || _ink.Live > 0) ClearNow();
                return;
            }
            if (_scene == null || _doc == null || _suspended) return;
            _busy = true;
            try
            {
                var view = ReadView(_doc);
                if (view == null) return;
                var sig = view.Signature;
                // A forced pass ignores the signature. Show, Rebuild and OnActivated also null
                // _sig, so the next unforced pass draws too.
                if (!force && sig == _sig) return; // the same view: drawing it again is flicker with work
                _sig = sig;
                // the ink's own copy of the frame and the eye's line of sight,
                // read from the axes the view gave
                double[] right, up;
                LayViewFrame.DcsAxes(view, out right, out up);
                _frame.Right = new Vector3d(right[0], right[1], right[2]);
                var dir = view.Direction; _frame.ViewDir = new Vector3d(dir[0], dir[1], dir[2]).GetNormal();
                var now = LayViewFrame.InFrame(view, _frame.Normal);
                // The core is given the scene again only when forced or when the scene object
                // itself was replaced; otherwise the core keeps what it already holds.
                if (force || !ReferenceEquals(_core.Scene, _scene)) _core.SetScene(_scene, false);
                _core.Redraw(now);
                if (_log) LayCanvasLog.Line("redraw (" + via + "): " + _core.LastRedraw + (_ink.OnLines ? " · Lines engine" : ""));
                // Checked after every redraw so the switch to the Lines engine happens on the pass
                // that reveals it is needed.
                Fallback();
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas.Refresh (" + via + ")", ex); }
            finally { _busy = false; }
        }

        /// <summary>If the transient engine has been pushed at least three times and
        /// AutoCAD never called its WorldDraw, the ghost moves to the Lines engine
        /// and is redrawn there.</summary>
        private void Fallback()
        {
            // Three pushes with no WorldDraw at all triggers the switch. Any single WorldDraw
            // keeps the transient engine for good, and once on Lines this never runs again.
            if (_ink.OnLines || _ink.Overrule.Pushes < 3 || _ink.Overrule.Draws > 0) return;
            // The transient engine is emptied before the switch so its items cannot later appear
            // alongside the Lines copy.
            try { _ink.Overrule.Clear(); } catch { }
            _ink.OnLines = true;
            Core.Fault.Act("LayCanvas: AutoCAD never called the ghost's WorldDraw after " + _ink.Overrule.Pushes + " pushes — the Lines engine draws it now");
            // Redrawn with the view the core already holds, so no fresh view read is needed.
            try { _core.Redraw(_core.View); }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas.Fallback", ex); }
        }

        // === reading the view ===================================================
        internal static LayViewState ReadView(Document doc)
        {
            var v = new LayViewState();
            try
            {
                using (var tr = doc.Editor.GetCurrentView())
                {
                    v.CentreX = tr.CenterPoint.X; v.CentreY = tr.CenterPoint.Y;
                    v.Width = tr.Width; v.Height = tr.Height; v.Twist = tr.ViewTwist;
                    var vd = tr.ViewDirection; var t = tr.Target;
                    v.Direction = new[] { vd.X, vd.Y, vd.Z };
                    v.Target = new[] { t.X, t.Y, t.Z };
                }
            }
            catch { return null; }
            // The screen in pixels and the furniture strips, through LensScreen's
            // Furniture. Read independently of the view so a failure of this read
            // still leaves a usable state with the default screen.
            try
            {
                var ss = AcAp.GetSystemVariable("SCREENSIZE");
                if (ss is Point2d) { v.ScreenW = ((Point2d)ss).X; v.ScreenH = ((Point2d)ss).Y; }
            }
            catch { }
            // When SCREENSIZE cannot be read or is not positive, a 1500 × 800 screen is assumed.
            if (v.ScreenH <= 0) v.ScreenH = 800;
            if (v.ScreenW <= 0) v.ScreenW = 1500;
            v.Furniture = Laying.LensScreen.Furniture(doc, v.ScreenW, v.ScreenH);
            // A view with no height is refused only after the screen has been read; a null tells
            // callers there is nothing to draw.
            if (v.Height <= 0) return null;
            return v;
        }

        // === View and cursor events ============================================
        private void Hook()
        {
            if (_hooked) return;
            try
            {
                _monEd = _doc.Editor;
                // The monitor only records the point and refreshes the view; the lens itself moves
                // on the timer in Cursor.
                _mon = (s, e) => { try { _cursor = e.Context.RawPoint; _cursorNew = true; Refresh("monitor", false); } catch { } };
                _monEd.PointMonitor += _mon;
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas — the point monitor", ex); _mon = null; _monEd = null; }
            try
            {
                _timer = new System.Windows.Forms.Timer { Interval = 50 };
                // When the best result has arrived, that tick rebuilds instead of refreshing. The
                // cursor is handed on at every tick either way, so the lens moves at most every 50
                // ms.
                _timer.Tick += (s, e) => { try { if (_run != null && _read.BestArrived(_run)) Rebuild(-1); else Refresh("timer", false); Cursor(); } catch { } };
                _timer.Start();
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas — the view timer", ex); _timer = null; }
            _hooked = true;
        }

        /// <summary>Hands the core where the cursor is, at most once per interval.
        /// Whether anything becomes visible is the core's rule.</summary>
        private void Cursor()
        {
            if (!_cursorNew || _busy || _suspended || _scene == null || !MayDraw) return;
            // The flag is cleared before the work, so a failing move is not retried until the
            // cursor moves again.
            _cursorNew = false;
            _busy = true;
            try
            {
                _core.MoveCursor(LayViewFrame.WorldToFrame(new[] { _cursor.X, _cursor.Y, _cursor.Z }, _frame.Normal));
                var pic = _core.Picture;
                // The note is written at most once per canvas, the first time the lens sits on an
                // edge.
                if (!_kerbSaid && pic != null && pic.LensKind == LensSpotKind.Edge)
                {
                    _kerbSaid = true;
                    HatchTagLog.Line("laying › the lens's section shows the build-up alone: kerbs (Kerbs and Runs) are not built yet");
                }
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas — the lens under the cursor", ex); }
            finally { _busy = false; }
        }

        /// <summary>The lens's cost noted once, when the ghost is cleared.</summary>
        private void LogLens()
        {
            try
            {
                var s = _core.Lens;
                // The figures are written once per canvas, and only if the lens planned at least
                // once.
                if (_lensLogged || s.Plans == 0) return;
                _lensLogged = true;
                HatchTagLog.Line("laying › the lens: " + s.Plans + " plans, mean " + s.MeanMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms, slowest " + s.MaxMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms (the cursor handed over at most every 50 ms)");
            }
            catch { }
        }

        private void Unhook()
        {
            try { if (_timer != null) { _timer.Stop(); _timer.Dispose(); } } catch { }
            _timer = null;
            try { if (_mon != null && _monEd != null) _monEd.PointMonitor -= _mon; } catch { }
            _mon = null; _monEd = null;
            _hooked = false;
        }

        private void HookDocs()
        {
            if (_docHooked) return;
            try
            {
                var dm = AcAp.DocumentManager;
                dm.DocumentToBeDeactivated += OnDeactivate;
                dm.DocumentActivated += OnActivated;
                dm.DocumentToBeDestroyed += OnDestroy;
                _docHooked = true;
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas — the document events", ex); }
        }

        private void UnhookDocs()
        {
            if (!_docHooked) return;
            try
            {
                var dm = AcAp.DocumentManager;
                dm.DocumentToBeDeactivated -= OnDeactivate;
                dm.DocumentActivated -= OnActivated;
                dm.DocumentToBeDestroyed -= OnDestroy;
            }
            catch { }
            _docHooked = false;
        }

        /// <summary>A drawing switch clears at once; the pass remembers the drawing and
        /// goes back when it comes back.</summary>
        private void OnDeactivate(object s, DocumentCollectionEventArgs e)
        {
            try
            {
                // Other drawings and a second deactivation of the same drawing are ignored.
                if (_doc == null || !ReferenceEquals(e.Document, _doc) || _suspended) return;
                // Only the view hooks go. The document hooks, scene, run and drawing are kept so
                // OnActivated can bring the ghost back.
                Unhook();
                _core.Clear();
                if (_ink.Live > 0) _ink.Clear();
                _suspended = true;
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas — clearing on a document switch", ex); }
        }

        private void OnActivated(object s, DocumentCollectionEventArgs e)
        {
            try
            {
                // Only the drawing this canvas was suspended from brings it back, and only while
                // its scene is still held.
                if (!_suspended || _doc == null || !ReferenceEquals(e.Document, _doc) || _scene == null) return;
                _suspended = false;
                Hook();
                _sig = null;
                Refresh("back", true);
            }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas — showing again after a document switch", ex); }
        }

        private void OnDestroy(object s, DocumentCollectionEventArgs e)
        {
            // Uses the full Clear, so the gate ends as well and the canvas will not draw for this
            // run again.
            try { if (_doc != null && ReferenceEquals(e.Document, _doc)) Clear(); }
            catch (System.Exception ex) { Core.Fault.Note("LayCanvas — clearing as the drawing closes", ex); }
        }
    }

    /// <summary>The canvas's trace, switched on by a setting.</summary>
    internal static class LayCanvasLog
    {
        public const string Setting = "lay_canvas_log";
        private static readonly object Gate = new object();
        private const long MaxBytes = 1024 * 1024;

        public static bool Enabled()
        {
            // Only the exact setting value "1" turns the trace on; a failed read leaves it off.
            try { return Data.Db.GetSetting(Setting) == "1"; } catch { return false; }
        }

        private static string PathNow()
        {
            try { return Core.ThisPc.Log("laycanvas.log"); } catch { return null; }
        }

        public static void Line(string s)
        {
            try
            {
                var p = PathNow();
                if (p == null) return;
                // The lock keeps lines from different callers from interleaving, and makes the
                // size check and delete happen together with the append.
                lock (Gate)
                {
                    var dir = Path.GetDirectoryName(p);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    var fi = new FileInfo(p);
                    // Past 1 MiB (1,048,576 bytes) the log is deleted and starts again with this
                    // line, so it never grows much beyond that size.
                    if (fi.Exists && fi.Length > MaxBytes) File.Delete(p);
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + s + Environment.NewLine);
                }
            }
            catch { }
        }
    }

    /// <summary>What one show cost, split so a slow start names its phase.</summary>
    internal sealed class LayShowTimes
    {
        public double Read, Place, Count, Band, Follow, Total;
        public int Areas;
        public string ReadFrom = "", CountWas = "", FollowWas = "", PlaceWas = "";
        private static string Ms(double v) { return v.ToString("0", CultureInfo.InvariantCulture); }
        public override string ToString()
        {
            return "read " + Ms(Read) + " ms (" + Areas + " areas, " + ReadFrom + "), place " + Ms(Place) + " ms" +
                (PlaceWas.Length > 0 ? " (" + PlaceWas + ")" : "") +
                ", count " + Ms(Count) + " ms (" + (CountWas.Length > 0 ? CountWas : "none") + "), band " + Ms(Band) + " ms" +
                (FollowWas.Length > 0 ? ", follow " + Ms(Follow) + " ms (" + FollowWas + ")" : "");
        }
    }
}
