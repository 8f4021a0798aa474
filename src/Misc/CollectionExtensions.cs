/*
 * Runs an action on each element, then returns the same sequence object so calls can chain.
 */
using System;
using System.Collections.Generic;

namespace Fab2ApprovalSystem.Misc
{
    public static class CollectionExtensions
    {
        public static IEnumerable<T> SetValue<T>(this IEnumerable<T> items
            , Action<T> updateMethod)
        {
            foreach (T item in items)
            {
                updateMethod.Invoke(item);
            }
            return items;
        }
    }
}
