using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // A readable dump of a leader: its lines, doglegs, landing, block, scale, normal and style
        internal static string TagRaw(Database db, ObjectId id)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Z is printed only when it is non-zero, so flat drawings give short X,Y pairs.
            // Invariant culture keeps the decimal point as a dot on every locale.
            Func<Point3d, string> r = p => p.X.ToString("0.###", inv) + "," + p.Y.ToString("0.###", inv) + (Math.Abs(p.Z) > 1e-9 ? "," + p.Z.ToString("0.###", inv) : "");
            var sb = new System.Text.StringBuilder();
            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                if (!(tr.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.MLeader m)) { tr.Commit(); return "(not a leader)"; }
                foreach (int s in m.GetLeaderIndexes())
                {
                    foreach (int j in m.GetLeaderLineIndexes(s))
                    {
                        int nv = m.VerticesCount(j);
                        sb.Append("line" + j + "[" + nv + "]");
                        for (int k = 0; k < nv; k++) sb.Append(" " + r(m.GetVertex(j, k)));
                        sb.Append(" · ");
                    }
                    // A leader with no dogleg throws on read; it is shown as "?" so the rest of
                    // the dump still prints.
                    try { var dl = m.GetDogleg(s); sb.Append("dogleg" + s + " " + dl.X.ToString("0.###", inv) + "," + dl.Y.ToString("0.###", inv) + " × " + m.GetDoglegLength(s).ToString("0.####", inv) + " · "); }
                    catch { sb.Append("dogleg" + s + " ? · "); }
                }
                try { sb.Append("object landing " + m.DoglegLength.ToString("0.####", inv)); } catch { }
                try { sb.Append(" · bubble " + r(m.BlockPosition) + " turned " + (m.BlockRotation * 180.0 / Math.PI).ToString("0.##", inv)); } catch { }
                try { sb.Append(" · scale " + m.Scale.ToString("0.####", inv) + " · block scale " + m.BlockScale.X.ToString("0.####", inv)); } catch { }
                try { sb.Append(" · normal " + m.Normal.X.ToString("0.###", inv) + "," + m.Normal.Y.ToString("0.###", inv) + "," + m.Normal.Z.ToString("0.###", inv)); } catch { }
                try { sb.Append(" · annotative " + m.Annotative.ToString()); } catch { }
                try
                {
                    if (tr.GetObject(m.MLeaderStyle, OpenMode.ForRead) is MLeaderStyle st)
                        sb.Append(" · style " + st.Name + " landing " + st.DoglegLength.ToString("0.####", inv) + " gap " + st.LandingGap.ToString("0.####", inv) + " scale " + st.Scale.ToString("0.####", inv) + " connect " + st.BlockConnectionType.ToString());
                }
                catch { }
                tr.Commit();
            }
            catch (System.Exception e) { sb.Append(" (read: " + e.Message + ")"); }
            return sb.ToString();
        }
        // Pin the landing length onto a tag: the object landing and every leader's own dogleg length
        internal static void SetOwnLanding(MLeader ml, double dogleg)
        {
            // A NaN landing is also rejected, because the comparison with 0 is written in negated
            // form.
            if (ml == null || !(dogleg > 0.0)) return;   // zero/unknown landing leaves the tag's geometry untouched
            // The tolerance grows with the landing length, one part in a million with a floor of
            // 1e-9, so a value that only differs by rounding is not written back and the entity is
            // not changed for nothing.
            double tol = Math.Max(1e-9, dogleg * 1e-6);
            try { if (Math.Abs(ml.DoglegLength - dogleg) > tol) ml.DoglegLength = dogleg; }  // number-only change
            catch { }
            // Each leader keeps its own dogleg length, apart from the object landing, so both have
            // to be set for the tag to show the new length. One leader that throws does not stop
            // the rest.
            try { foreach (int li in ml.GetLeaderIndexes()) { try { if (Math.Abs(ml.GetDoglegLength(li) - dogleg) > tol) ml.SetDoglegLength(li, dogleg); } catch { } } }
            catch { }
        }
        // The landing a tag ACTUALLY carries: the per-leader dogleg when one is set (this engine's geometry), otherwise the lead's.
        internal static double OwnLanding(MLeader ml)
        {
            if (ml == null) return 0.0;
            // The first leader with a positive dogleg wins. Zero or negative per-leader values
            // fall back to the object landing, and any read failure gives 0, which SetOwnLanding
            // treats as "leave alone".
            try { foreach (int li in ml.GetLeaderIndexes()) { double d = ml.GetDoglegLength(li); if (d > 0.0) return d; } }
            catch { }
            try { return ml.DoglegLength; } catch { return 0.0; }
        }
        // The tag's first leader BEND
        private static bool ReadBend(Database db, ObjectId id, double bhw, double bhh, out Point3d bend)
        {
            bend = Point3d.Origin;
            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                if (tr.GetObject(id, OpenMode.ForRead) is MLeader m)
                {
                    var tg = ReadTagGeom(m, bhw, bhh);
                    // Segs[0][1] is the far end of the first segment, taken here as the bend. A
                    // tag with no segments reports false and leaves bend at the origin.
                    if (tg.Segs != null && tg.Segs.Count > 0) { bend = tg.Segs[0][1]; tr.Commit(); return true; }
                }
                tr.Commit();
            }
            catch { }
            return false;
        }
        // The tag's OWN live dogleg direction, when its leader has a real line beyond the dogleg; otherwise the arrow
        // → bubble direction the sloped dogleg is built on
        private static double SlopedAngle(TagGeom t, Vector3d X, Vector3d Y)
        {
            // the tag's own leader direction when it has a real line beyond the dogleg
            var lead = new Vector3d(0, 0, 0);
            // The leader direction runs from the first segment's start to its end. If that segment
            // has no length, the arrow-to-bubble vector is used instead. If both are degenerate,
            // the angle is 0.
            if (t.Segs != null && t.Segs.Count > 0) lead = t.Segs[0][1] - t.Segs[0][0];
            if (lead.Length < 1e-9) lead = t.BubCtr - t.Arrow;
            if (lead.Length < 1e-9) return 0.0;
            // The angle is measured in the frame given by X and Y, not in world coordinates, so
            // the caller's axes decide what 0 means.
            return Math.Atan2(lead.DotProduct(Y), lead.DotProduct(X));
        }
        // An interactive MLEADER pick ended with Esc — read once, then cleared
        internal static bool TakeNativeBreak() { bool b = _nativeBreak; _nativeBreak = false; return b; }
        // The native MLEADER command. The FIRST point is the arrow, the SECOND the landing point (typed when pinned, otherwise
        // picked by the user). CMLEADERSTYLE is pointed at the tag's own style, and ATTREQ is switched off for the run
        // because the tag block's own attribute definitions would otherwise stop the command for their prompts. The new
        // leader is caught through ObjectAppended; all changed variables are restored afterwards.
        private static async System.Threading.Tasks.Task<ObjectId> RunNativeMLeader(Document doc, Database db, Point3d arrow, Prefs p, Point3d? landing = null, string style = null)
        {
            var ed = doc.Editor;
            var newId = ObjectId.Null;
            // The handler keeps only the last MLeader appended during the command. Any other
            // objects the command appends are ignored.
            ObjectEventHandler h = (s, e) => { try { if (e.DBObject is Autodesk.AutoCAD.DatabaseServices.MLeader) newId = e.DBObject.ObjectId; } catch { } };
            object oldStyle = null, oldAttreq = null, oldOsmode = null;
            try { oldStyle = Application.GetSystemVariable("CMLEADERSTYLE"); } catch { }
            try { oldAttreq = Application.GetSystemVariable("ATTREQ"); } catch { }
            try
            {
                // the style the caller names; LS_CALLOUT otherwise
                try { Application.SetSystemVariable("CMLEADERSTYLE", style ?? "LS_CALLOUT"); } catch { }
                try { Application.SetSystemVariable("ATTREQ", 0); } catch { }   // no attribute prompts — would stop a run
                if (landing.HasValue)   // a pinned landing has to be typed exactly; a half-pixel off is a slightly
                {                       // tilted leader
                    try { oldOsmode = Application.GetSystemVariable("OSMODE"); } catch { }
                    try { Application.SetSystemVariable("OSMODE", 0); } catch { }
                }
                db.ObjectAppended += h;
                // Points arrive in world coordinates while the command reads them in the current
                // UCS, so the inverse UCS transform is applied before the points are passed.
                var wcs = ed.CurrentUserCoordinateSystem.Inverse();   // the command line takes WORLD coordinates
                var a = arrow.TransformBy(wcs);
                if (landing.HasValue) await ed.CommandAsync("_.MLEADER", a, landing.Value.TransformBy(wcs));
                else await ed.CommandAsync("_.MLEADER", a, "\\");
            }
            catch (System.Exception ex)
            {
                // Only a user break sets the flag, so TakeNativeBreak can tell Esc apart from
                // other failures, which are swallowed here and simply give a null id.
                if (ex is Autodesk.AutoCAD.Runtime.Exception ax && ax.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.UserBreak) _nativeBreak = true;
            }
            finally
            {
                db.ObjectAppended -= h;
                // Each variable is restored only if its old value was read. OSMODE is touched only
                // on the pinned-landing path, so its restore is skipped otherwise.
                if (oldStyle != null) { try { Application.SetSystemVariable("CMLEADERSTYLE", oldStyle as string); } catch { } }
                if (oldAttreq != null) { try { Application.SetSystemVariable("ATTREQ", Convert.ToInt32(oldAttreq)); } catch { } }
                if (oldOsmode != null) { try { Application.SetSystemVariable("OSMODE", Convert.ToInt32(oldOsmode)); } catch { } }
            }
            // A leader created and then erased within the command, for example by undo or cancel,
            // comes back as null and is not adopted.
            try { if (!newId.IsNull && newId.IsErased) newId = ObjectId.Null; } catch { }
            return newId;
        }
        // A tag the command produced: land it on the right layer + stamp + hand it to the prime job
        private static void AdoptCallout(Database db, ObjectId id, Kit kit, string code, string qty, string pid, string pname, Point3d? arrow = null, string vslug = null)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The leader is opened including erased objects, so an id that the command has
                // just erased does not throw on open.
                var ml = (Autodesk.AutoCAD.DatabaseServices.MLeader)tr.GetObject(id, OpenMode.ForWrite, false, true);
                var lid = TagLayerId(db, tr, kit, pid);
                if (!lid.IsNull) ml.LayerId = lid;
                // Keep the native block rotation across the attribute update; the L2 value wins when one is set
                double rot = 0.0; try { rot = ml.BlockRotation; } catch { }
                // The rotation is read before SetAttrs and written back after it, because the
                // attribute update may reset the block rotation.
                if (L2NativeRot.HasValue) rot = L2NativeRot.Value;
                SetAttrs(ml, tr, kit, code, qty);
                try { ml.BlockRotation = rot; } catch { }
                StampCallout(ml, db, tr, pid, pname, qty, arrow, vslug);
                TagOriginStamp.Act(ml, db, tr);
                // WornPrime runs after the stamp and before commit, so it sees a leader that is
                // already stamped.
                WornPrime(ml.ObjectId, code, qty);
                tr.Commit();
            }
        }
        private static void Done(Action a)
        {
            // Every exit from TagOne, including "no drawing", goes through Done, so IsBusy is
            // cleared and the batch callback runs exactly once.
            IsBusy = false;   // ONE release — whether or not anything was placed
            if (a != null) try { a(); } catch { }   // the batch that called us resumes here
        }
        public static void TagOne(TagOneKind kind, Action onDone = null)
        {
            var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) { Application.ShowAlertDialog("Open a drawing first."); Done(onDone); return; }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            Application.DocumentManager.ExecuteInCommandContextAsync(async _ =>
            {
                // IsBusy is set inside the command context, so it is true only while the loop is
                // actually running.
                IsBusy = true;
                var ed = doc.Editor; var db = doc.Database; int made = 0;
                try
                {
                    var ctx = LoadCtx(); Kit kit;
                    using (var tr = db.TransactionManager.StartTransaction()) { kit = BuildKit(db, tr, ctx.P); tr.Commit(); }
                    // BLOCKS has an AUTO MODE: the tag is placed by the v2 rules A CLICK — no arrow, no landing, no question. The
                    // hand path stays one key away for the rare block v2/v3 cannot place. A HATCH and a RUN keep the by-hand flow
                    // (no outward rule yet)
                    bool autoPlace = kind == TagOneKind.Block;
                    ed.WriteMessage(kind == TagOneKind.Block
                        ? "\n" + LandscapeSuite.Core.Brand.LinePrefix + " TAG ONE BLOCK — click a plant and its tag is placed by the v2 rules. Type M to place tags by hand instead. Esc to finish.\n"
                        : kind == TagOneKind.Hatch
                            ? "\n" + LandscapeSuite.Core.Brand.LinePrefix + " TAG ONE HATCH — the tag's ARROW LANDS WHERE YOU CLICK THE HATCH, so click the spot you want it to point at. Then place the landing. Esc to finish.\n"
                            : "\n" + LandscapeSuite.Core.Brand.LinePrefix + " TAG ONE RUN — click a kerb/edge/cable run; its arrow sits at the midpoint ALONG the run. Then place the landing. Esc to finish.\n");
                    while (true)
                    {
                        var peo = new PromptEntityOptions(kind == TagOneKind.Block
                            ? "\n" + LandscapeSuite.Core.Brand.LinePrefix + " Select a placed BLOCK to tag  [" + (autoPlace ? "auto — M = by hand" : "BY HAND — A = auto") + " · Esc = finish]: "
                            : kind == TagOneKind.Hatch
                                ? "\n" + LandscapeSuite.Core.Brand.LinePrefix + " Click the HATCH where you want the arrow  [Esc = finish]: "
                                : "\n" + LandscapeSuite.Core.Brand.LinePrefix + " Select a placed RUN to tag  [Esc = finish]: ");
                        if (kind == TagOneKind.Block) { peo.SetRejectMessage("\nThat isn't a Suite-placed block."); peo.AddAllowedClass(typeof(BlockReference), false); peo.Keywords.Add(autoPlace ? "Manual" : "Auto"); }
                        else if (kind == TagOneKind.Hatch) { peo.SetRejectMessage("\nThat isn't a hatch."); peo.AddAllowedClass(typeof(Hatch), false); }
                        else { peo.SetRejectMessage("\nThat isn't a linear run — pick a kerb, edge or cable run."); peo.AddAllowedClass(typeof(Curve), false); }
                        var per = ed.GetEntity(peo);
                        // The keyword toggles between auto and hand placement. The next prompt
                        // offers the opposite keyword, because the allowed keyword is rebuilt on
                        // each pass.
                        if (per.Status == PromptStatus.Keyword) { autoPlace = !autoPlace; ed.WriteMessage(autoPlace ? "\n" + LandscapeSuite.Core.Brand.LinePrefix + " AUTO — v2 places each tag.\n" : "\n" + LandscapeSuite.Core.Brand.LinePrefix + " BY HAND — you place each landing.\n"); continue; }
                        if (per.Status != PromptStatus.OK) break;   // Esc / Enter
                        {   // this iteration's work
                        // the item under the click (read + classified in One read transaction — a hatch, a run, or the fallback)
                        bool isHatch = false; double area = 0.0; string bedPlants = ""; bool isRun = false; double runLenM = 0.0; string vkey = "";
                        string pid, pname; Point3d arrow; bool isBlock;
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            var e = (Entity)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                            ReadPlant(e, out pid, out pname);
                            isBlock = e is BlockReference;
                            vkey = VariantOf(e);
                            // The item's own insertion or centre point is used, except for a
                            // hatch, where the picked point (UCS converted to WCS) replaces it.
                            arrow = EntityPoint(e);   // the item's own point; the hatch case below overrides it with the pick
                            // a hatch (bed area or paving) — arrow = the PICKED point, area through the shared atoms; bed tags carry the bed's plant composition
                            if (e is Hatch hc) { isHatch = true; area = HatchAreaM2(hc, db, tr); bedPlants = BedPlantsSuffix(hc, tr); try { var rp = per.PickedPoint; arrow = rp.TransformBy(ed.CurrentUserCoordinateSystem); } catch { } }
                            // a run (kerb / edge / cable) — its length feeds the quantity
                            else if (e is Curve cv && !(e is BlockReference)) { isRun = true; runLenM = CurveLengthM(cv, db); }
                            tr.Commit();
                        }
                        // Items without Suite plant data are skipped without leaving the loop.
                        if (pid == null) { ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Not a Suite-placed item — skipped.\n"); continue; }
                        var code = CodeOnly(ctx, pid, pname, vkey);
                        var qty = InstanceQty(ctx, pid, isHatch, area, isRun, runLenM, bedPlants);
                        // a block with AUTO on goes to the placer; hatch and run tags, and blocks by hand, stay interactive
                        if (autoPlace && isBlock)
                        {
                            // bracket the auto placement so it unwinds as ONE undo step
                            bool ugAuto = await LandscapeSuite.Core.UndoGroup.Open(ed);
                            try
                        {
                            var pr = await LandscapeSuite.Annotation.BlockTagPlacer.PlaceOne(doc, db, per.ObjectId, code, qty, pid, pname, LandscapeSuite.Core.CountEngine.VariantSlug(vkey));
                            // Each early continue still passes through the finally, so the undo
                            // group closes for every outcome.
                            if (pr.Stop != null) { ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + pr.Stop + "\n"); continue; }
                            if (pr.AlreadyTagged) { ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " {0} already has a tag — nothing placed.\n", pname); continue; }
                            // ⑥ a tag drawn but NOT stamped was ERASED by PlaceOne (an unstamped Suite tag is what the ⟳ sweep removes on
                            // sight). Say so — the old path announced a callout it had already deleted
                            if (pr.Id.IsNull) { if (pr.Unstamped) ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " the tag on {0} was drawn but could NOT be marked as ours, so it was removed — a tag we cannot track is erased by the next ⟳ Update anyway. {0} is still untagged.\n", pname); else ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " couldn't place a tag on {0}.\n", pname); continue; }
                            made++;
                            // ④ say WHICH crossings it could not clear, not just that there were some — the hits are the fix list
                            if (pr.Clashing) ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Tagged {0} [{1} {2}] — NO CLEAR SPOT, ringed in red. It overlaps: {3}\n", pname, code, qty, pr.Hits ?? "(not recorded)");
                            else ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Tagged {0} [{1} {2}] at {3}.\n", pname, code, qty, pr.Where);
                            // AA: a clear tag may still sit short of a nearby sacred band — the leader may read from there, but say so
                            if (!string.IsNullOrEmpty(pr.Limits)) ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " {0}.\n", pr.Limits);
                            // Here continue skips the by-hand path below once a block has been
                            // auto-placed.
                            continue;
                        }
                            finally { await LandscapeSuite.Core.UndoGroup.Close(ed, ugAuto); }
                        }
                        // by hand: the arrow sits at the item's point (for a hatch, where you clicked); the landing is where you click next
                        bool ug = await LandscapeSuite.Core.UndoGroup.Open(ed);
                        try
                        {
                        // A null cId, from Esc or no leader created, adds nothing and does not
                        // count towards made.
                        var cId = await RunNativeMLeader(doc, db, arrow, ctx.P, null, kit.ForItem(pid).StyleNameUsed);   // the arrow lands where you clicked; the landing point is where you click next
                        if (!cId.IsNull) { AdoptCallout(db, cId, kit, code, qty, pid, pname, arrow, LandscapeSuite.Core.CountEngine.VariantSlug(vkey)); made++; ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Tagged {0} [{1} {2}].\n", pname, code, qty); }
                        }
                        finally { await LandscapeSuite.Core.UndoGroup.Close(ed, ug); }
                    }   // iteration end
                }   // while
                }
                catch (System.Exception ex) { ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Callout failed: {0}\n", ex.Message); }
                // The summary appears only when at least one callout was placed. An exception
                // reports the failure but still falls through to Done.
                if (made > 0) ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Done — {0} callout(s) placed.\n", made);
                Done(onDone);   // icon batch continues here
            }, null);
        }
        // Erase every "LS callout" Group. Each callout sits in a native Group; erasing the MLEADER alone left the
        // Group record behind and it accumulated after every clear
        private static int UngroupCallouts(Database db, Transaction tr)
        {
            int erased = 0;
            try
            {
                // The dictionary is opened for write, but the matching ids are collected first and
                // erased after the loop, so entries are not erased while the dictionary is being
                // enumerated.
                var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite, false, true);
                var ids = new List<ObjectId>();
                foreach (DBDictionaryEntry en in gd)
                {
                    var grp = tr.GetObject(en.Value, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Group;
                    // Groups are matched by their exact Description. A group with the same members
                    // but any other description is kept.
                    if (grp != null && grp.Description == "LS callout") ids.Add(en.Value);
                }
                // A group that fails to erase is skipped and is not counted in the returned
                // number.
                foreach (var gid in ids) { try { ((DBObject)tr.GetObject(gid, OpenMode.ForWrite, false, true)).Erase(); erased++; } catch { } }
            }
            catch { }
            return erased;
        }
        // Every BLOCK the engine itself placed that carries NO callout entity within 0.6·TextHeight of it — a pure read (the
        // CALLOUTS scan's logic), shared so the ⟳ rewrite and the round-5 callouts-off cleanup target EXACTLY the same set
        public static List<ObjectId> UntaggedBlockIds(Database db, Transaction tr, HashSet<ObjectId> scope, out int total)
        { string f; return UntaggedBlockIds(db, tr, scope, out total, out f); }
        public static List<ObjectId> UntaggedBlockIds(Database db, Transaction tr, HashSet<ObjectId> scope, out int total, out string rollFail)
        { return UntaggedBlockIds(db, tr, scope, out total, out rollFail, false); }
        public static List<ObjectId> UntaggedBlockIds(Database db, Transaction tr, HashSet<ObjectId> scope, out int total, out string rollFail, bool readOnly)
        {
            total = 0; rollFail = null;
            var ids = new List<ObjectId>(); if (db == null || tr == null) return ids;
            // The read-only path takes the text height from the prefs because building the kit
            // here could create a layer on the calling document; both paths give the same Th that
            // sets the "near" radius below.
            double th = readOnly ? TextHeightDwg(db, LoadPrefs()) : BuildKit(db, tr, LoadCtx().P).Th;   // the read-only path (the sheets feed) must not create a layer on the calling document
            var ms = readOnly ? ModelSpaceRead(db, tr) : ModelSpace(db, tr);
            var tags = new List<Point3d>();
            var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var pend = new List<Pending>();
            foreach (ObjectId id in ms)
            {
                Entity e; try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null) continue;
                var ml = e as Autodesk.AutoCAD.DatabaseServices.MLeader;
                // Leaders are collected before any block is judged, because a tag may come after
                // its block in model space order; leaders never enter the pending list themselves.
                if (ml != null) { var ap = ReadCalloutArrow(ml); if (ap.HasValue) tags.Add(ap.Value); var h = LandscapeSuite.Annotation.BlockTagPlacer.OwnerHandle(ml); if (!string.IsNullOrEmpty(h)) covered.Add(h); try { if (IsBedTag(ml)) foreach (var mh in ReadTagMembers(ml)) covered.Add(mh); } catch { } continue; }   // an LS bed tag marks EVERY member it lists
                string pid, pname;
                if (!ReadPlant(e, out pid, out pname) || !(e is BlockReference)) continue;
                // Scope narrows only which blocks are judged. Tags outside the scope still count,
                // so a scoped block tagged from outside is not reported.
                if (scope != null && !scope.Contains(id)) continue;
                string hn = null; try { hn = e.Handle.ToString(); } catch { }
                pend.Add(new Pending { Pid = pid, Pname = pname, Arrow = EntityPoint(e), Id = id, Handle = hn });
            }
            // a count group's member points join the tag points
            AddCountGroupMemberPoints(db, tr, tags, out rollFail);
            // Total counts every Suite block in scope, tagged or not, so a caller can report "n of
            // total untagged".
            total = pend.Count;
            // A block counts as tagged by geometry only when a tag arrow sits within 0.6 text
            // heights on both X and Y, a square test, not a circle. For example, Th = 2.5 gives
            // near ≈ 1.5, so an arrow 1.4 off in X and 1.4 off in Y still counts. The 1e-6 lets an
            // arrow exactly on the edge count.
            double near = th * 0.6 + 1e-6;
            foreach (var x in pend)
            {
                // A block whose handle a tag names as its owner, or lists as a bed member, counts
                // as tagged even when no arrow lies near it.
                if (!string.IsNullOrEmpty(x.Handle) && covered.Contains(x.Handle)) continue;   // the marker names this exact block — the sweep decides "tagged" on the marker, never the geometry
                bool has = false;
                foreach (var t in tags) if (Math.Abs(t.X - x.Arrow.X) < near && Math.Abs(t.Y - x.Arrow.Y) < near) { has = true; break; }
                if (!has) ids.Add(x.Id);
            }
            return ids;
        }
    }
}
