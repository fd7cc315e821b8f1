// Stand-in for the AutoCAD API: a straight segment in the plane (parameter 0 at the start, 1 at the end).
namespace Autodesk.AutoCAD.Geometry
{
    public partial class LineSegment2d : Curve2d
    {
        private readonly Point2d _s, _e;

        public LineSegment2d(Point2d start, Point2d end) { _s = start; _e = end; }

        public override double StartParameter => 0;
        public override double EndParameter => 1;
        public override Point2d StartPoint => _s;
        public override Point2d EndPoint => _e;

        public override Point2d EvaluatePoint(double parameter) => _s + (_e - _s) * parameter;
        public override double GetParameterOf(Point2d point)
        {
            var d = _e - _s;
            var l2 = d.DotProduct(d);
            return l2 == 0 ? 0 : (point - _s).DotProduct(d) / l2;
        }
    }
}
