namespace LandscapeSuite.Core
{
    public sealed class HoverFact
    {
        public string Key = "";
        public string Value = "";
        /// <summary>A month row's 12 flags, when the value is a bloom: the card draws them as a strip instead of the text.</summary>
        public bool[] Months;
        /// <summary>A value the item did not set: the card paints it disabled so the absence reads absent, not chosen.</summary>
        public bool Quiet;
        public HoverFact() { }
        public HoverFact(string key, string value) { Key = key ?? ""; Value = value ?? ""; }
    }

    /// <summary>The problem band's picture: one tinted widget, tint = worst severity; the reading sits beside it
    /// and text never takes the tint.</summary>
    public sealed class HoverBand
    {
        public Severity Sev = Severity.Decide;
        /// <summary>The other bands on this item, drawn beside the top one.</summary>
        public int More;
        /// <summary>A problem-less project comment inside the band: no severity, no verdict.</summary>
        public bool Comment;
        /// <summary>The band's text, e.g. "2 problems block removal".</summary>
        public string Text = "";
    }

    /// <summary>The shared trigger: which widget a hover tick shows, folded so every surface paints
    /// the same stage from the same flags. The label appears after <see cref="LabelAt"/> seconds, the card
    /// after its delay; a held Ctrl or an already-shown card shows the card at once.</summary>
    public static class HoverSteps
    {
        public const double LabelAt = 0.5;   // the transient label's appear gate, sampled on hover events

        /// <summary>Which tier a tick paints.</summary>
        public static LandscapeSuite.Core.HoverStage Stage(
            double elapsedS, double delayS, bool cardOn, bool ctrlTick, bool ctrlHeld, bool shownCard)
        {
            // Ctrl shows the card even with the card turned off.
            bool alt = LandscapeSuite.Core.HoverGate.CtrlShows(ctrlTick, ctrlHeld);
            if (!cardOn)
                return alt ? LandscapeSuite.Core.HoverStage.Card : LandscapeSuite.Core.HoverStage.None;
            // A card already shown stays shown whatever the elapsed time.
            if (alt || shownCard) return LandscapeSuite.Core.HoverStage.Card;
            if (elapsedS >= delayS)
                return LandscapeSuite.Core.HoverStage.Card;
            // With a delay at or under LabelAt the label stage is skipped: 0.3 s delay goes
            // straight from None to Card.
            return elapsedS >= LabelAt ? LandscapeSuite.Core.HoverStage.Label : LandscapeSuite.Core.HoverStage.None;
        }

        /// <summary>May the facts be read? Only while the card is on, or Ctrl is ticked and held.</summary>
        public static bool MayRead(bool cardOn, bool ctrlTick, bool ctrlHeld)
            => cardOn || (ctrlTick && ctrlHeld);
    }
}
