// Stands in for the SSRS report server client's report parameter description.
using System.Collections.Generic;

namespace SSRSHelper
{
    public class ReportParameter
    {
        public string Name { get; set; }
        public string Prompt { get; set; }
        public bool? PromptUser { get; set; }
        public bool? MultiValue { get; set; }
        public bool? AllowBlank { get; set; }
        public bool? Nullable { get; set; }
        public string DataType { get; set; }
        // Key is the value sent to the report, Value the label shown.
        public KeyValuePair<string, string>[] ValidValues { get; set; }
        public string[] DefaultValues { get; set; }
    }
}
