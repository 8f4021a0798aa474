// Stand-in for Telerik's Kendo.Mvc server-side types: DataSourceResult, serialized as {Data:[...], Total:n, Errors:...}.
using System.Collections;

namespace Kendo.Mvc.UI
{
    public class DataSourceResult
    {
        // The requested page of items, sorted.
        public IEnumerable Data { get; set; }

        // The number of items before paging.
        public int Total { get; set; }

        // A message, or model errors as { field: { errors: [messages] } }; null when there are none.
        public object Errors { get; set; }
    }
}
