using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    // The doors the commands open on the palette: the bill (LSBOQ), Insert Table's hand-over
    // (LSTABLEINSERT), the Symbol Manager (LSSYMBOLS) and the Furniture Board (LSBOARD,
    // LSBOARDPDF).
    public partial class SuitePalette
    {
        // ------------------------------------------------------------------ the bill

        /// <summary>LSBOQ: the project's bill — its registered drawings, or the open drawing when
        /// none are registered (PjBoqOpen reads them and hands the rows to ShowBoq).</summary>
        internal void ShowBoq()
        {
            var proj = Db.GetCurrentProject();
            if (proj == null) { Log("boq › no project selected."); return; }
            PjBoqOpen(proj);
        }

        /// <summary>The Bill of Quantities on these rows; one bill window at a time, a new
        /// reading replaces the one open. The bill recounts the same way when the drawings
        /// settle.</summary>
        internal void ShowBoq(Project proj, List<CountRow> rows)
        {
            if (proj == null) return;
            try { if (_boq != null) _boq.Close(); } catch { }
            Func<List<CountRow>> recount = () =>
            {
                if (Db.GetProjectDrawings(proj.Id).Count == 0)
                {
                    RunCount(false);
                    return _lastCount;
                }
                DrawingScanner.RescanResult bill;
                return DrawingScanner.ProjectTotals(proj.Id, CountBlocks(), CountCats(), out bill, false);
            };
            var w = new BoqWindow(proj, rows, CountBlocks(), CountCats(), recount);
            try { w.Source = PjOut.Text; } catch { }
            _boq = w;
            w.Closed += delegate { if (ReferenceEquals(_boq, w)) _boq = null; };
            w.Show();
        }

        // ------------------------------------------------------------------ Insert Table

        /// <summary>Hands Insert Table what it reads off the palette: the draft of this sheet (the
        /// project is read when Whole Project asks), the table a spec builds, the sections and
        /// their order, the Codes window for headings, and the after-write reading.</summary>
        internal void WireTableRun()
        {
            TableRun.Host = new TableRunHost
            {
                NewDraft = () => TablesDraftNow(true, false),
                Sheet = spec => TablesSheet(spec, true),
                Sections = TablesSections,
                SetSectionOrder = TablesSetSectionOrder,
                OpenCodes = t =>
                {
                    string dom = ScheduleBuilder.DomainOf(t);
                    OpenCodesWindow(string.IsNullOrEmpty(dom) ? null : dom);
                },
                Placed = o => TablesAfter(o, true),
                FillProject = d =>
                {
                    TablesReadRows(true);
                    FillInfo(d, true);
                },
            };
        }

        // ------------------------------------------------------------------ the Symbol Manager

        /// <summary>LSSYMBOLS: every library's symbols and hatches, shelf by shelf.</summary>
        internal void OpenSymbolManager()
        {
            var cats = _cats ?? new List<Category>();
            var all = new List<CategorySymbol>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Category c in cats)
            {
                if (c == null) continue;
                foreach (CategorySymbol s in Db.GetCategorySymbols(c.Id) ?? new List<CategorySymbol>())
                    if (s != null && s.Id != null && seen.Add(s.Id)) all.Add(s);
            }
            var w = SymbolPickerWindow.Manager(cats, all, cats);
            w.Show();
        }

        // ------------------------------------------------------------------ the Furniture Board

        /// <summary>LSBOARD: the drawing's Furniture Board made again — with the columns and look
        /// of the board already on it, or the board's own columns when it has none yet.</summary>
        internal void BoardMakeHere()
        {
            TablesReadRows(true);
            Document doc = Application.DocumentManager.MdiActiveDocument;
            List<PlacedTable> rest;
            TableSpec spec = BoardOf(TablesPlaced(doc, _tblSheet, _tblProject), out rest) ?? NewBoard();
            BoardMakeNow(spec);
        }

        /// <summary>LSBOARDPDF: the board's pages of the saved drawing, printed to one PDF on
        /// Exports ▸ Schedules.</summary>
        internal void BoardPdfHere()
        {
            string said = FurnitureBoard.Pdf(Db.GetCurrentProject());
            if (!string.IsNullOrEmpty(said)) Log("board › " + said);
        }

        /// <summary>The board's spec among placed tables (its first page's), and the other tables;
        /// null when no board is placed.</summary>
        private TableSpec BoardOf(List<PlacedTable> list, out List<PlacedTable> rest)
        {
            rest = new List<PlacedTable>();
            TableSpec board = null;
            foreach (PlacedTable p in list ?? new List<PlacedTable>())
            {
                if (p == null) continue;
                if (p.As != TableAs.Board) { rest.Add(p); continue; }
                if (board == null) board = p.Spec();
            }
            return board;
        }

        /// <summary>Draws the whole board (every page) from a spec, counted over the project.</summary>
        private void BoardMakeNow(TableSpec bd)
        {
            Project p = Db.GetCurrentProject();
            if (p == null || bd == null) return;
            TableSpec whole = bd.Copy();
            whole.As = TableAs.Board;
            whole.Type = ScheduleBuilder.ScheduleType.SiteFurniture;
            whole.Scope = TableScope.Project;
            whole.Page = 0; whole.Pages = 0;
            int pieces = TablesSheet(whole, false).Rows.Count;
            FurnitureBoard.Outcome o = FurnitureBoard.Make(p, whole, pieces, s => TablesSheet(s, true));
            Log("board › " + FurnitureBoard.Line(o));
        }

        /// <summary>A board with the board's own columns, of those the furniture schedule has.</summary>
        private TableSpec NewBoard()
        {
            List<string> keys;
            try { keys = ScheduleBuilder.AvailableColumns(ScheduleBuilder.ScheduleType.SiteFurniture, CountCats()).Select(c => c.Key).ToList(); }
            catch (Exception ex) { Fault.Note("SuitePalette.NewBoard — the columns", ex); keys = null; }
            return new TableSpec
            {
                Type = ScheduleBuilder.ScheduleType.SiteFurniture,
                As = TableAs.Board,
                Scope = TableScope.Project,
                Cols = TableBoard.Default(keys),
                Look = new TableLook(),
            };
        }
    }
}
