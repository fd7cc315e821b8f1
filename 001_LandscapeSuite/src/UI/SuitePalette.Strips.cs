using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Annotation;
using LandscapeSuite.UI;
using LandscapeSuite.Core.Tables;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        /// <summary>
        /// Take a door from the update card's tables pair: Update this Table updates the listed
        /// table — its document is made the current one first — and All Tables is the same over
        /// every table it read.
        /// </summary>
        private bool TablesDoor(string door)
        {
            if (door == null) return false;
            bool one = door.StartsWith("tblupd:", StringComparison.Ordinal);
            bool all = door.StartsWith("tblall:", StringComparison.Ordinal);
            if (!one && !all) return false;
            // Both prefixes "tblupd:" and "tblall:" are seven characters, so the rest starts right
            // after either one.
            string rest = door.Substring(7);
            string doc = rest;
            string handle = null;
            if (one)
            {
                // The last bar splits the document path from the table handle, so a bar inside the
                // path stays part of the path. A bar at the start or none at all leaves nothing to
                // update, but the door is still taken.
                int bar = rest.LastIndexOf('|');
                if (bar <= 0) return true;
                doc = rest.Substring(0, bar);
                handle = rest.Substring(bar + 1);
            }
            TableFindings found;
            // The findings are keyed by the document path carried in the door. When that reading
            // is gone the door is still taken, so no other door handler acts on it.
            if (!_tblFind.TryGetValue(doc, out found))
            {
                Flash("that table list is gone — the next settle reads it again.");
                return true;
            }
            // Update All keeps every stale table. Update this Table keeps only the one whose
            // handle matches, ignoring case.
            var update = found.Stale
                .Where(p => !one || string.Equals(p.Handle, handle, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (update.Count == 0)
            {
                Flash("nothing out of date there now.");
                return true;
            }
            // Tables with cells changed by hand are asked about before they are written over.
            var hand = update.Where(p => p.Hand.Count > 0).ToList();
            if (hand.Count > 0)
            {
                string list = string.Join("\n", hand
                    .Select(p => "• " + p.Title + " · " + p.Space + ": " + HandEdits.Say(p.Hand))
                    .ToArray());
                if (one)
                {
                    if (!Ask.Act(Resources, "Update the Table", "Write over the cells changed by hand?",
                        list + "\n\nUpdate writes over them.", "Update and Write Over", "Leave the Table",
                        "One Ctrl+Z puts the table back."))
                        return true;
                }
                else
                {
                    var answer = Ask.Three(Resources, "Update All", "Write over the cells changed by hand?",
                        list + "\n\nUpdate All writes over those cells; Update the Rest leaves those tables as they are.",
                        "Update All", "Update the Rest", "Update Nothing", "One Ctrl+Z puts the tables back.");
                    // A default answer (the window closed or Update Nothing) stops here, before
                    // anything is written.
                    if (answer == default(AskAnswer)) return true;
                    if (answer == AskAnswer.Second)
                        update = update.Where(p => p.Hand.Count == 0).ToList();
                    // Update the Rest can leave no table at all when every stale one was changed
                    // by hand.
                    if (update.Count == 0) return true;
                }
            }
            var cur0 = Application.DocumentManager.MdiActiveDocument;
            // The table's document is made current before the update, since the update works on a
            // document named by its path. A null name counts as empty.
            if (cur0 == null || !string.Equals(cur0.Name ?? "", doc, StringComparison.OrdinalIgnoreCase))
                WatchOpen(doc);
            TablesUpdate(update, doc, false);
            return true;
        }

        /// <summary>
        /// Install the strip: a watch on what the current document has selected, so a single
        /// picked table opens the strip and anything else closes it. The strip checks the pick,
        /// makes sure the database has read everything the last change made, then asks again.
        /// </summary>
        internal void TableStripInstall()
                {
            try
            {
                var dm = Application.DocumentManager;
                // A document switch hooks the new document, which the hooked set makes a no-op if
                // it is already hooked, and closes the strip, since its anchor was in the other
                // document.
                dm.DocumentActivated += (s, e) => { StripHook(e.Document); StripHide(); };
                // The hooked set lets go of a closing document, so it holds no dead documents and
                // a new one can be hooked.
                dm.DocumentToBeDestroyed += (s, e) => { if (e.Document == _stripDoc) StripHide(); _stripHooked.Remove(e.Document); };
                foreach (Document d in Application.DocumentManager)
                    StripHook(d);

                PickFirst.Install();

                // A mouse-up while the strip shows looks at the pick once more.
                DoubleClickHook.OnMouseUp = () => { if (_strip != null && _strip.IsVisible) StripCheckOnIdle(); };

                TableContextMenu.SendTo = (w, id) => SendTableTo(w, id);
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.TableStripInstall — the table strip does not follow picks", ex); }
                }

        /// <summary>Put the selection watch on a document: done once per document.</summary>
        private void StripHook(Document d)
                {
            // Add returns false for a document already in the set, so each event is hooked at most
            // once per document.
            if (d == null || !_stripHooked.Add(d)) return;
            try
            {
                // A selection event runs inside AutoCAD's own dispatch; looking there is the
                // mistake, so a change only asks the document to look when it is idle.
                d.ImpliedSelectionChanged += (s, e) => { _stripAgain = 0; StripCheckOnIdle(); };
                // A command starting on the anchored table's document closes the strip, since the
                // command may change or erase the table.
                d.CommandWillStart += (s, e) => { if (d == _stripDoc) StripHide(); };
                d.CommandEnded += (s, e) => { _stripAgain = 0; StripCheckOnIdle(); };
                // Panning or zooming moves the table on screen, so the strip is placed again.
                d.ViewChanged += (s, e) => { if (d == _stripDoc) StripPlace(); };
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.StripHook", ex); }
                }

        /// <summary>
        /// Ask the strip to look at the selection once more, when AutoCAD has finished the work
        /// it asked for during the change the selection watch heard.
        /// </summary>
        private void StripCheckOnIdle()
                {
            // At most one idle check is queued at a time. Further requests fold into the one
            // already owed.
            if (_stripCheckOwed) return;
            _stripCheckOwed = true;
            EventHandler h = null;
            h = (a, ex) =>
            {
                // The handler takes itself off first, so it runs once per request even if
                // StripCheck throws.
                try { Application.Idle -= h; } catch { }
                // The flag is cleared before the check, so a check can queue the next one, as the
                // Wait retry does.
                _stripCheckOwed = false;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try { StripCheck(); }
                catch (Exception e) { Core.Fault.Note("SuitePalette.StripCheck", e); }
                // A check held longer than 250 ms is written to the log. Shorter checks leave no
                // line.
                if (sw.ElapsedMilliseconds > 250)
                    try { HatchTagLog.Line("perf › the table strip's pick check held AutoCAD " + sw.ElapsedMilliseconds + " ms"); } catch { }
            };
            // When the idle hook cannot be added, the flag is cleared so later requests are not
            // blocked forever.
            try { Application.Idle += h; } catch { _stripCheckOwed = false; }
                }

        /// <summary>
        /// Read the pick: a single picked table opens the strip on its spec and reading, and
        /// anything else closes it.
        /// </summary>
        private void StripCheck()
                {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || !string.IsNullOrEmpty(doc.CommandInProgress)
                || RedoGuard.Holds() || TableRun.Running) { StripHide(); return; }
            // Without a current project there is no spec or settings to read.
            if (Db.GetCurrentProject() == null) { StripHide(); return; }

            ObjectId id = ObjectId.Null;
            ObjectId[] ids;
            // Busy closes the strip (a real command); Wait asks again a moment later, so the
            // strip follows one left-click.
            var gate = PickFirst.ReadImplied(doc, out ids, false);
            if (gate == PickFirst.Gate.Busy) { StripHide(); return; }
            if (gate == PickFirst.Gate.Wait)
            { PickFirst.Again(StripCheckOnIdle, _stripAgain++); return; }
            // The pick is a real one: end the patience.
            _stripAgain = 0;
            // Only a pick of exactly one object can anchor the strip. Zero or several picks close
            // it.
            if (ids != null && ids.Length == 1) id = ids[0];
            if (id.IsNull) { StripHide(); return; }

            // Re-picking the anchored table only follows the chosen cell. The spec is not read
            // again.
            if (id == _stripId && doc == _stripDoc && _strip != null && _strip.IsVisible)
            { StripFollowCell(doc); return; }     // the same table: move the box, do not rebuild
            TablePlacer.Geom g;
            var r = TablePlacer.ReadOne(doc, id, out g);
            // A pick that does not read as a placed table, such as another object, closes the
            // strip.
            if (r == null || g == null) { StripHide(); return; }

            var lookup = LookupNow();
            bool matched;
            var spec = SpecOfRead(r, lookup, out matched);
            var state = new StripState
            {
                Handle = r.Handle, Space = r.Space, Type = spec.Type, As = spec.As, Scope = spec.Scope,
                Cols = new List<string>(spec.Cols), Look = spec.Look.Copy(), Ctb = r.Ctb ?? "",
            };
            List<ScheduleBuilder.Column> def;
            if (lookup.Cols.TryGetValue(spec.Type, out def))
            {
                // The headers offered for adding use the casing chosen for this type, so they
                // match the headers already shown.
                var casing = CaseFor(spec.Type);
                foreach (var c in def)
                    state.Available.Add(new ColDef { Key = c.Key, Header = ScheduleBuilder.Head(c.Header, casing), Kind = c.Kind });
            }

            // The changed-by-hand cells, counted on the state.
            try
            {
                // A failed or absent image counts as no hand edits, rather than stopping the
                // strip.
                _stripHand = r.Image != null
                    ? Core.Tables.HandEdits.Find(r.Image, (row, col) => TablePlacer.CellOf(r, row, col))
                    : new List<string>();
            }
            catch { _stripHand = new List<string>(); }
            state.HandEdits = _stripHand.Count;

            // The column last picked to be re-gripped after a rebuild: it stays the anchor while
            // it is one of the shown columns.
            if (_stripRegrip && !string.IsNullOrEmpty(_stripRepick) && state.Cols.Contains(_stripRepick))
                state.Picked = _stripRepick;
            _stripRegrip = false; _stripRepick = null;

            // The anchor fields are set only after the read has fully succeeded, so a failed read
            // leaves nothing half set.
            _stripState = state;
            _stripId = id;
            _stripGeom = g;
            _stripDoc = doc;
            StripShow();
            StripFollowCell(doc);
                }

        /// <summary>Show the strip for the picked table and place it under its top-left corner.</summary>
        private void StripShow()
                {
            try
            {
                if (_strip == null)
                {
                    _strip = new TableStripWindow(Resources);
                    _strip.Pressed = StripPressed;
                    _strip.Picked = StripPicked;
                    _strip.ListFor = StripList;
                    // Closing the window drops the reference, so the next show builds a new one.
                    _strip.Closed += (a, ex) => { _strip = null; };
                }
                _strip.Fill(_stripState);
                if (!_strip.IsVisible) _strip.Show();
                StripPlace();
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.StripShow", ex); }
                }

        /// <summary>Move the strip under its table.</summary>
        private void StripPlace()
                {
            try
            {
                if (_strip == null || _stripGeom == null || _stripDoc == null) return;
                Point s;
                Rect monitor;
                // The table's top-left corner sits at fraction (0, 1). When it cannot be mapped to
                // a screen, the strip closes.
                if (!TableScreen.ToScreen(_stripDoc, _stripGeom.At(0, 1), out s, out monitor)) { StripHide(); return; }
                // The strip sits 8 pixels below the corner, kept within that monitor.
                _strip.PlaceAt(new Point(s.X, s.Y + 8), monitor);
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.StripPlace", ex); }
                }

        /// <summary>Close the strip and let go of the anchored table.</summary>
        private void StripHide()
                {
            try { if (_strip != null && _strip.IsVisible) _strip.Hide(); } catch { }
            // The document is kept, so a document switch can still compare against it. Only the
            // table anchor is dropped.
            _stripId = ObjectId.Null; _stripGeom = null; _stripState = null;
            // The picked column's light goes out with the strip.
            try { Drawing.Lights.TableColumn(null, null); }
            catch { }
                }

        /// <summary>The column a picked table cell is in, or -1.</summary>
        private static int CellPickedColumn(Document doc, ObjectId id)
                {
            // During a redo the table is not opened, and no cell counts as chosen.
            if (doc == null || id.IsNull || id.IsErased || RedoGuard.Holds()) return -1;
            try
            {
                using (var l = UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var t = tr.GetObject(id, OpenMode.ForRead) as Table;
                    int col = -1;
                    if (t != null)
                    {
                        // The column of the cell last chosen, or -1 when no cell is chosen.
                        if (t.HasSubSelection && t.SubSelection != null && t.SubSelection.LeftColumn >= 0)
                            col = t.SubSelection.LeftColumn;
                    }
                    // The read-only transaction is committed, not aborted, which is the cheaper
                    // way to end an open-close read.
                    tr.Commit();
                    return col;
                }
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.CellPickedColumn", ex); return -1; }
                }

        /// <summary>Follow the selected column in the chip box while the strip shows.</summary>
        private void StripFollowCell(Document doc)
                {
            var s = _stripState;
            if (s == null) return;
            // The board has no cell column to follow: its own follow takes over.
            if (s.As == TableAs.Board)
                { BoardFollowCell(doc, _stripId, s); return; }
            int col = CellPickedColumn(doc, _stripId);
            // Only a column the strip shows, and one that differs from the current pick, causes a
            // refill. An out-of-range cell column is ignored.
            if (col >= 0 && col < s.Cols.Count && s.Cols[col] != s.Picked)
            {
                s.Picked = s.Cols[col];
                if (_strip != null) _strip.Fill(s);
            }
            // The picked column, lit on the canvas.
            StripLightColumn();
                }

        /// <summary>Light the strip's picked column on the canvas, or put the light out.</summary>
        private void StripLightColumn()
                {
            try
            {
                var s = _stripState;
                var g = _stripGeom;
                if (s != null && s.As == TableAs.Board) { Drawing.Lights.TableColumn(null, null); return; }
                // A picked key no longer among the columns gives -1, which puts the light out.
                int i = (s == null || g == null || string.IsNullOrEmpty(s.Picked))
                    ? -1 : s.Cols.IndexOf(s.Picked);
                // The index is checked against the geometry's column widths too, since the columns
                // shown and the columns built can differ in count. A table with no width or height
                // gets no light.
                if (i < 0 || i >= g.ColW.Count || !(g.W > 0) || !(g.H > 0))
                    { Drawing.Lights.TableColumn(null, null); return; }
                // The column's left edge and width as fractions of the whole table's width.
                double x = 0;
                for (int j = 0; j < i; j++) x += g.ColW[j];
                // The fractions use cumulative widths. With widths 20, 30, 50 on a width of 100,
                // column 1 runs from 0.2 to 0.5.
                double f0 = x / g.W, f1 = (x + g.ColW[i]) / g.W;
                Drawing.Lights.TableColumn(_stripDoc, new Drawing.Lights.StaleTable
                {
                    Space = s.Space, Handle = s.Handle, Chip = s.HeaderOf(s.Picked),
                    // The column's four corners, going round its outline.
                    Corners = new[] { g.At(f0, 0), g.At(f1, 0), g.At(f1, 1), g.At(f0, 1) },
                });
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.StripLightColumn", ex); }
                }

        /// <summary>A strip button: move the picked column left or right, or the leave button.</summary>
        private void StripPressed(string key)
                {
            var s = _stripState;
            if (s == null) return;
            if (key == "left") { StripDo(s, TableStrip.Move(s, -1)); return; }
            if (key == "right") { StripDo(s, TableStrip.Move(s, +1)); return; }
            if (key == "leave") { StripDo(s, TableStrip.Leave(s)); return; }
        }

        /// <summary>
        /// The rows an entry list asks for: the addable columns, the look rows, the sections,
        /// or where the table can be sent; the rest are not lists.
        /// </summary>
        private IList<string> StripList(string key)
                {
            var s = _stripState;
            if (s == null) return null;
            try
            {
                if (key == "add")
                    return s.Addable().Select(c => c.Header).ToList();
                if (key == "look")
                    return TableStrip.LookRows(s);
                if (key == "sections")
                {
                    // The table rows are read again so the section list reflects the drawing as it
                    // is now.
                    TablesReadRows(true);
                    // The sections are kept so that a chosen row index can be turned into an order
                    // later.
                    _stripSections = TablesSections(s.Type, s.Scope);
                    return TableTab.SectionRows(_stripSections);
                }
                if (key == "send") return StripSendRows();
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.StripList", ex); }
            return null;
        }

        /// <summary>A row of the open entry list was chosen.</summary>
        private void StripPicked(string key, int row)
                {
            var s = _stripState;
            if (s == null || row < 0) return;
            if (key == "add")
            {
                var add = s.Addable();
                // The addable list is rebuilt here, so a row past its current end is ignored.
                if (row < add.Count) StripDo(s, TableStrip.Add(s, add[row].Key));
            }
            else if (key == "look")
            {
                var a = TableStrip.LookPicked(s, row);
                // Remember the Symbol and Colour choices as the project's settings.
                if (a.Look != null && a.Look.TrueTiles != s.Look.TrueTiles)
                    try { if (Db.GetCurrentProject() != null) Db.SetSetting("sched_tbl_symbol", a.Look.TrueTiles ? "tiles" : "hatch"); }
                    catch (Exception ex) { Core.Fault.Note("SuitePalette — the Symbol choice was not remembered", ex); }
                if (a.Look != null && a.Look.Colour != s.Look.Colour)
                    try { if (Db.GetCurrentProject() != null) Db.SetSetting("sched_tbl_colour", Core.Tables.TableFace.ColourWord(a.Look.Colour)); }
                    catch (Exception ex) { Core.Fault.Note("SuitePalette — the Colour choice was not remembered", ex); }
                StripDo(s, a);
            }
            else if (key == "sections")
            {
                bool moved;
                var order = TableTab.SectionOrderAfter(_stripSections, row, out moved);
                // Choosing a row that does not move a section changes nothing and writes nothing.
                if (!moved) return;
                TablesSetSectionOrder(s.Type, order);
                // A hard-like table shown without heads gets its heads turned on.
                Core.Tables.TableLook look = null;
                if (s.Look != null && !s.Look.Heads && ScheduleBuilder.IsHardLike(s.Type))
                { look = s.Look.Copy(); look.Heads = true; }
                StripDo(s, new StripAct { Cols = new List<string>(s.Cols), Look = look,
                    Picked = s.Picked, Says = order == null ? "sections back to the default order"
                        : "a section moved up" });
            }
            else if (key == "send") StripSend(s, row);
                }

        /// <summary>
        /// Apply a strip change: the cells changed by hand are asked about first, then the
        /// table is updated and re-gripped once it is rebuilt.
        /// </summary>
        private void StripDo(StripState s, StripAct a)
                {
            // A change that alters nothing is dropped before any window asks about hand edits.
            if (s == null || a == null || !a.Changes || _stripDoc == null) return;
            var placed = new PlacedTable
            {
                Handle = s.Handle, Path = _stripDoc.Name, Space = s.Space,
                Type = s.Type, As = s.As, Scope = s.Scope,
                Cols = new List<string>(s.Cols), Look = s.Look.Copy(),
                Hand = new List<string>(_stripHand),
                EditCols = a.Cols != null ? new List<string>(a.Cols) : null,
                EditLook = a.Look != null ? a.Look.Copy() : null,
            };
            var ask = AskHandEdits(new List<PlacedTable> { placed }, true);
            // Declining the hand-edit question, or an empty answer, leaves the table untouched and
            // the strip open.
            if (ask == null || ask.Count == 0) return;
            _stripRepick = a.Picked;
            _stripRegrip = true;
            Log("tables › " + TableStrip.Said(s, a));
            // The strip closes before the update because the rebuild replaces the table. It
            // reopens through the re-grip selection.
            StripHide();
            TablesUpdate(ask, null, false);
        }

        /// <summary>Re-grip the rebuilt table once it is built, when a change asked for one.</summary>
        private void StripAfter(TablePlacer.Outcome o)
                {
            if (!_stripRegrip) return;
            // A re-grip is done only for exactly one rebuilt table. Any other outcome drops the
            // remembered column.
            if (o == null || !o.Done || o.Handles.Count != 1) { _stripRegrip = false; _stripRepick = null; return; }
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Selecting the rebuilt table fires the selection event, which reopens the strip
                // with the remembered column.
                if (doc != null) TablePlacer.Select(doc, o.Handles[0], o.Space);
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.StripAfter", ex); _stripRegrip = false; }
                }

        // ===================== Tags and markers — the Annotation strip's work =====================

        /// <summary>Open the tag options window.</summary>
        internal void OpenTagPrefs()
                {
            CalloutPrefs_Click(null, null);
                }

        /// <summary>
        /// Put the current tag options on every tag already in the drawing, reached from the
        /// Project folder's retag line.
        /// </summary>
        internal void UpdateTagsGuarded()
                {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            PjNeedGo_Click(new TextBlock { Tag = "tagrestyle:" + doc.Name }, null);
                }

        /// <summary>
        /// The Tag All run's request — plants and hatches with no tag yet, on the settled layers.
        /// </summary>
        internal static TagRun.Request TagAllRequest()
                {
            // The false/true argument picks the plants or hatches setting. A kind left out of Tag
            // All is still passed with its Out flag set.
            bool plants = AnnoSettings.IncludeInTagAll(false), hatches = AnnoSettings.IncludeInTagAll(true);
            return new TagRun.Request
            {
                Command = "LSTAGALL", Selected = false,
                Blocks = TagRuns.Lays(false, plants), Hatches = TagRuns.Lays(false, hatches),
                BlocksOut = !plants, HatchesOut = !hatches, Runs = true,
            };
        }

        /// <summary>Tag All's door: the run made while nothing else is running.</summary>
        internal void TagAllDoor(TagRun.Request req)
                {
            if (req == null) return;
            if (LockedDoor("tag all")) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Log("tags › Tag All — every plant and hatch with no tag…");
            // The run's outcome comes back through the dispatcher, so the after-work runs on the
            // UI thread.
            TagRun.Run(doc, req, oc => Dispatcher.BeginInvoke((Action)(() => AfterTagRun(oc))));
                }

        /// <summary>The Tag Selected run's door: the items already picked in AutoCAD.</summary>
        internal void TagSelectedDoor(HashSet<ObjectId> blocks, HashSet<string> hatches,
            List<ObjectId> erase = null, HashSet<ObjectId> runs = null)
                {
            if (LockedDoor("tag selected")) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            bool p = blocks != null && blocks.Count > 0, h = hatches != null && hatches.Count > 0;
            bool r = runs != null && runs.Count > 0;
            // A selection holding nothing taggable starts no run.
            if (!p && !h && !r) { return; }
            var req = new TagRun.Request
            {
                Command = erase != null ? "LSPAPERRELAY" : "LSTAGSEL", Selected = true,
                Blocks = p, Hatches = h,
                BlockScope = p ? blocks : null, HatchScope = h ? hatches : null,
                Runs = r, RunScope = r ? runs : null,
                Erase = erase,
            };
            TagRun.Run(doc, req, oc => Dispatcher.BeginInvoke((Action)(() => AfterTagRun(oc))));
                }

        /// <summary>A tag run is done: say the outcome, redo the tag coverage, check the health.</summary>
        private void AfterTagRun(TagRun.Outcome oc)
                {
            try { if (oc != null && !string.IsNullOrEmpty(oc.Line)) Log("tags › " + oc.Line); }
            catch { }
            RefreshCoverage(true);
            TagHealthSoon();
        }

        /// <summary>
        /// The furniture row's Replace. The block takes the size chosen for the view first. A
        /// data card gets the sized symbol when there is one, or else a block made from its
        /// size's shape formula; what could not be made is said in the log.
        /// </summary>
        private BlockDef FurnitureForReplace(BlockDef def, string vk)
        {
            var found = FurnitureForReplace(def);
            string why;
            if (found != null)
            {
                var size = FurnitureSizeFor(found, vk);
                // The size is matched against the view key before the symbol choice below, which
                // uses the same size.
                if (size != null) found.PlacementSizeId = size.Id;
            }
            if (found != null && found.IsDataCard)
            {
                var symbol = SizeFurnitureBlock(FurnitureSizeFor(found, vk));
                if (symbol != null) { found.SymbolId = symbol.Id; return found; }
            }
            // Any found item that already has a symbol, or is not a data card, is returned as it
            // is. Only a data card with no symbol goes on to have a block made.
            if (found == null || !string.IsNullOrEmpty(found.SymbolId) || !found.IsDataCard) return found;
            found.MadeBlock = Core.FurnitureShapes.MadeFor(FurnitureSizeFor(found, vk), out why);
            if (found.MadeBlock == null)
                Log("replace › " + found.Name + " — " + why + ".");
            else if (!found.MadeBlock.Geom.Known && Core.FurnitureShapes.FirstSay(found.MadeBlock.Geom.Kind))
                Log("replace › " + found.MadeBlock.Geom.Note);
            return found;
        }
    }
}
