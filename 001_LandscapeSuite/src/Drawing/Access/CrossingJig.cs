/*
 * Lets the user drag a preview of a crossing and choose its type before it is laid. The
 * constructor copies the site and cells and asks the crossing engine for a result once. Sampler
 * then follows the cursor, flips the near side when the side is not fixed, and asks the engine
 * again. WorldDraw traces the engine's pieces and the heads-up text. While Run is active, Tab is
 * caught through the application's message hook and calls Cycle, which bumps a version number so
 * the next sample redraws even if the cursor has not moved. After Lay is returned, the caller
 * reads Site and Cells.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>
    /// The crossing jig: Tab cycles the TYPE, Enter lays, Esc cancels, and
    /// Window asks for the options window. The near side follows the cursor
    /// unless it is fixed; the preview and the heads-up text are redrawn
    /// live from the crossing engine.
    /// </summary>
    public sealed class CrossingJig : DrawJig
    {
        private readonly Editor _ed;
        private readonly CrossingWhere _w;
        private readonly Func<CrossingType, CrossingCells> _typeCells; // the cells for a given type
        private readonly double _mmPerU;
        private readonly string _unit;
        private readonly CarParkHud _hud;

        public CrossingSite Site;      // the pick the laying reads
        public CrossingCells Cells;    // the picked recipe (type/width/paint/tactile)
        private CrossingResult _res;   // the engine's answer for Site and Cells

        private Point3d _cursor;
        private bool _has;
        private int _ver;              // bumped on each type change
        private int _drawnVer = -1;    // the version last sampled
        private const int WM_KEYDOWN = 0x100;
        private const int VK_TAB = 0x09;

        public enum Outcome { Lay, Window, Cancel }

        public CrossingJig(Editor ed, CrossingWhere where, CrossingCells cells,
            Func<CrossingType, CrossingCells> typeCells, double mmPerU, string unit)
        {
            _ed = ed;
            _w = where;
            _typeCells = typeCells;
            // A zero or negative scale becomes 1, so the 1/_mmPerU in WorldDraw and the mm
            // conversion in Sampler never divide by zero.
            _mmPerU = mmPerU > 0 ? mmPerU : 1d;
            _unit = unit ?? "mm";
            // The jig works on copies, so moving the side or cycling the type never changes the
            // caller's site or recipe; null cells start from a default recipe.
            Site = where.Site.Copy();
            Cells = (cells ?? new CrossingCells()).Copy();
            _hud = new CarParkHud(ed);
            // This computes _res before the first draw; WorldDraw draws nothing while _res is
            // null.
            Relay();
        }

        private void Relay()
        {
            // The aisle width is read for the current side before each engine call, because the
            // two sides can have different widths.
            Site.AisleMm = _w.WidthOn(Site.Side);
            _res = CrossingEngine.Lay(Site, Cells);
        }

        /// <summary>One step to the next type; the cells are taken from the
        /// type's own recipe where one is given.</summary>
        public void Cycle()
        {
            CrossingType next = CrossingTypes.Next(Cells.Type);
            Cells = (_typeCells == null ? new CrossingCells { Type = next } : _typeCells(next).Copy());
            // The type is set after the copy, so the cells always carry the new type even when the
            // recipe's own Type differs.
            Cells.Type = next;
            Relay();
            // Bumping the version makes the next Sampler call return OK rather than NoChange, so
            // the preview redraws with the new type even when the cursor is still.
            _ver++;
        }

        public Outcome Run()
        {
            // The key hook is attached only while Run is active; the finally block removes it even
            // if Drag throws.
            Autodesk.AutoCAD.ApplicationServices.Core.Application
                .PreTranslateMessage += OnKey;
            try
            {
                PromptResult pr;
                while (true)
                {
                    // Drag repeats after the Type keyword and after any unknown keyword; only
                    // Window, a point, Enter or a cancel ends the loop.
                    pr = _ed.Drag(this);
                    if (pr.Status == PromptStatus.Keyword)
                    {
                        if (pr.StringResult == "Type") { Cycle(); continue; }
                        if (pr.StringResult == "Window") return Outcome.Window;
                        continue;
                    }
                    break;
                }
                // A picked point (OK) and a bare Enter (None) both count as a lay.
                if (pr.Status == PromptStatus.OK || pr.Status == PromptStatus.None)
                {
                    // a crossing the engine cannot lay is refused here
                    if (_res.Verdict == "none" || _res.Verdict == "skew")
                    {
                        // The engine's own line, with lengths in drawing units, is printed before
                        // Cancel, so the caller lays nothing.
                        CrossingPlacer.Say(_ed,
                            CrossingEngine.Line(_res, v => CrossingPlacer.Len(v, _mmPerU, _unit)) + " Nothing laid.");
                        return Outcome.Cancel;
                    }
                    return Outcome.Lay;
                }
                return Outcome.Cancel;
            }
            finally
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .PreTranslateMessage -= OnKey;
            }
        }

        private void OnKey(object sender, Autodesk.AutoCAD.ApplicationServices.PreTranslateMessageEventArgs e)
        {
            try
            {
                // Only a Tab key-down is taken; every other message passes through untouched.
                if (e.Message.message != WM_KEYDOWN)
                    return;
                if (e.Message.wParam.ToInt64() != VK_TAB)
                    return;
                // Marking the message handled stops Tab from also reaching the command line.
                e.Handled = true;
                Cycle();
                // Moving the cursor one pixel and back makes the system report mouse movement, so
                // the jig samples again and shows the new type without the user moving the mouse.
                POINT p;
                if (GetCursorPos(out p))
                {
                    SetCursorPos(p.X + 1, p.Y);
                    SetCursorPos(p.X, p.Y);
                }
            }
            catch { }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT p);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        private struct POINT { public int X, Y; }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions o = new JigPromptPointOptions(
                "\n" + CrossingTypes.Word(Cells.Type) + " — Tab: the next type · Enter lays [Type/Window]: ");
            o.Keywords.Add("Type");
            o.Keywords.Add("Window");
            // Keywords are kept out of the prompt text, because the message already spells out
            // Tab, Enter and the bracketed keywords.
            o.AppendKeywordsToMessage = false;
            // NullResponseAccepted lets Enter come back as None, which Run treats as a lay.
            o.UserInputControls = UserInputControls.NullResponseAccepted |
                                  UserInputControls.Accept3dCoordinates;
            PromptPointResult pr = prompts.AcquirePoint(o);
            // A keyword ends this drag; Run reads the keyword from the Drag result.
            if (pr.Status == PromptStatus.Keyword)
                return SamplerStatus.OK;
            // Enter ends the jig as a lay.
            if (pr.Status == PromptStatus.None)
                return SamplerStatus.OK;
            if (pr.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;
            // The sample is skipped only when the cursor and the type version both match the last
            // drawn state.
            if (_has && pr.Value.IsEqualTo(_cursor) && _drawnVer == _ver)
                return SamplerStatus.NoChange;
            _cursor = pr.Value;
            _has = true;
            _drawnVer = _ver;
            _hud.Refresh();
            // the near side follows the cursor unless the side is fixed
            if (!_w.Fixed)
            {
                // The cursor is converted from drawing units to mm to match the site's
                // coordinates.
                LayPt m = new LayPt(_cursor.X * _mmPerU, _cursor.Y * _mmPerU);
                // The sign of the cross product of the site's U with the vector from A to the
                // cursor picks the side; a cursor exactly on the line counts as side 1.
                int side = _w.Site.U.Cross(m - _w.Site.A) >= 0 ? 1 : -1;
                // The engine is asked again only when the side actually changes, not on every
                // mouse move.
                if (side != Site.Side) { Site.Side = side; Relay(); }
            }
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            if (_res == null)
                return true;
            try
            {
                double du = 1.0 / _mmPerU; // mm -> drawing units
                double z = _w.Z;
                // The entity colour is saved here and restored after the loop, so the pieces'
                // colours do not carry into the heads-up drawing.
                short oldColour = draw.SubEntityTraits.Color;
                foreach (CrossingPiece p in _res.Pieces)
                {
                    switch (p.Role)
                    {
                        case "band":
                            draw.SubEntityTraits.Color = 8;
                            break;
                        case "bar":
                        case "dash":
                            // Bar and dash pieces are drawn in colour 2 when the paint's colour
                            // index is 2, and in 7 otherwise.
                            draw.SubEntityTraits.Color = CrossingCells.Aci(Cells.Paint) != 2 ? (short)7 : (short)2;
                            break;
                        case "tactile":
                            draw.SubEntityTraits.Color = 40; // amber
                            break;
                        case "surface":
                            continue; // the tone IS the crossing — nothing to trace
                        default:
                            draw.SubEntityTraits.Color = 30;
                            break;
                    }
                    Point3dCollection pl = new Point3dCollection();
                    foreach (LayPt q in p.Pts)
                        pl.Add(new Point3d(q.X * du, q.Y * du, z));
                    // The first point is repeated at the end, so each piece's outline closes.
                    if (pl.Count > 0) pl.Add(pl[0]);
                    draw.Geometry.Polyline(pl, Vector3d.ZAxis, System.IntPtr.Zero);
                }
                draw.SubEntityTraits.Color = oldColour;
                if (_has)
                {
                    List<string> lines = new List<string>();
                    lines.Add(CrossingEngine.Line(_res, v => CrossingPlacer.Len(v, _mmPerU, _unit)));
                    // When the near side's width came from the profile rather than from a measured
                    // line, the assumed width is shown with the result.
                    if (!_w.Measured(Site.Side))
                        lines.Add("no line found across: the profile's "
                                  + CrossingPlacer.Len(_w.Assumed, _mmPerU, _unit)
                                  + " aisle assumed (Across measures it)");
                    // The last argument flags the heads-up when the engine says the crossing does
                    // not fit.
                    _hud.Draw(draw, _cursor,
                        "Crossing: " + CrossingTypes.Word(Cells.Type),
                        lines, "Tab next type | Enter lay | Window | Esc", !_res.Fits);
                }
            }
            catch { }
            return true;
        }
    }
}
