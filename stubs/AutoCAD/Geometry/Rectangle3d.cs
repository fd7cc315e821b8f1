// Stand-in for the AutoCAD API: four corner points of a rectangle in space.
namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Rectangle3d
    {
        public Rectangle3d(Point3d upperLeft, Point3d upperRight, Point3d lowerLeft, Point3d lowerRight)
        {
            UpperLeft = upperLeft; UpperRight = upperRight; LowerLeft = lowerLeft; LowerRight = lowerRight;
        }

        public Point3d UpperLeft { get; }
        public Point3d UpperRight { get; }
        public Point3d LowerLeft { get; }
        public Point3d LowerRight { get; }
    }
}
