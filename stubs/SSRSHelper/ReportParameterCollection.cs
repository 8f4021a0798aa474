// Stands in for the SSRS report server client's parameter values: a name added more than once is multi-value.
using System.Collections.Generic;

namespace SSRSHelper
{
    public class ReportParameterCollection
    {
        internal readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();

        public void Add(string name, string value)
        {
            Values.Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
