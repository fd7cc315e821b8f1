// Stand-in for the AutoCAD .NET API: the declarations of the types the suite names (kind and base).
// The members live beside them, in partial parts of the same types; enums list the values the suite uses.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class AnnotationScale : global::Autodesk.AutoCAD.DatabaseServices.ObjectContext { }
    public enum AnnotativeStates { False, True }
    public partial class BlockTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class BlockTableRecord { }
    public partial class Cell : global::Autodesk.AutoCAD.DatabaseServices.CellRange { }
    public partial class Column : global::Autodesk.AutoCAD.DatabaseServices.CellRange { }
    public partial class DBDictionary : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial struct DBDictionaryEntry { }
    public partial class DBObject : global::Autodesk.AutoCAD.GraphicsInterface.Drawable { }
    public partial class DBObjectCollection : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
    public partial class Database : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class DatabaseIOEventArgs { }
    public partial class DatabaseSummaryInfo { }
    public partial class DimStyleTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class DimStyleTableRecord { }
    public partial class DrawOrderTable : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public enum DuplicateRecordCloning { Ignore }
    public enum DwgVersion { AC1032, Current }
    public enum DxfCode { ExtendedDataAsciiString, ExtendedDataBinaryChunk, ExtendedDataControlString, ExtendedDataDist, ExtendedDataHandle, ExtendedDataInteger16, ExtendedDataInteger32, ExtendedDataLayerName, ExtendedDataReal, ExtendedDataRegAppName, ExtendedDataScale, ExtendedDataWorldXCoord, Int16, Int32, SoftPointerId, Start, Text, XCoordinate }
    public partial struct Extents2d { }
    public partial struct Extents3d { }
    public enum FileOpenMode { OpenForReadAndAllShare, OpenForReadAndReadShare, OpenForReadAndWriteNoShare, OpenForReadAndWriteShare }
    public enum FindFileHint { Default, FontFile, PatternFile, TrueTypeFontFile }
    public partial struct FullSubentityPath { }
    public enum GetGripPointsFlags {  }
    public partial class GripData : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class GripDataCollection { }
    public partial class GripOverrule : global::Autodesk.AutoCAD.Runtime.Overrule { }
    public partial class Group : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial struct Handle { }
    public partial class HostApplicationServices : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class IdMapping : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial struct IdPair { }
    public partial class LayerStateManager : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public enum LayerStateMasks { Color, CurrentViewport, Frozen, LineWeight, On, Plot, Transparency }
    public partial class LayerTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class LayerTableRecord { }
    public partial class LayerViewportProperties { }
    public partial class Layout : global::Autodesk.AutoCAD.DatabaseServices.PlotSettings { }
    public partial class LayoutEventArgs { }
    public partial class LayoutManager : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class LayoutRenamedEventArgs { }
    public enum LineWeight { ByBlock, ByLayer, ByLineWeightDefault, LineWeight050 }
    public partial class LinetypeTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class LinetypeTableRecord { }
    public partial class MLeaderStyle : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public enum MoveGripPointsFlags {  }
    public partial class ObjectContext : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class ObjectContextCollection : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class ObjectContextManager : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class ObjectErasedEventArgs { }
    public partial class ObjectEventArgs { }
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public partial struct ObjectId { }
    public partial class ObjectIdCollection : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
    public partial class ObjectOverrule : global::Autodesk.AutoCAD.Runtime.Overrule { }
    public partial class OpenCloseTransaction : global::Autodesk.AutoCAD.DatabaseServices.Transaction { }
    public enum OpenMode { ForRead, ForWrite }
    public enum PlotPaperUnit { Inches }
    public enum PlotRotation { Degrees090, Degrees270 }
    public partial class PlotSettings : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class PlotSettingsValidator : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class RasterImageDef : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class RegAppTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class RegAppTableRecord { }
    public partial class ResultBuffer : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
    public partial class ResultBufferEnumerator { }
    public partial class Row : global::Autodesk.AutoCAD.DatabaseServices.CellRange { }
    public partial class SymbolTable : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class SymbolUtilityServices { }
    public partial class TableStyle : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class TextStyleTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class TextStyleTableRecord { }
    public partial class Transaction : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class TransactionManager : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial struct TypedValue { }
    public partial class UcsTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class UcsTableRecord { }
    public partial class UnderlayDefinition : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public enum UnitsValue { Centimeters, Feet, Inches, Meters, Millimeters, Undefined }
    public partial class ViewTableRecord { }
    public partial class ViewportTableRecord { }
    public partial class Xrecord : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public enum XrefStatus { Resolved, Unloaded }
}
namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    public partial class SpatialFilter { }
    public partial class SpatialFilterDefinition { }
}
