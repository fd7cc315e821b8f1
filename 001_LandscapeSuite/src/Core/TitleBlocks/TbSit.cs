using System;
using System.Linq;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>How text sits in one box: where it attaches, how far from the edges,
    /// how tall, and what happens when it is too wide.</summary>
    public sealed class TbSit
    {
        public const string PastTwo = "two";
        public const string PastSmaller = "smaller";
        public const string PastStop = "stop";

        /// <summary>
        /// Heights are tried in this order when text must shrink, so the list must stay ascending;
        /// Ladder[0] is the smallest height Place will ever fall back to.
        /// </summary>
        public static readonly double[] Ladder = new double[] { 1.8, 2.5, 3.5, 5, 7 };
        public static readonly string[] AlignNames = new string[]
        {
            "Top Left", "Top Centre", "Top Right",
            "Middle Left", "Middle Centre", "Middle Right",
            "Bottom Left", "Bottom Centre", "Bottom Right"
        };

        /// <summary>
        /// Out-of-range values are clamped to 0..8 wherever read; index = row × 3 + column, so 6 is
        /// bottom left.
        /// </summary>
        public int Align = 6;                        // 0..8, top left to bottom right
        public bool EachSide;                        // four distances instead of one
        public double Edge = 1.5;                    // mm from every edge
        public double Left = 1.5, Right = 1.5, Top = 1.5, Bottom = 1.5;
        public double Height = 2.5;                  // text height, mm
        public string Style = "";
        public double Width = 1;                     // width factor
        public bool Caps;
        public string Past = PastTwo;                // what happens when the words are too wide

        /// <summary>
        /// With EachSide off, the four separate distances are kept but ignored, so switching back
        /// restores them.
        /// </summary>
        public double L { get { return EachSide ? Left : Edge; } }
        public double R { get { return EachSide ? Right : Edge; } }
        public double T { get { return EachSide ? Top : Edge; } }
        public double B { get { return EachSide ? Bottom : Edge; } }

        public string AlignName { get { return AlignNames[Math.Max(0, Math.Min(8, Align))]; } }
        public bool OnLadder { get { return Ladder.Any(r => Math.Abs(r - Height) < 0.01); } }

        /// <summary>
        /// Any value other than the two named ones, including null, reads as two lines, matching
        /// how Place and FromNode treat it.
        /// </summary>
        public static string PastName(string p)
        {
            if (p == PastSmaller) return "Smaller Text";
            if (p == PastStop) return "Stop the Issue";
            return "Two Lines";
        }

        public TbSit Copy()
        {
            // A shallow copy is a full copy here, since every field is a value or an immutable
            // string.
            return (TbSit)MemberwiseClone();
        }

        // a height within 0.05 mm of a ladder step becomes that step
        public static double Snap(double h)
        {
            foreach (var c in Ladder)
                if (Math.Abs(c - h) <= 0.05) return c;
            return Math.Round(h, 2);
        }
    }
}
