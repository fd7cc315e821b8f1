// A stand-in for WPF (PresentationFramework): it draws nothing. The element's routed events, registered so the
// code that arms class handlers at start runs (see PresentationCore/Events.cs).
namespace System.Windows
{
    public partial class FrameworkElement
    {
        public static readonly RoutedEvent LoadedEvent = EventManager.RegisterRoutedEvent("Loaded", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(FrameworkElement));
        public static readonly RoutedEvent SizeChangedEvent = EventManager.RegisterRoutedEvent("SizeChanged", RoutingStrategy.Direct, typeof(SizeChangedEventHandler), typeof(FrameworkElement));
    }
}
