using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core.Lighting;
using LandscapeSuite.UI;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Drawing.Walkways;
using LandscapeSuite;
using LandscapeSuite.Drawing;
namespace LandscapeSuite.Drawing.Laying {
    /// <summary>How laying a piece ends.</summary>
    internal enum LayEnd { None, Lay, Cancel, EditPiece }
}
