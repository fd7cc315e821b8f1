// Stand-in for the AutoCAD API: anything that can be drawn. Nothing is displayed here; WorldDraw hands the
// object's graphics to the given WorldDraw, which keeps them.
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public partial class Drawable
    {
        protected Drawable() { }
    }
}
