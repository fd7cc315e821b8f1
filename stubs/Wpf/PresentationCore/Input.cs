// A stand-in for WPF (PresentationCore): there is no keyboard here, so no key is ever down.
namespace System.Windows.Input
{
    public static partial class Keyboard
    {
        public static bool IsKeyDown(Key key) => false;
    }
}
