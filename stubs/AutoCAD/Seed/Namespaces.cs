// Stand-in for the AutoCAD .NET API: namespaces the suite imports whose types it does not use.
namespace Autodesk.AutoCAD.PlottingServices { }
namespace Autodesk.AutoCAD.GraphicsSystem { }
