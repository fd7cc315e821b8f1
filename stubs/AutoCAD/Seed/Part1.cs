// Stand-in for the AutoCAD .NET API: the declarations of the types the suite names (kind and base).
// The members live beside them, in partial parts of the same types; enums list the values the suite uses.
namespace Autodesk.AutoCAD.Colors
{
    public partial class Color { }
    public enum ColorMethod { ByAci, ByBlock, ByColor, ByLayer, None }
    public partial struct EntityColor { }
    public partial class GradientColor { }
    public partial struct Transparency { }
    public enum TransparencyMethod { ByLayer }
}
namespace Autodesk.AutoCAD.Geometry
{
    public partial class CircularArc2d : global::Autodesk.AutoCAD.Geometry.Curve2d { }
    public partial class CircularArc3d { }
    public partial struct CoordinateSystem3d { }
    public partial class Curve2d { }
    public partial class Curve2dCollection { }
    public partial class DoubleCollection { }
    public partial class IntegerCollection { }
    public partial class Line3d { }
    public partial class LineSegment2d { }
    public partial struct Matrix3d { }
    public partial class Plane { }
    public partial struct Point2d { }
    public partial class Point2dCollection { }
    public partial struct Point3d { }
    public partial class Point3dCollection { }
    public partial struct Rectangle3d { }
    public partial struct Scale3d { }
    public partial struct Vector2d { }
    public partial struct Vector3d { }
}
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public partial class Drawable : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class DrawableOverrule : global::Autodesk.AutoCAD.Runtime.Overrule { }
    public enum FillType { FillAlways, FillNever }
    public partial struct FontDescriptor { }
    public partial class Geometry : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class SubEntityTraits : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class TextStyle : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public enum TransientDrawingMode { DirectShortTerm, DirectTopmost, Highlight, Main }
    public partial class TransientManager : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class ViewportDraw { }
    public partial class ViewportGeometry : global::Autodesk.AutoCAD.GraphicsInterface.Geometry { }
    public partial class WorldDraw { }
    public partial class WorldGeometry : global::Autodesk.AutoCAD.GraphicsInterface.Geometry { }
}
namespace Autodesk.AutoCAD.Internal
{
    public partial class Utils { }
}
namespace Autodesk.AutoCAD.Runtime
{
    public enum CommandFlags { Modal, NoHistory, NoUndoMarker, Redraw, Session, Transparent, UsePickSet }
    public partial class CommandMethodAttribute : System.Attribute { }
    public partial class DisposableWrapper { }
    public enum ErrorStatus { UserBreak, WasErased }
    public partial class Exception { }
    public partial interface IExtensionApplication { }
    public partial class Overrule : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class ProgressMeter : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
    public partial class RXClass : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class RXObject : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
}
