// Stand-in for Telerik's Kendo.Mvc server-side types: DataSourceRequest, its [DataSourceRequest] model binder and SortDescriptor.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Mvc;

namespace Kendo.Mvc.UI
{
    /// <summary>
    /// Unlike Kendo.Mvc's DataSourceRequest, which also carries Filters, Groups and Aggregates,
    /// this stub holds only paging and sorting.
    /// </summary>
    public class DataSourceRequest
    {
        public DataSourceRequest()
        {
            Page = 1;
            Sorts = new List<SortDescriptor>();
        }

        // 1-based page number.
        public int Page { get; set; }

        // 0 means no paging.
        public int PageSize { get; set; }

        public IList<SortDescriptor> Sorts { get; set; }
    }

    public class SortDescriptor
    {
        public string Member { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }

    // Binds the grid's form or query values: page, pageSize and sort ("Field-asc~Other-desc").
    public class DataSourceRequestAttribute : CustomModelBinderAttribute
    {
        public override IModelBinder GetBinder()
        {
            return new DataSourceRequestModelBinder();
        }
    }

    /// <summary>
    /// Only page, pageSize and sort are read, and the filter, group and aggregate values that the
    /// Kendo.Mvc binder also parses are ignored here.
    /// </summary>
    public class DataSourceRequestModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var request = new DataSourceRequest();

            int page;
            if (int.TryParse(GetValue(bindingContext, "page"), out page) && page > 0)
            {
                request.Page = page;
            }

            int pageSize;
            if (int.TryParse(GetValue(bindingContext, "pageSize"), out pageSize) && pageSize > 0)
            {
                request.PageSize = pageSize;
            }

            string sort = GetValue(bindingContext, "sort");
            if (!string.IsNullOrEmpty(sort))
            {
                foreach (string part in sort.Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    request.Sorts.Add(ParseSort(part));
                }
            }

            return request;
        }

        private static string GetValue(ModelBindingContext bindingContext, string key)
        {
            ValueProviderResult result = bindingContext.ValueProvider.GetValue(key);
            return result == null ? null : result.AttemptedValue;
        }

        private static SortDescriptor ParseSort(string text)
        {
            var sort = new SortDescriptor { Member = text, SortDirection = ListSortDirection.Ascending };
            int dash = text.LastIndexOf('-');
            if (dash > 0)
            {
                sort.Member = text.Substring(0, dash);
                if (string.Equals(text.Substring(dash + 1), "desc", StringComparison.OrdinalIgnoreCase))
                {
                    sort.SortDirection = ListSortDirection.Descending;
                }
            }
            return sort;
        }
    }
}
