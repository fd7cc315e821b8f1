using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;             // Point3d
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;             // TableInserter
using Schedules = LandscapeSuite.Core.ScheduleBuilder;
using Tables = LandscapeSuite.Core.Tables;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        // ONE does what the Inspector says: one selected table rebuilds itself, one that is not a suite
        // table is called out, and with none picked every stale table in the drawing is updated.
        internal void TablesUpdateHere()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                if (DrawingLock.Refuse("LSTABLEUPDATE")) return;          // A writing drawing, a read-only one, or one whose lock has not reached us.
                TablesReadRows(project: true);
                var all = TablesPlaced(doc, _tblSheet, _tblProject);
                RecordTableFindings(doc, all);                            // What this once-over found is what the strip reports on its own too.
                var list = all.Where(p => p.Changes > 0).ToList();

                var picked = TableContextMenu.TakePending(doc);           // One selected table: update it, whether or not the Tables window knew it was there.
                if (picked != null)
                {
                    // Handles are matched as text, ignoring case, against the handles the scan
                    // reported.
                    var keys = new HashSet<string>(picked.Select(i => i.Handle.ToString()),
                        StringComparer.OrdinalIgnoreCase);
                    var one = all.Where(p => keys.Contains(p.Handle)).ToList();
                    // None of the picked objects is a placed suite table. The command stops here
                    // without touching the marks.
                    if (one.Count == 0)
                    {
                        doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSTABLEUPDATE: that is not a suite table.\n");
                        return;
                    }
                    list = one.Where(p => p.Changes > 0).ToList();
                    if (list.Count == 0)
                    {
                        doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSTABLEUPDATE: the " +
                            one[0].Title + " is up to date.\n");
                        return;
                    }
                }
                // This is reached with nothing picked and nothing stale, or with nothing placed at
                // all. The marks are refreshed here because no update will run to refresh them.
                if (list.Count == 0)
                {
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSTABLEUPDATE: " +
                        (all.Count == 0 ? "no suite table in this drawing." : "every suite table in this drawing is up to date.") + "\n");
                    TablesMarksNow(doc, all);
                    return;
                }
                // Although one is false, AskHandEdits still asks the single-table question when
                // the list holds one table.
                var hold = AskHandEdits(list, one: false);                // Named and asked; what is left is written, what is refused stays — one Ctrl+Z away.
                // Null means the user declined. Empty means Update the Rest left no table without
                // hand edits.
                if (hold == null || hold.Count == 0) return;              // Nothing left, or the user said no.
                TablesUpdateNow(hold, false);
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.TablesUpdateHere", ex); }
        }

        // The hold-back: what a table has in it with no word behind it is NAMED and asked about before
        // the updater writes over it; refused, those tables are simply left out of the batch. Returns
        // what should still run — null when nothing should.
        internal List<PlacedTable> AskHandEdits(List<PlacedTable> list, bool one)
        {
            if (list == null) return null;
            // Only tables with at least one hand-edited cell are named in the question.
            var held = list.Where(p => p.Hand.Count > 0).ToList();
            if (held.Count == 0) return list;
            string words = string.Join("\n", held.Select(p => "• " + p.Title + " · " +
                p.Space + ": " + Tables.HandEdits.Say(p.Hand)).ToArray());
            if (one || list.Count == 1)                              // One named table, the question it asks, and the door that keeps it
            {
                if (!Ask.Act(Resources, "Update the Table",
                        "Write over the cells changed by hand?",
                        words + "\n\nUpdate writes over them.",
                        "Update and Write Over", "Leave the Table",
                        "One Ctrl+Z puts the table back."))
                    return null;
                return list;
            }
            var answer = Ask.Three(Resources, "Update All",
                "Write over the cells changed by hand?",
                words + "\n\nUpdate All writes over those cells; Update the Rest leaves those tables as they are.",
                "Update All", "Update the Rest", "Update Nothing",
                "One Ctrl+Z puts the tables back.");
            if (answer == AskAnswer.None) return null;
            // The tables with hand edits are dropped, and the others are still written.
            if (answer == AskAnswer.Second)                          // Update the Rest: those tables are not part of it.
                return list.Where(p => p.Hand.Count == 0).ToList();
            return list;
        }

        // Does the work; the single button above is what decides the scope.
        internal TablePlacer.Outcome TablesUpdateNow(List<PlacedTable> list, bool auto)
        {
            TablesReadRows();                                            // Always the freshest counting.
            // Board tables are taken out of the list and rebuilt together first. From here the
            // list holds only the remaining tables.
            var board = BoardOf(list, out list);                         // Many sheets, one drawing (the C12 job's): the packed sheet comes first, each board row is replaced alone.
            if (board != null) BoardMakeNow(board);

            var items = new List<TablePlacer.UpdateItem>();
            foreach (var p in list)
            {
                var spec = p.Spec();
                items.Add(new TablePlacer.UpdateItem { Handle = p.Handle, Spec = spec, Sheet = TablesSheet(spec, true) });
            }
            var r = TablePlacer.Update(items);
            // Records are written only for automatic runs that finished.
            if (auto && r.Done)                                         // Every table rewritten on its own is named and undoable.
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // The records pair each table with the handle at the same position and stop at the
                // shorter of the two lists.
                for (int i = 0; i < list.Count && i < r.Handles.Count; i++)
                    AutoFix.Record("tables", doc != null ? doc.Name : null,
                        list[i].Title + " updated — " + list[i].Diff.Words(), new[] { r.Handles[i] });
            }
            TablesAfter(r, false);
            return r;
        }

        // The stale chips: one for each placed table that no longer says what it would be rebuilt to,
        // drawn over its four corners, and the ribbon's count of them.
        private void TablesMarks(Document doc, List<PlacedTable> placed)
        {
            try
            {
                var list = (placed ?? new List<PlacedTable>()).Where(p => p.Changes > 0).ToList();
                var wanted = new List<Lights.StaleTable>();
                foreach (var p in list)
                {
                    double[] c = p.Corners;
                    // Only a table whose corners are exactly four x, y, z triples gets a chip. A
                    // stale table without them still counts toward the ribbon number, because that
                    // number is taken from the full stale list.
                    if (c != null && c.Length == 12)
                        wanted.Add(new Lights.StaleTable { Space = p.Space, Handle = p.Handle, Chip = Tables.TableRules.StaleChip(p.Changes),
                            Corners = new[] { new Point3d(c[0], c[1], c[2]), new Point3d(c[3], c[4], c[5]), new Point3d(c[6], c[7], c[8]), new Point3d(c[9], c[10], c[11]) } });
                }
                Lights.TablesStale(doc, wanted);
                RibbonTab.SetStaleTables(list.Count);                    // The panel agrees with what the drawing wears.
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.TablesMarks", ex); }
        }

        private void TablesMarksNow(Document doc, List<PlacedTable> placed) { TablesMarks(doc, placed); }

        // A placed table's four corners, as Land marks read them: the square is part of the surface the chip must miss.
        private static double[] CornersOf(TablePlacer.Geom g)
        {
            // No columns or no rows means no corners. TablesMarks then draws no chip for that
            // table.
            if (g == null || g.ColW.Count == 0 || g.RowH.Count == 0) return null;
            var c = new double[12];
            var p = new[] { g.At(0, 0), g.At(1, 0), g.At(1, 1), g.At(0, 1) };
            // The corners are packed as x, y, z for each point in turn, so point i sits at 3i,
            // 3i+1 and 3i+2.
            for (int i = 0; i < 4; i++) { c[3 * i] = p[i].X; c[3 * i + 1] = p[i].Y; c[3 * i + 2] = p[i].Z; }
            return c;
        }

        // Counting, read fresh: this drawing, and the project unless the caller asks to skip it.
        private void TablesReadRows(bool project = true)
        {
            // Falls back from this sheet's rows to the live count, then to an empty list. A failed
            // read also leaves the list empty, so later builds never see null.
            try { _tblSheet = SheetRowsHere() ?? LiveCount.Rows() ?? new List<CountRow>(); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.TablesReadRows — this sheet", ex); _tblSheet = new List<CountRow>(); }
            // When the project is skipped, its rows are emptied rather than left from an earlier
            // read, and the count time is still taken.
            if (!project) { _tblProject = new List<CountRow>(); _tblCounted = DateTime.Now; return; }
            try { _schedJobRows = null; _tblProject = SchedRows() ?? new List<CountRow>(); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.TablesReadRows — the project", ex); _tblProject = new List<CountRow>(); }
            _tblCounted = DateTime.Now;
        }

        // What a stored choice builds right now — the one builder path, from what the sheet counted and the rules chose.
        private Tables.TableSheet SheetFrom(Tables.TableSpec spec, bool pictures,
            List<CountRow> sheetRows, List<CountRow> projectRows)
        {
            // The spec's scope decides which counting the table is built from; every scope other
            // than Project uses this sheet's rows.
            var rows = spec.Scope == Tables.TableScope.Project ? projectRows : sheetRows;
            var s = Schedules.Build(spec.Type, rows ?? new List<CountRow>(),
                CountBlocks(), CountCats(), spec.Cols != null && spec.Cols.Count > 0 ? new List<string>(spec.Cols) : null,
                pictures, spec.Scope != Tables.TableScope.Project, spec.Look == null || spec.Look.Heads);
            string area = "m²", lin = "m";
            // If either unit word fails, both fall back to m² and m.
            try { area = BillUnits.AreaWord(); lin = BillUnits.LenWord(); }       // A broken unit reader never costs a table.
            catch { }
            return Tables.TableSheet.From(s, spec, CaseFor(spec.Type), area, lin);
        }

        internal Tables.TableSheet TablesSheet(Tables.TableSpec spec, bool pictures)
        {
            return SheetFrom(spec, pictures, _tblSheet, _tblProject);
        }

        // Everything the Tables window opens with, read off the world: the drawing, the project, the
        // shelf, and what is already placed. No windows are touched here — the window binds itself to it.
        private Tables.TablesDraft TablesDraftNow(bool placed = true, bool project = true)
        {
            // Rows are read before the draft is built, so the counted time and the placed list
            // come from the same reading.
            TablesReadRows(project);                     // This drawing, and the project (unless the caller is about to fill it).
            var d = new Tables.TablesDraft();
            var pj = Db.GetCurrentProject();
            if (pj != null)
            {
                d.ProjectName = pj.Name ?? "";
                d.ProjectCode = pj.Code ?? "";
                // A failed drawing count shows as zero rather than stopping the window.
                try { d.ProjectDrawings = Db.GetProjectDrawings(pj.Id).Count; } catch { d.ProjectDrawings = 0; }
            }
            d.Counted = _tblCounted;
            d.ExportDir = ExportFolder.Shelf("Schedules");
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                d.DrawingPath = doc.Name ?? "";
                try { d.Drawing = System.IO.Path.GetFileNameWithoutExtension(doc.Name ?? ""); } catch { d.Drawing = doc.Name ?? ""; }
                TablesReadDrawingFacts(doc, d);         // The space the ACAD table is made in, and the font the Tables settings letters are written in.
            }
            FillInfo(d, project);
            // A choice is saved only while a project is current; otherwise it is dropped without a
            // note.
            d.Save = (k, v) => { try { if (Db.GetCurrentProject() != null) Db.SetSetting(k, v); }
                catch (System.Exception ex) { Fault.Note("Tables — a choice was not remembered", ex); } };
            d.Load(k => { try { return Db.GetSetting(k); } catch { return null; } });
            if (placed) d.Placed = TablesPlaced(doc, _tblSheet, _tblProject);
            return d;
        }

        // The drawing's own answers to the two things a draft can't find for itself: which space an ACAD
        // table is made in, and which SHX font the settings letters are drawn in. This read never writes.
        private void TablesReadDrawingFacts(Document doc, Tables.TablesDraft d)
        {
            // While RedoGuard holds, the drawing is not read, and the space and font are left
            // unset.
            if (doc == null || RedoGuard.Holds()) return;
            try
            {
                // The read lock is taken before the transaction and released after it closes.
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                    d.Space = TableInserter.SpaceName(tr, space);
                    d.ShxFont = TableInserter.ShxFontOf(doc.Database, tr);
                    // The transaction only reads, and it is committed once the reads are done.
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.TablesReadDrawingFacts", ex); }
        }

        // What each schedule offers as a column, its default choice, and its totals: the whole
        // choice pipeline, so the window and the build can never disagree about what exists. The project's
        // totals are read only when asked for.
        private void FillInfo(Tables.TablesDraft d, bool project = true)
        {
            var cats = CountCats();
            foreach (var t in Tables.TableRules.Order)
            {
                var info = new Tables.SchedInfo { Type = t };
                List<Schedules.Column> avail;
                // A schedule whose columns cannot be listed still gets an entry, with nothing
                // available.
                try { avail = Schedules.AvailableColumns(t, cats); }
                catch { avail = new List<Schedules.Column>(); }
                foreach (var c in avail)
                    info.Available.Add(new Tables.ColDef { Key = c.Key,
                        Header = Schedules.Head(c.Header, CaseFor(t)), Kind = c.Kind });
                try { info.BuilderDefault = Schedules.DefaultSelection(t, avail); }
                catch { info.BuilderDefault = new List<string>(); }
                Totals(info, t, Tables.TableScope.Sheet);
                // Project totals are built only when the project rows were read.
                if (project) Totals(info, t, Tables.TableScope.Project);
                d.Info[t] = info;
            }
        }
        // The table's own per-unit totals for one scope: a table of the quantity column alone, with its
        // total row, summed over every row that is not a section heading.
        private void Totals(Tables.SchedInfo info, Schedules.ScheduleType t, Tables.TableScope scope)
        {
            try
            {
                var spec = new Tables.TableSpec { Type = t, Scope = scope,
                    Cols = new List<string> { "qty" },
                    Look = new Tables.TableLook { Total = true } };
                var sheet = SheetFrom(spec, false, _tblSheet, _tblProject);
                // Section headings carry no quantity of their own, so they are left out of the
                // sum.
                var totals = Tables.TableRules.Totals(
                    sheet.Rows.Where(r => !r.Section).Select(r => r.Qty), sheet.AreaUnit, sheet.LinUnit);
                if (scope == Tables.TableScope.Project) { info.ProjectTotals = totals; info.ProjectKinds = sheet.DataRows; }
                else { info.SheetTotals = totals; info.SheetKinds = sheet.DataRows; }
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.Tables — the " + t + " totals", ex); }
        }

        // What one placed table is now judged against, rebuilt from its stamp: the schedule, the scope,
        // the columns and the look.
        private Tables.TableSpec SpecOfRead(TablePlacer.Read r, SchedInfoLookup info,
            out bool legacy)
        {
            // A read with no stored image is legacy: there is nothing saved to say what the table
            // held when it was placed.
            legacy = r.Image == null;
            var st = r.Stamp;
            var spec = new Tables.TableSpec { Type = st.Type, As = st.Legend && Tables.TableRules.HasLegend(st.Type) ? Tables.TableAs.Legend : Tables.TableAs.Table, Scope = st.Scope };
            // A board stamp is always judged as the board pass, counted over the project. Page is
            // held to at least 1 and Pages to at least Page: a stamp with Page 0 and Pages 0 reads
            // as page 1 of 1, and one with Page 3 and Pages 2 reads as page 3 of 3.
            if (st.Board)                                           // One of N sheets on the board (C12): the spec IS the board pass — every page asked for, project counted, board done — so a hand edit's update can never replace one sheet with the whole set.
            { spec.As = Tables.TableAs.Board; spec.Scope = Tables.TableScope.Project;
                spec.Page = System.Math.Max(1, st.Page); spec.Pages = System.Math.Max(spec.Page, st.Pages); }
            // The stamp's list is copied, so later changes to the spec leave the stamp's own list
            // untouched.
            spec.Cols = st.Cols != null && st.Cols.Count > 0 ? new List<string>(st.Cols)
                : InferCols(r, spec, info);
            if (st.Look != null) spec.Look = st.Look.Copy();
            else
            {
                string fit;
                try { fit = Db.GetSetting("sched_symbol_fit"); } catch { fit = null; }
                spec.Look = new Tables.TableLook
                {
                    TextMm = System.Math.Round(r.UnitsPerMm > 1e-12 && r.TextUnits > 0 ? r.TextUnits / r.UnitsPerMm : 2.5, 4),
                    Fit = Tables.TableRules.FitOf(fit ?? "full"),
                    Total = false,
                };
            }
            return spec;
        }

        // The schedules' columns, looked up once per reading of a drawing's tables, not once per table.
        private SchedInfoLookup LookupNow()
        {
            var lk = new SchedInfoLookup();
            var cats = CountCats();
            foreach (var t in Tables.TableRules.Order)
                try { lk.Cols[t] = Schedules.AvailableColumns(t, cats); } catch { lk.Cols[t] = new List<Schedules.Column>(); }
            return lk;
        }

        // A stamp without a column list still reads as what it says: the columns are the ones the heading
        // row names, or else the stored choice, or the schedule's default.
        private List<string> InferCols(TablePlacer.Read r, Tables.TableSpec spec, SchedInfoLookup info)
        {
            var ks = new List<string>();
            List<Schedules.Column> sc;
            if (!info.Cols.TryGetValue(spec.Type, out sc)) sc = new List<Schedules.Column>();
            var casing = CaseFor(spec.Type);
            int n = r.Cells == null ? 0 : r.Cells.GetLength(1);
            bool named = n > 0;
            for (int c = 0; c < n; c++)
            {
                // Row 1 of the cells is read as the heading row.
                string head = Tables.TableRules.PlainText(TablePlacer.CellOf(r, 1, c));
                string key = null;
                foreach (var s in sc)                       // The first column whose heading answers wins.
                    if (string.Equals(head, Schedules.Head(s.Header, casing), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(head, s.Header, StringComparison.OrdinalIgnoreCase)) { key = s.Key; break; }
                // One heading that matches no column drops the whole inference, so a part-matched
                // heading row is never returned as the column list.
                if (key == null) { named = false; break; }
                ks.Add(key);
            }
            if (named && ks.Count > 0) return ks;
            // A stored column choice is checked against the columns now available, with the
            // schedule or legend default as the fallback.
            var stored = Db.GetSetting(Tables.TableRules.ColumnsKey(spec.Type, spec.As));
            var avail = sc.Select(c => c.Key).ToList();
            var def = spec.As == Tables.TableAs.Legend ? Tables.TableRules.LegendDefault(spec.Type, avail)
                : Tables.TableRules.TableDefault(spec.Type, avail, Schedules.DefaultSelection(spec.Type, sc));
            return Tables.TableRules.Columns(stored, avail, def);
        }

        // The placed tables of a drawing, each judged against what it would be rebuilt to now; the
        // window's placed list and the marks are built from this one reading.
        private List<PlacedTable> TablesPlaced(Document doc, List<CountRow> sheet, List<CountRow> project)
        {
            // While RedoGuard holds, the drawing is not scanned, and no table is reported as
            // placed or stale.
            if (doc == null || RedoGuard.Holds()) return new List<PlacedTable>();
            return TablesPlaced(doc, TablePlacer.Scan(doc),
                () => sheet, () => project);
        }
        private List<PlacedTable> TablesPlaced(Document doc, List<TablePlacer.Read> reads,
            Func<List<CountRow>> sheetRows, Func<List<CountRow>> projectRows)
        {
            var list = new List<PlacedTable>();
            // With no reads, the row suppliers are never called.
            if (doc == null || reads == null || reads.Count == 0) return list;
            var sheet = sheetRows() ?? new List<CountRow>();
            var project = projectRows() ?? new List<CountRow>();
            // Column lists are built once here and shared by every table in the loop.
            var info = LookupNow();
            foreach (var r in reads)
            {
                try
                {
                    bool legacy;
                    var spec = SpecOfRead(r, info, out legacy);
                    var sheetTable = SheetFrom(spec, false, sheet, project);
                    var rebuilt = sheetTable.Image();
                    // Without a stored image, one is built from the drawn cells using the rebuilt
                    // table's keys and headings, so both sides of the diff have the same shape.
                    var stored = r.Image ?? TablePlacer.ImageFromCells(r, sheetTable.Keys(),
                        sheetTable.Cols.Select(c => c.Header).ToList());
                    var diff = TableDiff.Of(stored, rebuilt, legacy);
                    // Hand edits are found only against a stored image; a legacy table never
                    // reports any and so is never held back by the question.
                    var hand = r.Image == null ? new List<string>()      // There is no stored answer to compare a legacy read with
                        : Tables.HandEdits.Find(r.Image, CellsOf(r, spec, sheetTable));
                    list.Add(new PlacedTable
                    {
                        Handle = r.Handle, Path = doc.Name, Space = r.Space, Layer = r.Layer,
                        When = WhenOf(r.Stamp.At), By = string.IsNullOrEmpty(r.Stamp.By) ? "an older insert" : r.Stamp.By,
                        Type = spec.Type, As = spec.As, Scope = spec.Scope, Old = r.Stamp.Old,
                        Cols = spec.Cols, Look = spec.Look, Diff = diff, Hand = hand,
                        Corners = CornersOf(r.Grid),                     // Where it is drawn NOW — the footprint a chip must not sit over
                        Page = spec.Page, Pages = spec.Pages            // Which board sheet, so "Update all" re-places it on its own page (C12)
                    });
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette.TablesPlaced — one table was not judged", ex); }
            }
            return list;
        }

    }
}
