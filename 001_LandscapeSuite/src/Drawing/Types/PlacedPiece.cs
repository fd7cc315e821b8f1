using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Types
{
    /// <summary>One piece as the drawing stands: what it is, and the size it claims.</summary>
    internal sealed class PlacedPiece
    {
        /// <summary>
        /// The object id is valid only within the session. The handle is what persists across
        /// saves.
        /// </summary>
        public ObjectId Id;
        public string Handle = "";
        public string ItemId = "";
        public string ItemName = "";
        public BlockSize Size;
        public List<string> Tags = new List<string>();
        /// <summary>
        /// This is true when the piece carries its size's id rather than being known only by its
        /// words.
        /// </summary>
        public bool Stamped;
        public ObjectId BlockId;
        public string BlockName = "";
    }
}
