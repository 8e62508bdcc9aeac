/*
 * Renders one report by filling its template with data and producing an XLSX workbook. Generate
 * loads the template stream through ClosedXML.Report and adds each top-level property of the
 * report's fill JSON as a variable. It then generates the report and saves it to a memory stream,
 * which NPOI reopens and writes to the caller's stream. It returns false when there is no data
 * source or no template stream, and true otherwise.
 */
using System;
using System.IO;
using ClosedXML.Report;
using log4net;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace XlReport.Report
{
    public class XlGenerator
    {
        public XlGenerator()
        {

        }

        public IXlDataSource XlDataSource
        {
            get;
            set;
        }

        public ILog Log
        {
            get;
            set;
        }

        public Boolean Generate(String reportId, Stream xlStream)
        {
            if (XlDataSource != null)
            {
                var templateStream = XlDataSource.GetTemplateData(reportId);
                if (templateStream != null)
                {

                    using (var template = new XLTemplate(templateStream))
                    {
                        var jsonString = XlDataSource.GetRenderFillData(reportId);
                        if (!String.IsNullOrEmpty(jsonString))
                        {
                            try
                            {
                                dynamic fillData = JsonConvert.DeserializeObject(jsonString);
                                // Each top-level JSON property becomes a variable of the same
                                // name; for example {"title":"Q1"} adds title with value Q1. If
                                // the JSON is invalid, the error is logged and generation goes on
                                // with whatever variables were already added.
                                foreach (var kvp in fillData)
                                {
                                    template.AddVariable(kvp.Name, kvp.Value);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error(e);
                            }
                        }

                        XLGenerateResult genResult = template.Generate();
                        Log.Info(genResult);

                        var middleStream = new MemoryStream();
                        template.SaveAs(middleStream, false, true);
                        // The intermediate stream is rewound so NPOI reads the saved workbook from
                        // its start.
                        middleStream.Position = 0;
                        IWorkbook workbook = new XSSFWorkbook(middleStream);
                        // The true argument leaves xlStream open, so the caller can still read it
                        // after the rewind below.
                        workbook.Write(xlStream, true);
                        xlStream.Position = 0;

                        return true;
                    }
                }
            }
            return false;
        }
    }
}
