using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>
    /// A recorded slot pick: a kind and its slot -> chosen value map (slot
    /// names compared case-insensitively). Copy gives a separate map.
    /// </summary>
    public sealed class SlotPick
    {
        public string Kind = "";
        public System.Collections.Generic.Dictionary<string, double> Vals =
            new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public SlotPick Copy()
        {
            // The copy gets a new map with the same case-insensitive comparer, so changes to it
            // leave the source untouched.
            return new SlotPick { Kind = Kind, Vals = new System.Collections.Generic.Dictionary<string, double>(
                Vals, StringComparer.OrdinalIgnoreCase) };
        }
    }

    /// <summary>
    /// One recorded source for a File slot: its view, file and key.
    /// </summary>
    public sealed class OwnView
    {
        public string View = "";
        public string File = "";
        public string Key = "";
    }

    /// <summary>
    /// One component of a multi-piece set: an item reference plus its offset
    /// from the set's anchor. X/Y/Rot are in ITEM LOCAL coordinates; Count
    /// repeats this piece that many times.
    /// </summary>
    public sealed class SetChild
    {
        public string ItemId = "";
        public string SizeId = "";
        public double X;
        public double Y;
        public double Rot;
        /// <summary>The local words the child's form is loaded with.</summary>
        public string Words = "";

        /// <summary>
        /// How many of this component sit on the run.
        /// </summary>
        public int Count = 1;
    }
}
