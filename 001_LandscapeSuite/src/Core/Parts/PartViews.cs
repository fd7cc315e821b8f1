/*
 * Turns a part layout into lists of PartStroke polylines for the plan, front and section views, at
 * a chosen level of detail. Draw first looks for an owned drawn view of the whole element and
 * returns its recorded polylines if one can be read; otherwise it hands the list to Plan, Front or
 * Section, which fill it in place. Those builders take their parts from AtLevel, which filters by
 * level and at Medium merges slats, and they stamp each part's slot, layer, material and top onto
 * its strokes through Tag. DrawOnGround wraps the views with a footing under the fixing slot and
 * with paving layer lines below ground, and Extents measures the bounding box of any stroke list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Parts
{
    // Part layout -> strokes for the plan, front and section views of an
    // element, at the level of detail asked for.
    public static class PartViews
    {
        /// <summary>
        /// The result is a new list on every call and never null; the drawing mode is chosen once,
        /// either the owned view or the typed geometry, never both.
        /// </summary>
        public static List<PartStroke> Draw(PartLayout lay, PartView view, PartLevel level)
        {
            var o = new List<PartStroke>();
            // A null layout, null geometry or empty geometry all give an empty list.
            if (lay == null || lay.Geom == null || lay.Geom.Empty) return o;
            // An owned drawn view of this element is the shape itself: its
            // recorded points replace the generic geometry.
            var own = lay.Cons == null ? null
                : lay.Cons.Views.FirstOrDefault(v => string.Equals(v.View, ViewName(view),
                    StringComparison.OrdinalIgnoreCase));
            // If the view file cannot be read or lacks this view's name, control falls through to
            // the typed geometry below.
            if (own != null)
            {
                var doc = DrawnParts.ReadView(own.File);
                if (doc != null && doc.Views.TryGetValue(ViewName(view), out var mine))
                {
                    // Each recorded polyline becomes an open stroke on L-FURN-VIEW in slot "view".
                    // The level is not consulted, so an owned view draws the same even at
                    // PartLevel.None.
                    foreach (var pl in mine)
                    {
                        var vs = new PartStroke { Closed = false, Layer = "L-FURN-VIEW", Slot = "view" };
                        vs.Pts.AddRange(pl);
                        o.Add(vs);
                    }
                    return o;
                }
            }
            // A PartView value outside the three cases leaves the list empty.
            switch (view)
            {
                case PartView.Plan: Plan(lay, level, o); break;
                case PartView.Front: Front(lay, level, o); break;
                case PartView.Section: Section(lay, level, o); break;
            }
            return o;
        }

        /// <summary>
        /// Every value other than Front and Plan maps to "section". The name is matched
        /// case-insensitively against Cons.Views, then used as the key into the drawn document's
        /// Views.
        /// </summary>
        public static string ViewName(PartView v)
            => v == PartView.Front ? "front" : v == PartView.Plan ? "plan" : "section";

        // An owned drawn view of a part, fitted to its band in the element's
        // coordinates. Where it exists it is drawn instead of the typed geometry.
        private static bool DrawnInto(PartLayout lay, PartInst p, string view,
            double a0, double b0, double a1, double b1, List<PartStroke> o)
        {
            // Returning false tells the caller to draw the typed shape instead: no Drawn name, no
            // Cons, no match on the shelf, or an empty fit.
            if (string.IsNullOrEmpty(p.Drawn) || lay.Cons == null) return false;
            var d = DrawnParts.Find(lay.Cons.Shelf, p.Slot, p.Drawn);
            if (d == null) return false;
            // The band corners are (a0, b0) to (a1, b1). Front passes span and height (u, Z);
            // section passes depth and height (Y, Z).
            var pls = DrawnParts.Fit(d, view, a0, b0, a1, b1);
            if (pls.Count == 0) return false;
            foreach (var pl in pls)
            {
                // Drawn strokes are open and tagged with the part, with cut false.
                var ds = Tag(new PartStroke { Closed = false }, p);
                ds.Pts.AddRange(pl);
                o.Add(ds);
            }
            return true;
        }

        /// <summary>
        /// Four corners in order (a0,b0), (a1,b0), (a1,b1), (a0,b1). For example, Box(0, 0, lay.L,
        /// lay.H) is the element's envelope in front.
        /// </summary>
        private static PartStroke Box(double a0, double b0, double a1, double b1)
            => new PartStroke { Pts = { new(a0, b0), new(a1, b0), new(a1, b1), new(a0, b1) } };
        /// <summary>
        /// Copies the part's slot, layer and material onto the stroke. Parts below are dashed, and
        /// Top is the part's Z1. The same instance is returned, so a call can wrap a new stroke
        /// inline.
        /// </summary>
        private static PartStroke Tag(PartStroke s, PartInst p, bool cut = false)
        {
            s.Slot = p.Slot; s.Layer = p.Layer; s.Mat = p.Mat; s.Dashed = p.Below; s.Cut = cut;
            s.Top = p.Z1;
            return s;
        }

        // Which parts a level draws: Fine everything, the other levels leave
        // out hidden parts, zones and joints.
        private static bool Shows(PartInst p, PartLevel level)
        {
            // None shows no parts and Fine shows every part; every other level drops parts below,
            // zones and joints.
            if (level == PartLevel.None) return false;
            if (level == PartLevel.Fine) return true;
            return !p.Below && p.Form != PartForm.Zone && p.Role != PartRole.Joints;
        }

        // Medium merges the slats of a slats-along part that share a span into
        // one solid run instead of drawing each slat.
        private static IEnumerable<PartInst> AtLevel(PartLayout lay, PartLevel level)
        {
            var shown = lay.Parts.Where(p => Shows(p, level)).ToList();
            // Only Medium merges; every other level returns the filtered list unchanged.
            if (level != PartLevel.Medium) return shown;
            var outp = new List<PartInst>();
            // Parts are grouped by slot in order of first appearance, and the first part's form
            // decides for the whole group.
            foreach (var g in shown.GroupBy(p => p.Slot))
            {
                var grp = g.ToList();
                if (grp[0].Form != PartForm.SlatsAlong) { outp.AddRange(grp); continue; }
                // Slats whose S0 and S1 agree to 0.1 share a run. For example, slats spanning
                // 0–1800 at depths 0–40, 50–90 and 100–140 become one solid 0–1800 at depth 0–140.
                foreach (var run in grp.GroupBy(p => Math.Round(p.S0, 1) + "|" + Math.Round(p.S1, 1)))
                {
                    var f = run.First();
                    // The merged part takes the first slat's attributes and heights, with Form set
                    // to Solid so the views draw it as one box. Fields not listed here, such as
                    // Footprint, Below and Drawn, are not copied.
                    outp.Add(new PartInst
                    {
                        Slot = f.Slot, SlotName = f.SlotName, Kind = f.Kind, KindName = f.KindName,
                        Mat = f.Mat, Layer = f.Layer, Role = f.Role, Form = PartForm.Solid,
                        S0 = f.S0, S1 = f.S1, Y0 = run.Min(p => p.Y0), Y1 = run.Max(p => p.Y1),
                        Z0 = f.Z0, Z1 = f.Z1,
                    });
                }
            }
            return outp;
        }

        // Plan: outline, holes and kids, then one band or footprint per part,
        // then a table's seats, wheelchair place and, at Fine, its clear zone.
        private static void Plan(PartLayout lay, PartLevel level, List<PartStroke> o)
        {
            // The outline, holes and kids are drawn at every level, before any parts.
            var outline = new PartStroke { Outline = true, Layer = "L-FURN" };
            outline.Pts.AddRange(Flat(lay.Geom.Outline));
            o.Add(outline);
            foreach (var hole in lay.Geom.Holes)
            {
                var hs = new PartStroke { Outline = true, Layer = "L-FURN" };
                hs.Pts.AddRange(Flat(hole));
                o.Add(hs);
            }
            foreach (var kid in lay.Geom.Kids)
            {
                // Kids keep their own Closed flag, unlike the outline and holes.
                var ks = new PartStroke { Layer = "L-FURN", Slot = "kids", Closed = kid.Closed };
                ks.Pts.AddRange(Flat(kid));
                o.Add(ks);
            }
            // With NoParts the table still draws. At None, AddTablePlan returns at once, leaving
            // only the outline, holes and kids.
            if (lay.NoParts || level == PartLevel.None) { AddTablePlan(lay, level, o); return; }
            foreach (var p in AtLevel(lay, level))
            {
                // Places parts and formless parts have no plan stroke of their own.
                if (p.Role == PartRole.Places || p.Form == PartForm.None) continue;
                if (p.Form == PartForm.Zone)
                {
                    // A zone draws as a dashed, screen-only outline.
                    var zn = Tag(new PartStroke(), p);
                    // A footprint zone only grows outward. For Y0 = -300 it is inset by -300; any
                    // Y0 of 0 or more gives d = 0, which is the outline itself.
                    zn.Pts.AddRange(p.Footprint ? Inset(lay, -Math.Max(0, -p.Y0))
                                                : lay.Path.Band(p.S0, p.S1, p.Y0, p.Y1));
                    zn.Dashed = true;
                    zn.ScreenOnly = true;
                    o.Add(zn);
                    continue;
                }
                var sk = Tag(new PartStroke(), p);
                // A footprint part follows the outline inset by Y0; any other part is the path
                // band between span S0..S1 and depth Y0..Y1.
                if (p.Footprint) sk.Pts.AddRange(Inset(lay, p.Y0)); else sk.Pts.AddRange(lay.Path.Band(p.S0, p.S1, p.Y0, p.Y1));
                // Bands with fewer than two points are dropped.
                if (sk.Pts.Count >= 2) o.Add(sk);
            }
            AddTablePlan(lay, level, o);
        }

        /// <summary>
        /// Adds the table's seats as timber strokes topped at the seat height, then the wheelchair
        /// place. The clear zone is added only at Fine and only when it has points.
        /// </summary>
        private static void AddTablePlan(PartLayout lay, PartLevel level, List<PartStroke> o)
        {
            var t = lay.Table;
            if (t == null || level == PartLevel.None) return;
            foreach (var seat in t.SeatOutlines)
            {
                var ss = new PartStroke { Slot = "seats", Layer = "L-FURN-SEAT", Mat = "timber",
                    Top = t.SeatHeight };
                ss.Pts.AddRange(seat);
                o.Add(ss);
            }
            if (t.WheelPlace != null)
            {
                var ws = new PartStroke { Slot = "seats", Layer = "L-FURN-ACCESS", Access = true,
                    ScreenOnly = true };
                ws.Pts.AddRange(t.WheelPlace);
                o.Add(ws);
            }
            if (t.ClearZone.Count > 0 && level == PartLevel.Fine)
            {
                var cs = new PartStroke { Slot = "seats", Layer = "L-FURN-CLEAR", Dashed = true,
                    ScreenOnly = true };
                cs.Pts.AddRange(t.ClearZone);
                o.Add(cs);
            }
        }

        // A loop's outline as an open polyline, its arcs sampled.
        public static List<ShapePt> Flat(ShapeLoop l)
        {
            // A null loop gives an empty list.
            if (l == null) return new List<ShapePt>();
            var pts = new List<ShapePt>(l.Pts);
            // A closed loop repeats its first point so that SamplePath also samples the closing
            // segment. The repeated end point is removed again after sampling.
            if (l.Closed && pts.Count > 0) pts.Add(pts[0]);
            var flat = FurnitureShapes.SamplePath(pts);
            if (l.Closed && flat.Count > 1) flat.RemoveAt(flat.Count - 1);
            return flat;
        }

        /// <summary>
        /// Offsets the flattened outline by d. The sign of d is corrected for the outline's
        /// winding, so the same d moves the same way whichever way the outline runs.
        /// </summary>
        private static List<ShapePt> Inset(PartLayout lay, double d)
        {
            var outline = Flat(lay.Geom.Outline);
            // A d within 1e-6 of zero, or fewer than three points, returns the outline unchanged.
            if (Math.Abs(d) < 1e-6 || outline.Count < 3) return outline;
            // Shoelace sum, twice the signed area. For the square (0,0), (10,0), (10,10), (0,10)
            // it is 0 + 100 + 100 + 0 = 200, which is positive, so step = d.
            double a = 0;
            for (int i = 0; i < outline.Count; i++)
            {
                var p = outline[i]; var q = outline[(i + 1) % outline.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            // OffsetLeft gets the loop closed by its first point. The duplicate end point of the
            // result is dropped afterwards.
            var closed = new List<ShapePt>(outline) { outline[0] };
            var step = a >= 0 ? d : -d;
            var o = FurnitureShapes.OffsetLeft(closed, step);
            if (o.Count > 1) o.RemoveAt(o.Count - 1);
            return o;
        }

        // Front: the ground line, then each part's silhouette across its span.
        private static void Front(PartLayout lay, PartLevel level, List<PartStroke> o)
        {
            // The ground line runs 200 beyond each end, from -200 to L + 200.
            var ground = new PartStroke { Outline = true, Closed = false, Layer = "L-FURN" };
            ground.Pts.Add(new ShapePt(-200, 0)); ground.Pts.Add(new ShapePt(lay.L + 200, 0));
            o.Add(ground);
            if (lay.NoParts || level == PartLevel.None)
            {
                // No parts: the element's envelope only.
                var env = Box(0, 0, lay.L, lay.H);
                env.Outline = true; env.Layer = "L-FURN";
                o.Add(env);
                return;
            }
            foreach (var p in AtLevel(lay, level))
            {
                if (p.Form == PartForm.None || p.Form == PartForm.Zone) continue;   // plan-only
                // The span is clamped to the element's length. For example, S0 = -50 and S1 = 900
                // with L = 800 give 0..800.
                double u0 = Math.Max(0, p.S0), u1 = Math.Min(lay.L, p.S1);
                // Footprint parts span the whole length.
                if (p.Footprint) { u0 = 0; u1 = lay.L; }
                // A drawn part is the shape itself: its owned view fills the
                // band instead of a generic rectangle.
                if (DrawnInto(lay, p, "front", u0, p.Z0, u1, p.Z1, o)) continue;
                switch (p.Form)
                {
                    case PartForm.Head:
                    {
                        // A head is an arc over its span (over the whole depth
                        // on a closed path).
                        var hs = Tag(new PartStroke(), p);
                        // The third value of the first point comes from the rise over the half
                        // span. A rise of 300 over a half of 400 gives -0.75, capped at -1; Max(1,
                        // half) avoids dividing by zero on a zero-width span.
                        double cy = (u0 + u1) / 2, half = (u1 - u0) / 2;
                        // On a closed path the arc spans twice the depth D, centred at L/2.
                        if (lay.Path.Closed) { half = lay.D; cy = lay.L / 2; }
                        hs.Pts.Add(new ShapePt(cy - half, p.Z0, -Math.Min(1, (p.Z1 - p.Z0) / Math.Max(1, half))));
                        hs.Pts.Add(new ShapePt(cy + half, p.Z0));
                        o.Add(hs);
                        break;
                    }
                    case PartForm.Hoop:
                    {
                        // The hoop: two uprights joined across the top by
                        // rounded corners.
                        double r = Math.Min((u1 - u0) / 2, (p.Z1 - p.Z0) / 3), t = Math.Tan(Math.PI / 8);
                        var hp = Tag(new PartStroke { Closed = false }, p);
                        hp.Pts.Add(new ShapePt(u0, p.Z0));
                        hp.Pts.Add(new ShapePt(u0, p.Z1 - r, -t));
                        hp.Pts.Add(new ShapePt(u0 + r, p.Z1));
                        hp.Pts.Add(new ShapePt(u1 - r, p.Z1, -t));
                        hp.Pts.Add(new ShapePt(u1, p.Z1 - r));
                        hp.Pts.Add(new ShapePt(u1, p.Z0));
                        o.Add(hp);
                        break;
                    }
                    case PartForm.Line:
                    {
                        // Spaced battens and joints are vertical, every other
                        // line is horizontal.
                        var ls = Tag(new PartStroke { Closed = false }, p);
                        // Spaced and joint lines stand at the span's centre; every other role lies
                        // at mid height.
                        if (p.Role == PartRole.Spaced || p.Role == PartRole.Joints)
                        {
                            var x = (u0 + u1) / 2; ls.Pts.Add(new ShapePt(x, p.Z0)); ls.Pts.Add(new ShapePt(x, p.Z1));
                        }
                        else
                        {
                            var z = (p.Z0 + p.Z1) / 2; ls.Pts.Add(new ShapePt(u0, z)); ls.Pts.Add(new ShapePt(u1, z));
                        }
                        o.Add(ls);
                        break;
                    }
                    case PartForm.Back:
                    {
                        // At Fine, a back shows the joints between its N rails.
                        o.Add(Tag(Box(u0, p.Z0, u1, p.Z1), p));
                        if (level != PartLevel.Fine) break;
                        // N is read from the construction and rounded, at least 1. Without Cons it
                        // is 1, so no joints are drawn. For N = 3 over Z 400..700, lines fall at
                        // 500 and 600.
                        int bands = lay.Cons == null ? 1 : Math.Max(1, (int)Math.Round(lay.Cons.Num(p.Slot, "N")));
                        for (int i = 1; i < bands; i++)
                        {
                            double z = p.Z0 + (p.Z1 - p.Z0) * i / bands;
                            var ls = Tag(new PartStroke { Closed = false }, p);
                            ls.Pts.Add(new ShapePt(u0, z)); ls.Pts.Add(new ShapePt(u1, z));
                            o.Add(ls);
                        }
                        break;
                    }
                    case PartForm.Cage:
                    {
                        // A cage always shows three bands across its height.
                        o.Add(Tag(Box(u0, p.Z0, u1, p.Z1), p));
                        // Lines fall at the quarter, half and three-quarter heights.
                        for (int i = 1; i < 4; i++)
                        {
                            double z = p.Z0 + (p.Z1 - p.Z0) * i / 4.0;
                            var ls = Tag(new PartStroke { Closed = false }, p);
                            ls.Pts.Add(new ShapePt(u0, z)); ls.Pts.Add(new ShapePt(u1, z));
                            o.Add(ls);
                        }
                        break;
                    }
                    case PartForm.Boards:
                    {
                        // Horizontal board joints every 145 mm at Fine;
                        // coarser levels keep the envelope.
                        o.Add(Tag(Box(u0, p.Z0, u1, p.Z1), p));
                        if (level != PartLevel.Fine) break;
                        // For Z from 0 to 450, joints fall at 145, 290 and 435. A joint within 1
                        // mm of the top is omitted.
                        double pitch = 145, rise = p.Z0 + pitch;
                        while (rise < p.Z1 - 1)
                        {
                            var ls = Tag(new PartStroke { Closed = false }, p);
                            ls.Pts.Add(new ShapePt(u0, rise)); ls.Pts.Add(new ShapePt(u1, rise));
                            o.Add(ls);
                            rise += pitch;
                        }
                        break;
                    }
                    default:
                        // Everything else is its band; at Fine a slats-along
                        // part draws only the slats at its outer face.
                        if (!(p.Form == PartForm.SlatsAlong && level == PartLevel.Fine &&
                              p.Y0 > MinY(lay, p.Slot) + 1e-6))
                        {
                            o.Add(Tag(Box(u0, p.Z0, u1, p.Z1), p));
                        }
                        break;
                }
            }
        }

        // The outer face of a slot: the smallest depth among its parts.
        private static double MinY(PartLayout lay, string slot)
        {
            // This counts all of the slot's parts, not only those shown at the level. An empty
            // slot gives 0.
            var q = lay.Parts.Where(p => p.Slot == slot).ToList();
            return q.Count == 0 ? 0 : q.Min(p => p.Y0);
        }

        // A view with its footing and the paving layers below ground.
        // 'f' may be null.
        public static List<PartStroke> DrawOnGround(PartLayout lay, PartView view, PartLevel level,
            Footing f, Ground g)
        {
            var o = new List<PartStroke>();
            if (lay == null || lay.Geom == null || lay.Geom.Empty) return o;
            // A section is built here with the given footing, which may be null, and so does not
            // look for an owned drawn view. Front and plan go through Draw, where one is honoured.
            if (view == PartView.Section) Section(lay, level, o, f);
            else o.AddRange(Draw(lay, view, level));
            // No paving lines are drawn in plan, without a ground, on unpaved ground, with no
            // layers, or at None.
            if (view == PartView.Plan || g == null || !g.Paved || g.Layers.Count == 0 || level == PartLevel.None) return o;
            // The paving layers, top down, as lines below ground.
            double x0 = view == PartView.Section ? (lay.Table != null ? -800 : -200) : -200;
            double x1 = view == PartView.Section ? lay.D + (lay.Table != null ? 800 : 200) : lay.L + 200;
            double z = 0;
            foreach (var L in g.Layers)
            {
                // Layer depths accumulate downward, and a negative thickness counts as 0. Layers
                // of 80 and 150 give lines at -80 and -230.
                z -= Math.Max(0, L.Mm);
                var gl = new PartStroke { Slot = "ground", Layer = "L-FURN-GROUND", Closed = false,
                    Mat = L.Concrete ? "concrete" : "" };
                gl.Pts.Add(new ShapePt(x0, z)); gl.Pts.Add(new ShapePt(x1, z));
                o.Add(gl);
            }
            return o;
        }

        // The fixing under a part, from 0 downwards, on its centre line.
        // `hatch` marks the footing as cut.
        internal static void FixStrokes(PartLayout lay, PartInst p, Footing f, bool hatch, List<PartStroke> o)
        {
            // A null footing draws nothing.
            if (f == null) return;
            // The footing centres on the part's depth, so its coordinates are section coordinates
            // (Y, Z).
            double cy = (p.Y0 + p.Y1) / 2;
            // All fixing strokes are dashed concrete in the part's slot and layer unless changed
            // afterwards.
            Func<PartStroke, PartStroke> tag = s => { s.Slot = p.Slot; s.Layer = p.Layer;
                s.Mat = "concrete"; s.Dashed = true; return s; };
            switch (f.Way)
            {
                case FixWay.Root:
                {
                    // The footing is FootWMm wide and FootDepthMm deep under TopMm. A 50 mm metal
                    // mount rises from the footing's top less RootDrawnMm to ground level.
                    var fp = tag(Box(cy - f.FootWMm / 2, -f.TopMm - f.FootDepthMm,
                        cy + f.FootWMm / 2, -f.TopMm));
                    fp.Cut = hatch; o.Add(fp);
                    var mz = tag(Box(cy - 25, -f.TopMm - f.RootDrawnMm, cy + 25, 0)); mz.Mat = "metal";
                    o.Add(mz);
                    break;
                }
                case FixWay.Surface:
                {
                    // With pads, one pad box is drawn; without, two metal anchors are drawn 60 mm
                    // either side of the centre, down to -AnchorMm.
                    if (f.Pads > 0)
                    {
                        var pd = tag(Box(cy - f.PadL / 2, -f.TopMm - f.PadD, cy + f.PadL / 2, -f.TopMm));
                        pd.Cut = hatch; o.Add(pd);
                    }
                    else
                        foreach (var t in new double[] { -60, 60 })   // paired anchors
                        {
                            var ms = tag(new PartStroke { Closed = false });
                            ms.Mat = "metal";
                            ms.Pts.Add(new ShapePt(cy + t, 0)); ms.Pts.Add(new ShapePt(cy + t, -f.AnchorMm));
                            o.Add(ms);
                        }
                    break;
                }
                case FixWay.InGround:
                {
                    // The in-ground block extends 50 mm beyond the part's depth on each side.
                    var gb = tag(Box(p.Y0 - 50, -f.TopMm - f.FootDepthMm, p.Y1 + 50, -f.TopMm));
                    gb.Cut = hatch; o.Add(gb);
                    break;
                }
            }
        }

        // Section: the element cut across at its cut position. Spaced, corner,
        // end, joint and below parts the cut misses are left out.
        private static void Section(PartLayout lay, PartLevel level, List<PartStroke> o)
        {
            Footing f = null;
            // The footing is worked out for unknown ground. Any exception leaves it null, and the
            // fixing slot's parts then draw like any others.
            try { f = Footings.For(lay.Cons, lay.D, Ground.Unknown(), false); } catch { f = null; }
            Section(lay, level, o, f);
        }

        private static void Section(PartLayout lay, PartLevel level, List<PartStroke> o, Footing footing)
        {
            var ground = new PartStroke { Outline = true, Closed = false, Layer = "L-FURN" };
            double g0 = -200, g1 = lay.D + 200;
            // Tables widen the ground line to 800 on each side, matching DrawOnGround.
            if (lay.Table != null) { g0 = -800; g1 = lay.D + 800; }
            ground.Pts.Add(new ShapePt(g0, 0)); ground.Pts.Add(new ShapePt(g1, 0));
            o.Add(ground);
            if (lay.NoParts || level == PartLevel.None)
            {
                // No parts: the element's envelope only.
                var env = Box(0, 0, lay.D, lay.H);
                env.Outline = true; env.Layer = "L-FURN";
                o.Add(env);
                return;
            }
            double cut = lay.CutS;
            // The fixing slot draws as its footing, once, instead of its own
            // parts; without a footing its parts draw as usual.
            var fixSlot = Footings.FixSlotOf(lay.Cons);
            bool fixDrawn = false;
            foreach (var p in AtLevel(lay, level))
            {
                if (p.Form == PartForm.None || p.Form == PartForm.Zone) continue;  // plan-only member
                if (fixSlot != null && string.Equals(p.Slot, fixSlot.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first part of the fixing slot triggers the footing, which is
                    // hatched only at Fine. With a null footing the part continues to draw
                    // normally.
                    if (!fixDrawn && footing != null) { FixStrokes(lay, p, footing, level == PartLevel.Fine, o); fixDrawn = true; }
                    if (footing != null) continue;
                }
                // && binds before ||, so a footprint part is always on the cut. Otherwise the cut
                // must lie within S0..S1 give or take 1e-6; for S0 = 0, S1 = 600 and cut = 600 the
                // part is on.
                bool on = p.Footprint || cut >= p.S0 - 1e-6 && cut <= p.S1 + 1e-6;
                // Parts of other roles draw even where the cut misses them.
                if (!on && (p.Role == PartRole.Spaced || p.Role == PartRole.Corner ||
                            p.Role == PartRole.End || p.Role == PartRole.Joints)) continue;
                if (!on && p.Role == PartRole.Below) continue;
                // Hatching only appears at Fine, and only on parts the cut crosses.
                bool cutIf = on && level == PartLevel.Fine;
                // A drawn part is the shape itself under the cut too.
                if (DrawnInto(lay, p, "section", p.Y0, p.Z0, p.Y1, p.Z1, o)) continue;
                switch (p.Form)
                {
                    case PartForm.Frame:
                    {
                        // Two side rails and the top rail.
                        double w = Math.Max(20, Math.Min(80, p.S1 - p.S0));
                        o.Add(Tag(Box(p.Y0, p.Z0, p.Y0 + w, p.Z1), p, cutIf));
                        o.Add(Tag(Box(p.Y1 - w, p.Z0, p.Y1, p.Z1), p, cutIf));
                        o.Add(Tag(Box(p.Y0, p.Z1 - w, p.Y1, p.Z1), p, cutIf));
                        break;
                    }
                    case PartForm.Back:
                    {
                        // The back leans by its recline.
                        double tilt = Math.Tan(p.Recline * Math.PI / 180.0);
                        double h = p.Z1 - p.Z0, w = Math.Max(10, p.Y1 - p.Y0);
                        var bp = Tag(new PartStroke(), p, cutIf);
                        bp.Pts.Add(new ShapePt(p.Y0, p.Z0)); bp.Pts.Add(new ShapePt(p.Y0 + w, p.Z0));
                        bp.Pts.Add(new ShapePt(p.Y0 + w + tilt * h, p.Z1)); bp.Pts.Add(new ShapePt(p.Y0 + tilt * h, p.Z1));
                        o.Add(bp);
                        break;
                    }
                    case PartForm.Head:
                    {
                        // The head is an arc across its depth.
                        var hs = Tag(new PartStroke(), p, cutIf);
                        double u0 = p.Y0, u1 = p.Y1, cy = (u0 + u1) / 2, half = (u1 - u0) / 2;
                        hs.Pts.Add(new ShapePt(cy - half, p.Z0, -Math.Min(1, (p.Z1 - p.Z0) / Math.Max(1, half))));
                        hs.Pts.Add(new ShapePt(cy + half, p.Z0));
                        o.Add(hs);
                        break;
                    }
                    case PartForm.Hoop:
                    case PartForm.Line:
                    {
                        // A hoop is a narrow box over its height, a line a
                        // round member at its mid height.
                        double half = Math.Max(5, Math.Min(30, (p.Y1 - p.Y0) / 2));
                        // Both branches give mid height, so every role ends up at the middle.
                        double z = p.Role == PartRole.Spaced ? (p.Z0 + p.Z1) / 2 : (p.Z0 + p.Z1) / 2;
                        double cy = (p.Y0 + p.Y1) / 2;
                        if (p.Form == PartForm.Hoop)
                        {
                            o.Add(Tag(Box(cy - half, p.Z0, cy + half, p.Z1), p, cutIf));
                        }
                        else
                        {
                            var ls = Tag(new PartStroke(), p, cutIf);
                            // The two points, each with third value 1, make the round member
                            // around the mid-height centre.
                            ls.Pts.Add(new ShapePt(cy + half, z, 1)); ls.Pts.Add(new ShapePt(cy - half, z, 1));
                            o.Add(ls);
                        }
                        break;
                    }
                    case PartForm.Root:
                    {
                        o.Add(Tag(Box(p.Y0, p.Z0, p.Y1, p.Z1), p, cutIf));
                        // the mount inside the root, dashed
                        double cy = (p.Y0 + p.Y1) / 2;
                        // The 50 mm mount runs from 20% up the root to its top and is never
                        // hatched.
                        double mw = 50;
                        var mt = Tag(Box(cy - mw / 2, p.Z0 + (p.Z1 - p.Z0) * 0.2, cy + mw / 2, p.Z1), p, false);
                        mt.Dashed = true; o.Add(mt);
                        break;
                    }
                    default: o.Add(Tag(Box(p.Y0, p.Z0, p.Y1, p.Z1), p, cutIf)); break;
                }
            }
            // The wheelchair zone where the table has one.
            if (lay.Table != null && lay.Table.HasWheelchair && level == PartLevel.Fine)
            {
                // A fixed 485 by 685 box at the origin, drawn only at Fine.
                var wc = Box(0, 0, 485, 685);
                wc.Access = true;
                wc.Dashed = true; wc.ScreenOnly = true; wc.Layer = "L-FURN-ACCESS";
                o.Add(wc);
            }
        }

        /// <summary>
        /// With no points, the bounds stay at MaxValue and MinValue and the result is false.
        /// Otherwise it is true, with the smallest and largest X and Y found.
        /// </summary>
        public static bool Extents(IEnumerable<PartStroke> strokes, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            foreach (var s in strokes) foreach (var p in s.Pts)
            {
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
            }
            return x1 >= x0 && y1 >= y0;
        }
    }
}
