// Stand-in for the AutoCAD API: an unbounded line through two points.
namespace Autodesk.AutoCAD.Geometry
{
    public partial class Line3d
    {
        public Line3d(Point3d p1, Point3d p2) : this(p1, p2 - p1) { }
        public Line3d(Point3d point, Vector3d direction) { PointOnLine = point; Direction = direction.GetNormal(); }

        public Point3d PointOnLine { get; private set; }
        public Vector3d Direction { get; private set; }
    }
}
