// Stand-in for the AutoCAD API: what the database asks of an entity (Part 2's member on Part 3's Entity).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Entity
    {
        // An entity on a locked layer is not opened for write unless the caller forces it.
        internal override bool IsOnLockedLayer => !LayerId.IsNull && LayerId.Target is LayerTableRecord l && l.IsLocked;
    }
}
