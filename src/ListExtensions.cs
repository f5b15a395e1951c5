/*
 * List helpers: an in-place shuffle driven by a chosen random stream, and in-place duplicate
 * removal that keeps first occurrences.
 */
using System.Collections.Generic;

public static class ListExtensions
{
    public static void Shuffle<T>(this IList<T> list, RngId rngId)
    {
        var count = list.Count;
        // Fisher–Yates shuffle: walking down from the end, each slot is swapped with an index
        // drawn from RandomManager for rngId. Lists of zero or one item are left unchanged.
        while (count > 1)
        {
            count--;
            var index = RandomManager.Range(0, count + 1, rngId);
            var value = list[index];
            list[index] = list[count];
            list[count] = value;
        }
    }
    
    public static void RemoveDuplicates<T>(this List<T> list)
    {
        for (var i = 0; i < list.Count; i++)
        {
            // Scanning j from the end means RemoveAt never shifts an element that has not been
            // checked yet. Each element's first occurrence is kept, and the pass is quadratic.
            for (var j = list.Count - 1; j >= i + 1 ; j--)
            {
                if (EqualityComparer<T>.Default.Equals(list[i], list[j]))
                {
                    list.RemoveAt(j);
                }
            }
        }
    }
    
    public static void RemoveDuplicates<T>(this List<T> list, IEqualityComparer<T> comparer)
    {
        if (comparer == null)
        {
            // A null comparer falls back to the default equality for T.
            comparer = EqualityComparer<T>.Default;
        }
        for (var i = 0; i < list.Count; i++)
        {
            for (var j = list.Count - 1; j >= i + 1 ; j--)
            {
                if (comparer.Equals(list[i], list[j]))
                {
                    list.RemoveAt(j);
                }
            }
        }
    }
}
