using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The words for what is wrong with a planter.
    /// </summary>
    public static class PlanterChecks
    {
        public const string ShallowTitle = "Soil Too Shallow for What Is Planted";
        public const string OutletTitle = "Planter Without an Outlet";
        public const string TreeTitle = "Tree Under Its Soil Minimum";
        public const string LoadTitle = "Soil Load on the Slab";
        public const string OutletAct = "Add an Outlet";

        /// <summary>Null when the soil suffices; otherwise names the plant that needs the most soil,
        /// with needs set to its depth. Hand-placed trees are left to <see cref="TreeUnder"/>.</summary>
        public static string SoilTooShallow(PlanterCard p, IEnumerable<PlantInside> inside, out double needs)
        {
            needs = 0;
            if (p == null) return null;
            var rules = p.Rules ?? new PlanterSoilRules();
            // Trees placed by hand are left out here and checked by TreeUnder, so no tree is
            // reported twice.
            var worst = (inside ?? Enumerable.Empty<PlantInside>()).Where(x => x != null && (x.CentreTree || x.Kind != "Tree")).ToList()
                .OrderByDescending(x => x.Needs(rules)).FirstOrDefault();
            if (worst == null) return null;
            needs = worst.Needs(rules);
            // One millimetre of tolerance, so soil within 1 mm of the need still passes; needs is
            // reset to zero on a pass.
            if (p.SoilInForce + 1 >= needs) { needs = 0; return null; }
            string name = worst.Code.Length > 0 ? worst.Code + " " + worst.Name : worst.Name;
            return Types.MadeUnits.Words(p.SoilInForce) + " of soil · " + name + " needs " + Types.MadeUnits.Words(needs)
                + " (" + (worst.RootMm > 0 ? "its root depth" : "a " + worst.Kind.ToLowerInvariant()) + ")"
                + (p.OnSlab && p.SoilFits + 1 < needs ? " · on a slab only " + Types.MadeUnits.Words(p.SoilFits) + " fits" : "");
        }

        public static string NoOutlet(PlanterCard p)
        {
            // Only an explicit "none" warns; any other value, empty included, counts as having a
            // way out.
            if (p == null || p.Water != "none") return null;
            return "Water Leaves By: None · " + (p.OnSlab ? "on a slab, water stands in it" : "water stands in it over its drainage");
        }

        /// <summary>Null unless this is a tree placed by hand with too little soil.</summary>
        public static string TreeUnder(PlanterCard p, PlantInside tree)
        {
            if (p == null || tree == null || tree.CentreTree || tree.Kind != "Tree") return null;
            var rules = p.Rules ?? new PlanterSoilRules();
            double needs = tree.Needs(rules);
            if (p.SoilInForce + 1 >= needs) return null;
            return "placed by hand · " + Types.MadeUnits.Words(p.SoilInForce) + " of soil · "
                + (tree.RootMm > 0 ? "its root depth is " : "a tree needs ") + Types.MadeUnits.Words(needs);
        }

        /// <summary>Null on the ground, where there is no slab to count.</summary>
        public static string SoilLoad(PlanterCard p, PlanterLaid g)
        {
            // Both the slab and a laid plan with an inner area over 1 mm² are needed before the
            // load is worked out.
            if (p == null || !p.OnSlab || g == null || !g.Ok) return null;
            double kg, kpa;
            p.SoilLoad(g, out kg, out kpa);
            return kg.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + " kg, "
                + kpa.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + " kN/m² · the structural engineer confirms the slab";
        }
    }
}
