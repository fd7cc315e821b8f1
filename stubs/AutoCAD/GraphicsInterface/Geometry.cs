// Stand-in for the AutoCAD API: the primitives a drawable draws with. Each call is kept (see Primitive);
// Draw(drawable) draws a whole object into the same context.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public partial class Geometry
    {
        private readonly List<Primitive> _drawn = new List<Primitive>();
        private readonly SubEntityTraits _traits;
        private readonly WorldDraw _world;

        internal Geometry(SubEntityTraits traits, WorldDraw world) { _traits = traits; _world = world; }

        internal IReadOnlyList<Primitive> Drawn => _drawn;

        private bool Keep(string kind, Point3d[] pts, Vector3d normal = default(Vector3d), double size = 0, string text = null,
                          Vector3d direction = default(Vector3d), TextStyle style = null)
        {
            _drawn.Add(new Primitive
            {
                Kind = kind, Points = pts, Normal = normal, Size = size, Text = text, Direction = direction, Style = style,
                Color = _traits.TrueColor, Fill = _traits.FillType, Transparency = _traits.Transparency
            });
            return false;     // false: the drawing was not aborted
        }

        private static Point3d[] Of(Point3dCollection c) { var a = new Point3d[c.Count]; c.CopyTo(a, 0); return a; }

        public bool WorldLine(Point3d startPoint, Point3d endPoint) => Keep("line", new[] { startPoint, endPoint });
        public bool Polyline(Point3dCollection points, Vector3d normal, System.IntPtr subEntityMarker) => Keep("polyline", Of(points), normal);
        public bool Polygon(Point3dCollection points) => Keep("polygon", Of(points));
        public bool Circle(Point3d center, double radius, Vector3d normal) => Keep("circle", new[] { center }, normal, radius);

        public bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message) =>
            Keep("text", new[] { position }, normal, height, message, direction,
                 new TextStyle { TextSize = height, XScale = width, ObliquingAngle = oblique });

        public bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle) =>
            Keep("text", new[] { position }, normal, textStyle?.TextSize ?? 0, message, direction, textStyle);

        // A whole object drawn into this context (through any overrule on it), its primitives kept here.
        public bool Draw(Drawable value)
        {
            if (_world != null) { Drawable.Draw(value, _world); return false; }
            var wd = new WorldDraw();          // a viewport context: the object's world graphics are kept here
            Drawable.Draw(value, wd);
            _drawn.AddRange(wd.Drawn);
            return false;
        }
    }

    public partial class WorldGeometry
    {
        internal WorldGeometry(WorldDraw owner) : base(owner.SubEntityTraits, owner) { }
    }

    public partial class ViewportGeometry
    {
        internal ViewportGeometry(ViewportDraw owner) : base(owner.SubEntityTraits, null) { }
    }
}
