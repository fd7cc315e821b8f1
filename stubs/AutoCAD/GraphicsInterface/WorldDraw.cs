// Stand-in for the AutoCAD API: the drawing context handed to WorldDraw/ViewportDraw. Its Geometry keeps every
// primitive drawn, each with the traits (colour, fill, transparency) in force when it was drawn.
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public partial class WorldDraw
    {
        internal WorldDraw() { SubEntityTraits = new SubEntityTraits(); Geometry = new WorldGeometry(this); }

        public SubEntityTraits SubEntityTraits { get; }
        public WorldGeometry Geometry { get; }
        internal IReadOnlyList<Primitive> Drawn => Geometry.Drawn;
    }

    public partial class ViewportDraw
    {
        internal ViewportDraw() { SubEntityTraits = new SubEntityTraits(); Geometry = new ViewportGeometry(this); }

        public SubEntityTraits SubEntityTraits { get; }
        public ViewportGeometry Geometry { get; }
        internal IReadOnlyList<Primitive> Drawn => Geometry.Drawn;
    }

    // Per-primitive properties; whatever is set holds for the primitives drawn after it.
    public partial class SubEntityTraits
    {
        private short _color = 256;
        private EntityColor? _trueColor;

        internal SubEntityTraits() { }

        public short Color { get => _color; set { _color = value; _trueColor = null; } }
        public EntityColor TrueColor
        {
            get => _trueColor ?? new EntityColor(_color == 256 ? ColorMethod.ByLayer : _color == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, _color);
            set { _trueColor = value; if (value.ColorMethod != ColorMethod.ByColor) _color = value.ColorIndex; }
        }
        public FillType FillType { get; set; } = FillType.FillNever;
        public Transparency Transparency { get; set; } = new Transparency(TransparencyMethod.ByLayer);
    }

    // One thing drawn: its kind (line, polyline, polygon, circle, text), points, size and the traits then in force.
    internal sealed class Primitive
    {
        public string Kind;
        public Point3d[] Points;
        public Vector3d Normal;
        public Vector3d Direction;
        public double Size;
        public string Text;
        public TextStyle Style;
        public EntityColor Color;
        public FillType Fill;
        public Transparency Transparency;

        public override string ToString() => Kind + " " + string.Join(" ", System.Array.ConvertAll(Points, p => p.ToString())) + (Text != null ? " \"" + Text + "\"" : "");
    }
}
