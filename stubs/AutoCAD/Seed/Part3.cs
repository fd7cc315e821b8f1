// Stand-in for the AutoCAD .NET API: the declarations of the types the suite names (kind and base).
// The members live beside them, in partial parts of the same types; enums list the values the suite uses.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class AlignedDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class Arc : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class ArcDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public enum AttachmentPoint { BaseLeft, BottomLeft, MiddleCenter, MiddleLeft, TopLeft }
    public partial class AttributeCollection : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class AttributeDefinition : global::Autodesk.AutoCAD.DatabaseServices.DBText { }
    public partial class AttributeReference : global::Autodesk.AutoCAD.DatabaseServices.DBText { }
    public enum BlockConnectionType { ConnectExtents }
    public partial class BlockReference : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public enum BlockScaling { Uniform }
    public enum BooleanOperationType { BoolIntersect, BoolSubtract, BoolUnite }
    public partial class BulgeVertex { }
    public partial class BulgeVertexCollection { }
    public enum CellAlignment { MiddleCenter, MiddleLeft, MiddleRight }
    public partial class CellBorder { }
    public partial class CellBorders { }
    public partial class CellContentsCollection { }
    public partial class CellRange { }
    public partial class Circle : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class ColumnsCollection { }
    public enum ContentType { BlockContent, MTextContent }
    public partial class Curve : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class DBPoint : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class DBText : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class DiametricDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class Dimension : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class DynamicBlockReferenceProperty { }
    public partial class DynamicBlockReferencePropertyCollection { }
    public enum DynamicBlockReferencePropertyUnitsType { Angular, Distance }
    public partial class Ellipse : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Entity : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class FeatureControlFrame : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public enum GradientPatternType { PreDefinedGradient }
    public partial class Hatch : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class HatchLoop { }
    public enum HatchLoopTypes { Default, External, Outermost, Polyline }
    public enum HatchObjectType { GradientObject }
    public enum HatchPatternType { CustomDefined, PreDefined, UserDefined }
    public enum HatchStyle { Normal }
    public enum Intersect { OnBothOperands }
    public partial class Leader : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public enum LeaderType { InVisibleLeader, StraightLeader }
    public partial class Line : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class LineAngularDimension2 : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class MLeader : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class MText : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public enum MeasurementValue { English, Metric }
    public partial class Ole2Frame : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class OrdinateDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class PatternDefinition { }
    public partial class Point3AngularDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class Polyline : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Polyline2d : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Polyline3d : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class RadialDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class RadialDimensionLarge : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public partial class RasterImage { }
    public partial class Ray : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Region : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class RotatedDimension : global::Autodesk.AutoCAD.DatabaseServices.Dimension { }
    public enum RowType { DataRow, HeaderRow, TitleRow }
    public partial class RowsCollection { }
    public enum SegmentType { Arc, Line }
    public partial class Solid : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class Spline : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
    public partial class Table : global::Autodesk.AutoCAD.DatabaseServices.BlockReference { }
    public enum TextHorizontalMode { TextAlign, TextCenter, TextFit, TextLeft, TextMid, TextRight }
    public enum TextVerticalMode { TextBase, TextVerticalMid }
    public partial class Viewport : global::Autodesk.AutoCAD.DatabaseServices.Entity { }
    public partial class Wipeout : global::Autodesk.AutoCAD.DatabaseServices.RasterImage { }
    public partial class Xline : global::Autodesk.AutoCAD.DatabaseServices.Curve { }
}
