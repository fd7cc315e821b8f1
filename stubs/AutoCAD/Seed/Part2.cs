// Stand-in for the AutoCAD .NET API: the declarations of the types the suite names (kind and base).
// The members live beside them, in partial parts of the same types; enums list the values the suite uses.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class AnnotationScale : global::Autodesk.AutoCAD.DatabaseServices.ObjectContext { }
    public enum AnnotativeStates { False, True }
    public partial class BlockTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class BlockTableRecord : global::Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord { }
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
    public partial class DimStyleTableRecord : global::Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord { }
    public partial class DrawOrderTable : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public enum DuplicateRecordCloning { Ignore = 1 }
    /// <summary>
    /// Here Current is a value of its own, one past AC1032. In AutoCAD, Current has the same value
    /// as the newest drawing format.
    /// </summary>
    public enum DwgVersion { AC1032, Current }
    public enum DxfCode { Start = 0, Text = 1, XCoordinate = 10, Int16 = 70, Int32 = 90, SoftPointerId = 330, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002, ExtendedDataLayerName = 1003, ExtendedDataBinaryChunk = 1004, ExtendedDataHandle = 1005, ExtendedDataXCoordinate = 1010, ExtendedDataWorldXCoord = 1011, ExtendedDataReal = 1040, ExtendedDataDist = 1041, ExtendedDataScale = 1042, ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071 }
    public partial struct Extents2d { }
    public partial struct Extents3d { }
    public enum FileOpenMode { OpenForReadAndAllShare, OpenForReadAndReadShare, OpenForReadAndWriteNoShare, OpenForReadAndWriteShare }
    public enum FindFileHint { Default, FontFile, PatternFile, TrueTypeFontFile }
    public partial struct FullSubentityPath { }
    /// <summary>
    /// This enum has no members, so only the default 0 exists. AutoCAD's enum defines named grip
    /// flags.
    /// </summary>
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
    [System.Flags] public enum LayerStateMasks { None = 0, On = 1, Frozen = 2, Locked = 4, Plot = 8, NewViewport = 16, Color = 32, LineType = 64, LineWeight = 128, PlotStyle = 256, CurrentViewport = 512, Transparency = 1024 }
    public partial class LayerTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class LayerTableRecord : global::Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord { }
    public partial class LayerViewportProperties { }
    public partial class Layout : global::Autodesk.AutoCAD.DatabaseServices.PlotSettings { }
    public partial class LayoutEventArgs { }
    public partial class LayoutManager : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class LayoutRenamedEventArgs { }
    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight025 = 25, LineWeight050 = 50 }
    public partial class LinetypeTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class LinetypeTableRecord : global::Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord { }
    public partial class MLeaderStyle : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    /// <summary>
    /// This enum has no members, so only the default 0 exists. AutoCAD's enum defines named flags
    /// for the grip move.
    /// </summary>
    public enum MoveGripPointsFlags {  }
    public partial class ObjectContext : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class ObjectContextCollection : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class ObjectContextManager : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class ObjectErasedEventArgs { }
    public partial class ObjectEventArgs { }
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);
    public delegate void LayoutEventHandler(object sender, LayoutEventArgs e);
    public delegate void LayoutRenamedEventHandler(object sender, LayoutRenamedEventArgs e);
    public partial struct ObjectId { }
    public partial class ObjectIdCollection : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
    public partial class ObjectOverrule : global::Autodesk.AutoCAD.Runtime.Overrule { }
    public partial class OpenCloseTransaction : global::Autodesk.AutoCAD.DatabaseServices.Transaction { }
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public partial class PlotSettings : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class PlotSettingsValidator : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class RasterImageDef : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class RegAppTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class RegAppTableRecord : global::Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord { }
    public partial class ResultBuffer : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
    public partial class ResultBufferEnumerator { }
    public partial class Row : global::Autodesk.AutoCAD.DatabaseServices.CellRange { }
    public partial class SymbolTable : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class SymbolTableRecord : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class AbstractViewTableRecord : global::Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord { }
    public partial class SymbolUtilityServices { }
    public partial class TableStyle : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class TextStyleTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class TextStyleTableRecord : global::Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord { }
    public partial class Transaction : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class TransactionManager : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial struct TypedValue { }
    public partial class UcsTable : global::Autodesk.AutoCAD.DatabaseServices.SymbolTable { }
    public partial class UcsTableRecord : global::Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord { }
    public partial class UnderlayDefinition : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }
    public partial class ViewTableRecord : global::Autodesk.AutoCAD.DatabaseServices.AbstractViewTableRecord { }
    public partial class ViewportTableRecord : global::Autodesk.AutoCAD.DatabaseServices.AbstractViewTableRecord { }
    public partial class Xrecord : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public enum XrefStatus { NotAnXref = 0, Resolved, Unloaded, Unreferenced, FileNotFound, Unresolved }
}
namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    public partial class SpatialFilter : global::Autodesk.AutoCAD.DatabaseServices.DBObject { }
    public partial class SpatialFilterDefinition { }
}
