using System;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Insert Table's drag: the table drawn for the sheet (at the origin, growing right and down
    /// from its top-left corner) follows the cursor in the plane of the current UCS until a click
    /// places it or a keyword answers (Next while there is a next table, Finish, and the tab's
    /// hidden Again). A table slow to draw is followed by its outline alone after the first frame.
    /// </summary>
    public sealed class TableGhostJig : DrawJig
    {
        /// <summary>Past this many milliseconds for the first frame, only the outline follows.</summary>
        private const long SlowMs = 150;

        private readonly Table _ghost;
        private readonly double _w, _h;
        private readonly Matrix3d _ucs;
        private readonly string _prompt;
        private readonly bool _hasNext;
        private Matrix3d _applied = Matrix3d.Identity;

        /// <summary>Where the table's top-left corner stands now (world).</summary>
        public Point3d Point { get; private set; }

        /// <summary>How long the first frame took to draw; -1 until one was drawn.</summary>
        public long FirstDrawMs { get; private set; } = -1;

        /// <summary>True once the table was found slow to draw: the outline alone follows.</summary>
        public bool Outline { get; private set; }

        public TableGhostJig(Table ghost, double widthU, double heightU, Matrix3d ucs, string prompt, Point3d start, bool hasNext)
        {
            _ghost = ghost;
            _w = widthU; _h = heightU;
            _ucs = ucs;
            _prompt = string.IsNullOrEmpty(prompt) ? "\nClick where the table goes" : prompt;
            _hasNext = hasNext;
            MoveTo(start);
        }

        /// <summary>The move that takes a table drawn at the origin onto <paramref name="at"/>,
        /// turned into the UCS's plane.</summary>
        public static Matrix3d Placement(Point3d at, Matrix3d ucs)
        {
            CoordinateSystem3d cs = ucs.CoordinateSystem3d;
            return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                at, cs.Xaxis, cs.Yaxis, cs.Zaxis);
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var po = new JigPromptPointOptions(_prompt + (_hasNext ? " [Next/Finish]" : " [Finish]") + ": ");
            if (_hasNext) po.Keywords.Add("Next");
            po.Keywords.Add("Finish");
            // Again comes from the tab's presses, not from typing, so it is not shown.
            po.Keywords.Add("Again", "Again", "Again", false, true);
            po.AppendKeywordsToMessage = false;
            po.UserInputControls = UserInputControls.Accept3dCoordinates;
            PromptPointResult r = prompts.AcquirePoint(po);
            if (r.Status == PromptStatus.Keyword) return SamplerStatus.OK;
            if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            if (r.Value.IsEqualTo(Point)) return SamplerStatus.NoChange;
            MoveTo(r.Value);
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            if (!Outline && _ghost != null && !_ghost.IsErased)
            {
                var sw = Stopwatch.StartNew();
                draw.Geometry.Draw(_ghost);
                if (FirstDrawMs < 0)
                {
                    FirstDrawMs = sw.ElapsedMilliseconds;
                    if (FirstDrawMs > SlowMs) Outline = true;
                }
                return true;
            }
            if (FirstDrawMs < 0) FirstDrawMs = 0;
            Matrix3d m = Placement(Point, _ucs);
            var pts = new Point3dCollection
            {
                Point3d.Origin.TransformBy(m),
                new Point3d(_w, 0, 0).TransformBy(m),
                new Point3d(_w, -_h, 0).TransformBy(m),
                new Point3d(0, -_h, 0).TransformBy(m),
            };
            draw.Geometry.Polygon(pts);
            return true;
        }

        /// <summary>The ghost carried from where it stands to <paramref name="at"/>.</summary>
        private void MoveTo(Point3d at)
        {
            Point = at;
            Matrix3d next = Placement(at, _ucs);
            if (_ghost != null && !_ghost.IsErased)
            {
                try
                {
                    if (!_ghost.IsWriteEnabled) _ghost.UpgradeOpen();
                    _ghost.TransformBy(next * _applied.Inverse());
                    _applied = next;
                }
                catch { }
            }
        }
    }
}
