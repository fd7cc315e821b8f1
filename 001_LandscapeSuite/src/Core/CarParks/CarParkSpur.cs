using System; 
using System.Collections.Generic; 
using System.Linq; 
using LandscapeSuite.Core.Lay; 
namespace LandscapeSuite.Core.CarParks { 
// Spurs: a short aisle with a row of bays on each side, driven into a large island from an adjacent lane.
// The spur's aisle is added as a connection and its bays as two new rows.
public static class CarParkSpur { 
/// <summary>
/// Set on a thread to skip spurs entirely; being thread-static, setting it on one thread leaves
/// others unaffected.
/// </summary>
[ThreadStatic] internal static bool Off; 
public const int LeastPerSide = 3; 
internal static int Spurs(CarParkContext c, CarParkLayout L) { 
// Returns the number of bays added; zero when disabled or any required input is missing.
if (Off || c == null || L == null || L.Pieces == null || L.SiteF == null) return 0; var p = c.P ?? new CarParkProfile(); double W = p.BayW, Ln = p.BayL, ai = p.Aisle(90);
var F = L.Frame;
// Aisle, entry and bend polygons are the lanes a spur may start from.
var lanes = L.Pieces.Where(x => (x.Role == "aisle" || x.Role == "entry" || x.Role == "bend") && x.Q != null && x.Q.Count >= 3).Select(x => x.Q).ToList();
// Sorted by area, so rings[0] is the outer ring and rings[1] the next one in.
var rings = L.Pieces.Where(x => x.Role == "ring" && x.Q != null && x.Q.Count >= 3).OrderByDescending(x => Math.Abs(CarParkGeom.SignedArea(x.Q))).Select(x => new CarParkRegion(x.Q)).ToList(); 
var walks = L.Pieces.Where(x => x.Role == "walkway" && x.Q != null && x.Q.Count >= 3).Select(x => x.Q)
.Concat(L.Keep.Select(k => (IList<LayPt>)F.ToWorld(k))).ToList(); // Infrastructure and corridors stay open
Func<LayPt, bool> onLane = pt => { if (walks.Any(w => CarParkGeom.InPoly(pt, w))) return false;
if (lanes.Any(q => CarParkGeom.InPoly(pt, q))) return true;
return rings.Count >= 2 && rings[0].Contains(pt) && !rings[1].Contains(pt); // Between the outer and inner ring is the ring road
}; Func<LayPt, bool> inSite = CarParkPreview.InSite(L); 
var bays = L.Pieces.Where(x => CarParkTypes.IsBay(x.Role) && x.Q != null && x.Q.Count >= 3).Select(x => x.Q).ToList(); 
// Depth used with the spur's width to judge whether an island is large enough.
double reach = 4 * W; 
// Unit vectors along the frame's +x/+y, tried as extra spur directions.
var e1 = (F.ToWorld(new List<LayPt>{ new LayPt(0,0), new LayPt(1000,0), new LayPt(0,1000) })); 
// Dividing the 1000-unit frame offsets by 1000 gives world-space unit steps; null in the list
// means the local inward normal.
var jx = (e1[1] - e1[0]) * 0.001; var jy = (e1[2] - e1[0]) * 0.001; 
var dirs = new List<LayPt?> { null, jx, jx * -1, jy, jy * -1 }; int made = 0; 
// Largest islands first, so they claim space before smaller ones.
var islands = L.Pieces.Where(x => CarParkTypes.IsIsland(x.Role) && x.Q != null && x.Q.Count >= 3).OrderByDescending(x => Math.Abs(CarParkGeom.SignedArea(x.Q))).ToList();
foreach (var isl in islands) { var q = isl.Q; double wIsl = CarParkGeom.SignedArea(q); int n = q.Count; // Walk the island perimeter for positions to aim for.
// Skips islands whose area is below the spur's width times reach, e.g. with 5000 bays, 6000 aisle
// and 2400 width: 16000 × 9600.
if (Math.Abs(wIsl) < (2 * Ln + ai) * reach) continue; 
Plan best = null; 
var per = new List<double> (); double tot = 0; for (int i = 0; i < n; i++) { per.Add(tot); tot += CarParkGeom.Dist(q[i], q[(i + 1) % n]); } 
// Maps a perimeter distance, wrapped into [0, tot), to a point on the island outline.
Func<double, LayPt> at = d => { d = (d % tot + tot) % tot; int k = per.FindLastIndex(x => x <= d); if (k < 0) k = 0; var a = q[k]; var b = q[(k + 1) % n];
double d2 = CarParkGeom.Dist(a, b); return d2 < 1e-6 ? a : a + (b - a) * ((d - per[k]) / d2); }; 
// Half the spur's width: one bay length plus half an aisle.
double half = Ln + ai / 2; 
// Samples every 500 along the perimeter; g is the chord across the spur's width at that point.
for (double s = 0; s < tot; s += 500) { var m = at(s); var world = at(s - half); var g = at(s + half) - world; double L2 = g.Length; 
// Skips samples where the outline folds back so the chord falls more than 1500 short of the full
// width.
if (L2 < 2 * Ln + ai - 1500) continue; 
var uu = g * (1 / L2); 
// The inward normal depends on the winding sign of the island.
var d3 = wIsl > 0 ? new LayPt(-uu.Y, uu.X) : new LayPt(uu.Y, -uu.X); 
// Frame directions must stay within about 70 degrees of the inward normal.
foreach (var dn in dirs) { var inw = dn ?? d3; if (inw.Dot(d3) < 0.35) continue; 
var u = new LayPt(inw.Y, -inw.X); 
// The spur's mouth must open onto a lane.
if (!new[] { -0.4, 0, 0.4 }.All(k => onLane(m + u * (ai * k) - inw * 300))) continue;
double depth = -1; // First depth at which one bay fits clear of existing bays.
// Searches depths 0 to 8000 in steps of 250 for the first clear one-bay strip.
for (double d = 0; d <= 8000; d += 250) { var rec = Strip(m, u, inw, half, d, d + W); if (!Inside(rec, q, inSite) || bays.Any(o => CarParkGeom.BoxesMeet(o, rec, -5) && CarParkGeom.QuadsOverlap(o, rec, 5))) continue; depth = d; break; } 
if (depth < 0) continue; 
// The approach to the strip stays on the island or a lane.
bool clear = true; for (double d = -300; d < depth && clear; d += 250) { foreach (var k in new[] { -0.45, 0, 0.45 }) { var pt = m + u * (ai * k) + inw * d; if (!CarParkGeom.InPoly(pt, q) && !onLane(pt)) { clear = false; break; } } } 
if (!clear) continue; 
// Longest contiguous run of whole bays
int per2 = 0; 
for (int k = 1; k < 60; k++) { 
var rec = Strip(m, u, inw, half, depth, depth + k * W); 
if (!Inside(rec, q, inSite) || bays.Any(o => CarParkGeom.BoxesMeet(o, rec, -5) && CarParkGeom.QuadsOverlap(o, rec, 5))) break; 
per2 = k; } 
// Needs at least four bays so each row keeps three, matching LeastPerSide.
if (per2 < 4) continue; 
// Prefers more bays, then the shallower start.
if (best == null || per2 > best.K || per2 == best.K && depth < best.D0) best = new Plan {A0 = m - u * half, U = u, In = inw, T = 0, K = per2, D0 = depth }; } } 
if (best == null) continue; 
// Aisle band: driveable both ways.
var band = new List<LayPt>{ best.At(Ln, -300), best.At(Ln + ai, -300), best.At(Ln + ai, best.D0 + best.K * W), best.At(Ln, best.D0 + best.K * W) }; 
// Starts 300 outside the island so the aisle joins the lane.
L.Conns.Add(F.ToFrame(band)); 
// Turn-around at the row's inner end, driveable.
L.Conns.Add(F.ToFrame(new List<LayPt>{ best.At(0, best.D0 + (best.K - 1) * W), best.At(2 * Ln + ai, best.D0 + (best.K - 1) * W), best.At(2 * Ln + ai, best.D0 + best.K * W), best.At(0, best.D0 + best.K * W) })); 
// One nose-to-nose row on each side.
foreach (bool right in new[] { true, false }) { 
var row = new CarParkRow { Curve = true, Fill = true, W = W }; 
// The last bay depth is taken by the turn-around, so each row gets K − 1 bays.
for (int k = 0; k < best.K - 1; k++) { 
double d0 = best.D0 + k * W; double d1 = best.D0 + (k + 1) * W; 
var sq = right ? new List<LayPt> { best.At(Ln, d1), best.At(Ln, d0), best.At(0, d0), best.At(0, d1) } : new List<LayPt> { best.At(Ln + ai, d0), best.At(Ln + ai, d1), best.At(2 * Ln + ai, d1), best.At(2 * Ln + ai, d0) }; 
row.Slots.Add(new CarParkSlot { T = "bay", Q = F.ToFrame(sq) }); } 
L.Rows.Add(row); 
made += best.K - 1; 
} 
// Later spurs keep clear of this aisle.
bays.Add(band); 
} 
// New bays and connections change the paving, so the cached value is cleared.
if (made > 0) L.PavingCache = null; 
return made; 
}
private static List<LayPt> Strip(LayPt m, LayPt u, LayPt inw, double half, double d0, double d1) => new List<LayPt> { m - u * half + inw * d0, m + u * half + inw * d0, m + u * half + inw * d1, m - u * half + inw * d1 };
private static bool Inside(List<LayPt> r, IList<LayPt> q, Func<LayPt, bool> inSite) {
// Allow edge contact: corners are pulled 20 mm toward the centre.
var c = (r[0] + r[1] + r[2] + r[3]) * .25; var m = r.Select(v => v + (c - v) * (20 / Math.Max(1, CarParkGeom.Dist(c, v)))).ToList(); 
for (int i = 0; i < 4; i++) if (!CarParkGeom.InPoly(m[i], q) || !CarParkGeom.InPoly((m[i] + m[(i + 1) % 4]) * .5, q)) return false; 
// Reject if any island vertex lies inside the strip.
foreach (var v in q) if (CarParkGeom.InPoly(v, m)) return false; 
// Corners are tested unshrunk against the site.
if (inSite != null && r.Any(v => !inSite(v))) return false;
return true; 
} 
private sealed class Plan { public LayPt A0,U,In; public double T,D0; public int K; public LayPt At(double across, double depth) => A0 + U * (T + across) + In * depth; } 
}
}
