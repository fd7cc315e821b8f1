using System;

namespace LandscapeSuite.Core
{
    // The decisions the symbol checks act on, apart from every screen around them.
    public static class SymbolTruth
    {
        public const string NotTheProjects = "not one of the project's symbols";

        // ----- the project symbol check -----

        public enum SymVerdict { NoDecision, Agrees, Differs, BlockRowSpeaks }

        //   - nothing expected: NoDecision;
        //   - a speaking block row: BlockRowSpeaks;
        //   - otherwise Agrees / Differs, compared without regard to case.
        public static SymVerdict JudgeStamp(string observed, string expect, bool blockRowSpeaks)
        {
            // With nothing expected there is nothing to judge, so this test comes first, ahead of
            // the block row.
            if (string.IsNullOrEmpty(expect)) return SymVerdict.NoDecision;
            // A speaking block row outranks the comparison, so observed and expected are not
            // compared at all here.
            if (blockRowSpeaks) return SymVerdict.BlockRowSpeaks;
            // A null observed value counts as empty, so against a non-empty expectation it always
            // Differs.
            if (!string.Equals(observed ?? "", expect, StringComparison.OrdinalIgnoreCase))
                return SymVerdict.Differs;
            return SymVerdict.Agrees;
        }

        // ----- the reread -----

        // The symbol now in the drawing, or NULL when the answer is unknown.
        public static string Worn(string requested, string after, bool unknown)
        {
            // Unknown wins over both inputs, so a caller never mistakes a guess for a reread.
            if (unknown) return null;
            // An empty reread falls back to the request; "" and null both count as empty.
            return string.IsNullOrEmpty(after) ? requested : after;
        }

        // Whether the symbol asked for is what went in.
        public static bool Took(string requested, string worn)
        {
            // An empty request never counts as taken, even when the worn symbol is empty too.
            return !string.IsNullOrEmpty(requested)
                && string.Equals(requested, worn ?? "", StringComparison.OrdinalIgnoreCase);
        }

        // ----- the record -----

        // Whether the set's record still holds: an edited mark never does, and a Changed
        // verdict for the same symbol does not either.
        public static bool RecordHolds(PlacementDefs.Mark m, PlacementDefs.Verdict verdict,
            bool sameSym, bool edited)
        {
            // A missing mark or one with no symbol has nothing to contradict, so the record
            // stands.
            if (m == null || string.IsNullOrEmpty(m.Sym)) return true;       // no file to speak about
            if (edited) return false;                                         // saying what it was misleads now
            // A Changed verdict breaks the record only for the same symbol; for another symbol the
            // record still holds.
            return !(sameSym && verdict == PlacementDefs.Verdict.Changed);
        }
    }
}
