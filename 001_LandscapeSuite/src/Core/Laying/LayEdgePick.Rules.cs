using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    // The lay canvas's section pick, but for an edge band. LayCanvas.PickIn is the shared section
    // pick for Pick lines, a Block work surface and a Top block's bond-line edits; reused only if a pick there
    // becomes mode-agnostic, because the edge band's own repeat rules (the corner swap, the band collection,
    // the Piece/Mitre rule) are edge-specific and stay here as pure methods. Nothing WPF is allowed in here —
    // the canvas builds EdgeHit rows, this decides what they mean.
    public static class LayEdgePick
    {
        // The tolerance, in screen pixels.
        public const double TolPx = 8.0;

        // The reason words, matched by the /diag assert.
        public const string NotHeldWords = "the band does not hold this edge";

        // The corner-override key: a corner of a loop is the meeting of its two edges, so it is keyed by those
        // two edge keys in order, e{L}:{i-1}>e{L}:{i}.
        public static string EdgeKey(int loop, int index)
            => "e" + loop.ToString(CultureInfo.InvariantCulture) + ":" + index.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The double modulo keeps vertex 0 on the loop: with count 5, (0-1)%5 is -1 in C#, and
        /// (-1+5)%5 gives 4, so the key is e{L}:4&gt;e{L}:0.
        /// </summary>
        public static string CornerKey(int loop, int vertex, int count)
            => EdgeKey(loop, ((vertex - 1) % count + count) % count) + ">" + EdgeKey(loop, vertex);

        // What is nearest the click on the job plane, if anything within the tolerance — a loop vertex first
        // (a corner beats the edges that meet there), then an edge, then the section it lies in. UnitsPerPx is
        // the canvas's (LayCanvas.Px()).
        public static EdgeHit Pick(LayPt click, IList<IList<LayPt>> loops, double unitsPerPx, double tolPx = TolPx)
        {
            // "none" doubles as the running best hit, so it is only returned unchanged when
            // nothing lies within the tolerance.
            var none = new EdgeHit { Kind = EdgeHitKind.None };
            if (loops == null) return none;
            // Negative inputs clamp to zero, so a zero tolerance still matches a click exactly on
            // a vertex or edge. For example, 8 px at 0.5 units per px gives 4 units.
            double tol = Math.Max(0, tolPx) * Math.Max(0, unitsPerPx);

            // The best distance carries over from the corner pass into the edge pass, but the edge
            // pass only runs when no corner was found, so the corner always wins.
            double best = double.MaxValue;
            for (int L = 0; L < loops.Count; L++)
            {
                var loop = loops[L];
                if (loop == null) continue;
                for (int i = 0; i < loop.Count; i++)
                {
                    double d = (loop[i] - click).Length;
                    if (d <= tol && d < best)
                    {
                        best = d;
                        none = new EdgeHit { Kind = EdgeHitKind.Corner, Loop = L, Index = i, At = loop[i], Distance = d };
                    }
                }
            }
            // A corner within tolerance beats any closer edge, because the edge pass is skipped
            // entirely once a corner is found.
            if (none.Kind == EdgeHitKind.Corner) return none;

            for (int L = 0; L < loops.Count; L++)
            {
                var loop = loops[L];
                // A loop needs at least two points to have an edge. The wrap-around (i+1)%n also
                // makes the closing edge from the last point back to the first.
                if (loop == null || loop.Count < 2) continue;
                int n = loop.Count;
                for (int i = 0; i < n; i++)
                {
                    LayPt a = loop[i], d = loop[(i + 1) % n];
                    LayPt e = d - a;
                    double len2 = e.Dot(e);
                    // Zero-length edges from repeated points are skipped, which also avoids
                    // dividing by len2.
                    if (len2 < 1e-18) continue;
                    // The projection is clamped to [0,1], so a click beyond an end measures to
                    // that endpoint rather than to the infinite line.
                    double t = Math.Max(0, Math.Min(1, (click - a).Dot(e) / len2));
                    LayPt at = a + e * t;
                    double dist = (at - click).Length;
                    if (dist <= tol && dist < best)
                    {
                        best = dist;
                        none = new EdgeHit { Kind = EdgeHitKind.Edge, Loop = L, Index = i, T = t, At = at, Distance = dist };
                    }
                }
            }
            if (none.Kind == EdgeHitKind.Edge) return none;

            int inside = 0;
            foreach (IList<LayPt> loop in loops) if (loop != null && loop.Count >= 3 && LayMath.Inside(loop, click)) inside++;
            // Even-odd count over all loops: inside one outer loop and one hole gives 2, so the
            // click is not counted as inside.
            return (inside & 1) == 1 ? new EdgeHit { Kind = EdgeHitKind.Inside, At = click } : none;
        }

        // The same pick for a click given in UCS coordinates: the click is mapped through the UCS to where the
        // sections are.
        public static EdgeHit Pick(LayPt clickInUcs, LayPlace ucs, IList<IList<LayPt>> loops, double unitsPerPx, double tolPx = TolPx)
            => Pick(ucs.ToWorld(clickInUcs), loops, unitsPerPx, tolPx);

        // The corner repeat rule, factored so the canvas's one-corner drag, the band-dimension dialog and the
        // assert all call one method: true when the leg before "vertex" runs to the end — the longer of
        // the vertex's two legs (the one before on a tie), the other one when the corner is swapped.
        public static bool LegBeforeRuns(IList<LayPt> loop, int vertex, bool swapped)
        {
            int n = loop.Count;
            int prev = ((vertex - 1) + n) % n;
            // A tie goes to the incoming leg because the comparison is >=. Swapping flips the
            // result through XOR.
            bool incomingFirst = (loop[vertex] - loop[prev]).Length >= (loop[(vertex + 1) % n] - loop[vertex]).Length;
            return incomingFirst ^ swapped;
        }

        // A click on a corner toggles the chosen set's membership. The caller re-runs the lay. Returns whether
        // the corner is now swapped — the dialog's button label follows.
        public static bool ToggleCorner(System.Collections.Generic.ISet<string> swapped, string key)
        {
            if (swapped.Contains(key)) { swapped.Remove(key); return false; }
            swapped.Add(key);
            return true;
        }

        // The button label words for the corner's next state.
        public static string CornerWords(bool swappedNow) => swappedNow
            ? "at that corner the other leg runs to the end now — the rest are as they were"
            : "at that corner the longer leg runs to the end again";

        // What a corner may become: a sharp turn is a mitre whatever was chosen, a near U turning outward is a
        // piece, anything else keeps the choice. The re-lay is the caller's.
        public static BorderCorner CornerAt(IList<LayPt> loop, int vertex, BorderCorner chosen)
        {
            int n = loop.Count;
            int prev = ((vertex - 1) + n) % n;
            LayPt before = Unit(loop[vertex] - loop[prev]);
            LayPt after = Unit(loop[(vertex + 1) % n] - loop[vertex]);
            // The dot product is clamped to [-1,1] so rounding cannot push Acos out of its domain.
            // Turn is the change of heading in degrees: 0 means straight on, and 180 means
            // doubling back.
            double turn = Math.Acos(Math.Max(-1, Math.Min(1, before.Dot(after)))) * 180 / Math.PI;
            // The sign of the cross product is read against the loop's winding, so "outward" means
            // the same on clockwise and anticlockwise loops.
            bool outward = LayMath.Area(loop) >= 0 ? before.Cross(after) > 0 : before.Cross(after) < 0;
            // This check comes before the Piece test, so a sharp turn can never become a Piece.
            if (turn < 60) return BorderCorner.Mitre; // a sharp one is a mitre whatever it chose
            if (outward && turn > 150) return BorderCorner.Piece; // a near U on the ring, the square-off
            return chosen;
        }

        static LayPt Unit(LayPt v)
        {
            double l = v.Length;
            // A degenerate leg becomes the zero vector. Its dot product is then 0, which reads as
            // a 90° turn and keeps the chosen corner.
            return l < 1e-12 ? new LayPt(0, 0) : new LayPt(v.X / l, v.Y / l);
        }

        // ----- the edge band collection -------------------------------------
        // The record keeps only exceptions: when onByChips every edge has a band and Off lists the edges
        // without one; otherwise On lists the edges with one. A click toggles the edge's membership in that
        // set. Returns whether the edge has a band after the click.
        public static bool ToggleBand(LayBandValues band, string edgeKey, bool onByChips)
        {
            // The set used depends on onByChips. Keys stored in the other set are ignored, so
            // flipping the mode changes which edges have bands.
            if (onByChips)
            {
                if (band.Off.Contains(edgeKey)) { band.Off.Remove(edgeKey); return true; }
                band.Off.Add(edgeKey); return false;
            }
            if (band.On.Contains(edgeKey)) { band.On.Remove(edgeKey); return false; }
            band.On.Add(edgeKey); return true;
        }

        // Whether the band is at an edge under a record (shared so the click and the paint agree).
        public static bool HasBand(LayBandValues band, string edgeKey, bool onByChips)
            => onByChips ? !band.Off.Contains(edgeKey) : band.On.Contains(edgeKey);

        // The cursor words by pick who: a band toggles, a kerb refuses in words.
        public static string CursorWords(EdgePickFor who, bool hasNow)
            => who == EdgePickFor.Band
                ? (hasNow ? "band on this edge · click: off" : "no band here · click: on")
                : "a kerb along this edge · outside, its back on it";

        // The two pick whos read Inside/Holds, written in one place so an assert pins the inward pair.
        public static bool Inside(EdgePickFor who) => who == EdgePickFor.Band;

        // The hold gate, written once: a line on an edge is a kerb along (M) or an edging past it (N). A band on
        // an edge is not a hold at all.
        public static bool Holds(EdgeHold h) => h == EdgeHold.Kerb || h == EdgeHold.Edging;

        // The single test, OVER the whole list — any linework along the edge restrains whole-kind legs.
        // The caller passes the edge's hold across its line list.
        public static bool Restrained(System.Collections.Generic.IEnumerable<EdgeHold> along)
        {
            if (along == null) return false;
            // Any single kerb or edging along the edge is enough to restrain it. An empty or null
            // list does not restrain.
            foreach (EdgeHold h in along) if (Holds(h)) return true;
            return false;
        }
    }
}
