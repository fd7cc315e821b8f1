// A stand-in for WPF (PresentationCore): it draws nothing. A font family is only its name here.
namespace System.Windows.Media
{
    public partial class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; }
        public override string ToString() => Source ?? "";
    }
}
