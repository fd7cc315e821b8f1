/*
 * Gathers the active drawing's setting-out problems into health-page cards and answers the
 * "setout:" fix doors those cards carry. A pass opens one read-locked transaction and builds a
 * SetOutHealthRead from the setting-out reading, the planned follow moves and the untagged points.
 * Every registered reader then runs on that same transaction and may add rows to the read's More
 * list. RowsFor turns the read into Problem rows, and Problems keeps them per document name so a
 * pass that cannot read reuses them. Door splits a door string into name and argument and tries
 * the Doors table before its own cases, while OnSettle runs Follow unasked, once per distinct
 * plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>The health check's eyes on the coordinate points, and their doors.</summary>
    /// <remarks>
    /// The drawing is read once per pass for every family of setting-out problems.
    /// </remarks>
    public static class SetOutHealth
    {
        /// <summary>The room's name, and the producer cards' "which check said so".</summary>
        public const string Producer = "setout";

        /// <summary>
        /// Last rows produced per document name, matched case-insensitively; Problems falls back to
        /// them when a pass yields no fresh rows, and every access locks on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, List<Problem>> _last = new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Hands readings out through Now, which passes Read as the way to make a fresh one and
        /// learns whether the read was queued instead.
        /// </summary>
        private static readonly KeptReads<SetOutHealthRead> _kept = new KeptReads<SetOutHealthRead>(Producer);

        /// <summary>The readers run on each pass, in order.</summary>
        /// <remarks>
        /// A reader that throws is noted; the others still run.
        /// </remarks>
        internal static readonly List<Action<Database, Transaction, SetOutHealthRead, string>> Readers =
            new List<Action<Database, Transaction, SetOutHealthRead, string>>();

        /// <summary>The doors a setout: card can name, looked up before the built-in ones.</summary>
        internal static readonly Dictionary<string, Action<string, Document>> Doors =
            new Dictionary<string, Action<string, Document>>(StringComparer.Ordinal);

        /// <summary>
        /// Keys of follow plans OnSettle has already started; a key is added before Follow runs, so
        /// a plan whose run fails or leaves it unchanged is not started again, and nothing shown
        /// here clears the set.
        /// </summary>
        private static readonly HashSet<string> _tried = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Registration order is run order: the acts reader, then the checks reader, then the
        /// free-form reader below.
        /// </summary>
        static SetOutHealth()
        {
            Readers.Add(SetOutFromActs.HealthRead);
            // These door actions pass the active document at run time to the command, not the doc
            // argument, and turn the comma-joined argument into handles with Handles.
            Doors["follow1"] = (arg, doc) => ActCommands.Run("LSSETOUTFOLLOW",
                () => SetOutFromCommands.Follow(AcApp.DocumentManager.MdiActiveDocument, Handles(arg)));
            Doors["keep"] = (arg, doc) => ActCommands.Run("LSSETOUTKEEP",
                () => SetOutFromCommands.Keep(AcApp.DocumentManager.MdiActiveDocument, Handles(arg)));
            Doors["show"] = (arg, doc) => Show(doc, Handles(arg));
            Readers.Add(SetOutChecksDraw.HealthRead);
            Doors["setthem"] = (arg, doc) => SetOutWindow.Open(doc, Ids(doc, Handles(arg)));
            Doors["edge"] = (arg, doc) => ActCommands.Run("LSSOEDGE",
                () => ActCommands.MoveEdgeAct(AcApp.DocumentManager.MdiActiveDocument, arg));
            // One informational row counting free-form edges; its door joins the found items with
            // commas, which the show door splits back apart, so three edges give Times 3 and a
            // door of "setout:show:" plus three comma-separated entries.
            Readers.Add((db, tr, h, path) =>
            {
                var free = SetOutCurvesDraw.FreeForm(db, tr);
                if (free.Count == 0) return;
                var row = Row("freeform", Severity.Know, SetOutCurves.FreeFormHead(free.Count),
                    "Setting Out", "Free-Form Edges", path, null, null);
                row.Times = free.Count;
                row.Go = "show ▸";
                row.Door = "setout:show:" + string.Join(",", free.ToArray());
                h.More.Add(row);
            });
        }

        /// <summary>Drawing handles printed on a card, back onto live objects.</summary>
        internal static ObjectId[] Ids(Document doc, List<string> handles)
        {
            // Handles that no longer open are dropped without notice, so the array can be shorter
            // than the list; a null document or list gives an empty array.
            var ids = new List<ObjectId>();
            if (doc == null || handles == null) return ids.ToArray();
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var h in handles)
                {
                    var o = SetOutActs.OpenAny(doc.Database, tr, h, OpenMode.ForRead);
                    if (o != null) ids.Add(o.ObjectId);
                }
                tr.Commit();
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Null or empty text gives null, not an empty list, and empty pieces are removed, so
        /// "a,,b" yields two handles; Ids and Show treat null as nothing to do.
        /// </summary>
        internal static List<string> Handles(string arg)
        {
            return string.IsNullOrEmpty(arg) ? null : arg.Split(new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>Brings the named objects into view — the card's door.</summary>
        internal static void Show(Document doc, List<string> handles)
        {
            if (doc == null || handles == null || handles.Count == 0) return;
            try
            {
                var ids = new List<ObjectId>();
                var box = new Extents3d();
                bool any = false;
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var h in handles)
                    {
                        // Handles that do not open, or open to something that is not an entity,
                        // are skipped rather than failing the whole show.
                        var ent = SetOutActs.OpenAny(doc.Database, tr, h, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        ids.Add(ent.ObjectId);
                        Extents3d e;
                        if (SafeExtents.TryGet(ent, out e))
                        {
                            if (any) box.AddExtents(e); else { box = e; any = true; }
                        }
                    }
                    tr.Commit();
                }
                // Nothing is highlighted when none of the handles still opened to an entity.
                if (ids.Count == 0) return;
                Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip("Setting Out", ids.Count));
            }
            catch (Exception ex) { Fault.Note("SetOutHealth.Show", ex); }
        }

        /// <summary>
        /// Follow planning and tag checks only happen when the reading shows something; tagging
        /// only matters when the shown kinds include tags. Untagged anchors are kept by handle so
        /// TagThem can reopen them, while untagged things are only counted.
        /// </summary>
        private static SetOutHealthRead Read(Document doc)
        {
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var h = new SetOutHealthRead();
                h.Reading = SetOutRead.Read(doc.Database, tr);
                if (h.Reading.Shows != SetOutShows.None)
                {
                    h.Follow = SetOutActs.PlanFollow(doc.Database, tr, h.Reading);
                    if (Shows.HasTags(h.Reading.Shows))
                    {
                        var tagged = LandscapeSuite.Drawing.CoordTags.Tagged(doc.Database, tr);
                        foreach (var a in SetOutActs.Anchors(tr, h.Reading))
                            if (!tagged.Contains(a.Handle)) h.Untagged.Add(a.Handle);
                        foreach (var t in h.Reading.Things)
                            if (!tagged.Contains(t.Handle)) h.UntaggedThings++;
                    }
                }
                // Each reader is wrapped on its own, so one that throws is noted and the rest
                // still add their rows; an unsaved drawing with no filename passes an empty path.
                foreach (var r in Readers)
                {
                    try { r(doc.Database, tr, h, doc.Database.Filename ?? ""); }
                    catch (Exception ex) { Fault.Note("SetOutHealth — a reader", ex); }
                }
                tr.Commit();
                return h;
            }
        }

        /// <summary>Reads now when caution says so, from the kept reading when it may.</summary>
        private static SetOutHealthRead Now(Document doc, out bool queued)
        {
            // Both selectors give "ask" while auto-fix asks for this producer and "auto"
            // otherwise.
            return _kept.Get(doc, r =>
                AutoFix.Asks(Producer) ? "ask" : "auto",
                r => AutoFix.Asks(Producer) ? "ask" : "auto",
                Read, out queued);
        }

        /// <summary>
        /// Rows come out in a fixed order: the follow row, the untagged row, then every row the
        /// readers left in More.
        /// </summary>
        internal static List<Problem> RowsFor(SetOutHealthRead h, string path)
        {
            var rows = new List<Problem>();
            if (h == null) return rows;
            if (h.Follow != null && !h.Follow.Nothing)
            {
                // Times is the sum of all twelve planned changes; for example 2 junction moves, 1
                // made mark and 3 reprints give 6, shown as "Out of Step · 6".
                int times = h.Follow.Junctions.Moves.Count + h.Follow.Junctions.Makes.Count + h.Follow.Junctions.Gone.Count
                    + h.Follow.MoveMarks.Count + h.Follow.MakeMarks.Count + h.Follow.DropMarks.Count
                    + h.Follow.Reprint.Count + h.Follow.CentreMoves.Count + h.Follow.CentreGone.Count
                    + h.Follow.RunPointMoves.Count + h.Follow.RunPointGone.Count + h.Follow.DatumRedraw.Count;
                var row = Row("follow", Severity.Decide,
                    "Setting-Out Points Out of Step · " + times + " — "
                        + h.Follow.Words() + " Follow puts them where soft meets hard and on their things (LSSOP, one Ctrl+Z); a number is never given twice.",
                    "Setting-Out Points", "Out of Step", path, "Follow", "setout:follow");
                row.Times = times;
                // The take-out door is offered only when the plan would make or move marks.
                if (h.Follow.MakeMarks.Count + h.Follow.MoveMarks.Count > 0)
                    TakeOutDoor(row, "step");
                rows.Add(row);
            }
            if (h.Untagged.Count > 0)
            {
                var row = Row("untagged", Severity.Decide,
                    "Setting-Out Points Without a Tag · " + h.Untagged.Count +
                        " — this drawing shows tags; Tag Them lays their coordinate tags (LSCOORDTAG, one Ctrl+Z).",
                    "Setting-Out Points", "Without a Tag", path, "Tag Them", "setout:tag");
                row.Times = h.Untagged.Count;
                // The take-out door here depends on untagged things, not on the untagged anchors
                // counted above.
                if (h.UntaggedThings > 0)
                    TakeOutDoor(row, "untagged");
                rows.Add(row);
            }
            rows.AddRange(h.More);
            return rows;
        }

        internal static Problem Row(string kind, Severity sev, string text, string subject, string what,
            string path, string fix, string fixDoor)
        {
            // Every row shares the producer, the "fault" family and rank 45; the key is "setout:"
            // plus the kind, the row locates to the file only when a path is known, and the fix
            // word repeats the fix label.
            var row = new Problem
            {
                Producer = Producer, Family = "fault", Key = "setout:" + kind,
                Sev = sev, Rank = 45, Icon = "⚠", Text = text,
                Subject = subject, What = what, Path = path,
                Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Fix = fix, FixDoor = fixDoor, FixWord = fix
            };
            return row;
        }

        /// <summary>
        /// Gives a card the second door that takes the setting-out numbers off
        /// the points of the named row.
        /// </summary>
        internal static void TakeOutDoor(Problem pr, string row)
        {
            pr.Fix2Word = "Take Them Out";
            // The row name becomes the door argument, so "setout:takeout:step" reaches Door's
            // takeout case with arg "step".
            pr.Fix2Door = "setout:takeout:" + row;
            pr.Fix2Tip = "Takes the setting-out numbers off these points and erases their markers; the points stay as they are. Asks first; one Ctrl+Z.";
        }

        /// <summary>The drawing's setting-out problems, for the health page.</summary>
        public static void Problems(Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Problem> rows;
                // While the redo guard holds, the drawing is not read at all and only the last
                // rows for this document are shown, or none.
                if (RedoGuard.Holds())
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                else
                {
                    bool queued;
                    var h = Now(doc, out queued);
                    // A queued read gives null rows, which falls through to the last rows kept for
                    // this document.
                    rows = queued ? null : RowsFor(h, doc.Database.Filename ?? "");
                    if (rows != null) lock (_last) _last[doc.Name] = rows;
                    else lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                if (rows != null) foreach (var r in rows) list.Add(r);
            }
            catch (Exception ex)
            {
                // An Again exception is not noted as a fault, but still produces the blocking card
                // below.
                if (!(ex is HealthLive.Again)) Fault.Note("SetOutHealth — the drawing in front was not read", ex);
                list.Add(new Problem
                {
                    Producer = Producer, Family = "fault", Key = "err:setout",
                    Sev = Severity.Blocks, CouldNotRun = true, Rank = 90, Icon = "⛔",
                    Text = "the setting-out check could not read this drawing — " + ex.Message
                });
            }
        }

        /// <summary>Answers a card's fix door — the room answers its own.</summary>
        public static void Door(string door)
        {
            if (string.IsNullOrEmpty(door) || !door.StartsWith("setout:", StringComparison.Ordinal)) return;
            // The split stops at three parts, so colons in the argument survive: "setout:show:a:b"
            // gives name "show" and arg "a:b", while "setout:follow" gives a null arg.
            var bits = door.Split(new[] { ':' }, 3);
            string arg = bits.Length > 2 ? bits[2] : null;
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                Action<string, Document> seam;
                // A door registered under a built-in name would answer in its place, because the
                // table is searched first.
                if (Doors.TryGetValue(bits[1], out seam)) { seam(arg, doc); return; }
                switch (bits[1])
                {
                    case "follow":
                        ActCommands.Run("LSSOFOLLOW", () => SetOutActs.Follow(AcApp.DocumentManager.MdiActiveDocument, false));
                        break;
                    case "tag":
                        TagThem(doc);
                        break;
                    case "takeout":
                        ActCommands.Run("LSSOTAKEOUT", () => SetOutActs.TakeOut(AcApp.DocumentManager.MdiActiveDocument, arg));
                        break;
                    default: break;
                }
            }
            catch (Exception ex) { Fault.Note("SetOutHealth.Door " + door, ex); }
        }

        /// <summary>Tags points on the drawing the caller already opened — the one command's door.</summary>
        /// <remarks>
        /// The untagged points of the reading come first; without them, the picked
        /// points and blocks are used. The tag command is queued either way.
        /// </remarks>
        internal static void TagPoints(Document doc, ObjectId[] picked)
        {
            // Picked objects are used only when the reading has no untagged points; they must be
            // live, in this drawing, and points or block references.
            if (doc == null) return;
            var targets = new List<ObjectId>();
            bool queued;
            var h = Now(doc, out queued);
            if (h != null && h.Untagged.Count > 0) targets.AddRange(Ids(doc, h.Untagged));
            else if (picked != null) foreach (var id in picked)
                {
                    // Each id is tried on its own so one that throws is skipped without losing the
                    // rest.
                    try { if (!id.IsNull && !id.IsErased && id.Database == doc.Database
                            && (id.ObjectClass.DxfName == "POINT" || id.ObjectClass.DxfName == "INSERT"))
                            targets.Add(id); }
                    catch { }
                }
            // The tag command is sent even with no targets, leaving the choice of points to the
            // command itself.
            if (targets.Count > 0)
                doc.Editor.SetImpliedSelection(targets.ToArray());
            ActCommands.HandRibbonPick(doc);
            QueuedCommand.Mark();
            // The two leading cancel characters end any running command before LSCOORDTAG starts.
            doc.SendStringToExecute("\u0003\u0003_.LSCOORDTAG ", true, false, true);
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
            catch { }
        }

        /// <summary>
        /// Unlike TagPoints, nothing is queued when no untagged point still opens.
        /// </summary>
        private static void TagThem(Document doc)
        {
            // Through the same implied-selection door the ribbon command uses.
            bool queued;
            var h = Now(doc, out queued);
            if (h == null || h.Untagged.Count == 0) return;
            var ids = new List<ObjectId>();
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var handle in h.Untagged)
                {
                    var o = SetOutActs.OpenAny(doc.Database, tr, handle, OpenMode.ForRead);
                    if (o != null) ids.Add(o.ObjectId);
                }
                tr.Commit();
            }
            if (ids.Count == 0) return;
            doc.Editor.SetImpliedSelection(ids.ToArray());
            ActCommands.HandRibbonPick(doc);
            QueuedCommand.Mark();
            doc.SendStringToExecute("\u0003\u0003_.LSCOORDTAG ", true, false, true);
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
            catch { }
        }

        /// <summary>
        /// The quiet settle: when fixes run on their own and the drawing is free to
        /// write, Follow puts drifted points straight — at most once per standing of
        /// the same drawing.
        /// </summary>
        public static void OnSettle()
        {
            try
            {
                // Follow runs unasked only when fixes are automatic, a project is open, nothing is
                // busy or guarded, and the front drawing may be written.
                if (AutoFix.Asks(Producer)) return;
                if (Db.GetCurrentProject() == null) return;
                if (Quiescence.Busy() || RedoGuard.Holds() || DrawingLock.LockedHere() || CoordTags.IsBusy
                    || !ReadOnlyGate.MayWriteFront("Setting-Out Points Follow")) return;
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                bool queued;
                var h = Now(doc, out queued);
                // A queued read, or a plan with nothing to do, leaves the drawing alone.
                if (queued || h == null || h.Follow == null || h.Follow.Nothing) return;
                // The key joins document name, the plan's words and each made junction's
                // coordinates in round-trip "R" format, e.g. "A.dwg|words|1.5;2", so plans
                // differing only in made points still count as new.
                string key = doc.Name + "|" + h.Follow.Words()
                    + "|" + string.Join(",", h.Follow.Junctions.Makes.Select(m => m.X.ToString("R") + ";" + m.Y.ToString("R")).ToArray());
                if (!_tried.Add(key)) return;
                // This passes true to Follow, where the door's follow case passes false.
                ActCommands.Run("LSSOFOLLOW", () =>
                    SetOutActs.Follow(AcApp.DocumentManager.MdiActiveDocument, true));
            }
            catch (Exception ex) { Fault.Note("SetOutHealth.OnSettle", ex); }
        }
    }
}
