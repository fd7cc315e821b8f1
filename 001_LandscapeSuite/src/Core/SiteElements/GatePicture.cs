using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// Its face or its plan, from the built pieces. The plan is readable because
    /// the post and the leaf are in proportion on it; the real post and the thin
    /// leaf side by side, most so pickets against a post, cannot be drawn true.
    /// </summary>
    public static class GatePicture
    {
        /// <summary>
        /// Maps a built piece's role to the key its shapes are grouped under. Any role not listed,
        /// such as "ground", gets "" and is drawn with no key.
        /// </summary>
        private static string Keys(string role)
        {
            switch (role)
            {
                // A gateway is a post and a leaf, nothing between; an infill is
                // the third and reads as the leaf until it has its own colour.
                case "post": return "post";
                case "leaf": return "leaf";
                case "infill": return "leaf";
                case "swing": return "swing";
                default: return "";
            }
        }

        /// <summary>The gate's own words: its plan is the one that says
        /// which way it opens, which its face cannot.</summary>
        public static CardPic Of(GateCard g, bool plan)
        {
            var pic = new CardPic();
            if (g == null) return pic;
            pic.Title = plan
                ? "Its plan: " + MadeUnits.Words(g.W) + " opening, " + (g.Double ? "two leaves" : "one leaf hinged " + (g.HingedRight ? "right" : "left")) + ", swings " + (g.SwingsOut ? "out" : "in")
                : "Gate " + MadeUnits.Set(g.W, g.H) + " · " + (g.Double ? "double leaf" : "single leaf");
            pic.Note = "the fence's line runs either side; it counts " + MadeUnits.Words(g.W) + " less";
            var parts = plan ? FenceSection.GatePlan(g) : FenceSection.GateFace(g);
            if (parts.Count == 0) return pic;
            double minX = parts.SelectMany(p => p.Pts).Min(p => p.X), maxX = parts.SelectMany(p => p.Pts).Max(p => p.X), minY = parts.SelectMany(p => p.Pts).Min(p => p.Y), maxY = parts.SelectMany(p => p.Pts).Max(p => p.Y);
            // One scale for both axes, so the gate keeps its proportions while fitting 300 by 210.
            // The span is floored at 1 to avoid dividing by zero. Y is flipped so up is up; a 1000
            // wide by 700 high face gives k = 0.3.
            double k = Math.Min(300d / Math.Max(1, maxX - minX), 210d / Math.Max(1, maxY - minY)), ox = 30 - minX * k, oy = 50 + maxY * k;
            Func<double, double> X = x => ox + x * k, Y = y => oy - y * k;
            string fin = FencePicture.Fin["powder"];
            var shapes = new Dictionary<string, List<PicShape>>();
            foreach (var part in parts)
            {
                string key = Keys(part.Role); List<PicShape> outv;
                if (!shapes.TryGetValue(key, out outv)) shapes[key] = outv = new List<PicShape>();
                var pts = part.Pts.Select(p => new[] { X(p.X), Y(p.Y) }).ToList();
                string stroke = part.Role == "ground" ? "#b9b2a4" : part.Role == "swing" ? "#6f7883" : "#dfe3e6";
                // Closed leaves get no fill, so their outline and pickets show through; closed
                // posts and other closed pieces take the powder finish.
                string outline = part.Closed ? (part.Role == "post" ? fin : (part.Role == "leaf" ? null : fin)) : null;
                // An open leaf line is drawn twice as thick, so the leaf's edge reads against the
                // thinner lines.
                outv.Add(PicKit.Poly(pts, outline, stroke, part.Role == "leaf" && !part.Closed ? 2 : 1, part.Closed));
                // Only keyed closed pieces get a bounding outline, for highlighting by key;
                // unkeyed ground gets none.
                if (part.Closed && key.Length > 0) { double x0 = pts.Min(p => p[0]), x1 = pts.Max(p => p[0]), y0 = pts.Min(p => p[1]), y1 = pts.Max(p => p[1]); outv.Add(PicKit.OL(x0, y0, x1 - x0, y1 - y0)); }
            }
            // The "" group gets an empty key list, so it belongs to no key.
            foreach (var kv in shapes) pic.Parts.Add(new PicPart { Keys = kv.Key.Length == 0 ? new string[0] : new[] { kv.Key }, Shapes = kv.Value });
            // The width dimension sits 22 above the top: the plan's top is taken at zero, the
            // face's at the gate's height.
            var dim = new PicPart { Keys = new[] { "w" } }; dim.Shapes.AddRange(PicKit.DimH(Y(plan ? 0d : g.H) - 22, X(0), X(g.W), MadeUnits.Box(g.W), true)); pic.Parts.Add(dim);
            // Only the face has a height. Its dimension sits right of the far post, capped at 348
            // so it stays on the card.
            if (!plan) { var h = new PicPart { Keys = new[] { "h" } }; h.Shapes.AddRange(PicKit.DimV(Math.Min(348, X(g.W + g.PostSize) + 12), Y(g.H), Y(0), MadeUnits.Box(g.H), "r")); pic.Parts.Add(h); }
            return pic;
        }
    }
}
