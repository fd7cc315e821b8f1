using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks {
    /// <summary>
    /// Fits every bay the site will hold in every direction and bay angle, and
    /// keeps the best layout. Best-of-all shows every candidate, so a person
    /// can see the whole range rather than only the winner.
    /// </summary>
    public static class CarParkBest {
        const double TO = Math.PI / 180;

        /// <summary>
        /// A whole car-park design on one outline. Every candidate is built and
        /// graded on the site, and the best is kept. When nothing fits, the
        /// result carries a refusal.
        /// </summary>
        public static CarParkResult Lay(CarParkSpec spec, CarParkProfile p) {
            var result = new CarParkResult { Spec = spec, Profile = p };
            string why;
            CarParkContext ctx = Context(spec, p, out why);
            if (ctx == null) { result.Refusal = why; return result; }
            result.Site = ctx.Outer;
            CarParkLayouts.Ring(ctx);
            ctx.DeferNecks = true;   // grade every way's islands, count the kept one's, then cookie-cut

            var cand = new List<CarParkLayout>();
            int[] angs = (spec.Angle == -1) ? CarParkSpec.Angles : new[] { spec.Angle };
            foreach (double dir in Directions(ctx.Site.Outer)) {
                // the outline sets the directions: the drawing's axes, the
                // longest edge and the sides of the tightest box round the hull
                foreach (int ang in angs) {
                    for (int arc = 0; arc < 3; arc++) {
                        // Bay angles of 90 and above are tried both with and without arcs;
                        // shallower angles are tried with arcs only.
                        foreach (bool arcs in ang >= 90 ? new[] { false, true } : new[] { true }) {
                            CarParkLayout lay = CarParkLayouts.OneWay(ctx, dir, ang, arcs, arc);
                            if (lay != null) cand.Add(lay);
                        }
                    }
                    for (int style = 0; style < 2; style++)
                        cand.Add(CarParkLayouts.Zones(ctx, dir, ang, style));
                }
            }
            result.Tried = cand.Count;

            var byName   = new Dictionary<string, List<CarParkLayout>>();
            var nameOrder = new List<string>();
            foreach (var c in cand) {
                List<CarParkLayout> l;
                // nameOrder keeps names in first-seen order, so the ways are listed in the order
                // they were generated, not in dictionary order.
                if (!byName.TryGetValue(c.Name, out l)){ byName[c.Name] = l = new List<CarParkLayout>(); nameOrder.Add(c.Name);}
                l.Add(c);
            }
            foreach (var name in nameOrder) {
                var best = byName[name].Where(x=>x.Ok).ToList();
                var w = new CarParkWay { Name = name, Family = byName[name][0].Family };
                // When no candidate of a name fits, the reason reported is the first candidate's.
                if (best.Count == 0){ w.Ok=false; w.Why = byName[name][0].Why; result.Ways.Add(w); continue; }
                // widest, then most shading
                var pick = Pick(ctx, best);
                w.Ok = true;
                w.Bays  = pick.C.All;
                w.Shade = pick.Shade;
                w.Why   = pick.Way;
                w.Layout = pick;
                result.Ways.Add(w);
            }

            // grade every way's soft islands, count the kept one's, then cookie-cut
            CarParkCount.NecksOn(ctx, result.Ways.Select(w => w.Layout), default(System.Threading.CancellationToken));

            var fits = result.Ways.Where(x=>x.Ok).ToList();
            if (fits.Count == 0) {
                var why3 = result.Ways.Select(x=>x.Why).Where(x=>!string.IsNullOrEmpty(x)).Distinct().Take(3).ToList();
                result.Refusal = "nothing fits this outline: " + (why3.Count>0 ? string.Join("; ", why3) : "no bay fits");
                return result;
            }

            // the best of each family; the wider wins, ties go to the one-way family
            var keep1 = Pick(ctx, fits.Where(x=>x.Family=="one").Select(x=>x.Layout).ToList());
            var keepZ = Pick(ctx, fits.Where(x=>x.Family=="zones").Select(x=>x.Layout).ToList());

            // Zones replaces the one-way layout only when it has strictly more bays, so a tie
            // keeps the one-way layout.
            var kept = keepZ != null && (keep1 == null || keepZ.C.All > keep1.C.All) ? keepZ : keep1;
            // A forced name overrides the count only if that way fits; an unknown or failed name
            // leaves the count's choice in place.
            if (!string.IsNullOrEmpty(spec.Force)) {
                var f = fits.FirstOrDefault(x=>x.Name==spec.Force);
                if (f!=null) kept = f.Layout;
            }
            // A layout that won outright was never shaded in Pick, so it is measured here before
            // its figure is reported.
            if (kept.Shade < 0) CarParkShade.Measure(ctx.Site, kept, CrownOf(ctx));

            result.Kept = kept;
            foreach (var w in result.Ways){
                w.Kept = ReferenceEquals(w.Layout,kept);
                if (w.Layout!=null) w.Shade = w.Layout.Shade;
            }
            // Fitting ways come first, then the ways are ordered by bay count, highest first.
            // List.Sort is unstable, so ways with equal counts may come out in any order.
            result.Ways.Sort((a,b)=> a.Ok!=b.Ok ? a.Ok?-1:1 : b.Bays.CompareTo(a.Bays));   // best-of-all reads best first
            // The runner-up is taken from the other family when one fits, and from the same family
            // only when it does not.
            var runner = result.Ways.FirstOrDefault(x=>x.Ok && !x.Kept && x.Family!=kept.Family)
                      ?? result.Ways.FirstOrDefault(x=>x.Ok && !x.Kept);
            // Margin is the kept layout's bay count minus the runner-up's; it is zero or negative
            // when a forced layout is kept.
            if (runner!=null){ result.RunnerUp = runner.Name; result.Margin = kept.C.All - runner.Bays;}
            return result;
        }

        static double CrownOf(CarParkContext c) {
            return (c.Spec!=null && c.Spec.IslandCrownMm>0) ? c.Spec.IslandCrownMm : c.P["crown"];
        }

        /// <summary>The widest candidate, then the one with most shading.</summary>
        static CarParkLayout Pick(CarParkContext c, List<CarParkLayout> ls) {
            if (ls==null || ls.Count==0) return null;
            int max = ls.Max(x=>x.C.All);
            var among = ls.Where(x=>x.C.All==max).ToList();
            if (among.Count==1) return among[0];
            // A Shade below zero means not yet measured; it is measured only for layouts tied on
            // the maximum.
            foreach (var a in among) if (a.Shade<0) CarParkShade.Measure(c.Site, a, CrownOf(c));
            var best = among[0];
            // The 1e-9 tolerance stops rounding noise from deciding. On a true tie the earlier
            // layout stays.
            foreach (var a in among) if (a.Shade>best.Shade+1e-9) best=a;
            return best;
        }

        internal static CarParkContext Context(CarParkSpec spec, CarParkProfile p, out string why) {
            why = "";
            if (spec==null || spec.Site==null){ why="no outline"; return null;}
            var site = CarParkGeom.Clean(spec.Site,1d);
            // With coordinates in millimetres, 1e6 is one square metre.
            if (site.Count<3 || CarParkGeom.Area(site)<1e6){ why="the outline encloses no area"; return null;}
            if (CarParkGeom.SelfIntersects(site)){ why="the outline crosses itself — draw it again as one simple closed line"; return null;}
            var holes = new List<IList<LayPt>>();
            foreach (var h in spec.Holes) holes.Add(h);
            // hold the screened edges inside their setback first, so every ring,
            // band and comb is built — and scored — on the set-back ground
            bool[] scr = CarParkScreens.Flags(site, spec.Screens);
            // Bands and scoring use the set-back outline in ctx.Site; ctx.Outer keeps the drawn
            // outline for the entry checks.
            var layOut = CarParkScreens.LayOutline(site, scr, p.Setback);
            if (layOut==null){ why="the outline is too tight for its screen setback"; return null;}
            var ctx = new CarParkContext { Spec=spec, P=p, Site=new CarParkRegion(layOut,holes), Outer=new CarParkRegion(site,holes) };
            ctx.ScreenFlags = scr;
            ctx.Screens = CarParkScreens.Bands(site, scr, p.Setback);
            ctx.Every = spec.IslandsEvery>=0 ? spec.IslandsEvery : p.IslandEvery;
            ctx.Setback = 2d;
            ctx.Diag = Math.Sqrt((ctx.Site.X1-ctx.Site.X0)*(ctx.Site.X1-ctx.Site.X0)+(ctx.Site.Y1-ctx.Site.Y0)*(ctx.Site.Y1-ctx.Site.Y0));
            ctx.Ea = spec.EntryA; ctx.Eb = spec.EntryB;
            ctx.Em = (ctx.Ea+ctx.Eb)*0.5;
            ctx.EntryW = CarParkGeom.Dist(ctx.Ea,ctx.Eb);
            // The midpoint of the entry must lie within 500 mm of the drawn edge.
            if (ctx.Outer.DistToEdge(ctx.Em) > 500){ why="the entry is not on the site's edge"; return null;}
            // An entry shorter than 1 mm has no direction of its own, so it takes the direction of
            // the nearest outline edge.
            ctx.Td = ctx.EntryW>1 ? Borders.BorderGeom.Unit(ctx.Eb-ctx.Ea) : EdgeDir(site,ctx.Em);
            ctx.En = new LayPt(-ctx.Td.Y, ctx.Td.X);
            bool inward=false;
            // Probes at 200, 1000 and 3000 mm on either side; if only the opposite side is inside,
            // the normal is flipped so En points into the site.
            foreach (double d in new[]{200d,1000d,3000d}){
                if (ctx.Outer.Contains(ctx.Em + ctx.En*d)){ inward=true;break;}
                if (ctx.Outer.Contains(ctx.Em - ctx.En*d)){ ctx.En = ctx.En*-1; inward=true;break;}
            }
            if (!inward){ why="the site does not open inward at the entry"; return null;}
            // The throat is never narrower than a 90° aisle plus two edge widths, even when the
            // drawn entry is narrower.
            ctx.ThroatW = Math.Max(ctx.EntryW, p.Aisle(90) + 2d*CarParkAisles.EdgeW(spec,p));
            ctx.Door = spec.Door.HasValue ? spec.Door.Value : ctx.Em;
            return ctx;
        }

        static LayPt EdgeDir(List<LayPt> site, LayPt pt) {
            double best = double.MaxValue;
            LayPt d = new LayPt(1,0);
            int i=0, j=site.Count-1;
            while (i<site.Count){
                double dd = CarParkGeom.SegDist(pt,site[j],site[i]);
                if (dd<best){ best=dd; d=Borders.BorderGeom.Unit(site[i]-site[j]); }
                j=i++;
            }
            return d;
        }

        /// <summary>
        /// The directions the bays will be ranged along: the drawing's axes, the
        /// longest edge and its square, and the sides of the smallest box round
        /// the hull. Near-duplicates are dropped.
        /// </summary>
        public static List<double> Directions(IList<LayPt> site) {
            var dirs = new List<double> { 0, 90 };
            double longest=0, ang=0;
            int i=0, j=site.Count-1;
            while (i<site.Count){
                double d = CarParkGeom.Dist(site[j],site[i]);
                // On equal lengths the first longest edge found is kept.
                if (d>longest){ longest=d; ang=Math.Atan2(site[i].Y-site[j].Y,site[i].X-site[j].X)/TO;}
                j=i++;
            }
            dirs.Add(ang); dirs.Add(ang+90);
            // hull edges
            var hull = Borders.BorderGeom.Hull(site);
            double best=double.MaxValue, bestA=0;
            for (int k=0;k<hull.Count;k++){
                var a=hull[k]; var b=hull[(k+1)%hull.Count];
                double aa = Math.Atan2(b.Y-a.Y,b.X-a.X);
                // Rotating by minus the edge angle lays that edge along x, so the bounding box of
                // the rotated hull is the box aligned with the edge.
                double cs = Math.Cos(-aa), sn = Math.Sin(-aa);
                double minX=double.MaxValue,maxX=double.MinValue,minY=double.MaxValue,maxY=double.MinValue;
                foreach (var p in hull){ double x=p.X*cs-p.Y*sn, y=p.X*sn+p.Y*cs; minX=Math.Min(minX,x);maxX=Math.Max(maxX,x);minY=Math.Min(minY,y);maxY=Math.Max(maxY,y);}
                double area=(maxX-minX)*(maxY-minY);
                // The 1e-6 margin keeps the first edge among boxes of equal area.
                if (area<best-1e-6){ best=area; bestA=aa/TO;}
            }
            dirs.Add(bestA); dirs.Add(bestA+90);
            // fold to (0,180), no dupes
            var outDirs = new List<double>();
            foreach (double d0 in dirs){
                // This folds into the range 0 to 180 even for negative angles; for example -30
                // becomes 150 and 270 becomes 90.
                double d=((d0%180)+180)%180;
                bool dup=false;
                // Closeness is measured round the wrap, so 179.5 and 0.5 differ by 1 and count as
                // duplicates; anything under 2° apart is dropped.
                foreach (var e0 in outDirs){ double df=Math.Abs(e0-d); if (Math.Min(df,180-df)<2.0){dup=true;break;}}
                if(!dup) outDirs.Add(d);
            }
            return outDirs;
        }
    }
}
