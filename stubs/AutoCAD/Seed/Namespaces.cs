// Stand-in for the AutoCAD .NET API: a namespace the suite imports but takes no type from. A namespace only
// reaches another assembly through a type in it, so it holds one internal marker.
namespace Autodesk.AutoCAD.GraphicsSystem { internal static class NamespaceMarker { } }
