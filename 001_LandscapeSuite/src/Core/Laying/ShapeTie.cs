using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying {
    /// <summary>
    /// Putting a region's shape book onto its border, so the tab holes the field by the book rather
    /// than handing it a second set of holes. A shape is a hole on its region's line and handed to
    /// that region's area, and keeps the line's handle as its tie. This joins a region's shapes onto
    /// what rode in with the border as tab holes, and takes them off again when their line is
    /// deleted, so the baseline and the undo's "before" (which keep that old list) are unchanged.
    /// </summary>
    public static class ShapeTie {
        public const int DefaultLoop = 0;

        /// <summary>
        /// The given holes with the region's shapes added as holes, each its own loop and tagged with
        /// its line's handle, which is what ties it to its region.
        /// </summary>
        public static List<RawLoop> Add(IList<RawLoop> now, IEnumerable<KeyValuePair<string, IList<LayPt>>> holes) {
            // The incoming holes are copied first and keep their order, so index 0 stays the first
            // loop that Remove never takes.
            List<RawLoop> all = now.Select(Copy).ToList();
            foreach (KeyValuePair<string, IList<LayPt>> h in holes ?? Enumerable.Empty<KeyValuePair<string, IList<LayPt>>>()) {
                // An outline with fewer than three points encloses no area and is skipped, as is a
                // null one.
                if (h.Value == null || h.Value.Count < 3) {
                    continue;
                }
                RawLoop hole = new RawLoop { Type = DefaultLoop };
                foreach (LayPt p in h.Value) {
                    hole.X.Add(p.X);
                    hole.Y.Add(p.Y);
                    // Points held this way are straight-sided, so every bulge is zero.
                    hole.Bulge.Add(0.0);
                }
                // A hole with no key carries no handle and so can only be matched later by its
                // outline.
                if (!string.IsNullOrEmpty(h.Key)) {
                    hole.Handles.Add(h.Key);
                }
                all.Add(hole);
            }
            return all;
        }

        /// <summary>
        /// The same, for holes held as loops: they go on in their own order after the given holes,
        /// and are kept exactly as they are bar their type.
        /// </summary>
        public static List<RawLoop> Add(IList<RawLoop> now, IEnumerable<RawLoop> holes) {
            List<RawLoop> all = now.Select(Copy).ToList();
            foreach (RawLoop h in holes ?? Enumerable.Empty<RawLoop>()) {
                // A loop kept as a loop needs only two vertices, since bulges can make a closed
                // shape from two points.
                if (h != null && h.Count >= 2) {
                    RawLoop keep = Copy(h);
                    // Only the type is reset; points, bulges and handles stay as the source loop
                    // had them.
                    keep.Type = DefaultLoop;
                    all.Add(keep);
                }
            }
            return all;
        }

        /// <summary>A shape's own hole, matching what a deed's holes are shaped as.</summary>
        public static RawLoop Hole(string handle, IList<LayPt> v, IList<double> b) {
            RawLoop keep = new RawLoop { Type = DefaultLoop };
            for (int i = 0; i < v.Count; i++) {
                keep.X.Add(v[i].X);
                keep.Y.Add(v[i].Y);
                // Missing or short bulge lists pad with zero; with three vertices and bulges
                // {0.5}, the bulges become 0.5, 0, 0.
                keep.Bulge.Add(b != null && i < b.Count ? b[i] : 0.0);
            }
            if (!string.IsNullOrEmpty(handle)) {
                keep.Handles.Add(handle);
            }
            return keep;
        }

        /// <summary>
        /// The same holes with the shapes' own removed — the ones tied to a line that is no longer
        /// there: taken by its handle, and failing that by finding a same shape among it, since the
        /// library's persisted lines do not keep handles. The first loop is never taken.
        /// </summary>
        public static List<RawLoop> Remove(IList<RawLoop> now, ICollection<string> lines, IList<IList<LayPt>> outlines, double tol,
            out int removed) {
            removed = 0;
            List<RawLoop> keep = new List<RawLoop>();
            for (int i = 0; i < now.Count; i++) {
                RawLoop h = now[i];
                // A hole is taken by handle only when every handle it carries names a line in the
                // given collection; index 0 is never taken.
                bool mine = i > 0 && h.Handles.Count > 0 && lines != null
                    && h.Handles.All(x => lines.Contains(x));
                // The outline match is tried only when no handle names a listed line, so a hole
                // tied to a listed line by even one handle is not caught by shape alone.
                if (!mine && i > 0 && !(lines != null && h.Handles.Any(lines.Contains))
                    && outlines != null && outlines.Any(s => Same(h, s, tol) || LayShapes.SameOutline(Pts(h, tol), s, Math.Max(tol, 1e-9) * 2))) {
                    mine = true;
                }
                if (mine) {
                    removed++;
                } else {
                    keep.Add(Copy(h));
                }
            }
            return keep;
        }

        private static bool Same(RawLoop l, IList<LayPt> s, double tol) {
            // Vertex counts must agree and there must be at least three; the order of the points
            // does not matter.
            if (s == null || s.Count != l.Count || l.Count < 3) {
                return false;
            }
            List<LayPt> left = s.ToList();
            for (int i = 0; i < l.Count; i++) {
                // Each vertex only needs some point of the outline within tol on both axes, and
                // points are not used up, so repeated points can match one outline point.
                if (!left.Any(p => Math.Abs(p.X - l.X[i]) <= tol && Math.Abs(p.Y - l.Y[i]) <= tol)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The handle of the shape whose line this hole is, by being the same outline. This is how a
        /// hole is recognised as a shape, since the persisted lines do not keep their handles. Null
        /// when it is no shape's line.
        /// </summary>
        public static string Holder(IList<LayPt> holeMm, IEnumerable<KeyValuePair<string, IList<LayPt>>> linesMm, double tolMm = 1.0) {
            // With null input or fewer than three points no holder is looked for.
            if (holeMm == null || holeMm.Count < 3 || linesMm == null) {
                return null;
            }
            foreach (KeyValuePair<string, IList<LayPt>> l in linesMm) {
                if (l.Value != null && LayShapes.SameOutline(holeMm, l.Value, tolMm)) {
                    // The first outline that matches wins, so the order of the lines decides
                    // between overlapping shapes.
                    return l.Key;
                }
            }
            return null;
        }

        /// <summary>A loop's vertices, with its bulges sampled into points.</summary>
        public static List<LayPt> Pts(RawLoop l, double tol) {
            List<LayPt> p = new List<LayPt>();
            for (int i = 0; i < l.Count; i++) {
                p.Add(new LayPt(l.X[i], l.Y[i]));
            }
            // The sampling step is floored at 1e-9 so a zero or negative tolerance still yields a
            // finite sample.
            return LayShapes.SampleBulges(p, l.Bulge, Math.Max(tol, 1e-9));
        }

        /// <summary>A plain copy, so nothing moves on its own account.</summary>
        public static RawLoop Copy(RawLoop l) {
            // Every list is new, so editing the copy leaves the source loop untouched.
            return new RawLoop {
                Type = l.Type,
                X = new List<double>(l.X), Y = new List<double>(l.Y), Bulge = new List<double>(l.Bulge),
                Handles = new List<string>(l.Handles)
            };
        }

        /// <summary>
        /// Two hole lists alike to the last number: the test of whether a tile left the ground what it
        /// was asked to — when it takes nothing, the holes written back are the ones that were read.
        /// </summary>
        public static bool SameLoops(IList<RawLoop> a, IList<RawLoop> b) {
            // Order matters: the same loops in another order count as different.
            if (a.Count != b.Count) {
                return false;
            }
            for (int i = 0; i < a.Count; i++) {
                RawLoop x = a[i], y = b[i];
                // Numbers are compared exactly, with no tolerance, so any write-back that rounds
                // counts as a change.
                if (x.Type != y.Type || !x.X.SequenceEqual(y.X) || !x.Y.SequenceEqual(y.Y)
                    || !x.Bulge.SequenceEqual(y.Bulge) || !x.Handles.SequenceEqual(y.Handles)) {
                    return false;
                }
            }
            return true;
        }
    }
}
