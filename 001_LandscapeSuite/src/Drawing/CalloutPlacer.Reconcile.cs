using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Annotation;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The callout placer. This part reads and reconciles callout groups,
    /// keeps and sweeps the transient marks it shows, marks tag problems,
    /// and fits the view to what is being looked at.
    /// </summary>
    public static partial class CalloutPlacer
    {
        // ---- the reconcile ----
        //
        // A group whose members were erased is shrunk to its survivors: the
        // spine drops the dead vertices, the count is restamped, and a tag
        // that pointed at a removed member moves to the nearest survivor. A
        // group with no survivors is erased together with its tag.

        /// <summary>Reads one group off the spine — but unlike <c>ReadGroup</c> it keeps
        /// the full callout snapshot and records which member ids actually resolve.</summary>
        private static GroupRead ReadGroupState(Database db, Transaction tr,
            ObjectId spineId, bool withGeometry)
        {
            GroupRead r = new GroupRead { SpineId = spineId };
            Polyline spine = null;
            try { spine = tr.GetObject(spineId, OpenMode.ForRead) as Polyline; }
            catch { }
            // A missing, non-polyline or erased spine gives a result with Ok false, which callers
            // treat as nothing to do.
            if (spine == null || spine.IsErased) return r;

            string tag; List<string> member;
            if (!ReadGroup(spine, out tag, out member)) return r;

            string pid, pname;
            ReadCallout(spine, out pid, out pname);
            r.Ok = true;
            r.TagHandle = tag;
            r.Members = member ?? new List<string>();
            r.Pid = pid;
            r.Pname = pname;
            r.VSlug = ReadCalloutVSlug(spine);
            r.Alive = new bool[r.Members.Count];
            ObjectId mid;
            for (int i = 0; i < r.Members.Count; i++)
            {
                // A handle that does not resolve counts as not alive and is tallied separately
                // from a read failure.
                if (!TryHandle(db, r.Members[i], out mid)) { r.Unresolved++; continue; }
                Entity e = null;
                // Opened with erased objects allowed, so an erased member is read and then judged
                // by IsErased instead of throwing.
                try { e = tr.GetObject(mid, OpenMode.ForRead, true) as Entity; }
                catch { r.Unread++; }
                if (e != null && !e.IsErased) { r.Alive[i] = true; r.AliveCount++; }
            }
            // Deleted covers every member not alive: unresolved, unreadable and erased alike.
            r.Deleted = r.Members.Count - r.AliveCount;

            if (!string.IsNullOrEmpty(tag) && TryHandle(db, tag, out mid)) r.TagId = mid;

            if (withGeometry)
            {
                try
                {
                    List<Point3d> verts = new List<Point3d>();
                    for (int i = 0; i < spine.NumberOfVertices; i++)
                        verts.Add(spine.GetPoint3dAt(i));
                    r.Verts = verts;
                    // Parallel means each spine vertex stands for the member at the same index.
                    r.Parallel = verts.Count == r.Members.Count;
                }
                catch { r.Verts = null; r.Parallel = false; }
            }
            return r;
        }

        /// <summary>Repairs one group that lost members. Returns how many members were
        /// dropped, -1 when the whole group (spine and tag) was erased, and 0 when
        /// there was nothing to do.</summary>
        private static int ReconcileOneGroup(Database db, Transaction tr, Kit kit, Ctx ctx,
            ObjectId spineId)
        {
            GroupRead r = ReadGroupState(db, tr, spineId, false);
            if (!r.Ok) return 0;
            string tagHandle = r.TagHandle;
            List<string> members = r.Members;
            string pid = r.Pid;
            string pname = r.Pname;
            string vslug = r.VSlug;
            bool[] alive = r.Alive;
            int aliveCount = r.AliveCount;
            // A group with every member alive is left untouched, including its tag.
            if (r.Deleted <= 0) return 0;

            MLeader tag = null;
            if (!r.TagId.IsNull)
            {
                // Opened for write with erased and locked-layer objects allowed, so a tag on a
                // locked layer can still be updated or erased.
                try { tag = tr.GetObject(r.TagId, OpenMode.ForWrite, true, true) as MLeader; }
                catch { }
            }
            string tagSlug = null;
            if (tag != null && !tag.IsErased)
            {
                try { tagSlug = ReadCalloutVSlug(tag); }
                catch { }
            }
            if (string.IsNullOrEmpty(tagSlug)) tagSlug = vslug;

            // With no survivors there is nothing to restamp, so the spine and tag are erased and
            // -1 is returned whatever Deleted was.
            if (aliveCount == 0)
            {
                try { ((Polyline)tr.GetObject(spineId, OpenMode.ForWrite, false, true)).Erase(); }
                catch { }
                if (tag != null && !tag.IsErased)
                {
                    try { tag.Erase(); }
                    catch { }
                }
                return -1;
            }

            List<string> kept = new List<string>();
            List<Point3d> removedPts = new List<Point3d>();
            List<Point3d> keptPts = new List<Point3d>();
            try
            {
                Polyline spine = (Polyline)tr.GetObject(spineId, OpenMode.ForWrite, false, true);
                // Vertices map to members by index only when the counts match; otherwise no vertex
                // is removed or recorded, and only the member list and count are rewritten.
                bool parallel = spine.NumberOfVertices == members.Count;
                if (parallel)
                {
                    // Both bounds are checked, so a vertex index past the member list is never
                    // read even when the counts differ.
                    for (int i = 0; i < members.Count && i < spine.NumberOfVertices; i++)
                    {
                        if (alive[i]) keptPts.Add(spine.GetPoint3dAt(i));
                        else removedPts.Add(spine.GetPoint3dAt(i));
                    }
                }
                // back to front, so the indexes still to visit stay valid
                for (int i = members.Count - 1; i >= 0; i--)
                {
                    if (alive[i]) continue;
                    // Guarded by the same parallel test, so a spine whose vertices do not line up
                    // with its members keeps its geometry unchanged.
                    if (parallel && i < spine.NumberOfVertices) spine.RemoveVertexAt(i);
                }
                ApplyWireStyle(spine, ctx.P.WireStyle);
                for (int i = 0; i < members.Count; i++)
                    if (alive[i]) kept.Add(members[i]);
                // The count stamped is the number of survivors, e.g. five members with two erased
                // restamps the spine as 3.
                StampCallout(spine, db, tr, pid, pname, aliveCount.ToString(), null, vslug);
                // The group is restamped with only the surviving handles, in their original order,
                // so the spine's remaining vertices still line up with them by index.
                StampGroup(spine, db, tr, tagHandle, kept);
            }
            catch { }

            if (tag != null && !tag.IsErased)
            {
                try
                {
                    Point3d? arrow = ReadCalloutArrow(tag);
                    // A hop needs both a removed vertex to match and a survivor to move to; with a
                    // non-parallel spine both lists are empty and the tag stays put.
                    if (arrow.HasValue && removedPts.Count > 0 && keptPts.Count > 0)
                    {
                        // the tag points at a removed member: hop it to the nearest survivor
                        bool onRemoved = false;
                        foreach (Point3d p in removedPts)
                        {
                            // The arrow is matched to a removed vertex in X and Y only, within
                            // Tol; Z is ignored.
                            if (Math.Abs(arrow.Value.X - p.X) < Tol && Math.Abs(arrow.Value.Y - p.Y) < Tol)
                            {
                                onRemoved = true;
                                break;
                            }
                        }
                        if (onRemoved)
                        {
                            double best = double.MaxValue;
                            Point3d target = arrow.Value;
                            foreach (Point3d p in keptPts)
                            {
                                double dist = p.DistanceTo(arrow.Value);
                                // Strict less-than keeps the first survivor when two are equally
                                // near.
                                if (dist < best) { best = dist; target = p; }
                            }
                            try
                            {
                                // The whole tag is moved by the offset, so its body keeps its
                                // place relative to the arrow.
                                tag.TransformBy(Matrix3d.Displacement(target - arrow.Value));
                                // The new arrow is what gets stamped below; if the move throws,
                                // the old arrow is kept.
                                arrow = target;
                            }
                            catch (Exception ex) { Fault.Note("CalloutPlacer.ReconcileOneGroup — hop", ex); }
                        }
                    }
                    // The rotation is read before the attributes are rewritten and put back after,
                    // so rewriting them cannot leave the tag turned.
                    double rotation = 0.0;
                    try { rotation = tag.BlockRotation; }
                    catch { }
                    // The tag's own slug is preferred; the spine's slug is used only when the tag
                    // has none.
                    SetAttrs(tag, tr, kit, CodeForRewrite(ctx, pid, pname, tagSlug, ReadCodeAttr(tag, tr)),
                        aliveCount.ToString());
                    try { tag.BlockRotation = rotation; }
                    catch { }
                    StampCallout(tag, db, tr, pid, pname, aliveCount.ToString(), arrow, tagSlug);
                    MarkCountTag(tag, db, tr);
                    try { tag.RecordGraphicsModified(true); }
                    catch { }
                }
                catch { }
            }
            // Counts members that did not resolve or could not be read as dropped too, since only
            // live, readable entities count as alive.
            return r.Deleted;
        }

        // ---- transient marks ----

        /// <summary>Frees one flag — counted for the sweep's receipt — or reports that it
        /// has to be kept.</summary>
        private static bool Retire(Flag f, TransientManager tm, IntegerCollection ints)
        {
            if (f == null || f.Obj == null) return true;
            // A flag with no document cannot be placed in any drawing, so it is always kept for a
            // later sweep.
            if (f.Doc == null) return false;                   // never traded its document to us
            // The drawing it was drawn into, if still open.
            bool open = false;
            try
            {
                foreach (Document d in AcApp.DocumentManager)
                    if (ReferenceEquals(d, f.Doc)) { open = true; break; }
            }
            catch { open = false; }
            Document cur = null;
            try { cur = AcApp.DocumentManager.MdiActiveDocument; }
            catch { }
            // Erasing is tried only when the flag's document is both still open and the active
            // one, since the current transient manager serves the active drawing.
            bool here = open && ReferenceEquals(f.Doc, cur);
            bool dropped = false;
            if (here)
            {
                try { dropped = tm.EraseTransient(f.Obj, ints); }
                catch { dropped = false; }
                // Counted for the sweep receipt; the rule below decides whether a refused erase
                // still frees the object.
                if (!dropped) _eraseRefused++;
            }
            // AuditRules decides from open, here and dropped whether the object is buried now,
            // buried against its document, or kept.
            switch (AuditRules.MayFreeTransient(open, here, dropped))
            {
                case AuditRules.Transient.Free:
                    TransientGraveyard.Bury(f.Obj, false);
                    return true;
                case AuditRules.Transient.Drop:
                    TransientGraveyard.Bury(f.Obj, true, f.Doc);
                    return true;
                default:
                    return false;
            }
        }

        private static void Sweep(List<Flag> list, TransientManager tm,
            IntegerCollection ints)
        {
            if (list.Count == 0) return;
            // Reset per sweep so the receipt counts only refusals from this pass.
            _eraseRefused = 0;
            int n = list.Count;
            List<Flag> kept = new List<Flag>();
            foreach (Flag f in list) if (!Retire(f, tm, ints)) kept.Add(f);
            // The list is rebuilt in place because callers hold the same list instance, such as
            // _flags.
            list.Clear();
            list.AddRange(kept);
            // One receipt: how many marks were freed, how many were kept, how
            // many could not be erased from where they sit.
            try
            {
                string name = "";
                try
                {
                    Document d = AcApp.DocumentManager.MdiActiveDocument;
                    if (d != null) name = System.IO.Path.GetFileName(d.Name);
                }
                catch { }
                // Freed is the starting count minus the kept count, e.g. 12 flags with 3 kept
                // reports 9 freed.
                Fault.Act("marks › sweep " + name + ": " + (n - kept.Count)
                    + " freed · " + kept.Count + " kept · " + _eraseRefused + " erase refused");
            }
            catch { }
        }

        /// <summary>Files one transient whose document is the current one.</summary>
        private static void AddFlag(DBObject e)
        {
            if (e == null) return;
            Flag f = new Flag { Obj = e };
            try { f.Doc = AcApp.DocumentManager.MdiActiveDocument; }
            catch { }
            _flags.Add(f);
        }

        internal static void Adopt(List<Flag> kept)
        {
            if (kept == null || kept.Count == 0) return;
            _flags.AddRange(kept);
            // Cleared after moving so the same flags are not filed twice if the caller adopts
            // again.
            kept.Clear();
        }

        private static void SweepFlags()
        {
            try
            {
                TransientManager tm = TransientManager.CurrentTransientManager;
                IntegerCollection ints = new IntegerCollection();
                Sweep(_flags, tm, ints);
            }
            catch { }
        }

        /// <summary>The current document's UCS, or the identity when there is none.</summary>
        internal static Matrix3d CurrentUcs()
        {
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return Matrix3d.Identity;
                return doc.Editor.CurrentUserCoordinateSystem;
            }
            catch { return Matrix3d.Identity; }
        }

        /// <summary>Shows one transient and files it. Takes the Entity over: from here
        /// the sweep or <c>ClearHighlights</c> disposes it, so the caller must not keep
        /// its own reference.</summary>
        internal static void KeepTransient(Entity e)
        {
            if (e == null) return;
            try
            {
                TransientManager tm = TransientManager.CurrentTransientManager;
                IntegerCollection ints = new IntegerCollection();
                // Drawn in main mode with subdrawing marker 128 into every viewport, as the empty
                // collection allows.
                tm.AddTransient(e, TransientDrawingMode.Main, 128, ints);
                Flag f = new Flag { Obj = e };
                try { f.Doc = AcApp.DocumentManager.MdiActiveDocument; }
                catch { }
                _flags.Add(f);
            }
            catch (Exception ex) { try { e.Dispose(); } catch { } Fault.Note("CalloutPlacer.KeepTransient", ex); }
        }

        /// <summary>Shows several marks at once, then watches for Esc to clear them.</summary>
        internal static void KeepUntilEsc(IEnumerable<Entity> marks)
        {
            if (marks == null) return;
            foreach (Entity e in marks) KeepTransient(e);
            try { AcApp.UpdateScreen(); }
            catch { }
            WatchEscToClear();
        }

        /// <summary>Erases this plugin's own transients and leaves the rest.</summary>
        public static void ClearHighlights()
        {
            try
            {
                TransientManager tm = TransientManager.CurrentTransientManager;
                IntegerCollection ints = new IntegerCollection();
                Sweep(_flags, tm, ints);
                try { AcApp.UpdateScreen(); }
                catch { }
            }
            catch { }
        }

        /// <summary>Checks the tags of the open drawing and marks every problem found.</summary>
        public static TagHealth MarkTagProblems() { return MarkTagProblems(CheckTags()); }

        /// <summary>Marks only the faults whose repair is a code change rather than a
        /// count.</summary>
        public static TagHealth MarkCodeProblems()
        {
            TagHealth h = CheckTags();
            if (h == null || h.Faults == null) return h;
            TagHealth filtered = new TagHealth { Ran = h.Ran };
            foreach (TagFault f in h.Faults)
            {
                if (f == null) continue;
                if (f.IsSentinel) continue;
                if (f.HealCode == null) continue;
                // A fault that carries a count repair is left out even when it also has a code
                // repair.
                if (f.HealQty != null) continue;        // count+code resolves to a count
                filtered.Faults.Add(f);
            }
            return MarkTagProblems(filtered);
        }

        /// <summary>Marks the faults in <paramref name="h"/> whose tag handle is in
        /// <paramref name="onlyTags"/>, and returns <paramref name="h"/> unchanged.</summary>
        public static TagHealth MarkTagProblemsOf(TagHealth h, ICollection<string> onlyTags)
        {
            if (h == null || h.Faults == null || onlyTags == null) return h;
            TagHealth scoped = new TagHealth { Ran = h.Ran };
            foreach (TagFault f in h.Faults)
            {
                if (f == null || f.IsSentinel) continue;
                // A fault without a tag handle matches only if onlyTags contains the empty string.
                if (!onlyTags.Contains(f.TagHandle ?? "")) continue;
                scoped.Faults.Add(f);
            }
            MarkTagProblems(scoped);
            return h;
        }

        public static TagHealth MarkTagProblems(TagHealth h)
        {
            try
            {
                if (h == null || h.Faults == null || h.Faults.Count == 0) return h;
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return h;

                // Tags whose hatch is bad are gathered first so every fault on them is skipped,
                // not just the hatch one.
                HashSet<ObjectId> drawn = new HashSet<ObjectId>();
                foreach (TagFault f in h.Faults)
                    if (f != null && f.BadHatch && !f.TagId.IsNull) drawn.Add(f.TagId);

                List<ObjectId> boxable = new List<ObjectId>();
                List<Point3d> stranded = new List<Point3d>();
                Dictionary<string, int> words = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (TagFault f in h.Faults)
                {
                    if (f == null || f.IsSentinel || !f.HasPoint || f.BadHatch) continue;
                    // Skips any later fault on a tag already collected because of a bad hatch.
                    if (!f.TagId.IsNull && drawn.Contains(f.TagId)) continue;
                    string word = ProblemWord(f);
                    // A missing word reads as 0, so the first fault of a kind counts 1.
                    int n; words.TryGetValue(word, out n);
                    words[word] = n + 1;
                    if (!f.TagId.IsNull)
                    {
                        // A tag with several faults is boxed once but each fault still adds to its
                        // word's tally.
                        if (!boxable.Contains(f.TagId)) boxable.Add(f.TagId);
                    }
                    else stranded.Add(new Point3d(f.X, f.Y, 0));
                }
                if (boxable.Count == 0 && stranded.Count == 0) return h;

                // The chip count is distinct boxed tags plus stranded points, not the number of
                // faults.
                Lights.Show(doc, boxable, LightCase.HealthShow,
                    LightLook.TagProblemsChip(words, boxable.Count + stranded.Count),
                    stranded);
            }
            catch (Exception ex) { Fault.Note("CalloutPlacer.MarkTagProblems", ex); }
            return h;
        }

        /// <summary>The short word shown for a fault's kind.</summary>
        private static string ProblemWord(TagFault f)
        {
            switch (f.Kind)
            {
                case "mismatch": return "Wrong Item";
                case FaultOrphan: return f.TargetGone ? "Its Block Is Gone" : "Off Its Block";
                case "relink": return "Its Plant Was Rebuilt";
                case FaultMiscount: return "Count Out of Date";
                case FaultCantTell: return "Cannot Tell";
                default: return "Out of Step";
            }
        }

        private static double MarkFallbackSize(Database db)
        {
            try
            {
                double mm = LoadPrefs().SizeMm;
                // Falls back to 2.5 mm when the preference is zero or negative.
                double d = MmToDwg(db, mm > 0 ? mm : 2.5);
                // Doubled, so 2.5 mm that converts to 2.5 drawing units gives 5.0; a zero, NaN or
                // infinite conversion gives 1.0.
                if (d > 0 && !double.IsNaN(d) && !double.IsInfinity(d)) return d * 2.0;
            }
            catch { }
            return 1.0;
        }

        /// <summary>Zooms and pans the current view to fit the given world extents.</summary>
        public static void FitViewTo(Document doc, Extents3d ext)
        {
            List<Point3d> pts = new List<Point3d>();
            AddCorners(pts, ext);
            FitViewTo(doc, pts);
        }
        /// <summary>Zooms and pans the current view to fit the given world points, with a
        /// 10% margin, keeping the view's own aspect. <c>NaN</c> points are dropped;
        /// when nothing is left the view is unchanged.</summary>
        public static void FitViewTo(Document doc, List<Point3d> worldPts)
        {
            if (doc == null || worldPts == null || worldPts.Count == 0) return;
            try
            {
                using (doc.LockDocument())
                using (ViewTableRecord v = doc.Editor.GetCurrentView())
                {
                    // Builds the view's eye-to-world transform from direction, target and twist,
                    // then inverts it to bring world points into view coordinates.
                    Matrix3d vactivez = Matrix3d.PlaneToWorld(v.ViewDirection);
                    vactivez = Matrix3d.Displacement(v.Target - Point3d.Origin) * vactivez;
                    vactivez = Matrix3d.Rotation(-v.ViewTwist, v.ViewDirection, v.Target) * vactivez;
                    vactivez = vactivez.Inverse();
                    double vminx = double.MaxValue, vminy = double.MaxValue;
                    double vmaxx = double.MinValue, vmaxy = double.MinValue;
                    foreach (Point3d p in worldPts)
                    {
                        Point3d q = p.TransformBy(vactivez);
                        if (double.IsNaN(q.X) || double.IsNaN(q.Y)) continue;
                        if (q.X < vminx) vminx = q.X;
                        if (q.X > vmaxx) vmaxx = q.X;
                        if (q.Y < vminy) vminy = q.Y;
                        if (q.Y > vmaxy) vmaxy = q.Y;
                    }
                    // Still at the sentinel values only when every point was NaN.
                    if (vminx > vmaxx || vminy > vmaxy) return;      // nothing readable
                    // A floor of 1e-6 keeps a single point or a straight line from giving a zero
                    // extent.
                    double wxt = Math.Max(vmaxx - vminx, 1e-6), hxt = Math.Max(vmaxy - vminy, 1e-6);
                    // never zoom in further than the fallback mark size allows
                    double mn = MarkFallbackSize(doc.Database) * 24 + Tol;
                    // The 1.1 factor adds the 10% margin, e.g. 100 by 40 becomes 110 by 44.
                    double nw = Math.Max(wxt * 1.1, mn), nh = Math.Max(hxt * 1.1, mn);
                    double va = v.Height > 1e-9 ? v.Width / v.Height : 1.0;
                    // Widens or heightens to the view's aspect, e.g. 110 by 44 in a 2:1 view
                    // becomes 110 by 55.
                    if (nw / nh < va) nw = nh * va; else nh = nw / va;
                    // The center is in view coordinates, matching the transform applied to the
                    // points above.
                    v.CenterPoint = new Point2d((vminx + vmaxx) / 2.0, (vminy + vmaxy) / 2.0);
                    v.Width = nw; v.Height = nh;
                    doc.Editor.SetCurrentView(v);
                }
            }
            catch (Exception ex) { Fault.Note("CalloutPlacer.FitViewTo", ex); }
        }

        /// <summary>Adds the eight corners of an extent.</summary>
        private static void AddCorners(List<Point3d> pts, Extents3d ext)
        {
            // The min and max values are combined every way, giving all eight corners so a tilted
            // view still fits a 3D extent.
            double[] xs = { ext.MinPoint.X, ext.MaxPoint.X };
            double[] ys = { ext.MinPoint.Y, ext.MaxPoint.Y };
            double[] zs = { ext.MinPoint.Z, ext.MaxPoint.Z };
            for (int a = 0; a < 2; a++)
                for (int b = 0; b < 2; b++)
                    for (int c = 0; c < 2; c++)
                        pts.Add(new Point3d(xs[a], ys[b], zs[c]));
        }

        /// <summary>Adds the real points of one entity rather than its rotated box.
        /// A hatch contributes its boundary, a callout its arrow and body, a
        /// block its outline and anything else all eight corners of its
        /// extent; a block whose outline cannot be taken falls back to the
        /// extent.</summary>
        private static void FitPointsOf(Entity ent, Transaction tr,
            List<Point3d> pts)
        {
            if (ent == null) return;
            try
            {
                Hatch hh = ent as Hatch;
                if (hh != null)
                {
                    HatchRegion reg = null;
                    try { reg = LooseHatchSource.Build(hh); }
                    catch { reg = null; }
                    if (reg != null)
                    {
                        foreach (Point2d[] lp in reg.Loops)
                            if (lp != null)
                                foreach (Point2d p in lp) pts.Add(new Point3d(p.X, p.Y, 0));
                        // A hatch that builds a region contributes only its loop points, at Z 0;
                        // one that fails falls through to its extent.
                        return;
                    }
                }
                MLeader ml = ent as MLeader;
                if (ml != null)
                {
                    try { pts.Add(ml.BlockPosition); }
                    catch { }
                    try
                    {
                        int n = ml.LeaderCount;
                        for (int i = 0; i < n; i++)
                            foreach (int li in ml.GetLeaderLineIndexes(i))
                            {
                                int nv = ml.VerticesCount(li);
                                for (int j = 0; j < nv; j++) pts.Add(ml.GetVertex(li, j));
                            }
                    }
                    catch { }
                    // A callout returns even if nothing was read, so it never falls back to its
                    // extent.
                    return;
                }
                BlockReference br = ent as BlockReference;
                if (br != null)
                {
                    Point2d[] hull = null;
                    try { hull = BlockOutline.WorldHull(br, tr); }
                    catch { hull = null; }
                    // An outline with fewer than three points is not taken, and the block falls
                    // back to its extent.
                    if (hull != null && hull.Length >= 3)
                    {
                        // Outline points take the block's insertion Z, since the outline is only
                        // 2D.
                        foreach (Point2d p in hull) pts.Add(new Point3d(p.X, p.Y, br.Position.Z));
                        return;
                    }
                }
                Extents3d ext;
                if (SafeExtents.TryGet(ent, out ext)) AddCorners(pts, ext);
            }
            catch { }
        }

        /// <summary>Highlights the drawables in <paramref name="ids"/> for the given
        /// case and row. Returns how many drawables were actually marked.</summary>
        public static int HighlightSuspects(Document doc, List<ObjectId> ids,
            LightCase c, string row, out List<Point3d> pts)
        {
            return HighlightSuspects(doc, ids, c, row, null, 0, out pts);
        }
    }
}
