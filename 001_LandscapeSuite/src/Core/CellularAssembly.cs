/*
 * Plain holders for an assembly's types, rows, groups and counts; only AsmNumbers has behaviour:
 * defaulted lookups and a copy.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public sealed class AsmType
    {
        public string Id;
        public string Name;
        public string Noun;
        public string Shelf;
    }

    // A row's values: numbers and strings in two maps, matched by exact name.
    public sealed class AsmNumbers
    {
        /// <summary>
        /// Keys compare ordinally, so "Depth" and "depth" are separate entries.
        /// </summary>
        public Dictionary<string,double> N = new Dictionary<string,double>(StringComparer.Ordinal);
        public Dictionary<string,string> S = new Dictionary<string,string>(StringComparer.Ordinal);
        public string Code = "";
        /// <summary>
        /// A missing number reads as 0, so an absent key looks like a stored zero; setting adds or
        /// overwrites.
        /// </summary>
        public double this[string k]
        {
            get { double v; return N.TryGetValue(k, out v) ? v : 0; }
            set { N[k] = value; }
        }
        /// <summary>
        /// A missing string reads as "".
        /// </summary>
        public string Pick(string k) { string v; return S.TryGetValue(k, out v) ? v : ""; }
        /// <summary>
        /// The copy gets its own maps, filled entry by entry, so later changes to either object's N
        /// or S do not reach the other.
        /// </summary>
        public AsmNumbers Copy()
        {
            var c = new AsmNumbers { Code = Code };
            foreach (var p in N) c.N[p.Key] = p.Value;
            foreach (var p in S) c.S[p.Key] = p.Value;
            return c;
        }
    }

    // One row of a thing's make-up.
    public sealed class AsmRow
    {
        public char T;
        public string Key = "", Label = "", Part = "", Guide = "", Unit = "m";
        public string Extra;
        public string Read, Act;
        public string[] Opts;
    }

    public sealed class AsmGroup
    {
        public string Title = "", Em = "";
        public List<AsmRow> Rows = new List<AsmRow>();
    }

    public sealed class AsmCount
    {
        public int Big;
        public string Word = "", Sum1 = "", Sum2 = "";
    }
}
