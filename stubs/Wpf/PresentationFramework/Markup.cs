// A stand-in for WPF (PresentationFramework): it draws nothing. With no binding engine and no XAML reader here,
// a markup extension hands back itself: the object the markup names.
namespace System.Windows
{
    public abstract partial class ResourceKey { public override object ProvideValue(IServiceProvider serviceProvider) => this; }
    public partial class TemplateBindingExtension { public override object ProvideValue(IServiceProvider serviceProvider) => this; }
}

namespace System.Windows.Data
{
    public abstract partial class BindingBase { public override object ProvideValue(IServiceProvider serviceProvider) => this; }
    public partial class RelativeSource { public override object ProvideValue(IServiceProvider serviceProvider) => this; }
}
