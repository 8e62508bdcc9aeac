/*
 * Defines the report store: JSON report lists and fill data, plus template and rendered workbook
 * streams for each report id.
 */
using System;
using System.IO;

namespace XlReport.Report
{
    public interface IXlDataSource
    {
        String GetReportList();
        String GetCheckedReportList();
        String GetTemplateFillData(String reportId);

        Stream GetTemplateData(String reportId);
        void SetTemplateData(String reportId, Stream data);

        String GetRenderFillData(String reportId);
        Stream GetRenderData(String reportId);
        void SetRenderData(String reportId, Stream data);
    }
}
