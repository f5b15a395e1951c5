// Stand-in for the IUnified plug-in's list helpers (namespace Assets.IUnified).
using System;
using System.Collections.Generic;

namespace Assets.IUnified
{
    public static class IUnifiedExtensions
    {
        /// <summary>Index of the first item that matches, or -1 when none does.</summary>
        public static int FirstIndexWhere<T>(this IList<T> list, Func<T, bool> predicate)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (predicate(list[i]))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
