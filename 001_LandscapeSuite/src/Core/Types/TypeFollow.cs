/*
 * Builds the wording, the standing problem rows and the clash geometry that go with pieces
 * following a size changed in the project. The wording methods turn counts into button captions,
 * command-line reports and `Problem` rows whose doors carry item, size or handle ids. A `Followed`
 * piece carries two footprints: `Before`, which is written to and read back from a line-per-piece
 * text record, and `Now`, the redrawn footprint. `NewClashes` measures both against each neighbour
 * with `Gap` and keeps only pairs that were clear before and are too close now. `ClashRow` then
 * turns those pairs into one row per drawing. `Polygon` expands bulged polyline vertices into arc
 * points, so the footprints measured here follow curves rather than chords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core.Types
{
    /// <summary>How the pieces on a project's drawings follow a size changed in the project,
    /// and what the project says back. Everything here is pure — no AutoCAD — so the wording
    /// and the matching can be tested on their own, while the Sizes page supplies the drawings
    /// and the places. Nothing moves by itself: what comes too close after a redraw is named,
    /// never moved.</summary>
    public static class TypeFollow
    {
        /// <summary>
        /// Stamped as the producer on every row built by `FollowRow`, `StampRow` and `ClashRow`.
        /// </summary>
        public const string Producer = "sizes";

        /// <summary>The keys the rows this page writes or clears are under.</summary>
        public const string KeyFollow = "sizes:follow";
        public const string KeyClash = "sizes:clash";
        /// <summary>
        /// A row's key starts with `KeyCode` instead of `KeyFollow` when the stale entry is a cone
        /// code. Its Redraw Them door still starts with `KeyFollow` in both cases.
        /// </summary>
        public const string KeyCode = "sizes:code";
        /// <summary>
        /// Used as the stamp row's key prefix, followed by the path, and also bare as that row's
        /// fix door.
        /// </summary>
        public const string KeyStamp = "sizes:stamp";

        /// <summary>Every number the project is said in is built invariantly, so the same count
        /// reads the same on any system.</summary>
        private static string N(double v) { return Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Counts are written under the invariant culture, like the double overload above, which
        /// rounds to two places and drops trailing zeros: 3.456 gives "3.46" and 2.0 gives "2".
        /// </summary>
        private static string N(int v) { return v.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Builds the update button's caption. For example, ticked 3 of 5 items with 12 pieces
        /// gives "Update 3 Items", then " · Redraws " and the piece count as worded by
        /// `TypeWords.Pieces`. No ticks at all gives "Update Nothing", whatever the other counts.
        /// </summary>
        public static string UpdateWord(int ticked, int totalItems, int pieces)
        {
            if (ticked <= 0) return "Update Nothing";
            // When the project holds a single item, the caption drops the item count entirely. It
            // falls back to "Update the Project's Item" only when no pieces would redraw.
            bool all = totalItems == 1;
            string nr = all ? (pieces > 0 ? "Update" : "Update the Project's Item") : "Update " + N(ticked) + (ticked == 1 ? " Item" : " Items");
            return ticked > 0 && pieces > 0 ? nr + " · Redraws " + TypeWords.Pieces(pieces, "Piece", "Pieces") : nr;
        }

        /// <summary>The honest line after an update that DID redraw: where the pieces came
        /// from, what they were, and what will answer back tomorrow.</summary>
        public static string MovesLine(string sizeWas, string sizeNow, IList<Where> where, bool asks)
        {
            // Returns an empty string when nothing was redrawn anywhere: a null or empty list, or
            // counts that sum to zero.
            if (where == null || where.Count == 0 || where.Sum(w => w.Count) == 0) return "";
            // Entries with a zero count are left out of both lists, so an untouched drawing is
            // never named.
            var open = where.Where(w => w.IsOpen && w.Count > 0).ToList();
            var shut = where.Where(w => !w.IsOpen && w.Count > 0).ToList();
            var parts = new List<string>();
            // All open drawings go into one "Moves:" sentence, and the new size is appended once
            // after the whole list. For example, 3 in A and 2 in B give "Moves: 3 X in A (open), 2
            // X in B (open) to Y · one Ctrl+Z."
            if (open.Count > 0) parts.Add("Moves: " + string.Join(", ", open.Select(w => N(w.Count) + " " + sizeWas + " in " + w.File + " (open)").ToArray())
                + (string.IsNullOrEmpty(sizeNow) ? "" : " to " + sizeNow) + " · one Ctrl+Z.");
            // Each closed drawing gets its own sentence. `asks` only chooses which board setting
            // is named: Ask First or Automatic.
            foreach (var w in shut) parts.Add(w.File + " is closed: its " + N(w.Count) + " follow when it opens (Pieces Follow Their Size · "
                + (asks ? "Ask First" : "Automatic") + ").");
            // This closing sentence is added whenever at least one piece was counted.
            parts.Add("What now comes too close is named after, never moved.");
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Builds the command-line report after a follow. The sizes count is shown only when more
        /// than one size was involved, and clash and not-redrawn sentences are appended only when
        /// there is something to say.
        /// </summary>
        public static string FollowLine(int pieces, int sizes, int clashes, IList<string> notes)
        {
            // With 0 pieces the line states that everything already matches. With 1 piece and 1
            // size it reads "LSSIZEFOLLOW: 1 piece follows the size as the project has it now —
            // redrawn in place…".
            string t = "LSSIZEFOLLOW: " + (pieces > 0 ? N(pieces) + (pieces == 1 ? " piece follows" : " pieces follow") + " the size as the project has it now" + (sizes > 1 ? " (" + N(sizes) + " sizes)" : "") + " — redrawn in place, nothing moved, one Ctrl+Z." : "every piece here is drawn at its size as the project has it.");
            if (clashes > 0) t += " " + N(clashes) + (clashes == 1 ? " now comes" : " now come") + " too close to something: Project Health ▸ Type Changed, Now Clashes names " + (clashes == 1 ? "it" : "them") + ".";
            // Notes are joined with "; " into one sentence; a null or empty list adds nothing.
            if (notes != null && notes.Count > 0) t += " Not redrawn: " + string.Join("; ", notes.ToArray()) + ".";
            return t;
        }

        /// <summary>One stale size on a drawing as a standing row — null when there is nothing
        /// to say.</summary>
        public static Problem FollowRow(Stale s)
        {
            // A missing item id yields no row, so callers must expect null as well as a `Problem`.
            if (s == null || string.IsNullOrEmpty(s.ItemId)) return null;
            // `Code` switches every phrase of the row from the size to the cone.
            string name = s.Code ? s.ItemName + " " + s.SizeWords + "'s cone changed in the project" : s.ItemName + " " + s.SizeWords + " changed in the project";
            // For cones the count reads as fittings, singular or plural. For sizes the count is
            // followed by "drawn at the old size".
            string unit = s.Code ? (s.Placed == 1 ? "fitting" : "fittings") : "drawn at the old size";
            // The key holds the kind, item|size and path, so the same stale size on two drawings
            // gives two separate rows. The door target below leaves the path out and names only
            // item|size.
            string key = (s.Code ? KeyCode : KeyFollow) + ":" + s.ItemId + "|" + s.SizeId + ":" + s.Path;
            string target = s.ItemId + "|" + s.SizeId;
            // `Times` carries the placed count. A row without a path locates nowhere rather than
            // to a file.
            return new Problem
            {
                Producer = Producer, Family = "style", Key = key, Sev = Severity.Decide,
                Rank = 49, Icon = "≡", ItemId = s.ItemId,
                Subject = s.ItemName + " " + s.SizeWords,
                What = s.Code ? "its cone changed" : "its size changed",
                Text = name + " · " + N(s.Placed) + " " + (s.Code ? unit + " wear the old cone" : unit) + ". Redraw Them draws "
                    + (s.Placed == 1 ? "it" : "them") + " as the project has " + (s.Code ? "the code" : "the size") + " now — redrawn in place, nothing moves, one Ctrl+Z (LSSIZEFOLLOW). "
                    + "Keep the Old Look leaves " + (s.Placed == 1 ? "it" : "them") + " as drawn until it changes again (LSSIZEKEEP). "
                    + "What then comes too close is named, never moved. On the board: Pieces Follow Their Size, Ask First by default.",
                Fix = "Redraw Them", FixDoor = KeyFollow + ":" + target, FixWord = "Redraw Them",
                Fix2Word = "Keep the Old Look", Fix2Door = "sizes:keep:" + target, Fix2Tip = "they stay as drawn; the row goes until it changes again",
                Go = "Show", Door = "sizes:show:" + target,
                Path = s.Path, Locates = string.IsNullOrEmpty(s.Path) ? Locates.Nowhere : Locates.File,
                Times = s.Placed
            };
        }

        /// <summary>Unstamped pieces per drawing as one standing row each.</summary>
        public static Problem StampRow(string path, IList<Unstamped> items)
        {
            // No items, or counts that total zero or less, give no row.
            if (items == null || items.Count == 0) return null;
            int total = items.Sum(i => i.Count);
            if (total <= 0) return null;
            // The row's subject is the first item's name even when several items are listed. Each
            // Show door carries at most 500 handles: across all items for the row, and per item
            // for each line.
            var p = new Problem
            {
                Producer = Producer, Family = "style", Key = KeyStamp + ":" + path, Sev = Severity.Decide,
                Rank = 49, Icon = "≡",
                Subject = items[0].ItemName, What = "known by their words only",
                Text = TypeWords.Pieces(total, "piece", "pieces") + " drawn before " + (total == 1 ? "is" : "are") + " known by " + (total == 1 ? "its" : "their")
                    + " words only. Stamp Them gives " + (total == 1 ? "it" : "each") + " its size's id, so a size renamed or changed in the project still finds "
                    + (total == 1 ? "it" : "them") + ": nothing moves, nothing is counted again, one Ctrl+Z (LSSIZESTAMP). "
                    + "On the board: Pieces Follow Their Size, Ask First by default.",
                Fix = "Stamp Them", FixDoor = KeyStamp, FixWord = "Stamp Them",
                Go = "Show", Door = "sizes:stampshow:" + string.Join(",", items.SelectMany(i => i.Handles).Take(500).ToArray()),
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Lines = items.Select(i => new ProblemLine
                {
                    Text = i.ItemName + " · " + TypeWords.Pieces(i.Count, "piece", "pieces"), Word = "Show",
                    Door = "sizes:stampshow:" + string.Join(",", i.Handles.Take(500).ToArray())
                }).ToList(),
                Times = total
            };
            return p;
        }

        // ── after the fit ───────────────────────────────────────────────────────

        /// <summary>The gap between two footprints, in drawing units — 0 when they touch,
        /// cross or one holds the other.</summary>
        public static double Gap(IList<double[]> a, IList<double[]> b)
        {
            // `double.MaxValue` stands for "no distance": any keep-clear test against it fails, so
            // a missing outline never reads as a clash.
            if (a == null || b == null || a.Count == 0 || b.Count == 0) return double.MaxValue;
            // Containment is tested with one vertex of each outline, and only against outlines of
            // three or more points. Outlines whose edges cross are caught by the edge loop below
            // instead.
            if (b.Count > 2 && Inside(a[0], b) || a.Count > 2 && Inside(b[0], a)) return 0;
            double best = double.MaxValue;
            for (int i = 0; i < a.Count; i++)
            {
                // The modulo wraps the last vertex back to the first, so every outline is measured
                // as closed. A two-point outline becomes a segment traced there and back.
                var p1 = a[i]; var p2 = a[(i + 1) % a.Count];
                for (int j = 0; j < b.Count; j++)
                {
                    var q1 = b[j]; var q2 = b[(j + 1) % b.Count];
                    // A proper crossing means the footprints overlap, so the gap is 0 and no
                    // further pairs need measuring.
                    if (Cross(p1, p2, q1, q2)) return 0;
                    // For two segments that do not cross, the nearest points include an endpoint
                    // of one of them, so four point-to-segment distances suffice. For example, a
                    // unit square at the origin and another starting at x=3 give a gap of 2.
                    double d = Math.Min(Math.Min(SegDist(p1, q1, q2), SegDist(p2, q1, q2)),
                                        Math.Min(SegDist(q1, p1, p2), SegDist(q2, p1, p2)));
                    if (d < best) best = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Casts a ray from p towards +x and flips `inside` at each edge it crosses. The half-open
        /// comparison counts a vertex on the ray once and never divides by zero. Points exactly on
        /// an edge may fall either way.
        /// </summary>
        private static bool Inside(double[] p, IList<double[]> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                if (((pi[1] > p[1]) != (pj[1] > p[1])))
                {
                    // The x where the edge meets the horizontal line through p; only crossings to
                    // the right of p count.
                    double x = (pj[0] - pi[0]) * (p[1] - pi[1]) / (pj[1] - pi[1]) + pi[0];
                    if (p[0] < x) inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Projects p onto a→b and clamps the projection to the segment, so the distance is to the
        /// nearest end when p lies beyond it. For example, p=(1,1), a=(0,0), b=(2,0) gives t=0.5,
        /// closest point (1,0) and distance 1. A zero-length segment measures to a.
        /// </summary>
        private static double SegDist(double[] p, double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double len2 = dx * dx + dy * dy;
            double t = len2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / len2));
            double cx = a[0] + t * dx, cy = a[1] + t * dy;
            double ex = cx - p[0], ey = cy - p[1];
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Twice the signed area of triangle abc: positive when c lies left of a→b, negative when
        /// right, and 0 when the three points are collinear.
        /// </summary>
        private static double Orient(double[] a, double[] b, double[] c)
        {
            return (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
        }
        private static bool Cross(double[] a, double[] b, double[] c, double[] d)
        {
            double d1 = Orient(a, b, c), d2 = Orient(a, b, d), d3 = Orient(c, d, a), d4 = Orient(c, d, b);
            // Strict signs accept only proper crossings. Touching at an endpoint or overlapping on
            // a line gives a zero product and false here, but `SegDist` then measures those cases
            // as 0.
            return d1 * d2 < 0 && d3 * d4 < 0;
        }

        /// <summary>Signed area of a footprint.</summary>
        public static double Area(IList<double[]> p)
        {
            // Uses the shoelace sum, which is positive for counter-clockwise outlines. The unit
            // square (0,0),(1,0),(1,1),(0,1) sums to 2 and returns 1. Null returns 0.
            double s = 0;
            if (p == null) return 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                s += a[0] * b[1] - b[0] * a[1];
            }
            return s / 2.0;
        }

        /// <summary>
        /// Returns [minX, minY, maxX, maxY]. The callers here only pass outlines with at least two
        /// points.
        /// </summary>
        private static double[] Box(IList<double[]> p)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var q in p) { if (q[0] < x0) x0 = q[0]; if (q[1] < y0) y0 = q[1]; if (q[0] > x1) x1 = q[0]; if (q[1] > y1) y1 = q[1]; }
            return new[] { x0, y0, x1, y1 };
        }

        /// <summary>Footprints before against footprints now: a pair that WAS clear and is now
        /// not. Each piece reports only the neighbour it comes closest to.</summary>
        public static List<NowClash> NewClashes(IList<Followed> pieces, IList<Other> others,
            LandscapeSuite.Core.Placing.KeepClear.Rule rule, double mmPerUnit)
        {
            // Null lists give no clashes rather than an error.
            var outp = new List<NowClash>();
            if (pieces == null || others == null) return outp;
            // The negated test also catches NaN, which falls back to one millimetre per unit.
            if (!(mmPerUnit > 0)) mmPerUnit = 1;
            foreach (var pc in pieces)
            {
                // A piece needs at least two current points to be measured; lesser ones are
                // skipped.
                if (pc == null || pc.Now == null || pc.Now.Count < 2) continue;
                var pb = Box(pc.Now);
                NowClash worst = null;
                double worstOver = double.MinValue;
                foreach (var o in others)
                {
                    if (o == null || o.Outline == null || o.Outline.Count < 2) continue;
                    // A piece is never measured against itself, with handles matched
                    // case-insensitively.
                    if (string.Equals(o.Handle, pc.Handle, StringComparison.OrdinalIgnoreCase)) continue;
                    double keepMm = LandscapeSuite.Core.Placing.KeepClear.PairMm(rule,
                        pc.Lib, pc.Shelf, o.Lib, o.Shelf);
                    // The pair's keep-clear distance is converted to drawing units: 300 mm at 1000
                    // mm per unit gives 0.3. A positive result means the pair has its own
                    // distance. Otherwise only touching counts as a clash.
                    double keep = keepMm / mmPerUnit;
                    bool fromList = keep > 0;
                    // Only neighbours whose footprints come near are worth measuring.
                    var ob = Box(o.Outline);
                    // The boxes are widened by the keep distance plus a hair. This ensures a
                    // neighbour just within keep-clear range is not skipped before `Gap` measures
                    // it.
                    double slack = Math.Max(keep, 0) + 1e-6;
                    if (ob[0] > pb[2] + slack || ob[2] < pb[0] - slack || ob[1] > pb[3] + slack || ob[3] < pb[1] - slack)
                        continue;
                    double now = Gap(pc.Now, o.Outline);
                    // With a keep distance, a clash needs the gap to fall short of it beyond a
                    // 1e-9 tolerance. Without one, it needs the gap to be zero within the
                    // tolerance.
                    bool touchesNow = fromList ? now < keep - 1e-9 : now <= 1e-9;
                    if (!touchesNow) continue;
                    // A piece with no usable earlier footprint reads as infinitely far before, so
                    // any clash it has now counts as new.
                    double before = pc.Before == null || pc.Before.Count < 2 ? double.MaxValue : Gap(pc.Before, o.Outline);
                    bool touchBefore = fromList ? before < keep - 1e-9 : before <= 1e-9;
                    // Pairs that were already too close before the redraw are not reported; only
                    // changes caused by the new size are.
                    if (touchBefore) continue;
                    double over = fromList ? keep - now : 0;
                    // The pick is by how far the gap falls short of the pair's own keep. Keep 0.5
                    // with gap 0.1 (short by 0.4) beats keep 0.3 with gap 0 (short by 0.3).
                    // Touching-only pairs all score 0, so the first one found stays.
                    if (worst == null || over > worstOver)
                    {
                        worst = new NowClash { Piece = pc, With = o, Gap = now, Keep = keep, FromList = fromList };
                        worstOver = over;
                    }
                }
                // Each piece contributes at most one clash.
                if (worst != null) outp.Add(worst);
            }
            return outp;
        }

        public static Problem ClashRow(string path, IList<NowClash> clashes, string unit, double mmPerUnit)
        {
            // No clashes give no row, so the drawing's clash row can be cleared.
            if (clashes == null || clashes.Count == 0) return null;
            if (!(mmPerUnit > 0)) mmPerUnit = 1;
            var lines = new List<ProblemLine>();
            foreach (var c in clashes)
            {
                // Gaps are converted back to millimetres and rounded before `MadeUnits.Said`: 0.12
                // units at 1000 mm per unit is said from 120. A gap of 0 within tolerance reads as
                // "touching" instead.
                string gap = c.Gap <= 1e-9 ? "touching " + c.With.Name : MadeUnits.Said(Math.Round(c.Gap * mmPerUnit)) + " from " + c.With.Name;
                // The asked distance is shown only when the pair had its own keep-clear distance.
                string tightens = c.FromList ? " (" + MadeUnits.Said(Math.Round(c.Keep * mmPerUnit)) + " asked)" : "";
                lines.Add(new ProblemLine
                {
                    Text = c.Piece.ItemName + " " + c.Piece.SizeWords + " · " + gap + tightens,
                    Word = "Show", Door = "sizes:clashshow:" + c.Piece.Handle + "," + c.With.Handle,
                    Word2 = "Select", Door2 = "sizes:clashselect:" + c.Piece.Handle,
                    Word3 = "Leave It", Door3 = "sizes:clashleave:" + c.Piece.Handle
                });
            }
            // The subject names the first clash's piece. The doors list every pair as "piece,with"
            // joined by ";", and every piece handle joined by ",".
            var first = clashes[0];
            return new Problem
            {
                Producer = Producer, Family = "fault", Key = KeyClash + ":" + path, Sev = Severity.Decide,
                Rank = 48, Icon = "⚠",
                Subject = first.Piece.ItemName + " " + first.Piece.SizeWords, What = "Type Changed, Now Clashes",
                Text = "Type Changed, Now Clashes · " + TypeWords.Pieces(clashes.Count, "piece", "pieces") + " redrawn at a changed size now "
                    + (clashes.Count == 1 ? "comes" : "come") + " too close to something, measured edge to edge. Nothing was moved (SF30): "
                    + "Show lights each pair, Select picks the piece, Leave It forgets it.",
                Go = "Show", Door = "sizes:clashshow:" + string.Join(";", clashes.Select(c => c.Piece.Handle + "," + c.With.Handle).ToArray()),
                Fix = "Select", FixDoor = "sizes:clashselect:" + string.Join(",", clashes.Select(c => c.Piece.Handle).ToArray()), FixWord = "Select",
                Fix2Word = "Leave It", Fix2Door = "sizes:clashleave:" + string.Join(",", clashes.Select(c => c.Piece.Handle).ToArray()),
                Fix2Tip = "nothing moves; the row forgets these pieces",
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Lines = lines, Times = clashes.Count
            };
        }

        /// <summary>The key of the record of which pieces a drawing has followed, keyed by the
        /// drawing's path.</summary>
        public static string FollowedKey(string drawingPath)
        {
            // The path is first passed through `DrawingPath.Key`, and a null result hashes as an
            // empty string, so the record's key always has a value.
            return "pj_sizefollowed_" + FurnitureShapes.Hash8(DrawingPath.Key(drawingPath) ?? "");
        }

        /// <summary>
        /// Strips the record's row and field separators out of field text, so a name cannot split a
        /// row or shift its fields.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace('|', ' ').Replace('\n', ' ').Replace('\r', ' ').Replace(';', ','); }

        /// <summary>Handle|ItemId|ItemName|Words|Lib|Shelf|cx,cy;cx,cy;… per line — one line
        /// per piece, so a drop or a redraw is a row removed.</summary>
        public static string WriteFollowed(IEnumerable<Followed> pieces)
        {
            // Points use the "R" format under the invariant culture, so they parse back to the
            // same doubles on any system.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var lines = new List<string>();
            foreach (var p in pieces ?? Enumerable.Empty<Followed>())
            {
                // Pieces without a handle are not written; `ReadFollowed` would skip a blank
                // handle anyway.
                if (p == null || string.IsNullOrEmpty(p.Handle)) continue;
                // Only the earlier footprint is written; `Now` is never part of the record.
                string pts = string.Join(";", (p.Before ?? new List<double[]>()).Select(q => q[0].ToString("R", inv) + "," + q[1].ToString("R", inv)).ToArray());
                lines.Add(string.Join("|", new[] { Clean(p.Handle), Clean(p.ItemId), Clean(p.ItemName), Clean(p.SizeWords), Clean(p.Lib), Clean(p.Shelf), pts }));
            }
            return string.Join("\n", lines.ToArray());
        }

        public static List<Followed> ReadFollowed(string text)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var outp = new List<Followed>();
            // Null or empty text gives an empty list.
            if (string.IsNullOrEmpty(text)) return outp;
            foreach (var line in text.Split('\n'))
            {
                var f = line.Split('|');
                // Lines with fewer than seven fields or a blank handle are skipped, and extra
                // fields are ignored. Fields are kept untrimmed.
                if (f.Length < 7 || f[0].Trim().Length == 0) continue;
                var p = new Followed { Handle = f[0], ItemId = f[1], ItemName = f[2], SizeWords = f[3], Lib = f[4], Shelf = f[5] };
                // Points that are malformed or do not parse are dropped one by one, while the rest
                // of the piece is kept. `Now` is left empty.
                foreach (var pt in f[6].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var xy = pt.Split(',');
                    double cx, cy;
                    if (xy.Length == 2 && double.TryParse(xy[0], System.Globalization.NumberStyles.Float, inv, out cx) && double.TryParse(xy[1], System.Globalization.NumberStyles.Float, inv, out cy))
                        p.Before.Add(new[] { cx, cy });
                }
                outp.Add(p);
            }
            return outp;
        }

        /// <summary>The record after a check: what is kept keeps its place, and a fresh piece
        /// not on it yet is added.</summary>
        public static List<Followed> Merge(IEnumerable<Followed> kept, IEnumerable<Followed> fresh)
        {
            // The kept pieces keep their order, with nulls dropped. A fresh piece is appended only
            // if its handle, compared case-insensitively, is not already present, so a repeat
            // inside `fresh` is skipped too.
            var outp = (kept ?? Enumerable.Empty<Followed>()).Where(k => k != null).ToList();
            foreach (var f in fresh ?? Enumerable.Empty<Followed>())
                if (f != null && !outp.Any(k => string.Equals(k.Handle, f.Handle, StringComparison.OrdinalIgnoreCase))) outp.Add(f);
            return outp;
        }

        /// <summary>LSSIZEKEEP's dropping of the record.</summary>
        public static List<Followed> Drop(IEnumerable<Followed> kept, IEnumerable<string> handles)
        {
            // Null handles drop nothing; a null `kept` gives an empty list.
            var set = new HashSet<string>(handles ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return (kept ?? Enumerable.Empty<Followed>()).Where(k => k != null && !set.Contains(k.Handle)).ToList();
        }

        /// <summary>A polyline's footprint AS IT DRAWS: its vertices with each bulged
        /// (non-zero DXF bulge) segment expanded into the arc between them, so "come closer"
        /// measures the curve the gardener sees, not the chord across it. An open polyline
        /// stops at its last vertex.</summary>
        public static List<double[]> Polygon(IList<double[]> xyb, bool closed = true)
        {
            // Null input gives an empty footprint. Each vertex is copied as x,y only, without its
            // bulge.
            var pts = new List<double[]>();
            if (xyb == null) return pts;
            int n = xyb.Count;
            for (int i = 0; i < n; i++)
            {
                var p = xyb[i];
                pts.Add(new[] { p[0], p[1] });
                // An open polyline stops here, so no segment or arc joins the last vertex back to
                // the first.
                if (!closed && i == n - 1) break;
                var q = xyb[(i + 1) % n];
                // A third value on a vertex is its bulge toward the next vertex; a missing value
                // means a straight segment.
                double bulge = p.Length > 2 ? p[2] : 0;
                if (Math.Abs(bulge) < 1e-9) continue;
                double chord = Math.Sqrt((q[0] - p[0]) * (q[0] - p[0]) + (q[1] - p[1]) * (q[1] - p[1]));
                // Coincident vertices have no arc to draw, and the next step would divide by zero.
                if (chord < 1e-12) continue;
                double sweep = 4 * Math.Atan(bulge);                                  // DXF bulge = tan(θ/4)
                // The radius keeps the sweep's sign, so the centre below lands on the correct side
                // of the chord.
                double r = chord / (2 * Math.Sin(sweep / 2));
                double mx = (p[0] + q[0]) / 2, my = (p[1] + q[1]) / 2;
                double d = r * Math.Cos(sweep / 2);                                    // sag, signed
                // The centre sits at the chord midpoint moved d along the chord's left normal. For
                // p=(0,0), q=(2,0) and bulge 1: the sweep is π, r=1, d=0 and the centre is (1,0).
                // The arc starts at angle π and runs counter-clockwise below the chord.
                double cx = mx - (q[1] - p[1]) / chord * d;
                double cy = my + (q[0] - p[0]) / chord * d;
                double a0 = Math.Atan2(p[1] - cy, p[0] - cx);
                double ar = Math.Abs(r);
                // Uses at most 5° per step and at least 4 steps; a half circle gets 36. Only the
                // interior points are added, because both ends are vertices already.
                int steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
                for (int s = 1; s < steps; s++)
                {
                    double a = a0 + sweep * s / steps;
                    pts.Add(new[] { cx + ar * Math.Cos(a), cy + ar * Math.Sin(a) });
                }
            }
            return pts;
        }

        /// <summary>The cone stamp, by LightScale's one rule.</summary>
        public static string ConeStamp(double deg, double throwMm)
        {
            // Delegates to `LightScale`, so the stamp is formed the same way here as in lighting.
            return LandscapeSuite.Core.Lighting.LightScale.ConeStampMm(deg, throwMm);
        }

        /// <summary>The cone a beam code publishes: its first number, as degrees — 0 when the
        /// code is not a cone at all.</summary>
        public static double PublishedDeg(string beam)
        {
            // No beam code means no cone.
            if (string.IsNullOrEmpty(beam)) return 0;
            // The token IS the beam, digits and all — "36MR16" is 36°.
            var n = System.Text.RegularExpressions.Regex.Match(beam, @"[0-9]+(\.[0-9]+)?");
            double d;
            if (!n.Success || !double.TryParse(n.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return 0;
            // Values outside (0, 360] are not cones: "0" and "400" both give 0.
            return d > 0 && d <= 360 ? d : 0;
        }

        public static string ConeEnterWord(int fittings)
        {
            // With no fittings to redraw, the caption only says Enter saves. With fittings, it
            // names them as worded by `TypeWords.Pieces`.
            return fittings <= 0 ? "Enter Saves It" : "Enter · Redraws " + TypeWords.Pieces(fittings, "Fitting", "Fittings");
        }

        /// <summary>
        /// Holds one drawing's count of redrawn pieces and whether that drawing is open, as read by
        /// `MovesLine`.
        /// </summary>
        public sealed class Where
        {
            public int Count;
            public bool IsOpen;
            public string File = "";
        }

        /// <summary>
        /// Holds one stale size on one drawing. `Placed` counts its pieces, and `Code` marks a
        /// changed cone rather than a changed size.
        /// </summary>
        public sealed class Stale
        {
            public int Placed;
            public bool Code;
            public string ItemId = "";
            public string ItemName = "";
            public string SizeId = "";
            public string SizeWords = "";
            public string Path = "";
        }

        /// <summary>
        /// Holds one item's unstamped pieces on a drawing. `Handles` feeds the Show doors, up to
        /// 500 per door.
        /// </summary>
        public sealed class Unstamped
        {
            public int Count;
            public string ItemId = "";
            public string ItemName = "";
            public List<string> Handles = new List<string>();
        }

        /// <summary>
        /// Holds one followed piece. `Before` is the footprint kept in the text record; `Now` is
        /// the redrawn footprint, held in memory only.
        /// </summary>
        public sealed class Followed
        {
            public string Handle = "";
            public string ItemId = "";
            public string ItemName = "";
            public string SizeWords = "";
            public string Lib = "", Shelf = "";
            public List<double[]> Before = new List<double[]>();
            public List<double[]> Now = new List<double[]>();
        }

        /// <summary>
        /// Holds a neighbour measured against followed pieces, identified by handle and named in
        /// clash lines.
        /// </summary>
        public sealed class Other
        {
            public string Handle = "";
            public string Name = "";
            public string Lib = "", Shelf = "";
            public List<double[]> Outline = new List<double[]>();
        }

        /// <summary>
        /// Holds one new clash. `Gap` and `Keep` are in drawing units, and `ClashRow` multiplies
        /// them back into millimetres.
        /// </summary>
        public sealed class NowClash
        {
            public Followed Piece;
            public Other With;
            public double Gap;          // in drawing units
            public double Keep;         // the distance asked to keep clear, same units
            public bool FromList;       // the pair has its own distance
        }
    }
}
