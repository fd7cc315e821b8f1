/*
 * Reports how many pieces the current choice of Pick covers, using counts stored by the caller.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.UI
{
    public sealed class WhichPiecesModel
    {
        public int Selected;
        public int RunCount;
        public int AllOfType;
        /// <summary>1=Selected, 2=N-th, 3=AllOfType, default=ChosenOnly.</summary>
        public int Pick;
        public int N = 3;

        public int Count
        {
            get
            {
                switch (Pick)
                {
                    case 1: return Selected;
                    // N below 2 is raised to 2 before the index list is built and counted.
                    case 2: return RunPicks.EveryNthIndices(RunCount, Math.Max(2, N)).Count;
                    case 3: return AllOfType;
                    // Any other Pick, including 0, counts one piece.
                    default: return 1; // ChosenOnly
                }
            }
        }
    }
}
