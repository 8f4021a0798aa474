/*
 * One report entry: its ID, name, description, document type and parameter descriptions.
 */
namespace Fab2ApprovalSystem.ViewModels
{
    public class ReportViewModel
    {
        public string ReportID { get; set; }
        public string ReportName { get; set; }
        public string Description { get; set; }
        public string DocType { get; set; }
        public ReportParameterViewModel[] Parameters { get; set; }
    }
}
