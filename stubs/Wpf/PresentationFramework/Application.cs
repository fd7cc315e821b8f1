// A stand-in for WPF (PresentationFramework): it draws nothing. The application object holds its resources and its
// handlers; windows hold their closing state. Nothing is shown (showing a window fails at the call, as a window that
// cannot open fails), and no XAML is read here.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;

namespace System.Windows
{
    public partial class Application
    {
        /// <summary>The first application made is the process's one.</summary>
        public Application() { if (Current == null) Current = this; }
        public static Application Current { get; private set; }
        public ShutdownMode ShutdownMode { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public event DispatcherUnhandledExceptionEventHandler DispatcherUnhandledException;
    }

    public partial class ResourceDictionary
    {
        public Collection<ResourceDictionary> MergedDictionaries { get; } = new Collection<ResourceDictionary>();
    }

    public partial class Window
    {
        public event CancelEventHandler Closing;
        public event EventHandler Closed;

        /// <summary>There is no screen and no WPF to draw on here: the window cannot be shown.</summary>
        public void Show() => throw new NotSupportedException("WPF does not run here: " + GetType().FullName + " cannot be shown");

        /// <summary>Closing is asked first (a handler may cancel); a window that goes raises Closed once.</summary>
        public void Close()
        {
            if (_closed) return;
            var e = new CancelEventArgs();
            Closing?.Invoke(this, e);
            if (e.Cancel) return;
            _closed = true;
            Closed?.Invoke(this, EventArgs.Empty);
        }
        bool _closed;
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract partial class ButtonBase
    {
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ButtonBase));
    }
}
