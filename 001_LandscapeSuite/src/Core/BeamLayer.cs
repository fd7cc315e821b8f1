namespace LandscapeSuite.Core
{
    /// <summary>One layer the beams could go on, read from the layout — the chooser's unit.</summary>
    public class BeamLayer
    {
        public string Name;
        /// <summary>The distribution category this layer carries fittings for — "" when no distribution item uses it (a drawing's own
        /// layer).</summary>
        public string Category;
        /// <summary>
        /// The count of fittings on this layer.
        /// </summary>
        public int Fittings;
        public bool Frozen;
        public bool Off;
        /// <summary>
        /// Frozen or off both count as hidden.
        /// </summary>
        public bool Hidden { get { return Frozen || Off; } }
        public bool IsLegacy { get { return string.IsNullOrEmpty(Category); } }
        /// <summary>
        /// Colour components, default mid grey (128, 128, 128).
        /// </summary>
        public int R = 128, G = 128, B = 128;
    }
}
