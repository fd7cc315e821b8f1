namespace LandscapeSuite.Core.Cards
{
    // The text a card shows above the preview of its hatches. It says one
    // of three things: nothing is allocated yet, the picture is still being
    // drawn, or the picture could not be drawn once it has been waited on.
    public static class PreviewNote
    {
        public const string Nothing = "nothing allocated yet";
        /// <summary>
        /// A card can show only these three texts.
        /// </summary>
        public const string Drawing = "Drawing the picture of its hatches…";
        public const string CouldNot =
            "Its hatches are set, but their picture could not be drawn: the fault log says why.";

        public static string Words(bool anyHatch, bool waitedOnce)
        {
            if (!anyHatch) return Nothing;
            // The failure text is shown only after one wait, so a picture still in progress is
            // never reported as failed.
            if (!waitedOnce) return Drawing;
            return CouldNot;
        }
    }
}
