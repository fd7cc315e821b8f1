/*
 * Runs the interactive Insert Table command. Each table is built from the current schedule
 * choices, dragged on the cursor as a ghost, and placed by a click, with keywords or ribbon-tab
 * presses steering what comes next. Typed is the command entry: it starts a run from
 * Host.NewDraft, or picks up a run carried over in the same drawing, then Loop places tables one
 * per pass inside a document transaction. Built sheets are cached by spec signature and dropped
 * whenever schedules, headings or section order change. Tab callbacks change the shared _state and
 * then type "Again" into the live prompt so the table is redrawn from the new choices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.ScheduleBuilder;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    public static class TableRun
    {
        /// <summary>
        /// Callbacks into the rest of the suite. A new run needs NewDraft and Sheet set; the others
        /// are each checked for null before use.
        /// </summary>
        public static TableRunHost Host;

        /// <summary>
        /// The run in progress, shared between the command thread and the tab callbacks. Null
        /// between runs, so callbacks that find it null do nothing.
        /// </summary>
        private static TableRunState _state;
        /// <summary>
        /// Set when the next LSTABLEINSERT should go on with _state rather than start over. Typed
        /// and Put each clear it as soon as they read it, so it serves one command start only.
        /// </summary>
        private static bool _carry;
        /// <summary>
        /// Schedule chosen by StartOn for the next new run. Typed clears it whether or not it was
        /// used.
        /// </summary>
        private static ScheduleType? _startOn;
        private static LayingTabHost _tab;
        private static TableRunFacts _facts;
        private static Pending _pending;
        /// <summary>
        /// Sheets already built, keyed by TableSpec.Signature with ordinal comparison, so turning
        /// the tab back to an earlier choice reuses a sheet instead of rebuilding it.
        /// </summary>
        private static readonly Dictionary<string, TableSheet> _sheets
            = new Dictionary<string, TableSheet>(StringComparer.Ordinal);
        /// <summary>
        /// Column keys in the same order as the rows last returned for the "Cols" list, so a picked
        /// row index can be turned back into a key.
        /// </summary>
        private static List<string> _colKeys = new List<string>();

        /// <summary>
        /// A click kept so Put can place its table later: what to build, where, in which UCS and
        /// view, and in which drawing it is valid.
        /// </summary>
        private sealed class Pending
        {
            public TableSpec Spec;
            public TableSheet Sheet;
            public Point3d Point;
            public Matrix3d Ucs;
            public ViewTableRecord View;
            public string Drawing = "";
        }

        /// <summary>
        /// True only while Loop is running. Answer types nothing into the prompt unless this is
        /// set.
        /// </summary>
        public static bool Running { get; private set; }

        /// <summary>
        /// Asks for a run that opens on schedule t. The command is queued only when
        /// QueuedCommand.Marked() allows it, and focus then moves to the drawing so the prompt gets
        /// the keyboard.
        /// </summary>
        public static void StartOn(ScheduleType t)
        {
            _startOn = t;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && QueuedCommand.Marked())
                    doc.SendStringToExecute("\x03\x03_.LSTABLEINSERT ", true, false, true);
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
            catch (System.Exception ex) { Fault.Note("TableRun.StartOn — Insert Table was not started", ex); }
        }

        /// <summary>
        /// Writes one prefixed line to the command line. Any failure is swallowed so a message can
        /// never stop a run.
        /// </summary>
        private static void Say(Editor ed, string line)
        {
            try { if (ed != null) ed.WriteMessage("\n" + Brand.LinePrefix + " Insert Table — " + line + "\n"); }
            catch { }
        }

        // A run carried over from the last table in the same drawing goes on with
        // its choices; otherwise a new run is read from the schedules.
        public static void Typed()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // A carry counts only when the state's drawing matches the active document's name,
            // ignoring case. A run carried from another drawing is dropped and a new one is
            // started.
            bool carried = _carry && _state != null
                && string.Equals(_state.Drawing, doc.Name ?? "", StringComparison.OrdinalIgnoreCase);
            _carry = false;

            if (!carried)
            {
                _state = null;
                if (DrawingLock.Refuse("LSTABLEINSERT")) { End(); return; }
                if (Host == null || Host.NewDraft == null || Host.Sheet == null)
                {
                    Say(ed, "the suite is still starting; try again in a moment.");
                    End();
                    return;
                }
                TablesDraft draft;
                try { draft = Host.NewDraft(); }
                catch (System.Exception ex) { Fault.Note("TableRun — the choices were not read", ex); draft = null; }
                if (draft == null)
                {
                    Say(ed, "the schedules could not be read (see the fault log).");
                    End();
                    return;
                }
                if (string.IsNullOrEmpty(draft.DrawingPath)) draft.DrawingPath = doc.Name ?? "";
                _state = TableRunState.Start(draft);
                // Sheets cached by an earlier run may come from older schedules, so a new run
                // starts with an empty cache.
                ForgetSheets();
                if (_startOn.HasValue) _state.Pick(_startOn.Value);
            }
            _startOn = null;

            TableRunState s = _state;
            // Stops early when nothing is going in and the current schedule has no rows either,
            // because the drag would have nothing to show.
            if (s.Going().Count == 0 && !s.HasRows(s.Current))
            {
                Say(ed, "nothing on " + (string.IsNullOrEmpty(s.Draft.Drawing) ? "this sheet" : s.Draft.Drawing)
                    + " is counted in a schedule yet, so no table can list it.");
                End();
                return;
            }

            Running = true;
            try { Loop(doc, s); }
            catch (System.Exception ex) { Fault.Note("TableRun", ex); Say(ed, "stopped: " + ex.Message); }
            finally
            {
                Running = false;
                // The run's state and tab survive only when something set _carry during the loop;
                // otherwise everything is cleared here.
                if (!_carry) End();
            }
        }

        /// <summary>
        /// Clears the run state and any pending carry, drops the tab host and facts, and hides the
        /// ribbon tab. The next Show builds a new tab.
        /// </summary>
        private static void End()
        {
            _state = null;
            _carry = false;
            _tab = null;
            _facts = null;
            try { LayingRibbon.Hide(); }
            catch (System.Exception ex) { Fault.Note("TableRun — the tab did not go", ex); }
        }

        // One table per pass: it follows the cursor until a click places it or a
        // keyword answers. "Again" rebuilds it from the tab's choices, "Next" moves
        // on to the next table, anything else ends the run.
        private static void Loop(Document doc, TableRunState s)
        {
            Editor ed = doc.Editor;
            for (;;)
            {
                // Each pass reports at most one table to Host.Placed, so the outcome is built for
                // one.
                TablePlacer.Outcome o = new TablePlacer.Outcome { Of = 1 };
                string title = s.Title;
                string kw = null;
                bool answered = false;              // a keyword answered the prompt
                bool placed = false;
                // The whole pass runs inside one document transaction. The lambda leaves by
                // returning after a placement, or by throwing OperationCanceledException for any
                // keyword other than Again or for an Escape.
                bool drawn = CommandBridge.RunInDocument((d, tr) =>
                {
                    Database db = d.Database;
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    o.Space = TableInserter.SpaceName(tr, space);
                    ObjectId layer = LayerState.Ensure(db, tr, TableRules.LayerNow(), 0);
                    Matrix3d ucs = ed.CurrentUserCoordinateSystem;   // the drag works on the screen plane
                    double upm = TableInserter.UnitsPerPaperMm(db, tr, space);
                    // Guards the millimetre sizes below. A zero, negative or NaN ratio becomes 1,
                    // so sizes are then shown in drawing units.
                    if (!(upm > 1e-12)) upm = 1;
                    string shx = null;
                    try { shx = TableInserter.ShxFontOf(db, tr); } catch { shx = null; }
                    string ctb = TableInserter.CtbOf(tr, space);

                    Table ghost = null;
                    // Inner loop: each "Again" rebuilds the spec, the sheet and the ghost without
                    // leaving the transaction.
                    for (;;)
                    {
                        TableSpec spec = s.Spec();
                        title = s.Title;

                        // the sheet — kept between one pass and the next only while
                        // what it was built from has not changed
                        Stopwatch sw = Stopwatch.StartNew();
                        bool fromHeld;
                        TableSheet sheet = SheetFor(spec, out fromHeld);
                        long sheetMs = sw.ElapsedMilliseconds;

                        // The ghost is a real table drawn in the current space, so the previous
                        // one must be erased before a new one is drawn.
                        if (ghost != null)
                        {
                            try { ghost.Erase(); }
                            catch (System.Exception ex) { Fault.Note("TableRun — the last table on the cursor was not erased", ex); }
                            ghost = null;
                        }

                        TableRunFacts facts = new TableRunFacts { Shx = shx, Ctb = ctb };

                        // A missing or empty sheet cannot be dragged. The tab shows why, and the
                        // keyword prompt waits so the user can change the choices and ask again.
                        if (sheet == null || sheet.DataRows == 0)
                        {
                            facts.Refused = "Nothing of " + TableRules.Name(s.Current) + " on " + TableRules.ScopeWord(s.Draft.Scope);
                            Show(s, facts);
                            kw = AskOnly(ed, s);
                            answered = true;
                            if (kw == "Again") continue;
                            throw new System.OperationCanceledException();
                        }

                        sw.Restart();
                        ghost = TableInserter.Draw(sheet, db, tr, space, layer);
                        long drawMs = sw.ElapsedMilliseconds;
                        double wU, hU;
                        TableInserter.SizeOf(ghost, out wU, out hU);

                        // Size on paper for the tab. For example, a table 500 units wide at 2
                        // units per paper mm shows as 250 mm.
                        facts.Wmm = wU / upm; facts.Hmm = hU / upm;
                        facts.Rows = sheet.DataRows;
                        // Counts only top-level section rows; sub-section rows are left out.
                        facts.Sections = sheet.Rows.Count(r => r.Section && !r.Sub);
                        facts.HasArabic = sheet.Cols.Any(c => c.IsRtl);

                        sw.Restart();
                        Show(s, facts);
                        long tabMs = sw.ElapsedMilliseconds;

                        // what the sheet, the table and the tab each cost — what says
                        // whether the sheet cache earned its keep
                        Perf("table run › " + sheet.Title + " · " + facts.Rows + " rows · sheet " + sheetMs + " ms"
                            + (fromHeld ? " (kept)" : "") + " · table " + drawMs + " ms (cells " + TableInserter.LastPopulateMs
                            + ", of them " + TableInserter.LastPictures + " pictures " + TableInserter.LastPictureMs
                            + " · layout " + TableInserter.LastLayoutMs
                            + " · merge " + TableInserter.LastMergeMs + ") · tab " + tabMs + " ms");

                        // At returns this table's position and the count of tables going in, shown
                        // in the prompt as "n of m".
                        int at = s.At(out int of);
                        string prompt = "\n" + Brand.LinePrefix + " Insert Table — click where the "
                            + sheet.Title + " goes (" + at + " of " + of + ")";
                        Point3d start;
                        // The drag starts at the last known cursor position when DoubleClickHook
                        // has one; otherwise it starts at the origin.
                        if (!DoubleClickHook.LastCursor(out start, 600000))
                            start = Point3d.Origin;
                        // The last argument tells the jig whether another table follows this one.
                        TableGhostJig jig = new TableGhostJig(ghost, wU, hU, ucs, prompt, start, s.After().HasValue);
                        try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                        PromptResult pr = ed.Drag(jig);
                        if (jig.FirstDrawMs >= 0)
                            Perf("table run › the first frame on the cursor " + jig.FirstDrawMs + " ms"
                                + (jig.Outline ? " (the outline alone from then on: the table draws slowly)" : ""));

                        if (pr.Status == PromptStatus.Keyword)
                        {
                            kw = pr.StringResult;
                            answered = true;
                            if (kw == "Again") continue;
                            throw new System.OperationCanceledException();
                        }
                        // Any status other than OK or Keyword, such as Escape, is treated as
                        // Finish.
                        if (pr.Status != PromptStatus.OK) { kw = "Finish"; answered = true; throw new System.OperationCanceledException(); }

                        // The tab can change the choices while the cursor still holds the old
                        // ghost. The click then places the table for the new choice, unless that
                        // choice has no rows, in which case the dragged sheet is kept.
                        if (TableRunState.Moved(spec, s.Spec()))  // the tab was turned mid-drag:
                        {                                       //   the click places the paper it holds
                            TableSpec newSpec = s.Spec();
                            bool heldNow;
                            TableSheet nowSheet = SheetFor(newSpec, out heldNow);
                            if (nowSheet != null && nowSheet.DataRows > 0)
                            {
                                Perf("table run › the click places the " + nowSheet.Title + " (the tab's choice), not the " + sheet.Title + " the cursor still held");
                                spec = newSpec;
                                sheet = nowSheet;
                            }
                        }

                        // The ghost is removed and the table is drawn again from the sheet, so the
                        // placed table is built fresh from the chosen sheet rather than being the
                        // ghost itself.
                        try { ghost.Erase(); }
                        catch (System.Exception ex) { Fault.Note("TableRun — the ghost was not erased", ex); }
                        ghost = null;
                        Table table = TableInserter.Draw(sheet, db, tr, space, layer);
                        // Moves the freshly drawn table to the clicked point in the UCS that was
                        // current when the drag began.
                        table.TransformBy(TableGhostJig.Placement(jig.Point, ucs));
                        TableInserter.Stamp(table, tr, db, spec, sheet.Image(), "LSTABLEINSERT");
                        o.Handles.Add(table.Handle.ToString());
                        o.Names.Add(sheet.Title);
                        ed.WriteMessage("\n" + Brand.LinePrefix + " {0}: the {1} on {2} in {3}.\n", "LSTABLEINSERT", sheet.Title, TableRules.LayerNow(), o.Space);
                        placed = true;
                        return;
                    }
                });

                // Only a pass that neither placed a table nor ended on a keyword is reported as a
                // drawing failure.
                if (!placed && !answered && !drawn)
                {
                    Say(ed, "the " + title + " could not be drawn — see the fault log. The run ends; what was placed stays.");
                    return;
                }

                if (placed)
                {
                    o.Done = true;
                    try { if (Host != null && Host.Placed != null) Host.Placed(o); }
                    catch (System.Exception ex) { Fault.Note("TableRun — after a table landed", ex); }
                    // PlacedOne returns true when another table is still to go in, and the next
                    // pass starts on it at once.
                    if (s.PlacedOne()) continue;
                    Say(ed, s.Placed + (s.Placed == 1 ? " table" : " tables") + " placed — that was the last one going in. The run is one Ctrl+Z.");
                    return;
                }
                // Next skips the current table without placing it. When there is no next table the
                // run ends with a count of what was placed.
                if (kw == "Next")
                {
                    if (s.Next()) continue;
                    Say(ed, "that was the last one going in" + (s.Placed > 0 ? "; " + s.Placed + " placed." : "; nothing placed."));
                    return;
                }
                // Leaving by break, rather than return, prints the closing summary below.
                break; // Finish or Escape
            }

            Say(ed, s.Placed == 0 ? "ended; nothing was placed."
                : "ended; " + s.Placed + (s.Placed == 1 ? " table" : " tables") + " placed, each one Ctrl+Z.");
        }

        // Puts in the table held from an earlier click, then starts the next table
        // while the run still has one going in.
        public static void Put()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // _pending and _carry are both read and cleared before any check, so an early exit
            // leaves nothing for a later command to pick up.
            Pending p = _pending;
            _pending = null;
            TableRunState s = _state;
            bool carried = _carry;
            _carry = false;
            if (doc == null) { End(); return; }
            Editor ed = doc.Editor;
            // The held click is used only when the run was carried, the click and state are both
            // present, and the click was made in the active drawing.
            if (!carried || p == null || s == null || p.Sheet == null
                || !string.Equals(p.Drawing, doc.Name ?? "", StringComparison.OrdinalIgnoreCase))
            {
                End();
                return;
            }

            TablePlacer.Outcome o = new TablePlacer.Outcome { Of = 1 };
            bool drawn = CommandBridge.RunInDocument((d, tr) =>
            {
                // Puts back the view from the click before drawing, so the table lands where it
                // was clicked.
                if (p.View != null)
                {
                    try { ed.SetCurrentView(p.View); }
                    catch (System.Exception ex) { Fault.Note("TableRun — the view at the click was not put back", ex); }
                }
                Database db = d.Database;
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                o.Space = TableInserter.SpaceName(tr, space);
                ObjectId layer = LayerState.Ensure(db, tr, TableRules.LayerNow(), 0);
                Table table = TableInserter.Draw(p.Sheet, db, tr, space, layer);
                table.TransformBy(TableGhostJig.Placement(p.Point, p.Ucs));
                TableInserter.Stamp(table, tr, db, p.Spec, p.Sheet.Image(), "LSTABLEINSERT");
                o.Handles.Add(table.Handle.ToString());
                o.Names.Add(p.Sheet.Title);
                ed.WriteMessage("\n" + Brand.LinePrefix + " {0}: the {1} on {2} in {3} — one undo.\n", "LSTABLEINSERT", p.Sheet.Title, TableRules.LayerNow(), o.Space);
            });

            // The saved view is disposed once the transaction has used it. Any failure here is
            // ignored.
            try { if (p.View != null) p.View.Dispose(); } catch { }

            if (!drawn)
            {
                Say(ed, "the " + p.Sheet.Title + " could not be drawn — see the fault log. The run ends; what was placed stays.");
                End();
                return;
            }

            o.Done = true;
            try { if (Host != null && Host.Placed != null) Host.Placed(o); }
            catch (System.Exception ex) { Fault.Note("TableRun — after a table landed", ex); }

            // When more tables remain, the next command is queued with _carry set, so Typed goes
            // on with this run. If queuing throws, the carry is dropped and the run ends.
            if (s.PlacedOne())
            {
                _carry = true;
                try
                {
                    QueuedCommand.Mark();
                    doc.SendStringToExecute("_.LSTABLEINSERT ", true, false, false);
                }
                catch (System.Exception ex)
                {
                    _carry = false;
                    End();
                    Fault.Note("TableRun — the next table was not started", ex);
                }
                return;
            }
            Say(ed, s.Placed + (s.Placed == 1 ? " table" : " tables") + " placed — that was the last one going in. Each is one Ctrl+Z.");
            End();
        }

        /// <summary>
        /// Returns the cached sheet for the spec's signature, or builds one through Host.Sheet. A
        /// build failure is logged and gives null, and null results are not cached, so the next
        /// call tries again.
        /// </summary>
        private static TableSheet SheetFor(TableSpec spec, out bool cached)
        {
            cached = false;
            string key = spec.Signature();
            TableSheet held;
            if (_sheets.TryGetValue(key, out held)) { cached = true; return held; }
            TableSheet s;
            try { s = Host.Sheet(spec); }
            catch (System.Exception ex) { Fault.Note("TableRun — the table was not built", ex); s = null; }
            if (s != null)
            {
                // At more than 40 entries the whole cache is cleared before adding, so it never
                // holds more than 41 sheets.
                if (_sheets.Count > 40) _sheets.Clear();
                _sheets[key] = s;
            }
            return s;
        }

        internal static void ForgetSheets() { _sheets.Clear(); }

        /// <summary>
        /// Timing lines go to HatchTagLog. A logging failure is never allowed to reach the run.
        /// </summary>
        private static void Perf(string line)
        {
            try { HatchTagLog.Line(line); } catch { }
        }

        // A schedule with nothing to list waits on the keywords until Finish or Again;
        // Next is offered only while there is a next table.
        private static string AskOnly(Editor ed, TableRunState s)
        {
            PromptKeywordOptions o = new PromptKeywordOptions("\n" + Brand.LinePrefix + " Insert Table — "
                + TableRules.Name(s.Current) + " has nothing to list on " + TableRules.ScopeWord(s.Draft.Scope))
            { AllowNone = true };
            o.AppendKeywordsToMessage = true;
            // Next is offered only when a table follows the current one.
            if (s.After().HasValue) o.Keywords.Add("Next");
            o.Keywords.Add("Finish");
            // Again is added hidden but enabled. The prompt does not list it, yet the tab can
            // still type it through Answer.
            o.Keywords.Add("Again", "Again", "Again", false, true);

            PromptResult r = ed.GetKeywords(o);
            if (r.Status == PromptStatus.Keyword || r.Status == PromptStatus.OK)
                return string.IsNullOrEmpty(r.StringResult) ? "Finish" : r.StringResult;
            return "Finish";
        }

        // --- the tab -------------------------------------------------------

        private static void Show(TableRunState s, TableRunFacts f)
        {
            _facts = f;
            bool first = _tab == null;
            if (_tab == null)
            {
                _tab = new LayingTabHost
                {
                    TabId = "LS_TABLE_TAB",
                    Title = "Placing · Table",
                    KeyTip = "PT",
                    ActKey = "Finish",
                    CancelKey = null,
                    Press = OnPress,
                    ListFor = OnList,
                    Picked = OnPicked
                };
            }
            try { _tab.Panels = TableTab.Panels(s, f); }
            catch (System.Exception ex)
            { Fault.Note("TableRun — the tab's panels", ex); return; }

            // The tab is shown at once the first time, or when the ribbon is showing some other
            // tab; otherwise the existing tab is refreshed.
            if (first || LayingRibbon.Shown != "LS_TABLE_TAB")
                LayingRibbon.ShowNow(_tab);
            else
                LayingRibbon.Show(_tab);
        }

        // A key pressed on the tab, sent into the command's prompt as it would be typed.
        private static void Answer(string key)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // A press is typed into the prompt only while Loop is running and
                // QueuedCommand.Marked() allows it. Otherwise it is dropped.
                if (doc != null && Running && QueuedCommand.Marked())
                    doc.SendStringToExecute("_" + key + " ", true, false, false);
            }
            catch (System.Exception ex) { Fault.Note("TableRun — a press did not reach the prompt", ex); }
        }

        /// <summary>
        /// Finish and Next go straight to the prompt. Headings and WholeProject change the data the
        /// tables are read from, so they clear the sheet cache. Every other key goes to the run
        /// state and redraws only when the state reports a change.
        /// </summary>
        private static void OnPress(string key, double? number, double step)
        {
            TableRunState s = _state;
            if (s == null || string.IsNullOrEmpty(key)) return;

            if (key == "Finish" || key == "Next") { Answer(key); return; }

            if (key == "Headings")
            {
                try
                {
                    // After headings are edited the cache is cleared, but nothing is redrawn until
                    // the next Again.
                    if (Host != null && Host.OpenCodes != null) Host.OpenCodes(s.Current);
                    ForgetSheets();
                }
                catch (System.Exception ex) { Fault.Note("TableRun — Headings…", ex); }
                return;
            }

            // WholeProject carries on to s.Press below after filling the draft, so the same press
            // can also trigger a redraw.
            if (key == "WholeProject" && Host != null && Host.FillProject != null)
            {
                try { Host.FillProject(s.Draft); ForgetSheets(); }
                catch (System.Exception ex) { Fault.Note("TableRun — Whole Project was not read", ex); }
            }

            if (s.Press(key)) Answer("Again");
        }

        // A list's rows in a given order, for the tab to paint — same rules,
        // same remembered order, the list shown here is the list the paper uses.
        private static IList<string> OnList(string act)
        {
            TableRunState s = _state;
            if (s == null) return null;
            try
            {
                // Rows for the What list. The current schedule is marked with a bullet, and each
                // title is given in legend form only when the draft is set to legends and that
                // schedule has one.
                if (act == "What")
                    return s.Offered().Select(t => (t == s.Current ? "● " : "     ")
                        + TableRules.TitleOf(t, s.Draft.As == TableAs.Legend && TableRules.HasLegend(t)
                            ? TableAs.Legend : TableAs.Table)).ToList();
                if (act == "Cols")
                    return s.ColumnRows(out _colKeys);
                if (act == "Sections")
                    return TableTab.SectionRows(SectionsNow(s));
            }
            catch (System.Exception ex)
            { Fault.Note("TableRun — a list on the tab", ex); }
            return null;
        }

        /// <summary>
        /// Sections of the current schedule in scope, from the host. An empty list is returned when
        /// the host cannot supply them or throws.
        /// </summary>
        private static List<KeyValuePair<string, string>> SectionsNow(TableRunState s)
        {
            try
            {
                return Host != null && Host.Sections != null
                    ? Host.Sections(s.Current, s.Draft.Scope)
                    : new List<KeyValuePair<string, string>>();
            }
            catch { return new List<KeyValuePair<string, string>>(); }
        }

        // A row marked on a tab: What picks the paper, the others mark/unmark,
        // sections carries the new order. Any of them says "again" — the
        // command reads the whole table again and draws the new choices.
        private static void OnPicked(string act, int row)
        {
            TableRunState s = _state;
            if (s == null || row < 0) return;
            try
            {
                if (act == "What")
                {
                    List<ScheduleType> offered = s.Offered();
                    // A row past the end of the offered list is ignored, and picking the schedule
                    // already current does nothing.
                    if (row >= offered.Count) return;
                    if (offered[row] != s.Current) { s.Pick(offered[row]); Perf("table run › What picked: " + s.Title); Answer("Again"); }
                    return;
                }
                if (act == "Cols")
                {
                    // Relies on _colKeys from the last "Cols" list; a row outside it is ignored.
                    if (row < _colKeys.Count && s.ToggleColumn(_colKeys[row])) Answer("Again");
                    return;
                }
                if (act == "Sections")
                {
                    bool moved;
                    // A pick that does not change the order returns without writing anything or
                    // redrawing.
                    List<string> order = TableTab.SectionOrderAfter(SectionsNow(s), row, out moved);
                    if (!moved || Host == null || Host.SetSectionOrder == null) return;
                    Host.SetSectionOrder(s.Current, order);
                    ForgetSheets();
                    Answer("Again");
                }
            }
            catch (System.Exception ex)
            { Fault.Note("TableRun — a row picked on the tab", ex); }
        }
    }
}
