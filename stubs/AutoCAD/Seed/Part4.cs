// Stand-in for the AutoCAD .NET API: the declarations of the types the suite names (kind and base).
// The members live beside them, in partial parts of the same types; enums list the values the suite uses.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class Application { }
    public partial class CommandEventArgs { }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public partial class Document : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
    public partial class DocumentBeginCloseEventArgs { }
    public partial class DocumentCollection : global::Autodesk.AutoCAD.Runtime.DisposableWrapper { }
    public partial class DocumentCollectionEventArgs { }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public partial class DocumentCollectionExtension { }
    public partial class DocumentDestroyedEventArgs { }
    public partial class DocumentExtension { }
    public partial class DocumentLock { }
    public enum DocumentLockMode { NotLocked, Read, Write }
    public partial class DocumentLockModeChangedEventArgs { }
    public partial class DocumentWindow { }
    public partial class PreTranslateMessageEventArgs { }
    public delegate void PreTranslateMessageEventHandler(object sender, PreTranslateMessageEventArgs e);
    public partial class SystemVariableChangedEventArgs { }
}
namespace Autodesk.AutoCAD.EditorInput
{
    public partial class DrawJig { }
    public partial class Editor { }
    public partial class EntityJig { }
    public partial class InputPointContext { }
    public partial class JigPromptPointOptions { }
    public partial class JigPrompts { }
    public partial class KeywordCollection { }
    public partial class PointMonitorEventArgs { }
    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);
    public partial class PromptAngleOptions { }
    public partial class PromptCornerOptions { }
    public partial class PromptDistanceOptions { }
    public partial class PromptDoubleOptions { }
    public partial class PromptDoubleResult : global::Autodesk.AutoCAD.EditorInput.PromptResult { }
    public partial class PromptEntityOptions { }
    public partial class PromptEntityResult : global::Autodesk.AutoCAD.EditorInput.PromptResult { }
    public partial class PromptFileNameResult : global::Autodesk.AutoCAD.EditorInput.PromptResult { }
    public partial class PromptIntegerOptions { }
    public partial class PromptIntegerResult : global::Autodesk.AutoCAD.EditorInput.PromptResult { }
    public partial class PromptKeywordOptions { }
    public partial class PromptNestedEntityOptions { }
    public partial class PromptNestedEntityResult : global::Autodesk.AutoCAD.EditorInput.PromptEntityResult { }
    public partial class PromptOpenFileOptions { }
    public partial class PromptPointOptions : global::Autodesk.AutoCAD.EditorInput.PromptCornerOptions { }
    public partial class PromptPointResult : global::Autodesk.AutoCAD.EditorInput.PromptResult { }
    public partial class PromptResult { }
    public partial class PromptSelectionOptions { }
    public partial class PromptSelectionResult { }
    /// <summary>
    /// These take 0 to 4 in declaration order, so default(PromptStatus) is Cancel. In AutoCAD the
    /// members carry the host's result codes (OK 5100, None 5000, Cancel -5002, Error -5001,
    /// Keyword -5005), so any code that casts or compares the integers gets other numbers.
    /// </summary>
    public enum PromptStatus { Cancel, Error, Keyword, None, OK }
    public partial class PromptStringOptions { }
    /// <summary>
    /// Here Cancel is 0 and OK is 2, so default(SamplerStatus) is Cancel. In AutoCAD, OK is 0,
    /// NoChange is 1 and Cancel is 2.
    /// </summary>
    public enum SamplerStatus { Cancel, NoChange, OK }
    public partial class SelectedObject { }
    public partial class SelectionFilter { }
    public partial class SelectionSet { }
    [System.Flags] public enum UserInputControls { GovernedByOrthoMode = 0x1, NullResponseAccepted = 0x2, Accept3dCoordinates = 0x4 }
}
namespace Autodesk.AutoCAD.Publishing
{
    public delegate void AboutToBeginBackgroundPublishingEventHandler(object sender, AboutToBeginBackgroundPublishingEventArgs e);
    public partial class AboutToBeginBackgroundPublishingEventArgs : System.EventArgs { }
    public delegate void AboutToBeginPublishingEventHandler(object sender, AboutToBeginPublishingEventArgs e);
    public partial class AboutToBeginPublishingEventArgs : System.EventArgs { }
    public delegate void CancelledOrFailedPublishingEventHandler(object sender, CancelledOrFailedPublishingEventArgs e);
    public partial class CancelledOrFailedPublishingEventArgs : System.EventArgs { }
    public delegate void EndPublishEventHandler(object sender, EndPublishEventArgs e);
    public partial class EndPublishEventArgs : System.EventArgs { }
    public partial class Publisher { }
}
namespace Autodesk.AutoCAD.Windows
{
    public partial class ContextMenuExtension { }
    public partial class DropTarget { }
    public partial class MenuItem { }
    public partial class MenuItemCollection { }
    public partial class Pane { }
    public partial class PaneCollection { }
    public partial class StatusBar { }
    public partial class StatusBarMouseDownEventArgs { }
    public partial class Window { }
}
namespace Autodesk.Windows
{
    public partial class ComponentManager { }
    public partial class RibbonButton : global::Autodesk.Windows.RibbonCommandItem { }
    public partial class RibbonCombo : global::Autodesk.Windows.RibbonList { }
    public partial class RibbonCommandItem : global::Autodesk.Windows.RibbonItem { }
    public partial class RibbonControl { }
    public partial class RibbonItem { }
    public partial class RibbonItemCollection { }
    public enum RibbonItemResizeStyles { NoResize }
    public enum RibbonItemSize { Large, Standard }
    public partial class RibbonLabel : global::Autodesk.Windows.RibbonItem { }
    public partial class RibbonList : global::Autodesk.Windows.RibbonItem { }
    public partial class RibbonListButton : global::Autodesk.Windows.RibbonButton { }
    public partial class RibbonPanel { }
    public partial class RibbonPanelBreak : global::Autodesk.Windows.RibbonItem { }
    public partial class RibbonPanelCollection { }
    public partial class RibbonPanelSource { }
    public partial class RibbonPropertyChangedEventArgs { }
    [System.Flags] public enum RibbonResizeStyles { NoResize = 0x1, NoImageTextSwapForVertical = 0x2, NoFadeOverride = 0x4 }
    public partial class RibbonRowBreak : global::Autodesk.Windows.RibbonItem { }
    public partial class RibbonRowPanel : global::Autodesk.Windows.RibbonItem { }
    public enum RibbonRowPanelResizeStyle { NoResize }
    public partial class RibbonSplitButton : global::Autodesk.Windows.RibbonListButton { }
    public enum RibbonSplitButtonListStyle { List }
    public partial class RibbonTab { }
    public partial class RibbonTabCollection { }
    public partial class RibbonTextBox : global::Autodesk.Windows.RibbonItem { }
    public partial class RibbonToggleButton : global::Autodesk.Windows.RibbonButton { }
}
