// Stands in for the SSRS report server client's report entry: one report definition file.
namespace SSRSHelper
{
    public class ReportInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ReportID { get; set; }
        public string FullPath { get; set; }
    }
}
