/*
 * One entry of a JSON report list: a display name and a report id.
 */
namespace XlReport.Report
{
    class XlTreeItem
    {
        public string Name
        {
            get;set;
        }

        public string RptId
            {
            get; set;
        }

    }
}
