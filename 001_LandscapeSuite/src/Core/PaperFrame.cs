using System;
using LandscapeSuite.Core.TitleBlocks;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The paper's own frame — one table. What a paper's sheet fills
    /// right now: the drawing area of the project's title block, else
    /// the paper's own figures below.
    /// </summary>
    public static class PaperFrame
    {
        /// <summary>
        /// Frames is parallel to Papers by index; the two must change together.
        /// </summary>
        public static readonly string[] Papers
            = { "A0", "A1", "A2", "A3" };
        /// <summary>
        /// Landscape width × height in millimetres, one row per paper above.
        /// </summary>
        public static readonly double[][] Frames = new[]
        {
            new[] { 1075.0, 735.0 }, new[] { 760.0, 520.0 },
            new[] { 537.0, 368.0 }, new[] { 380.0, 260.0 },
        };

        /// <summary>
        /// The title block's frame for a paper and its name, or null.
        /// Replaceable, so a test can stand in for the project's title
        /// block.
        /// </summary>
        public static Func<string, Tuple<double[], string>> TitleBlock
            = DefaultTitleBlock;

        /// <summary>
        /// Any failure is noted and yields null, so the paper's own figures are used.
        /// </summary>
        private static Tuple<double[], string> DefaultTitleBlock(string paper)
        {
            try
            {
                TbTemplate t = TitleBlocks.TbStore.Current();
                if (t == null) return null;
                TbLaid lay = TitleBlocks.TbReflow.Lay(t, paper);
                if (lay == null || lay.DrawingArea == null
                    || lay.DrawingArea.Length < 4) return null;
                // Item [2] and [3] of the drawing area are read as width and height, rounded to
                // whole millimetres.
                double w = Math.Round(lay.DrawingArea[2]);
                double h = Math.Round(lay.DrawingArea[3]);
                // 50 mm or less is taken as no usable area; Of repeats this test because
                // TitleBlock can be replaced.
                if (w <= 50 || h <= 50) return null;
                return Tuple.Create(new[] { w, h },
                    string.IsNullOrWhiteSpace(t.Name)
                        ? "the project's title block" : t.Name.Trim());
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note(
                    "PaperFrame — the title block's drawing area", e);
                return null;
            }
        }

        /// <summary>
        /// The frame for <paramref name="paper"/>, turned
        /// <paramref name="portrait"/> when asked. Returns null and
        /// leaves <paramref name="from"/> null when the paper is
        /// not one the suite carries. <paramref name="from"/> says
        /// whose figures the frame is.
        /// </summary>
        public static double[] Of(string paper, bool portrait,
            out string from)
        {
            from = null;
            // Paper names match exactly, case-sensitive, so "a1" is not carried.
            int i = Array.IndexOf(Papers, paper);
            if (i < 0) return null;
            double w = Frames[i][0], h = Frames[i][1];
            Tuple<double[], string> block = null;
            // Catches throws from a replaced TitleBlock too, so a bad block never stops the frame.
            try
            {
                block = TitleBlock == null
                    ? null : TitleBlock(paper);
            }
            catch
            {
                block = null;
            }
            if (block != null && block.Item1 != null
                && block.Item1.Length >= 2
                && block.Item1[0] > 50 && block.Item1[1] > 50)
            {
                w = block.Item1[0];
                h = block.Item1[1];
                from = "from " + block.Item2;
            }
            else
            {
                from = "the " + paper + " paper's own, no title block yet";
            }
            // Portrait swaps to height × width, e.g. A3 becomes 260 × 380.
            return portrait ? new[] { h, w } : new[] { w, h };
        }

        /// <summary>
        /// Does a plan's recorded size still match the paper's frame,
        /// turned the way the record is? Half a millimetre is tolerated.
        /// Null plans and papers the suite does not carry never drift.
        /// </summary>
        public static bool Drifted(SheetSet.KeyPlan k, out double[] want,
            out string from)
        {
            want = null; from = null;
            if (k == null) return false;
            // A record taller than wide is read as portrait, so the comparison is made in the
            // record's own turn.
            want = Of(k.Paper, k.FrameH > k.FrameW, out from);
            return want != null
                && (Math.Abs(want[0] - k.FrameW) > 0.5
                    || Math.Abs(want[1] - k.FrameH) > 0.5);
        }
    }
}
