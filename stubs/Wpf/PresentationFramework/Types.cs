// A stand-in for WPF (PresentationFramework): it draws nothing. Generated from the types the suite and the AutoCAD stand-in
// name, with their kind, base type, namespace, enum values and delegate signatures as the reference assemblies have them.
#pragma warning disable 0067, 0108, 0114, 0618

namespace Microsoft.Win32
{
    public abstract partial class CommonDialog { }
    public abstract partial class FileDialog : global::Microsoft.Win32.CommonDialog { }
    public sealed partial class OpenFileDialog : global::Microsoft.Win32.FileDialog { }
    public sealed partial class SaveFileDialog : global::Microsoft.Win32.FileDialog { }
}

namespace System.Windows
{
    public partial class Application : global::System.Windows.Threading.DispatcherObject { }
    public partial struct CornerRadius { }
    public partial class DataTemplate : global::System.Windows.FrameworkTemplate { }
    public partial class DataTemplateKey : global::System.Windows.TemplateKey { }
    public partial class FrameworkContentElement : global::System.Windows.ContentElement { }
    public partial class FrameworkElement : global::System.Windows.UIElement { }
    public partial class FrameworkElementFactory { }
    public abstract partial class FrameworkTemplate : global::System.Windows.Threading.DispatcherObject { }
    public partial struct GridLength { }
    public enum GridUnitType
    {
        Auto = 0,
        Pixel = 1,
        Star = 2,
    }
    public enum HorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Stretch = 3,
    }
    public enum LineStackingStrategy
    {
        BlockLineHeight = 0,
        MaxHeight = 1,
    }
    public static partial class LogicalTreeHelper { }
    public sealed partial class MessageBox { }
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4,
    }
    public enum MessageBoxImage
    {
        None = 0,
        Hand = 16,
        Question = 32,
        Exclamation = 48,
        Asterisk = 64,
        Stop = 16,
        Error = 16,
        Warning = 48,
        Information = 64,
    }
    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7,
    }
    public sealed partial class PropertyPath { }
    public enum ResizeMode
    {
        NoResize = 0,
        CanMinimize = 1,
        CanResize = 2,
        CanResizeWithGrip = 3,
    }
    public partial class ResourceDictionary { }
    public abstract partial class ResourceKey : global::System.Windows.Markup.MarkupExtension { }
    public partial class RoutedPropertyChangedEventArgs<T> : global::System.Windows.RoutedEventArgs { }
    public delegate void RoutedPropertyChangedEventHandler<T>(object @sender, global::System.Windows.RoutedPropertyChangedEventArgs<T> @e);
    public partial class Setter : global::System.Windows.SetterBase { }
    public abstract partial class SetterBase { }
    public sealed partial class SetterBaseCollection : global::System.Collections.ObjectModel.Collection<global::System.Windows.SetterBase> { }
    public enum ShutdownMode : byte
    {
        OnLastWindowClose = 0,
        OnMainWindowClose = 1,
        OnExplicitShutdown = 2,
    }
    public partial class SizeChangedEventArgs : global::System.Windows.RoutedEventArgs { }
    public delegate void SizeChangedEventHandler(object @sender, global::System.Windows.SizeChangedEventArgs @e);
    public partial class Style : global::System.Windows.Threading.DispatcherObject { }
    public static partial class SystemFonts { }
    public static partial class SystemParameters { }
    public partial class TemplateBindingExtension : global::System.Windows.Markup.MarkupExtension { }
    public abstract partial class TemplateKey : global::System.Windows.ResourceKey { }
    public partial struct Thickness { }
    public partial class Trigger : global::System.Windows.TriggerBase { }
    public abstract partial class TriggerBase : global::System.Windows.DependencyObject { }
    public sealed partial class TriggerCollection : global::System.Collections.ObjectModel.Collection<global::System.Windows.TriggerBase> { }
    public enum VerticalAlignment
    {
        Top = 0,
        Center = 1,
        Bottom = 2,
        Stretch = 3,
    }
    public partial class Window : global::System.Windows.Controls.ContentControl { }
    public sealed partial class WindowCollection { }
    public enum WindowStartupLocation
    {
        Manual = 0,
        CenterScreen = 1,
        CenterOwner = 2,
    }
    public enum WindowState
    {
        Normal = 0,
        Minimized = 1,
        Maximized = 2,
    }
    public enum WindowStyle
    {
        None = 0,
        SingleBorderWindow = 1,
        ThreeDBorderWindow = 2,
        ToolWindow = 3,
    }
}

namespace System.Windows.Controls
{
    public partial class Border : global::System.Windows.Controls.Decorator { }
    public partial class Button : global::System.Windows.Controls.Primitives.ButtonBase { }
    public partial class Canvas : global::System.Windows.Controls.Panel { }
    public enum CharacterCasing
    {
        Normal = 0,
        Lower = 1,
        Upper = 2,
    }
    public partial class CheckBox : global::System.Windows.Controls.Primitives.ToggleButton { }
    public partial class ColumnDefinition : global::System.Windows.Controls.DefinitionBase { }
    public sealed partial class ColumnDefinitionCollection { }
    public partial class ComboBox : global::System.Windows.Controls.Primitives.Selector { }
    public partial class ComboBoxItem : global::System.Windows.Controls.ListBoxItem { }
    public partial class ContentControl : global::System.Windows.Controls.Control { }
    public partial class ContentPresenter : global::System.Windows.FrameworkElement { }
    public partial class ContextMenu : global::System.Windows.Controls.Primitives.MenuBase { }
    public sealed partial class ContextMenuEventArgs : global::System.Windows.RoutedEventArgs { }
    public delegate void ContextMenuEventHandler(object @sender, global::System.Windows.Controls.ContextMenuEventArgs @e);
    public partial class Control : global::System.Windows.FrameworkElement { }
    public partial class ControlTemplate : global::System.Windows.FrameworkTemplate { }
    public partial class DataGrid : global::System.Windows.Controls.Primitives.MultiSelector { }
    public abstract partial class DataGridBoundColumn : global::System.Windows.Controls.DataGridColumn { }
    public abstract partial class DataGridColumn : global::System.Windows.DependencyObject { }
    public enum DataGridGridLinesVisibility
    {
        All = 0,
        Horizontal = 1,
        None = 2,
        Vertical = 3,
    }
    [System.Flags]
    public enum DataGridHeadersVisibility
    {
        All = 3,
        Column = 1,
        Row = 2,
        None = 0,
    }
    public partial struct DataGridLength { }
    public partial class DataGridRow : global::System.Windows.Controls.Control { }
    public enum DataGridSelectionMode
    {
        Single = 0,
        Extended = 1,
    }
    public enum DataGridSelectionUnit
    {
        Cell = 0,
        FullRow = 1,
        CellOrRowHeader = 2,
    }
    public partial class DataGridTemplateColumn : global::System.Windows.Controls.DataGridColumn { }
    public partial class DataGridTextColumn : global::System.Windows.Controls.DataGridBoundColumn { }
    public partial class DataTemplateSelector { }
    public partial class DatePicker : global::System.Windows.Controls.Control { }
    public enum DatePickerFormat
    {
        Long = 0,
        Short = 1,
    }
    public partial class Decorator : global::System.Windows.FrameworkElement { }
    public abstract partial class DefinitionBase : global::System.Windows.FrameworkContentElement { }
    public enum Dock
    {
        Left = 0,
        Top = 1,
        Right = 2,
        Bottom = 3,
    }
    public partial class DockPanel : global::System.Windows.Controls.Panel { }
    public partial class Expander : global::System.Windows.Controls.HeaderedContentControl { }
    public partial class Grid : global::System.Windows.Controls.Panel { }
    public partial class GroupBox : global::System.Windows.Controls.HeaderedContentControl { }
    public partial class HeaderedContentControl : global::System.Windows.Controls.ContentControl { }
    public partial class HeaderedItemsControl : global::System.Windows.Controls.ItemsControl { }
    public partial class Image : global::System.Windows.FrameworkElement { }
    public sealed partial class ItemCollection : global::System.Windows.Data.CollectionView { }
    public sealed partial class ItemContainerGenerator { }
    public partial class ItemsControl : global::System.Windows.Controls.Control { }
    public partial class ItemsPanelTemplate : global::System.Windows.FrameworkTemplate { }
    public partial class Label : global::System.Windows.Controls.ContentControl { }
    public partial class ListBox : global::System.Windows.Controls.Primitives.Selector { }
    public partial class ListBoxItem : global::System.Windows.Controls.ContentControl { }
    public partial class MenuItem : global::System.Windows.Controls.HeaderedItemsControl { }
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }
    public abstract partial class Panel : global::System.Windows.FrameworkElement { }
    public enum PanningMode
    {
        None = 0,
        HorizontalOnly = 1,
        VerticalOnly = 2,
        Both = 3,
        HorizontalFirst = 4,
        VerticalFirst = 5,
    }
    public sealed partial class PasswordBox : global::System.Windows.Controls.Control { }
    public partial class RadioButton : global::System.Windows.Controls.Primitives.ToggleButton { }
    public partial class RowDefinition : global::System.Windows.Controls.DefinitionBase { }
    public sealed partial class RowDefinitionCollection { }
    public enum ScrollBarVisibility
    {
        Disabled = 0,
        Auto = 1,
        Hidden = 2,
        Visible = 3,
    }
    public partial class ScrollChangedEventArgs : global::System.Windows.RoutedEventArgs { }
    public delegate void ScrollChangedEventHandler(object @sender, global::System.Windows.Controls.ScrollChangedEventArgs @e);
    public enum ScrollUnit
    {
        Pixel = 0,
        Item = 1,
    }
    public partial class ScrollViewer : global::System.Windows.Controls.ContentControl { }
    public partial class SelectionChangedEventArgs : global::System.Windows.RoutedEventArgs { }
    public delegate void SelectionChangedEventHandler(object @sender, global::System.Windows.Controls.SelectionChangedEventArgs @e);
    public enum SelectionMode
    {
        Single = 0,
        Multiple = 1,
        Extended = 2,
    }
    public partial class Separator : global::System.Windows.Controls.Control { }
    public partial class Slider : global::System.Windows.Controls.Primitives.RangeBase { }
    public partial class StackPanel : global::System.Windows.Controls.Panel { }
    public enum StretchDirection
    {
        UpOnly = 0,
        DownOnly = 1,
        Both = 2,
    }
    public partial class TabControl : global::System.Windows.Controls.Primitives.Selector { }
    public partial class TabItem : global::System.Windows.Controls.HeaderedContentControl { }
    public partial class TextBlock : global::System.Windows.FrameworkElement { }
    public partial class TextBox : global::System.Windows.Controls.Primitives.TextBoxBase { }
    public partial class TextChangedEventArgs : global::System.Windows.RoutedEventArgs { }
    public delegate void TextChangedEventHandler(object @sender, global::System.Windows.Controls.TextChangedEventArgs @e);
    public partial class ToolTip : global::System.Windows.Controls.ContentControl { }
    public static partial class ToolTipService { }
    public partial class UIElementCollection { }
    public partial class UserControl : global::System.Windows.Controls.ContentControl { }
    public partial class Viewbox : global::System.Windows.Controls.Decorator { }
    public enum VirtualizationMode
    {
        Standard = 0,
        Recycling = 1,
    }
    public abstract partial class VirtualizingPanel : global::System.Windows.Controls.Panel { }
    public partial class VirtualizingStackPanel : global::System.Windows.Controls.VirtualizingPanel { }
    public partial class WrapPanel : global::System.Windows.Controls.Panel { }
}

namespace System.Windows.Controls.Primitives
{
    public abstract partial class ButtonBase : global::System.Windows.Controls.ContentControl { }
    public partial class DataGridColumnHeader : global::System.Windows.Controls.Primitives.ButtonBase { }
    public static partial class LayoutInformation { }
    public abstract partial class MenuBase : global::System.Windows.Controls.ItemsControl { }
    public abstract partial class MultiSelector : global::System.Windows.Controls.Primitives.Selector { }
    public enum PlacementMode
    {
        Absolute = 0,
        Relative = 1,
        Bottom = 2,
        Center = 3,
        Right = 4,
        AbsolutePoint = 5,
        RelativePoint = 6,
        Mouse = 7,
        MousePoint = 8,
        Left = 9,
        Top = 10,
        Custom = 11,
    }
    public partial class Popup : global::System.Windows.FrameworkElement { }
    public enum PopupAnimation
    {
        None = 0,
        Fade = 1,
        Slide = 2,
        Scroll = 3,
    }
    public abstract partial class RangeBase : global::System.Windows.Controls.Control { }
    public partial class RepeatButton : global::System.Windows.Controls.Primitives.ButtonBase { }
    public abstract partial class Selector : global::System.Windows.Controls.ItemsControl { }
    public abstract partial class TextBoxBase : global::System.Windows.Controls.Control { }
    public partial class ToggleButton : global::System.Windows.Controls.Primitives.ButtonBase { }
    public partial class UniformGrid : global::System.Windows.Controls.Panel { }
}

namespace System.Windows.Data
{
    public partial class Binding : global::System.Windows.Data.BindingBase { }
    public abstract partial class BindingBase : global::System.Windows.Markup.MarkupExtension { }
    public abstract partial class BindingExpressionBase : global::System.Windows.Expression { }
    public partial class CollectionView : global::System.Windows.Threading.DispatcherObject { }
    public partial interface IValueConverter
    {
        object Convert(object @value, global::System.Type @targetType, object @parameter, global::System.Globalization.CultureInfo @culture);
        object ConvertBack(object @value, global::System.Type @targetType, object @parameter, global::System.Globalization.CultureInfo @culture);
    }
    public partial class RelativeSource : global::System.Windows.Markup.MarkupExtension { }
    public enum RelativeSourceMode
    {
        PreviousData = 0,
        TemplatedParent = 1,
        Self = 2,
        FindAncestor = 3,
    }
}

namespace System.Windows.Documents
{
    public abstract partial class Adorner : global::System.Windows.FrameworkElement { }
    public partial class AdornerLayer : global::System.Windows.FrameworkElement { }
    public partial class Bold : global::System.Windows.Documents.Span { }
    public partial class Hyperlink : global::System.Windows.Documents.Span { }
    public abstract partial class Inline : global::System.Windows.Documents.TextElement { }
    public partial class InlineCollection : global::System.Windows.Documents.TextElementCollection<global::System.Windows.Documents.Inline> { }
    public partial class InlineUIContainer : global::System.Windows.Documents.Inline { }
    public partial class LineBreak : global::System.Windows.Documents.Inline { }
    public partial class Run : global::System.Windows.Documents.Inline { }
    public partial class Span : global::System.Windows.Documents.Inline { }
    public abstract partial class TextElement : global::System.Windows.FrameworkContentElement { }
    public partial class TextElementCollection<TextElementType> { }
    public partial class TextPointer : global::System.Windows.Documents.ContentPosition { }
    public partial class TextRange { }
    public sealed partial class Typography { }
}

namespace System.Windows.Interop
{
    public sealed partial class WindowInteropHelper { }
}

namespace System.Windows.Markup
{
    public partial interface IStyleConnector
    {
        void Connect(int @connectionId, object @target);
    }
}

namespace System.Windows.Shapes
{
    public sealed partial class Ellipse : global::System.Windows.Shapes.Shape { }
    public sealed partial class Line : global::System.Windows.Shapes.Shape { }
    public sealed partial class Path : global::System.Windows.Shapes.Shape { }
    public sealed partial class Polygon : global::System.Windows.Shapes.Shape { }
    public sealed partial class Polyline : global::System.Windows.Shapes.Shape { }
    public sealed partial class Rectangle : global::System.Windows.Shapes.Shape { }
    public abstract partial class Shape : global::System.Windows.FrameworkElement { }
}
