namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// One kerb stone, as plotted: plan footprint, the upstand above the base, its name and
    /// sort key.
    /// </summary>
    public sealed class LensKerb
    {
        public double WidthMm;
        public double HeightMm;
        /// <summary>
        /// The height of the stone above its base.
        /// </summary>
        public double UpstandMm;

        /// <summary>The kerb block's name.</summary>
        public string Name = "";

        /// <summary>The kerb's sort value.</summary>
        public string Sort = "";
    }
}
