// A stand-in for WPF (PresentationFramework): it draws nothing. A modal message box cannot be shown here: its caption
// and text are written to the console, and it answers as a user who takes the box's default: the caller's default
// result where one is given, else OK for an OK box, else the first button's result.
namespace System.Windows
{
    public sealed partial class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => Show(null, messageBoxText, caption, button, icon, MessageBoxResult.None);

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
            => Show(null, messageBoxText, caption, button, icon, defaultResult);

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => Show(owner, messageBoxText, caption, button, icon, MessageBoxResult.None);

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            Console.Out.WriteLine("[" + caption + "] " + messageBoxText);
            if (defaultResult != MessageBoxResult.None) return defaultResult;
            return button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK;
        }
    }
}
