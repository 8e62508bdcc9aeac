/*
 * Merges reports into one workbook file and rebuilds rendered reports. Export reads the
 * checked-report list as JSON XlTreeItem entries. For each entry it opens the template or rendered
 * stream, depending on Template, and copies every sheet into a new XSSF workbook, which it then
 * writes to fileName. Both ReGenerate overloads run a fresh XlGenerator per report id, sharing
 * this instance's data source and log, and store each successful result as render data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.XSSF.UserModel;
using log4net;
using Newtonsoft.Json;
using NPOI.SS.UserModel;

namespace XlReport.Report
{
    public class XlExport
    {
        public XlExport()
        {
        }

        public IXlDataSource XlDataSource {
            get;
            set;
        }

        public ILog Log
        {
            get;
            set;
        }

        /// <summary>
        /// Picks what Export reads: true takes template streams, false takes rendered streams.
        /// </summary>
        public bool Template
        {
            get;
            set;
        }

        public void Export(String fileName)
        {
            try
            {
                IWorkbook workBook = new NPOI.XSSF.UserModel.XSSFWorkbook();
                var list = JsonConvert.DeserializeObject<List<XlTreeItem>>(XlDataSource.GetCheckedReportList());
                foreach (var xlTreeItem in list)
                {
                    Stream stream = null;
                    if (Template)
                        stream = XlDataSource.GetTemplateData(xlTreeItem.RptId);
                    else
                        stream = XlDataSource.GetRenderData(xlTreeItem.RptId);
                    // A report whose stream is null is skipped, so none of its sheets appear in
                    // the output.
                    if (stream != null)
                    {
                        IWorkbook srcWB = new NPOI.XSSF.UserModel.XSSFWorkbook(stream);
                        for (int i = 0; i < srcWB.NumberOfSheets; i++)
                        {
                            ISheet srcSheet = srcWB.GetSheetAt(i);
                            // The first sheet of a report is copied under the report's Name, and
                            // each further sheet under the Name and the sheet's own name.
                            srcSheet.CopyTo(workBook, i == 0 ? xlTreeItem.Name : xlTreeItem.Name + "-" + srcSheet.SheetName, true, true);
                        }
                    }
                }

                FileStream file = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Write);
                workBook.Write(file);
                file.Close();
            }
            catch (Exception e)
            {
                // Any failure in parsing, copying or writing is logged and not rethrown, so the
                // caller is not told whether the file was written.
                Log.Error(e);
            }
        }

        public void ReGenerate()
        {
            // Unlike Export, this uses the full report list rather than the checked one, and has
            // no try block, so parse errors reach the caller.
            var list = JsonConvert.DeserializeObject<List<XlTreeItem>>(XlDataSource.GetReportList());
            foreach (XlTreeItem xlTreeItem in list)
            {
                var xlGenerator = new XlGenerator();
                xlGenerator.XlDataSource = this.XlDataSource;
                xlGenerator.Log = this.Log;
                MemoryStream xlStream = new MemoryStream();
                // On success Generate rewinds xlStream to position 0, so SetRenderData receives it
                // ready to read from the start.
                if (xlGenerator.Generate(xlTreeItem.RptId, xlStream))
                {
                    XlDataSource.SetRenderData(xlTreeItem.RptId, xlStream);
                }
            }
        }

        public void ReGenerate(String idList)
        {
            // Ids are separated by semicolons, so "a;b;" gives "a", "b" and an empty id, and each
            // of them is passed to Generate.
            var list = idList.Split(new[] {';'});
            foreach (var id in list)
            {
                var xlGenerator = new XlGenerator();
                xlGenerator.XlDataSource = this.XlDataSource;
                xlGenerator.Log = this.Log;
                MemoryStream xlStream = new MemoryStream();
                if (xlGenerator.Generate(id, xlStream))
                {
                    XlDataSource.SetRenderData(id, xlStream);
                }
            }
        }
    }
}
