using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    // Keeping a hatch's own pattern while its boundary is brought back in: either the
    // hatch is tied to live boundary objects, or the pattern is moved onto a fresh copy.
    public static class SlotTie
    {
        public enum Way { Tie, Copy }

        // A hatch ties only when it is associative and every loop has a live boundary id.
        public static Way Decide(bool firstIsAssociative, IList<int> liveIdsPerLoop)
        {
            // A non-associative hatch or one with no loops has nothing to tie to.
            if (!firstIsAssociative || liveIdsPerLoop == null || liveIdsPerLoop.Count == 0) return Way.Copy;
            // One loop without a live id (0 or below) is enough to make the whole hatch a copy; a
            // partial tie is never made.
            foreach (int id in liveIdsPerLoop) if (id <= 0) return Way.Copy;
            return Way.Tie;
        }

        // Whether the loop at index is the hatch's outer loop: the first loop flagged
        // external or outermost, or the first loop when none is flagged.
        public static bool IsOuter(IList<int> loopTypes, int index)
        {
            if (loopTypes == null || index < 0 || index >= loopTypes.Count) return false;
            for (int i = 0; i < loopTypes.Count; i++)
                if ((loopTypes[i] & (ExternalBit | OutermostBit)) != 0) return i == index;
            return index == 0;
        }
        /// <summary>
        /// Bit values of a hatch loop type; several may be set on the same loop.
        /// </summary>
        public const int ExternalBit = 1;
        public const int OutermostBit = 16;

        // Whether a drawn thing must be taken back out of the drawing: only a thing we
        // drew new and did not mark goes.
        public static bool EraseUnstyled(bool isNew, bool styled)
        {
            // Anything already in the drawing, or anything marked, stays.
            return isNew && !styled;
        }
    }
}
