/*
 * Names the fields a gate variant is read by, with its allowed values, starting numbers and
 * display words.
 */
namespace LandscapeSuite.Core.SiteElements
{
    // What a gate item reads off its variant.
    public static class GateVals
    {
        /// <summary>
        /// The field names under which each gate value is stored on a variant.
        /// </summary>
        public const string Width = "gate_w", Height = "gate_h", Leaves = "gate_leaves",
            Swing = "gate_swing", Hinge = "gate_hinge", Latch = "gate_latch", Post = "gate_post";
        public const string Single = "single", Double = "double";
        public const string In = "in", Out = "out", Left = "left", Right = "right";
        public const double StartWidth = 1200, StartPost = 100;

        /// <summary>
        /// Each values array pairs by position with the Words array after it, so an entry added to
        /// one needs its partner at the same index.
        /// </summary>
        public static readonly string[] LeavesValues = { Single, Double };
        public static readonly string[] LeavesWords = { "Single Leaf", "Double Leaf" };
        public static readonly string[] SwingValues = { In, Out };
        public static readonly string[] SwingWords = { "Swings In", "Swings Out" };
        public static readonly string[] HingeValues = { Left, Right };
        public static readonly string[] HingeWords = { "Hinged Left", "Hinged Right" };
        public static readonly string[] LatchValues = { "latch", "lock", "bolt", "none" };
        public static readonly string[] LatchWords = { "Latch", "Lockable Latch", "Drop Bolt", "None" };
    }
}
