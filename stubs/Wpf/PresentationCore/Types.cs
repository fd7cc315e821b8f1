// A stand-in for WPF (PresentationCore): it draws nothing. Generated from the types the suite and the AutoCAD stand-in
// name, with their kind, base type, namespace, enum values and delegate signatures as the reference assemblies have them.
#pragma warning disable 0067, 0108, 0114, 0618

namespace System.Windows.Automation
{
    public static partial class AutomationProperties { }
}

namespace System.Windows
{
    public enum BaselineAlignment
    {
        Top = 0,
        Center = 1,
        Bottom = 2,
        Baseline = 3,
        TextTop = 4,
        TextBottom = 5,
        Subscript = 6,
        Superscript = 7,
    }
    public static partial class Clipboard { }
    public partial class ContentElement : global::System.Windows.DependencyObject { }
    public static partial class DataFormats { }
    public sealed partial class DataObject { }
    public abstract partial class DataObjectEventArgs : global::System.Windows.RoutedEventArgs { }
    public sealed partial class DataObjectPastingEventArgs : global::System.Windows.DataObjectEventArgs { }
    public delegate void DataObjectPastingEventHandler(object @sender, global::System.Windows.DataObjectPastingEventArgs @e);
    public partial struct DpiScale { }
    public static partial class DragDrop { }
    [System.Flags]
    public enum DragDropEffects
    {
        None = 0,
        Copy = 1,
        Move = 2,
        Link = 4,
        Scroll = unchecked((int)-2147483648),
        All = unchecked((int)-2147483645),
    }
    public sealed partial class DragEventArgs : global::System.Windows.RoutedEventArgs { }
    public delegate void DragEventHandler(object @sender, global::System.Windows.DragEventArgs @e);
    public static partial class EventManager { }
    public enum FlowDirection
    {
        LeftToRight = 0,
        RightToLeft = 1,
    }
    public enum FontNumeralAlignment
    {
        Normal = 0,
        Proportional = 1,
        Tabular = 2,
    }
    public partial struct FontStretch { }
    public static partial class FontStretches { }
    public partial struct FontStyle { }
    public static partial class FontStyles { }
    public partial struct FontWeight { }
    public static partial class FontWeights { }
    public partial interface IDataObject { }
    public partial interface IInputElement { }
    public abstract partial class PresentationSource : global::System.Windows.Threading.DispatcherObject { }
    public sealed partial class RoutedEvent { }
    public partial class RoutedEventArgs : global::System.EventArgs { }
    public delegate void RoutedEventHandler(object @sender, global::System.Windows.RoutedEventArgs @e);
    public enum RoutingStrategy
    {
        Tunnel = 0,
        Bubble = 1,
        Direct = 2,
    }
    public enum SizeToContent
    {
        Manual = 0,
        Width = 1,
        Height = 2,
        WidthAndHeight = 3,
    }
    public enum TextAlignment
    {
        Left = 0,
        Right = 1,
        Center = 2,
        Justify = 3,
    }
    public sealed partial class TextDecorationCollection : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new TextDecorationCollection();
    }
    public static partial class TextDecorations { }
    public enum TextTrimming
    {
        None = 0,
        CharacterEllipsis = 1,
        WordEllipsis = 2,
    }
    public enum TextWrapping
    {
        WrapWithOverflow = 0,
        NoWrap = 1,
        Wrap = 2,
    }
    public partial class UIElement : global::System.Windows.Media.Visual { }
    public enum Visibility : byte
    {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2,
    }
}

namespace System.Windows.Documents
{
    public abstract partial class ContentPosition { }
}

namespace System.Windows.Input
{
    public sealed partial class Cursor { }
    public static partial class Cursors { }
    public abstract partial class InputDevice : global::System.Windows.Threading.DispatcherObject { }
    public partial class InputEventArgs : global::System.Windows.RoutedEventArgs { }
    public partial class InputMethod : global::System.Windows.Threading.DispatcherObject { }
    public static partial class Keyboard { }
    public partial class KeyboardEventArgs : global::System.Windows.Input.InputEventArgs { }
    public partial class KeyboardFocusChangedEventArgs : global::System.Windows.Input.KeyboardEventArgs { }
    public delegate void KeyboardFocusChangedEventHandler(object @sender, global::System.Windows.Input.KeyboardFocusChangedEventArgs @e);
    public partial class KeyEventArgs : global::System.Windows.Input.KeyboardEventArgs { }
    public delegate void KeyEventHandler(object @sender, global::System.Windows.Input.KeyEventArgs @e);
    public static partial class Mouse { }
    public enum MouseButton
    {
        Left = 0,
        Middle = 1,
        Right = 2,
        XButton1 = 3,
        XButton2 = 4,
    }
    public partial class MouseButtonEventArgs : global::System.Windows.Input.MouseEventArgs { }
    public delegate void MouseButtonEventHandler(object @sender, global::System.Windows.Input.MouseButtonEventArgs @e);
    public enum MouseButtonState
    {
        Released = 0,
        Pressed = 1,
    }
    public abstract partial class MouseDevice : global::System.Windows.Input.InputDevice { }
    public partial class MouseEventArgs : global::System.Windows.Input.InputEventArgs { }
    public delegate void MouseEventHandler(object @sender, global::System.Windows.Input.MouseEventArgs @e);
    public partial class MouseWheelEventArgs : global::System.Windows.Input.MouseEventArgs { }
    public delegate void MouseWheelEventHandler(object @sender, global::System.Windows.Input.MouseWheelEventArgs @e);
    public partial class TextCompositionEventArgs : global::System.Windows.Input.InputEventArgs { }
    public delegate void TextCompositionEventHandler(object @sender, global::System.Windows.Input.TextCompositionEventArgs @e);
}

namespace System.Windows.Interop
{
    public partial class HwndSource : global::System.Windows.PresentationSource { }
    public delegate System.IntPtr HwndSourceHook(System.IntPtr @hwnd, int @msg, System.IntPtr @wParam, System.IntPtr @lParam, ref bool @handled);
    public partial struct HwndSourceParameters { }
    public partial class HwndTarget : global::System.Windows.Media.CompositionTarget { }
}

namespace System.Windows.Markup
{
    public partial class XmlLanguage { }
}

namespace System.Windows.Media.Animation
{
    public abstract partial class Animatable : global::System.Windows.Freezable { }
}

namespace System.Windows.Media
{
    public sealed partial class ArcSegment : global::System.Windows.Media.PathSegment
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new ArcSegment();
    }
    public enum BitmapScalingMode
    {
        Unspecified = 0,
        LowQuality = 1,
        HighQuality = 2,
        Linear = 1,
        Fant = 2,
        NearestNeighbor = 3,
    }
    public abstract partial class Brush : global::System.Windows.Media.Animation.Animatable { }
    public sealed partial class BrushConverter : global::System.ComponentModel.TypeConverter { }
    public sealed partial class Brushes { }
    public enum BrushMappingMode
    {
        Absolute = 0,
        RelativeToBoundingBox = 1,
    }
    public partial struct Color { }
    public sealed partial class ColorConverter : global::System.ComponentModel.TypeConverter { }
    public sealed partial class Colors { }
    public sealed partial class CombinedGeometry : global::System.Windows.Media.Geometry
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new CombinedGeometry();
    }
    public abstract partial class CompositionTarget : global::System.Windows.Threading.DispatcherObject { }
    public partial class ContainerVisual : global::System.Windows.Media.Visual { }
    public sealed partial class DashStyle : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new DashStyle();
    }
    public sealed partial class DoubleCollection : global::System.Windows.Freezable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new DoubleCollection();
    }
    public abstract partial class Drawing : global::System.Windows.Media.Animation.Animatable { }
    public sealed partial class DrawingBrush : global::System.Windows.Media.TileBrush
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new DrawingBrush();
    }
    public sealed partial class DrawingCollection : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new DrawingCollection();
    }
    public abstract partial class DrawingContext : global::System.Windows.Threading.DispatcherObject { }
    public sealed partial class DrawingGroup : global::System.Windows.Media.Drawing
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new DrawingGroup();
    }
    public partial class DrawingVisual : global::System.Windows.Media.ContainerVisual { }
    public sealed partial class EllipseGeometry : global::System.Windows.Media.Geometry
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new EllipseGeometry();
    }
    public enum FillRule
    {
        EvenOdd = 0,
        Nonzero = 1,
    }
    public partial class FontFamily { }
    public static partial class Fonts { }
    public partial class FormattedText { }
    public abstract partial class GeneralTransform : global::System.Windows.Media.Animation.Animatable { }
    public abstract partial class Geometry : global::System.Windows.Media.Animation.Animatable { }
    public sealed partial class GeometryCollection : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new GeometryCollection();
    }
    public enum GeometryCombineMode
    {
        Union = 0,
        Intersect = 1,
        Xor = 2,
        Exclude = 3,
    }
    public sealed partial class GeometryDrawing : global::System.Windows.Media.Drawing
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new GeometryDrawing();
    }
    public sealed partial class GeometryGroup : global::System.Windows.Media.Geometry
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new GeometryGroup();
    }
    public abstract partial class GradientBrush : global::System.Windows.Media.Brush { }
    public sealed partial class GradientStop : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new GradientStop();
    }
    public sealed partial class GradientStopCollection : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new GradientStopCollection();
    }
    public abstract partial class ImageSource : global::System.Windows.Media.Animation.Animatable { }
    public sealed partial class LinearGradientBrush : global::System.Windows.Media.GradientBrush
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new LinearGradientBrush();
    }
    public sealed partial class LineGeometry : global::System.Windows.Media.Geometry
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new LineGeometry();
    }
    public sealed partial class LineSegment : global::System.Windows.Media.PathSegment
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new LineSegment();
    }
    public sealed partial class PathFigure : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new PathFigure();
    }
    public sealed partial class PathFigureCollection : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new PathFigureCollection();
    }
    public sealed partial class PathGeometry : global::System.Windows.Media.Geometry
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new PathGeometry();
    }
    public abstract partial class PathSegment : global::System.Windows.Media.Animation.Animatable { }
    public sealed partial class PathSegmentCollection : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new PathSegmentCollection();
    }
    public sealed partial class Pen : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new Pen();
    }
    public enum PenLineCap
    {
        Flat = 0,
        Square = 1,
        Round = 2,
        Triangle = 3,
    }
    public enum PenLineJoin
    {
        Miter = 0,
        Bevel = 1,
        Round = 2,
    }
    public partial struct PixelFormat { }
    public static partial class PixelFormats { }
    public sealed partial class PointCollection : global::System.Windows.Freezable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new PointCollection();
    }
    public sealed partial class QuadraticBezierSegment : global::System.Windows.Media.PathSegment
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new QuadraticBezierSegment();
    }
    public sealed partial class RadialGradientBrush : global::System.Windows.Media.GradientBrush
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new RadialGradientBrush();
    }
    public sealed partial class RectangleGeometry : global::System.Windows.Media.Geometry
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new RectangleGeometry();
    }
    public static partial class RenderOptions { }
    public sealed partial class RotateTransform : global::System.Windows.Media.Transform
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new RotateTransform();
    }
    public sealed partial class ScaleTransform : global::System.Windows.Media.Transform
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new ScaleTransform();
    }
    public sealed partial class SolidColorBrush : global::System.Windows.Media.Brush
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new SolidColorBrush();
    }
    public sealed partial class StreamGeometry : global::System.Windows.Media.Geometry
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new StreamGeometry();
    }
    public abstract partial class StreamGeometryContext : global::System.Windows.Threading.DispatcherObject { }
    public enum Stretch
    {
        None = 0,
        Fill = 1,
        Uniform = 2,
        UniformToFill = 3,
    }
    public enum SweepDirection
    {
        Counterclockwise = 0,
        Clockwise = 1,
    }
    public abstract partial class TileBrush : global::System.Windows.Media.Brush { }
    public enum TileMode
    {
        None = 0,
        Tile = 4,
        FlipX = 1,
        FlipY = 2,
        FlipXY = 3,
    }
    public abstract partial class Transform : global::System.Windows.Media.GeneralTransform { }
    public sealed partial class TransformCollection : global::System.Windows.Media.Animation.Animatable
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new TransformCollection();
    }
    public sealed partial class TransformGroup : global::System.Windows.Media.Transform
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new TransformGroup();
    }
    public sealed partial class TranslateTransform : global::System.Windows.Media.Transform
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new TranslateTransform();
    }
    public partial class Typeface { }
    public abstract partial class Visual : global::System.Windows.DependencyObject { }
    public static partial class VisualTreeHelper { }
}

namespace System.Windows.Media.Effects
{
    public sealed partial class BlurEffect : global::System.Windows.Media.Effects.Effect
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new BlurEffect();
    }
    public sealed partial class DropShadowEffect : global::System.Windows.Media.Effects.Effect
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new DropShadowEffect();
    }
    public abstract partial class Effect : global::System.Windows.Media.Animation.Animatable { }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption
    {
        Default = 0,
        OnDemand = 0,
        OnLoad = 1,
        None = 2,
    }
    [System.Flags]
    public enum BitmapCreateOptions
    {
        None = 0,
        PreservePixelFormat = 1,
        DelayCreation = 2,
        IgnoreColorProfile = 4,
        IgnoreImageCache = 8,
    }
    public abstract partial class BitmapDecoder : global::System.Windows.Threading.DispatcherObject { }
    public abstract partial class BitmapEncoder : global::System.Windows.Threading.DispatcherObject { }
    public abstract partial class BitmapFrame : global::System.Windows.Media.Imaging.BitmapSource { }
    public sealed partial class BitmapImage : global::System.Windows.Media.Imaging.BitmapSource
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new BitmapImage();
    }
    public sealed partial class BitmapPalette : global::System.Windows.Threading.DispatcherObject { }
    public abstract partial class BitmapSource : global::System.Windows.Media.ImageSource { }
    public sealed partial class CroppedBitmap : global::System.Windows.Media.Imaging.BitmapSource
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new CroppedBitmap();
    }
    public sealed partial class FormatConvertedBitmap : global::System.Windows.Media.Imaging.BitmapSource
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new FormatConvertedBitmap();
    }
    public sealed partial class JpegBitmapEncoder : global::System.Windows.Media.Imaging.BitmapEncoder { }
    public sealed partial class PngBitmapEncoder : global::System.Windows.Media.Imaging.BitmapEncoder { }
    public sealed partial class RenderTargetBitmap : global::System.Windows.Media.Imaging.BitmapSource
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new RenderTargetBitmap();
    }
    public sealed partial class TransformedBitmap : global::System.Windows.Media.Imaging.BitmapSource
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new TransformedBitmap();
    }
    public sealed partial class WriteableBitmap : global::System.Windows.Media.Imaging.BitmapSource
    {
        protected override global::System.Windows.Freezable CreateInstanceCore() => new WriteableBitmap();
    }
}

namespace System.Windows.Media.Media3D
{
    public abstract partial class Visual3D : global::System.Windows.DependencyObject { }
}
