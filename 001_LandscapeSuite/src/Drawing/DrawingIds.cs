using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// A drawing and the ids gathered from it: what a handle is looked up in, and where the
    /// found ids are collected (CalloutPlacer.AddIdByHandle).
    /// </summary>
    internal struct DrawingIds
    {
        public Database db;
        public List<ObjectId> ids;

        public DrawingIds(Database db)
        {
            this.db = db;
            ids = new List<ObjectId>();
        }
    }
}
