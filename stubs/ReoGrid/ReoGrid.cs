// Stand-in for the unvell.ReoGrid spreadsheet editor, which NuGet does not serve. It holds only the
// members XlRender calls: the control keeps the whole workbook in NPOI and shows the current
// worksheet's cells in a DataGridView, where the user types; changed cells are put back into the
// workbook, so Save writes every other cell, style and formula as it was loaded.
using System;
using System.IO;
using System.Windows.Forms;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using unvell.ReoGrid.IO;

namespace unvell.ReoGrid.IO
{
    public enum FileFormat { Excel2007 }
}

namespace unvell.ReoGrid
{
    public enum EndEditReason { NormalFinish }

    public class ReoGridControl : DataGridView
    {
        private IWorkbook workbook;
        private bool filling;

        public ReoGridControl()
        {
            AllowUserToAddRows = false;
            CellValueChanged += (sender, e) => {
                if (!filling && e.RowIndex >= 0) {
                    IRow row = CurrentWorksheet.Sheet.GetRow(e.RowIndex) ?? CurrentWorksheet.Sheet.CreateRow(e.RowIndex);
                    ICell cell = row.GetCell(e.ColumnIndex, MissingCellPolicy.CREATE_NULL_AS_BLANK);
                    string text = this[e.ColumnIndex, e.RowIndex].Value as string;
                    double number;
                    if (double.TryParse(text, out number)) {
                        cell.SetCellValue(number);
                    } else {
                        cell.SetCellValue(text);
                    }
                }
            };
        }

        public Worksheet CurrentWorksheet { get; private set; }

        public void Load(Stream stream, FileFormat format)
        {
            Show(new XSSFWorkbook(stream));
        }

        public void Save(Stream stream, FileFormat format)
        {
            workbook.Write(stream, true);
        }

        /// <summary>
        /// Leaves a blank workbook with one empty sheet.
        /// </summary>
        public void Reset()
        {
            IWorkbook blank = new XSSFWorkbook();
            blank.CreateSheet();
            Show(blank);
        }

        private void Show(IWorkbook book)
        {
            workbook = book;
            CurrentWorksheet = new Worksheet(this, book.GetSheetAt(0));
            Fill();
        }

        internal void Fill()
        {
            filling = true;
            Rows.Clear();
            Columns.Clear();
            ISheet sheet = CurrentWorksheet.Sheet;
            // Blank rows and columns past the used range leave room to type into.
            int rows = Math.Max(sheet.LastRowNum + 1, 50), columns = 26;
            foreach (IRow row in sheet) {
                columns = Math.Max(columns, row.LastCellNum);
            }
            for (int c = 0; c < columns; c++) {
                string letters = CellReference.ConvertNumToColString(c);
                Columns[Columns.Add(letters, letters)].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            Rows.Add(rows);
            for (int r = 0; r < rows; r++) {
                Rows[r].HeaderCell.Value = (r + 1).ToString();
            }
            DataFormatter formatter = new DataFormatter();
            foreach (IRow row in sheet) {
                foreach (ICell cell in row) {
                    this[cell.ColumnIndex, row.RowNum].Value = formatter.FormatCellValue(cell);
                }
            }
            filling = false;
        }
    }

    public class Worksheet
    {
        private readonly ReoGridControl grid;
        internal readonly ISheet Sheet;

        internal Worksheet(ReoGridControl grid, ISheet sheet)
        {
            this.grid = grid;
            Sheet = sheet;
        }

        public bool IsEditing
        {
            get { return grid.IsCurrentCellInEditMode; }
        }

        /// <summary>
        /// Commits the cell being edited.
        /// </summary>
        public void EndEdit(EndEditReason reason)
        {
            grid.EndEdit();
        }

        /// <summary>
        /// Empties the sheet.
        /// </summary>
        public void Reset()
        {
            for (int r = Sheet.LastRowNum; r >= 0; r--) {
                IRow row = Sheet.GetRow(r);
                if (row != null) {
                    Sheet.RemoveRow(row);
                }
            }
            grid.Fill();
        }
    }
}

namespace unvell.ReoGrid.Editor
{
    public class ReoGridEditor : Form
    {
        protected ReoGridControl grid = new ReoGridControl { Dock = DockStyle.Fill };

        public ReoGridEditor()
        {
            Controls.Add(grid);
        }
    }
}
