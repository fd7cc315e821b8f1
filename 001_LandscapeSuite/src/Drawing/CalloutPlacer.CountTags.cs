using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using AcGe = Autodesk.AutoCAD.Geometry;

// Count callouts: multileaders that carry the count of a group of plants, the
// spines that record those groups, and the audit that checks every count
// against what is still in the drawing.
namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // A LS_COUNTGRP tag, judged against its own spine. The grid is passed in,
        // never re-walked.
        private static TagFault CheckGroup(Database db, Transaction tr, ObjectId spineId, InstGrid grid)
        {
            // Nothing in this check opens objects for write. Every fault it returns only describes
            // what a later repair would do.
            GroupRead g = ReadGroupState(db, tr, spineId, true);
            if (!g.Ok) return null;                 // a tag carrying the name but not the shape
            if (g.TagId.IsNull) return null;

            MLeader tag = null;
            // The tag is opened including erased objects so the erased case can be told apart and
            // skipped, instead of the open throwing.
            try { tag = tr.GetObject(g.TagId, OpenMode.ForRead, true) as MLeader; } catch { }
            if (tag == null || tag.IsErased) return null;

            TagFault f = new TagFault
            {
                TagId = g.TagId, SpineId = spineId, IsCount = true,
                Item = g.Pname ?? g.Pid ?? "", N = 1,
            };
            string sBH; bool hasBP; Point3d ptBP;
            TagFacts(tr, g.TagId, out sBH, out hasBP, out ptBP);
            f.TagHandle = sBH;
            // The faulted point prefers the tag's block position and falls back to the spine's
            // first vertex. With neither, HasPoint stays false.
            if (hasBP) { f.HasPoint = true; f.X = ptBP.X; f.Y = ptBP.Y; }
            else if (g.Verts != null && g.Verts.Count > 0) { f.HasPoint = true; f.X = g.Verts[0].X; f.Y = g.Verts[0].Y; }
            f.OnIds.Add(spineId);

            // The bubble's ×N first; failing that, the tag's stored count. When
            // neither reads, there is nothing to compare the members against.
            bool bubbleRead = true;          // the ×N came from the bubble itself
            int c; string bubble = null;
            try { bubble = ReadQtyAttr(tag, tr); } catch { }
            // The bubble takes priority. bubbleRead records which source won so the note can say
            // "shows" or "holds".
            if (!ParseCount(bubble, out c))
            {
                bubbleRead = false;
                if (!ParseCount(ReadCalloutQty(tag), out c))
                {
                    f.Kind = FaultCantTell;
                    f.Says = string.IsNullOrEmpty(bubble) ? "(no number)" : bubble;
                    f.Truth = "could not be told";
                    f.Say = "count group " + f.Item + " · its ×N is not a number this check can read";
                    f.Note = "the bubble shows " + (string.IsNullOrEmpty(bubble) ? "no quantity" : "\"" + bubble + "\"") +
                        " and the tag has no readable stored count either, so there is nothing to compare the members against";
                    return f;
                }
            }

            // An empty member list can't be recounted. The spine is marked to be stripped by
            // auto-heal since nothing can reconcile it.
            if (g.Members.Count == 0)
            {
                // A spine with no member list: there is nothing to recount.
                f.Kind = FaultCantTell;
                f.Says = "×" + c.ToString();
                f.Truth = "could not be told";
                f.Say = "count group " + f.Item + " · says ×" + c + " · it records no members at all";
                f.Note = "the spine carries no member list, so what this bubble is counting cannot be told from " +
                    "the drawing — and ⟳ Recount group tags has nothing to reconcile it against either";
                f.AutoHeal = true;
                f.StripSpine = true;
                return f;
            }

            int present = g.AliveCount;
            int recovered = 0;       // a member missing by handle, found by where the spine says
            // Unresolved and unread handles are treated alike: either way the member's presence is
            // unknown by handle.
            int unread = g.Unresolved + g.Unread;
            if (unread > 0)
            {
                // Some handles could not be resolved. Only a spine with one vertex per
                // member can still say where those members stood; one counts as present
                // when the drawing still has something in its vertex's cell.
                if (!g.Parallel || g.Verts == null)
                {
                    f.Kind = FaultCantTell;
                    f.Says = "×" + c.ToString();
                    f.Truth = "could not be told";
                    f.Say = "count group " + f.Item + " · says ×" + c + " · how many are left could not be told";
                    f.Note = unread + " of the " + g.Members.Count + " members it records could not be found, " +
                        "and its spine no longer has one vertex per member — so neither the handles nor the " +
                        "geometry can say how many are still in the drawing";
                    return f;
                }
                // Without a grid the vertex check can't run, and the grid is never rebuilt here.
                if (grid == null || grid.Cells == null)
                {
                    f.Kind = FaultCantTell;
                    f.Says = "×" + c.ToString();
                    f.Truth = "could not be told";
                    f.Say = "count group " + f.Item + " · says ×" + c + " · how many are left could not be told";
                    f.Note = unread + " of its members could not be found by handle, and the drawing could not be " +
                        "read to corroborate them against the spine's own vertices";
                    return f;
                }
                // With unresolved handles, present is recounted from scratch. A member counts when
                // alive by handle or, failing that, when its vertex's grid cell still holds
                // something. This is why Parallel is required, because index i must pair a member
                // with its vertex.
                present = 0;
                for (int i = 0; i < g.Members.Count; i++)
                {
                    if (g.Alive[i]) { present++; continue; }
                    // The i < Verts.Count guard matters because Parallel is taken on trust. A
                    // short vertex list leaves the extra members uncounted.
                    if (i < g.Verts.Count && CellHit(grid.Cells, g.Verts[i]))
                    {
                        present++;
                        recovered++;
                    }
                }
            }

            if (present == c)
            {
                // ×N agrees with the members — unless a member has since moved: a handle
                // says the member is still here, not that it stands where the spine's
                // vertex says. Checked only when every member was read by handle and the
                // spine has one vertex per member; a move is reported as a follow.
                if (g.Parallel && g.Verts != null && unread == 0)
                {
                    bool follow = false;
                    for (int i = 0; i < g.Members.Count && i < g.Verts.Count; i++)
                    {
                        if (!g.Alive[i]) continue;
                        Point3d? mp = MemberPos(db, tr, g.Members[i]);
                        if (mp == null) continue;
                        // A member counts as moved only when it is off its vertex by more than Tol
                        // on X or Y. Members with no readable position are skipped, not counted as
                        // moved.
                        if (Math.Abs(mp.Value.X - g.Verts[i].X) <= Tol &&
                            Math.Abs(mp.Value.Y - g.Verts[i].Y) <= Tol) continue;
                        follow = true;
                        break;
                    }
                    if (follow)
                    {
                        f.Kind = FaultFollow;
                        f.AutoHeal = true;
                        f.WireDrift = true;
                        f.Says = "×" + c.ToString();
                        f.Truth = "a member moved";
                        f.Say = "count group " + f.Item + " · a member moved — its line follows";
                        f.Note = "the members are all present and the ×" + c + " is right; only the group line still " +
                            "runs through where they used to stand";
                        // CanRepair stays false but AutoHeal with WireDrift set: the count is
                        // right and only the wire needs redrawing.
                        f.CanRepair = false;
                        return f;
                    }
                }
                return null;
            }

            f.Kind = FaultMiscount;
            f.Says = "×" + c.ToString();
            f.Truth = present + " present";
            f.Say = "count group " + f.Item + " · says ×" + c + " · " + present + " present";
            // "holds" when the ×N came from the tag's stored count rather than the bubble.
            string note = "the bubble" + (bubbleRead ? " shows" : " holds") + " ×" + c + " and " + present +
                " of the " + g.Members.Count + " members it records " +
                (present == 1 ? "is" : "are") + " still in the drawing";
            if (recovered > 0)
                note += ". " + recovered + " of those " + (recovered == 1 ? "is" : "are") +
                    " counted from the spine's own vertices, because " + (recovered == 1 ? "its" : "their") +
                    " recorded handle could not be found — which is what an AUDIT, a RECOVER or a wblock " +
                    "round-trip does to every handle in a drawing";
            f.Note = note;
            // The repair choice runs in a fixed order. Members recovered by vertex block a handle
            // re-total first, and only then does the deleted count decide.
            if (recovered > 0)
            {
                // Some members were counted by vertex alone; a re-total by handle would
                // cut them off the spine.
                f.CanRepair = false;
                f.Repair = "";
                // AliveCount is the handle-only count. With, say, 5 present of which 2 were
                // recovered, a re-total would write 3 and drop those 2 vertices.
                f.RepairSays = "a re-total by the recorded handles alone would be wrong here — it would put " + g.AliveCount +
                    " on the bubble and cut the spine back off " + recovered + " plant(s) that are still there. " +
                    "Re-make the group instead";
            }
            else if (g.Deleted <= 0)
            {
                // Nothing was deleted, so a re-total has nothing to reconcile.
                f.CanRepair = false;
                f.Repair = "";
                f.RepairSays = "the group re-total will NOT change this one — every member it records is still in " +
                    "the drawing, so it has nothing to reconcile. The ×N was changed by something other than a " +
                    "delete, and putting it right is a hand project";
            }
            else
            {
                f.CanRepair = true;
                f.Repair = "Retotal";
                f.AutoHeal = true;
                // When present is 0 the re-total removes the group rather than writing ×0.
                f.RepairSays = present == 0
                    ? "the group re-total (automatic, or Health's Fix) will REMOVE this group — nothing it counted is left in the drawing"
                    : "the group re-total (automatic, or Health's Fix) will set it to " + present +
                        " and snip the deleted members' vertices out of the spine";
            }
            return f;
        }

        /// <summary>
        /// Given a polyline, returns it only when it carries a group record. Given a count tag,
        /// scans model space for the polyline whose record names the tag's handle, compared without
        /// case. Any failure returns Null.
        /// </summary>
        private static ObjectId SpineFor(Database db, Transaction tr, ObjectId only)
        {
            try
            {
                Entity host = tr.GetObject(only, OpenMode.ForRead) as Entity;
                if (host == null) return ObjectId.Null;

                Polyline pl = host as Polyline;
                if (pl != null)
                {
                    string gh; List<string> gm;
                    return ReadGroup(pl, out gh, out gm) ? only : ObjectId.Null;
                }

                MLeader ml = host as MLeader;
                if (ml == null || !IsCountTag(ml)) return ObjectId.Null;
                string tagH = null;
                try { tagH = ml.Handle.ToString(); } catch { }
                if (string.IsNullOrEmpty(tagH)) return ObjectId.Null;

                foreach (ObjectId id in ModelSpaceRead(db, tr))
                {
                    // MayBePolyline filters first, so only likely polylines are opened in this
                    // full model-space walk.
                    if (!MayBePolyline(id)) continue;
                    Polyline q = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (q == null) continue;
                    string g; List<string> m;
                    // The first match wins; a second spine naming the same tag is never seen.
                    if (ReadGroup(q, out g, out m) && string.Equals(g, tagH, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        // An integer in a count's fill: exactly one run of digits, whatever stands
        // around it. A second run of digits makes the quantity unreadable.
        private static bool ParseCount(string s, out int n)
        {
            n = 0;
            if (string.IsNullOrEmpty(s)) return false;
            int digits = 0; long v = 0; bool inRun = false;
            foreach (char ch in s)
            {
                // A digit run starts only after a non-digit, so "12" is one run and "2×3" is two,
                // which is rejected. The value is checked against int.MaxValue after every digit,
                // so the long never overflows: eleven digits of 9 fail on the tenth.
                if (ch >= '0' && ch <= '9') { if (!inRun) { inRun = true; digits++; if (digits > 1) return false; v = 0; } v = v * 10 + (ch - '0'); if (v > int.MaxValue) return false; }
                else inRun = false;
            }
            if (digits != 1) return false;
            n = (int)v;
            return true;
        }

        // A tag's handle and insertion point. Erased objects are read too.
        private static void TagFacts(Transaction tr, ObjectId id, out string handle,
            out bool hasPt, out Point3d pt)
        {
            // The outs are set before anything can throw, so callers always get "" and no point on
            // failure.
            handle = ""; hasPt = false; pt = Point3d.Origin;
            try
            {
                if (id.IsNull) return;
                DBObject o = tr.GetObject(id, OpenMode.ForRead, true);
                if (o == null) return;
                try { handle = o.Handle.ToString(); } catch { }

                MLeader ml = o as MLeader;
                // For a multileader, the block position is the point, and the generic entity point
                // is never tried even if reading it fails.
                if (ml != null) { try { pt = ml.BlockPosition; hasPt = true; } catch { } return; }
                Entity e = o as Entity;
                if (e != null) { pt = EntityPoint(e); hasPt = true; }
            }
            catch { }
        }

        private static BlockTableRecord ModelSpaceRead(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        }

        // Is this indicator about this object — as its tag, or as the group it counts?
        // ObjectId comparison only.
        private static bool Touches(SuspectTag s, ObjectId id)
        {
            if (!s.TagId.IsNull && s.TagId == id) return true;
            foreach (ObjectId g in s.OnIds) if (g == id) return true;
            return false;
        }

        // A marker that stands for something the scan could not get at.
        // No TagId, no OnIds.
        private static TagFault Sentinel(string kind, int n, string say, string note)
        {
            return new TagFault
            {
                Kind = kind, N = n, IsSentinel = true,
                Say = say ?? "", Note = note ?? "", Says = "", Truth = "", CanRepair = false
            };
        }

        private static void AddCapped(TagHealth h, TagFault f)
        {
            if (f == null) return;
            // Past the cap a fault is only counted in Unlisted. It is left out of every per-kind
            // total, since Add never sees it.
            if (h.Faults.Count >= SuspectListCap) { h.Unlisted++; return; }
            Add(h, f);
        }

        private static void Add(TagHealth h, TagFault f)
        {
            if (f == null) return;
            // Bad-hatch faults are tallied as estimates whatever their Kind, and never reach the
            // kind tallies.
            if (f.BadHatch) { h.Estimates += f.N; h.Faults.Add(f); return; }
            else if (f.Kind == FaultMiscount) h.Miscounts += f.N;
            else if (f.Kind == FaultOrphan) h.Orphans += f.N;
            else if (f.Kind == "mismatch") h.Mismatches += f.N;
            else if (f.Kind == FaultCantTell || f.Kind == "unjudged") h.CouldNotJudge += f.N;
            // Any other kind counts only where the audit rules say it is a fault.
            else if (LandscapeSuite.Core.AuditRules.CountsAsFault(f.Kind)) h.Others += f.N;
            h.Faults.Add(f);
        }

        // Most serious first; the order within a rank is kept. A failed sort leaves
        // the list as it was.
        private static void Order(TagHealth h)
        {
            try
            {
                List<TagFault> ordered = new List<TagFault>();
                // Rank 5 is the catch-all, so every fault lands in exactly one pass unless RankOf
                // throws partway. Then the catch leaves the list unchanged.
                for (int r = 0; r <= 5; r++)
                    foreach (TagFault f in h.Faults) if (RankOf(f) == r) ordered.Add(f);
                // Order needs Faults to hold no null, since RankOf gives a null rank 5 and it
                // would be kept as-is.
                if (ordered.Count != h.Faults.Count) return;     // a lost fault beats a doubled one
                h.Faults.Clear(); h.Faults.AddRange(ordered);
            }
            catch { }
        }

        private static int RankOf(TagFault f)
        {
            if (f == null) return 5;
            if (f.Kind == "mismatch") return 0;
            if (f.Kind == FaultMiscount) return 1;
            if (f.Kind == FaultOrphan) return 2;
            if (f.Kind == FaultCantTell) return 3;
            if (f.Kind == FaultScanFailed) return 4;
            return 5;
        }

        // Vertices and bulges for a styled wire. `pts` is the straight path a plain
        // wire would have: first point = plant, last = tag. size is the feature
        // size in drawing units; ≤ 0 falls back to 1.
        private static void BuildWireShape(List<Point3d> pts, string style, double size,
                                            out List<Point2d> verts, out List<double> bulges)
        {
            verts = new List<Point2d>();
            bulges = new List<double>();
            if (pts == null || pts.Count < 2) return;
            // A non-positive size would give zero or infinite feature counts below.
            if (size <= 1e-9) size = 1.0;
            style = string.IsNullOrEmpty(style) ? "straight" : style;

            // These three styles keep exactly the input points. Only the bulges differ.
            if (style == "straight" || style == "polyarc" || style == "spline")
            {
                for (int i = 0; i < pts.Count; i++) verts.Add(new Point2d(pts[i].X, pts[i].Y));
                for (int i = 0; i < pts.Count - 1; i++) bulges.Add(0.0);
                if (style == "polyarc")
                {
                    // Circular arc between every pair of points, alternating sign so
                    // adjacent arcs bow opposite ways.
                    for (int i = 0; i < bulges.Count; i++) bulges[i] = (i % 2 == 0) ? 1.0 : -1.0;
                }
                else if (style == "spline")
                {
                    // Each span bends by half the angle between the bisector of the
                    // chords meeting at its start and its own chord: bulge = tan(θ/2),
                    // clamped to ±1. The first span starts along its own chord.
                    Vector2d[] dir = new Vector2d[pts.Count - 1];
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        Vector2d v = new Vector2d(pts[i + 1].X - pts[i].X, pts[i + 1].Y - pts[i].Y);
                        dir[i] = v.Length > 1e-9 ? v.GetNormal() : new Vector2d(1, 0);
                    }
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        // The bisector of two unit chords is their sum. When they point opposite
                        // ways the sum vanishes, and the span's own chord is used instead.
                        Vector2d bis = i == 0 ? dir[0] : dir[i - 1] + dir[i];
                        if (bis.Length < 1e-9) bis = dir[i];
                        bis = bis.GetNormal();
                        Vector2d d = dir[i];
                        // theta is the signed angle from the bisector to this span's chord, taken
                        // from the cross and dot products. With both unit vectors 90° apart it
                        // gives θ = ±π/2 and bulge = tan(π/4) = ±1, a half circle.
                        double theta = Math.Atan2(bis.X * d.Y - bis.Y * d.X, bis.X * d.X + bis.Y * d.Y);
                        double b = Math.Tan(theta / 2.0);
                        // Clamping to ±1 keeps every span at most a half circle, so a sharp corner
                        // never produces a looping arc.
                        if (b > 1.0) b = 1.0;
                        else if (b < -1.0) b = -1.0;
                        // A NaN bulge from degenerate input would corrupt the polyline, so it
                        // falls back to a straight span.
                        if (double.IsNaN(b)) b = 0;
                        bulges[i] = b;
                    }
                }
                return;
            }

            // The wobbly styles draw from a stream seeded by the start point, so the
            // same wire always comes out the same.
            Wobble w = new Wobble(pts[0].X, pts[0].Y);
            verts.Add(new Point2d(pts[0].X, pts[0].Y));

            for (int i = 0; i < pts.Count - 1; i++)
            {
                Point3d a = pts[i], b = pts[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Zero-length segments add no vertex, so duplicate input points are collapsed.
                if (len < 1e-9) continue;

                // One "feature" per `size` of line.
                int n = (int)Math.Round(len / Math.Max(size, 1e-9));
                if (n < 1) n = 1;
                if (n > 200) n = 200;

                for (int k = 1; k <= n; k++)
                {
                    double u = k / (double)n;
                    Point2d vert = new Point2d(a.X + dx * u, a.Y + dy * u);

                    if (style == "pointy")
                    {
                        // A point beside the line at the middle of the step, alternating
                        // sides, then back onto the straight line at the step's end.
                        double u0 = (k - 1) / (double)n;
                        Point2d mid = new Point2d(
                            a.X + dx * (u0 + u) / 2.0,
                            a.Y + dy * (u0 + u) / 2.0);
                        double px = -dy / len, py = dx / len;
                        // The offset is between 0.5 and 1.5 times size when Next lies in [0,1),
                        // flipping side on each step.
                        double amp = size * (0.50 + w.Next()) * (k % 2 == 0 ? -1 : 1);
                        verts.Add(new Point2d(mid.X + px * amp, mid.Y + py * amp));
                        bulges.Add(0.0);
                        verts.Add(vert);           // back onto the straight line
                        bulges.Add(0.0);
                        continue;
                    }

                    double bulge;
                    if (style == "scallop") bulge = 0.9;
                    else if (style == "cloud") bulge = 0.75;
                    else                                                 // "wobbly": small and uneven
                        bulge = 0.55 + w.Next() * 0.55;

                    verts.Add(vert);
                    bulges.Add(bulge);
                }
            }

            // One bulge per span: pad or trim to match the vertices.
            while (bulges.Count < verts.Count - 1) bulges.Add(0.0);
            while (bulges.Count > verts.Count - 1 && bulges.Count > 0) bulges.RemoveAt(bulges.Count - 1);
        }

        // Re-bends an existing wire in place: "straight" (or none) flattens every
        // span, "arc" alternates full arcs, "spline" rounds each corner the way
        // BuildWireShape does. Any other style leaves the wire as it is.
        public static void ApplyWireStyle(Polyline pl, string style)
        {
            try
            {
                if (pl == null) return;
                int nv = pl.NumberOfVertices;
                if (nv < 2) return;

                if (string.IsNullOrEmpty(style) || style == "straight")
                {
                    for (int i = 0; i < nv - 1; i++) pl.SetBulgeAt(i, 0.0);
                    return;
                }
                if (style == "arc")
                {
                    for (int i = 0; i < nv - 1; i++) pl.SetBulgeAt(i, (i % 2 == 0) ? 1.0 : -1.0);
                    return;
                }
                // Unknown styles return here, leaving the bulges untouched.
                if (style != "spline") return;

                // Points are read first because SetBulgeAt below doesn't move vertices, so the
                // chords stay those of the original wire.
                Point2d[] p = new Point2d[nv];
                for (int i = 0; i < nv; i++) p[i] = pl.GetPoint2dAt(i);
                Vector2d[] dir = new Vector2d[nv - 1];
                for (int i = 0; i < nv - 1; i++)
                {
                    Vector2d v = p[i + 1] - p[i];
                    dir[i] = v.Length > 1e-9 ? v.GetNormal() : new Vector2d(1, 0);
                }
                for (int i = 0; i < nv - 1; i++)
                {
                    Vector2d bis = i == 0 ? dir[0] : dir[i - 1] + dir[i];
                    if (bis.Length < 1e-9) bis = dir[i];
                    bis = bis.GetNormal();
                    Vector2d d = dir[i];
                    double theta = Math.Atan2(bis.X * d.Y - bis.Y * d.X, bis.X * d.X + bis.Y * d.Y);
                    double b = Math.Tan(theta / 2.0);
                    if (b > 1.0) b = 1.0;
                    else if (b < -1.0) b = -1.0;
                    if (double.IsNaN(b)) b = 0;
                    pl.SetBulgeAt(i, b);
                }
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("CalloutPlacer.ApplyWireStyle", ex); }
        }

        // The same, with the wire style from the saved preferences.
        public static void ApplyWireStyle(Polyline pl)
        {
            ApplyWireStyle(pl, LoadPrefs().WireStyle);
        }

        // Stamps a count group's spine: the tag handle and member handles under
        // LS_COUNTGRP, then the wire mark under BlockTagPlacer's app name.
        internal static void StampGroup(Entity ent, Database db, Transaction tr,
                                        string tagHandle, List<string> memberHandles)
        {
            EnsureRegApp(db, tr, GroupAppName);
            var list = new List<TypedValue>
            {
                new TypedValue(1001, GroupAppName),
                new TypedValue(1000, "T:" + tagHandle),
            };
            if (memberHandles != null)
                foreach (string m in memberHandles) list.Add(new TypedValue(1000, "M:" + m));
            // The group record is written through XDataGuard. The wire mark below is a separate
            // app's record and sits alongside it on the same entity.
            XDataGuard.Set(ent, new ResultBuffer(list.ToArray()), "a count group's member list");

            // The wire mark: a CLUMPWIRE record naming the tag this wire leads to.
            try
            {
                string wapp = BlockTagPlacer.AppName;
                EnsureRegApp(db, tr, wapp);
                // Writing XData replaces only the records for the app names it carries, so
                // LS_COUNTGRP survives. A failure here is swallowed, leaving the spine with its
                // group record but no wire mark.
                ent.XData = new ResultBuffer(new TypedValue[]
                {
                    new TypedValue(1001, wapp), new TypedValue(1000, "CLUMPWIRE"),
                    new TypedValue(1000, ""), new TypedValue(1000, tagHandle ?? ""),
                    new TypedValue(1070, (short)1),
                });
            }
            catch { }
        }
        // ---- group bubble = measured area ---------------------------

        // Do two quantity words say the same thing? Identical (ignoring case), or the
        // same number within half a unit of the last decimal place shown and, where
        // both name one, the same unit.
        internal static bool SameQty(string a, string b)
        {
            a = (a ?? "").Trim(); b = (b ?? "").Trim();
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            double na, nb; string ua, ub;
            if (!SplitQty(a, out na, out ua) || !SplitQty(b, out nb, out ub)) return false;
            // The tolerance is half a unit in the last shown decimal, padded slightly for float
            // error. With 2 places, 12.344 and 12.34 match, since the gap is under 0.005000.
            double tol = 0.500001 * Math.Pow(10, -QtyDp());
            if (Math.Abs(na - nb) > tol) return false;
            // A missing unit on either side is not a mismatch. "12" equals "12 m²".
            if (ua.Length > 0 && ub.Length > 0 && !string.Equals(ua, ub, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        private static bool SplitQty(string s, out double n, out string unit)
        {
            n = 0; unit = "";
            if (string.IsNullOrEmpty(s)) return false;
            int i = 0;
            // The number run takes digits, separators, signs and ×/x. A leading "x" is swallowed
            // too, and with no leading run the empty string fails to parse.
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == ',' || s[i] == '-' || s[i] == '+' || s[i] == '×' || s[i] == 'x')) { if (s[i] == '×' || s[i] == 'x') i++; else i++; }
            // '×' and 'x' belong to the number run and are dropped before parsing.
            if (!double.TryParse(s.Substring(0, i).Replace("×", "").Replace("x", "").Trim(),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out n)) return false;
            unit = s.Substring(i).Trim();
            return true;
        }

        // The tagged hatch's own area in the drawing's bill units, or null when the
        // tag names no hatch, the hatch is gone, or the area comes out as nothing.
        internal static string MeasuredAreaQty(Database db, Transaction tr, Entity tag)
        {
            try
            {
                string sH = HatchTagAll.TaggedHatchHandle(tag);
                if (string.IsNullOrEmpty(sH)) return null;
                // The tag stores the hatch handle as hex text. A malformed handle throws and falls
                // to the catch, returning null.
                ObjectId hId = db.GetObjectId(false, new Handle(Convert.ToInt64(sH, 16)), 0);
                Hatch hz = tr.GetObject(hId, OpenMode.ForRead) as Hatch;
                if (hz == null || hz.IsErased) return null;
                double v = CountEngine.HatchArea(hz, tr) * CountEngine.JobAreaPerUnitOf(db);
                // A zero or negative area returns null rather than a "0" label.
                if (v <= 0) return null;
                string unit = BillUnits.UnitOf(db);
                return FmtQty(v * BillUnits.AreaFactorIn(unit), BillUnits.AreaWordIn(unit),
                              BillUnits.UnreadIn(unit)) + BedPlantsSuffix(hz, tr);
            }
            catch { return null; }
        }

        // The plant-count suffix a bed callout's quantity carries, read from the
        // hatch. "" when the option is off, there is no hatch, or the read fails.
        internal static string BedPlantsSuffix(Hatch hz, Transaction tr)
        {
            if (hz == null || !PlantBeds.TagOptionOn()) return "";
            try { return PlantBeds.TagSuffix(PlantBedRead.CountOf(hz, tr)); } catch { return ""; }
        }

        // The same suffix, read by the hatch's handle. "" on any miss.
        internal static string BedPlantsSuffix(Database db, string handle)
        {
            if (db == null || string.IsNullOrEmpty(handle) || !PlantBeds.TagOptionOn()) return "";
            try
            {
                string band;
                PlantBeds.Bed bed = PlantBedRead.OfHandle(db, handle, out band);
                return bed == null ? "" : PlantBeds.TagSuffix(PlantBeds.ForBed(band, bed));
            }
            catch { return ""; }
        }
    }
}
