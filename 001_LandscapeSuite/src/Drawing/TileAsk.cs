/*
 * Carries the inputs for setting up a drawn tile as plain public fields, with one derived flag,
 * IsLook. A caller fills in what it knows and may pass Saved, a callback that takes a
 * DrawnTileDef.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing
{
    /// <summary>What a drawn tile's setup is asked with.</summary>
    public sealed class TileAsk
    {
        public LaySpec Size;
        /// <summary>
        /// Any Kind other than "pieces", in any letter case, counts as a look, so the default
        /// "look", an empty Kind and a null Kind all give true.
        /// </summary>
        public bool IsLook { get { return !string.Equals(Kind, "pieces", System.StringComparison.OrdinalIgnoreCase); } }
        public DrawnTileDef Existing;
        public int WornBy;
        public string Kind = "look";
        public string BlockId = "";
        public string ItemName = "";
        public string VariantKey = "";
        public string BondName = "";
        public string PatternName = "";
        public System.Collections.Generic.List<string> Areas = new System.Collections.Generic.List<string>();
        public string FrameWhy = "";
        public string DropBlock = "";
        public System.Action<DrawnTileDef> Saved;
        public bool FrameOnly;
    }
}
