using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The design UCS on the drawing: where a picked point lands in the world, which way the UCS
    /// X axis runs, and squaring a placed thing to it. The plain arithmetic is UcsPlaceMath's.
    /// </summary>
    public static class UcsPlace
    {
        /// <summary>The editor's current UCS; the world when there is no editor.</summary>
        public static Matrix3d Ucs(Editor ed)
        {
            if (ed == null) return Matrix3d.Identity;
            try { return ed.CurrentUserCoordinateSystem; }
            catch { return Matrix3d.Identity; }
        }

        /// <summary>
        /// The drawing's UCS: the editor's when the drawing is the one in front, otherwise the
        /// UCS axes the drawing keeps (UCSXDIR / UCSYDIR).
        /// </summary>
        public static Matrix3d Ucs(Database db)
        {
            if (db == null) return Matrix3d.Identity;
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc != null && doc.Database == db) return Ucs(doc.Editor);
            }
            catch { }
            try
            {
                Vector3d x = db.Ucsxdir, y = db.Ucsydir;
                // Axes that are not a usable pair read as the world.
                if (x.Length < 1e-12 || y.Length < 1e-12 || x.IsParallelTo(y)) return Matrix3d.Identity;
                x = x.GetNormal(); y = y.GetNormal();
                return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                    Point3d.Origin, x, y, x.CrossProduct(y).GetNormal());
            }
            catch { return Matrix3d.Identity; }
        }

        /// <summary>The UCS Z axis, the normal a thing placed flat in the UCS takes.</summary>
        public static Vector3d NormalOfUcs(Matrix3d ucs)
        {
            var z = ucs.CoordinateSystem3d.Zaxis;
            return z.Length < 1e-12 ? Vector3d.ZAxis : z.GetNormal();
        }

        /// <summary>The angle of the UCS X axis, seen in the world XY plane.</summary>
        public static double RotationOfUcsX(Matrix3d ucs)
        {
            var x = ucs.CoordinateSystem3d.Xaxis;
            return UcsPlaceMath.RotationOfXAxis(x.X, x.Y);
        }

        public static double RotationOfUcsX(Editor ed) { return RotationOfUcsX(Ucs(ed)); }

        /// <summary>
        /// The angle of the UCS X axis in the plane of a thing with the given normal, which is the
        /// rotation that thing needs to run along the UCS X.
        /// </summary>
        public static double RotationOfUcsX(Matrix3d ucs, Vector3d normal)
        {
            if (normal.Length < 1e-12) normal = Vector3d.ZAxis;
            var x = ucs.CoordinateSystem3d.Xaxis.TransformBy(Matrix3d.WorldToPlane(normal));
            return UcsPlaceMath.RotationOfXAxis(x.X, x.Y);
        }

        /// <summary>A point given in the UCS (a prompt's answer), in world coordinates.</summary>
        public static Point3d ToWcs(Matrix3d ucs, Point3d p) { return p.TransformBy(ucs); }

        public static Point3d ToWcs(Editor ed, Point3d p) { return ToWcs(Ucs(ed), p); }

        /// <summary>
        /// The turn that takes something drawn flat along the world X, about the given world point,
        /// onto the UCS: the UCS X angle (as seen in the world XY plane) about the world Z there.
        /// </summary>
        public static Matrix3d TurnAbout(Matrix3d ucs, Point3d at)
        {
            return Matrix3d.Rotation(RotationOfUcsX(ucs), Vector3d.ZAxis, at);
        }

        /// <summary>Turns a new block, text or mtext so its X runs along the UCS X axis.</summary>
        public static void SquareToUcs(Entity e, Matrix3d ucs)
        {
            if (e == null) return;
            var br = e as BlockReference;
            if (br != null) { br.Rotation = RotationOfUcsX(ucs, br.Normal); return; }
            var t = e as DBText;
            if (t != null) { t.Rotation = RotationOfUcsX(ucs, t.Normal); return; }
            var m = e as MText;
            if (m != null) { m.Rotation = RotationOfUcsX(ucs, m.Normal); return; }
        }

        public static void SquareToUcs(Entity e, Editor ed) { SquareToUcs(e, Ucs(ed)); }
    }
}
