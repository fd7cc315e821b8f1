/*
 * Describes one gate element. Its width and height come from sizes written in the item key part of
 * the variant key, falling back on defaults, and its choices start from fixed values. Its rows and
 * worked-out words describe the leaf, swing, hinge, latch and posts. The width also decides the
 * leaves' start choice, and it is halved for the leaf size shown on a double gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// A gate: its width and height, one leaf or a double, which way it swings, which post it is
    /// hinged on, what it shuts with, and the size of the two posts it hangs between.
    /// </summary>
    public sealed class GateCard : SiteCard
    {
        public static GateCard Of(string variantKey, IDictionary<string, string> vals)
        {
            // A null key becomes empty and null values an empty dictionary, so VariantKey and Vals
            // are never null after Of.
            return new GateCard { VariantKey = variantKey ?? "", Vals = vals ?? new Dictionary<string, string>() };
        }

        public override string Title { get { return "Gate Card"; } }

        public double W { get { return Num("gate_w").Value; } }
        public double H { get { return Num("gate_h").Value; } }
        /// <summary>
        /// Double, SwingsOut and HingedRight are true only for the exact values "double", "out" and
        /// "right"; any other value reads as single, in and left.
        /// </summary>
        public bool Double { get { return Choice("gate_leaves") == "double"; } }
        public bool SwingsOut { get { return Choice("gate_swing") == "out"; } }
        public bool HingedRight { get { return Choice("gate_hinge") == "right"; } }
        public double PostSize { get { return Num("gate_post").Value; } }

        public override string Summary
        {
            get { return MadeUnits.Box(W) + " · " + (Double ? "double leaf" : "single leaf")
                         + ", swings " + (SwingsOut ? "out" : "in"); }
        }

        /// <summary>Width and height come from the sizes in the variant's item key; else defaults.</summary>
        public override KerbNum Num(string field)
        {
            string itemKey;
            string words;
            string tie;
            string dims;
            // Only the item key returned here is read for sizes.
            CountEngine.SplitVariantKey(VariantKey ?? "", out itemKey, out words, out tie, out dims);
            var nums = new List<double>();
            // Both x and X become ×, and each piece keeps only its leading digits and dots, so
            // "1200x1800mm" gives 1200 and 1800. A piece that starts with a letter parses to
            // nothing and is skipped, and zero values are skipped too.
            foreach (var piece in (itemKey ?? "").Replace('x', '×').Replace('X', '×').Split('×'))
            {
                double d;
                if (double.TryParse(new string(piece.Trim().TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()),
                                    NumberStyles.Float, Inv, out d) && d > 0) nums.Add(d);
            }
            switch (field)
            {
                // Sizes are taken by order: the first is the width and the second the height, so a
                // key with one size supplies only the width.
                case "gate_w": return Pick(field, nums.Count >= 1 ? nums[0] : double.NaN, 1200, false);
                case "gate_h": return Pick(field, nums.Count >= 2 ? nums[1] : double.NaN, 1800, false);
                case "gate_post": return Pick(field, double.NaN, 100, false);
                default: return new KerbNum(0, "start");
            }
        }

        public override string StartChoice(string field)
        {
            switch (field)
            {
                // A width over 1800 starts as a double gate: 2400 starts double, while 1800
                // exactly starts single.
                case "gate_leaves": return W > 1800 ? "double" : "single";
                case "gate_swing": return "in";
                case "gate_hinge": return "left";
                case "gate_latch": return "latch";
                default: return "";
            }
        }

        private static string[] L(params string[] k) { return k; }

        public override List<CardGroup> Groups()
        {
            var units = MadeUnits.Word();
            var latch = SiteVals.Word(GateVals.LatchValues, GateVals.LatchWords, Choice("gate_latch"));
            // For a double gate the rows show W / 2 for each leaf, and the hinge guide says each
            // leaf hangs on its own post whatever side is picked.
            return new List<CardGroup>
            {
                new CardGroup("The Gate", MadeUnits.Set(W, H))
                    .Add(new CardRow
                    {
                        Field = "gate_w", Label = "Width", Unit = units, Lights = L("w", "leaf"),
                        Tip = "The clear opening it closes: the fence opens round it by this much and counts it less.",
                        Guide = "The clear opening it closes: " + MadeUnits.Box(W)
                                + "; the fence opens round it by this much and counts it less."
                    })
                    .Add(new CardRow
                    {
                        Field = "gate_h", Label = "Height", Unit = units, Lights = L("h", "leaf"),
                        Tip = "From the ground to its top.",
                        Guide = "From the ground to its top: " + MadeUnits.Box(H) + "."
                    })
                    .Add(new CardRow
                    {
                        Field = "gate_leaves", Label = "Leaves", Kind = SiteRowKind.Choice,
                        Values = GateVals.LeavesValues, Words = GateVals.LeavesWords,
                        Lights = L("leaf", "swing"),
                        Tip = "One leaf, or two meeting in the middle.",
                        Guide = Double ? "Two leaves of " + MadeUnits.Box(W / 2) + ", meeting in the middle."
                                       : "One leaf of " + MadeUnits.Box(W) + "."
                    })
                    .Add(new CardRow
                    {
                        Field = "gate_swing", Label = "Swing", Kind = SiteRowKind.Choice,
                        Values = GateVals.SwingValues, Words = GateVals.SwingWords, Lights = L("swing", "leaf"),
                        Tip = "Which side it opens to (the plan draws its arc): In is the fence's back.",
                        Guide = (SwingsOut ? "It swings out" : "It swings in, to the fence's back")
                                + " (the Plan draws its arc)."
                    })
                    .Add(new CardRow
                    {
                        Field = "gate_hinge", Label = "Hinge", Kind = SiteRowKind.Choice,
                        Values = GateVals.HingeValues, Words = GateVals.HingeWords, Lights = L("swing", "post"),
                        Tip = "Which post carries it, seen from the front.",
                        Guide = Double ? "Each leaf hangs on its own post."
                                       : (HingedRight ? "Hung on the right post" : "Hung on the left post")
                                         + ", seen from the front."
                    })
                    .Add(new CardRow
                    {
                        Field = "gate_latch", Label = "Latch", Kind = SiteRowKind.Choice,
                        Values = GateVals.LatchValues, Words = GateVals.LatchWords, Lights = L("leaf"),
                        Tip = "How it shuts.",
                        Guide = "How it shuts: " + latch + "."
                    }),
                new CardGroup("Its Posts", "a post either side, on the fence's fixing")
                    .Add(new CardRow
                    {
                        Field = "gate_post", Label = "Gate Posts", Unit = units + " square", Lights = L("post"),
                        Tip = "The two posts it hangs between (heavier than the fence's).",
                        Guide = "The two posts it hangs between: " + MadeUnits.Box(PostSize) + " square."
                    })
            };
        }

        /// <summary>
        /// These rows are words only: the fence is said to count the gate's width less, and the
        /// leaf is halved for a double gate.
        /// </summary>
        public override List<KeyValuePair<string, string>> WorkedOut()
        {
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("On a Fence",
                    "the run opens " + MadeUnits.Words(W) + " for it, a post either side, no panel across it"),
                new KeyValuePair<string, string>("Counted",
                    "1 no. a gate, on its own FE row; the fence counts " + MadeUnits.Words(W) + " less"),
                new KeyValuePair<string, string>("Leaf", Double
                    ? "two of " + MadeUnits.Words(W / 2)
                    : "one of " + MadeUnits.Words(W))
            };
        }

        /// <summary>
        /// An unknown field comes back as its own name, and null comes back as empty.
        /// </summary>
        public override string Label(string field)
        {
            switch (field)
            {
                case "gate_w": return "Width";
                case "gate_h": return "Height";
                case "gate_leaves": return "Leaves";
                case "gate_swing": return "Swing";
                case "gate_hinge": return "Hinge";
                case "gate_latch": return "Latch";
                case "gate_post": return "Gate Posts";
                default: return field ?? "";
            }
        }
    }
}
