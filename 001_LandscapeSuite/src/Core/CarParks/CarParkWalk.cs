using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>A walkway strip, in frame coordinates (front→back).</summary>
    public sealed class CarParkWalk
    {
        public double X0, X1, Y0, Y1;
        public double Width { get { return X1 - X0; } }
        public List<LayPt> Rect { get { return CarParkGeom.Rect(X0, Y0, X1, Y1); } }

        /// Builds a strip between two row points, across the rows (the footpath op).
        public static CarParkWalk Across(CarParkFrame f, LayPt a, LayPt b, double width)
        {
            LayPt fa = f.ToFrame(a), fb = f.ToFrame(b);
            double cx = (fa.X + fb.X) / 2;                   // one strip, equal either side
            double w = Math.Max(1, width);
            return new CarParkWalk
            {
                X0 = cx - w / 2, X1 = cx + w / 2,
                Y0 = Math.Min(fa.Y, fb.Y), Y1 = Math.Max(fa.Y, fb.Y),
            };
        }

        /// A walkway drawn as a 4-node polygon.
        public static CarParkWalk FromQuad(CarParkFrame f, IList<LayPt> worldQuad)
        {
            double a, c, b, d;
            CarParkGeom.Box(f.ToFrame(worldQuad), out a, out c, out b, out d);   // low x = X0
            return new CarParkWalk { X0 = a, X1 = b, Y0 = c, Y1 = d };
        }
    }

    /// <summary>
    /// Carves each walkway strip out of the rows, rebuilds the pieces left on
    /// either side and keeps their special bays.
    /// </summary>
    public static class CarParkWalkway
    {
        /// Returns a NEW layout with the strips cut out of the rows; the rings
        /// only vacate the strips. The aisles are kept.
        public static CarParkLayout Apply(CarParkLayout L0, IList<CarParkWalk> walks, CarParkSpec spec, CarParkProfile p, out int cut)
        {
            cut = 0;
            // Rows and edge rows are cloned because they are cut and relabelled below; the other
            // lists are shared with the original layout, so a change to Aisles, Extra and the rest
            // reaches both layouts until they are reassigned.
            CarParkLayout L = new CarParkLayout    // a copy - the caller keeps the original
            {
                Name = L0.Name, Family = L0.Family, Way = L0.Way, Why = L0.Why, Ok = L0.Ok,
                ThetaDeg = L0.ThetaDeg, Angle = L0.Angle, Loop = L0.Loop, Phase = L0.Phase,
                Frame = L0.Frame, Aisles = L0.Aisles, AisleSign = L0.AisleSign, Conns = L0.Conns,
                Throat = L0.Throat, RingOuter = L0.RingOuter, RingInner = L0.RingInner, Sin = L0.Sin,
                AccNeed = L0.AccNeed, IslandKind = L0.IslandKind, Strips = L0.Strips, StripW = L0.StripW,
                StripNote = L0.StripNote, Bends = L0.Bends, Extra = L0.Extra, Turns = L0.Turns,
                SiteF = L0.SiteF, Mouths = L0.Mouths, Merged = L0.Merged, MergeWhy = L0.MergeWhy,
                MergeLines = L0.MergeLines, GaveWay = L0.GaveWay,
            };
            L.C.Filled = L0.C.Filled; L.C.TurnBays = L0.C.TurnBays; L.C.CrossAisles = L0.C.CrossAisles; L.C.DeadEnds = L0.C.DeadEnds;
            L.Skips.AddRange(L0.Skips);
            foreach (CarParkRow r in L0.Rows) L.Rows.Add(r.Clone());
            foreach (CarParkRow r in L0.EdgeRows) L.EdgeRows.Add(r.Clone());
            int every = spec != null && spec.IslandsEvery >= 0 ? spec.IslandsEvery : p.IslandEvery;

            // Keep the strip outlines first.
            foreach (CarParkWalk w in walks ?? new List<CarParkWalk>())
                if (w != null && w.X1 - w.X0 >= 1 && w.Y1 - w.Y0 >= 1) L.Keep.Add(w.Rect);
            foreach (CarParkWalk w in walks ?? new List<CarParkWalk>())
            {
                if (w == null || w.X1 - w.X0 < 1 || w.Y1 - w.Y0 < 1) continue;
                List<CarParkRow> placed = new List<CarParkRow>();
                foreach (CarParkRow r in L.Rows)
                {
                    double lo = Math.Min(r.Front, r.Back), hi = Math.Max(r.Front, r.Back);
                    // Curved rings are not split: a filled ring only vacates the
                    // walkway, its special bays moved back onto plain bays.
                    if (r.Curve)
                    {
                        if (r.Fill) Clear(r, w);
                        placed.Add(r); continue;
                    }
                    // A straight row is cut only where the strip overlaps it on both axes: the
                    // row's A..B run in x and its front/back band in y; touching edges do not
                    // count.
                    bool cuts = r.A < w.X1 && r.B > w.X0 && hi > w.Y0 && lo < w.Y1;
                    if (!cuts) { placed.Add(r); continue; }
                    cut++;
                    // Pieces with no slots, such as a stub shorter than 1 that never got built,
                    // are dropped rather than kept as empty rows.
                    foreach (CarParkRow piece in Split(r, w, every)) if (piece.Slots.Count > 0) placed.Add(piece);
                }
                // Each strip sees the rows left by the strips before it, so a piece made by one
                // strip can be cut again by the next.
                L.Rows = placed;
                foreach (CarParkRow r in L.EdgeRows) Clear(r, w);
            }

            // The walks list is rebuilt on every call here; an extra area overlapping any strip by
            // more than the 5.0 tolerance is dropped, the strip being taken to world coordinates
            // first because Extra holds world polygons.
            L.Extra = L.Extra.Where(q => !(walks ?? new List<CarParkWalk>()).Any(w => w != null
                                     && CarParkGeom.Overlap(q, L.Frame.ToWorld(w.Rect), 5.0))).ToList();
            CarParkFill.DropCovered(L);
            CarParkCount.Number(L, p);
            // Pieces runs before Count so that C.Charge includes a filled turnaround; swapping the
            // two calls changes the charging tally.
            CarParkCount.Pieces(new CarParkContext { Spec = spec ?? new CarParkSpec(), P = p }, L);   // pieces before the count so C.Charge counts a filled turnaround
            CarParkCount.Count(L);
            Mark(L, walks);
            L.AccPlaced = L.C.Acc;
            L.Shade = -1;
            return L;
        }

        /// Marks the walkway strips onto the layout as walkway pieces, replacing
        /// any marked before.
        public static void Mark(CarParkLayout L, IList<CarParkWalk> walks)
        {
            L.Pieces.RemoveAll(x => x.Role == "walkway");
            foreach (CarParkWalk w in walks ?? new List<CarParkWalk>())
                if (w != null && w.X1 - w.X0 >= 1 && w.Y1 - w.Y0 >= 1)
                    L.Pieces.Add(new CarParkPiece { Role = "walkway", Q = L.Frame.ToWorld(w.Rect) });
        }

        // The row cut at one strip.
        private static List<CarParkRow> Split(CarParkRow r, CarParkWalk w, int every)
        {
            CarParkRow src = r;
            List<double[]> gaps = new List<double[]> { new double[] { w.X0, w.X1 } };
            return SplitAt(src, gaps, every);
        }

        /// Cuts the row at every gap (a run of front-coordinates) and rebuilds
        /// each piece left over; the charging and family bays and the
        /// accessible run are carried over to the pieces.
        private static List<CarParkRow> SplitAt(CarParkRow r, List<double[]> gaps, int every)
        {
            CarParkSlot acc = null; int ev = 0, fam = 0;
            foreach (CarParkSlot s in r.Slots)
            {
                // Only the first accessible group is carried over; the charging and family bays
                // are counted so the same numbers can be put back on the rebuilt pieces.
                if (s.T == "accg" && acc == null) acc = s;
                else if (s.T == "ev") ev++;
                else if (s.T == "fam") fam++;
            }
            List<double[]> keep = new List<double[]> { new double[] { r.A, r.B } };
            foreach (double[] gp in gaps)
                keep = CarParkGeom.Subtract(keep, gp[0], gp[1]);
            List<CarParkRow> outPieces = new List<CarParkRow>();
            for (int i = 0; i < keep.Count; i++)
            {
                CarParkRow piece = r.Clone();
                // Two pieces take W and E; any other count numbers them from 1, e.g. three pieces
                // of row R3 become R3P1, R3P2 and R3P3.
                piece.Id = keep.Count == 2 ? r.Id + (i == 0 ? "W" : "E") : r.Id + "P" + (i + 1).ToString(CultureInfo.InvariantCulture);
                piece.Slots = new List<CarParkSlot>(); piece.Ends = new List<List<LayPt>>();
                // A piece no longer than 1 is left with no slots.
                if (keep[i][1] - keep[i][0] > 1) RowBuilder.Build(piece, keep[i][0], keep[i][1], every);
                outPieces.Add(piece);
            }
            // The charging and family bays move with the row, onto its plain bays.
            foreach (CarParkRow piece in outPieces)
                foreach (CarParkSlot s in piece.Slots)
                    if (s.T == "bay")
                    {
                        // Charging bays are restored first, then family bays, in piece and slot
                        // order; any that find no plain bay are lost.
                        if (ev > 0) { s.T = "ev"; ev--; }
                        else if (fam > 0) { s.T = "fam"; fam--; }
                    }
            // The accessible run is one unit: it is laid into the first piece
            // that can hold it, in place of as many plain bays; a piece that
            // cannot is put back as it was.
            if (acc != null && acc.Parts != null)
                foreach (CarParkRow piece in outPieces)
                {
                    if (piece.Slots.Count == 0) continue;       // nothing left to hold the run
                    int nAcc = 0;
                    foreach (CarParkSlot s in acc.Parts) if (s.T == "acc") nAcc++;
                    List<RowItem> seq = new List<RowItem>();
                    foreach (CarParkSlot s in piece.Slots) seq.Add(new RowItem(s.T, s.Width, null));
                    // Plain bays are removed from the end, one for each "acc" part of the run,
                    // e.g. a run holding 2 acc parts takes the last 2 plain bays.
                    for (int i = 0, k = seq.Count - 1; k >= 0 && i < nAcc; k--)
                        if (seq[k].T == "bay") { seq.RemoveAt(k); i++; }     // the bays short for the run
                    List<RowItem> kids = new List<RowItem>();
                    double runW = 0; foreach (CarParkSlot s in acc.Parts) { double w = s.Width; kids.Add(new RowItem(s.T, w, null)); runW += w; }
                    seq.Add(new RowItem("accg", runW, kids));
                    CarParkRow backup = piece.Clone();
                    bool kept = false;
                    // If the relay fails, or its result holds no accessible group, the piece is
                    // restored from the backup and the next piece is tried; if no piece holds the
                    // run, the run is dropped.
                    if (RowBuilder.Relay(piece, seq) >= 0)
                        foreach (CarParkSlot s in piece.Slots) if (s.T == "accg") kept = true;
                    if (kept) break;
                    piece.Slots = backup.Slots; piece.Ends = backup.Ends;
                }
            return outPieces;
        }

        /// <summary>
        /// Like Apply, but cuts along walk paths: each row is cut only where a
        /// path's pieces cross its band. Returns a NEW layout.
        /// </summary>
        public static CarParkLayout ApplyPaths(CarParkLayout L0, IList<CarParkWalkPath> paths, CarParkSpec spec, CarParkProfile p, out int cut)
        {
            cut = 0;
            CarParkLayout L = new CarParkLayout
            {
                Name = L0.Name, Family = L0.Family, Way = L0.Way, Why = L0.Why, Ok = L0.Ok,
                ThetaDeg = L0.ThetaDeg, Angle = L0.Angle, Loop = L0.Loop, Phase = L0.Phase,
                Frame = L0.Frame, Aisles = L0.Aisles, AisleSign = L0.AisleSign, Conns = L0.Conns,
                Throat = L0.Throat, RingOuter = L0.RingOuter, RingInner = L0.RingInner, Sin = L0.Sin,
                AccNeed = L0.AccNeed, IslandKind = L0.IslandKind, Strips = L0.Strips, StripW = L0.StripW,
                StripNote = L0.StripNote, Bends = L0.Bends, Extra = L0.Extra, Turns = L0.Turns,
                SiteF = L0.SiteF, Mouths = L0.Mouths, Merged = L0.Merged, MergeWhy = L0.MergeWhy,
                MergeLines = L0.MergeLines, GaveWay = L0.GaveWay,
            };
            L.C.Filled = L0.C.Filled; L.C.TurnBays = L0.C.TurnBays; L.C.CrossAisles = L0.C.CrossAisles; L.C.DeadEnds = L0.C.DeadEnds;
            L.Skips.AddRange(L0.Skips);
            foreach (CarParkRow r in L0.Rows) L.Rows.Add(r.Clone());
            foreach (CarParkRow r in L0.EdgeRows) L.EdgeRows.Add(r.Clone());
            int every = spec != null && spec.IslandsEvery >= 0 ? spec.IslandsEvery : p.IslandEvery;

            foreach (CarParkWalkPath pth in paths ?? new List<CarParkWalkPath>())
            {
                if (pth == null || !pth.Ok) continue;
                List<List<LayPt>> strips = new List<List<LayPt>>();       // frame coords
                foreach (List<LayPt> piece in pth.Pieces()) strips.Add(L.Frame.ToFrame(piece));

                List<CarParkRow> placed = new List<CarParkRow>();
                foreach (CarParkRow r in L.Rows)
                {
                    // curved rings are not split, as in Apply's cut: a filled
                    // ring only vacates the strips
                    if (r.Curve)
                    {
                        if (r.Fill) ClearAll(r, strips);
                        placed.Add(r); continue;
                    }
                    double lo = Math.Min(r.Front, r.Back), hi = Math.Max(r.Front, r.Back);
                    List<double[]> gaps = new List<double[]>();
                    foreach (List<LayPt> st in strips)
                    {
                        double a, b;
                        // the band is narrowed by 1 on either face
                        if (!CarParkGeom.XRangeInSlab(st, lo + 1, hi - 1, out a, out b) || b <= r.A || a >= r.B) continue;
                        gaps.Add(new[] { a, b });
                    }
                    if (gaps.Count == 0) { placed.Add(r); continue; }
                    cut++;
                    // Every crossing of one path goes into one SplitAt call, so a row crossed
                    // twice by a path is cut into three pieces at once.
                    foreach (CarParkRow piece in SplitAt(r, gaps, every)) if (piece.Slots.Count > 0) placed.Add(piece);
                }
                L.Rows = placed;
                foreach (CarParkRow r in L.EdgeRows) ClearAll(r, strips);
            }

            // every path piece (world coords), kept in frame coords
            List<List<LayPt>> allStrips = new List<List<LayPt>>();
            foreach (CarParkWalkPath w in paths ?? new List<CarParkWalkPath>())
                if (w != null && w.Ok) allStrips.AddRange(w.Pieces());
            // Pieces() returns world coordinates: they are kept in frame coordinates, but the
            // Extra filter below compares them in world coordinates, just as Extra is stored.
            foreach (List<LayPt> x in allStrips) L.Keep.Add(L.Frame.ToFrame(x));

            L.Extra = L.Extra.Where(q => !allStrips.Any(s => CarParkGeom.Overlap(q, s, 5.0))).ToList();
            CarParkFill.DropCovered(L);
            CarParkCount.Number(L, p);
            CarParkCount.Pieces(new CarParkContext { Spec = spec ?? new CarParkSpec(), P = p }, L);   // pieces before the count so C.Charge counts a filled turnaround
            CarParkCount.Count(L);
            MarkPaths(L, paths);
            L.AccPlaced = L.C.Acc;
            L.Shade = -1;
            return L;
        }

        /// Marks the walk paths' outlines onto the layout as walkway pieces,
        /// replacing any marked before.
        public static void MarkPaths(CarParkLayout L, IList<CarParkWalkPath> paths)
        {
            L.Pieces.RemoveAll(x => x.Role == "walkway");
            foreach (CarParkWalkPath w in paths ?? new List<CarParkWalkPath>())
                if (w != null && w.Ok)
                    foreach (List<LayPt> o in w.Outline())
                        L.Pieces.Add(new CarParkPiece { Role = "walkway", Q = o });
        }

        // Drops every slot under a piece; a charging or family bay dropped is
        // moved onto the nearest plain bay left in the row.
        private static void ClearAll(CarParkRow r, List<List<LayPt>> pieces)
        {
            List<string> put = new List<string>(); List<CarParkSlot> keep = new List<CarParkSlot>();
            LayPt at = default(LayPt);
            foreach (CarParkSlot s in r.Slots)
            {
                bool hit = false;
                if (s.Q != null) foreach (List<LayPt> o in pieces) if (CarParkGeom.QuadsOverlap(s.Q, o, 1.0)) { hit = true; break; }
                // Only the centroid of the last dropped special bay is kept, so every displaced
                // bay is moved towards that one point.
                if (hit) { if (s.T == "ev" || s.T == "fam") { put.Add(s.T); at = CarParkGeom.Centroid(s.Q); } }
                else keep.Add(s);
            }
            r.Slots = keep;
            foreach (string t in put)
            {
                CarParkSlot best = null; double bd = double.MaxValue;
                foreach (CarParkSlot s in r.Slots)
                {
                    if (s.T != "bay") continue;
                    double d = CarParkGeom.Dist(CarParkGeom.Centroid(s.Q), at);
                    if (d < bd) { bd = d; best = s; }
                }
                // When there are no plain bays left, the special bay is lost.
                if (best != null) best.T = t;
            }
        }

        // Drops every slot under the strip; a charging or family bay dropped is
        // moved onto the plain bay nearest the strip's centre.
        private static void Clear(CarParkRow r, CarParkWalk w)
        {
            List<LayPt> clip = w.Rect;
            List<string> put = new List<string>(); List<CarParkSlot> keep = new List<CarParkSlot>();
            foreach (CarParkSlot s in r.Slots)
            {
                if (s.Q != null && CarParkGeom.QuadsOverlap(s.Q, clip, 1.0))
                { if (s.T == "ev" || s.T == "fam") put.Add(s.T); }
                else keep.Add(s);
            }
            r.Slots = keep;
            // The strip's centre is in frame coordinates, so the slot outlines are taken to be in
            // frame coordinates too.
            LayPt at = new LayPt((w.X0 + w.X1) / 2, (w.Y0 + w.Y1) / 2);
            foreach (string t in put)
            {
                CarParkSlot best = null; double bd = double.MaxValue;
                foreach (CarParkSlot s in r.Slots)
                {
                    if (s.T != "bay") continue;
                    double d = CarParkGeom.Dist(CarParkGeom.Centroid(s.Q), at);
                    if (d < bd) { bd = d; best = s; }
                }
                if (best != null) best.T = t;
            }
        }
    }

    /// <summary>
    /// Carries the leftover ground between the rows into the layout as extra
    /// parking areas (or as connectors where an aisle opens off the slab).
    /// </summary>
    public static class CarParkLeftovers
    {
        // The shortest span worth keeping as a leftover area.
        public const double Least = 50.0;

        /// Writes the layout's leftover areas into it: the site is cut into slabs
        /// at every row face, aisle, strip and turnaround fill, and each slab's
        /// free spans become extra parking areas.
        internal static void Sweep(CarParkLayout L, CarParkRegion R, double s, List<List<LayPt>> obstacles, bool mouths = false)
        {
            if (L == null || R == null) return;

            // The slabs between the rows: frame Y cut at the site's edges, every
            // row face, and every aisle's and strip's extent.
            List<double> ys = new List<double> { R.Y0 + s, R.Y1 - s };
            // Curved rings have no straight faces, so they add no slab cuts.
            foreach (CarParkRow r in L.Rows) { if (r.Curve) continue; ys.Add(r.Front); ys.Add(r.Back); }
            foreach (List<LayPt> st in L.Aisles) { double x0, x1, l, h; CarParkGeom.Box(st, out x0, out l, out x1, out h); ys.Add(l); ys.Add(h); }
            foreach (List<LayPt> st in L.Strips) { double x0, x1, l, h; CarParkGeom.Box(st, out x0, out l, out x1, out h); ys.Add(l); ys.Add(h); }
            // a turnaround's fill also cuts the slabs
            foreach (AisleBend b in L.Bends)
            {
                List<LayPt> fill = b.Fill;
                if (fill == null || fill.Count < 3) continue;
                double x0, x1, l, h; CarParkGeom.Box(fill, out x0, out l, out x1, out h);
                ys.Add(l); ys.Add(h);
            }
            ys.Sort();
            List<double> uniq = new List<double>();
            foreach (double y in ys)
                if (y >= R.Y0 + s - 1e-6 && y <= R.Y1 - s + 1e-6 && (uniq.Count == 0 || y - uniq[uniq.Count - 1] > 1)) uniq.Add(y);

            // The site outline, offset inwards by s - only for a site without
            // holes; otherwise the band spans are used.
            List<LayPt> clip = null;
            // The inset outline is only used for a site with no holes; it is discarded if the
            // offset fails or crosses itself, and then the band spans are used instead.
            if (R.Holes.Count == 0)
            {
                if (s > 0)
                {
                    double[] offs = new double[R.Outer.Count];
                    for (int i = 0; i < offs.Length; i++) offs[i] = s;
                    clip = LandscapeSuite.Core.Borders.BorderGeom.Offset(R.Outer, offs, false);
                }
                else clip = R.Outer;
                if (clip == null || clip.Count < 3 || CarParkGeom.SelfIntersects(clip)) clip = null;
            }

            for (int bi = 0; bi + 1 < uniq.Count; bi++)
            {
                double y0 = uniq[bi], y1 = uniq[bi + 1];
                // The x limits of ±1e12 make the clip a pure y-band.
                List<LayPt> slab = clip == null ? null : Clip(clip, -1e12, y0, 1e12, y1);
                if (clip != null && slab == null) continue;          // the site does not reach this slab

                // an aisle spanning the whole slab makes it a connector
                bool mouth = false;
                if (mouths)
                    foreach (List<LayPt> st in L.Aisles)
                    {
                        double a0, x0, l0, x1; CarParkGeom.Box(st, out a0, out x0, out l0, out x1);
                        // The Box outputs are read in the order x0, y0, x1, y1, so x0 and x1 here
                        // hold the aisle's y extent; the slab is a connector when the aisle runs
                        // within 1 of both of its faces.
                        if (x0 <= y0 + 1 && x1 >= y1 - 1) { mouth = true; break; }
                    }

                foreach (double[] iv in Spans(L, R, s, obstacles, y0, y1, slab))
                {
                    List<LayPt> part = slab == null ? CarParkGeom.Rect(iv[0], y0, iv[1], y1) : Clip(slab, iv[0], y0, iv[1], y1);
                    // Parts under 2500 in area are skipped, e.g. a 50 by 50 square is just kept.
                    if (part == null || part.Count < 3 || CarParkGeom.Area(part) < 2500) continue; // too small for a bay
                    // Connectors stay in frame coordinates, while extra areas are stored in world
                    // coordinates.
                    if (mouth) L.Conns.Add(part);
                    else L.Extra.Add(L.Frame.ToWorld(part));
                }
            }
        }

        /// The part of a (convex) polygon inside an axis-aligned rectangle;
        /// null when only a point or a sliver is left.
        public static List<LayPt> Clip(IList<LayPt> poly, double x0, double y0, double x1, double y1)
        {
            List<LayPt> cur = new List<LayPt>(poly);
            // This is Sutherland–Hodgman clipping against left, right, bottom and top in turn; it
            // is exact only for a convex input.
            for (int edge = 0; edge < 4 && cur.Count > 0; edge++)
            {
                List<LayPt> tmp = cur; cur = new List<LayPt>();
                for (int i = 0; i < tmp.Count; i++)
                {
                    LayPt cp = tmp[i], pp = tmp[(i - 1 + tmp.Count) % tmp.Count];
                    bool cIn = Inside(cp, edge, x0, y0, x1, y1), pIn = Inside(pp, edge, x0, y0, x1, y1);
                    if (cIn) { if (!pIn) cur.Add(Cross(pp, cp, edge, x0, y0, x1, y1)); cur.Add(cp); }
                    else if (pIn) cur.Add(Cross(pp, cp, edge, x0, y0, x1, y1));
                }
            }
            if (cur.Count < 3) return null;
            cur = CarParkGeom.Clean(cur, 0.5);
            // Points closer than 0.5 are merged, and a result with area of 1 or less is treated as
            // a sliver.
            if (cur.Count < 3 || CarParkGeom.Area(cur) <= 1) return null;
            return cur;                  // a point or a sliver is not a parking area
        }

        /// The leftover spans of one slab: its full width (or the band spans)
        /// minus every row, aisle strip and obstacle that reaches across it;
        /// spans shorter than Least are dropped.
        public static List<double[]> Spans(CarParkLayout L, CarParkRegion R, double s, List<List<LayPt>> obstacles, double y0, double y1, List<LayPt> slab = null)
        {
            List<double[]> spans;
            if (slab != null)
            {
                double sx0, sy0, sx1, sy1;
                CarParkGeom.Box(slab, out sx0, out sy0, out sx1, out sy1);
                spans = new List<double[]> { new double[] { sx0, sx1 } };
            }
            else spans = CarParkGeom.BandSpans(R, y0, y1, s);
            if (spans.Count == 0) return spans;
            double top = y0 + 1, bot = y1 - 1;
            foreach (CarParkRow r in L.Rows)
            {
                if (r.Curve) continue;
                double a = Math.Min(r.Front, r.Back), b = Math.Max(r.Front, r.Back);
                // Only a row covering the whole slab, to within 1 of each face, takes its A..B run
                // out of the spans, widened by 0.5 on each side.
                if (a > top || b < bot) continue;                       // the rows in view, thin tolerance
                {
                    double x0 = r.A, x1 = r.B;           // the row's ends
                    spans = CarParkGeom.Subtract(spans, x0 - 0.5, x1 + 0.5);
                }
            }
            foreach (List<List<LayPt>> strips in new[] { L.Aisles, L.Strips })
                foreach (List<LayPt> st in strips)
                {
                    double x0, x1, a, b; CarParkGeom.Box(st, out x0, out a, out x1, out b);
                    if (a > top || b < bot) continue;
                    spans = CarParkGeom.Subtract(spans, x0 - 0.5, x1 + 0.5);
                }
            if (obstacles != null)
                foreach (List<LayPt> o in obstacles)
                {
                    if (o == null || o.Count < 3) continue;
                    double x0, x1;
                    if (!CarParkGeom.XRangeInSlab(o, top, bot, out x0, out x1)) continue;
                    spans = CarParkGeom.Subtract(spans, x0 - 0.5, x1 + 0.5);
                }
            // A span shorter than Least, 50, is dropped, e.g. 0..49.9 goes and 0..50 stays.
            spans.RemoveAll(iv => iv[1] - iv[0] < Least);
            return spans;
        }

        private static bool Inside(LayPt p, int edge, double x0, double y0, double x1, double y1)
        {
            switch (edge) { case 0: return p.X >= x0; case 1: return p.X <= x1; case 2: return p.Y >= y0; default: return p.Y <= y1; }
        }

        private static LayPt Cross(LayPt a, LayPt b, int edge, double x0, double y0, double x1, double y1)
        {
            switch (edge)
            {
                // No division by zero can happen here: this is only reached when the two points
                // lie on opposite sides of the edge, so their x (or y) values differ.
                case 0: return a + (b - a) * ((x0 - a.X) / (b.X - a.X));
                case 1: return a + (b - a) * ((x1 - a.X) / (b.X - a.X));
                case 2: return a + (b - a) * ((y0 - a.Y) / (b.Y - a.Y));
                default: return a + (b - a) * ((y1 - a.Y) / (b.Y - a.Y));
            }
        }
    }

    /// <summary>One bay for the line drawing.</summary>
    public sealed class CarParkLineBay
    {
        public IList<LayPt> Q;
        public string Id = "";
        // per side: whether that side is drawn before any rule is read
        public bool[] Base = { false, true, true, true };     // front, right, back, left
    }

    /// <summary>The line drawing for one bay's sides.</summary>
    public sealed class CarParkLinePlan
    {
        // per side (0 front, 1 right, 2 back, 3 left): drawn, broken, and the
        // runs that are drawn
        public bool[] Drawn = new bool[4];
        public bool[] Break = new bool[4];
        /// <summary>
        /// Each entry stays null until a plan fills it.
        /// </summary>
        public List<double[]>[] Parts = new List<double[]>[4];
    }

    /// <summary>Counts taken from the line drawing.</summary>
    public sealed class CarParkLineCount
    {
        public int TwicePairs;
        public double TwiceMm;
        public int NearParallel;
        public int NearIsland;
        public int CornerOff;
        public List<double> NearMm = new List<double>();
        public List<double> CornerMm = new List<double>();

        /// <summary>
        /// The two near-miss kinds are counted together as sides that should meet.
        /// </summary>
        public int ShouldMeet { get { return NearParallel + CornerOff; } }
    }
}
