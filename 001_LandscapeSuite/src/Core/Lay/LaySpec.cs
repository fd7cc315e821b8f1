/*
 * Describes one laying job as plain mutable fields. IsSet, EffGap and WithJoint work out values or
 * variants from those fields.
 */
namespace LandscapeSuite.Core.Lay
{
    // What is laid: bond, stone size, joint and the optional size set.
    public sealed class LaySpec
    {
        public const double DefaultGap = 3d;

        public LayBond Bond;
        public double L;
        public double W;
        public LayJoint Joint;
        public double Gap;
        public string Drawn;
        public double[][] Sizes;
        public int[] Shares;
        public int Seed = 1234;

        public LaySpec()
        {
        }

        public LaySpec(LayBond bond, double l, double w, LayJoint joint = LayJoint.OneLine, double gap = 0d)
        {
            Bond = bond;
            L = l;
            W = w;
            Joint = joint;
            Gap = gap;
        }

        public bool IsSet
        {
            // True when SizeSets gives this bond a kind other than zero.
            get { return SizeSets.KindOf(Bond) != 0; }
        }

        public double EffGap
        {
            get
            {
                // The gap applies only with two joint lines and a positive Gap. A NaN Gap also
                // gives 0.
                if (Joint != LayJoint.TwoLines || !(Gap > 0d)) return 0d;
                return Gap;
            }
        }

        public LaySpec WithJoint(LayJoint joint, double gap)
        {
            // The copy shares the same Sizes and Shares arrays, so a change to their elements
            // shows in both.
            return new LaySpec(Bond, L, W, joint, gap) { Drawn = Drawn, Sizes = Sizes, Shares = Shares, Seed = Seed };
        }
    }
}
