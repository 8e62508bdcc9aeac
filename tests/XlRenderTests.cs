/*
 * XlRender is tested inside the test process on a one-row workbook built in memory, with text in
 * A1, the number 7 in B1 and the formula B1*2 in C1. The first test edits B1 through the grid and
 * checks that the saved copy keeps the other cells. The second test checks that SaveXlsx refuses
 * both before any load and after a failed load.
 */
using System.IO;
using System.Windows.Forms;
using log4net;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using XlReport.Report;
using Xunit;

namespace XlReport.Tests
{
    public class XlRenderTests
    {
        private static MemoryStream Workbook()
        {
            XSSFWorkbook workbook = new XSSFWorkbook();
            IRow row = workbook.CreateSheet("Data").CreateRow(0);
            row.CreateCell(0).SetCellValue("Count");
            row.CreateCell(1).SetCellValue(7);
            row.CreateCell(2).SetCellFormula("B1*2");
            MemoryStream stream = new MemoryStream();
            workbook.Write(stream, true);
            return stream;
        }

        [Fact]
        public void ACellTypedIntoIsSavedBackWhileTheOtherCellsStay()
        {
            XlRender render = new XlRender();
            render.Show();
            render.LoadXlsx(Workbook());
            DataGridView grid = (DataGridView)render.Controls[0];
            Assert.Equal("Count", grid[0, 0].Value);
            grid.CurrentCell = grid[1, 0];
            grid.BeginEdit(true);
            // The edit is deliberately left open, so 42 reaches the saved file only if SaveXlsx
            // commits the cell being edited before writing.
            grid.EditingControl.Text = "42";

            MemoryStream saved = new MemoryStream();
            Assert.True(render.SaveXlsx(saved));
            saved.Position = 0;
            IRow row = new XSSFWorkbook(saved).GetSheet("Data").GetRow(0);
            Assert.Equal("Count", row.GetCell(0).StringCellValue);
            // The grid's text "42" is parsed as a double on the way back, so the saved cell is
            // numeric rather than text.
            Assert.Equal(42, row.GetCell(1).NumericCellValue);
            // Only cells changed in the grid are written back, so C1 keeps its formula instead of
            // the shown value 14.
            Assert.Equal("B1*2", row.GetCell(2).CellFormula);
        }

        [Fact]
        public void SaveXlsxRefusesWhenNothingIsLoaded()
        {
            XlRender render = new XlRender() { Log = LogManager.GetLogger(typeof(XlRenderTests)) };
            Assert.False(render.SaveXlsx(new MemoryStream()));
            // A load that fails after one that worked leaves nothing loaded.
            render.LoadXlsx(Workbook());
            // These three bytes are not a valid xlsx package, so this load fails.
            render.LoadXlsx(new MemoryStream(new byte[] { 1, 2, 3 }));
            Assert.False(render.SaveXlsx(new MemoryStream()));
        }
    }
}
