using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The spots a ghost draws past its cap of whole pieces: one small filled dot each, a few
    /// screen pixels across at the current zoom, kept as transient graphics in batches
    /// (GhostDots.Meshes) apart from the ghost's own pieces, and cleared on their own.
    /// </summary>
    internal sealed class GhostDotLayer
    {
        private readonly List<Entity> _g = new List<Entity>();

        /// <summary>The dots drawn now.</summary>
        public int Shown { get; private set; }

        /// <summary>
        /// Draws a dot at every point from <paramref name="from"/> on, replacing the dots drawn
        /// before. The spacing sizes the dots where the view cannot be read.
        /// </summary>
        public void Draw(List<Point3d> pts, int from, double spacingU)
        {
            Clear();
            if (pts == null || pts.Count <= from) return;
            double viewH = 0, screenH = 0;
            try
            {
                viewH = Convert.ToDouble(Acad.GetSystemVariable("VIEWSIZE"));
                screenH = ((Point2d)Acad.GetSystemVariable("SCREENSIZE")).Y;
            }
            catch { viewH = screenH = 0; }
            double r = GhostDots.RadiusU(viewH, screenH, spacingU);
            if (!(r > 0)) return;
            var xs = new List<double>(pts.Count); var ys = new List<double>(pts.Count);
            foreach (var p in pts) { xs.Add(p.X); ys.Add(p.Y); }
            double z = pts[Math.Max(0, from)].Z;
            var tm = TransientManager.CurrentTransientManager;
            var ints = new IntegerCollection();
            foreach (var m in GhostDots.Meshes(xs, ys, from, r))
            {
                int f = 0;
                for (int d = 0; d < m.Dots; d++)
                {
                    int corners = m.Faces[f++];
                    var pl = new Polyline();
                    for (int k = 0; k < corners; k++)
                    {
                        int v = m.Faces[f++];
                        pl.AddVertexAt(k, new Point2d(m.XY[2 * v], m.XY[2 * v + 1]), 0, 0, 0);
                    }
                    pl.Closed = true;
                    pl.Elevation = z;
                    // A width of the dot's radius fills the hexagon in.
                    pl.ConstantWidth = r;
                    pl.ColorIndex = 8;
                    try
                    {
                        tm.AddTransient(pl, TransientDrawingMode.DirectShortTerm, 128, ints);
                        _g.Add(pl);
                        Shown++;
                    }
                    catch { pl.Dispose(); }
                }
            }
        }

        /// <summary>Takes every dot down.</summary>
        public void Clear()
        {
            if (_g.Count > 0)
            {
                var tm = TransientManager.CurrentTransientManager;
                var ints = new IntegerCollection();
                foreach (var e in _g) TransientGraveyard.EraseAndBury(tm, e, ints);
                _g.Clear();
            }
            Shown = 0;
        }
    }
}
