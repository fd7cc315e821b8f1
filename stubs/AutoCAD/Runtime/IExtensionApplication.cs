// Stand-in for the AutoCAD API: the plug-in's entry point; the host calls Initialize on load, Terminate on exit.
namespace Autodesk.AutoCAD.Runtime
{
    public partial interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
