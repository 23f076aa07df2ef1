using System;
using System.Collections.Generic;

namespace Brimerel.Agent.Service.Model.Util
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The position of the first item matching the predicate, counted from 1 unless oneBased is false;
        /// -1 when no item matches.
        /// </summary>
        public static int FirstIndexMatch<T>(this IEnumerable<T> items, Func<T, bool> predicate, bool oneBased = true)
        {
            var index = 0;
            foreach (var item in items)
            {
                if (predicate(item))
                    return oneBased ? index + 1 : index;
                index++;
            }

            return -1;
        }
    }
}
