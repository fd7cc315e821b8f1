namespace LandscapeSuite.Core.Borders
{
    /// <summary>
    /// For one unit: how the band laid along a curve is to be done.
    /// </summary>
    public sealed class CurveLay
    {
        /// <summary>Which rule the whole curve is laid by.</summary>
        public CurveRule Rule;

        /// <summary>A real grout line of this much, 0 for none.</summary>
        public double LaidGap;

        /// <summary>Most a centreline may turn through at one corner.</summary>
        public double JointMax = 5;

        /// <summary>The default: the rule's default, no grout line, a joint
        /// maximum of 5.</summary>
        public CurveLay() { }

        /// <summary>
        /// The rule is given by the caller, and the joint maximum and grout line come from the
        /// unit's own settings.
        /// </summary>
        public CurveLay(BorderUnit unit, CurveRule rule = CurveRule.ByUnit)
        {
            Rule = rule;
            JointMax = unit.JointMax;
            LaidGap = unit.EffGap;
        }
    }
}
