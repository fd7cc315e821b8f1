// A stand-in for WPF (WindowsFormsIntegration): it draws nothing. Generated from the types the suite and the AutoCAD stand-in
// name, with their kind, base type, namespace, enum values and delegate signatures as the reference assemblies have them.
#pragma warning disable 0067, 0108, 0114, 0618

namespace System.Windows.Forms.Integration
{
    public partial class ElementHost : global::System.Windows.Forms.Control { }
}
