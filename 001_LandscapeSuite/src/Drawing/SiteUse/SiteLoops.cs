using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Drawing.SiteUse {
	/// <summary>
	/// Every loop comes out open, the closing vertex never repeated, so a loop of n corners is n
	/// points.
	/// </summary>
	public static class SiteLoops {
		// Every vertex is here, the drawn corners included.
		public static List<LayPt> OfPolyline(Polyline pl, double sagitta) {
			List<double> xs = new List<double>(), ys = new List<double>(), buls = new List<double>();
			if (pl == null) return new List<LayPt>();
			for (int i = 0; i < pl.NumberOfVertices; i++) {
				Point2d p = pl.GetPoint2dAt(i);
				xs.Add(p.X); ys.Add(p.Y); buls.Add(pl.GetBulgeAt(i));
			}
			// A closed polyline drawn with its last vertex on its first would repeat that corner;
			// it is dropped with its bulge, so the arc from the last kept vertex still leads back
			// to the first.
			if (xs.Count > 1 && Math.Abs(xs[0] - xs[xs.Count - 1]) < 1e-9 && Math.Abs(ys[0] - ys[ys.Count - 1]) < 1e-9) {
				xs.RemoveAt(xs.Count - 1);
				ys.RemoveAt(ys.Count - 1);
				buls.RemoveAt(buls.Count - 1);
			}
			return SiteGeom.Tessellate(xs, ys, buls, sagitta);
		}

		public static List<LayPt> OfCurve(Curve c, double sagitta) {
			List<LayPt> pts = new List<LayPt>();
			if (c == null) return pts;
			try {
				Polyline poly = c as Polyline;
				if (poly != null) return OfPolyline(poly, sagitta);
				Circle circle = c as Circle;
				if (circle != null) {
					double r = circle.Radius;
					// With no sagitta given, the chord may stray a thousandth of the radius: for r
					// = 10, s = 0.01.
					double s = sagitta > 0 ? sagitta : r * 0.001;
					// A chord of sagitta s spans an angle of 2·acos(1 − s/r), so π over half of it
					// counts the chords round the circle; the Max keeps acos in range when s
					// exceeds 2r.
					int n = (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1d, 1 - s / r)));
					// Between 16 and 720 chords whatever the radius: the r·0.001 default gives 71,
					// a very small sagitta on a large circle stops at 720.
					n = Math.Max(16, Math.Min(720, n));
					for (int i = 0; i < n; i++) {
						double a = 2 * Math.PI * i / n;
						pts.Add(new LayPt(circle.Center.X + r * Math.Cos(a), circle.Center.Y + r * Math.Sin(a)));
					}
					return pts;
				}
				// An open curve that is not a circle or polyline gives no loop at all, never a
				// part of one.
				if (!c.Closed) return pts;
				double len = c.GetDistanceAtParameter(c.EndParam);
				// Steps of about twenty sagittas, at least len/2000 long, and 32 to 2000 points: a
				// closed curve of length 1000 with sagitta 1 takes 50.
				int count = Math.Max(32, Math.Min(2000, (int)(len / Math.Max(sagitta * 20, len / 2000))));
				for (int i = 0; i < count; i++) {
					Point3d p = c.GetPointAtDist(len * i / count);
					pts.Add(new LayPt(p.X, p.Y));
				}
			}
			catch (Exception ex) {
				// A picked outline that cannot be read is reported once, and left out of the way
				// of every figure downstream: a site area built on a half read outline is wrong.
				Fault.Note("SiteLoops.OfCurve — an outline could not be read", ex);
				// The outline is dropped whole, so a caller sees an empty list, never a partial
				// loop.
				pts.Clear();
			}
			return pts;
		}

		// Each loop of a hatch, the first its outer boundary and the rest what is cut out of
		// it. A boundary is either a polyline or a path, a path a run of straight lines and arcs.
		public static List<List<LayPt>> OfHatch(Hatch h, double sagitta) {
			List<List<LayPt>> loops = new List<List<LayPt>>();
			if (h == null) return loops;
			int n;
			try {
				n = h.NumberOfLoops;
			}
			catch { return loops; }
			for (int i = 0; i < n; i++) {
				try {
					HatchLoop hl = h.GetLoopAt(i);
					List<double> xs = new List<double>(), ys = new List<double>(), buls = new List<double>();
					if (hl.IsPolyline) {
						// The bulge vertices are walked through the untyped collection base, each
						// item cast to BulgeVertex.
						foreach (BulgeVertex v in (System.Collections.CollectionBase)hl.Polyline) {
							xs.Add(v.Vertex.X); ys.Add(v.Vertex.Y); buls.Add(v.Bulge);
						}
					}
					else foreach (Curve2d c in hl.Curves) {
						CircularArc2d arc = c as CircularArc2d;
						// A line gives only its start; its end is the start of the next curve, so
						// the loop closes on itself.
						if (c is LineSegment2d) { xs.Add(c.StartPoint.X); ys.Add(c.StartPoint.Y); buls.Add(0d); continue; }
						if (arc != null) {
							double sweep = arc.EndAngle - arc.StartAngle;
							// A whole-circle arc starts and ends at one point and would give a
							// single vertex; it is split at east and west, each half with bulge 1.
							if (Math.Abs(sweep - 2 * Math.PI) < 1e-9) {
								Point2d east = arc.Center + new Vector2d(arc.Radius, 0), west = arc.Center - new Vector2d(arc.Radius, 0);
								xs.Add(east.X); ys.Add(east.Y); buls.Add(1d); // a full circle is two half circles
								xs.Add(west.X); ys.Add(west.Y); buls.Add(1d);
							} else { xs.Add(arc.StartPoint.X); ys.Add(arc.StartPoint.Y); buls.Add(Math.Tan(sweep / 4) * (arc.IsClockWise ? -1 : 1)); }
							continue;
						}
						// A spline or an ellipse has no bulge form, and a coarse one cuts an
						// outline short: it is reproduced by many short straight steps instead.
						const int steps = 48;
						Point2d[] pts = c.GetSamplePoints(steps);
						// The last sample point is left out, as it is the start of the next curve.
						for (int k = 0; k + 1 < pts.Length; k++) { xs.Add(pts[k].X); ys.Add(pts[k].Y); buls.Add(0d); }
					}
					if (xs.Count > 1 && Math.Abs(xs[0] - xs[xs.Count - 1]) < 1e-9 && Math.Abs(ys[0] - ys[ys.Count - 1]) < 1e-9) {
						xs.RemoveAt(xs.Count - 1);
						ys.RemoveAt(ys.Count - 1);
						buls.RemoveAt(buls.Count - 1);
					}
					List<LayPt> pts2 = SiteGeom.Tessellate(xs, ys, buls, sagitta);
					// A loop of fewer than three points has no area and is not kept.
					if (pts2.Count >= 3) loops.Add(pts2);
				}
				catch (Exception ex) {
					// One loop that cannot be read is left out; the loops that can still be read
					// are used, and the loss is reported once rather than carried as a silent zero.
					Fault.Note("SiteLoops.OfHatch — a loop could not be read (left out)", ex);
				}
			}
			return loops;
		}
	}
}
