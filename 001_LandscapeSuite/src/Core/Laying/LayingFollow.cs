using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    // The Follow the Edges pattern as the Lay panel sees it: what a click
    // means, which notes are spoken, and the words the Field line shows.
    // Nothing here touches the CAD database.

    public static class LayingFollow
    {
        /// <summary>What one click means right now on the pattern's own
        /// geometry, said before it happens. Null when the pattern takes no
        /// click of its own.</summary>
        public static string ClickPattern(FollowChoice fc, FollowLay fl, LayPt mm, double tolMm)
        {
            // No choice or no pattern name means the pattern takes no click of its own, so the
            // caller falls through to its own handling.
            if (fc == null || string.IsNullOrEmpty(fc.Pattern)) return null;
            if (fc.Pattern == "curve")
            {
                FollowEdge on = null;
                // Starts at the tolerance, so only a segment within tolMm of the click can win,
                // and a later segment at the same distance replaces an earlier one.
                double best = tolMm;
                if (fl != null) foreach (FollowEdge e in fl.Edges)
                    for (int i = 0; e.Pts != null && i + 1 < e.Pts.Count; i++)
                    {
                        LayPt p = e.Pts[i];
                        LayPt d = e.Pts[i + 1] - p;
                        double len2 = d.Dot(d);
                        // f is the click's projection onto the segment, clamped to 0..1 so the
                        // nearest point stays on the segment; a segment shorter than 1e-6 is
                        // treated as its first point to avoid dividing by nearly zero.
                        double f = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (mm - p).Dot(d) / len2));
                        // For example, with p at (0,0), d at (10,0) and a click at (4,3), f is 0.4
                        // and g is 3.
                        double g = (p + d * f - mm).Length;
                        if (g <= best) { best = g; on = e; }
                    }
                if (on == null) return "click the edge the courses follow";
                // Records the chosen edge's key in the choice itself, so saying the words also
                // makes the choice.
                fc.Only = on.Key;
                return "every course follows this " + (on.Curved ? "curve" : "edge");
            }
            // Every pattern other than curve takes the click as its centre, even when it is
            // neither circular nor rows.
            fc.Centre = mm;
            return fc.Pattern == "circular" ? "the rings go round this point" : "the rows start here";
        }

        /// <summary>A click in the follow drawing. A click on a refused
        /// junction, or on a junction in a graph, cycles the pairing there;
        /// on a corner elsewhere it swaps which leg runs to the end; on an
        /// edge it turns following that edge on or off. Null when the click
        /// hits nothing.</summary>
        public static string Click(FollowChoice fc, FollowLay fl, LayPt mm, double tolMm)
        {
            // Without both the choice and the current lay there is nothing to hit-test or change.
            if (fc == null || fl == null)
                return null;
            bool graph = fl.Mode == FollowMode.Graph;

            // A spot the varied lay refused: a click there cycles the
            // pairing of that junction.
            if (!graph && fl.Refused != null)
            {
                FollowCorner refusal = null;
                double best = tolMm;
                foreach (FollowCorner r in fl.Refused)
                {
                    double d = (r.At - mm).Length;
                    // Only a refusal with more than one option can be cycled; the nearest such
                    // spot within tolerance wins.
                    if (d <= best && r.Options > 1) { best = d; refusal = r; }
                }
                if (refusal != null)
                    return "at that junction: " + fc.Cycle(refusal);
            }

            FollowCorner sharp = null;
            double bc = tolMm;
            foreach (FollowCorner c in fl.Corners)
            {
                double d = (c.At - mm).Length;
                if (d > bc) continue;
                // In a graph the nearest corner wins; elsewhere the first corner within tolerance
                // is kept, in the order of fl.Corners.
                if (graph || sharp == null) { bc = d; sharp = c; }
            }
            if (sharp != null)
            {
                // A graph junction with a single option falls through to the swap toggle below.
                if (graph && sharp.Options > 1)
                    return "at that junction: " + fc.Cycle(sharp);
                // Remove tells whether the key was present: present means this click turns the
                // swap off, absent means it turns it on.
                bool on = !fc.Swapped.Remove(sharp.Key);
                if (on) fc.Swapped.Add(sharp.Key);
                return on ? "at that corner the other leg runs to the end"
                    : "at that corner the first leg runs to the end again";
            }

            // In a graph an edge is held by the choices of the junctions at
            // its ends, so a click on it only says where to change them.
            FollowEdge e = null;
            double be = tolMm;
            foreach (FollowEdge g in fl.Edges)
                for (int i = 0; g.Pts != null && i + 1 < g.Pts.Count; i++)
                {
                    LayPt p = g.Pts[i];
                    LayPt d = g.Pts[i + 1] - p;
                    double len2 = d.Dot(d);
                    double f = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (mm - p).Dot(d) / len2));
                    double dd = (p + d * f - mm).Length;
                    if (dd <= be) { be = dd; e = g; }
                }
            if (e == null)
                return null;
            if (graph)
                return "every leg is laid along its own direction: click a junction to change how it is laid";
            // Read before the toggle, since Followed describes the lay as drawn, which this click
            // has not yet changed.
            bool was = e.Followed;
            // Toggled holds the edges whose state differs from the default; clicking twice returns
            // the edge to the default.
            if (!fc.Toggled.Remove(e.Key)) fc.Toggled.Add(e.Key);
            // Any single edge click ends the all-edges state, so Words falls back to counting
            // followed edges.
            fc.AllEdges = false;
            return was ? "that edge is not followed now" : "that edge is followed now";
        }

        /// <summary>The reason the lay was refused, or null when there is
        /// none: the pieces that lie on one another first, then, outside a
        /// graph, the edge not laid along.</summary>
        public static string Refusal(FollowLay fl)
        {
            if (fl == null || fl.Notes == null) return null;
            // Overlapping pieces outrank the unfollowed-edge note and are reported in graph mode
            // too.
            string apart = fl.Notes.FirstOrDefault(n => n != null && n.StartsWith("pieces lie on pieces", StringComparison.Ordinal));
            if (apart != null) return "Follow the Edges: " + apart;
            if (fl.Mode == FollowMode.Graph) return null;
            string onEdge = fl.Notes.FirstOrDefault(n => n != null && n.StartsWith("not laid along every edge", StringComparison.Ordinal));
            if (onEdge != null) return "Follow the Edges: " + onEdge;
            return null;
        }

        /// <summary>The notes of the course pass, each for dialogue. Empty
        /// unless a graph was laid with courses.</summary>
        public static List<string> CourseWords(FollowLay fl)
        {
            List<string> words = new List<string>();
            // Course notes are picked out by their shape, "Leg " followed somewhere by " + ", and
            // any other note is left out.
            if (fl == null || fl.Mode != FollowMode.Graph || fl.Graph == null || fl.Graph.Courses.Count == 0 || fl.Notes == null)
                return words;
            foreach (string n in fl.Notes)
                if (n != null && n.StartsWith("Leg ", StringComparison.Ordinal) && n.Contains(" + "))
                    words.Add(n);
            return words;
        }

        /// <summary>The line the Lay panel prints for the first near fit,
        /// or null when there is none.</summary>
        public static string NearFitWords(FollowLay fl)
        {
            if (fl == null || fl.Mode != FollowMode.Graph || fl.Graph == null || fl.Graph.NearFits.Count == 0)
                return null;
            BandNearFit nf = fl.Graph.NearFits[0];
            // Only the first near fit is shown; the Make the Band offer appears only when the fit
            // says it can be made.
            return nf.Text
                + (nf.CanMake ? " · Make the Band " + BandCourses.N1(nf.Suggest) : "")
                + " · Keep It";
        }

        /// <summary>The words that say where the surface was split, or null
        /// when it was not.</summary>
        public static string SplitWords(FollowLay fl)
        {
            if (fl == null || fl.Parts == null || fl.Parts.Count == 0 || fl.Notes == null)
                return null;
            // Parts being present is not enough: without the split note nothing is said.
            string change = fl.Notes.FirstOrDefault(n => n != null && n.StartsWith("split at its sharp", StringComparison.Ordinal));
            return change == null ? null : "Follow the Edges: " + change;
        }

        /// <summary>
        /// One diagnostic line: choice, input loops and extent, curves, unit and fixed count, then
        /// the result of the lay and its first note.
        /// </summary>
        public static string Trace(FollowChoice fc, FollowInput inp, FollowLay fl)
        {
            var inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.Append("choice ").Append(fc != null ? fc.Text() : "(none)");
            if (inp != null)
            {
                // Null loops are dropped before counting, so a missing loop does not show up as a
                // zero-point loop.
                List<IList<LayPt>> present = (inp.Loops ?? new List<IList<LayPt>>()).Where(l => l != null).ToList();
                sb.Append(" · ").Append(present.Count.ToString(inv)).Append(present.Count == 1 ? " loop " : " loops ")
                  .Append(string.Join("/", present.Select(l => l.Count.ToString(inv))))
                  .Append(" points");
                List<LayPt> pts = present.SelectMany(l => l).ToList();
                if (pts.Count > 0)
                    sb.Append(" in ").Append(((pts.Max(q => q.X) - pts.Min(q => q.X)) / 1000).ToString("0.00", inv))
                      .Append(" × ").Append(((pts.Max(q => q.Y) - pts.Min(q => q.Y)) / 1000).ToString("0.00", inv)).Append(" m");
                sb.Append(" · curves ").Append(inp.Arcs == null ? "none" : string.Join("/", inp.Arcs.Select(a => a == null ? "0" : a.Count.ToString(inv))));
                FollowUnit u = inp.Unit;
                if (u != null) sb.Append(" · unit ").Append(u.L.ToString("0.#", inv)).Append(" × ").Append(u.W.ToString("0.#", inv))
                    .Append(" joint ").Append(u.Gap.ToString("0.#", inv)).Append(' ').Append(u.Bond);
                if (inp.Swapped != null && inp.Swapped.Count > 0)
                    sb.Append(" · fixed ").Append(inp.Swapped.Count.ToString(inv));
            }
            if (fl == null) return sb.Append(" → nothing").ToString();
            sb.Append(" → ").Append(fl.Mode).Append(" · ").Append(fl.Pieces.Count.ToString(inv))
              .Append(" pieces · ").Append(fl.Edges.Count.ToString(inv)).Append(" edges · width ").Append(fl.Width.ToString("0.#", inv));
            if (fl.Parts != null && fl.Parts.Count > 0)
                sb.Append(" · split, ").Append(fl.Parts.Count.ToString(inv)).Append(" parts left");
            // A refusal reason wins over the first plain note.
            string note = Refusal(fl) ?? (fl.Notes != null ? fl.Notes.FirstOrDefault() : null);
            if (note != null) sb.Append(" · ").Append(note);
            return sb.ToString();
        }

        /// <summary>What the Field line prints for the current pattern.</summary>
        public static string Words(FollowChoice fc, FollowLay fl)
        {
            if (fl == null) return "Follow the Edges";
            if (fl.Mode == FollowMode.Graph)
            {
                var inv = CultureInfo.InvariantCulture;
                // In a graph the count of clicks comes from the engine's reading of Swapped, not
                // from the raw set size.
                int clicked = FollowEngine.GraphFixed(fc != null ? fc.Swapped : null).Count;
                return "every leg along its own direction · "
                     + fl.Corners.Count.ToString(inv) + (fl.Corners.Count == 1 ? " junction" : " junctions")
                     + (clicked > 0 ? " · " + clicked.ToString(inv) + " clicked" : "");
            }
            int n = fl.Edges.Count;
            int on = fl.Edges.Count(e => e.Followed);
            // Toggles and swaps are added together into one "clicked" figure.
            int swapped = fc == null ? 0 : (fc.Toggled.Count + fc.Swapped.Count);
            var inv2 = CultureInfo.InvariantCulture;
            return (fc != null && fc.AllEdges ? "all " + n.ToString(inv2) + " edges followed" : on.ToString(inv2) + " of " + n.ToString(inv2) + " edges followed")
                + (swapped > 0 ? " · " + swapped.ToString(inv2) + " clicked" : "");
        }
    }
}
