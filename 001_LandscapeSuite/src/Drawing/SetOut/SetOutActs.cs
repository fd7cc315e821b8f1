using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>
    /// The side-effect bodies of the setting-out points (LSSOP): number the picked things and
    /// spots, keep the markers and junction points in step with the drawing (Follow), switch
    /// what the drawing shows, renumber, and take numbers out. The wording and the numbering
    /// rules are the Core's; this side reads and writes the drawing.
    /// </summary>
    public static class SetOutActs
    {
        /// <summary>What LSSOP was asked to number, gathered before anything is written.</summary>
        public sealed class MarkRequest
        {
            /// <summary>The turn of the screen, so new markers read the way the surveyor sits.</summary>
            public double Turn;
            /// <summary>Picked points and blocks.</summary>
            public readonly List<ObjectId> Things = new List<ObjectId>();
            /// <summary>Clicked spots with nothing under them — each becomes a point of its own.</summary>
            public readonly List<Point3d> Spots = new List<Point3d>();
            /// <summary>What the drawing shows from now on; null leaves it as it is.</summary>
            public SetOutShows? NewShows;
            /// <summary>The coordinate system the first tags read in, when the drawing has none.</summary>
            public CoordSystem NewSystem;
        }

        /// <summary>One line on the command line, noted as the act it reports.</summary>
        public static void Say(Document doc, string line)
        {
            if (doc == null || string.IsNullOrEmpty(line)) return;
            try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n"); }
            catch { }
            try { Fault.Act("setting out › " + line); }
            catch { }
        }

        /// <summary>
        /// The object a stored handle names, opened in the given mode; null when the handle does
        /// not read, names nothing, or names an erased object.
        /// </summary>
        public static DBObject OpenAny(Database db, Transaction tr, string handle, OpenMode mode)
        {
            if (db == null || tr == null || string.IsNullOrEmpty(handle)) return null;
            long v;
            if (!long.TryParse(handle.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return null;
            try
            {
                ObjectId id;
                if (!db.TryGetObjectId(new Handle(v), out id) || id.IsNull || id.IsErased) return null;
                return tr.GetObject(id, mode);
            }
            catch { return null; }
        }

        /// <summary>
        /// Every setting-out point a coordinate tag belongs on: each numbered thing, and each
        /// numbered marker that is a point by itself (a junction, a spot, a run point, a centre).
        /// A marker drawn on a thing ('M') is the thing's, so the thing is tagged and not it.
        /// </summary>
        public static List<CoordAnchor> Anchors(Transaction tr, SetOutReading r)
        {
            var list = new List<CoordAnchor>();
            if (tr == null || r == null) return list;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in r.Things)
            {
                if (t.Id.IsNull || t.Id.IsErased) continue;
                var a = CoordTags.AnchorOf(tr.GetObject(t.Id, OpenMode.ForRead) as Entity);
                if (a != null && seen.Add(a.Handle)) list.Add(a);
            }
            foreach (var m in r.Markers)
            {
                if (m.Mark == null || m.Mark.Kind == 'M' || m.Mark.Number <= 0) continue;
                if (m.Id.IsNull || m.Id.IsErased) continue;
                var a = CoordTags.AnchorOf(tr.GetObject(m.Id, OpenMode.ForRead) as Entity);
                if (a != null && seen.Add(a.Handle)) list.Add(a);
            }
            return list;
        }

        /// <summary>The coordinate tags in the model space that stand on one of the setting-out points.</summary>
        public static List<ObjectId> TagsOnPoints(Database db, Transaction tr, SetOutReading r)
        {
            var ids = new List<ObjectId>();
            if (db == null || tr == null || r == null) return ids;
            var points = new HashSet<string>(Anchors(tr, r).Select(a => a.Handle), StringComparer.OrdinalIgnoreCase);
            if (points.Count == 0) return ids;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                string cls;
                try { cls = id.ObjectClass.DxfName; } catch { continue; }
                if (cls != "MULTILEADER") continue;
                var ml = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ml == null || ml.IsErased) continue;
                var c = CoordStamp.Decode(CalloutPlacer.ReadCoordWords(ml, CoordStamp.App));
                if (c != null && !string.IsNullOrEmpty(c.Anchor) && points.Contains(c.Anchor)) ids.Add(id);
            }
            return ids;
        }

        // ------------------------------------------------------------ follow

        /// <summary>
        /// What Follow would do to the drawing as read: junction points where soft meets hard,
        /// each numbered thing's marker on its thing, the numbers printed as they are, the arc
        /// centres, run points and datum dimensions. Nothing is written.
        /// </summary>
        public static FollowPlan PlanFollow(Database db, Transaction tr, SetOutReading r)
        {
            var p = new FollowPlan();
            if (db == null || tr == null || r == null) return p;
            double mmPerU = r.MmPerU > 0 ? r.MmPerU : 1000d;
            // One millimetre in drawing units, the tolerance every setting-out reading uses.
            double tol = 1.0 / mmPerU;
            p.Hidden = !Shows.HasTable(r.Shows);
            p.HighWater = r.HighWater;
            bool setOut = r.Shows != SetOutShows.None;

            // ---- the junction points: soft meeting hard ----
            var marked = r.Markers.Where(m => m.Mark.Kind == 'J').Select(m => new MarkedJunction
            {
                Number = m.Mark.Number, X = m.X, Y = m.Y, Handle = m.Handle,
                Soft = m.Mark.Soft ?? "", Hard = m.Mark.Hard ?? ""
            }).ToList();
            // A drawing that is not set out gets no junction points of its own accord.
            if (setOut || marked.Count > 0)
            {
                var g = SetOutRead.ReadGround(db, tr, mmPerU);
                var found = setOut ? SetOutGeom.AllJunctions(g.Soft, g.Hard, tol) : new List<Junction>();
                p.Junctions = JunctionFollow.Plan(marked, found, r.HighWater, r.Numbers(), tol);
                p.HighWater = Math.Max(p.HighWater, p.Junctions.HighWater);
            }

            // ---- each numbered thing's marker, on its thing ----
            var things = new Dictionary<string, SetOutThing>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in r.Things) things[t.Handle] = t;
            var marks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in r.Markers.Where(x => x.Mark.Kind == 'M'))
            {
                SetOutThing t;
                // A marker whose thing is gone or no longer numbered goes; a second marker on one
                // thing goes too, so each thing wears exactly one.
                if (!things.TryGetValue(m.Mark.Of ?? "", out t) || !marks.Add(t.Handle)) { p.DropMarks.Add(m); continue; }
                if (Math.Abs(m.X - t.X) > tol || Math.Abs(m.Y - t.Y) > tol)
                    p.MoveMarks.Add(new KeyValuePair<SetOutThing, SetOutMarker>(t, m));
            }
            if (setOut)
                foreach (var t in r.Things)
                    if (!marks.Contains(t.Handle)) p.MakeMarks.Add(t);

            // ---- the numbers as printed ----
            var dropped = new HashSet<SetOutMarker>(p.DropMarks);
            var gone = new HashSet<string>(p.Junctions.Gone.Select(j => j.Handle), StringComparer.OrdinalIgnoreCase);
            foreach (var m in r.Markers)
            {
                if (dropped.Contains(m) || gone.Contains(m.Handle)) continue;
                int n = m.Mark.Number;
                SetOutThing t;
                if (m.Mark.Kind == 'M' && things.TryGetValue(m.Mark.Of ?? "", out t)) n = t.Number;
                string text = SetOutMarks.Num(n);
                if (!string.Equals(m.Shown ?? "", text, StringComparison.Ordinal) || m.Hidden != p.Hidden
                    || m.Mark.Number != n)
                    p.Reprint.Add(new KeyValuePair<SetOutMarker, string>(m, text));
            }

            // ---- the curves' centres, the runs' points, the datum pairs ----
            SetOutCurvesDraw.PlanCentres(db, tr, r, p, tol);
            SetOutCurvesDraw.PlanRunPoints(db, tr, r, p, tol);
            SetOutDatumDraw.Plan(db, tr, r, p, tol);
            return p;
        }

        /// <summary>Does what the plan says, inside the caller's transaction.</summary>
        public static void ApplyFollow(Database db, Transaction tr, FollowPlan p, double turn)
        {
            if (db == null || tr == null || p == null) return;
            // ---- junctions ----
            foreach (var mv in p.Junctions.Moves)
            {
                var br = OpenAny(db, tr, mv.Handle, OpenMode.ForWrite) as BlockReference;
                if (br == null) continue;
                SetOutMarks.MoveTo(br, mv.X, mv.Y);
                var mark = new SetOutMark { Kind = 'J', Number = mv.Number, Soft = mv.Soft ?? "", Hard = mv.Hard ?? "" };
                SetOutStore.SetWords(db, tr, br, SetOutMark.App, mark.Words(), "a setting-out junction point");
            }
            foreach (var mk in p.Junctions.Makes)
            {
                var mark = new SetOutMark { Kind = 'J', Number = mk.Number, Soft = mk.Soft ?? "", Hard = mk.Hard ?? "" };
                SetOutMarks.Draw(db, tr, mk.X, mk.Y, turn, SetOutMarks.Num(mk.Number), p.Hidden, mark);
            }
            foreach (var g in p.Junctions.Gone) Erase(OpenAny(db, tr, g.Handle, OpenMode.ForWrite));

            // ---- the things' markers ----
            foreach (var kv in p.MoveMarks)
            {
                var br = tr.GetObject(kv.Value.Id, OpenMode.ForWrite) as BlockReference;
                if (br != null && !br.IsErased) SetOutMarks.MoveTo(br, kv.Key.X, kv.Key.Y);
            }
            foreach (var t in p.MakeMarks)
            {
                var mark = new SetOutMark { Kind = 'M', Number = t.Number, Of = t.Handle };
                SetOutMarks.Draw(db, tr, t.X, t.Y, turn, SetOutMarks.Num(t.Number), p.Hidden, mark);
            }
            foreach (var m in p.DropMarks) Erase(tr.GetObject(m.Id, OpenMode.ForWrite));

            // ---- the numbers printed again ----
            foreach (var kv in p.Reprint)
            {
                var br = tr.GetObject(kv.Key.Id, OpenMode.ForRead) as BlockReference;
                if (br == null || br.IsErased) continue;
                SetOutMarks.SetShown(tr, br, kv.Value, p.Hidden);
                int n;
                if (!int.TryParse(kv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) n = 0;
                // The number the marker carries follows the one it prints.
                if (kv.Key.Mark.Number != n)
                {
                    var mark = SetOutMark.Parse(kv.Key.Mark.Words());
                    mark.Number = n;
                    SetOutStore.SetWords(db, tr, br, SetOutMark.App, mark.Words(), "a setting-out marker");
                }
            }

            SetOutCurvesDraw.ApplyCentres(db, tr, p);
            SetOutCurvesDraw.ApplyRunPoints(db, tr, p);
            SetOutDatumDraw.Apply(db, tr, p);
            // The stored high water only rises.
            if (p.HighWater > SetOutStore.HighWater(db, tr)) SetOutStore.SetHighWater(db, tr, p.HighWater);
        }

        private static void Erase(DBObject o)
        {
            if (o == null || o.IsErased) return;
            if (!o.IsWriteEnabled) o.UpgradeOpen();
            o.Erase();
        }

        /// <summary>
        /// LSSOFOLLOW: puts every setting-out point back in step as one act. Quiet (the settle's
        /// own run) says nothing when there was nothing to do. Returns the changes made.
        /// </summary>
        public static int Follow(Document doc, bool quiet)
        {
            if (doc == null) return 0;
            double turn = SetOutMarks.UcsTurn(doc.Editor);
            string words = null;
            int times = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                var p = PlanFollow(d.Database, tr, SetOutRead.Read(d.Database, tr));
                if (p.Nothing) return;
                words = p.Words();
                times = p.Junctions.Moves.Count + p.Junctions.Makes.Count + p.Junctions.Gone.Count
                    + p.MoveMarks.Count + p.MakeMarks.Count + p.DropMarks.Count + p.Reprint.Count
                    + p.CentreMoves.Count + p.CentreGone.Count + p.RunPointMoves.Count + p.RunPointGone.Count
                    + p.DatumRedraw.Count;
                ApplyFollow(d.Database, tr, p, turn);
            });
            if (words == null)
            {
                if (!quiet) Say(doc, "every setting-out point stands where it should — nothing to follow.");
                return 0;
            }
            Say(doc, "Follow: " + words + " One Ctrl+Z takes it back.");
            return times;
        }

        // ------------------------------------------------------------ LSSOP

        /// <summary>
        /// Numbers the picked things that have no number, makes a point of each clicked spot,
        /// and then brings the markers and junction points into step. Returns the anchors of the
        /// points it handled; <paramref name="line"/> says what was done.
        /// </summary>
        public static List<CoordAnchor> WriteMarks(Database db, Transaction tr, MarkRequest q, out string line)
        {
            var anchors = new List<CoordAnchor>();
            line = "nothing numbered";
            if (db == null || tr == null || q == null) return anchors;
            if (q.NewShows.HasValue) SetOutStore.SetShows(db, tr, q.NewShows.Value);
            var r = SetOutRead.Read(db, tr);
            int hw = r.HighWater;
            var inUse = r.Numbers();
            var given = new List<int>();
            int had = 0, spots = 0;
            var done = new HashSet<ObjectId>();
            foreach (var id in q.Things)
            {
                if (id.IsNull || id.IsErased || !done.Add(id)) continue;
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                // A thing that already has a number keeps it; numbers are never handed out twice.
                if (SetOutStore.NumberOf(e) > 0) had++;
                else
                {
                    int n = SpNumbers.Next(hw, inUse);
                    hw = n; inUse.Add(n); given.Add(n);
                    SetOutStore.SetNumber(db, tr, e, n);
                }
                var a = CoordTags.AnchorOf(e);
                if (a != null) anchors.Add(a);
            }
            bool hidden = !Shows.HasTable(SetOutStore.ShowsOf(db, tr));
            foreach (var s in q.Spots)
            {
                int n = SpNumbers.Next(hw, inUse);
                hw = n; inUse.Add(n); given.Add(n);
                var id = SetOutMarks.Draw(db, tr, s.X, s.Y, q.Turn, SetOutMarks.Num(n), hidden,
                    new SetOutMark { Kind = 'S', Number = n });
                spots++;
                var a = CoordTags.AnchorOf(tr.GetObject(id, OpenMode.ForRead) as Entity);
                if (a != null) anchors.Add(a);
            }
            if (hw > SetOutStore.HighWater(db, tr)) SetOutStore.SetHighWater(db, tr, hw);

            // A fresh read, so the plan sees the numbers just written.
            var p = PlanFollow(db, tr, SetOutRead.Read(db, tr));
            ApplyFollow(db, tr, p, q.Turn);

            var parts = new List<string>();
            int things = given.Count - spots;
            if (things > 0) parts.Add(things + " point" + (things == 1 ? "" : "s") + " numbered");
            if (spots > 0) parts.Add(spots + " spot" + (spots == 1 ? "" : "s") + " made a point");
            if (given.Count > 0)
                parts.Add((given.Count == 1 ? "number " + SetOutMarks.Num(given[0])
                    : "numbers " + SetOutMarks.Num(given.Min()) + "–" + SetOutMarks.Num(given.Max())));
            if (had > 0) parts.Add(had + " already numbered, kept");
            if (p.Junctions.Makes.Count > 0)
                parts.Add(p.Junctions.Makes.Count + " junction point" + (p.Junctions.Makes.Count == 1 ? "" : "s") + " where soft meets hard");
            if (parts.Count > 0) line = string.Join(" · ", parts.ToArray());
            return anchors;
        }

        /// <summary>
        /// Opens one undo level, runs the body (the marks), then lays the coordinate tags on the
        /// anchors it hands back (with none, keeps the system chosen), inside that level: the whole act is one Ctrl+Z. A tag run the
        /// person cancels takes the marks back with it.
        /// </summary>
        public static async Task RunWithTagsHere(Document doc, string command,
            Func<Document, List<CoordAnchor>> body, CoordSystem newSystem)
        {
            if (doc == null || body == null) return;
            if (CoordTags.IsBusy)
            {
                Say(doc, "another tagging command is still running — nothing was changed. Finish or cancel it (Esc) and try again.");
                return;
            }
            var ed = doc.Editor;
            bool ug = await UndoGroup.Open(ed);
            var req = new CoordTags.Request { Command = command ?? "LSSOP", NewSystem = newSystem, Bracketed = ug };
            try
            {
                var anchors = body(doc);
                if (anchors != null && anchors.Count > 0)
                {
                    req.Picked = anchors;
                    await CoordTags.RunInside(doc, req);
                }
                else if (newSystem != null)
                    CommandBridge.RunInDocument((d, tr) => CoordTags.WriteSystem(d.Database, tr, newSystem));
            }
            catch (Exception ex) { Fault.Note("SetOutActs.RunWithTagsHere — " + command, ex); }
            finally { await UndoGroup.Close(ed, ug); }
            if (req.Cancelled && ug)
            {
                try
                {
                    await SuiteUndo.Async(ed, "_.U");
                    Say(doc, req.Command + " cancelled — nothing of it is left in the drawing.");
                }
                catch (Exception ex) { Fault.Note("SetOutActs — the U that cancels " + command, ex); }
            }
        }

        // ------------------------------------------------------------ shows

        /// <summary>
        /// Records what the drawing shows and prints the markers' numbers to match (a table needs
        /// them; tags alone do not). With <paramref name="drop"/>, the coordinate tags on the
        /// setting-out points are erased; returns how many were.
        /// </summary>
        public static int WriteShows(Database db, Transaction tr, SetOutShows to, bool drop)
        {
            if (db == null || tr == null) return 0;
            SetOutStore.SetShows(db, tr, to);
            var r = SetOutRead.Read(db, tr);
            bool hidden = !Shows.HasTable(to);
            foreach (var m in r.Markers)
            {
                var br = tr.GetObject(m.Id, OpenMode.ForRead) as BlockReference;
                if (br != null && !br.IsErased) SetOutMarks.SetShown(tr, br, m.Shown, hidden);
            }
            int dropped = 0;
            if (drop)
                foreach (var id in TagsOnPoints(db, tr, r))
                {
                    var e = tr.GetObject(id, OpenMode.ForWrite);
                    if (e.IsErased) continue;
                    e.Erase(); dropped++;
                }
            return dropped;
        }

        // ------------------------------------------------------------ renumber

        /// <summary>The renumber the drawing's points would take: 1 to n, no gap.</summary>
        public static SpNumbers.RenumberPlan PlanRenumber(SetOutReading r)
        {
            return SpNumbers.Renumber(r == null ? null : r.Numbers());
        }

        /// <summary>
        /// Writes the renumber: every thing and marker whose number is in the plan takes its new
        /// one, the printed numbers follow, and the counter is set to the plan's. Returns the
        /// points changed.
        /// </summary>
        public static int WriteRenumber(Database db, Transaction tr, SpNumbers.RenumberPlan plan)
        {
            if (db == null || tr == null || plan == null || plan.Nothing) return 0;
            var r = SetOutRead.Read(db, tr);
            int changed = 0, to;
            var now = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in r.Things)
            {
                now[t.Handle] = t.Number;
                if (!plan.Map.TryGetValue(t.Number, out to)) continue;
                var e = tr.GetObject(t.Id, OpenMode.ForWrite);
                SetOutStore.SetNumber(db, tr, e, to);
                now[t.Handle] = to;
                changed++;
            }
            bool hidden = !Shows.HasTable(r.Shows);
            foreach (var m in r.Markers)
            {
                int n = m.Mark.Number;
                bool own = m.Mark.Kind != 'M';
                if (own) { if (!plan.Map.TryGetValue(n, out to)) continue; }
                else if (!now.TryGetValue(m.Mark.Of ?? "", out to) || to == n) continue;
                var br = tr.GetObject(m.Id, OpenMode.ForWrite) as BlockReference;
                if (br == null || br.IsErased) continue;
                var mark = SetOutMark.Parse(m.Mark.Words());
                mark.Number = to;
                SetOutStore.SetWords(db, tr, br, SetOutMark.App, mark.Words(), "a setting-out marker");
                SetOutMarks.SetShown(tr, br, SetOutMarks.Num(to), hidden);
                // A marker on a thing carries the thing's number; the thing was counted already.
                if (own) changed++;
            }
            SetOutStore.SetHighWater(db, tr, plan.HighWater);
            return changed;
        }

        // ------------------------------------------------------------ take out

        /// <summary>
        /// Take Them Out: the setting-out numbers come off the points of the named health row
        /// ("step": the points whose markers are out of step; "untagged": the numbered things
        /// without a coordinate tag; otherwise a comma list of handles), and the markers and
        /// marks drawn for them are erased. Asks first; one Ctrl+Z.
        /// </summary>
        public static void TakeOut(Document doc, string row)
        {
            if (doc == null) return;
            var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int marks = 0;
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var db = doc.Database;
                var r = SetOutRead.Read(db, tr);
                if (row == "step")
                {
                    var p = PlanFollow(db, tr, r);
                    foreach (var t in p.MakeMarks) handles.Add(t.Handle);
                    foreach (var kv in p.MoveMarks) handles.Add(kv.Key.Handle);
                }
                else if (row == "untagged")
                {
                    var tagged = CoordTags.Tagged(db, tr);
                    foreach (var t in r.Things) if (!tagged.Contains(t.Handle)) handles.Add(t.Handle);
                }
                else if (!string.IsNullOrEmpty(row))
                    foreach (var h in row.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        if (r.Things.Any(t => string.Equals(t.Handle, h.Trim(), StringComparison.OrdinalIgnoreCase)))
                            handles.Add(h.Trim());
                marks = MarksFor(db, tr, handles).Count;
                tr.Commit();
            }
            if (handles.Count == 0) { Say(doc, "no setting-out point to take out — nothing changed."); return; }

            var pk = new PromptKeywordOptions("\n" + Brand.LinePrefix + " " + SpTakeOut.Question(handles.Count, marks) + " [Yes/No] <No>: ");
            pk.Keywords.Add("Yes"); pk.Keywords.Add("No"); pk.Keywords.Default = "No";
            pk.AllowNone = true; pk.AppendKeywordsToMessage = false;
            var ans = doc.Editor.GetKeywords(pk);
            // Only an explicit Yes takes anything out.
            if (ans.Status != PromptStatus.OK || ans.StringResult != "Yes")
            { Say(doc, "kept — the setting-out numbers stay."); return; }

            int points = 0, erased = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                foreach (var id in MarksFor(db, tr, handles)) { Erase(tr.GetObject(id, OpenMode.ForWrite)); erased++; }
                foreach (var h in handles)
                {
                    var o = OpenAny(db, tr, h, OpenMode.ForRead);
                    if (o != null && SetOutStore.TakeOut(db, tr, o)) points++;
                }
            });
            Say(doc, SpTakeOut.Line(points, erased));
        }

        /// <summary>The markers and marks drawn for the named points (their OF: names one of them).</summary>
        private static List<ObjectId> MarksFor(Database db, Transaction tr, ICollection<string> handles)
        {
            var ids = new List<ObjectId>();
            if (handles == null || handles.Count == 0) return ids;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var o = tr.GetObject(id, OpenMode.ForRead);
                if (o == null || o.IsErased) continue;
                var of = SpTakeOut.MarkOf(SetOutStore.Words(o, SetOutMark.App));
                if (of != null && handles.Contains(of)) ids.Add(id);
            }
            return ids;
        }
    }
}
