using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using WpfDispatcher = System.Windows.Threading.Dispatcher;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfDispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// The live reading of the sheets behind <b>On Paper</b>. Every open drawing is watched;
    /// a drawing that reads for paper has its lay-out read at the next quiet moment after a
    /// command changed it — whole, or only what the changes touched — and its sheets judged
    /// against the paper limits. The judgements go to the sheet store, where the project's
    /// other drawings see which of their windows are shown here; a saved drawing keeps its
    /// rows, and each save takes the drawing's picture.
    /// </summary>
    internal static class SheetWatch
    {
        private sealed class Watched
        {
            public Document Doc;
            public SheetReading Reading;
            public bool AfterUndo;   // redone or undone behind the paper — judge again, read nothing
            // The picture of a save that went by while the reading was still owed; taken
            // once the sheet has been read. Null when no save is waiting for it.
            public string PicAfterRead;

            /// <summary>The marks every per-sheet fact is read from, kept between readings.</summary>
            public readonly SheetCache Cache = new SheetCache();

            public readonly HashSet<ObjectId> Changed = new HashSet<ObjectId>();
            public bool Full = true;
            public string LimitStamp = "";

            /// <summary>Whether the hold of this drawing's reading has been said in the log.</summary>
            public bool HeldSaid;

            /// <summary>
            /// The windows of this drawing that other drawings of the project showed when it
            /// was last judged, so the judging is remade only when that overlap moved.
            /// </summary>
            public string ShownSig = "";

            /// <summary>Decides when the drawing is read, and whether whole or in part.</summary>
            public readonly PaperReadPlan Plan = new PaperReadPlan();
        }

        private static readonly System.Collections.Generic.Dictionary<Document, Watched> _docs =
            new System.Collections.Generic.Dictionary<Document, Watched>();

        /// <summary>The commands after which nothing is read or judged — the lens commands and the opening and closing of drawings.</summary>
        private static readonly System.Collections.Generic.HashSet<string> Quiet =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { "LSLENSGO", "LSLENSHERE", "LSLENSBACK", "LSSHOWIT", "CLOSE", "QUIT", "EXIT", "CLOSEALL", "OPEN" };
        private static bool _installed;
        private static WpfDispatcherTimer _timer;
        private static bool _idleHooked;
        private const int TickMs = 400;

        public static void Install()
        {
            // Installing again is ignored, so handlers are never added twice.
            if (_installed) return;
            _installed = true;
            try
            {
                var dm = Application.DocumentManager;
                dm.DocumentCreated += (s, e) =>
                {
                    try { Hook(e.Document); }
                    catch (System.Exception ex) { Fault.Note("SheetWatch — a new drawing", ex); }
                };
                dm.DocumentToBeDestroyed += (s, e) =>
                {
                    try { Unhook(e.Document); }
                    catch (System.Exception ex) { Fault.Note("SheetWatch — a closing drawing", ex); }
                };
                // Drawings already open when the watch is installed are hooked here.
                // DocumentCreated catches only the ones opened later.
                foreach (Document d in dm) Hook(d);

                // Another drawing's kept result names the windows it shows of this one, so
                // its movement may change what is judged here.
                SheetStore.Changed += OnStoreChanged;

                // A read that is still waiting is looked for again when its drawing comes on top.
                dm.DocumentActivated += (s, e) =>
                {
                    try
                    {
                        Watched w;
                        if (e.Document != null && _docs.TryGetValue(e.Document, out w) && w.Plan.Pending)
                        {
                            Arm();
                        }
                    }
                    catch { }
                };

                DrawingRole.Changed += OnRoleChanged;
                AsItPrints.Install();
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch.Install", ex); }
        }

        /// <summary>Watch a drawing's commands, changes and saves.</summary>
        private static void Hook(Document doc)
        {
            if (doc == null || _docs.ContainsKey(doc)) return;
            var w = new Watched { Doc = doc };
            _docs[doc] = w;
            try
            {
                doc.CommandEnded += OnEnded;
                doc.CommandCancelled += OnEnded;
                doc.CommandFailed += OnEnded;
                doc.Database.ObjectAppended += OnObject;
                doc.Database.ObjectModified += OnObject;
                doc.Database.ObjectErased += OnErased;

                // Each save takes the drawing's picture and keeps its rows.
                doc.Database.SaveComplete += OnSaved;
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch — a drawing's events", ex); }
        }

        private static void Unhook(Document doc)
        {
            Watched w;
            if (doc == null || !_docs.TryGetValue(doc, out w)) return;
            try
            {
                doc.CommandEnded -= OnEnded;
                doc.CommandCancelled -= OnEnded;
                doc.CommandFailed -= OnEnded;
                doc.Database.ObjectAppended -= OnObject;
                doc.Database.ObjectModified -= OnObject;
                doc.Database.ObjectErased -= OnErased;
                doc.Database.SaveComplete -= OnSaved;
            }
            catch { }
            _docs.Remove(doc);
            if (w.Reading != null)
            {
                // A null Put clears this drawing's row from the store, so other drawings stop
                // counting it as showing their windows once it closes.
                try { SheetStore.Put(w.Reading.Path, null); } catch { }
                w.Reading.Dispose();
            }
        }

        // The watch of the drawing whose database the change arrived in.
        private static Watched Of(Database db)
        {
            foreach (var kv in _docs)
            {
                // The Database property of a closing document can throw. That entry is skipped and
                // the search goes on.
                try { if (kv.Key.Database == db) return kv.Value; }
                catch { }
            }
            return null;
        }

        static void OnObject(object sender, ObjectEventArgs e)
        {
            // While the suite itself is reading drawings, the changes it causes are not the user's.
            if (SuiteReading.Active) return;
            try
            {
                var w = Of(sender as Database);
                if (w == null || w.Reading == null) return;
                var o = e.DBObject;
                // Layer, linetype, style and draw-order changes can alter every sheet, so they ask
                // for a whole read rather than a list of ids.
                if (o is Entity)
                {
                    // The model feeds the sheets, and so does a paperspace window's edges —
                    // but a paperspace entity cannot be read as though it were the model's.
                    ObjectId owner = o.OwnerId;
                    // Model entities are tracked by id so they can be read in part. A paperspace
                    // entity adds only the Null id, which asks for a partial pass without treating
                    // it as a model prim.
                    if (owner == w.Reading.ModelId) w.Changed.Add(o.ObjectId);
                    else if (w.Reading.PaperIds.Contains(owner)) w.Changed.Add(ObjectId.Null);
                    else w.Full = true;    // an entity in a drawing this reading has not seen
                }
                else if (o is LayerTableRecord || o is LinetypeTableRecord || o is TextStyleTableRecord || o is DrawOrderTable)
                    w.Full = true;
                else if (o is Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                {
                    // A block definition's internals are not entities, so no per-entity
                    // change names them — a whole reading is needed. A layout's block
                    // carries only its viewports, which announce themselves as changed entities.
                    if (!((Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)o).IsLayout) w.Full = true;
                    else w.Changed.Add(ObjectId.Null);
                }
                else if (o is Layout || o is PlotSettings)
                    w.Changed.Add(ObjectId.Null);
            }
            catch { }
        }

        static void OnErased(object sender, ObjectErasedEventArgs e)
        {
            if (SuiteReading.Active) return;
            try
            {
                var w = Of(sender as Database);
                if (w == null || w.Reading == null) return;
                // Erased entities stay tracked by id, so their old marks are made dirty on the
                // next partial read.
                if (e.DBObject is Entity) w.Changed.Add(e.DBObject.ObjectId);
            }
            catch { }
        }

        private static bool UndoFamily(string name)
        {
            // Leading underscores and dots, the forms used to call a command in English or its
            // built-in version, are stripped, so "_.UNDO" matches as UNDO.
            string n = (name ?? "").Trim().TrimStart('_', '.').ToUpperInvariant();
            return n == "U" || n == "UNDO" || n == "REDO" || n == "MREDO";
        }

        /// <summary>
        /// Whether the health gate is holding <paramref name="doc"/> shut for the current project.
        /// </summary>
        private static bool LockedOut(Document doc)
        {
            try
            {
                Project pj = Db.GetCurrentProject();
                if (pj == null) return false;
                string self = DrawingPath.Saved(doc.Name) ?? doc.Name ?? "";
                var drawings = Db.GetProjectDrawings(pj.Id).Select(d => d.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
                bool active = doc == Application.DocumentManager.MdiActiveDocument;
                // For a drawing that is not active, another path only counts when it was not
                // locked earlier in this project.
                return HealthGate.LockedOut(self, active ? self : null,
                    active && DrawingLock.LockedHere(), new List<string> { self },
                    (string p) => DrawingPath.AnySame(drawings, p)
                        && (active || !DrawingLock.LockedBefore(pj.Id, p)));
            }
            catch { return false; }
        }

        static void OnEnded(object sender, CommandEventArgs e)
        {
            var doc = sender as Document;
            Watched w;
            if (doc == null || !_docs.TryGetValue(doc, out w)) return;
            if (!Quiescence.Usable(doc)) return;   // a drawing that is being torn down reports its commands as it goes

            string name = e == null ? "" : e.GlobalCommandName ?? "";
            try
            {
                // Quiet commands are matched without their "_" or "." prefix, so the transparent
                // or English forms are skipped as well.
                if (Quiet.Contains(name.TrimStart('_', '.'))) return;
                // The OPENs cascading from a tag run are not the user's work, so nothing is read
                // after them.
                if (TagRun.IsBusy) return;   // its cascading OPENs are the sweep's own

                if (UndoFamily(name) || RedoGuard.Armed)
                {
                    // Nothing is read now; the paper is judged again once the changes settle.
                    if (w.Changed.Count > 0 || w.Full) w.AfterUndo = true;
                    return;
                }

                // A locked drawing, or one that is not read for paper, gives up its reading and
                // store row. Otherwise other drawings would go on seeing stale windows from it.
                if (LockedOut(doc) || !ForPaper(doc)) { Drop(w); return; }

                string limitStamp = SheetPrefs.LimitStamp();
                // LimitStamp starts as "" and Again resets it to "", so the first command after
                // either of those always counts as a change in limits.
                bool limitsMoved = limitStamp != w.LimitStamp;
                bool needRead = w.Reading == null || w.Full;
                // Any pending change is sent through the plan, which decides between reading now
                // (Arm) and holding back (SayHeld). Judging waits for the read.
                if (needRead || w.Changed.Count > 0)
                {
                    w.Plan.Changed(needRead, DateTime.UtcNow);
                    if (w.Plan.Pending) Arm(); else SayHeld(w);
                    return;
                }

                // The judgements kept at the current limits stamp stand unless an undo or
                // redo went by, or nothing is kept for the drawing.
                if (!limitsMoved && !w.AfterUndo && SheetStore.Of(w.Reading.Path) != null) return;

                w.AfterUndo = false;
                w.LimitStamp = limitStamp;
                JudgeSoon(w);
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch — the read after " + name, ex); }
        }

        /// <summary>
        /// Whether this drawing's own windows are read for its sheet — always when no project is
        /// open; otherwise the decision lives in <strong>Core</strong> beside
        /// <see cref="PaperReadPlan"/>.
        /// </summary>
        private static bool ForPaper(Document doc)
        {
            try
            {
                // Without a project every drawing is read; with one, its role decides.
                if (string.IsNullOrEmpty(Db.CurrentProjectId())) return true;
                string path = DrawingPath.Saved(doc.Name) ?? doc.Name ?? "";
                // The first argument is always true here. Only the sheet role varies the answer.
                return PaperReadPlan.MayRead(true, DrawingRole.IsSheet(path));
            }
            catch (System.Exception ex)
            {
                // Unreadable role → do not read, and say so.
                Fault.Note("SheetWatch — the drawing's role was not read (not read for On Paper)", ex);
                return false;
            }
        }

        /// <summary>Give a drawing's reading back — when its own paper leaves this copy.</summary>
        private static void Drop(Watched w)
        {
            if (w.Reading != null)
            {
                try { SheetStore.Put(w.Reading.Path, null); } catch { }
                w.Reading.Dispose();
                w.Reading = null;
            }
            else if (w.Doc != null)
            {
                // Never read — but its kept rows would still serve the windows for it.
                try
                {
                    string path = DrawingPath.Saved(w.Doc.Name) ?? w.Doc.Name;
                    if (SheetStore.Of(path) != null) SheetStore.Put(path, null);
                }
                catch { }
            }
            // The plan is forgotten along with the cache, so a drawing that later reads for paper
            // again starts with no held budget.
            w.Cache.Clear();
            w.Full = true;
            w.Changed.Clear();
            w.AfterUndo = false;
            w.HeldSaid = false;
            w.Plan.Forget();
        }

        /// <summary>
        /// A drawing's role changed: if it is open here and still reads for paper, it is read
        /// whole again; if it no longer does, its reading is given back.
        /// </summary>
        private static void OnRoleChanged(string path)
        {
            try
            {
                // The watch list is copied before looping, because Drop and Arm may be reached
                // while other handlers change it.
                foreach (var kv in _docs.ToList())
                {
                    Watched w = kv.Value;
                    string whose;
                    try { whose = DrawingPath.Saved(kv.Key.Name) ?? kv.Key.Name; } catch { continue; }
                    if (!DrawingPath.Same(whose, path)) continue;
                    // A drawing that still reads for paper is read whole, because its role can
                    // change which windows and sheets count.
                    if (!ForPaper(kv.Key)) Drop(w);
                    else { w.Full = true; w.Plan.Changed(true, DateTime.UtcNow); Arm(); }
                }
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch — a drawing's new role", ex); }
        }

        /// <summary>Open the quiet-moment window if one is not already open.</summary>
        private static void Arm()
        {
            try
            {
                if (_timer == null)
                {
                    _timer = new WpfDispatcherTimer(WpfDispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(TickMs) };
                    // The timer is stopped inside Tick, so each Arm fires once. HookIdle then
                    // waits for AutoCAD's next Idle rather than reading on the timer.
                    _timer.Tick += (s, e) => { _timer.Stop(); HookIdle(); };
                }
                if (!_timer.IsEnabled) _timer.Start();
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch — the quiet moment was not looked for", ex); }
        }

        /// <summary>Wait for AutoCAD to have nothing left to do before the model is looked at.</summary>
        private static void HookIdle()
        {
            if (_idleHooked) return;
            try { Application.Idle += OnIdle; _idleHooked = true; }
            catch { _idleHooked = false; }
        }

        static void OnIdle(object sender, System.EventArgs e)
        {
            // Heard once per arming.
            try { Application.Idle -= OnIdle; } catch { }
            _idleHooked = false;
            // Armed again if a drawing proved busy at its turn or is still owed a read.
            bool recheck = false;
            try
            {
                Document current = Application.DocumentManager.MdiActiveDocument;
                foreach (var kv in _docs.ToList())
                {
                    Watched w = kv.Value;
                    // Only the active drawing is read at the quiet moment. Other pending drawings
                    // wait until they come on top, when DocumentActivated arms again.
                    if (!w.Plan.Pending || kv.Key != current) continue;

                    PaperStep step = w.Plan.Next(DateTime.UtcNow, Busy(kv.Key), RedoGuard.Holds());
                    // Wait means the drawing is busy right now, so the timer is armed again. Hold
                    // leaves it waiting until something else arms it.
                    if (step == PaperStep.Wait) { recheck = true; continue; }
                    if (step == PaperStep.Hold) continue;

                    if (step == PaperStep.Skip) { SayHeld(w); continue; }
                    if (step != PaperStep.Read && step != PaperStep.Update) continue;

                    // The project may have ended or been locked since the read was armed.
                    if (LockedOut(kv.Key) || !ForPaper(kv.Key)) { Drop(w); continue; }

                    if (step == PaperStep.Read) ReadWhole(w); else ReadChanged(w);

                    // A plan still pending after the read needs another pass before the picture is
                    // taken and the sheet judged.
                    if (w.Plan.Pending) recheck = true; else AfterRead(w);
                }
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch — the quiet moment's read", ex); }
            // Arming again happens outside the try, so a drawing that was busy is looked at again
            // even when another drawing's read threw.
            if (recheck) Arm();
        }

        /// <summary>
        /// True while this drawing cannot hold a model read without breaking someone else's
        /// work — a command in progress, an open transaction, or a run of the suite's own.
        /// </summary>
        private static bool Busy(Document doc)
        {
            try
            {
                // When the state cannot be read, the drawing is treated as busy. A read is then
                // postponed, never attempted at a bad moment.
                if (!string.IsNullOrEmpty(doc.CommandInProgress)) return true;
                // Reading under another open transaction would dispose its entities while it
                // still holds them.
                if (Quiescence.TransactionOpen(doc)) return true;
                // A read of the model never overlaps a command of the suite's.
                if (Quiescence.SuiteRunOn() || TagRun.IsBusy) return true;

                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Read the drawing's lay-out whole. The time spent loading xrefs cold is not counted
        /// against the budget <see cref="PaperReadPlan"/> keeps for the drawing.
        /// </summary>
        private static void ReadWhole(Watched w)
        {
            Document doc = w.Doc;
            var sw = Stopwatch.StartNew();
            long coldMark = SheetXrefs.ColdMs;
            if (w.Reading != null) w.Reading.Dispose();
            w.Reading = SheetReader.ReadAll(doc);
            // The cache is cleared before judging because a cached judgement names marks from the
            // old reading, and after a whole read every mark may have changed.
            w.Cache.Clear();    // every mark was read again, and a cached judgement names marks
            w.Full = false;
            w.Changed.Clear();
            w.HeldSaid = false;
            // Cold xref loading time is taken off the elapsed time. For example, 900 ms elapsed
            // while ColdMs rose from 200 to 700 gives 400 ms charged to this drawing's budget.
            long xrefMs = sw.ElapsedMilliseconds - (SheetXrefs.ColdMs - coldMark);
            w.Plan.Done(true, xrefMs, StampOf(doc));
            // Full is left set after a failed read, so the next command that ends asks for a whole
            // read again instead of treating the drawing as up to date.
            if (w.Reading == null) w.Full = true;    // nothing to read — ask again when it could be answered
        }

        /// <summary>Only what the changes touched is read again; the rest of the reading stands.</summary>
        private static void ReadChanged(Watched w)
        {
            // A drawing with no reading yet, for instance one that was first saved or opened since
            // the read was armed, cannot be updated in part, so it is read whole.
            if (w.Reading == null) { ReadWhole(w); return; }    // the file appeared since
            // The set is copied and then emptied before the update, so changes that arrive while
            // the update runs are kept for the next pass rather than being lost when the set is
            // cleared.
            System.Collections.Generic.List<ObjectId> changed = w.Changed.ToList();
            w.Changed.Clear();

            // The marks of the changed entities as they were read are to be judged again.
            foreach (ObjectId id in changed)
            {
                // ObjectId.Null only records that paperspace or the layouts changed. It owns no
                // prims, so only the entity ids are looked up.
                if (id.IsNull) continue;
                foreach (var pt in w.Reading.Model.PrimsOf(id)) w.Cache.Mark(pt);
            }

            // When the update fails, the set is already empty, so Full is set and the plan is told
            // of a whole change. The next quiet moment then reads the whole lay-out rather than
            // reading nothing.
            if (!SheetReader.Update(w.Reading, changed))
            {
                // The changes could not be read in part — the whole lay-out is read again.
                w.Full = true;
                w.Plan.Changed(true, DateTime.UtcNow);
                Arm();
                return;
            }

            // And so are their marks as they read now.
            foreach (ObjectId id in changed)
            {
                if (id.IsNull) continue;
                foreach (var pt in w.Reading.Model.PrimsOf(id)) w.Cache.Mark(pt);
            }
            w.Plan.Done(false, 0, StampOf(w.Doc));
        }

        /// <summary>After a finished read: take a waiting picture and judge afresh.</summary>
        private static void AfterRead(Watched w)
        {
            if (w.Reading == null) return;
            w.AfterUndo = false;
            // The stamp is taken when judging, so a later command at the same limits does not
            // judge again.
            w.LimitStamp = SheetPrefs.LimitStamp();
            if (w.PicAfterRead != null)
            {
                // The save's picture waited for the reading it can now be taken from.
                SheetPicTake.Soon(w.Reading.Read, w.PicAfterRead);
                w.PicAfterRead = null;
            }
            JudgeSoon(w);
        }

        /// <summary>The drawing's change counter, read off the database it is about to leave.</summary>
        private static long StampOf(Document doc)
        {
            try { return DrawingChange.Of(doc.Database); } catch { return 0; }
        }

        /// <summary>
        /// Said once per reading, when the plan holds the drawing's lay-out back rather than
        /// reading it, so the log tells how old its sheets are.
        /// </summary>
        private static void SayHeld(Watched w)
        {
            if (w.HeldSaid || w.Reading == null || w.Reading.Read == null) return;
            w.HeldSaid = true;
            // The time is printed at a fixed invariant format, so the log reads the same under any
            // culture.
            HatchTagLog.Line("paper › " + w.Reading.Read.Name + " held: its whole read takes "
                + w.Plan.LastOwnMs + " ms, so its sheets stand as of "
                + w.Reading.At.ToString("HH:mm", CultureInfo.InvariantCulture)
                + " until As It Prints asks");
        }

        /// <summary>True for a drawing whose lay-out is held back by its read plan.</summary>
        public static bool Held(Document doc)
        {
            Watched w;
            return doc != null && _docs.TryGetValue(doc, out w) && w.Reading != null && w.Plan.Held;
        }

        /// <summary>True when the drawing's lay-out is owed a read, without forcing a reading.</summary>
        public static bool Owed(Document doc)
        {
            Watched w;
            return doc != null && _docs.TryGetValue(doc, out w)
                && (w.Reading == null || w.Plan.Owed || w.Full || w.Changed.Count > 0);
        }

        /// <summary>
        /// True for a drawing that is under this project but is not read for paper — the work
        /// files, which are graded through whichever sheet carries them.
        /// </summary>
        public static bool IsWorkFile(Document doc)
        {
            try
            {
                return doc != null && !string.IsNullOrEmpty(Db.CurrentProjectId()) && !ForPaper(doc);
            }
            catch { return false; }
        }

        /// <summary>
        /// Fill the read's shown windows from what every <b>other</b> listed drawing of this
        /// project keeps as its result: the windows of this drawing each one shows, and the
        /// sheets that show them.
        /// </summary>
        private static void Shown(SheetRead read)
        {
            read.ShownElsewhere.Clear();
            read.ShownBy.Clear();
            // A row of a drawing that is no longer listed in the project names nothing here.
            List<string> listed = SheetCatalog.ListedNow();
            foreach (var kv in SheetStore.All())
            {
                // The drawing's own row is skipped, so it cannot count as showing itself.
                if (kv.Value == null || DrawingPath.Same(kv.Key, read.Path)) continue;
                // Rows of drawings no longer listed in the project stay in the store but are
                // ignored here.
                if (!SheetCatalog.ListedSheetFile(kv.Key, listed)) continue;
                foreach (var w in kv.Value.Windows)
                {
                    if (DrawingPath.Same(w.Key, read.Path))
                    {
                        read.ShownElsewhere.AddRange(w.Value);
                        HashSet<string> shown;
                        if (kv.Value.WindowSheets.TryGetValue(w.Key, out shown)) read.ShownBy.AddRange(shown);
                    }
                }
            }
        }

        /// <summary>
        /// Another of this project's drawings took a new row: every read drawing whose windows
        /// that row names is judged again, when the windows shown of it moved.
        /// </summary>
        private static void OnStoreChanged(string path)
        {
            try
            {
                SheetResult keep = SheetStore.Of(path);
                // A drawing that kept nothing cannot be shown anything; its own arrival is
                // seen when it keeps something.
                if (keep == null || keep.Windows.Count == 0) return;
                foreach (var kv in _docs.ToList())
                {
                    Watched w = kv.Value;
                    if (w.Reading == null || DrawingPath.Same(w.Reading.Path, path)) continue;
                    if (!keep.Windows.Keys.Any(k => DrawingPath.Same(k, w.Reading.Path))) continue;
                    var read = new SheetRead { Path = w.Reading.Path };
                    Shown(read);
                    // The signature joins every shown window's points in order. Judging runs only
                    // when it differs from the last one, which stops two drawings from judging
                    // each other again and again through the store.
                    string shownSig = string.Join(";", read.ShownElsewhere.Select(
                        p => string.Join(",", p.Select(q => q.ToString()))));
                    if (shownSig == w.ShownSig) continue;    // the overlap this judged from did not move
                    w.ShownSig = shownSig;
                    JudgeSoon(w);
                }
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch — the work files were not judged through their sheet", ex); }
        }

        /// <summary>Judge the read's sheets now, on the next quiet moment rather than inside the handler.</summary>
        private static void JudgeSoon(Watched w)
        {
            try
            {
                // Posting at Background priority keeps judging out of the event handler that asked
                // for it. When no dispatcher can be reached, judging runs inline.
                WpfDispatcher.CurrentDispatcher.BeginInvoke(
                    WpfDispatcherPriority.Background, (System.Action)(() => JudgeNow(w)));
            }
            catch { JudgeNow(w); }
        }

        /// <summary>Judge the sheets in the read right now, against the model as it stands.</summary>
        private static void JudgeNow(Watched w)
        {
            if (w == null || w.Reading == null || w.Reading.Read == null) return;
            try
            {
                var sw = Stopwatch.StartNew();
                Shown(w.Reading.Read);
                SheetResult res = SheetJudge.Judge(w.Reading.Read, SheetPrefs.Limits, w.Cache);
                SheetStore.Put(w.Reading.Path, res);
                // Kept with the drawing only while it is on top, may record facts, and has no
                // unsaved changes — the rows then stand for the file as it is on disk.
                try
                {
                    // DBMOD 0 means the drawing has no unsaved changes, so the kept rows match the
                    // file on disk. Only the active drawing is checked because the system variable
                    // is read from the active document.
                    if (w.Doc == Application.DocumentManager.MdiActiveDocument && ReadOnlyGate.MayRecordFacts(w.Doc, "its paper rows") && Convert.ToInt32(Application.GetSystemVariable("DBMOD"), CultureInfo.InvariantCulture) == 0)
                    {
                        SheetStore.Keep(w.Reading.Path, res);
                    }
                }
                catch (System.Exception ex)
                {
                    Fault.Note("SheetWatch — the rows of a saved drawing were not kept", ex);
                }
                try { LandscapeSuite.UI.TabPainter.Kick("paper", false); } catch { }
                try { if (PluginEntry.View != null) PluginEntry.View.PaperChanged(); }
                catch { }
                // Only a judgement that took long enough to matter is said in the log.
                if (PaperReadPlan.Logs(sw.ElapsedMilliseconds))
                    HatchTagLog.Line("paper › " + w.Reading.Read.Name + " judged in "
                        + sw.ElapsedMilliseconds + " ms (" + w.Cache.Judged + " sheets judged, "
                        + w.Cache.Reused + " kept): "
                        + string.Join(" · ", res.Counts().Select(kv => kv.Key + " " + kv.Value))
                        + (res.NoSheet ? " (no sheet yet)" : ""));
                // The counters are reset after each judgement, so the next log line counts only
                // its own pass.
                w.Cache.Judged = 0;
                w.Cache.Reused = 0;
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch — the sheets were not judged", ex); }
        }

        /// <summary>
        /// A save went by: the drawing's picture is taken — or left for the read that is still
        /// owed — and the rows kept for its reading are kept with the saved file.
        /// </summary>
        static void OnSaved(object sender, DatabaseIOEventArgs e)
        {
            try
            {
                var w = Of(sender as Database);
                if (w == null) return;
                // The save's own file name comes first, so a Save As keeps rows under the new
                // path. The reading's path and then the document name are fallbacks.
                string saved = e != null && !string.IsNullOrEmpty(e.FileName) ? e.FileName
                    : w.Reading != null ? w.Reading.Path
                    : w.Doc != null ? (DrawingPath.Saved(w.Doc.Name) ?? w.Doc.Name) : null;
                // With no reading yet, the picture is left for the first read. Keeping rows is
                // skipped too, because no row is stored under a reading's path.
                if (w.Reading == null) { w.PicAfterRead = saved; return; }
                // A reading that is still owed would picture the sheet as it stood before the changes.
                if (w.Plan.Owed || w.Full || w.Changed.Count > 0) w.PicAfterRead = saved;
                else SheetPicTake.Soon(w.Reading.Read, saved);
                SheetResult kept = SheetStore.Of(w.Reading.Path);
                if (kept != null && (w.Doc == null || ReadOnlyGate.MayRecordFacts(w.Doc, "its paper rows")))
                    SheetStore.Keep(saved, kept);
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch — the rows were not kept at the save", ex); }
        }

        /// <summary>
        /// Read and judge <paramref name="doc"/>'s sheet now rather than at the next quiet
        /// moment, watching the drawing first if it was not watched yet.
        /// </summary>
        public static void ReadNow(Document doc)
        {
            if (doc == null) return;
            Watched w;
            if (!_docs.TryGetValue(doc, out w))
            {
                Hook(doc);
                if (!_docs.TryGetValue(doc, out w)) return;
            }
            if (LockedOut(doc) || !ForPaper(doc)) { Drop(w); return; }
            try
            {
                if (w.Reading == null || w.Full) ReadWhole(w);
                else if (w.Changed.Count > 0) ReadChanged(w);
                else if (w.Plan.Owed) w.Plan.Done(false, 0, StampOf(doc));
                if (w.Reading == null) return;
                if (w.PicAfterRead != null)
                {
                    SheetPicTake.Soon(w.Reading.Read, w.PicAfterRead);
                    w.PicAfterRead = null;
                }
                w.AfterUndo = false;
                JudgeNow(w);
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch.ReadNow", ex); }
        }

        /// <summary>The sheet read this drawing's reading holds, or null when it has none.</summary>
        public static SheetRead ReadOf(Document doc)
        {
            Watched w;
            return doc != null && _docs.TryGetValue(doc, out w) && w.Reading != null ? w.Reading.Read : null;
        }

        /// <summary>True while an undo or redo went by this drawing and its sheet has not been judged since.</summary>
        public static bool AfterUndo(Document doc)
        {
            Watched w;
            return doc != null && _docs.TryGetValue(doc, out w) && w.AfterUndo;
        }

        /// <summary>
        /// Judge this drawing's sheet again right now, from what the reading already holds and
        /// with the current preferences — after a change to <see cref="SheetPrefs"/>.
        /// Reads nothing from the drawing.
        /// </summary>
        public static void Rejudge(Document doc)
        {
            Watched w;
            if (doc == null || !_docs.TryGetValue(doc, out w) || w.Reading == null || w.Reading.Read == null) return;
            try
            {
                SheetPrefs.Apply(w.Reading.Read);    // the preferences as they stand now
                // The types are worked out again after applying preferences, because the sheet
                // types depend on them.
                SheetReader.Types(w.Reading.Read);   // and the sheet types under them
                // The cache is cleared so every sheet is judged under the new preferences and no
                // earlier judgement is reused.
                w.Cache.Clear();
                w.LimitStamp = SheetPrefs.LimitStamp();
                JudgeNow(w);
            }
            catch (System.Exception ex) { Fault.Note("SheetWatch.Rejudge", ex); }
        }

        /// <summary>Judge every watched drawing's sheet again, as <see cref="Rejudge"/> does for one drawing.</summary>
        public static void RejudgeAll()
        {
            foreach (Document doc in _docs.Keys.ToList()) Rejudge(doc);
        }

        /// <summary>
        /// Discard the kept judgements of this drawing's sheet, so the next command's pass
        /// judges it afresh.
        /// </summary>
        public static void Again(Document doc)
        {
            Watched w;
            if (doc != null && _docs.TryGetValue(doc, out w))
            {
                w.Cache.Clear();
                // An empty stamp never equals a real LimitStamp, so OnEnded sees the limits as
                // moved.
                w.LimitStamp = "";     // no stamp matches, so the sheet is judged again
            }
        }
    }
}
