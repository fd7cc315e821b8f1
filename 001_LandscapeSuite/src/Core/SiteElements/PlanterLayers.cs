/*
 * Chooses the layer names for a planter's bed and body: a resolved name that is blank, whitespace
 * or "0" falls back to a default, and any other name is used trimmed.
 */
namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>Where each part of a planter goes on the layout.</summary>
    public static class PlanterLayers
    {
        public const string SiteLayer = "L-SITE";

        private static bool Zero(string r) { return string.IsNullOrWhiteSpace(r) || r.Trim() == "0"; }

        public static string Bed(string resolved) { return Zero(resolved) ? LayerRules.SuiteDefault("Softscape", "Areas") : resolved.Trim(); }
        public static string Body(string resolved) { return Zero(resolved) ? SiteLayer : resolved.Trim(); }
    }
}
