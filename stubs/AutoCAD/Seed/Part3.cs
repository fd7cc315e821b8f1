// Stand-in for the AutoCAD .NET API: the declarations of the types the suite names (kind and base).
// The members live beside them, in partial parts of the same types; enums list the values the suite uses.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class AlignedDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class Arc : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class ArcDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12 }
    public partial class AttributeCollection : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class AttributeDefinition : global::Autodesk.AutoCAD.DatabaseServices.DBText { }
    public partial class AttributeReference : global::Autodesk.AutoCAD.DatabaseServices.DBText { }
    public enum BlockConnectionType { ConnectExtents = 0, ConnectBase = 1 }
    public partial class BlockReference : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public enum BlockScaling { Any = 0, Uniform = 1 }
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }
    public partial class BulgeVertex { }
    public partial class BulgeVertexCollection : System.Collections.CollectionBase { }
    public enum CellAlignment { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }
    public partial class CellBorder { }
    public partial class CellBorders { }
    public partial class CellContentsCollection { }
    public partial class CellRange { }
    public partial class Circle : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class ColumnsCollection { }
    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2 }
    public partial class Curve : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class DBPoint : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class DBText : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class DiametricDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class Dimension : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class DynamicBlockReferenceProperty { }
    public partial class DynamicBlockReferencePropertyCollection { }
    public enum DynamicBlockReferencePropertyUnitsType { NoUnits = 0, Angular = 1, Distance = 2, Area = 3 }
    public partial class Ellipse : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Entity : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class FeatureControlFrame : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public enum GradientPatternType { PreDefinedGradient = 0, UserDefinedGradient = 1 }
    public partial class Hatch : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class HatchLoop { }
    [System.Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }
    public enum HatchObjectType { HatchObject = 0, GradientObject = 1 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }
    public enum Intersect { OnBothOperands = 0 }
    public partial class Leader : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public enum LeaderType { InVisibleLeader = 0, StraightLeader = 1, SplineLeader = 2 }
    public partial class Line : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class LineAngularDimension2 : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class MLeader : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class MText : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public enum MeasurementValue { English = 0, Metric = 1 }
    public partial class Ole2Frame : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class OrdinateDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class PatternDefinition { }
    public partial class Point3AngularDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class Polyline : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Polyline2d : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Polyline3d : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class RadialDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class RadialDimensionLarge : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class RasterImage : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class Ray : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Region : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class RotatedDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    [System.Flags] public enum RowType { DataRow = 1, TitleRow = 2, HeaderRow = 4 }
    public partial class RowsCollection { }
    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }
    public partial class Solid : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class Spline : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Table : global::Autodesk.AutoCAD.DatabaseServices.BlockReference { }
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public partial class Viewport : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class Wipeout : global::Autodesk.AutoCAD.DatabaseServices.RasterImage { }
    public partial class Xline : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
}
