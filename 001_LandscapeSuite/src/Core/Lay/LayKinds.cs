/*
 * Laying enumerations. SetKind repeats LayBond's last four names, but because it opens with None,
 * they get different numbers.
 */
namespace LandscapeSuite.Core.Lay
{
    public enum LayBond
    {
        Stack,
        Run2,
        Run3,
        Herring,
        Basket,
        Run4,
        DHerring,
        Hopscotch,
        Pinwheel,
        Versailles,
        RandomLength
    }

    public enum LayJoint { OneLine, TwoLines }

    public enum SetKind { None, Hopscotch, Pinwheel, Versailles, RandomLength }

    public enum TileClose { Save, Discard, Unchanged }
}
