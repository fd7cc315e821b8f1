/*
 * Describes one fence element on a site card: it reads the element's stored values through typed
 * properties with defaults, builds the grouped editing rows whose tips and guide text change with
 * the kind and the fixing, and works out its quantities. The arithmetic runs one way. Stretches
 * splits a run's length, less its gates, into equal stretches. Panels cuts each stretch into
 * panels by the post centres and the Panels choice, and Bill totals posts, panels, rail metres and
 * one fixing line from those panels. OnWall and WallFix are set from outside the stored values and
 * steer both Plate and the fixing line Bill writes. WorkedOut and PanelWords restate the same
 * rules in words on a 10 m stretch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// A fence: its height, how far apart the posts stand and what they are, whether the
    /// last panel is cut short, how the posts are fixed, and what it is bought as.
    /// </summary>
    public sealed class FenceCard : SiteCard
    {
        /// <summary>
        /// A null key becomes empty and null values an empty dictionary, so VariantKey and Vals are
        /// never null after Of.
        /// </summary>
        public static FenceCard Of(string variantKey, IDictionary<string, string> vals)
        {
            return new FenceCard { VariantKey = variantKey ?? "", Vals = vals ?? new Dictionary<string, string>() };
        }

        public override string Title { get { return "Fence Card"; } }
        /// <summary>
        /// OnWall and WallFix are plain fields, not stored values. When OnWall is true, WallFix
        /// picks the wall fixing: empty or "plate" means base plates, and "core" and "side" each
        /// get their own line in Bill.
        /// </summary>
        public bool OnWall;
        public string WallFix = "";

        /// <summary>Last panel cut (the classic worksheet) or panels equal.</summary>
        public static readonly string[] PanelsValues = { "no", "yes" };
        /// <summary>
        /// Pairs by index with PanelsValues: "no" shows as equal panels and "yes" as whole panels
        /// with the last one cut, which is what LastCut reads.
        /// </summary>
        public static readonly string[] PanelsWords = { "Equal per Stretch", "Whole, Last One Cut" };

        public string Kind { get { return Choice("fence_kind"); } }
        public double H { get { return Num("fence_h").Value; } }
        public double Spacing { get { return Num("fence_spacing").Value; } }
        public double Post { get { return Num("fence_post").Value; } }
        public bool LastCut { get { return On("fence_lastcut"); } }

        /// <summary>Base plates: on a wall unless another wall fixing is set; else as picked.</summary>
        public bool Plate { get { return OnWall ? (WallFix == "" || WallFix == "plate") : Choice("fence_fix") == "plate"; } }
        /// <summary>
        /// Never true on a wall, whatever fence_fix holds; off a wall only the "root" choice sets
        /// it.
        /// </summary>
        public bool RootFixed { get { return !OnWall && Choice("fence_fix") == "root"; } }
        public double FootW { get { return Num("fence_foot_w").Value; } }
        public double FootD { get { return Num("fence_foot_d").Value; } }
        public double PlateW { get { return Num("fence_plate").Value; } }
        public int Bolts { get { return Count("fence_bolts", 4); } }
        /// <summary>
        /// Zero for kinds without rails, whatever fence_rails stores; this is how Bill and
        /// WorkedOut drop their rail lines.
        /// </summary>
        public int Rails { get { return FenceVals.HasRails(Kind) ? RunParts.RailsPerPanel(Vals) : 0; } }
        public RunPart PostPart { get { return RunParts.PartOf(Vals, "post"); } }
        public RunPart Infill { get { return RunParts.PartOf(Vals, "infill"); } }
        public RunPart RailPart { get { return RunParts.PartOf(Vals, "rail"); } }

        /// <summary>Finish and colour as one phrase, as on the schedule's row.</summary>
        public string FinishWords
        {
            get
            {
                // A finish found in FenceVals.Finishes is shown by its word, and any other stored
                // text passes through as it is. The colour follows after one space only when it is
                // non-empty, so a finish with no colour reads as the finish word alone.
                var colour = Stored("fence_colour");
                var finish = Choice("fence_finish");
                return (Array.IndexOf(FenceVals.Finishes, finish) >= 0
                        ? SiteVals.Word(FenceVals.Finishes, FenceVals.FinishWords, finish)
                        : finish) + (colour.Length > 0 ? " " + colour : "");
            }
        }

        public override string Summary
        {
            get { return SiteVals.Word(FenceVals.Kinds, FenceVals.KindWords, Kind) + " · "
                         + MadeUnits.Box(H) + " · posts at most " + MadeUnits.Words(Spacing); }
        }

        /// <summary>The height falls back on the largest size in the words; the rest on defaults.</summary>
        public override KerbNum Num(string field)
        {
            // The sizes are parsed on every call, whatever field is asked for. tallest stays NaN
            // when the words carry no size, which is the same value the other fields pass.
            var nums = SizeNums(SizeWords);
            var tallest = nums.Count >= 1 ? nums.Max() : double.NaN;
            switch (field)
            {
                case "fence_h": return Pick(field, tallest, 1800, false);
                case "fence_spacing": return Pick(field, double.NaN, 2500, false);
                // The post default follows the kind: 100 for timber kinds, 80 for all others.
                case "fence_post": return Pick(field, double.NaN, FenceVals.Timber(Kind) ? 100.0 : 80.0, false);
                case "fence_foot_w": return Pick(field, double.NaN, 300, false);
                case "fence_foot_d": return Pick(field, double.NaN, 600, false);
                case "fence_plate": return Pick(field, double.NaN, 200, false);
                // Any other field, including choice fields such as fence_kind, gets a zero value
                // marked "start".
                default: return new KerbNum(0, "start");
            }
        }

        public override string StartChoice(string field)
        {
            // Reads the stored kind directly and treats empty as railings, the same as the
            // fence_kind start. The finish therefore starts on stain for a timber kind and on
            // powder for anything else.
            var given = Stored("fence_kind");
            var kind = string.IsNullOrEmpty(given) ? "railings" : given;
            switch (field)
            {
                case "fence_kind": return "railings";
                case "fence_lastcut": return "no";
                case "fence_fix": return "footing";
                case "fence_finish": return FenceVals.Timber(kind) ? "stain" : "powder";
                // Bolts start at 4, written with the invariant culture, which matches the fallback
                // of 4 that Bolts passes to Count.
                case "fence_bolts": return 4.ToString(Inv);
                case "fence_rails": return "2";
                default: return "";
            }
        }

        /// <summary>
        /// Returns its arguments as the array, a short way to write each row's Lights.
        /// </summary>
        private static string[] L(params string[] k) { return k; }

        /// <summary>
        /// Groups are added in a fixed order: the fence, posts and panels, bought items, fixing,
        /// then finish. The rails rows appear only for kinds with rails. The fixing group gets
        /// either the plate row, with its bolts inline, or the footing pair, never both, following
        /// Plate.
        /// </summary>
        public override List<CardGroup> Groups()
        {
            var units = MadeUnits.Word();
            var kindWords = SiteVals.Word(FenceVals.Kinds, FenceVals.KindWords, Kind);
            var groups = new List<CardGroup>();
            var the = new CardGroup("The Fence", kindWords)
                .Add(new CardRow
                {
                    Field = "fence_kind", Label = "Kind", Kind = SiteRowKind.Choice, Tiles = true,
                    Values = FenceVals.Kinds, Words = FenceVals.KindWords, Lights = L("panel", "rails"),
                    Tip = "What it is: the elevation draws it; rails come with every kind but "
                        + "weldmesh and chain link.",
                    Guide = kindWords + ": the bay draws it"
                            + (FenceVals.HasRails(Kind) ? ", its rails along each panel." : "; it hangs on its posts, no rails.")
                })
                .Add(new CardRow
                {
                    Field = "fence_h", Label = "Height", Unit = units, Lights = L("h"),
                    Tip = "From the ground to its top.",
                    Guide = "From the ground to its top: " + MadeUnits.Box(H) + "."
                });
            groups.Add(the);
            var postsAndPanels = new CardGroup("Posts and Panels", LastCut ? "last panel cut" : "equal panels")
                .Add(new CardRow
                {
                    Field = "fence_spacing", Label = "Post Centres", Unit = units + " at most", Lights = L("pc"),
                    Tip = "The furthest two posts may stand apart. Each stretch (between corners, ends and "
                        + "gates) takes equal panels at or under it.",
                    Guide = "The furthest two posts may stand apart: each stretch takes equal panels at or "
                            + "under " + MadeUnits.Box(Spacing) + "."
                })
                .Add(new CardRow
                {
                    Field = "fence_post", Label = "Post", Unit = units + " square", Lights = L("post"),
                    Tip = "The post's size (an SHS or a timber post).",
                    Guide = "The post's size (an SHS or a timber post): " + MadeUnits.Box(Post) + " square."
                })
                .Add(new CardRow
                {
                    Field = "fence_lastcut", Label = "Panels", Kind = SiteRowKind.Choice,
                    Values = PanelsValues, Words = PanelsWords, Lights = L("last", "panel"),
                    Tip = "Equal per Stretch: every stretch split into equal panels. Whole, Last One Cut: "
                        + "whole panels at the post centres and the last of each stretch cut (today's rule).",
                    Guide = LastCut
                            ? "Whole panels at the post centres; the last of each stretch cut short (see the Plan)."
                            : "Every stretch split into equal panels (see the Plan)."
                });
            // Kinds without rails leave this row out, so a stored fence_rails value is not offered
            // for editing.
            if (FenceVals.HasRails(Kind))
                postsAndPanels.Add(new CardRow
                {
                    Field = "fence_rails", Label = "Rails", Kind = SiteRowKind.Count, Unit = "a panel",
                    Lights = L("rails"),
                    Tip = "How many rails run along each panel (counted in metres).",
                    Guide = Rails + " rails along each panel, counted in "
                            + (BillUnits.Imperial() ? "feet" : "metres") + "."
                });
            // Cut panels add only a warning here; the counts themselves come from Panels.
            if (LastCut)
                postsAndPanels.Warnings.Add("The last panel of each stretch is cut short.");
            groups.Add(postsAndPanels);
            var items = new CardGroup("Bought As Items", "else counted with the fence")
                .Add(new CardRow
                {
                    Field = "part_post", Role = "post", Label = "Posts", Kind = SiteRowKind.List,
                    Lights = L("post"),
                    Tip = "The posts as an item of the project (counted on its own row). Counted with the fence: under the fence.",
                    Guide = "The posts as an item of the project, counted on its own row."
                })
                .Add(new CardRow
                {
                    Field = "part_infill", Role = "infill", Label = "Panels", Kind = SiteRowKind.List,
                    Lights = L("panel"),
                    Tip = "The infill panels as an item of the project.",
                    Guide = "The infill panels as an item of the project."
                });
            if (FenceVals.HasRails(Kind))
                items.Add(new CardRow
                {
                    Field = "part_rail", Role = "rail", Label = "Rails", Kind = SiteRowKind.List,
                    Lights = L("rails"),
                    Tip = "The rails as an item of the project.",
                    Guide = "The rails as an item of the project."
                });
            groups.Add(items);
            var fixing = new CardGroup("Fixing", "every post, both sides of a gate")
                .Add(new CardRow
                {
                    Field = "fence_fix", Label = "Fixing", Kind = SiteRowKind.Choice,
                    Values = FenceVals.Fixes, Words = FenceVals.FixWords, Lights = L("fix"),
                    Tip = "Every post takes the fixing picked: a concrete footing in the ground, or a base "
                        + "plate bolted down (on a wall or a slab).",
                    Guide = Plate ? "Every post on a base plate bolted down."
                                  : "Every post set in a concrete footing in the ground."
                });
            // Uses the same Plate test as the guide text above. The footing guide divides mm³ by
            // 1e9 to get m³: 300 × 300 × 600 is 54,000,000 mm³, or 0.054 m³, before VolFromM3
            // turns it into the bill's volume unit.
            if (Plate)
                fixing.Add(new CardRow
                {
                    Field = "fence_plate", Label = "Base Plate", Unit = units + " square",
                    Inline = "fence_bolts", InlinePre = "bolts", InlineCount = true,
                    Lights = L("plate"),
                    Tip = "The plate's size, bolted down, and its anchor bolts.",
                    Guide = "A " + MadeUnits.Box(PlateW) + " plate, " + Bolts + " anchor bolts."
                });
            else
                fixing.Add(new CardRow
                {
                    Field = "fence_foot_w", Field2 = "fence_foot_d", Label = "Footing",
                    Kind = SiteRowKind.Pair, Unit = units, Lights = L("foot"),
                    Tip = "Each post's concrete footing: square × deep (counted in m³).",
                    Guide = "Each post's footing: " + MadeUnits.Box(FootW) + " square × "
                            + MadeUnits.Box(FootD) + " deep ("
                            + BillUnits.VolFromM3(FootW * FootW * FootD / 1e9).ToString("0.000", Inv)
                            + " " + BillUnits.VolWord() + ")."
                });
            groups.Add(fixing);
            // The colour is read as stored; when it is empty the guide shows a dash.
            var colour = Stored("fence_colour");
            groups.Add(new CardGroup("Finish", "a word on each row, never counted")
                .Add(new CardRow
                {
                    Field = "fence_finish", Label = "Finish", Kind = SiteRowKind.Choice, Drop = true,
                    Values = FenceVals.Finishes, Words = FenceVals.FinishWords,
                    Lights = L("finish", "post", "panel", "rails"),
                    Tip = "How it is finished (said on the schedule's row, never counted).",
                    Guide = "How it is finished, said on the schedule row."
                })
                .Add(new CardRow
                {
                    Field = "fence_colour", Label = "Colour", Kind = SiteRowKind.Words,
                    Lights = L("finish", "post", "panel", "rails"),
                    Tip = "Its colour, as it is ordered (RAL 7016).",
                    Guide = "As it is ordered: " + (colour.Length > 0 ? colour : "—") + "."
                }));
            return groups;
        }

        // ----------------------------------------------------------------------
        // Arithmetic: panels per stretch, posts, rails and the bill.
        // ----------------------------------------------------------------------

        /// <summary>The run's length less its gates, split equally into one stretch more than the gates.</summary>
        public static List<double> Stretches(double lengthMm, IList<double> gatesMm)
        {
            // Gates of zero or less are dropped before summing and add no stretch, and the open
            // length never goes below zero. Example: 12000 with gates of 1000, 0 and 1200 keeps
            // two gates and leaves 9800, giving three stretches of about 3266.7 each. Every
            // stretch has the same length, wherever the gates stand.
            var gates = (gatesMm ?? new double[0]).Where(g => g > 0).ToList();
            var open = Math.Max(0, lengthMm - gates.Sum());
            var count = gates.Count + 1;
            return Enumerable.Repeat(open / count, count).ToList();
        }

        /// <summary>Infill panels one stretch takes (mm each), per the Panels choice.</summary>
        public List<double> Panels(double stretchMm)
        {
            var list = new List<double>();
            // A stretch of 1 mm or less, or a spacing that is zero, negative or NaN, gives no
            // panels. The negated comparisons also catch NaN, since any comparison with NaN is
            // false.
            if (!(stretchMm > 1) || !(Spacing > 0)) return list;
            if (LastCut)
            {
                // The 1e-9 stops an exact multiple from flooring one short through rounding error.
                // Example: 10000 at 2400 gives 4 whole panels and a 400 rest, five panels in all;
                // at 2500 it gives 4 and no rest.
                var whole = (int)Math.Floor(stretchMm / Spacing + 1e-9);
                for (var i = 0; i < whole; i++) list.Add(Spacing);
                var rest = stretchMm - whole * Spacing;
                // A rest of 1 mm or less is dropped rather than made into a sliver panel.
                if (rest > 1) list.Add(rest);
            }
            else
            {
                // Takes just enough equal panels that none is longer than the spacing, and the
                // 1e-9 stops an exact multiple from taking an extra panel. Example: 10000 at 2400
                // gives ceil(4.17) = 5 panels of 2000; at 2500 it gives 4 of 2500.
                var nos = Math.Max(1, (int)Math.Ceiling(stretchMm / Spacing - 1e-9));
                for (var i = 0; i < nos; i++) list.Add(stretchMm / nos);
            }
            return list;
        }

        /// <summary>The fence's bill lines by the run's stretches (mm each): posts, panels, rails and
        /// its fixing, merged.</summary>
        public List<SiteBillLine> Bill(IList<double> stretchesMm)
        {
            var lines = new List<SiteBillLine>();
            var posts = 0;
            var panels = 0;
            var railM = 0.0;
            var sizes = new List<double>();
            // Each stretch is counted on its own, with both of its end posts, so two stretches of
            // 4 panels count 10 posts. A stretch that yields no panels adds nothing.
            foreach (var stretch in stretchesMm ?? new double[0])
            {
                var panelList = Panels(stretch);
                if (panelList.Count == 0) continue;
                panels += panelList.Count;
                posts += panelList.Count + 1;  // a post between panels, one past the last
                railM += panelList.Sum();      // a rail is the panel's length
                sizes.AddRange(panelList);
            }
            // When no stretch yields panels the bill is empty rather than holding zero-quantity
            // lines.
            if (posts == 0) return lines;
            lines.Add(new SiteBillLine { Key = "posts", Words = "posts",
                                         Dims = MadeUnits.Short(Post, Post), Unit = "no",
                                         Qty = posts, Part = PostPart.Set });
            // Panels are grouped by their length rounded to the mm, one line for each size.
            // Last-cut panels of 2400 and 400 become two lines, while equal panels of one length
            // become one line.
            foreach (var group in sizes.GroupBy(x => Math.Round(x)))
                lines.Add(new SiteBillLine { Key = "panels", Words = "panels",
                                             Dims = MadeUnits.Short(group.Key), Unit = "no",
                                             Qty = group.Count(), Part = Infill.Set });
            // Rail metres are the panel length times the rails a panel: 10000 mm of panels with 2
            // rails gives 20 m.
            if (Rails > 0)
                lines.Add(new SiteBillLine { Key = "rails", Words = "rails",
                                             Dims = Rails + " a panel", Unit = "m",
                                             Qty = railM * Rails / 1000, Part = RailPart.Set });
            // Only one fixing line is written, tested in this order: the wall's core and side
            // fixings, then root, then plate, then a footing. Side brackets count two a post.
            // Footings are billed in m³: 10 posts on 300 × 300 × 600 footings give 0.54.
            if (OnWall && WallFix == "core")
                lines.Add(new SiteBillLine { Key = "cored", Words = "posts core drilled into the wall, grouted",
                                             Dims = MadeUnits.Short(Post, Post), Unit = "no", Qty = posts });
            else if (OnWall && WallFix == "side")
                lines.Add(new SiteBillLine { Key = "brackets", Words = "side fixing brackets",
                                             Dims = Bolts + " bolts", Unit = "no", Qty = posts * 2 });
            else if (RootFixed)
                lines.Add(new SiteBillLine { Key = "rootfix", Words = "root sockets",
                                             Dims = MadeUnits.Short(Post, Post), Unit = "no", Qty = posts });
            else if (Plate)
                lines.Add(new SiteBillLine { Key = "plates", Words = "base plates",
                                             Dims = MadeUnits.Short(PlateW, PlateW) + ", " + Bolts + " bolts",
                                             Unit = "no", Qty = posts });
            else if (FootW > 0 && FootD > 0)
                lines.Add(new SiteBillLine { Key = "postfoot", Words = "post footings",
                                             Dims = MadeUnits.Short(FootW, FootW, FootD), Unit = "m3",
                                             Qty = posts * (FootW / 1000) * (FootW / 1000) * (FootD / 1000) });
            return SiteBill.Merge(lines);
        }

        /// <summary>
        /// The rules in words: a 10 m stretch, posts per metre, where posts stand and how they are
        /// fixed, the rails, and the metres counted.
        /// </summary>
        public override List<KeyValuePair<string, string>> WorkedOut()
        {
            var rows = new List<KeyValuePair<string, string>>();
            // metres holds Imperial()'s result, so when it is true the rows use feet: "Posts a
            // Foot", "Rails a Foot" and "ft".
            var metres = BillUnits.Imperial();
            // Uses a fixed 10 m stretch. With equal panels at 2400 centres it reads as five panels
            // and six posts.
            rows.Add(new KeyValuePair<string, string>("A Stretch of 10 m", PanelWords(10000)));
            rows.Add(new KeyValuePair<string, string>(metres ? "Posts a Foot" : "Posts a Metre",
                                                      PostsAMetre().ToString("0.00", Inv)));
            rows.Add(new KeyValuePair<string, string>("Posts", "at each end of every stretch, every corner "
                                                               + "and both sides of a gate · each on its "
                                                               + (Plate ? "base plate" : "footing")));
            // With a plate this gives its size and bolts. Otherwise it gives the footing volume
            // when both footing sizes are positive, and a dash when they are not.
            rows.Add(new KeyValuePair<string, string>("Footing a Post", Plate
                ? "a base plate " + MadeUnits.Box(PlateW) + " square, " + Bolts + " bolts"
                : (FootW > 0 && FootD > 0
                    ? BillUnits.VolFromM3(FootW * FootW * FootD / 1e9).ToString("0.000", Inv)
                      + " " + BillUnits.VolWord() + " (" + MadeUnits.Set(FootW, FootW, FootD) + ")"
                    : "—")));
            rows.Add(new KeyValuePair<string, string>(metres ? "Rails a Foot" : "Rails a Metre",
                                                      Rails > 0
                ? Rails + (metres ? " ft" : " m") + " of rail, " + Rails
                  + " along every panel, never across a gate"
                : "none: it hangs on its posts"));
            rows.Add(new KeyValuePair<string, string>("Its Metres", "the run's, less its gates' widths"));
            return rows;
        }

        public double PostsAMetre()
        {
            // Posts per unit length is one unit over the spacing: 1000 / 2500 = 0.40 a metre, or
            // 304.8 / 2500 a foot when imperial. A zero or NaN spacing gives 0.
            return !(Spacing > 0) ? 0 : (BillUnits.Imperial() ? 304.8 : 1000.0) / Spacing;
        }

        public string PanelWords(double stretchMm)
        {
            var list = Panels(stretchMm);
            if (list.Count == 0) return "—";
            // One panel size reads as "N panels of size · N+1 posts". Several sizes are joined
            // with " and ", and a later size with a single panel is written as "one". Example:
            // 10000 at 2400 with the last panel cut reads as 4 of the 2400 size and one of the 400
            // size, then 6 posts, which is panels plus one as in Bill.
            var groups = list.GroupBy(x => Math.Round(x)).ToList();
            if (groups.Count == 1)
                return list.Count + (list.Count == 1 ? " panel of " : " panels of ")
                       + MadeUnits.Words(list[0]) + " · " + (list.Count + 1) + " posts";
            return string.Join(" and ",
                groups.Select(g => (g.Count() == 1 && g != groups[0] ? "one" : g.Count().ToString(Inv))
                                   + " of " + MadeUnits.Words(g.First())).ToArray())
                   + " · " + (list.Count + 1) + " posts";
        }

        /// <summary>
        /// An unknown field comes back as its own name, and null comes back as empty.
        /// </summary>
        public override string Label(string field)
        {
            switch (field)
            {
                case "fence_kind": return "Kind";
                case "fence_h": return "Height";
                case "fence_spacing": return "Post Centres";
                case "fence_post": return "Post";
                case "fence_lastcut": return "Panels";
                case "fence_rails": return "Rails";
                case "fence_fix": return "Fixing";
                case "fence_foot_w": return "Footing Width";
                case "fence_foot_d": return "Footing Depth";
                case "fence_plate": return "Base Plate";
                case "fence_bolts": return "Bolts";
                case "fence_finish": return "Finish";
                case "fence_colour": return "Colour";
                case "part_post": return "Posts Item";
                case "part_infill": return "Panels Item";
                case "part_rail": return "Rails Item";
                default: return field ?? "";
            }
        }
    }
}
