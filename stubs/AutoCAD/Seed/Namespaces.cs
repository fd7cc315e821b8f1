// Stand-in for the AutoCAD .NET API: namespaces the suite imports but takes no type from. A namespace only
// reaches another assembly through a type in it, so each holds one internal marker.
namespace Autodesk.AutoCAD.PlottingServices { internal static class NamespaceMarker { } }
namespace Autodesk.AutoCAD.GraphicsSystem { internal static class NamespaceMarker { } }
