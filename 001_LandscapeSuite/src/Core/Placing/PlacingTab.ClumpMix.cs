namespace LandscapeSuite.Core.Placing
{
    public static partial class PlacingTab
    {
        // The clump mix's count chooser: beside Exactly One, the cell that keeps a type in the
        // mix's list but puts none of it in this clump (its count 0).
        public const string MixOnly = "Not in This Clump";

        // How a clump's mix counts, said on each type's count chooser.
        public static class MixHow
        {
            public const string Description =
                "Each type of the mix says how many of it one clump holds; the clump's count is "
                + "their sum. The first type leads, at a count of its own.";
        }
    }
}
