// Stand-in for the AutoCAD .NET API: the declarations of the types the suite names (kind and base).
// The members live beside them, in partial parts of the same types; enums list the values the suite uses.
namespace Autodesk.AutoCAD.Colors
{
    public partial class Color { }
    public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, ByPen = 0xC4, Foreground = 0xC5, None = 0xC8 }
    public partial struct EntityColor { }
    public partial class GradientColor { }
    public partial struct Transparency { }
    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2 }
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
    /// <summary>
    /// Here FillAlways is 0 and FillNever is 1. AutoCAD numbers these from 1, so only the names
    /// carry over, not the integer values.
    /// </summary>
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
    [System.Flags]
    public enum CommandFlags
    {
        Modal = 0, Transparent = 0x1, UsePickSet = 0x2, Redraw = 0x4, NoPerspective = 0x8, NoMultiple = 0x10,
        NoTileMode = 0x20, NoPaperSpace = 0x40, NoOem = 0x100, Undefined = 0x200, InProgress = 0x400, Defun = 0x800,
        NoInternalLock = 0x1000, DocReadLock = 0x80000, DocExclusiveLock = 0x100000, Session = 0x200000,
        Interruptible = 0x400000, NoHistory = 0x800000, NoUndoMarker = 0x1000000, NoBlockEditor = 0x2000000
    }
    public partial class CommandMethodAttribute : System.Attribute { }
    public partial class DisposableWrapper { }
    public enum ErrorStatus
    {
        OK = 0, NotImplementedYet, NotApplicable, InvalidInput, AmbiguousInput, AmbiguousOutput, OutOfMemory, BufferTooSmall,
        InvalidOpenState, EntityInInactiveLayout, HandleExists, NullHandle, BrokenHandle, UnknownHandle, HandleInUse,
        NullObjectPointer, NullObjectId, NullBlockName, ContainerNotEmpty, NullEntityPointer, IllegalEntityType,
        KeyNotFound, DuplicateKey, InvalidIndex, DuplicateIndex, AlreadyInDb, OutOfDisk, DeletedEntry, NegativeValueNotAllowed,
        InvalidExtents, InvalidAdsName, InvalidSymbolTableName, InvalidKey, WrongObjectType, WrongDatabase, ObjectToBeDeleted,
        InvalidDwgVersion, AnonymousEntry, IllegalReplacement, EndOfObject, EndOfFile, IsReading, IsWriting, NotOpenForRead,
        NotOpenForWrite, NotThatKindOfClass, InvalidBlockName, MissingDxfField, DuplicateDxfField, InvalidGroupCode,
        InvalidResBuf, BadDxfSequence, FilerError, VertexAfterFace, InvalidFaceVertexIndex, InvalidMeshVertexIndex,
        OtherObjectsBusy, MustFirstAddBlockToDb, CannotNestBlockDefs, DwgRecoveredOK, DwgNotRecoverable, DxfPartiallyRead,
        DxfReadAborted, DxbPartiallyRead, DwgCRCDoesNotMatch, DwgSentinelDoesNotMatch, DwgObjectImproperlyRead,
        NoInputFiler, DwgNeedsAFullSave, DxbReadAborted, FileLockedByACAD, FileAccessErr, FileSystemErr, FileInternalErr,
        FileTooManyOpen, FileNotFound, DwkLockFileFound, WasErased, PermanentlyErased, WasOpenForRead, WasOpenForWrite,
        WasOpenForUndo, WasNotifying, WasOpenForNotify, OnLockedLayer, MustOpenThruOwner, SubentitiesStillOpen,
        AtMaxReaders, IsWriteProtected, IsXRefObject, NotAnEntity, HadMultipleReaders, DuplicateRecordName, XRefDependent,
        SelfReference, MissingSymbolTable, MissingSymbolTableRec, WasNotOpenForWrite, CloseWasNotifying, CloseModifyAborted,
        ClosePartialFailure, CloseFailObjectDamaged, CannotBeErasedByCaller, CannotBeResurrected, WasNotErased,
        InsertAfter, FixedAllErrors, LeftErrorsUnfixed, UnrecoverableErrors, NoDatabase, XdataSizeExceeded, RegappIdNotFound,
        RepeatEntity, RecordNotInTable, IteratorDone, NullIterator, NotInBlock, OwnerNotInDatabase, OwnerNotOpenForRead,
        OwnerNotOpenForWrite, ExplodeBeforeTransform, CannotScaleNonUniformly, NotInDatabase, NotCurrentDatabase,
        IsAnEntity, CannotChangeActiveViewport, NotInPaperspace, CommandWasInProgress, GeneralModelingFailure,
        OutOfRange, NonCoplanarGeometry, DegenerateGeometry, InvalidAxis, PointNotOnEntity, SingularPoint, InvalidOffset,
        NonPlanarEntity, CannotExplodeEntity, StringTooLong, InvalidSymTableFlag, UndefinedLineType, InvalidTextStyle,
        TooFewLineTypeElements, TooManyLineTypeElements, ExcessiveItemCount, IgnoredLinetypeRedef, BadUCS, BadPaperspaceView,
        SomeInputDataLeftUnread, NoInternalSpace, InvalidDimStyle, InvalidLayer, UserBreak = 180, UserInputError, InvalidContext,
        LockViolation, LockConflict, NoDocument, InvalidPlotArea, NotInitializedYet, InvalidObjectId, Failed
    }
    public partial class Exception { }
    public partial interface IExtensionApplication { }
    public partial class Overrule : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class ProgressMeter : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
    public partial class RXClass : global::Autodesk.AutoCAD.Runtime.RXObject { }
    public partial class RXObject : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
}
