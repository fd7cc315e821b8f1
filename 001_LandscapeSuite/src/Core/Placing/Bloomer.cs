/*
 * Keeps a name, a set of month numbers and a flag telling whether it is already there; Span yields
 * a run of months that wraps past December.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    public sealed class Bloomer
    {
        public string Name = "";
        public HashSet<int> Months = new HashSet<int>();
        public bool AlreadyThere;

        public Bloomer() { }

        public Bloomer(string name, IEnumerable<int> months, bool there = false)
        {
            Name = name ?? "";
            Months = new HashSet<int>(months ?? Enumerable.Empty<int>());
            AlreadyThere = there;
        }

        /// <summary>
        /// Counts up, wrapping 12 back to 1, and stops after yielding to or after twelve months:
        /// Span(11, 2) gives 11, 12, 1, 2.
        /// </summary>
        public static IEnumerable<int> Span(int from, int to)
        {
            for (int m = from, n = 0; n < 12; m = m % 12 + 1, n++)
            {
                yield return m;
                if (m == to) yield break;
            }
        }
    }
}
