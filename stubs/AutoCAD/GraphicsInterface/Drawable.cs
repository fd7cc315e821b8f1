// Stand-in for the AutoCAD API: anything that can be drawn. Nothing reaches a screen here: drawing an object
// hands its graphics to a WorldDraw, whose Geometry keeps them as a list of primitives. An object draws itself
// in SubWorldDraw (drawing objects override it); Draw runs an object through the registered drawable overrules
// first, as the host's graphics system does.
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public partial class Drawable
    {
        protected Drawable() { }

        // The object's own graphics; true when complete (no per-viewport pass wanted). A bare drawable has none.
        protected internal virtual bool SubWorldDraw(WorldDraw wd) => true;

        // Draws the object into wd: the first applicable drawable overrule draws in its place (and may call
        // base.WorldDraw to get the object's own graphics); without one the object draws itself.
        internal static bool Draw(Drawable d, WorldDraw wd)
        {
            var rule = Overrule.Applicable<DrawableOverrule>(d).FirstOrDefault();
            return rule != null ? rule.WorldDraw(d, wd) : d.SubWorldDraw(wd);
        }
    }

    // Overrules that change how objects of a class draw.
    public partial class DrawableOverrule
    {
        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) => drawable.SubWorldDraw(wd);
    }
}
