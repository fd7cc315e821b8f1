using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lighting;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Parts;
using LandscapeSuite.Drawing.Types;
using LandscapeSuite.UI;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing.Types
{
    /// <summary>Pieces follow their size, read from the open drawing and only ever moved.</summary>
    public static class SizeHealth
    {
        /// <summary>The 'keep' key of the units this check wrote, to line them up with the rest.</summary>
        public const string Producer = "sizes";

        /// <summary>What the two project stamps promise.</summary>
        static string Extra()
        {
            // Both stamps go into one string, so a change to either the library or the follow
            // stamp makes a kept reading no longer match. If either stamp throws, the result is an
            // empty string rather than a fault.
            try { return Db.LibraryStamp + "|" + SizeFollow.Stamp; }
            catch { return ""; }
        }

        /// <summary>The kept reading's part of the key: the saved path, which the key has
        /// ever named the drawing by, so an old unit written under it reads again whole.</summary>
        static string Saved(Document doc)
        { try { return DrawingPath.Saved(doc.Name) ?? doc.Name; } catch { return doc.Name; } }

        // The rows last made for each drawing, handed out again while a new read may not run.
        static readonly Dictionary<string, List<Problem>> _last =
            new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept readings are held per drawing under the producer key "sizes". A kept reading is
        /// handed back only while its extra string still equals the one in force now.
        /// </summary>
        static readonly KeptReads<Kept> _kept = new KeptReads<Kept>("sizes");
        /// <summary>
        /// This holds the extra string in force when each drawing was last read, keyed by document
        /// name. Now compares it against the current one to decide whether the kept reading still
        /// holds.
        /// </summary>
        static readonly Dictionary<string, string> _extraOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal sealed class Kept
        {
            public SizeFollow.Reading Follow;
            public List<TypeFollow.NowClash> Clashes = new List<TypeFollow.NowClash>();
            public List<TypeFollow.Unstamped> Unstamped = new List<TypeFollow.Unstamped>();
            public NotAsSizeRead.Reading Drift;
            public FurnLevelAct.Reading Level;
            public FurnFixAct.Reading Fix;
            public FurnPlazaAct.Reading Plaza;
            public LightInkDefs.Reading Lights;
            public string Unit = "";
            public double MmPerU = 1;
        }

        // The read under the current library and the current pieces.
        static Kept Read(Document doc)
        {
            // Every reading below is tried on its own, so one failing reader leaves its field
            // null, or an empty list, while the rest still fill.
            var k = new Kept();
            using (UndoGroup.ReadLock(doc))
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The follow and drift reads are not wrapped, so a throw from either aborts
                    // the whole read.
                    k.Follow = SizeFollow.Read(doc.Database, tr, Saved(doc));
                    k.Drift = NotAsSizeRead.Read(doc.Database, tr, Saved(doc));
                    try { k.Unstamped = SizePieces.Unstamped(doc.Database, tr); }
                    catch (System.Exception ex) { Fault.Note("SizeHealth — the pieces not yet known by their size were not read", ex); }
                    try { k.Level = FurnLevelAct.Read(doc.Database, tr); }
                    catch (System.Exception ex) { Fault.Note("SizeHealth — the furniture detail levels were not read", ex); }
                    try { k.Fix = FurnFixAct.Read(doc.Database, tr); }
                    catch (System.Exception ex) { Fault.Note("SizeHealth — the furniture fixings were not read on their ground", ex); }
                    try { k.Plaza = FurnPlazaAct.Read(doc.Database, tr); }
                    catch (System.Exception ex) { Fault.Note("SizeHealth — the plaza checks' pieces and trees were not read", ex); }
                    try { k.Lights = LightInkDefs.Read(doc.Database, tr); }
                    catch (System.Exception ex) { Fault.Note("SizeHealth — the lights' sizes were not read against the scale", ex); }
                    // The transaction only reads, but committing rather than aborting keeps the
                    // close of the transaction cheap.
                    tr.Commit();
                }
                // The clash judgement runs outside the transaction but still under the read lock,
                // since it opens its own view of the document.
                try { k.Clashes = SizeFollow.NowClashes(doc); }
                catch (System.Exception ex) { Fault.Note("SizeHealth — what now comes too close was not judged", ex); }
            }
            k.Unit = ThumbnailService.UnitShortOf(doc.Database) ?? "";
            k.MmPerU = ThumbnailService.MmPerUnitOf(doc.Database);
            // This is recorded only after a read finishes, so a read that throws leaves the
            // previous extra in place and the kept reading keeps its older key.
            _extraOf[doc.Name ?? ""] = Extra();
            return k;
        }

        /// <summary>What is looked at for, off the stash or right now with the library
        /// already lit: the panel opening as well as the background tick can wait. Queued
        /// and absent, never the read passed in its place.</summary>
        static Kept Now(Document doc, out bool queued)
        {
            // The extra string is taken once, before the call, so both sides of the comparison use
            // the stamps as they stood when the call began.
            string extraNow = Extra();
            return _kept.Get(doc, r => extraNow, r =>
                { string e; return _extraOf.TryGetValue(doc.Name ?? "", out e) ? e : ""; },
                Read, out queued);
        }

        /// <summary>The readings as the pass shows them, the door to each bound in.</summary>
        static List<Problem> RowsOf(Document doc, Kept k)
        {
            var list = new List<Problem>();
            // A null reading yields no rows rather than a fault.
            if (k == null) return list;
            if (k.Follow != null)
                foreach (TypeFollow.Stale s in k.Follow.Stale)
                {
                    Problem fr = TypeFollow.FollowRow(s);
                    if (fr != null) list.Add(fr);
                }
            // Stamp, clash and plaza rows are produced even when their readers failed. The row
            // builders are given the empty lists and decide for themselves whether a row is due.
            Problem st = TypeFollow.StampRow(Saved(doc), k.Unstamped);
            if (st != null) list.Add(st);
            Problem c = TypeFollow.ClashRow(Saved(doc), k.Clashes, k.Unit, k.MmPerU);
            if (c != null) list.Add(c);
            if (k.Drift != null) list.AddRange(NotAsSize.Rows(k.Drift.Path, k.Drift.Found));
            if (k.Level != null)
            {
                Problem d = FurnRows.DetailRow(Saved(doc), k.Level.Now, k.Level.Den, k.Level.Stale);
                if (d != null) list.Add(d);
            }
            if (k.Fix != null)
            {
                Problem fr = FurnRows.RootRow(Saved(doc), k.Fix.Root);
                if (fr != null) list.Add(fr);
                Problem fs = FurnRows.SoftRow(Saved(doc), k.Fix.Soft);
                if (fs != null) list.Add(fs);
            }
            if (k.Lights != null)
            {
                Problem lr = LightScale.Row(Saved(doc), k.Lights.Den, k.Lights.Stale);
                if (lr != null) list.Add(lr);
            }
            if (k.Plaza != null)
                list.AddRange(PlazaRows(Saved(doc), k.Plaza.Pieces, k.Plaza.Trees, k.Unit, k.MmPerU,
                    SiteUseRules.Resolve(), PartCheckRules.Resolve()));
            return list;
        }

        /// <summary>The plaza's readings against the two rule books, the checks every house
        /// draws and the plaza ones: the mix of the seats, and the trunks and parts drawn
        /// right. Decides off the pieces' checks as the caller read them, straight against
        /// the rules as handed in: no file, no pass of the lines, a door into no unit.</summary>
        public static List<Problem> PlazaRows(string path, List<PlazaPiece> pieces, List<PlazaTree> trees,
            string unit, double mmPerU, SiteUseRules su, PartCheckRules pc)
        {
            var list = new List<Problem>();
            // With no pieces, no rows are produced, not even a trunk row based on the trees alone.
            if (pieces == null) return list;
            su = su ?? new SiteUseRules();
            // Each piece's checks are replaced in place under the rule book passed in, so the mix,
            // trunk and parts findings below all use the same checks.
            foreach (PlazaPiece p in pieces) p.Checks = PartChecks.Run(p.Lay, pc);
            PlazaChecks.MixFinding m = PlazaChecks.Mix(pieces, su.SeatMix, su.SeatHLoMm, su.SeatHHiMm);
            Problem mr = PlazaChecks.MixRow(path, m, su.SeatHLoMm, su.SeatHHiMm);
            if (mr != null) list.Add(mr);
            // The trunk need is converted into drawing units. For example, with TrunkMm = 600 and
            // 25.4 mm per unit, need comes to about 23.6 units. A scale of zero or below counts as
            // 1.
            double per = mmPerU > 0 ? mmPerU : 1, need = su.TrunkMm / per;
            Problem tr = PlazaChecks.TrunkRow(path, PlazaChecks.Trunks(pieces, trees, need), need, per);
            if (tr != null) list.Add(tr);
            Problem pr = PlazaChecks.PartsRow(path, PlazaChecks.Parts(pieces));
            if (pr != null) list.Add(pr);
            return list;
        }

        /// <summary>The pass's reading, the drawing in front as the pass still has it or a
        /// new one. A stamp left out is what those pieces lack, not a fault of the pass.</summary>
        public static void Problems(Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Problem> rows;
                // While the redo guard holds, no new read may start, so the rows last made for
                // this drawing are shown instead. If there are none, nothing is shown.
                if (RedoGuard.Holds())
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                else
                {
                    bool queued;
                    Kept k = Now(doc, out queued);
                    // A queued read gives no rows of its own. In that case the previous rows are
                    // shown until the read finishes, so the panel does not blank out.
                    rows = queued || k == null ? null : RowsOf(doc, k);
                    // Access to _last is locked, since the pass and the settle tick can both reach
                    // it.
                    if (rows != null) lock (_last) _last[doc.Name] = rows;
                    else lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                if (rows != null) foreach (Problem r in rows) list.Add(r);
            }
            catch (System.Exception ex)
            {
                // HealthLive.Again is not logged, but it still adds the could-not-run row so the
                // panel shows the check as blocked.
                if (!(ex is HealthLive.Again))
                    Fault.Note("SizeHealth — the drawing in front was not read", ex);
                list.Add(new Problem
                {
                    Producer = Producer, Family = "fault", Key = "err:sizes",
                    Sev = Severity.Blocks, CouldNotRun = true, Rank = 90, Icon = "⛔",
                    Text = "the sizes check could not read this drawing — " + ex.Message,
                });
            }
        }

        /// <summary>From the problems list: follow the size, keep the piece where it stands,
        /// or show them; stamp the pieces the drawing does not know by their size; select or
        /// show what comes too close, or leave them alone.</summary>
        public static void Door(string door)
        {
            // Only doors in the form "sizes:verb[:arg]" are handled here. The split is capped at 3
            // parts, so an argument may itself contain colons.
            if (string.IsNullOrEmpty(door) || !door.StartsWith("sizes:", StringComparison.Ordinal)) return;
            string[] d = door.Split(new[] { ':' }, 3);
            string arg = d.Length > 2 ? d[2] : null;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            try
            {
                switch (d[1])
                {
                    case "follow":
                        // Commands fetch the active document again when they run rather than
                        // capturing doc, because the run may happen later, against whichever
                        // drawing is in front then.
                        ActCommands.Run("LSSIZEFOLLOW", () => SizeFollow.Follow(AcApp.DocumentManager.MdiActiveDocument, arg));
                        break;
                    case "keep":
                        ActCommands.Run("LSSIZEKEEP", () => SizeFollow.Keep(AcApp.DocumentManager.MdiActiveDocument, arg));
                        break;
                    case "show":
                        SizeFollow.Show(doc, arg);
                        break;
                    case "clashshow":
                        ShowHandles(doc, (arg ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries), "Type Changed, Now Clashes");
                        break;
                    case "clashselect":
                        Select(doc, (arg ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        break;
                    case "clashleave":
                        SizeFollow.Leave(doc, (arg ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        break;
                    case "stamp":
                        ActCommands.Run("LSSIZESTAMP", () => SizePieces.StampDrawing(AcApp.DocumentManager.MdiActiveDocument));
                        break;
                    case "stampshow":
                        ShowHandles(doc, (arg ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), "Known by Their Words Only");
                        break;
                    case "detail":
                        ActCommands.Run("LSDETAIL", () => FurnLevelAct.Redraw(AcApp.DocumentManager.MdiActiveDocument));
                        break;
                    case "detailshow":
                        ShowHandles(doc, (arg ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), "Detail Level Out of Date");
                        break;
                    case "fixext":
                        ActCommands.Run("LSFIXEXTEND", () => FurnFixAct.Extend(AcApp.DocumentManager.MdiActiveDocument, arg ?? ""));
                        break;
                    case "fixkeep":
                        ActCommands.Run("LSFIXKEEP", () => FurnFixAct.Keep(AcApp.DocumentManager.MdiActiveDocument, arg));
                        break;
                    case "fixchange":
                        ActCommands.Run("LSFIXCHANGE", () => FurnFixAct.Change(AcApp.DocumentManager.MdiActiveDocument, arg ?? ""));
                        break;
                    case "fixshow":
                        ShowHandles(doc, (arg ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), "Footing From the Ground Under It");
                        break;
                    case "lightscale":
                        ActCommands.Run("LSLIGHTSCALE", () => LightInkDefs.Redraw(AcApp.DocumentManager.MdiActiveDocument));
                        break;
                    case "lightscaleshow":
                        ShowHandles(doc, (arg ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), "Light Sizes Out of Date");
                        break;
                    case "trunkmove":
                        ActCommands.Run("LSTRUNKMOVE", () => FurnPlazaAct.Move(AcApp.DocumentManager.MdiActiveDocument, arg ?? ""));
                        break;
                    case "changesize":
                        ChangeSize(doc, (arg ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        break;
                    case "partsopen":
                        string[] p = (arg ?? "").Split(new[] { '|' }, 2);
                        AssemblerWindow.OpenAtSize(p[0], p.Length > 1 ? p[1] : "");
                        break;
                    default:
                        // Any verb not listed here is passed to the drift actions, which share the
                        // "sizes:" prefix.
                        NotAsSizeAct.Door(d[1], arg);
                        break;
                }
            }
            catch (System.Exception ex) { Fault.Note("SizeHealth.Door " + door, ex); }
        }

        /// <summary>Highlights the pieces with these ids and names them in one balloon.</summary>
        internal static void ShowHandles(Document doc, IEnumerable<string> handles, string chip)
        {
            if (doc == null) return;
            var ids = new List<ObjectId>();
            var spots = new List<Point3d>();
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in SizeFollow.ByHandles(doc.Database, handles))
                    {
                        DBObject o = tr.GetObject(id, OpenMode.ForRead);
                        var br = o as BlockReference;
                        var cu = o as Curve;
                        // Only block references and curves that are not erased are lit. Other
                        // objects and erased ones are dropped quietly.
                        if (br != null && !br.IsErased) { ids.Add(id); spots.Add(br.Position); }
                        else if (cu != null && !cu.IsErased) { ids.Add(id); spots.Add(cu.StartPoint); }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("SizeHealth.ShowHandles", ex); }
            // Light is still called when the read fails, with whatever had been gathered up to
            // that point, possibly nothing.
            SizeFollow.Light(doc, ids, spots, chip);
        }

        /// <summary>Opens the block change knowing each piece's ids, so what is placed
        /// after it still hangs by its size.</summary>
        internal static void ChangeSize(Document doc, IEnumerable<string> handles)
        {
            if (doc == null) return;
            try
            {
                List<ObjectId> ids = SizeFollow.ByHandles(doc.Database, handles);
                // With no live pieces the command is not sent, so it never prompts for a pick of
                // its own.
                if (ids.Count == 0) return;
                // The implied selection, which the change command reads as its pick.
                try { doc.Editor.SetImpliedSelection(ids.ToArray()); }
                catch (System.Exception ex) { Fault.Note("SizeHealth.ChangeSize", ex); return; }
                // The queued command is marked before it is sent, so the settle tick can recognise
                // that the suite itself queued it.
                QueuedCommand.Mark();
                // The leading "_." asks for the global, undefined-safe command name, and the
                // trailing space submits it.
                doc.SendStringToExecute("_.LSCHANGETO ", true, false, true);
            }
            catch (System.Exception ex) { Fault.Note("SizeHealth.ChangeSize", ex); }
        }

        /// <summary>Puts the lines that mess it up in the drawing's own selection for the
        /// user to act with, and says how many they are.</summary>
        internal static void Select(Document doc, IEnumerable<string> handles)
        {
            if (doc == null) return;
            try
            {
                List<ObjectId> ids = SizeFollow.ByHandles(doc.Database, handles);
                // The count is still reported if the selection fails, so the message can name
                // pieces that are not actually picked.
                try { doc.Editor.SetImpliedSelection(ids.ToArray()); }
                catch (System.Exception ex) { Fault.Note("SizeHealth.Select", ex); }
                SizePieces.Say(doc, ids.Count + (ids.Count == 1 ? " piece is" : " pieces are") + " picked: move or change them as you see fit.");
            }
            catch (System.Exception ex) { Fault.Note("SizeHealth.Select", ex); }
        }

        // ------------------------------------------------------------------
        //  On its own, on a worksheet moving again
        // ------------------------------------------------------------------

        // What the last stamping pass tried, so a reading that holds across a save and a
        // stamp that did not take is not tried again, and again.
        static readonly HashSet<string> _tried = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Once a worksheet settles: pieces named since the last pass follow their
        /// size; otherwise a drawing shy of its stamp is followed or stamped back whole,
        /// once per reading.</summary>
        public static void OnSettle()
        {
            try
            {
                if (Db.GetCurrentProject() == null) return;
                // Automatic fixes are skipped while anything is busy, during a suite run, under
                // the redo guard, when the drawing is locked here, or when the drawing in front
                // may not be written to.
                if (Quiescence.Busy() || Quiescence.SuiteRunOn() || RedoGuard.Holds()
                    || DrawingLock.LockedHere() || !ReadOnlyGate.MayWriteFront("Pieces Follow Their Size")) return;
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                string path = Saved(doc);
                using (ActCommands.AutomaticActs())
                {
                    // The pieces the drawing named since the last pass, set true where
                    // they stand: one quiet pull each, with the piece let go where it is.
                    List<string> pend = SizeFollow.TakePending(path);
                    // Pending pieces take priority: they are followed alone on this tick, and the
                    // whole-drawing pass waits for a later settle.
                    if (pend.Count > 0)
                    {
                        ActCommands.Run("LSSIZEFOLLOW", () =>
                        {
                            foreach (string it in pend) SizeFollow.FollowItem(AcApp.DocumentManager.MdiActiveDocument, it);
                        });
                        return;
                    }
                    // When the user has asked to be asked, nothing is applied on its own beyond
                    // the pending pieces above.
                    if (AutoFix.Asks("sizefollow")) return;
                    bool queued;
                    Kept k = Now(doc, out queued);
                    // A queued read means there is no fresh reading yet, so nothing is done on
                    // this tick.
                    if (queued || k == null) return;
                    // Stamping is considered only once nothing is stale, so that following always
                    // comes before stamping.
                    if (k.Follow == null || k.Follow.Stale.Count == 0)
                    {
                        // The pieces besides: one the project knows only by its words is
                        // stamped back under them, whole, once per reading.
                        int open = k.Unstamped == null ? 0 : k.Unstamped.Sum(u => u.Count);
                        if (open == 0) return;
                        // The key covers the path, each item's open count, and both stamps. The
                        // same unstamped state under the same library is therefore tried only
                        // once, even if stamping changed nothing.
                        string key = "stamp|" + path + "|"
                            + string.Join(";", k.Unstamped.Select(u => u.ItemId + "@" + u.Count).ToArray()) + "|" + Extra();
                        // HashSet.Add returns false when the key is already present, which is what
                        // makes this attempt happen once per reading.
                        if (!_tried.Add(key)) return;
                        ActCommands.Run("LSSIZESTAMP", () =>
                        {
                            int done = SizePieces.StampDrawing(AcApp.DocumentManager.MdiActiveDocument);
                            if (done > 0)
                                AutoFix.Record("sizefollow", path,
                                    done + (done == 1 ? " piece drawn before is" : " pieces drawn before are")
                                    + " stamped with " + (done == 1 ? "its" : "their") + " size's id", null);
                        });
                        return;
                    }
                    // Every stale piece's item, size and placed value go into the key, so a new
                    // stale piece or a changed library allows another attempt.
                    string ask = "follow|" + path + "|"
                        + string.Join(";", k.Follow.Stale.Select(s => s.ItemId + "|" + s.SizeId + "@" + s.Placed).ToArray()) + "|" + Extra();
                    if (!_tried.Add(ask)) return;
                    ActCommands.Run("LSSIZEFOLLOW", () =>
                    {
                        // Null here means every stale piece is followed, not any particular one.
                        int done = SizeFollow.Follow(AcApp.DocumentManager.MdiActiveDocument, null);
                        if (done > 0)
                            AutoFix.Record("sizefollow", path, done + (done == 1 ? " piece follows" : " pieces follow") + " its size as the project has it now", null);
                    });
                }
            }
            catch (System.Exception ex) { Fault.Note("SizeHealth.OnSettle", ex); }
        }
    }
}
