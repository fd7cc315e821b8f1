using System.IO;
using ClosedXML.Excel;
using LandscapeSuite.Core.Xl;
using Xunit;

namespace LandscapeSuite.Tests
{
    public class ExcelTests
    {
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
    }
}
