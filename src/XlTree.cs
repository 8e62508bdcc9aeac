/*
 * Holds the top-level report items of a tree in Children.
 */
namespace XlReport.Report
{
    class XlTree
    {
        public XlTreeItem[] Children
        {
            get;set;
        }
    }
}
