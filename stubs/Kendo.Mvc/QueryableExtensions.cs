// Stand-in for Telerik's Kendo.Mvc server-side types: the ToDataSourceResult extensions (sorting and paging in memory).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using Kendo.Mvc.UI;

namespace Kendo.Mvc.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// This stub only sorts and pages. Unlike Kendo.Mvc's ToDataSourceResult, it applies no
        /// filters, groups or aggregates and has no IQueryable overload, so a query is read whole
        /// and sorted in memory rather than in the data source.
        /// </summary>
        public static DataSourceResult ToDataSourceResult<T>(this IEnumerable<T> enumerable, DataSourceRequest request)
        {
            List<T> sorted = Sort(enumerable, request.Sorts).ToList();
            var result = new DataSourceResult { Total = sorted.Count };
            IEnumerable<T> items = sorted;

            if (request.PageSize > 0)
            {
                items = items.Skip((Math.Max(request.Page, 1) - 1) * request.PageSize).Take(request.PageSize);
            }

            result.Data = items.ToList();
            return result;
        }

        public static DataSourceResult ToDataSourceResult<T>(this IEnumerable<T> enumerable, DataSourceRequest request, ModelStateDictionary modelState)
        {
            DataSourceResult result = enumerable.ToDataSourceResult(request);
            if (!modelState.IsValid)
            {
                result.Errors = GetErrors(modelState);
            }
            return result;
        }

        private static IEnumerable<T> Sort<T>(IEnumerable<T> items, IEnumerable<SortDescriptor> sorts)
        {
            IOrderedEnumerable<T> ordered = null;
            foreach (SortDescriptor sort in sorts ?? Enumerable.Empty<SortDescriptor>())
            {
                Func<T, object> key = GetPropertyReader<T>(sort.Member);
                bool descending = sort.SortDirection == ListSortDirection.Descending;
                if (ordered == null)
                {
                    ordered = descending ? items.OrderByDescending(key) : items.OrderBy(key);
                }
                else
                {
                    ordered = descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
                }
            }
            return ordered ?? items;
        }

        // Reads a public property, or a dotted path of them ("LotStatusOption.LotStatusOptionName").
        private static Func<T, object> GetPropertyReader<T>(string member)
        {
            var path = new List<PropertyInfo>();
            Type type = typeof(T);
            foreach (string name in member.Split('.'))
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                {
                    throw new ArgumentException("No property '" + member + "' on " + typeof(T).Name + " to sort by.");
                }
                path.Add(property);
                type = property.PropertyType;
            }

            return item =>
            {
                object value = item;
                foreach (PropertyInfo property in path)
                {
                    if (value == null)
                    {
                        return null;
                    }
                    value = property.GetValue(value, null);
                }
                return value;
            };
        }

        private static Dictionary<string, object> GetErrors(ModelStateDictionary modelState)
        {
            var errors = new Dictionary<string, object>();
            foreach (KeyValuePair<string, ModelState> entry in modelState)
            {
                if (entry.Value.Errors.Count == 0)
                {
                    continue;
                }

                List<string> messages = entry.Value.Errors
                    .Select(e => string.IsNullOrEmpty(e.ErrorMessage) && e.Exception != null ? e.Exception.Message : e.ErrorMessage)
                    .ToList();
                errors[entry.Key] = new Dictionary<string, object> { { "errors", messages } };
            }
            return errors;
        }
    }
}
