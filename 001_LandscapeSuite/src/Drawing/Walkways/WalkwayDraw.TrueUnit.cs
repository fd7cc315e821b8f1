using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Drawing.Access;

namespace LandscapeSuite.Drawing.Walkways
{
    /// <summary>
    /// A pick read as a walkway's TRUE-SIZE unit — the tile the laying draws with and the
    /// measure the arithmetic counts with. The item's own length and width win over the
    /// tile's.
    /// </summary>
    public static partial class WalkwayDraw
    {
        /// <summary>One paving's true-size unit. `null` = the pick cannot be laid at true
        /// size, and the caller hatches it instead.</summary>
        internal sealed class TrueUnit
        {
            public WalkwayUnit Unit;
            public LaySpec Spec;
            public double BondAngle;
            /// <summary>Reads a pick: its block, its variant's laying pattern and its
            /// footprint, and only then derives the unit. Notes why a pick cannot be laid.</summary>
            public static TrueUnit Of(string key, List<string> notes, string typeName)
            {
                BorderItem it = Item(key);
                if (it == null) return null;
                LayFacts f = null;
                try { f = LaySource.For(it.BlockId, it.VariantKey); }
                catch (System.Exception ex) { Fault.Note("WalkwayDraw — the paving's laying pattern was not read", ex); }
                // A default Choice is used, so the tile comes from the variant's own spec with
                // nothing overridden.
                LaySpec tile = f == null || f.Spec == null ? null : LayPlacer.Override(f.Spec, new LayPlacer.Choice());
                if (tile == null)
                {
                    if (notes != null) notes.Add(typeName + ": " + it.Name + " cannot be laid at true size — "
                        + (f != null && !string.IsNullOrEmpty(f.Refusal) ? f.Refusal : "the variant has no tile") + " It is drawn as its hatch.");
                    return null;
                }
                // A size of 0 or less on the item falls back to the tile's own size.
                double l = it.L > 0 ? it.L : tile.L, w = it.W > 0 ? it.W : tile.W;
                WalkwayUnit u = WalkwayUnit.Of(l, w, tile.EffGap, it.JointMax, tile.Bond);
                // When WalkwayUnit cannot form a unit from these sizes, the pick goes back to
                // being a hatch.
                return u == null ? null : new TrueUnit { Unit = u, Spec = tile, BondAngle = f.BondAngle };
            }
        }

        /// <summary>Lays a straight leg's hatch at true size from the plan's origin and
        /// angle; on failure the hatch stays as it is.</summary>
        private static void LayTiles(Database db, Transaction tr, Hatch h, TrueUnit tu, WalkwaySurfaceSeg us,
            double mmPerU, List<string> notes, string name)
        {
            try
            {
                // The placement comes entirely from LayPlace. The record is fixed to edge starts
                // with no UCS turn, so the plan's origin and angle stand as given.
                LayRecord rec = new LayRecord { Spec = tu.Spec, Dir = "edge", Start = "edge", StartEdge = 0, UcsDeg = 0, UcsSign = 1 };
                LayHatch.Apply(tr, db, h, rec, new LayPlace(us.Origin, us.AngleDeg + tu.BondAngle), mmPerU, null);
            }
            catch (System.Exception ex)
            {
                Fault.Note("WalkwayDraw — a straight run was not laid at true size (it stays its hatch)", ex);
                if (notes != null) notes.Add(name + ": a straight run could not be laid at true size — it is drawn as its hatch.");
            }
        }

        /// <summary>A position as the text's own number: digits only, the unit dropped.</summary>
        private static readonly Func<double, string> Mm = v => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
