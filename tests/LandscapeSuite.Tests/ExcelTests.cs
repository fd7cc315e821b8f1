using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ClosedXML.Excel;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Core.Xl;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using Xunit;
using static LandscapeSuite.Core.ScheduleBuilder;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class ExcelTests : IClassFixture<ExcelTests.Planted>
    {
        /// <summary>A project in millimetres with two plants (Oak, Birch) on the Softscape tree and a paving (Slab) on
        /// the Hardscape tree.</summary>
        public sealed class Planted : LibraryTrees
        {
            internal readonly string Pid, Slab;

            public Planted() : base(("Softscape", 1, "L-PLNT"), ("Hardscape", 2, "L-SITE"))
            {
                Pid = Db.CreateProject("xl", "Send To", "", "").Id;
                Db.SetCurrentProject(Pid);
                Db.SetSetting("pj_unit", "mm");
                Item("Softscape", "Oak");
                Item("Softscape", "Birch");
                Slab = Item("Hardscape", "Slab");
            }
        }

        readonly string _slab;

        public ExcelTests(Planted project)
        {
            Db.SetCurrentProject(project.Pid);
            _slab = project.Slab;
        }

        // The suite's workbook is written through the Excel room beside it and reads back as built:
        // values, a merge and a bold head.
        [Fact]
        public void WorkbookIsWrittenThroughTheExcelRoom()
        {
            string path = Path.Combine(TestRoot.Dir, "schedule.xlsx");
            using (var book = new XlWorkbook())
            {
                XlWorksheet sheet = book.AddWorksheet("Plants");
                sheet.Cell(1, 1).Value = "Planting schedule";
                sheet.Range(1, 1, 1, 3).Merge().Style.Font.Bold = true;
                sheet.Cell(2, 1).Value = "Acer campestre";
                sheet.Cell(2, 2).Value = 12.5;
                book.SaveAs(path);
            }
            using (var read = new XLWorkbook(path))
            {
                IXLWorksheet ws = read.Worksheet("Plants");
                Assert.Equal("Planting schedule", ws.Cell(1, 1).GetString());
                Assert.True(ws.Cell(1, 1).Style.Font.Bold);
                Assert.True(ws.Cell(1, 2).IsMerged());
                Assert.Equal(12.5, ws.Cell(2, 2).GetDouble());
            }
        }

        // A site elements' schedule with counted edge pieces takes Pieces, Length and Cutting List into its own
        // stored order; the paving schedule's stored order stays as the designer left it.
        [Fact]
        public void EdgeColumnsJoinTheSiteElementsOrderOnly()
        {
            string was = Db.CurrentProjectId();
            Db.SetCurrentProject(Db.CreateProject("xl-edges", "Edges", "", "").Id);
            try
            {
                Db.SetSetting("sched_order_" + ScheduleType.Hardscape, "name,qty");
                var kerb = new CountRow { Name = "Kerb", Qty = 1, Pieces = 4, PiecesBy = "4 × 915" };
                Build(ScheduleType.SiteElements, new List<CountRow> { kerb }, Db.BlocksJobFirst(), Db.GetCategoriesFlat());
                Assert.Equal("name,qty", Db.GetSetting("sched_order_" + ScheduleType.Hardscape));
                Assert.Contains("pieces,run,cutlist", Db.GetSetting("sched_order_" + ScheduleType.SiteElements));
            }
            finally { Db.SetCurrentProject(was); }
        }

        // Send To, as the palette builds the schedules (SuitePalette.SheetFrom) and writes them: 3 oaks, 2 birches
        // and two areas of paving (80 + 20 m²) counted; in the workbook a quantity is a number and each Total a
        // formula over its unit's rows, and the CSV's Qty column adds up to its Total.
        [Fact]
        public void SendToWritesQuantitiesThatAddUp()
        {
            var db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var (name, n) in new[] { ("Oak", 3), ("Birch", 2) })
                    for (int i = 0; i < n; i++) Add(db, tr, new BlockReference(new Point3d(i * 2000, n * 2000, 0), CircleBlock(db, tr, name, 500)));
                tr.Commit();
            }
            HardscapeArea(db, 0, 9000, 10000, 8000, null, _slab);
            HardscapeArea(db, 0, 20000, 4000, 5000, null, _slab);
            List<CountRow> rows = CountEngine.ScanDatabase(db, Db.BlocksJobFirst(), Db.GetCategoriesFlat());
            List<TableSheet> sheets = new[] { ScheduleType.Softscape, ScheduleType.Hardscape }.Select(t => TableSheet.From(
                Build(t, rows, Db.BlocksJobFirst(), Db.GetCategoriesFlat()), null, Casing.Title, "m²", "m")).ToList();
            string dir = Path.Combine(TestRoot.Dir, "send-to");
            using (var book = new XLWorkbook(ScheduleExport.ToXlsx(sheets, Path.Combine(dir, "Schedules.xlsx"), "")))
            {
                List<IXLCell> totals = book.Worksheets.SelectMany(ws => ws.CellsUsed(c => c.HasFormula)).ToList();
                Assert.Equal(new[] { 5.0, 100 }, totals.Select(c => c.GetDouble()));
                Assert.Equal(XLDataType.Number, totals[0].CellAbove().DataType);
            }
            List<string[]> csv = File.ReadAllLines(ScheduleExport.ToCsv(sheets[0], Path.Combine(dir, "Softscape.csv")))
                .Select(l => l.Split(',')).ToList();
            int qty = System.Array.IndexOf(csv[0], "Qty");
            Assert.Equal(new[] { "Total", "5" }, new[] { csv.Last()[0], csv.Last()[qty] });
            Assert.Equal(5, csv.Skip(1).Take(csv.Count - 2).Sum(l => double.Parse(l[qty])));
        }
    }
}
