using System;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// The crossing types — their sheet words, their stored codes and how a
    /// typed word is read back.
    /// </summary>
    public static class CrossingTypes
    {
        /// <summary>
        /// The array index is the enum's value, so Words must stay in the enum's order.
        /// </summary>
        public static string Word(CrossingType t)
        {
            return Words[(int)t];
        }

        /// <summary>The stored word of a type.</summary>
        public static string Code(CrossingType t)
        {
            // These are the stored codes; changing one leaves stored crossings reading back
            // differently.
            switch (t)
            {
                case CrossingType.RaisedTable: return "table";
                case CrossingType.PaintedLines: return "lines";
                case CrossingType.FlushPaved: return "flush";
                default: return "zebra";
            }
        }

        /// <summary>A word read as a type — anything unknown is Zebra.</summary>
        public static CrossingType Parse(string s)
        {
            CrossingType t;
            return TryParse(s, out t) ? t : CrossingType.Zebra;
        }

        public static bool TryParse(string s, out CrossingType t)
        {
            t = CrossingType.Zebra;
            // Spaces, hyphens and commas are dropped and case folded, so "Raised-Table" and
            // "raised table" both read as "raisedtable".
            var k = (s ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace(",", "");
            if (k.Length == 0) return false;
            if (k == "zebra" || k == "z")
            {
                t = CrossingType.Zebra; return true;
            }
            // Prefix tests run in this order; a word starting "raised" is a table whatever
            // follows.
            if (k == "table" || k.StartsWith("raised", StringComparison.Ordinal) || k == "r")
            {
                t = CrossingType.RaisedTable; return true;
            }
            if (k == "lines" || k.StartsWith("painted", StringComparison.Ordinal) || k == "p")
            {
                t = CrossingType.PaintedLines; return true;
            }
            if (k == "flush" || k.StartsWith("flush", StringComparison.Ordinal) || k == "f")
            {
                t = CrossingType.FlushPaved; return true;
            }
            return false;
        }

        /// <summary>The type after this one, round the list.</summary>
        public static CrossingType Next(CrossingType t)
        {
            // Wraps: the type after Flush Paved is Zebra.
            return All[((int)t + 1) % All.Length];
        }

        /// <summary>A paved crossing — a raised table or flush paving.</summary>
        public static bool Paved(CrossingType t)
        {
            return t == CrossingType.RaisedTable || t == CrossingType.FlushPaved;
        }

        /// <summary>A painted crossing — zebra bars or painted lines.</summary>
        public static bool Painted(CrossingType t)
        {
            return t == CrossingType.Zebra || t == CrossingType.PaintedLines;
        }

        /// <summary>
        /// Same order as Words and the enum; Word and Next index into these arrays.
        /// </summary>
        public static readonly CrossingType[] All = { CrossingType.Zebra, CrossingType.RaisedTable, CrossingType.PaintedLines, CrossingType.FlushPaved };
        public static readonly string[] Words = { "Zebra", "Raised Table", "Painted Lines", "Flush Paved" };
    }
}
