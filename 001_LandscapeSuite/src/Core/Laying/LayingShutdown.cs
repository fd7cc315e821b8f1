using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>What an act is given besides the run: the state of the
    /// drawing and the panel at the moment it is applied.</summary>
    public sealed class LayActContext
    {
        public double AngleNowInUcs;
        public LayPt OriginNow;
        public double Number;
        public bool HasTree;
        public bool HasIslands;
        public bool HasSeams;
        public double BandWidth;
        public IList<string> BuildUps = new List<string>();
    }

    /// <summary>One gesture a panel offers, with no dialogue and no drawing
    /// underneath: the key it is asked for by, the words it prints, and the
    /// action itself.</summary>
    public sealed class LayAct
    {
        public string Key;
        public string Words;
        public string Panel;
        public LayPart? Part;
        public LayActKind Kind;
        public bool Slide;

        /// <summary>
        /// Changes the run in place using the context's state at the moment of applying; it may be
        /// null if never set.
        /// </summary>
        public Action<LayingRun, LayActContext> Apply;

        public override string ToString()
        {
            // The key alone, so lists and logs show the act by the name it is asked for by.
            return Key;
        }
    }
}
