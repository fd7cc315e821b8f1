/*
 * Keeps callout bubbles, clump wires and bare tags consistent with the plants they annotate, and
 * drives the heal pass that repairs what the tag check reports. Small readers pull the frozen
 * arrow point and the "V:" slug out of a bubble's LS_CALLOUT xdata, and FindClumpBubble uses the
 * arrow to match a bubble to a wire's vertices. ReconcileOneClump and RemoveOrphanWires build on
 * that match to move, trim or erase wires and then retotal or erase their bubbles. RelinkTag
 * re-anchors a single tag onto a matching plant. HealInsideTheRun checks the tags, heals them,
 * records each heal in the fix ledger and reports before and after signatures, while WouldHeal
 * runs the same heal with the shared _probe flag raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>
        /// Scans the LS_CALLOUT xdata for the first ASCII string that starts with "V:" and returns
        /// the rest of it, so "V:abc" gives "abc". The result is null when there is no xdata, no
        /// such string, or reading throws.
        /// </summary>
        private static string ReadCalloutVSlug(Entity ent)
        {
            try
            {
                ResultBuffer rb = ent.GetXDataForApplication("LS_CALLOUT");
                if (rb == null) return null;
                foreach (TypedValue tv in rb)
                {
                    // Only ASCII string entries can hold the slug; coordinates and other codes are
                    // skipped.
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
                    string s = tv.Value as string;
                    if (s != null && s.StartsWith("V:")) return s.Substring(2);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// The bubble's frozen arrow point, kept as a world point in its
        /// LS_CALLOUT xdata. Null when the bubble carries no such point.
        /// </summary>
        private static Point3d? ReadCalloutArrow(Entity ent)
        {
            try
            {
                ResultBuffer rb = ent.GetXDataForApplication("LS_CALLOUT");
                if (rb == null) return null;
                foreach (TypedValue tv in rb)
                {
                    // The first world-coordinate entry holding a Point3d wins, and any later ones
                    // are ignored; a read failure also yields null.
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataWorldXCoord
                        && tv.Value is Point3d) return (Point3d)tv.Value;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>Clears the session's memory of healing refusals.</summary>
        internal static void ForgetHealRefusals()
        {
            try
            {
                _healedOnce.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the bubble that hosts a clump wire. With a wire, the tag handle stored on the wire
        /// is tried first, and if it names a leader that leader decides the answer. Otherwise model
        /// space is scanned for a leader whose frozen arrow lies within Tol of any vertex in X and
        /// Y; Z is ignored. tagId stays null unless a leader is returned.
        /// </summary>
        private static MLeader FindClumpBubble(Database db, Transaction tr, List<Point3d> verts, out ObjectId tagId, Entity wire = null)
        {
            tagId = ObjectId.Null;
            if (wire != null)
            {
                string wh = WireTagHandle(wire);
                ObjectId direct;
                if (!string.IsNullOrEmpty(wh) && TryHandle(db, wh, out direct))
                {
                    DBObject o = null;
                    try
                    {
                        // Opening with erased objects allowed lets an erased direct host be seen
                        // and reported as null here, instead of falling through to the scan.
                        o = tr.GetObject(direct, OpenMode.ForRead, true);
                    }
                    catch
                    {
                    }

                    MLeader dml = o as MLeader;
                    if (dml != null)
                    {
                        if (dml.IsErased) return null;
                        tagId = direct;
                        return dml;
                    }
                }
            }

            try
            {
                foreach (ObjectId id in ModelSpaceRead(db, tr))
                {
                    MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                    if (ml == null || ml.IsErased) continue;
                    Point3d? arrow = ReadCalloutArrow(ml);
                    if (!arrow.HasValue) continue;
                    if (wire != null)
                    {
                        // A clump host carries no tag members and counts more
                        // than one: a single-count bubble is never adopted as
                        // the host of this wire.
                        if (ReadTagMembers(ml).Count > 0) continue;
                        int qm; string qb = null;
                        try { qb = ReadQtyAttr(ml, tr); } catch { }
                        // The count comes from the quantity attribute and falls back to the
                        // callout xdata only when the attribute does not parse. An attribute of
                        // "3" therefore keeps the bubble even if the xdata says 1.
                        if ((ParseCount(qb, out qm) || ParseCount(ReadCalloutQty(ml), out qm)) && qm == 1) continue;
                    }
                    // Each axis is tested separately against Tol, so the match region is a square.
                    // The first leader in model-space order that hits any vertex is returned.
                    for (int i = 0; i < verts.Count; i++)
                    {
                        if (Math.Abs(arrow.Value.X - verts[i].X) >= Tol) continue;
                        if (Math.Abs(arrow.Value.Y - verts[i].Y) >= Tol) continue;
                        tagId = id;
                        return ml;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Erases each listed live clump-wire polyline that has at least two vertices and no host
        /// bubble, and returns how many were erased. Empty or unresolvable handles are skipped, and
        /// a failure on one handle is logged without stopping the rest.
        /// </summary>
        internal static int RemoveOrphanWires(Database db, Transaction tr,
            IEnumerable<string> handles)
        {
            int n = 0;
            if (handles == null) return 0;
            foreach (string h in handles)
            {
                try
                {
                    ObjectId id;
                    if (string.IsNullOrEmpty(h) || !TryHandle(db, h, out id)) continue;
                    Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (pl == null || pl.IsErased || !IsClumpWire(pl)) continue;
                    List<Point3d> live = new List<Point3d>();
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                        live.Add(pl.GetPoint3dAt(i));
                    if (live.Count < 2) continue;
                    ObjectId none;
                    // Passing the wire itself turns on the direct handle link and the filters that
                    // reject tag-member and single-count bubbles.
                    if (FindClumpBubble(db, tr, live, out none, pl) != null) continue;
                    // The polyline was opened for read, so it must be upgraded before Erase.
                    pl.UpgradeOpen();
                    pl.Erase();
                    n++;
                }
                catch (System.Exception __e)
                {
                    Fault.Note("CalloutPlacer.RemoveOrphanWires", __e);
                }
            }
            return n;
        }

        /// <summary>
        /// Erases each listed leader that still carries readable callout data and returns the
        /// count. Whether the tag is really orphaned is not checked here.
        /// </summary>
        internal static int RemoveOrphanTags(Database db, Transaction tr,
            IEnumerable<string> handles)
        {
            int n = 0;
            if (handles == null) return 0;
            foreach (string h in handles)
            {
                try
                {
                    ObjectId id;
                    if (string.IsNullOrEmpty(h) || !TryHandle(db, h, out id)) continue;
                    MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                    if (ml == null || ml.IsErased) continue;
                    string a, c2;
                    if (!ReadCallout(ml, out a, out c2)) continue;
                    ml.UpgradeOpen();
                    ml.Erase();
                    n++;
                }
                catch (System.Exception __e)
                {
                    Fault.Note("CalloutPlacer.RemoveOrphanTags", __e);
                }
            }
            return n;
        }

        // ---------- clump reconcile ----------
        private static int ReconcileOneClump(Database db, Transaction tr, Kit kit, Ctx ctx,
            ObjectId wireId, List<InstAt> insts,
            out int newCount, out int followed, out Point3d[] finalVerts)
        {
            // Returns 0 when nothing is dropped or nothing can be done, -1 when the wire and its
            // bubble are both erased, and otherwise the number of vertices dropped. newCount is
            // the number of accounted ends, followed is the number of ends moved, and finalVerts
            // is filled only when following left every end accounted.
            newCount = 0;
            followed = 0;
            finalVerts = null;
            Polyline pl = null;
            try { pl = tr.GetObject(wireId, OpenMode.ForRead) as Polyline; } catch { }
            if (pl == null || pl.IsErased) return 0;
            List<Point3d> verts = new List<Point3d>();
            try { for (int i = 0; i < pl.NumberOfVertices; i++) verts.Add(pl.GetPoint3dAt(i)); }
            catch { return 0; }
            if (verts.Count < 2) return 0;
            if (insts == null || insts.Count == 0) return 0;

            // A vertex counts as accounted when it falls in a cell built from the instances. For
            // example, 4 vertices with 3 hits give act 3 and miss 1.
            HashSet<long> cells = BuildCells(insts);
            bool[] has = new bool[verts.Count];
            int act = 0;
            for (int i = 0; i < verts.Count; i++)
                if (CellHit(cells, verts[i])) { has[i] = true; act++; }
            int miss = verts.Count - act;
            // With every end accounted, nothing changes and newCount simply reports the count.
            if (miss == 0) { newCount = act; return 0; }

            ObjectId bubbleId;
            MLeader bubble = FindClumpBubble(db, tr, verts, out bubbleId, pl);
            // Without a host bubble nothing is touched and newCount stays 0.
            if (bubble == null) return 0;
            // A bubble that carries tag members is not a clump host.
            if (ReadTagMembers(bubble).Count > 0) return 0;
            // Follow: a wire end that left its cell moves onto a free instance
            // of the same account nearby; the bubble moves along when its
            // arrow sits on that end.
            Point3d? arrow = ReadCalloutArrow(bubble);
            // Following needs a positive move distance from the kit (above 1e-9) and an account
            // read from the bubble.
            double move = kit != null && kit.MoveDwg > 1e-9 ? kit.MoveDwg : 0.0;
            string acct;
            string hostBh;
            if (!ReadCallout(bubble, out acct, out hostBh)) acct = null;
            if (move > 0.0 && !string.IsNullOrEmpty(acct))
            {
                Polyline pw = null;
                for (int i = 0; i < verts.Count; i++)
                {
                    if (has[i]) continue;
                    Point3d? nc = FreeCandidate(insts, acct, verts[i], move, verts);
                    if (!nc.HasValue) continue;
                    if (pw == null)
                    {
                        // The wire is opened for write once, on the first candidate found. If that
                        // open fails, following stops.
                        try { pw = (Polyline)tr.GetObject(wireId, OpenMode.ForWrite, false, true); }
                        catch { break; }
                    }
                    try
                    {
                        pw.SetPointAt(i, new Point2d(nc.Value.X, nc.Value.Y));
                        // The arrow is compared with the end's old position before verts[i] is
                        // overwritten, so the bubble moves by the same displacement as its end.
                        // The arrow is then updated so the hop check further down sees where it
                        // now is.
                        if (arrow.HasValue
                            && Math.Abs(arrow.Value.X - verts[i].X) < Tol
                            && Math.Abs(arrow.Value.Y - verts[i].Y) < Tol)
                        {
                            try
                            {
                                Entity mv = (Entity)tr.GetObject(bubbleId, OpenMode.ForWrite, false, true);
                                mv.TransformBy(Matrix3d.Displacement(nc.Value - verts[i]));
                                arrow = nc.Value;
                            }
                            catch (System.Exception __e)
                            {
                                Fault.Note("CalloutPlacer.ReconcileOneClump — host follow", __e);
                            }
                        }
                        // Updating the local lists makes the moved end count as accounted; in the
                        // 4-vertex example one follow brings miss to 0 and the next branch is
                        // taken.
                        verts[i] = nc.Value;
                        has[i] = true;
                        act++;
                        miss--;
                        followed++;
                    }
                    catch (System.Exception __e)
                    {
                        Fault.Note("CalloutPlacer.ReconcileOneClump — follow", __e);
                    }
                }
                // The wire is restyled only when at least one end actually moved.
                if (pw != null && followed > 0) ApplyWireStyle(pw, ctx.P.WireStyle);
            }

            if (miss == 0)
            {
                newCount = act;
                if (followed > 0)
                {
                    try
                    {
                        // The wire is read back after writing, so finalVerts holds its stored
                        // vertices. finalVerts stays null when nothing was followed.
                        Polyline done = tr.GetObject(wireId, OpenMode.ForRead) as Polyline;
                        if (done != null)
                        {
                            finalVerts = new Point3d[done.NumberOfVertices];
                            for (int i = 0; i < finalVerts.Length; i++)
                                finalVerts[i] = done.GetPoint3dAt(i);
                        }
                    }
                    catch
                    {
                    }
                }
                return 0;
            }
            newCount = act;
            // With no accounted end left, the method erases the wire and the bubble and signals
            // this with -1.
            if (act == 0)
            {
                // No accounted member survives: the wire and its bubble both go.
                try { ((Entity)tr.GetObject(wireId, OpenMode.ForWrite, false, true)).Erase(); } catch { }
                try { ((Entity)tr.GetObject(bubbleId, OpenMode.ForWrite, false, true)).Erase(); } catch { }
                return -1;
            }

            // Hop: when the bubble's arrow sits on an end that is about to be
            // dropped, the bubble moves to the nearest accounted end.
            if (arrow.HasValue)
            {
                // onRcv is true when the arrow sits on one of the ends that is about to be
                // removed.
                bool onRcv = false;
                for (int i = 0; i < verts.Count; i++)
                {
                    if (has[i]) continue;
                    if (Math.Abs(arrow.Value.X - verts[i].X) < Tol
                        && Math.Abs(arrow.Value.Y - verts[i].Y) < Tol) { onRcv = true; break; }
                }
                if (onRcv)
                {
                    double bestd = double.MaxValue;
                    Point3d hop = arrow.Value;
                    // The nearest accounted end is chosen by 3D distance. arrow is then set to it
                    // so the stamp further down records the new position.
                    for (int i = 0; i < verts.Count; i++)
                    {
                        if (!has[i]) continue;
                        double d = verts[i].DistanceTo(arrow.Value);
                        if (d < bestd) { bestd = d; hop = verts[i]; }
                    }
                    if (bestd < double.MaxValue)
                    {
                        try
                        {
                            ((Entity)tr.GetObject(bubbleId, OpenMode.ForWrite, false, true))
                                .TransformBy(Matrix3d.Displacement(hop - arrow.Value));
                            arrow = hop;
                        }
                        catch (System.Exception __e)
                        {
                            Fault.Note("CalloutPlacer.ReconcileOneClump — hop", __e);
                        }
                    }
                }
            }

            // Wire first: with fewer than two accounted ends it goes, otherwise
            // only the stray vertices are removed.
            try
            {
                // With fewer than two accounted ends the wire is erased. Otherwise stray vertices
                // are removed from last to first so earlier indices stay valid; with strays at 1
                // and 3, vertex 3 goes before 1.
                if (act < 2)
                    ((Entity)tr.GetObject(wireId, OpenMode.ForWrite, false, true)).Erase();
                else
                {
                    Polyline pw = (Polyline)tr.GetObject(wireId, OpenMode.ForWrite, false, true);
                    for (int i = verts.Count - 1; i >= 0; i--)
                        if (!has[i] && i < pw.NumberOfVertices)
                            pw.RemoveVertexAt(i);
                    ApplyWireStyle(pw, ctx.P.WireStyle);
                }
            }
            catch (System.Exception __e)
            {
                Fault.Note("CalloutPlacer.ReconcileOneClump — wire", __e);
            }
            try
            {
                // The bubble is opened with erased objects allowed, and an erased one is skipped.
                MLeader bNow = tr.GetObject(bubbleId, OpenMode.ForWrite, true, true) as MLeader;
                if (bNow != null && !bNow.IsErased)
                {
                    string a, bh;
                    if (!ReadCallout(bNow, out a, out bh)) { a = null; bh = null; }
                    string vsOld = null;
                    try { vsOld = ReadCalloutVSlug(bNow); } catch { }
                    double rot = 0.0;
                    // The rotation read here is written back after SetAttrs, so the bubble keeps
                    // it across the rewrite.
                    try { rot = bNow.BlockRotation; } catch { }
                    // The count attribute becomes act as text, so 3 accounted ends give "3".
                    SetAttrs(bNow, tr, kit, CodeForRewrite(ctx, a, bh, vsOld, ReadCodeAttr(bNow, tr)), act.ToString());
                    try { bNow.BlockRotation = rot; } catch { }
                    // The callout is restamped only when its account was readable, using the arrow
                    // as moved by the follow or hop steps.
                    if (a != null) StampCallout(bNow, db, tr, a, bh, act.ToString(), arrow, vsOld);
                    // A bubble left with a single member loses its count-tag marking.
                    if (act < 2) UnmarkCountTag(bNow, db, tr);
                    try { ((Entity)bNow).RecordGraphicsModified(true); } catch { }
                }
            }
            catch (System.Exception __e)
            {
                Fault.Note("CalloutPlacer.ReconcileOneClump — bubble", __e);
            }
            return miss;
        }

        /// <summary>
        /// Returns the text before the first space, so "Acer rubrum" gives "Acer". Null or empty
        /// input gives "?", and a string with no space, or one that starts with a space, is
        /// returned whole.
        /// </summary>
        private static string FirstWord(string s)
        {
            if (string.IsNullOrEmpty(s)) return "?";
            int i = s.IndexOf(' ');
            return i > 0 ? s.Substring(0, i) : s;
        }

        public static List<HealedNote> AutoHealMiscounts(TagHealth h)
        {
            return AutoHealMiscounts(h, false);
        }

        /// <summary>
        /// Re-anchors a bare tag onto the given plant: the plant must name the
        /// same account as the tag and stand within one metre of where the
        /// leader starts. Returns false everywhere else.
        /// </summary>
        internal static bool RelinkTag(Database db, Transaction tr, MLeader ml, string plantHandle, Point3d plantPlan)
        {
            if (db == null || tr == null || ml == null || string.IsNullOrEmpty(plantHandle)) return false;
            string acct, bh;
            if (!ReadCallout(ml, out acct, out bh)) return false;
            ObjectId plantId;
            try
            {
                // The plant handle is parsed as hexadecimal; unparsable text or an unknown or
                // erased handle returns false.
                long hv = Convert.ToInt64(plantHandle, 16);
                if (!db.TryGetObjectId(new Handle(hv), out plantId) || plantId.IsNull || plantId.IsErased) return false;
            }
            catch
            {
                return false;
            }
            Entity plant = tr.GetObject(plantId, OpenMode.ForRead, false) as Entity;
            string plantAcct, plantCode;
            if (plant == null || !ReadPlant(plant, out plantAcct, out plantCode)) return false;
            // Accounts are compared case-insensitively, with null treated as an empty string.
            if (!string.Equals(plantAcct ?? "", acct ?? "", StringComparison.OrdinalIgnoreCase)) return false;
            Point3d lands;
            // The reach is measured from the first vertex of the first leader line, in plan only.
            try { lands = ml.GetFirstVertex(FirstLeaderLine(ml)); }
            catch { return false; }
            Point3d at = EntityPoint(plant);
            if (AuditRules.PlanDistance(at.X, at.Y, lands.X, lands.Y) > RelinkReach(db)) return false;
            if (!BlockTagPlacer.SetOwner(ml, db, tr, plantHandle)) return false;
            Point3d? arrow = ReadCalloutArrow(ml);
            // The arrow is restamped at the plant's plan point, keeping the old arrow's Z (0 when
            // there was none). Quantity and V slug are carried over unchanged.
            StampCallout(ml, db, tr, acct, bh, ReadCalloutQty(ml),
                new Point3d(at.X, at.Y, arrow.HasValue ? arrow.Value.Z : 0.0), ReadCalloutVSlug(ml));
            return true;
        }

        /// <summary>One metre in drawing units; one unit when the scale is unknown.</summary>
        private static double RelinkReach(Database db)
        {
            try
            {
                // For example, 1 mm per unit gives a reach of 1000 units, and 1000 mm per unit
                // gives 1.
                double mm = ThumbnailService.MmPerUnitOf(db);
                if (mm > 0.0) return 1000.0 / mm;
            }
            catch
            {
            }
            return 1.0;
        }

        /// <summary>
        /// Maps a fault to the rule name written to the ledger. Flags are tested in the order shown
        /// and the first hit wins. A null fault gives null, and anything unmatched falls back to
        /// FaultFollow.
        /// </summary>
        internal static string RuleForFault(TagFault f)
        {
            if (f == null) return null;
            if (f.DriftFix) return FaultDrift;
            if (f.ItemFix) return "replaced";
            if (f.RelinkFix) return "replaced";
            if (f.TextHeal) return FaultText;
            if (f.Kind == FaultFollow) return FaultFollow;
            if (f.ClumpFix) return "retotal";
            if (f.BoxFix) return "retotal";
            if (f.Kind == FaultMiscount) return "retotal";
            if (f.Kind == FaultOrphan) return "retotal";
            return FaultFollow;
        }

        public static List<HealedNote> AutoHealMiscounts(TagHealth h, bool asked)
        {
            // Casting null selects the overload that takes a collection of strings.
            return AutoHealMiscounts(h, asked, (ICollection<string>)null);
        }

        internal static string HealSig(TagHealth h)
        {
            // The signature covers the lines built from the current faults. HealInsideTheRun
            // compares it before and after a heal.
            return LandscapeSuite.Core.TagRuns.HealGate.Sig(HealLines(h));
        }

        internal static List<string> HealLines(TagHealth h)
        {
            List<string> lines = new List<string>();
            // An empty list comes back when the check did not run or found no faults; sentinel
            // faults never contribute a line.
            if (h == null || h.Faults == null || !h.Ran) return lines;
            foreach (TagFault f in h.Faults)
            {
                if (f == null || f.IsSentinel) continue;
                lines.Add(LandscapeSuite.Core.TagRuns.HealGate.Line(f.Kind, f.TagHandle, f.Says, f.Truth));
            }
            return lines;
        }

        /// <summary>True when a read-only probe of the heal pass would change something.</summary>
        internal static bool WouldHeal(TagHealth h)
        {
            if (h == null || !h.Ran || h.Clean) return false;
            // The probe flag is raised only around this one heal call and lowered in finally, so
            // an exception cannot leave it set.
            _probe = true;
            try
            {
                List<HealedNote> notes = AutoHealMiscounts(h, false);
                return notes != null && notes.Count > 0;
            }
            finally
            {
                _probe = false;
            }
        }

        /// <summary>
        /// Heals what the tag check finds, inside the running command, and
        /// records every heal in the fix ledger. Returns the number of heals.
        /// </summary>
        internal static int HealInsideTheRun(Document doc)
        {
            if (doc == null) return 0;
            try
            {
                // The order is: check, take the signature, heal, write to the ledger, check again,
                // then report both signatures. The before-signature must be taken before healing
                // changes the drawing.
                TagHealth before = CheckTags();
                if (before == null || !before.Ran || before.Clean) return 0;
                string sig = HealSig(before);
                List<HealedNote> notes = AutoHealMiscounts(before, false);
                int n = notes != null ? notes.Count : 0;
                if (n > 0)
                {
                    try
                    {
                        List<AutoFix.Act> acts = new List<AutoFix.Act>(n);
                        foreach (HealedNote note in notes)
                        {
                            // Null notes are skipped. The handle stays null when the tag id is
                            // null or reading it throws.
                            if (note == null) continue;
                            string handle = null;
                            try
                            {
                                if (!note.TagId.IsNull) handle = note.TagId.Handle.ToString();
                            }
                            catch
                            {
                            }
                            acts.Add(new AutoFix.Act
                            {
                                Rule = note.Rule ?? FaultFollow,
                                Path = doc.Name,
                                What = note.Say,
                                Handles = handle == null ? null : new[] { handle }
                            });
                        }
                        // A ledger failure is logged but does not stop the recheck or change the
                        // returned count.
                        AutoFix.RecordMany(acts);
                        AnnoLog.Line("run-heal › " + n.ToString() + " act(s) inside the tag run's undo group");
                    }
                    catch (System.Exception __e)
                    {
                        Fault.Note("CalloutPlacer.HealInsideTheRun — the ledger", __e);
                    }
                    TagHealth after = CheckTags();
                    // The after-signature is null when the recheck did not run.
                    LandscapeSuite.Core.TagRuns.HealGate.Acted(doc.Name, sig, n, after != null && after.Ran ? HealSig(after) : null);
                }
                return n;
            }
            catch (System.Exception __e)
            {
                // Any other failure is logged and reported as zero heals.
                Fault.Note("CalloutPlacer.HealInsideTheRun", __e);
                return 0;
            }
        }
    }
}
