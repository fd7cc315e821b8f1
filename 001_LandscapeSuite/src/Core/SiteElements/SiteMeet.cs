using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>The way one end of a line comes up against another, and what it costs.
    /// The rule is the drawing's; the cost is the method's.</summary>
    public sealed class Meet
    {
        public int End;
        public string With = "";
        public string WithName = "";
        public string Rule = "";
        public string[] Rules = new string[0];
        public LayPt At;
        public bool Clicked;
    }

    public static class SiteMeet
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The rules, as the method words them. The default is the safe ordinary case:
        // a wall meeting a wall is a movement joint; a fence meeting one is fixed to it.
        public const string Bonded = "Bonded";
        public const string Joint = "Movement Joint";
        public const string Butt = "Butt Joint";
        public const string FixedToWall = "Fixed to the Wall";
        public const string PostBeside = "Post Beside the Wall";
        public const string SharedPost = "Shared Post";
        public const string OwnPosts = "Own Posts";
        public const string Junction = "Junction Unit";
        public const string CutSealed = "Cut and Sealed";

        public static string[] RulesFor(string mine, string other)
        {
            mine = (mine ?? "").Trim(); other = (other ?? "").Trim();
            bool wallWall = Is(mine, "Wall") && Is(other, "Wall");
            bool fenceWall = Is(mine, "Fence") && Is(other, "Wall");
            bool fenceFence = Is(mine, "Fence") && Is(other, "Fence");
            bool chanChan = Is(mine, "Channel") && Is(other, "Channel");
            if (wallWall) return new[] { Bonded, Joint, Butt };
            if (fenceWall) return new[] { FixedToWall, PostBeside };
            if (fenceFence) return new[] { SharedPost, OwnPosts };
            if (chanChan) return new[] { Junction, CutSealed };
            return new string[0];
        }
        static bool Is(string a, string b) { return string.Equals((a ?? "").Trim(), b, StringComparison.OrdinalIgnoreCase); }

        public static string DefaultRule(string mine, string myBuilt, string other, string otherBuilt)
        {
            string[] rs = RulesFor(mine, other);
            if (rs.Length == 0) return "";
            if (Is(mine, "Wall") && Is(other, "Wall"))
            {
                // Bonding runs only brick with brick, block with block, stone with stone;
                // anything else is a movement joint — the draughtsman's default.
                bool bondable = (myBuilt == "brick" || myBuilt == "block" || myBuilt == "stone") && string.Equals(myBuilt, otherBuilt, StringComparison.Ordinal);
                return bondable ? Bonded : Joint;
            }
            // For the other pairings the first rule listed is the default.
            return rs[0];
        }

        /// <summary>The next rule along from this one — the end's stored choice.</summary>
        public static string Next(string[] rules, string now)
        {
            if (rules == null || rules.Length == 0) return "";
            int i = Array.IndexOf(rules, now);
            // A rule not in the list gives index -1, so the next rule is the first; the double
            // modulo keeps the index in range, e.g. i = 2 of 3 gives 0.
            return rules[((i + 1) % rules.Length + rules.Length) % rules.Length];
        }

        /// <summary>This line's two ends against the other lines of its sort — each end
        /// meets what is within its half of a width and the tolerance, the nearer to it.</summary>
        public static List<Meet> Find(Core.Access.KerbLine me, string mine, string myBuilt,
            IList<MeetOther> others, double myWidthMm, double tolMm, IDictionary<int, string> clicked)
        {
            var list = new List<Meet>();
            // A closed line has no ends, and a line of fewer than two points has no length to
            // measure against.
            if (me == null || me.Closed || me.Pts.Count < 2 || others == null) return list;
            LayPt[] ends = { me.Pts[0], me.Pts[me.Pts.Count - 1] };
            for (int e = 0; e < 2; e++)
            {
                MeetOther best = null; double bd = double.MaxValue;
                foreach (var o in others)
                {
                    if (o == null || o.Line == null || o.Line.Pts.Count < 2) continue;
                    if (RulesFor(mine, o.Sort).Length == 0) continue;
                    // The reach is the wider of the two half-widths, plus the other line's
                    // half-width, plus a tolerance that is never negative: a 300 mm wall near a
                    // 100 mm fence with 10 mm tolerance reaches 150 + 50 + 10 = 210 mm.
                    double reach = Math.Max(myWidthMm, o.WidthMm) / 2.0 + o.WidthMm / 2.0 + Math.Max(0, tolMm);
                    double d = Dist(o.Line, ends[e]);
                    // Only the nearest line within reach is kept for each end, so an end never
                    // meets two lines.
                    if (d <= reach && d < bd) { best = o; bd = d; }
                }
                if (best == null) continue;
                string[] rs = RulesFor(mine, best.Sort);
                string got;
                // A stored click holds only while it is still one of this pairing's rules;
                // otherwise the end falls back to the default.
                bool held = clicked != null && clicked.TryGetValue(e, out got) && Array.IndexOf(rs, got) >= 0;
                list.Add(new Meet { End = e, With = best.Sort, WithName = best.Name, Rules = rs, At = ends[e],
                    Clicked = held, Rule = held ? clicked[e] : DefaultRule(mine, myBuilt, best.Sort, best.BuiltOf) });
            }
            return list;
        }

        static double Dist(Core.Access.KerbLine l, LayPt p)
        {
            double best = double.MaxValue;
            double L = l.Length;
            // The line is walked in chords of about 100 mm, with at least 2 and at most 2000 of
            // them: a 25 m line gives 250 chords, a 1 km line is capped at 2000.
            int n = Math.Max(2, Math.Min(2000, (int)Math.Ceiling(L / 100.0)));
            LayPt prev = l.PointAt(0);
            for (int k = 1; k <= n; k++)
            {
                LayPt cur = l.PointAt(L * k / n);
                LayPt d = cur - prev; double len2 = d.Dot(d);
                // A chord of near-zero length is treated as its start point; otherwise t is
                // clamped to 0–1 so the nearest point stays on the chord.
                double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - prev).Dot(d) / len2));
                best = Math.Min(best, (prev + d * t - p).Length);
                prev = cur;
            }
            return best;
        }

        /// <summary>Let the method have heard them — a joint is work bought in at each end,
        /// a shared post is a post that is not bought, an own post beside the wall is one
        /// that is, and every fixing to a wall is a set of brackets there.</summary>
        public static void Apply(List<SiteBillLine> bill, IEnumerable<Meet> meets, string jointsDims)
        {
            if (bill == null || meets == null) return;
            foreach (var m in meets)
            {
                // A fence fixed to a wall gives up one post and takes a set of brackets.
                if (m.Rule == FixedToWall) { Less(bill, "posts"); Add(bill, new SiteBillLine { Key = "brackets", Words = "wall brackets", Dims = "a set at a wall", Unit = "no", Qty = 1 }); }
                else if (m.Rule == SharedPost) Less(bill, "posts");
                else if (m.Rule == Joint) Add(bill, new SiteBillLine { Key = "joints", Words = "movement joints", Dims = jointsDims ?? "", Unit = "no", Qty = 1 });
                else if (m.Rule == Junction) Add(bill, new SiteBillLine { Key = "junctions", Words = "junction units", Unit = "no", Qty = 1 });
            }
        }
        /// <summary>
        /// A count already below one is left as it stands, so repeated meetings never drive it
        /// negative.
        /// </summary>
        static void Less(List<SiteBillLine> bill, string key) { var l = bill.FirstOrDefault(x => x.Key == key); if (l != null && l.Qty >= 1) l.Qty -= 1; }
        /// <summary>
        /// Lines merge by Key, so each meeting adds one to a single line rather than adding a new
        /// one; the first line added sets the words and dims.
        /// </summary>
        static void Add(List<SiteBillLine> bill, SiteBillLine line) { var l = bill.FirstOrDefault(x => x.Key == line.Key); if (l != null) l.Qty += line.Qty; else bill.Add(line); }

        /// <summary>The number read back on a line — its end, what it meets, the rule, and
        /// whether that rule was kept or put back to the default. In the card too.</summary>
        public static string Words(Meet m)
        {
            if (m == null) return "";
            return "its " + (m.End == 0 ? "start" : "end") + " meets " + (string.IsNullOrEmpty(m.WithName) ? "a " + m.With.ToLowerInvariant() : m.WithName) +
                ": " + m.Rule + (m.Clicked ? " (clicked)" : " (by rule; a click on the end changes it: LSRUNPIECE)");
        }

        public static string Text(IDictionary<int, string> meets)
        {
            if (meets == null || meets.Count == 0) return "";
            // Commas and semicolons in a rule are blanked so the text splits back cleanly in
            // Parse; entries go in end order.
            return string.Join(",", meets.OrderBy(kv => kv.Key).Select(kv => kv.Key.ToString(Inv) + ":" + (kv.Value ?? "").Replace(",", " ").Replace(";", " ")).ToArray());
        }

        public static Dictionary<int, string> Parse(string text)
        {
            var d = new Dictionary<int, string>();
            foreach (string bit in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int c = bit.IndexOf(':');
                int k;
                // A bit without a colon, or with an empty or non-integer key, is skipped; a
                // repeated key keeps the last value.
                if (c > 0 && int.TryParse(bit.Substring(0, c), NumberStyles.Integer, Inv, out k)) d[k] = bit.Substring(c + 1);
            }
            return d;
        }
    }
}
