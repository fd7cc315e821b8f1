// A stand-in for WPF (PresentationCore): it draws nothing. Routed events are registered and class handlers are
// kept, so the code that arms them at start runs; nothing raises them, as nothing is ever on a screen here.
using System.Collections.Generic;
using System.Windows.Input;

namespace System.Windows
{
    public sealed partial class RoutedEvent
    {
        internal RoutedEvent(string name, RoutingStrategy routingStrategy, Type handlerType, Type ownerType)
        {
            Name = name; RoutingStrategy = routingStrategy; HandlerType = handlerType; OwnerType = ownerType;
        }
        public string Name { get; }
        public RoutingStrategy RoutingStrategy { get; }
        public Type HandlerType { get; }
        public Type OwnerType { get; }
        public override string ToString() => Name;
    }

    public static partial class EventManager
    {
        // Each class handler as registered: the class, the event, the handler, and whether handled events reach it.
        static readonly List<Tuple<Type, RoutedEvent, Delegate, bool>> _classHandlers = new List<Tuple<Type, RoutedEvent, Delegate, bool>>();

        public static RoutedEvent RegisterRoutedEvent(string name, RoutingStrategy routingStrategy, Type handlerType, Type ownerType)
            => new RoutedEvent(name, routingStrategy, handlerType, ownerType);

        public static void RegisterClassHandler(Type classType, RoutedEvent routedEvent, Delegate handler)
            => RegisterClassHandler(classType, routedEvent, handler, false);

        public static void RegisterClassHandler(Type classType, RoutedEvent routedEvent, Delegate handler, bool handledEventsToo)
        {
            lock (_classHandlers) _classHandlers.Add(Tuple.Create(classType, routedEvent, handler, handledEventsToo));
        }
    }

    public partial class UIElement
    {
        public static readonly RoutedEvent PreviewMouseDownEvent = EventManager.RegisterRoutedEvent("PreviewMouseDown", RoutingStrategy.Tunnel, typeof(MouseButtonEventHandler), typeof(UIElement));
        public static readonly RoutedEvent PreviewMouseUpEvent = EventManager.RegisterRoutedEvent("PreviewMouseUp", RoutingStrategy.Tunnel, typeof(MouseButtonEventHandler), typeof(UIElement));
        public static readonly RoutedEvent PreviewMouseWheelEvent = EventManager.RegisterRoutedEvent("PreviewMouseWheel", RoutingStrategy.Tunnel, typeof(MouseWheelEventHandler), typeof(UIElement));

        /// <summary>Whether the element is on a screen: never here, where nothing is shown.</summary>
        public bool IsVisible => false;
    }
}
