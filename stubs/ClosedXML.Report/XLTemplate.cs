// Stand-in for ClosedXML.Report, which NuGet does not serve. It holds only the members XlGenerator
// calls, written on NPOI: Generate replaces each {{name}} in the text cells of every sheet with the
// value of that variable.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace ClosedXML.Report
{
    /// <summary>
    /// Only names made of word characters are matched, while ClosedXML.Report evaluates expressions
    /// inside the braces and also expands range tags. A cell holding {{a.b}} is left as it is.
    /// </summary>
    public class XLTemplate : IDisposable
    {
        private static readonly Regex Placeholder = new Regex(@"\{\{(\w+)\}\}");
        private readonly XSSFWorkbook workbook;
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        public XLTemplate(Stream stream)
        {
            workbook = new XSSFWorkbook(stream);
        }

        public void AddVariable(string name, object value)
        {
            variables[name] = value;
        }

        public XLGenerateResult Generate()
        {
            XLGenerateResult result = new XLGenerateResult();
            for (int i = 0; i < workbook.NumberOfSheets; i++) {
                foreach (IRow row in workbook.GetSheetAt(i)) {
                    foreach (ICell cell in row) {
                        if (cell.CellType == CellType.String) {
                            Fill(cell, result);
                        }
                    }
                }
            }
            return result;
        }

        private void Fill(ICell cell, XLGenerateResult result)
        {
            string text = cell.StringCellValue;
            Match whole = Placeholder.Match(text);
            object value;
            // A cell that is one placeholder and nothing else takes a number or a true/false value as such.
            if (whole.Length == text.Length && variables.TryGetValue(whole.Groups[1].Value, out value) && value is IConvertible) {
                IConvertible convertible = (IConvertible)value;
                TypeCode code = convertible.GetTypeCode();
                if (code == TypeCode.Boolean) {
                    cell.SetCellValue(convertible.ToBoolean(CultureInfo.InvariantCulture));
                    return;
                }
                if (code >= TypeCode.SByte && code <= TypeCode.Decimal) {
                    cell.SetCellValue(convertible.ToDouble(CultureInfo.InvariantCulture));
                    return;
                }
            }
            string filled = Placeholder.Replace(text, m => {
                if (variables.TryGetValue(m.Groups[1].Value, out value)) {
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                result.Errors.Add(m.Value + " at " + new CellReference(cell).FormatAsString() + " has no variable");
                return m.Value;
            });
            if (filled != text) {
                cell.SetCellValue(filled);
            }
        }

        /// <summary>
        /// The validate argument is ignored here, whereas ClosedXML checks the saved package
        /// against the Open XML schema when it is true.
        /// </summary>
        public void SaveAs(Stream stream, bool validate, bool evaluateFormulae)
        {
            if (evaluateFormulae) {
                XSSFFormulaEvaluator.EvaluateAllFormulaCells(workbook);
            }
            workbook.Write(stream, true);
        }

        public void Dispose()
        {
            workbook.Close();
        }
    }

    public class XLGenerateResult
    {
        internal readonly List<string> Errors = new List<string>();

        public override string ToString()
        {
            return Errors.Count == 0 ? "Template generated without errors" : "Template generated with errors: " + string.Join("; ", Errors);
        }
    }
}
